namespace Agent.Services.Deploy.Issues;

/// <summary>
/// Persisted, lightweight description of errors and warnings observed during a deploy.
/// Stored separately from the full output log.
/// </summary>
public class DeployIssuesFile
{
    /// <summary>
    /// Version defaults to this value, so every newly created file is stamped with the current
    /// schema number.
    /// </summary>
    public const int CurrentVersion = 1;

    /// <summary>Schema version</summary>
    public int Version { get; set; } = CurrentVersion;

    /// <summary>Number of unique error entries that did not fit into <see cref="Issues"/></summary>
    public int OverflowErrorCount { get; set; }

    /// <summary>Number of unique warning entries that did not fit into <see cref="Issues"/></summary>
    public int OverflowWarningCount { get; set; }

    /// <summary>Timestamp the file was last written (UTC)</summary>
    public DateTime SavedAtUtc { get; set; }

    /// <summary>Recorded issues</summary>
    public List<DeployIssue> Issues { get; set; } = new();
}
