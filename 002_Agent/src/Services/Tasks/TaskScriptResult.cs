namespace Agent.Services.Tasks;

/// <summary>
/// Outcome of one script run. Started is false when the script could not be launched (bad type,
/// missing file); Error then says why. CombinedOutput holds stdout and stderr lines in arrival order.
/// </summary>
public class TaskScriptResult
{
    public bool Started { get; set; }

    public int ExitCode { get; set; }

    public bool TimedOut { get; set; }

    public long DurationMs { get; set; }

    public string Stdout { get; set; } = string.Empty;

    public string Stderr { get; set; } = string.Empty;

    public string CombinedOutput { get; set; } = string.Empty;

    public string Error { get; set; } = string.Empty;
}
