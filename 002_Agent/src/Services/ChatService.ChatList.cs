using Agent;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Agent.Models;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Agent.Data.NHibernate;
using NHibernate.Linq;

namespace Agent.Services;

/// <summary>
/// Service for managing chat history, analytics, and LLM cost tracking.
/// 
/// This service handles:
/// - Chat and message persistence to the database
/// - Token usage analytics and cost calculations
/// - Message processing time statistics
/// 
/// All methods use NHibernate to interact with the database.
/// </summary>
public partial class ChatService
{
    /// <summary>
    /// Extracts message ID from raw JSON content (from Claude Code API).
    /// Raw JSON format: {"message":{"id":"msg_xxx",...},"session_id":"sess_xxx"}
    /// </summary>
    private string? ExtractMessageIdFromRawJson(string rawJson)
    {
        try
        {
            // Any parse failure or missing "message.id" path returns null rather than throwing. An
            // "id" that is not a JSON string makes GetString throw, and the catch below turns that
            // into null as well.
            var jsonDoc = JsonSerializer.Deserialize<JsonElement>(rawJson);
            if (jsonDoc.TryGetProperty("message", out var messageObj) &&
                messageObj.TryGetProperty("id", out var idElement))
            {
                return idElement.GetString();
            }
        }
        catch
        {
            // Not valid JSON or doesn't have the expected structure
        }
        return null;
    }

    /// <summary>
    /// Calculates cost breakdown from UsageInfoContent.
    /// </summary>
    private CostBreakdown CalculateCostBreakdownFromUsage(Agent.Data.UsageInfoContent usage, string? modelName = null)
    {
        // A null usage gives a zeroed breakdown. Missing token counts are treated as 0.
        if (usage == null)
            return default;

        return _pricingService.CalculateCostBreakdown(
            usage.InputTokens ?? 0,
            usage.OutputTokens ?? 0,
            usage.CacheWriteTokens ?? 0,
            usage.CacheReadTokens ?? 0,
            modelName);
    }

    /// <summary>
    /// Calculates cost breakdown from token counts directly.
    /// </summary>
    private CostBreakdown CalculateCostBreakdownFromTokens(
        int inputTokens,
        int outputTokens,
        int cacheWriteTokens,
        int cacheReadTokens,
        string? modelName = null)
    {
        return _pricingService.CalculateCostBreakdown(
            inputTokens,
            outputTokens,
            cacheWriteTokens,
            cacheReadTokens,
            modelName);
    }

