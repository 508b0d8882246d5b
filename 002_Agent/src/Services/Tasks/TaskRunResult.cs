namespace Agent.Services.Tasks;

/// <summary>
/// Outcome of one RunTaskAsync call. Error is empty when nothing failed; ChatId is 0 when no chat
/// was created.
/// </summary>
public class TaskRunResult
{
    public bool Success { get; set; }

    public long ChatId { get; set; }

    public string TaskId { get; set; } = string.Empty;

    public string Error { get; set; } = string.Empty;

    public DateTime StartedAtUtc { get; set; }

    public TaskTrigger Trigger { get; set; }

    /// <summary>
    /// Null when the task has no script.
    /// </summary>
    public int? ScriptExitCode { get; set; }

    public bool ScriptTimedOut { get; set; }

    /// <summary>
    /// Whether the run ended with a chat (false when a script did not match the chat condition).
    /// </summary>
    public bool ChatStarted { get; set; } = true;
    
    /// <summary>
    /// Path (relative to the project root) of the saved script output log, when the script produced output.
    /// </summary>
    public string OutputPath { get; set; } = string.Empty;
}
