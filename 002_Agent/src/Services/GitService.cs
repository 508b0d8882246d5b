using System.Text.Json.Serialization;

namespace Agent.Services;

#region Results

/// <summary>
/// Result of a repository status query; the JSON property names fix the wire shape, so renaming a
/// property here does not change what clients receive.
/// </summary>
public class GitStatus
{
    [JsonPropertyName("branch")]
    public string Branch { get; set; } = string.Empty;
    [JsonPropertyName("ahead")]
    public int Ahead { get; set; }
    [JsonPropertyName("behind")]
    public int Behind { get; set; }
    [JsonPropertyName("files")]
    public List<GitFileStatus> Files { get; set; } = new();
    [JsonPropertyName("summary")]
    public GitSummary Summary { get; set; } = new();
    [JsonPropertyName("repositoryPath")]
    public string RepositoryPath { get; set; } = string.Empty;
    /// <summary>
    /// Set independently of Files and Summary; nothing in this type keeps them consistent.
    /// </summary>
    [JsonPropertyName("isClean")]
    public bool IsClean { get; set; }
}

/// <summary>
/// One changed path; Staged separates index changes from working-tree changes for the same file.
/// </summary>
public class GitFileStatus
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = string.Empty;
    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;
    [JsonPropertyName("staged")]
    public bool Staged { get; set; }
    [JsonPropertyName("changes")]
    public GitChanges Changes { get; set; } = new();
}

public class GitChanges
{
    [JsonPropertyName("additions")]
    public int Additions { get; set; }
    [JsonPropertyName("deletions")]
    public int Deletions { get; set; }
}

/// <summary>
/// Per-category counts; Total is stored rather than computed from the other three.
/// </summary>
public class GitSummary
{
    [JsonPropertyName("total")]
    public int Total { get; set; }
    [JsonPropertyName("staged")]
    public int Staged { get; set; }
    [JsonPropertyName("unstaged")]
    public int Unstaged { get; set; }
    [JsonPropertyName("untracked")]
    public int Untracked { get; set; }
}

/// <summary>
/// Carries no JsonPropertyName attributes, so its serialized names follow the serializer's own
/// naming policy.
/// </summary>
public class GitCommit
{
    public string Hash { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string Author { get; set; } = string.Empty;
    public DateTime Date { get; set; }
    public int Files { get; set; }
    public int Insertions { get; set; }
    public int Deletions { get; set; }
    /// <summary>
    /// Null when the commit is not associated with a branch.
    /// </summary>
    public string? BranchName { get; set; }
}

public class CommitChangedFile
{
    public string Status { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
}

public class GitCommitResult
{
    public string Hash { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

#endregion
