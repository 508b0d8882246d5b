/*
 * Part of ChatService that sums chat usage figures over a time window, renders a chat's messages
 * as markdown and repairs the stored per-chat cost breakdowns. The stats and backfill methods open
 * their own context through CreateContext and dispose its scope when they finish. The markdown
 * methods load a chat through GetChatWithMessages, walk its messages in CreatedAt order and turn
 * each content type into a block followed by a horizontal rule. The full export writes
 * `{chatId}.md` under `_chatTranscriptsPath`, the path GetChatMarkdownPath returns, while the
 * incremental variant returns text and leaves out tool results. The backfill makes two passes in
 * one scope: it rebuilds breakdowns from message tokens, then brings TotalCost in line with the
 * breakdown sum.
 */
using System.Text;
using Agent.Data;
using Agent.Data.NHibernate;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NHibernate.Linq;

namespace Agent.Services;

public partial class ChatService
{
    /// <summary>
    /// Sums the stored whole-chat totals of every chat with UpdatedAt at or after startTime, so a
    /// chat touched once inside the window counts with all of its earlier usage too.
    /// </summary>
    public (long PromptsCount, long MessagesCount, long TotalInputTokens, long TotalOutputTokens, long TotalCacheReadTokens, long TotalCacheWriteTokens, decimal TotalCost, long TotalProcessingTimeMs) GetStatsForPeriod(
        DateTime startTime)
    {
        var (context, scope) = CreateContext();
        // Disposing the scope at method exit is safe because FirstOrDefault below runs the query
        // while the scope is still alive.
        using var _ = scope;
        var query = context.Chats
            .Where(c => c.UpdatedAt >= startTime)
            .GroupBy(_ => 1)
            .Select(g => new
            {
                PromptsCount = g.Sum(c => (long?)c.Prompts) ?? 0,
                MessagesCount = g.Sum(c => (long?)c.MessageCount) ?? 0,
                TotalInputTokens = g.Sum(c => (long?)c.TotalInputTokens) ?? 0,
                TotalOutputTokens = g.Sum(c => (long?)c.TotalOutputTokens) ?? 0,
                TotalCacheReadTokens = g.Sum(c => (long?)c.TotalCacheReadTokens) ?? 0,
                TotalCacheWriteTokens = g.Sum(c => (long?)c.TotalCacheWriteTokens) ?? 0,
                TotalCost = g.Sum(c => (decimal?)(decimal)c.TotalCost) ?? 0,
                TotalProcessingTimeMs = g.Sum(c => (long?)c.TotalProcessingTimeMs) ?? 0
            });

        // When no chat matches there is no group at all, so this is null rather than a row of
        // zeros.
        var result = query.FirstOrDefault();

        // This fallback has the same property names, order and types as the query's projection, so
        // C# treats both as one anonymous type and the `??` compiles; with no matching chats every
        // figure is 0.
        var r = result ?? new
        {
            PromptsCount = 0L,
            MessagesCount = 0L,
            TotalInputTokens = 0L,
            TotalOutputTokens = 0L,
            TotalCacheReadTokens = 0L,
            TotalCacheWriteTokens = 0L,
            TotalCost = 0m,
            TotalProcessingTimeMs = 0L
        };


        return (r.PromptsCount, r.MessagesCount, r.TotalInputTokens, r.TotalOutputTokens,
               r.TotalCacheReadTokens, r.TotalCacheWriteTokens, r.TotalCost,
               r.TotalProcessingTimeMs);
    }

    public object GetRecentStats()
    {
        // The window is the last five hours, measured from the current UTC time.
        var startTime = DateTime.UtcNow.AddHours(-5);
        var tuple = GetStatsForPeriod(startTime);

        // Tuple element names do not exist at runtime, so the figures are copied into an anonymous
        // object whose properties keep those names.
        return new
        {
            PromptsCount = tuple.PromptsCount,
            MessagesCount = tuple.MessagesCount,
            TotalInputTokens = tuple.TotalInputTokens,
            TotalOutputTokens = tuple.TotalOutputTokens,
            TotalCacheReadTokens = tuple.TotalCacheReadTokens,
            TotalCacheWriteTokens = tuple.TotalCacheWriteTokens,
            TotalCost = tuple.TotalCost,
            TotalProcessingTimeMs = tuple.TotalProcessingTimeMs
        };
    }

