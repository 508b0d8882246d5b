/*
 * Manages the stored per-chat message queue and starts and stops the service. StartAsync starts a
 * one-second timer whose ticks call ProcessQueue with no chat, which starts ProcessChatQueueAsync
 * for each chat that has unpaused rows. The enqueue, edit, pause, remove, clear and replace
 * methods each run in their own DI scope through ExecuteWithScopeAsync and, after a successful
 * save, rebroadcast the chat's full queue, paused rows included, through GetQueuedMessagesAsync,
 * which opens a second scope. The read methods sort by CreatedAt, so CreatedAt, not
 * ProcessingOrder, sets the order in which queued messages are taken.
 */
using Microsoft.AspNetCore.SignalR;
using Agent.Data;
using Agent.Data.NHibernate;
using Agent.Hubs;
using Agent.Services.AgentBackends;
using NHibernate;
using NHibernate.Linq;
using System.Text.Json;

namespace Agent.Services;

/// <summary>
/// Partial class containing message queue management operations.
/// </summary>
public partial class MessageQueueProcessingService
{
    /// <summary>
    /// Timer ticks pass a null state, so ProcessQueue takes the all-chats path. A tick can fire
    /// while an earlier drain is still running; ProcessChatQueueAsync copes with that by skipping
    /// any chat that is already being processed.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Message queue processing service starting");
        
        // Start the processing timer
        _processingTimer = new System.Threading.Timer(ProcessQueue, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        
        return Task.CompletedTask;
    }

    /// <summary>
    /// Disposing the timer stops new ticks but does not wait for a drain already under way. Once
    /// the handler is removed, backend idle events no longer schedule a drain. Dispose removes it
    /// again, which does nothing because removing an absent handler is a no-op.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Message queue processing service stopping");
        
        // Stop the processing timer
        _processingTimer?.Dispose();
        
        // Unsubscribe from events
        _claudeCodeInstanceManager.OnProcessingStateChanged -= OnClaudeProcessingStateChanged;
        
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// Adds a user message to the end of the chat's queue and returns the saved row. Nothing here
    /// sends it: the one-second timer or the backend's idle event picks it up later, unless the row
    /// is paused, the backend is busy or a user question is pending.
    /// </summary>
    public async Task<MessageQueue> EnqueueMessageAsync(int chatId, string message, string? model = null)
    {
        // A null message throws here, before the try block, so that failure never reaches the
        // catch below and is not logged by it.
        _logger.LogInformation("Message will be queued for chat {ChatId}: '{Message}'", 
            chatId, message.Substring(0, Math.Min(100, message.Length)));
        
        try
        {
            return await ExecuteWithScopeAsync(async (context, _) =>
            {
                _logger.LogDebug("Creating queue item for chat {ChatId}", chatId);
                
                // Create the user input message content
                var userMessageContent = new UserInputMessageContent
                {
                    Text = message
                };
                // Raw keeps the message in a nested user, content and text JSON shape alongside
                // the typed Content object.
                var userMessageRaw = JsonSerializer.Serialize(new {
                    type = "user",
                    message = new {
                        content = new[] {
                            new { type = "text", text = message }
                        }
                    }
                });

                // Get the next processing order for this chat
                var maxOrder = await context.MessageQueues
                    .Where(q => q.ChatId == chatId)
                    .CountAsync();
                // The order is the count of this chat's rows plus one, with paused rows counted.
                // For example, with two rows already queued, paused or not, the new row gets order
                // 3.
                var nextOrder = maxOrder + 1;

                _logger.LogDebug("Creating MessageQueue object for chat {ChatId}, order {Order}", chatId, nextOrder);
                // A missing model is stored as an empty string. ProcessMessageAsync turns an empty
                // Model back into null when it sends the message.
                var queueItem = new MessageQueue
                {
                    ChatId = chatId,
                    Role = "user",
                    MessageType = "userInput",
                    Content = userMessageContent,
                    Raw = userMessageRaw,
                    ProcessingOrder = nextOrder,
                    Model = model ?? string.Empty,
                    IsPaused = false,
                    CreatedAt = DateTime.UtcNow
                };

                _logger.LogDebug("Adding queue item to context for chat {ChatId}", chatId);
                context.Add(queueItem);
                _logger.LogDebug("Saving changes to database for chat {ChatId}", chatId);
                await context.SaveChangesAsync();
                _logger.LogInformation("Successfully saved queue item {QueueItemId} for chat {ChatId}", queueItem.Id, chatId);

                // Broadcast queue update
                _logger.LogDebug("Broadcasting queued messages update for chat {ChatId}", chatId);
                // GetQueuedMessagesAsync opens its own scope, so the broadcast list is read
                // through a fresh context after the save and includes paused rows.
                var queuedMessages = await GetQueuedMessagesAsync(chatId);
                await _eventBroadcastService.BroadcastQueuedMessagesUpdateAsync(chatId, queuedMessages);

                _logger.LogInformation("Message enqueued for chat {ChatId}, order {Order}, queue item ID: {QueueItemId}", 
                    chatId, nextOrder, queueItem.Id);
                
                return queueItem;
            });
        }
        catch (Exception ex)
        {
            ex.LogException(_logger, "Failed to enqueue message for chat {ChatId}: '{Message}'", 
                chatId, message.Substring(0, Math.Min(100, message.Length)));
            // A failure in the broadcast also lands here, after the row has already been saved;
            // the error is logged and rethrown to the caller.
            throw;
        }
    }
    
