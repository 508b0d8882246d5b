using Microsoft.AspNetCore.SignalR;
using Agent.Data;
using Agent.Data.NHibernate;
using Agent.Hubs;
using Agent.Services.AgentBackends;
using NHibernate;
using NHibernate.Linq;

namespace Agent.Services;

/// <summary>
/// Partial class containing broadcasting and status operations.
/// </summary>
public partial class MessageQueueProcessingService
{
    private async Task ProcessChatQueueAsync(int chatId)
    {
        var semaphore = _chatProcessingSemaphores.GetOrAdd(chatId, _ => new SemaphoreSlim(1, 1));
        
        // Check if we're already processing this chat (non-blocking check)
        if (_chatProcessingActive.TryGetValue(chatId, out var isActive) && isActive)
        {
            _logger.LogDebug("Chat {ChatId} queue processing already active, skipping", chatId);
            return;
        }
        
        // Try to acquire semaphore without waiting to avoid blocking
        var acquired = await semaphore.WaitAsync(0);
        if (!acquired)
        {
            _logger.LogDebug("Chat {ChatId} queue processing already in progress, skipping", chatId);
            return;
        }

        try
        {
            _chatProcessingActive[chatId] = true;
            var queuedMessages = await GetActiveQueuedMessagesAsync(chatId);

            // The queue is held while the backend is running for this chat;
            // OnClaudeProcessingStateChanged will re-trigger it when the backend finishes.
            if (_claudeCodeInstanceManager.IsProcessing(chatId))
            {
                _logger.LogDebug("Claude Code is active for chat {ChatId}, skipping message processing", chatId);
                return;
            }

            // Chat awaiting a user response to AskUserQuestion: hold the queue until
            // the user answers.
            var hasPendingUserQuestion = await ExecuteWithScopeAsync((_, chatService) =>
                Task.FromResult(chatService.HasPendingUserQuestion(chatId)));
            if (hasPendingUserQuestion)
            {
                _logger.LogDebug("Chat {ChatId} has a pending AskUserQuestion, skipping message processing", chatId);
                return;
            }

            // Process each message individually, but re-check Claude Code state each time
            foreach (var queueItem in queuedMessages)
            {
                // Double-check that Claude Code is not active before processing each message
                if (_claudeCodeInstanceManager.IsProcessing(queueItem.ChatId))
                {
                    _logger.LogDebug("Claude Code became active for chat {ChatId}, stopping message processing", queueItem.ChatId);
                    break;
                }
                
                await ProcessMessageAsync(queueItem);
            }
        }
        catch (Exception ex)
        {
            ex.LogException(_logger, "Error processing message queue for chat {ChatId}", chatId);
        }
        finally
        {
            _chatProcessingActive[chatId] = false;
            semaphore.Release();
        }
    }
    
