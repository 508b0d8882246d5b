namespace Agent.Services.Tasks;

/// <summary>When a task run opens a chat from its output.</summary>
public enum TaskChatMode
{
    /// <summary>
    /// Contains and NotContains need a match string stored on the task.
    /// </summary>
    Always,
    Never,
    NonzeroExit,
    NonEmptyOutput,
    Contains,
    NotContains
}