    /// <summary>
    /// Builds, orders and broadcasts the row exactly as EnqueueMessageAsync does, but has no
    /// logging wrapper: failures reach the caller without being logged here.
    /// </summary>
    public async Task<MessageQueue> EnqueueMessageForceQueueAsync(int chatId, string message, string? model = null)
    {
        return await ExecuteWithScopeAsync(async (context, _) =>
        {
            // Create the user input message content
            var userMessageContent = new UserInputMessageContent
            {
                Text = message
            };
            var userMessageRaw = JsonSerializer.Serialize(new {
                type = "user",
                message = new {
                    content = new[] {
                        new { type = "text", text = message }
                    }
                }
            });

            // Get the next processing order for this chat
            var maxOrder = await context.MessageQueues
                .Where(q => q.ChatId == chatId)
                .CountAsync();
            var nextOrder = maxOrder + 1;

            var queueItem = new MessageQueue
            {
                ChatId = chatId,
                Role = "user",
                MessageType = "userInput",
                Content = userMessageContent,
                Raw = userMessageRaw,
                ProcessingOrder = nextOrder,
                Model = model ?? string.Empty,
                IsPaused = false,
                CreatedAt = DateTime.UtcNow
            };

            context.Add(queueItem);
            await context.SaveChangesAsync();

            // Broadcast queue update
            var queuedMessages = await GetQueuedMessagesAsync(chatId);
            await _eventBroadcastService.BroadcastQueuedMessagesUpdateAsync(chatId, queuedMessages);

            _logger.LogInformation("Message force-enqueued for chat {ChatId}, order {Order}", chatId, nextOrder);
            
            return queueItem;
        });
    }
    
    /// <summary>
    /// Returns every row of the chat, paused ones included, oldest CreatedAt first. Every
    /// queued-messages broadcast in this class sends this list, so the UI also sees paused items.
    /// </summary>
    public async Task<List<MessageQueue>> GetQueuedMessagesAsync(int chatId)
    {
        return await ExecuteWithScopeAsync(async (context, _) =>
        {
            return await context.MessageQueues
                .Where(q => q.ChatId == chatId)
                .OrderBy(q => q.CreatedAt)
                .ToListAsync();
        });
    }
    
    /// <summary>
    /// Leaves out paused rows. ProcessChatQueueAsync sends these rows in CreatedAt order, so a
    /// paused item is passed over while later items go ahead of it.
    /// </summary>
    public async Task<List<MessageQueue>> GetActiveQueuedMessagesAsync(int chatId)
    {
        return await ExecuteWithScopeAsync(async (context, _) =>
        {
            return await context.MessageQueues
                .Where(q => q.ChatId == chatId && !q.IsPaused)
                .OrderBy(q => q.CreatedAt)
                .ToListAsync();
        });
    }
    
    /// <summary>
    /// Returns the head of the active queue, or null when the chat has no rows or all of them are
    /// paused.
    /// </summary>
    public async Task<MessageQueue?> GetNextQueuedMessageAsync(int chatId)
    {
        return await ExecuteWithScopeAsync(async (context, _) =>
        {
            return await context.MessageQueues
                .Where(q => q.ChatId == chatId && !q.IsPaused)
                .OrderBy(q => q.CreatedAt)
                .FirstOrDefaultAsync();
        });
    }
    
    /// <summary>
    /// Counts only unpaused rows. After a removal, the count that ProcessMessageAsync broadcasts
    /// can therefore be smaller than the full list broadcast next to it.
    /// </summary>
    public async Task<int> GetQueuedMessageCountAsync(int chatId)
    {
        return await ExecuteWithScopeAsync(async (context, _) =>
        {
        return await context.MessageQueues
            .Where(q => q.ChatId == chatId && !q.IsPaused)
                .CountAsync();
        });
    }

