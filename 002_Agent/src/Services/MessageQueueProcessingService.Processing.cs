using Microsoft.AspNetCore.SignalR;
using Agent.Data;
using Agent.Data.NHibernate;
using Agent.Hubs;
using Agent.Services.AgentBackends;
using NHibernate;
using NHibernate.Linq;

namespace Agent.Services;

/// <summary>
/// Partial class containing queue processing and Claude Code integration.
/// </summary>
public partial class MessageQueueProcessingService
{
    /// <summary>
    /// async void is used because this is a Timer callback, so every exception must be caught here
    /// or it would crash the process.
    /// </summary>
    private async void ProcessQueue(object? state)
    {
        try
        {
            // A chat id as state comes from the delayed trigger after a backend finishes; null
            // comes from the periodic timer.
            if (state is int chatId)
            {
                await ProcessChatQueueAsync(chatId);
                return;
            }

            await ProcessAllChatQueuesAsync();
        }
        catch (Exception ex)
        {
            ex.LogException(_logger, "Error in ProcessQueue");
        }
    }

    private async Task ProcessAllChatQueuesAsync()
    {
        // Process all chat queues (don't use the global mutex since we use per-chat ones)
        var allQueuedMessages = await GetAllQueuedMessagesAsync();
        // Chats are taken only from unpaused items, so a fully paused queue never starts
        // processing.
        var chatIds = allQueuedMessages.Select(m => m.ChatId).Distinct().ToList();

        // Process each chat's queue independently and in parallel
        var tasks = chatIds.Select(ProcessChatQueueAsync).ToArray();
        await Task.WhenAll(tasks);
    }
}
