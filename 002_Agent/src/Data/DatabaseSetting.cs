using System.ComponentModel.DataAnnotations;

namespace Agent.Data;

/// <summary>
/// Represents a runtime setting stored in the database
/// </summary>
public class DatabaseSetting
{
    /// <summary>
    /// Unique identifier for the setting
    /// </summary>
    public virtual int Id { get; set; }

    /// <summary>
    /// Setting key (e.g., "its_chat_id", "feature.worktree.enabled")
    /// </summary>
    [Required]
    [MaxLength(255)]
    public virtual string Key { get; set; } = string.Empty;

    /// <summary>
    /// Setting value stored as string (JSON-serialized for complex types)
    /// </summary>
    [Required]
    public virtual string Value { get; set; } = string.Empty;

    /// <summary>
    /// Type of the stored value (e.g., "string", "int", "bool", "double", "json")
    /// Used for proper deserialization when retrieving the value
    /// </summary>
    [Required]
    [MaxLength(50)]
    public virtual string ValueType { get; set; } = "string";

    /// <summary>
    /// Timestamp when the setting was created
    /// </summary>
    public virtual DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Timestamp when the setting was last updated
    /// </summary>
    public virtual DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