    /// <summary>
    /// Unlike the count, this includes paused rows. A chat that holds only paused items reports
    /// true here while GetQueuedMessageCountAsync reports 0.
    /// </summary>
    public async Task<bool> HasQueuedMessagesAsync(int chatId)
    {
        return await ExecuteWithScopeAsync(async (context, _) =>
        {
            return await context.MessageQueues
                .Where(q => q.ChatId == chatId)
                .AnyAsync();
        });
    }

    /// <summary>
    /// Returns the unpaused rows of all chats. The timer path uses it to choose which chats to
    /// drain, so it never visits a chat whose rows are all paused. GetTotalQueuedMessagesAsync
    /// counts only these rows.
    /// </summary>
    public async Task<List<MessageQueue>> GetAllQueuedMessagesAsync()
    {
        return await ExecuteWithScopeAsync(async (context, _) =>
        {
            return await context.MessageQueues
                .Where(q => !q.IsPaused)
                .OrderBy(q => q.CreatedAt)
                .ToListAsync();
        });
    }
    
    /// <summary>
    /// Deletes paused and unpaused rows alike. On an already empty queue it still saves and
    /// broadcasts, so clients receive an empty list.
    /// </summary>
    public async Task ClearChatQueueAsync(int chatId)
    {
        await ExecuteWithScopeAsync(async (context, _) =>
        {
            var queuedMessages = await context.MessageQueues
                .Where(q => q.ChatId == chatId)
                .ToListAsync();

            foreach (var message in queuedMessages)
                context.Remove(message);

            await context.SaveChangesAsync();
            
            // Broadcast queue cleared update
            var emptyQueue = await GetQueuedMessagesAsync(chatId);
            await _eventBroadcastService.BroadcastQueuedMessagesUpdateAsync(chatId, emptyQueue);
            
            _logger.LogInformation("Cleared {Count} queued messages for chat {ChatId}", queuedMessages.Count, chatId);
        });
    }

    /// <summary>
    /// The cast to DateTime? makes FirstOrDefaultAsync return null rather than DateTime.MinValue
    /// when the chat has no unpaused rows.
    /// </summary>
    public async Task<DateTime?> GetLastQueuedMessageTimeAsync(int chatId)
    {
        return await ExecuteWithScopeAsync(async (context, _) =>
        {
            return await context.MessageQueues
                .Where(q => q.ChatId == chatId && !q.IsPaused)
                .OrderByDescending(q => q.CreatedAt)
                .Select(q => (DateTime?)q.CreatedAt)
                .FirstOrDefaultAsync();
        });
    }

    /// <summary>
    /// Replaces only the text of one queued item. An unknown queueId does nothing and broadcasts
    /// nothing.
    /// </summary>
    public async Task UpdateQueuedMessageContentAsync(int queueId, string newContent)
    {
        await ExecuteWithScopeAsync(async (context, _) =>
        {
            var queuedMessage = await context.MessageQueues
                .FirstOrDefaultAsync(q => q.Id == queueId);

            if (queuedMessage != null)
            {
                // Deserialize the existing content
                var jsonOptions = new JsonSerializerOptions 
                { 
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                    WriteIndented = false,
                    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                };
                
                // Content is parsed from ContentJson using camelCase names. If parsing throws or
                // yields null, a fresh UserInputMessageContent is used, so any other fields the
                // item held are dropped and only the new text remains.
                UserInputMessageContent? content;
                try
                {
                    content = JsonSerializer.Deserialize<UserInputMessageContent>(queuedMessage.ContentJson, jsonOptions);
                }
                catch
                {
                    // If deserialization fails, create a new content object
                    content = new UserInputMessageContent();
                }
                
                if (content == null)
                {
                    content = new UserInputMessageContent();
                }
                
                // Update the text content
                content.Text = newContent;
                
                // Re-serialize and save
                queuedMessage.ContentJson = content.Serialize();
                
                // NHibernate raises StaleObjectStateException when the row changed or vanished
                // after it was loaded. Here that ends the call with a warning and no broadcast.
                try
                {
                    await context.SaveChangesAsync();
                }
                catch (StaleObjectStateException)
                {
                    _logger.LogWarning("Queue item {QueueId} was already removed or modified by another process", queueId);
                    return; // Item already deleted/modified, nothing more to do
                }
                
                // Broadcast queue update
                var queuedMessages = await GetQueuedMessagesAsync(queuedMessage.ChatId);
                await _eventBroadcastService.BroadcastQueuedMessagesUpdateAsync(queuedMessage.ChatId, queuedMessages);
                
                _logger.LogInformation("Updated queued message {QueueId} content", queueId);
            }
        });
    }

