namespace Agent.Models;

/// <summary>
/// Always-allow rules by tool name: true for the whole tool, or a list of Bash command patterns.
/// </summary>
public class PermissionSettings
{
    public Dictionary<string, object> AlwaysAllow { get; set; } = new();
}