    /// <summary>
    /// Recalculates chat totals from all messages. This is the single source of truth for chat totals.
    /// </summary>
    private void RecalculateChatTotals(Data.Chat chat)
    {
        _logger.LogInformation("Recalculating totals for chat {ChatId}", chat.Id);

        // Every total is reset before summing, so calling this again on the same chat gives the
        // same result instead of doubling the totals. Commits is not derived from the messages,
        // so its recorded value is kept.
        chat.TotalInputTokens = 0;
        chat.TotalOutputTokens = 0;
        chat.TotalCacheWriteTokens = 0;
        chat.TotalCacheReadTokens = 0;
        chat.TotalCost = 0d;
        chat.TotalInputCost = 0d;
        chat.TotalOutputCost = 0d;
        chat.TotalCacheWriteCost = 0d;
        chat.TotalCacheReadCost = 0d;
        chat.TotalProcessingTimeMs = 0;
        chat.Prompts = 0;
        chat.MessageCount = 0;

        foreach (var msg in chat.Messages)
        {
            // Sum all tokens from messages
            chat.TotalInputTokens += msg.InputTokens;
            chat.TotalOutputTokens += msg.OutputTokens;
            chat.TotalCacheWriteTokens += msg.CacheWriteTokens;
            chat.TotalCacheReadTokens += msg.CacheReadTokens;
            chat.TotalCost += msg.Cost;

            // Calculate cost breakdown from tokens for this message
            if (msg.Cost > 0d && (msg.InputTokens > 0 || msg.OutputTokens > 0 || msg.CacheWriteTokens > 0 || msg.CacheReadTokens > 0))
            {
                // Every message is priced with the chat's model, not a per-message model. For
                // example, two messages of 1000 input tokens each are priced as two separate
                // 1000-token calls, and their results are summed.
                var costBreakdown = CalculateCostBreakdownFromTokens(
                    msg.InputTokens,
                    msg.OutputTokens,
                    msg.CacheWriteTokens,
                    msg.CacheReadTokens,
                    chat.Model);

                chat.TotalInputCost += costBreakdown.InputCost;
                chat.TotalOutputCost += costBreakdown.OutputCost;
                chat.TotalCacheWriteCost += costBreakdown.CacheWriteCost;
                chat.TotalCacheReadCost += costBreakdown.CacheReadCost;
            }

            // Sum time
            chat.TotalProcessingTimeMs += msg.ProcessingTimeMs;

            // Count user prompts (actual user messages, not tool_result messages)
            if (msg.Role == "user" && msg.MessageType == "userInput")
            {
                chat.Prompts++;
            }
        }

        // Set message count (all messages)
        chat.MessageCount = chat.Messages.Count;

        _logger.LogInformation(
            "Recalculated totals for chat {ChatId}: Input={Input}, Output={Output}, CacheWrite={CacheWrite}, CacheRead={CacheRead}, " +
            "Cost={Cost}, InputCost={InputCost}, OutputCost={OutputCost}, CacheWriteCost={CacheWriteCost}, CacheReadCost={CacheReadCost}, Time={Time}ms, Prompts={Prompts}, MessageCount={MsgCount}",
            chat.Id,
            chat.TotalInputTokens,
            chat.TotalOutputTokens,
            chat.TotalCacheWriteTokens,
            chat.TotalCacheReadTokens,
            chat.TotalCost,
            chat.TotalInputCost,
            chat.TotalOutputCost,
            chat.TotalCacheWriteCost,
            chat.TotalCacheReadCost,
            chat.TotalProcessingTimeMs,
            chat.Prompts,
            chat.MessageCount);
    }

    /// <summary>
    /// Retrieves all chats.
    /// Returns chat metadata only (no messages) for efficient transfer.
    /// </summary>
    public List<ChatListItem> GetChatList(bool includeSubagents = false)
    {
        var stopwatch = Stopwatch.StartNew();
        var (context, scope) = CreateContext();
        using (scope)
        {
            var chats = context.Chats
                .Where(c => includeSubagents || c.ParentChat == null)
                .OrderByDescending(c => c.UpdatedAt)
                .ToList();

            // Batch-load sub-agent counts for all root chats in a single query
            var chatIds = chats.Select(c => c.Id).ToList();
            // One grouped query counts direct children for all listed chats. It uses ChatsNoCache,
            // so the counts reflect the database even if Chats is cached.
            var subAgentCounts = context.ChatsNoCache
                .Where(c => c.ParentChat != null && chatIds.Contains(c.ParentChat!.Id))
                .GroupBy(c => c.ParentChat!.Id)
                .Select(g => new { ParentId = g.Key, Count = g.Count() })
                .ToDictionary(x => x.ParentId, x => x.Count);

            var result = new List<ChatListItem>(chats.Count);
            foreach (var chat in chats)
            {
                result.Add(new ChatListItem
                {
                    Id = chat.Id,
                    SessionId = chat.SessionId ?? string.Empty,
                    Title = chat.Title,
                    Model = chat.Model,
                    Skill = Helpers.ChatSkills.Resolve(chat.Skill),
                    Label = chat.Label ?? string.Empty,
                    CreatedAt = chat.CreatedAt,
                    UpdatedAt = chat.UpdatedAt,
                    TotalCost = chat.TotalCost,
                    TotalInputTokens = chat.TotalInputTokens,
                    TotalOutputTokens = chat.TotalOutputTokens,
                    TotalCacheWriteTokens = chat.TotalCacheWriteTokens,
                    TotalCacheReadTokens = chat.TotalCacheReadTokens,
                    TotalProcessingTimeMs = chat.TotalProcessingTimeMs,
                    Prompts = chat.Prompts,
                    MessageCount = chat.MessageCount,
                    Commits = chat.Commits,
                    Messages = null,
                    ParentChatId = chat.ParentChatId,
                    AgentId = chat.AgentId,
                    AgentDescription = chat.AgentDescription,
                    SubAgentCount = subAgentCounts.GetValueOrDefault(chat.Id),
                    AgenticInputTokens = chat.AgenticInputTokens,
                    AgenticOutputTokens = chat.AgenticOutputTokens,
                    AgenticCacheWriteTokens = chat.AgenticCacheWriteTokens,
                    AgenticCacheReadTokens = chat.AgenticCacheReadTokens,
                    AgenticTotalCost = chat.AgenticTotalCost,
                    AgenticTotalProcessingTimeMs = chat.AgenticTotalProcessingTimeMs,
                    AgenticMessageCount = chat.AgenticMessageCount
                });
            }

            stopwatch.Stop();
            _logger.LogInformation("Retrieved {ChatCount} chats from database in {ElapsedMs}ms", result.Count, stopwatch.ElapsedMilliseconds);
            return result;
        }
    }

