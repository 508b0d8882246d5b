namespace Agent.Models;

/// <summary>
/// State of the dashboard's <c>codex login --device-auth</c> attempt, as CodexLoginService reports it.
/// </summary>
public class CodexLoginStatus
{
    public bool InFlight { get; set; }
    public string? DeviceUrl { get; set; }
    public string? Code { get; set; }
    public int ExpiresInSec { get; set; }
    public bool Completed { get; set; }
    public string? Error { get; set; }
}