    /// <summary>
    /// Rebuilds the whole transcript and overwrites `{chatId}.md`; if the chat is not found it logs
    /// a warning and leaves any existing file untouched.
    /// </summary>
    public void SaveChatAsMarkdown(int chatId)
    {
        var chat = GetChatWithMessages(chatId);

        if (chat == null)
        {
            _logger.LogWarning("Chat {ChatId} not found for markdown export", chatId);
            return;
        }

        // Create directory if it doesn't exist
        if (!Directory.Exists(_chatTranscriptsPath))
        {
            Directory.CreateDirectory(_chatTranscriptsPath);
            _logger.LogInformation("Created chat transcripts directory at {ChatsDirectory}", _chatTranscriptsPath);
        }

        var markdown = new StringBuilder();

        // Format messages with user/assistant content, tool results, errors and permission requests
        if (chat.Messages != null)
        {
            // Messages are written oldest first; session-info and tool-use messages are dropped by
            // their MessageType string before their content is examined.
            foreach (var msg in chat.Messages.OrderBy(m => m.CreatedAt))
            {
                // Skip session info and tool use (we don't show these to users)
                if (msg.MessageType == "sessionInfo" ||
                    msg.MessageType == "toolUse")
                    continue;

                var messageText = new StringBuilder();

                // Extract content using typed properties
                switch (msg.Content)
                {
                    case UserInputMessageContent userContent:
                        // This always adds at least a line break, even for null or empty text, so
                        // a user message always produces a block and a separator.
                        messageText.AppendLine(userContent.Text);
                        messageText.AppendLine();
                        break;

                    // An assistant message with empty content matches no case, leaves messageText
                    // empty and is skipped by the length check below.
                    case AssistantMessageContent assistantContent when !string.IsNullOrEmpty(assistantContent.Content):
                        // Assistant content goes through AgentButtonParser.StripTags before it is
                        // written.
                        messageText.AppendLine(AgentButtonParser.StripTags(assistantContent.Content));
                        messageText.AppendLine();
                        break;

                    case ToolResultContent toolResult:
                        // `continue` here applies to the foreach loop, so a hidden tool result is
                        // dropped completely, with no separator.
                        if (toolResult.Hidden) continue;
                        messageText.AppendLine($"**Tool Result:** `{toolResult.ToolName}`");
                        if (toolResult.IsError)
                        {
                            messageText.AppendLine("⚠️ **Error**");
                        }
                        if (!string.IsNullOrEmpty(toolResult.Content))
                        {
                            messageText.AppendLine();
                            messageText.AppendLine("```");
                            var resultContent = toolResult.Content;
                            // Truncate very long results
                            if (resultContent.Length > 5000)
                            {
                                // Results longer than 5000 characters keep their first 4970 and
                                // gain a 16-character marker, so a 12000-character result becomes
                                // 4986 characters.
                                resultContent = resultContent.Substring(0, 4970) + "\n... (truncated)";
                            }
                            messageText.AppendLine(resultContent);
                            messageText.AppendLine("```");
                        }
                        messageText.AppendLine();
                        break;

                    case ErrorContent errorContent:
                        messageText.AppendLine($"**Error:** {errorContent.Message}");
                        messageText.AppendLine();
                        break;

                    case PermissionRequestContent permReq:
                        messageText.AppendLine($"**Permission Request:**");
                        messageText.AppendLine($"- ID: {permReq.Id}");
                        messageText.AppendLine($"- Tool: {permReq.Tool}");
                        if (!string.IsNullOrEmpty(permReq.Prompt))
                        {
                            messageText.AppendLine($"- Prompt: {permReq.Prompt}");
                        }
                        messageText.AppendLine();
                        break;
                }

                // Only add if there's actual content
                if (messageText.Length > 0)
                {
                    // Each message block is followed by a blank line, a `---` rule and another
                    // blank line.
                    markdown.Append(messageText);
                    markdown.AppendLine();
                    markdown.AppendLine("---");
                    markdown.AppendLine();
                }
            }
        }

        // Filename: {chatId}.md
        var fileName = Path.Combine(_chatTranscriptsPath, $"{chatId}.md");

        // A chat whose messages are all skipped still produces a file, which is empty.
        File.WriteAllText(fileName, markdown.ToString());

        _logger.LogInformation("Saved chat {ChatId} as markdown to {FilePath}",
            chatId, fileName);
    }