    /// <summary>
    /// Gets the most recently updated chat.
    /// </summary>
    public ChatListItem? GetLatestChat()
    {
        var (context, scope) = CreateContext();
        using (scope)
        {
            // This query has no root-chat filter, so the newest chat may be a subagent chat.
            // SubAgentCount is left at its default here.
            var chat = context.Chats
                .OrderByDescending(c => c.UpdatedAt)
                .FirstOrDefault();

            if (chat == null)
                return null;

            return new ChatListItem
            {
                Id = chat.Id,
                SessionId = chat.SessionId ?? string.Empty,
                Title = chat.Title,
                Model = chat.Model,
                Skill = Helpers.ChatSkills.Resolve(chat.Skill),
                Label = chat.Label ?? string.Empty,
                CreatedAt = chat.CreatedAt,
                UpdatedAt = chat.UpdatedAt,
                TotalCost = chat.TotalCost,
                TotalInputTokens = chat.TotalInputTokens,
                TotalOutputTokens = chat.TotalOutputTokens,
                TotalCacheWriteTokens = chat.TotalCacheWriteTokens,
                TotalCacheReadTokens = chat.TotalCacheReadTokens,
                TotalProcessingTimeMs = chat.TotalProcessingTimeMs,
                Prompts = chat.Prompts,
                MessageCount = chat.MessageCount,
                Commits = chat.Commits,
                ParentChatId = chat.ParentChatId,
                AgentId = chat.AgentId,
                AgentDescription = chat.AgentDescription,
                AgenticInputTokens = chat.AgenticInputTokens,
                AgenticOutputTokens = chat.AgenticOutputTokens,
                AgenticCacheWriteTokens = chat.AgenticCacheWriteTokens,
                AgenticCacheReadTokens = chat.AgenticCacheReadTokens,
                AgenticTotalCost = chat.AgenticTotalCost,
                AgenticTotalProcessingTimeMs = chat.AgenticTotalProcessingTimeMs,
                AgenticMessageCount = chat.AgenticMessageCount
            };
        }
    }

    /// <summary>
    /// Finds the most recently updated empty chat (0 messages, not a subagent)
    /// that wasn't created in this request, and reinitializes it with the new values.
    /// This prevents creating duplicate empty chats.
    /// </summary>
    /// <param name="model">Model to assign to the reinitialized chat</param>
    /// <param name="skill">Skill to assign to the reinitialized chat</param>
    /// <param name="excludeIds">Chat IDs created in this request to exclude</param>
    /// <returns>The ID of the reinitialized chat, or null if no empty chat was found</returns>
    public int? TryReuseEmptyChat(string model, string skill, List<int> excludeIds)
    {
        var (context, scope) = CreateContext();
        using (scope)
        {
            // A chat can be reused only if it is a root chat with no messages and no session ID.
            // Once UpdateChatSessionId has set a session ID, the chat can no longer be chosen
            // here.
            var query = context.ChatsNoCache
                .Where(c => c.ParentChat == null && c.MessageCount == 0 && c.SessionId == null);

            // A null or empty exclude list adds no filter, so any empty root chat can be chosen.
            if (excludeIds is { Count: > 0 })
            {
                query = query.Where(c => !excludeIds.Contains(c.Id));
            }

            var chat = query
                .OrderByDescending(c => c.UpdatedAt)
                .FirstOrDefault();

            if (chat == null)
                return null;

            // Reinitialize the chat with the new values
            chat.CreatedAt = DateTime.UtcNow;
            chat.UpdatedAt = DateTime.UtcNow;
            chat.Model = model;
            // The skill is stored in resolved form, the same form the list methods return.
            chat.Skill = Helpers.ChatSkills.Resolve(skill);
            context.Update(chat);
            context.SaveChanges();

            return chat.Id;
        }
    }

