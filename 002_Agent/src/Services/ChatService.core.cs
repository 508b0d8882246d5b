using Agent.Data;
using Agent.Data.NHibernate;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NHibernate.Linq;

namespace Agent.Services;

public partial class ChatService
{
    #region Chat Messages
    
    /// <summary>
    /// Finds a specific message by SessionId or DB Id with eager loading of Chat
    /// </summary>
    public ChatMessage? FindMessageByIdentifier(string identifier)
    {
        var (context, scope) = CreateContext();
        using (scope)
        {
            // First try to find by SessionId
            var messageByMessageId = context.ChatMessages
                .Fetch(m => m.Chat)
                .FirstOrDefault(m => m.SessionId == identifier);
            
            // A SessionId match wins over a numeric Id match, so an identifier such as "42" that
            // is also some message's SessionId returns that message, not the one with Id 42.
            if (messageByMessageId != null)
                return messageByMessageId;
            
            // If not found, try to find by DB Id (integer)
            if (int.TryParse(identifier, out var messageId))
            {
                // Reached only when no SessionId matched and the identifier parses as an int;
                // otherwise the method returns null.
                var messageByDbId = context.ChatMessages
                    .Fetch(m => m.Chat)
                    .FirstOrDefault(m => m.Id == messageId);
                return messageByDbId;
            }
            
            return null;
        }
    }

    #endregion
    
    #region Chat Deletion
    
    /// <summary>
    /// Updates a chat in the database
    /// </summary>
    public void UpdateChat(Chat chat)
    {
        var (context, scope) = CreateContext();
        using (scope)
        {
            chat.UpdatedAt = DateTime.UtcNow;
            // UpdatedAt is set before Update so the new timestamp is part of the saved state.
            context.Update(chat);
            context.SaveChanges();
        }
    }

    /// <summary>
    /// Deletes a chat and all its related data
    /// </summary>
    public void DeleteChat(int chatId)
    {
        _logger.LogInformation("Deleting chat {ChatId}", chatId);
        
        var (context, scope) = CreateContext();
        using (scope)
        {
            var chat = context.ChatsNoCache.FirstOrDefault(c => c.Id == chatId);
            
            if (chat == null)
            {
                _logger.LogWarning("Chat {ChatId} not found for deletion", chatId);
                return;
            }
        
            DeleteChatWithDependents(context, chat);
            // The save happens before the broadcast, so clients are told of the deletion only
            // after it is committed.
            context.SaveChanges();
            
            _logger.LogInformation("Successfully deleted chat {ChatId}", chatId);
            
            // Send SignalR notifications in background thread to avoid blocking
            Task.Run(async () =>
            {
                try
                {
                    // Runs fire-and-forget after the scope may be disposed; it uses only chatId
                    // and the injected broadcast service, not the context. Failures are logged and
                    // never reach the caller.
                    await _eventBroadcastService.BroadcastChatDeletedAsync(chatId);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error sending SignalR notification for chat deletion");
                }
            });
        }
    }

    /// <summary>
    /// Recursively deletes a chat and all dependent entities
    /// </summary>
    private void DeleteChatWithDependents(CodeDbContext context, Chat chat)
    {
        // First, recursively load and delete any child chats
        var childChats = context.ChatsNoCache
            .Where(c => c.ParentChatId == chat.Id)
            .ToList();
        
        // Children are deleted depth-first before their parent, so each chat is removed only after
        // every chat whose ParentChatId points at it.
        foreach (var childChat in childChats)
        {
            DeleteChatWithDependents(context, childChat);
        }
        
        // Detach all entities types that reference this chat that might have been cached
        DetachFromChat<Commit>(context, chat.Id);
        
        // Delete message queue items
        var messages = context.MessageQueuesNoCache
            .Where(m => m.ChatId == chat.Id)
            .ToList();
        // Queued messages must be removed before the chat itself so no queue row is left pointing
        // at a deleted chat; they are loaded through the no-cache set so rows removed elsewhere
        // are not missed.
        context.RemoveRange(messages);
        
        context.Remove(chat);
    }
    

    /// <summary>
    /// Clears the chat reference on entities of type T and evicts them from the second-level cache
    /// </summary>
    private static void DetachFromChat<T>(CodeDbContext context, int chatId)
    {
        // This is a bulk HQL update run straight against the database, so entities already loaded
        // in the session or second-level cache keep the old ChatId; evicting the whole type
        // afterwards stops stale cached rows from pointing at the deleted chat.
        context.Session
            .CreateQuery($"update {typeof(T).Name} set ChatId = null where ChatId = :chatId")
            .SetParameter("chatId", chatId)
            .ExecuteUpdate();
        // Evicts every cached entity of type T, not only those of this chat.
        context.Session.SessionFactory.Evict(typeof(T));
    }

    #endregion

    #region Message Deletion