    /// <summary>
    /// Builds the same `{chatId}.md` path SaveChatAsMarkdown writes to, without checking that the
    /// file exists.
    /// </summary>
    public string GetChatMarkdownPath(int chatId)
    {
        return Path.Combine(_chatTranscriptsPath, $"{chatId}.md");
    }

    /// <summary>
    /// Generate markdown content for messages since a given time (incremental append).
    /// </summary>
    public string? GetChatMarkdownContentFromTime(int chatId, DateTime fromTime)
    {
        // Returns null when the chat is missing, has no messages or has none at or after fromTime;
        // it can also return an empty string when every new message is filtered out.
        var chat = GetChatWithMessages(chatId);

        if (chat == null)
        {
            _logger.LogWarning("Chat {ChatId} not found for incremental markdown export", chatId);
            return null;
        }

        if (chat.Messages == null || !chat.Messages.Any())
        {
            return null;
        }

        var markdown = new StringBuilder();

        // Only get new messages since the given time
        var newMessages = chat.Messages
            .Where(m => m.CreatedAt >= fromTime)
            .OrderBy(m => m.CreatedAt)
            .ToList();

        // The `>=` above is inclusive, so a message created exactly at fromTime is included.
        if (newMessages.Count == 0)
        {
            return null;
        }

        foreach (var msg in newMessages)
        {
            // Skip session info and tool use (we don't show these to users)
            if (msg.MessageType == "sessionInfo" ||
                msg.MessageType == "toolUse")
                continue;

            var messageText = new StringBuilder();

            // Extract content using typed properties
            switch (msg.Content)
            {
                case UserInputMessageContent userContent:
                    messageText.AppendLine(userContent.Text);
                    messageText.AppendLine();
                    break;

                case AssistantMessageContent assistantContent when !string.IsNullOrEmpty(assistantContent.Content):
                    messageText.AppendLine(AgentButtonParser.StripTags(assistantContent.Content));
                    messageText.AppendLine();
                    break;

                // Unlike the full export, tool results are not rendered here, and session-info
                // content is skipped whatever its MessageType.
                case ToolResultContent:
                case SessionInfoContent:
                    continue;

                case ErrorContent errorContent:
                    messageText.AppendLine($"**Error:** {errorContent.Message}");
                    messageText.AppendLine();
                    break;

                case PermissionRequestContent permReq:
                    messageText.AppendLine($"**Permission Request:**");
                    messageText.AppendLine($"- ID: {permReq.Id}");
                    messageText.AppendLine($"- Tool: {permReq.Tool}");
                    if (!string.IsNullOrEmpty(permReq.Prompt))
                    {
                        messageText.AppendLine($"- Prompt: {permReq.Prompt}");
                    }
                    messageText.AppendLine();
                    break;
            }

            // Only add if there's actual content
            if (messageText.Length > 0)
            {
                markdown.Append(messageText);
                markdown.AppendLine();
                markdown.AppendLine("---");
                markdown.AppendLine();
            }
        }

        // The blocks use the same layout as the full export, so the result can follow an existing
        // transcript.
        return markdown.ToString();
    }