    /// <summary>
    /// Returns the skill and model to use when creating a new chat.
    /// If a chatId is provided, inherits from that chat.
    /// Otherwise, inherits from the most recently updated root chat.
    /// </summary>
    public (string Skill, string Model)? GetNewChatInheritance(int? fromChatId)
    {
        var (context, scope) = CreateContext();
        using (scope)
        {
            // When fromChatId is given, the chat is looked up by ID alone and may be a subagent
            // chat. Without it, only root chats are considered. An unknown ID or an empty table
            // gives null rather than a default.
            var result = fromChatId.HasValue
                ? context.ChatsNoCache
                    .Where(c => c.Id == fromChatId.Value)
                    .Select(c => new { c.Skill, c.Model })
                    .FirstOrDefault()
                : context.ChatsNoCache
                    .Where(c => c.ParentChat == null)
                    .OrderByDescending(c => c.UpdatedAt)
                    .Select(c => new { c.Skill, c.Model })
                    .FirstOrDefault();

            return result != null
                ? (Helpers.ChatSkills.Resolve(result.Skill), result.Model)
                : null;
        }
    }

    /// <summary>
    /// Retrieves chats that have been updated since the specified time.
    /// Returns chat metadata only (no messages) for efficient transfer.
    /// </summary>
    /// <param name="since">The timestamp to filter chats by</param>
    /// <returns>Tuple containing list of chats and list of chat IDs that are no longer visible</returns>
    public (List<ChatListItem> Chats, List<int> RemovedChatIds) GetChatUpdates(DateTime since)
    {
        var stopwatch = Stopwatch.StartNew();
        var (context, scope) = CreateContext();
        using (scope)
        {
            // The strict ">" leaves out chats whose UpdatedAt equals since, so a caller that
            // passes the last UpdatedAt it saw does not get that chat again. This query reads
            // through ChatsNoCache and includes subagent chats.
            var chats = context.ChatsNoCache
                .Where(c => c.UpdatedAt > since)
                .OrderByDescending(c => c.UpdatedAt)
                .ToList();

            // Batch-load sub-agent counts for the returned chats
            var chatIds = chats.Select(c => c.Id).ToList();
            // Sub-agent counts come from one grouped query rather than one query per chat. Chats
            // with no children are missing from the dictionary and get 0 from GetValueOrDefault.
            var subAgentCounts = context.ChatsNoCache
                .Where(c => c.ParentChat != null && chatIds.Contains(c.ParentChat!.Id))
                .GroupBy(c => c.ParentChat!.Id)
                .Select(g => new { ParentId = g.Key, Count = g.Count() })
                .ToDictionary(x => x.ParentId, x => x.Count);

            var result = new List<ChatListItem>(chats.Count);
            foreach (var chat in chats)
            {
                result.Add(new ChatListItem
                {
                    Id = chat.Id,
                    SessionId = chat.SessionId ?? string.Empty,
                    Title = chat.Title,
                    Model = chat.Model,
                    Skill = Helpers.ChatSkills.Resolve(chat.Skill),
                    Label = chat.Label ?? string.Empty,
                    CreatedAt = chat.CreatedAt,
                    UpdatedAt = chat.UpdatedAt,
                    TotalCost = chat.TotalCost,
                    TotalInputTokens = chat.TotalInputTokens,
                    TotalOutputTokens = chat.TotalOutputTokens,
                    TotalCacheWriteTokens = chat.TotalCacheWriteTokens,
                    TotalCacheReadTokens = chat.TotalCacheReadTokens,
                    TotalProcessingTimeMs = chat.TotalProcessingTimeMs,
                    Prompts = chat.Prompts,
                    MessageCount = chat.MessageCount,
                    Commits = chat.Commits,
                    Messages = null,
                    ParentChatId = chat.ParentChatId,
                    AgentId = chat.AgentId,
                    AgentDescription = chat.AgentDescription,
                    SubAgentCount = subAgentCounts.GetValueOrDefault(chat.Id),
                    AgenticInputTokens = chat.AgenticInputTokens,
                    AgenticOutputTokens = chat.AgenticOutputTokens,
                    AgenticCacheWriteTokens = chat.AgenticCacheWriteTokens,
                    AgenticCacheReadTokens = chat.AgenticCacheReadTokens,
                    AgenticTotalCost = chat.AgenticTotalCost,
                    AgenticTotalProcessingTimeMs = chat.AgenticTotalProcessingTimeMs,
                    AgenticMessageCount = chat.AgenticMessageCount
                });
            }

            stopwatch.Stop();
            _logger.LogInformation("Retrieved {ChatCount} chat updates since {Since} in {ElapsedMs}ms", result.Count, since, stopwatch.ElapsedMilliseconds);
            // The second list is always empty here.
            return (result, new List<int>());
        }
    }

