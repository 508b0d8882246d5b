namespace Agent.Services;

/// <summary>
/// The agent-*.meta.json sidecar of a helper-agent log.
/// </summary>
public class AgentFileMeta
{
    public string? AgentType { get; set; }
    public string? Description { get; set; }
    public string? ToolUseId { get; set; }
}

/// <summary>
/// What the first line and the usage lines of a helper-agent log tell about it.
/// </summary>
public class AgentFileHeader
{
    public string? SessionId { get; set; }
    public string? AgentId { get; set; }
    public string? Slug { get; set; }
    public string? Timestamp { get; set; }
    public DateTime FileCreationTimeUtc { get; set; }
    public int MessageCount { get; set; }
    public long TotalInputTokens { get; set; }
    public long TotalOutputTokens { get; set; }
    public long TotalCacheWriteTokens { get; set; }
    public long TotalCacheReadTokens { get; set; }
}

public class ImportResult
{
    public int TotalFilesScanned { get; set; }
    public int Created { get; set; }
    public int SkippedFiles { get; set; }
    public int ParentNotFound { get; set; }
    public int AlreadyExists { get; set; }
    public int Errors { get; set; }
    public long TotalMessagesImported { get; set; }
    public bool LimitedByMax { get; set; }
}

public class ImportProgress
{
    public int CurrentFile { get; set; }
    public int TotalFiles { get; set; }
    public int Created { get; set; }
    public string Description { get; set; } = string.Empty;
}

public class BackfillResult
{
    public int TotalScanned { get; set; }
    public int Skipped { get; set; }
    public int FileNotFound { get; set; }
    public int CountMismatch { get; set; }
    public int Updated { get; set; }
    public int NoTokensNeeded { get; set; }
    public int Errors { get; set; }
}
