namespace Agent.Services.Deploy.Issues;

/// <summary>
/// A single recorded issue — an error or a warning that was observed in deploy output.
/// </summary>
public class DeployIssue
{
    /// <summary>Either "ERROR" or "WARNING"</summary>
    public string Type { get; set; } = "ERROR";

    /// <summary>Stable dedupe key</summary>
    public string Key { get; set; } = "";

    /// <summary>The issue text</summary>
    public string Message { get; set; } = "";

    /// <summary>Number of times this issue was observed</summary>
    public int Count { get; set; } = 1;

    /// <summary>Timestamp when this issue was first recorded (UTC)</summary>
    public DateTime FirstSeenUtc { get; set; }

    /// <summary>Timestamp when this issue was most recently recorded (UTC)</summary>
    public DateTime LastSeenUtc { get; set; }
}
