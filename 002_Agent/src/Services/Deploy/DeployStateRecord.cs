namespace Agent.Services.Deploy;

public class DeployStateRecord
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Set while the execution is still alive.
    /// </summary>
    public bool Running { get; set; } // True while execution alive
    public int? Pid { get; set; } // Optional PID if available
    /// <summary>
    /// Stored as UTC.
    /// </summary>
    public DateTime? StartedAtUtc { get; set; } // UTC timestamp when execution started
    public int SchemaVersion { get; set; } = 1;
}