    public async Task<MessageQueue?> GetQueuedMessageByIdAsync(int queueId)
    {
        return await ExecuteWithScopeAsync(async (context, _) =>
        {
            var queuedMessage = await context.MessageQueues
                .FirstOrDefaultAsync(q => q.Id == queueId);
            
            return queuedMessage;
        });
    }

    /// <summary>
    /// Deletes one queue row; ProcessMessageAsync calls this before handing the message to the
    /// backend. A missing or already deleted row only logs a warning. Any other save failure is
    /// rethrown into ProcessMessageAsync's catch, so that message is not sent.
    /// </summary>
    public async Task RemoveQueuedMessageAsync(int queueId)
    {
        await ExecuteWithScopeAsync(async (context, _) =>
        {
            var queuedMessage = await context.MessageQueues
                .FirstOrDefaultAsync(q => q.Id == queueId);

            if (queuedMessage != null)
            {
                _logger.LogInformation("Removing queued message {QueueId} for chat {ChatId}", queueId, queuedMessage.ChatId);

                context.Remove(queuedMessage);
                
                try
                {
                    var changes = await context.SaveChangesAsync();
                    _logger.LogInformation("SaveChangesAsync returned {Changes} changes for removing queue item {QueueId}", changes, queueId);
                    
                    // Broadcast updated queue
                    var queuedMessages = await GetQueuedMessagesAsync(queuedMessage.ChatId);
                    _logger.LogInformation("After removal, found {Count} remaining queued messages for chat {ChatId}", 
                        queuedMessages.Count, queuedMessage.ChatId);
                    await _eventBroadcastService.BroadcastQueuedMessagesUpdateAsync(queuedMessage.ChatId, queuedMessages);
                    
                    _logger.LogInformation("Successfully removed queued message {QueueId}", queueId);
                }
                catch (StaleObjectStateException)
                {
                    _logger.LogWarning("Queue item {QueueId} was already removed by another process", queueId);
                    // Item already deleted, nothing more to do
                }
                catch (Exception ex)
                {
                    ex.LogException(_logger, "Failed to remove queued message {QueueId}", queueId);
                    throw;
                }
            }
            else
            {
                _logger.LogWarning("Queue item {QueueId} not found in database", queueId);
            }
        });
    }
    
    /// <summary>
    /// Paused rows stay in the broadcast list but drop out of the active queries, so the processing
    /// loop passes over them until they are unpaused. An unknown queueId only logs.
    /// </summary>
    public async Task ToggleMessagePauseAsync(int queueId, bool isPaused)
    {
        await ExecuteWithScopeAsync(async (context, _) =>
        {
            var queuedMessage = await context.MessageQueues
                .FirstOrDefaultAsync(q => q.Id == queueId);

            if (queuedMessage != null)
            {
                queuedMessage.IsPaused = isPaused;
                
                try
                {
                    await context.SaveChangesAsync();
                }
                catch (StaleObjectStateException)
                {
                    _logger.LogWarning("Queue item {QueueId} was already removed or modified by another process", queueId);
                    return; // Item already deleted/modified, nothing more to do
                }
                
                // Broadcast queue update
                var queuedMessages = await GetQueuedMessagesAsync(queuedMessage.ChatId);
                await _eventBroadcastService.BroadcastQueuedMessagesUpdateAsync(queuedMessage.ChatId, queuedMessages);
                
                _logger.LogInformation("Toggled pause state for queued message {QueueId} to {IsPaused}", queueId, isPaused);
            }
            else
            {
                _logger.LogInformation("Queue item {QueueId} not found or not in queued status", queueId);
            }
        });
    }

