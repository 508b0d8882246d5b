namespace Agent.Services.Tasks;

/// <summary>Outbound hook so task runs can ask connected telegram bots to announce a freshly created chat.</summary>
public interface IBotsNotifier
{
    /// <summary>Tells every connected telegram bot aimed at the task's project that a new task-created chat exists.</summary>
    Task NotifyTaskChatCreatedAsync(string botId, Agent.Models.TaskConfig task, long chatId);
}
