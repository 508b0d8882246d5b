namespace Agent.Services.Tasks;

/// <summary>
/// Body of POST api/tasks/script/test: runs a script once without saving the task.
/// </summary>
public class TaskScriptTestRequest
{
    public string TaskId { get; set; } = string.Empty;

    public string Type { get; set; } = string.Empty;

    public string Path { get; set; } = string.Empty;

    public int TimeoutMinutes { get; set; } = 15;
}