    /// <summary>Deletes messages in a chat starting from the given message ID.</summary>
    public int DeleteMessagesFrom(int chatId, int fromMessageId, bool inclusive)
    {
        var (context, scope) = CreateContext();
        using (scope)
        {
            var chat = context.ChatsNoCache.FirstOrDefault(c => c.Id == chatId);
            if (chat == null)
            {
                _logger.LogWarning("DeleteMessagesFrom: chat {ChatId} not found", chatId);
                return 0;
            }

            // Ids are compared numerically, so "from" means every message with a higher Id in this
            // chat (and the given Id itself when inclusive), whatever its position in the
            // conversation.
            var messagesToDelete = context.ChatMessagesNoCache
                .Where(m => m.ChatId == chatId && (inclusive ? m.Id >= fromMessageId : m.Id > fromMessageId))
                .ToList();

            if (messagesToDelete.Count == 0)
                return 0;

            context.RemoveRange(messagesToDelete);

            // Counters are clamped at zero so a count that is already out of step with the rows
            // cannot go negative. Example: MessageCount 3 with 5 rows deleted gives 0.
            chat.MessageCount = Math.Max(0, chat.MessageCount - messagesToDelete.Count);
            // Only user "userInput" messages count as prompts, matching the filters used in the
            // stats queries.
            chat.Prompts = Math.Max(0L, chat.Prompts - messagesToDelete.Count(m => m.Role == "user" && m.MessageType == "userInput"));
            chat.UpdatedAt = DateTime.UtcNow;

            context.SaveChanges();

            _logger.LogInformation("Deleted {Count} message(s) from chat {ChatId} (from message {FromMessageId}, inclusive={Inclusive})",
                messagesToDelete.Count, chatId, fromMessageId, inclusive);

            return messagesToDelete.Count;
        }
    }
    
    #endregion

    #region Stats
    
    /// <summary>
    /// Gets the count of user prompts in the last 5 hours
    /// </summary>
    public int GetPromptsCountLast5Hours()
    {
        // The cutoff is taken before the query, so the window is a rolling five hours back from
        // the call time in UTC.
        var fiveHoursAgo = DateTime.UtcNow.AddHours(-5);
        
        var (context, scope) = CreateContext();
        using (scope)
        {
            // Only the count is materialized
            var count = context.ChatMessages
                .Count(m => m.Role == "user" &&
                            m.MessageType == "userInput" &&
                            m.CreatedAt >= fiveHoursAgo);
            
            return count;
        }
    }
    
    /// <summary>
    /// Gets daily statistics (prompts, messages, tokens, cost) for messages created since midnight UTC
    /// </summary>
    public (long PromptsCount, long MessagesCount, long TotalInputTokens, long TotalOutputTokens, long TotalCacheReadTokens, long TotalCacheWriteTokens, decimal TotalCost) GetDailyStats()
    {
        // Day boundary is midnight UTC, not local midnight, so "today" starts at a fixed hour for
        // every user.
        var todayStart = DateTime.UtcNow.Date; // Midnight UTC today
        
        var (context, scope) = CreateContext();
        using (scope)
        {
            // Optimized: Only select the specific fields needed for stats, no entity overhead
            var stats = context.ChatMessages
                .Where(m => m.CreatedAt >= todayStart)
                .GroupBy(m => 1) // Group all to single group for aggregation
                .Select(g => new
                {
                    PromptsCount = (long)g.Count(m => m.Role == "user" && m.MessageType == "userInput"),
                    MessagesCount = (long)g.Count(),
                    TotalInputTokens = g.Sum(m => (long?)m.InputTokens) ?? 0L,
                    TotalOutputTokens = g.Sum(m => (long?)m.OutputTokens) ?? 0L,
                    TotalCacheReadTokens = g.Sum(m => (long?)m.CacheReadTokens) ?? 0L,
                    TotalCacheWriteTokens = g.Sum(m => (long?)m.CacheWriteTokens) ?? 0L,
                    TotalCost = g.Sum(m => (decimal?)(decimal)m.Cost) ?? 0m
                })
                .FirstOrDefault();
            
            // If no messages found, return zeros
            var result = stats ?? new
            {
                PromptsCount = 0L,
                MessagesCount = 0L,
                TotalInputTokens = 0L,
                TotalOutputTokens = 0L,
                TotalCacheReadTokens = 0L,
                TotalCacheWriteTokens = 0L,
                TotalCost = 0m
            };
            
            _logger.LogInformation("Retrieved daily stats: prompts={Prompts}, messages={Messages}, inputTokens={Input}, outputTokens={Output}, cacheTokens={Cache}, cost={Cost}",
                result.PromptsCount, result.MessagesCount, result.TotalInputTokens, result.TotalOutputTokens, result.TotalCacheReadTokens, result.TotalCost);
            
            return (result.PromptsCount, result.MessagesCount, result.TotalInputTokens, result.TotalOutputTokens, result.TotalCacheReadTokens, result.TotalCacheWriteTokens, result.TotalCost);
        }
    }
    
    #endregion

}