    /// <summary>
    /// Backfills cost breakdowns for chats that don't have them.
    /// Calculates costs from token counts when TotalInputCost/TotalOutputCost are 0.
    /// </summary>
    public async Task BackfillCostBreakdownsAsync()
    {
        // Both passes share this context and scope. In the first pass, TotalCost > 0 is filtered
        // in the query, while the test for a zero input and output breakdown runs in memory after
        // loading.
        var (context, scope) = CreateContext();
        using (scope)
        {
        // Get chats where we have a total cost but no breakdown
        var chatsNeedingBackfill = (await context.ChatsNoCache
            .Where(c => c.TotalCost > 0)
            .ToListAsync()).Where(c => c.TotalInputCost == 0 && c.TotalOutputCost == 0).ToList();

        if (chatsNeedingBackfill.Count > 0)
        {
            _logger.LogInformation("Backfilling cost breakdowns for {Count} chats...", chatsNeedingBackfill.Count);

            foreach (var chat in chatsNeedingBackfill)
            {
                // Get messages with tokens
                var messages = (await context.ChatMessagesNoCache
                    .Where(m => m.ChatId == chat.Id && (m.InputTokens > 0 || m.OutputTokens > 0 || m.CacheWriteTokens > 0 || m.CacheReadTokens > 0))
                    .ToListAsync()).ToList();
                // Only messages with at least one nonzero token count are loaded, and a chat with
                // none of them is left exactly as it was.
                if (messages.Count == 0)
                    continue;
                // All four breakdown totals are reset before summing, so any nonzero cache costs
                // already stored are not counted twice.
                chat.TotalInputCost = 0;
                chat.TotalOutputCost = 0;
                chat.TotalCacheWriteCost = 0;
                chat.TotalCacheReadCost = 0;

                foreach (var msg in messages)
                {
                    // Every message is priced with the chat's own Model value, whatever model the
                    // message itself used.
                    var costs = CalculateCostBreakdownFromTokens(
                        msg.InputTokens, msg.OutputTokens, msg.CacheWriteTokens, msg.CacheReadTokens, chat.Model);

                    chat.TotalInputCost += costs.InputCost;
                    chat.TotalOutputCost += costs.OutputCost;
                    chat.TotalCacheWriteCost += costs.CacheWriteCost;
                    chat.TotalCacheReadCost += costs.CacheReadCost;
                }
                // TotalCost is replaced by the recomputed sum. A chat with no tokenised
                // messages is skipped above and keeps its recorded TotalCost.
                chat.TotalCost = chat.TotalInputCost + chat.TotalOutputCost + chat.TotalCacheWriteCost + chat.TotalCacheReadCost;
            }

            // The chats edited above were loaded through this context, and this single save
            // persists them together.
            await context.SaveChangesAsync();
            _logger.LogInformation("Backfilled cost breakdowns for {Count} chats", chatsNeedingBackfill.Count);
        }

        // Also backfill chats where we have breakdown but mismatched total (from old bug)
        var chatsWithMismatchedTotal = (await context.ChatsNoCache
            .Where(c => c.TotalInputCost > 0 || c.TotalOutputCost > 0)
            .ToListAsync()).Where(c =>
                Math.Abs(c.TotalCost - (c.TotalInputCost + c.TotalOutputCost + c.TotalCacheWriteCost + c.TotalCacheReadCost)) > 0.000001)
            .ToList();

        // The second pass reloads after the first save and picks chats whose TotalCost differs
        // from the breakdown sum by more than 0.000001; for example, with input 0.30, output 0.50,
        // no cache costs and TotalCost 1.00, TotalCost becomes 0.80.
        if (chatsWithMismatchedTotal.Count > 0)
        {
            _logger.LogInformation("Syncing TotalCost for {Count} chats with mismatched totals...", chatsWithMismatchedTotal.Count);

            foreach (var chat in chatsWithMismatchedTotal)
            {
                // Chats fixed in the first pass already match, so only breakdowns stored elsewhere
                // get changed here.
                chat.TotalCost = chat.TotalInputCost + chat.TotalOutputCost + chat.TotalCacheWriteCost + chat.TotalCacheReadCost;
            }

            await context.SaveChangesAsync();
            _logger.LogInformation("Synced TotalCost for {Count} chats", chatsWithMismatchedTotal.Count);
        }
        }
    }
}