    /// <summary>
    /// Updates the SessionId for a chat. This should be called when a new SessionId is discovered
    /// (e.g., at the end of a session or during streaming).
    /// </summary>
    public void UpdateChatSessionId(int chatId, string sessionId)
    {
        // Reject "null" string, empty strings, or very short strings (likely artificial) - these are not real session IDs
        if (string.IsNullOrEmpty(sessionId) ||
            sessionId == "null" ||
            sessionId == "undefined" ||
            sessionId.Trim().Length < 3)
        {
            _logger.LogWarning("Rejecting invalid or artificial session ID in UpdateChatSessionId: {SessionId}", sessionId);
            return;
        }

        var (context, scope) = CreateContext();
        using (scope)
        {
            var chat = context.Chats.FirstOrDefault(c => c.Id == chatId);
            if (chat == null)
            {
                _logger.LogWarning("Chat {ChatId} not found for session ID update", chatId);
                return;
            }

            chat.SessionId = sessionId;
            // Bumping UpdatedAt makes the change appear in GetChatUpdates and moves the chat to
            // the top of the list.
            chat.UpdatedAt = DateTime.UtcNow;

            context.Update(chat);
            context.SaveChanges();
        }
    }

    /// <summary>
    /// Increments the commit count for a chat. Called when a commit is successfully made in the chat.
    /// </summary>
    public void IncrementCommits(int chatId)
    {
        var (context, scope) = CreateContext();
        using (scope)
        {
            // The chat is read through ChatsNoCache so the increment starts from the stored count.
            // An unknown ID is a silent no-op.
            var chat = context.ChatsNoCache.FirstOrDefault(c => c.Id == chatId);
            if (chat == null)
                return;

            chat.Commits++;
            context.Update(chat);
            context.SaveChanges();
            _logger.LogInformation("Incremented commits for chat {ChatId} to {Commits}", chatId, chat.Commits);

            // The broadcast and analytics push run in the background so the caller returns once
            // the count is saved; a failure in either is logged and never reaches the caller. The
            // closure keeps using this chat object after the scope block ends.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _eventBroadcastService.BroadcastCommitsUpdateAsync(chatId, chat.Commits);
                    var projectName = _projectSettingsService.GetProjectName();
                    await _clickHouseAnalytics.PushChatAsync(projectName, chat);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to broadcast commits update for chat {ChatId}", chatId);
                }
            });
        }
    }

    /// <summary>
    /// Gets a chat message by ID, with its chat loaded.
    /// </summary>
    public Data.ChatMessage? GetMessageById(int messageId)
    {
        var (context, scope) = CreateContext();
        using (scope)
        {
            // Fetch loads the owning chat in the same query, so m.Chat can be read after the scope
            // is disposed.
            return context.ChatMessages
                .Fetch(m => m.Chat)
                .FirstOrDefault(m => m.Id == messageId);
        }
    }
}
