namespace Agent.Models;

/// <summary>
/// State of the dashboard's <c>claude auth login</c> attempt, as ClaudeLoginService reports it.
/// </summary>
public class ClaudeLoginStatus
{
    public bool InFlight { get; set; }
    public string? LoginUrl { get; set; }
    public bool AwaitingCode { get; set; }
    public bool Completed { get; set; }
    public string? Error { get; set; }
}
