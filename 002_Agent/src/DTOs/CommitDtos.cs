/*
 * JSON shapes for a recorded commit with its changed files, an optional chat link and branch name,
 * plus the request body that assigns a commit to a chat.
 */
using System.Text.Json.Serialization;

namespace Agent.DTOs;

public class CommitDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("date")]
    public DateTime Date { get; set; }

    [JsonPropertyName("hash")]
    public string Hash { get; set; } = string.Empty;

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonPropertyName("repo")]
    public string Repo { get; set; } = string.Empty;

    [JsonPropertyName("files")]
    public List<CommitChangedFileDto> Files { get; set; } = [];

    /// <summary>
    /// ChatId is nullable so a commit can have no chat, and it is an int here, unlike the string
    /// ChatId on BuildDto.
    /// </summary>
    [JsonPropertyName("chatId")]
    public int? ChatId { get; set; }

    [JsonPropertyName("chatTitle")]
    public string? ChatTitle { get; set; }

    [JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; set; }

    [JsonPropertyName("branchName")]
    public string? BranchName { get; set; }
}

public class CommitChangedFileDto {
    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("path")]
    public string Path { get; set; } = string.Empty;
}

/// <summary>
/// A body with a null or missing chatId deserialises to ChatId = null.
/// </summary>
public class AssignCommitRequest
{
    [JsonPropertyName("chatId")]
    public int? ChatId { get; set; }
}
