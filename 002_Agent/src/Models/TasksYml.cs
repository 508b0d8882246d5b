using YamlDotNet.Serialization;

namespace Agent.Models;

/// <summary>
/// One scheduled task of tasks.yml, keyed by its kebab-case id in <see cref="TasksYml"/>; unset
/// YAML keys keep these defaults, the same as the REST API's TaskConfigDto.
/// </summary>
public class TaskConfig
{
    [YamlMember(Alias = "title")]
    public string Title { get; set; } = string.Empty;

    [YamlMember(Alias = "enabled")]
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Null for a chat-only task.
    /// </summary>
    [YamlMember(Alias = "script")]
    public TaskScriptConfig? Script { get; set; }

    /// <summary>
    /// Wire form of <see cref="Agent.Services.Tasks.TaskChatMode"/> (always, never, nonzero-exit, ...).
    /// </summary>
    [YamlMember(Alias = "chat")]
    public string Chat { get; set; } = "always";

    [YamlMember(Alias = "chatTriggers")]
    public List<string> ChatTriggers { get; set; } = new();

    [YamlMember(Alias = "passOutputPath")]
    public bool PassOutputPath { get; set; } = true;

    [YamlMember(Alias = "logExecution")]
    public bool LogExecution { get; set; } = true;

    [YamlMember(Alias = "model")]
    public string Model { get; set; } = string.Empty;

    [YamlMember(Alias = "skill")]
    public string Skill { get; set; } = string.Empty;

    [YamlMember(Alias = "prompt")]
    public string Prompt { get; set; } = string.Empty;

    [YamlMember(Alias = "schedule")]
    public List<TaskScheduleEntry> Schedule { get; set; } = new();

    /// <summary>
    /// System timezone id; empty means the host's local zone.
    /// </summary>
    [YamlMember(Alias = "timezone")]
    public string Timezone { get; set; } = string.Empty;

    /// <summary>
    /// Bot id of bots.yml told about the chat a run creates; empty for none.
    /// </summary>
    [YamlMember(Alias = "bot")]
    public string Bot { get; set; } = string.Empty;
}

/// <summary>
/// Script run before the chat: a shell or python file, relative to the project root.
/// </summary>
public class TaskScriptConfig
{
    [YamlMember(Alias = "type")]
    public string Type { get; set; } = string.Empty;

    [YamlMember(Alias = "path")]
    public string Path { get; set; } = string.Empty;

    [YamlMember(Alias = "timeoutMinutes")]
    public int TimeoutMinutes { get; set; } = 15;
}

/// <summary>
/// Days are Monday-first (0=Mon..6=Sun), times are "HH:mm" in the task's timezone.
/// </summary>
public class TaskScheduleEntry
{
    [YamlMember(Alias = "days")]
    public List<int> Days { get; set; } = new();

    [YamlMember(Alias = "times")]
    public List<string> Times { get; set; } = new();
}

public class TasksYml
{
    [YamlMember(Alias = "tasks")]
    public Dictionary<string, TaskConfig>? Tasks { get; set; } = new();
}
