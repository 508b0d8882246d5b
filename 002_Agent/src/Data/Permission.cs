namespace Agent.Data;

/// <summary>
/// An always-allow rule for a tool command.
/// </summary>
public class Permission
{
    public virtual int Id { get; set; }
    public virtual string ToolName { get; set; } = string.Empty;
    public virtual string Command { get; set; } = string.Empty;
    public virtual bool Allowed { get; set; }
    public virtual DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public virtual DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
