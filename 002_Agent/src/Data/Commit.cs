using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace Agent.Data;

/// <summary>
/// Represents a git commit authored by the agent during a chat session
/// </summary>
public class Commit
{
    /// <summary>
    /// Unique identifier for the commit record
    /// </summary>
    public virtual int Id { get; set; }

    /// <summary>
    /// Full git commit hash (40-character hexadecimal)
    /// </summary>
    [Required]
    [MaxLength(40)]
    public virtual string Hash { get; set; } = string.Empty;

    /// <summary>
    /// Commit date and time extracted from git commit output
    /// </summary>
    public virtual DateTime Date { get; set; }

    /// <summary>
    /// Full commit message extracted from git commit output
    /// </summary>
    [Required]
    [MaxLength(500)]
    public virtual string Message { get; set; } = string.Empty;

    /// <summary>
    /// Repository where the commit was authored: "project" (project repository) or "agent" (agent base repository /opt/agent).
    /// Note: This is denormalized from ChatId for efficient querying. A message's repository doesn't change once committed.
    /// </summary>
    [Required]
    [MaxLength(20)]
    public virtual string Repo { get; set; } = "project";

    /// <summary>
    /// Foreign key to the chat that authored this commit (nullable for backward compatibility)
    /// </summary>
    public virtual int? ChatId { get; set; }

    /// <summary>
    /// Name of the git branch in which this commit was authored (e.g. "master", "main")
    /// </summary>
    [MaxLength(100)]
    public virtual string? BranchName { get; set; }

    /// <summary>
    /// Timestamp when this commit record was created
    /// </summary>
    public virtual DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Navigation property for the chat that authored this commit
    /// </summary>
    [JsonIgnore]
    [ForeignKey(nameof(ChatId))]
    public virtual Chat? Chat { get; set; }
}