    private async Task ProcessMessageAsync(MessageQueue queueItem)
    {
        try
        {
            _logger.LogInformation("Processing queued message {QueueItemId} for chat {ChatId}", 
                queueItem.Id, queueItem.ChatId);

            // Get user message text
            var userMessageText = queueItem.Content?.GetType() == typeof(UserInputMessageContent) 
                ? ((UserInputMessageContent)queueItem.Content).Text 
                : "Queued message";

            // Get session ID
            var chat = await ExecuteWithScopeAsync((_, chatService) => Task.FromResult(chatService.GetChatById(queueItem.ChatId)));
            var sessionId = chat?.SessionId;

            // IMPORTANT: Remove from queue FIRST before sending to Claude Code
            // This prevents infinite loops if sending fails
            _logger.LogInformation("Removing queued message {QueueItemId} from queue BEFORE sending to Claude Code", queueItem.Id);
            // Deleting before sending means a failed send loses the message and never retries it
            // forever; the error is only reported to the UI in the catch block below.
            await RemoveQueuedMessageAsync(queueItem.Id);
            _logger.LogInformation("Queued message {QueueItemId} removed from queue BEFORE sending to Claude Code", queueItem.Id);
            
            // Broadcast updated queue status after removal
            var queueCount = await GetQueuedMessageCountAsync(queueItem.ChatId);
            OnQueueStatusChanged?.Invoke(queueItem.ChatId, queueCount);
            await _eventBroadcastService.BroadcastQueueStatusUpdateAsync(queueItem.ChatId, queueCount, false);
            
            // Also send the complete queued messages list to update the UI
            var updatedQueuedMessages = await GetQueuedMessagesAsync(queueItem.ChatId);
            await _eventBroadcastService.BroadcastQueuedMessagesUpdateAsync(queueItem.ChatId, updatedQueuedMessages);

            // Send to Claude Code
            // Now that the message is removed from queue, any failure won't cause infinite retries
            await _claudeCodeInstanceManager.SendMessageAsync(
                queueItem.ChatId, 
                userMessageText, 
                sessionId, 
                !string.IsNullOrEmpty(queueItem.Model) ? queueItem.Model : null,
                null,
                null);

            _logger.LogInformation("Completed processing queued message {QueueItemId} for chat {ChatId}", 
                queueItem.Id, queueItem.ChatId);
        }
        catch (Exception ex)
        {
            // Errors are caught here so the loop in ProcessChatQueueAsync moves on to the next
            // item instead of aborting.
            ex.LogException(_logger, "Failed to process queued message {QueueItemId}", queueItem.Id);
            
            // Broadcast error to UI
            await _eventBroadcastService.BroadcastErrorUpdateAsync(queueItem.ChatId, 
                $"Failed to send message to Claude Code: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Runs on the backend manager's thread. All work is pushed to fire-and-forget tasks so that
    /// event raiser is never blocked.
    /// </summary>
    private void OnClaudeProcessingStateChanged(int chatId, bool isProcessing)
    {
        // When a Claude instance finishes processing, automatically try to process the next queued message
        if (!isProcessing)
        {
            _logger.LogInformation("Claude Code instance for chat {ChatId} finished processing, triggering queue processing after 2 seconds", chatId);
            
            // Send recent stats update in background to avoid blocking queue processing
            _ = Task.Run(async () => await SendRecentStatsUpdate());
            
            // Push this chat's analytics row to ClickHouse in background
            _ = Task.Run(async () => await PushChatAnalyticsToClickHouse(chatId));
            
            _ = Task.Run(async () =>
            {
                // The 2-second pause lets the backend settle before IsProcessing is checked again
                // in ProcessChatQueueAsync.
                await Task.Delay(2000); // Wait 2 seconds for Claude Code to fully finish
                // ProcessQueue is async void, so it returns at its first await and this task does
                // not observe the processing.
                ProcessQueue(chatId);
            });
        }
    }
    
    private async Task SendRecentStatsUpdate()
    {
        try
        {
            using var scope = _serviceScopeFactory.CreateScope();
            var chatService = scope.ServiceProvider.GetRequiredService<ChatService>();
            var svelteChatHub = scope.ServiceProvider.GetRequiredService<IHubContext<SvelteChatHub>>();
            
            // Get recent stats
            var recentStats = chatService.GetRecentStats();
            
            // Create the recentStatsUpdate event
            var statsEvent = new
            {
                type = "recentStatsUpdate",
                timestamp = DateTime.UtcNow,
                data = recentStats
            };
            
            // Send both legacy and svelte-compatible events to all clients
            await svelteChatHub.Clients.All.SendAsync("recentStatsUpdate", statsEvent);
            // The same payload goes out under both event names for two kinds of client listeners.
            await svelteChatHub.Clients.All.SendAsync("structuredEvent", statsEvent);
            
            _logger.LogInformation("Recent stats update sent successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send recent stats update");
        }
    }

    /// <summary>
    /// Push the completed chat's analytics row to ClickHouse, skipping pushes that follow
    /// the previous push of the same chat within 10 seconds.
    /// </summary>
    private async Task PushChatAnalyticsToClickHouse(int chatId)
    {
        var now = DateTime.UtcNow;
        if (_clickHousePushedChats.TryGetValue(chatId, out var lastPushed))
        {
            // Finish events for the same chat within 10 seconds collapse into one push. For
            // example, a push at 12:00:00 suppresses one at 12:00:07 but allows one at 12:00:11.
            if ((now - lastPushed).TotalSeconds < 10)
            {
                _logger.LogDebug("Skipping duplicate ClickHouse push for chat {ChatId} (last pushed {Seconds}s ago)",
                    chatId, (now - lastPushed).TotalSeconds);
                return;
            }
        }
        // Mark before the push so concurrent triggers for the same chat are deduped.
        _clickHousePushedChats[chatId] = now;

        try
        {
            await ExecuteWithScopeAsync(async (context, chatService) =>
            {
                var chat = chatService.GetChatById(chatId);
                if (chat == null) return;

                var projectName = _projectSettingsService.GetProjectName();
                await _clickHouseAnalytics.PushChatAsync(projectName, chat);
            });
        }
        catch (Exception ex)
        {
            // Failures are only warned about; analytics must never affect queue processing.
            _logger.LogWarning(ex, "Failed to push chat {ChatId} analytics to ClickHouse", chatId);
        }
    }

    /// <summary>
    /// Counts only unpaused items across all chats.
    /// </summary>
    public async Task<int> GetTotalQueuedMessagesAsync()
    {
        var allMessages = await GetAllQueuedMessagesAsync();
        return allMessages.Count;
    }
    
    public async Task<Dictionary<int, int>> GetQueueStatusByChatAsync()
    {
        var allMessages = await GetAllQueuedMessagesAsync();
        return allMessages.GroupBy(m => m.ChatId).ToDictionary(g => g.Key, g => g.Count());
    }
}
