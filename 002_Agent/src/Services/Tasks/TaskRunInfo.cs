namespace Agent.Services.Tasks;

/// <summary>
/// In-memory record of one task run, kept as the task's last run and in its bounded history.
/// </summary>
public class TaskRunInfo
{
    public string TaskId { get; set; } = string.Empty;

    public long ChatId { get; set; }

    public DateTime StartedAtUtc { get; set; }

    public string Trigger { get; set; } = string.Empty;

    public bool Success { get; set; }

    public string Error { get; set; } = string.Empty;

    public int? ScriptExitCode { get; set; }

    public bool ScriptTimedOut { get; set; }

    public bool ChatStarted { get; set; }

    public string OutputPath { get; set; } = string.Empty;
}