    /// <summary>
    /// Replaces a chat's entire queue: items that carry a persisted Id keep their row and are
    /// updated in place, items without an Id are created, and persisted rows absent from the
    /// new list are removed. The queue order follows the order of the given items.
    /// </summary>
    public async Task<List<MessageQueue>> ReplaceChatQueueAsync(int chatId, IReadOnlyList<QueueReplacementItem> items)
    {
        // The whole call shares one base time: item i gets CreatedAt base plus i seconds, and that
        // timestamp fixes its place in the CreatedAt-sorted reads.
        var baseTime = DateTime.UtcNow;
        // The per-item lambdas capture these counters. The loop awaits each lambda before starting
        // the next, so the counters are updated one at a time.
        var kept = 0;
        var created = 0;
        var deleted = 0;

        try
        {
            // Step 1 (independent session/transaction): prune rows missing from the request.
            var deleteOk = await ExecuteWithScopeAsync(async (context, _) =>
            {
                // An Id of 0 or less marks a new item and references no row. An empty list, or one
                // holding only new items, therefore deletes all of the chat's existing rows.
                var referencedIds = items.Where(i => i.Id > 0).Select(i => i.Id).ToHashSet();
                var existing = await context.MessageQueues.Where(q => q.ChatId == chatId).ToListAsync();
                var unreferenced = existing.Where(r => !referencedIds.Contains(r.Id)).ToList();

                foreach (var row in unreferenced)
                    context.Remove(row);

                try
                {
                    await context.SaveChangesAsync();
                }
                catch (StaleObjectStateException)
                {
                    _logger.LogWarning("Stale queue rows while replacing queue for chat {ChatId}; skipping upsert step", chatId);
                    // On a stale row, every step 2 upsert is skipped. The current queue is still
                    // read, broadcast and returned below, and the deleted count stays 0.
                    return false;
                }

                deleted = unreferenced.Count;
                return true;
            });

            // Step 2: upsert each desired item in its own session (a stale/missing row only skips
            // that item — mirroring the per-item resilience of UpdateQueuedMessageContentAsync).
            if (deleteOk)
            {
                for (var i = 0; i < items.Count; i++)
                {
                    var item = items[i];
                    // Copied so each lambda captures this iteration's position rather than the
                    // shared loop variable.
                    var index = i;

                    await ExecuteWithScopeAsync(async (context, _) =>
                    {
                        MessageQueue? row = null;
                        if (item.Id > 0)
                        {
                            // Because of the ChatId filter, an Id that belongs to another chat
                            // counts as missing: the item is skipped, not moved and not recreated.
                            row = await context.MessageQueues.FirstOrDefaultAsync(q => q.Id == item.Id && q.ChatId == chatId);
                            if (row is null)
                            {
                                _logger.LogInformation("Queue item {QueueItemId} of chat {ChatId} disappeared while replacing the queue; skipped",
                                    item.Id, chatId);
                                return;
                            }
                        }

                        var isNew = row is null;
                        // New rows get the user role, the userInput type and an empty Model.
                        // Existing rows keep their Model.
                        if (isNew)
                            row = new MessageQueue { ChatId = chatId, Role = "user", MessageType = "userInput", Model = string.Empty };

                        row!.Content = new UserInputMessageContent { Text = item.Text };
                        row.Raw = JsonSerializer.Serialize(new
                        {
                            type = "user",
                            message = new { content = new[] { new { type = "text", text = item.Text } } }
                        });
                        // Worked example: items [Id 7, new, Id 9] with base time T give row 7
                        // CreatedAt T and order 1, the new row T+1s and order 2, and row 9 T+2s
                        // and order 3. If an Id appears twice, the later position's text and time
                        // win and the row is counted as kept twice.
                        row.CreatedAt = baseTime.AddSeconds(index);
                        row.ProcessingOrder = index + 1;
                        // A null IsPaused keeps the row's current pause state; for a new row that
                        // is the value MessageQueue starts with.
                        row.IsPaused = item.IsPaused ?? row.IsPaused;

                        if (isNew)
                            context.Add(row);

                        // A stale save skips only this item, and neither counter is incremented
                        // for it.
                        try
                        {
                            await context.SaveChangesAsync();
                        }
                        catch (StaleObjectStateException)
                        {
                            _logger.LogWarning("Queue item {QueueItemId} of chat {ChatId} went stale while replacing the queue; skipped",
                                item.Id, chatId);
                            return;
                        }

                        if (isNew) created++; else kept++;
                    });
                }
            }

            // Runs even when step 2 was skipped, so the caller and clients both get the queue as
            // it now stands.
            var result = await GetQueuedMessagesAsync(chatId);
            await _eventBroadcastService.BroadcastQueuedMessagesUpdateAsync(chatId, result);
            _logger.LogInformation("Replaced queue for chat {ChatId}: {Kept} kept, {Created} created, {Deleted} deleted",
                chatId, kept, created, deleted);
            return result;
        }
        catch (Exception ex)
        {
            ex.LogException(_logger, "Failed to replace queue for chat {ChatId}", chatId);
            // Rows saved in earlier scopes stay saved; the error is logged and rethrown.
            throw;
        }
    }
}
