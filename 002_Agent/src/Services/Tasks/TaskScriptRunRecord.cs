using System.Text.Json;

namespace Agent.Services.Tasks;

/// <summary>
/// One line of task-logs.jsonl: a script run of a task with logging enabled.
/// </summary>
public class TaskScriptRunRecord
{
    /// <summary>
    /// camelCase names, the same as the REST responses that list these records.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public string Id { get; set; } = string.Empty;

    public string TaskId { get; set; } = string.Empty;

    public string TaskTitle { get; set; } = string.Empty;

    public string Trigger { get; set; } = string.Empty;

    public DateTime StartedAtUtc { get; set; }

    public DateTime? FinishedAtUtc { get; set; }

    public int ExitCode { get; set; }

    public bool TimedOut { get; set; }

    public bool Started { get; set; }

    public string Error { get; set; } = string.Empty;

    /// <summary>
    /// Relative to the project root; empty when no output was saved.
    /// </summary>
    public string OutputPath { get; set; } = string.Empty;

    public long OutputBytes { get; set; }

    public bool ChatStarted { get; set; }

    public long ChatId { get; set; }
}
