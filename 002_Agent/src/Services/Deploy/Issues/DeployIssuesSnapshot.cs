namespace Agent.Services.Deploy.Issues;

/// <summary>
/// Snapshot of the deploy issue counter for dashboards and notifications.
/// </summary>
public class DeployIssuesSnapshot
{
    /// <summary>Total number of error lines</summary>
    public int ErrorCount { get; set; }

    /// <summary>Total number of warning lines</summary>
    public int WarningCount { get; set; }

    /// <summary>Number of unique error entries that did not fit into the issues list</summary>
    public int OverflowErrorCount { get; set; }

    /// <summary>Number of unique warning entries that did not fit into the issues list</summary>
    public int OverflowWarningCount { get; set; }

    /// <summary>Timestamp of the last update reflected in this snapshot (UTC)</summary>
    public DateTime UpdatedAtUtc { get; set; }

    /// <summary>True when no errors or warnings are currently recorded.</summary>
    public bool IsEmpty => ErrorCount == 0 && WarningCount == 0;

    /// <summary>List of issues suitable for display.</summary>
    public List<DeployIssue> Issues { get; set; } = new();
}
