using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Agent.Data;
using Agent.Data.NHibernate;
using Agent.Models;
using NHibernate.Linq;

namespace Agent.Services;

public partial class ChatService
{
    public void RecalculateAllStats(Action<int, int, string>? onCompleted = null)
    {
        // Fire-and-forget: returns before any work runs. Results reach callers only through the
        // broadcast and onCompleted, which both fire exactly once, even when the run fails.
        _ = Task.Run(async () =>
        {
            string? error = null;
            var chatsFixed = 0;
            var tokensRemoved = 0;
            var messagesDeleted = 0;
            try
            {
                // Ids are read in a short-lived scope of their own, so that every batch below can
                // open a fresh context and session rather than growing one session over all chats.
                var (idContext, scope) = CreateContext();
                List<int> chatIds;
                using (scope)
                {
                    chatIds = await idContext.ChatsNoCache.Select(c => c.Id).ToListAsync();
                }
                
                var totalChats = chatIds.Count;
                _logger.LogInformation("Stats recalculation started for {Total} chats", totalChats);

                // Process in batches to avoid memory issues and reduce transaction slowness
                var batchStart = 0;
                // Batches hold 100 chats each. With 250 chats, the batches start at 0, 100 and
                // 200, and the last one holds 50 ids.
                while (batchStart < chatIds.Count)
                {
                    var chatIdsBatch = chatIds.Skip(batchStart).Take(100).ToList();
                    var (context, scope2) = CreateContext();
                    using (scope2)
                    {
                        // One transaction covers the whole batch. A failing chat is only logged
                        // and skipped, so the other chats' changes in the batch still get saved
                        // and committed.
                        using (var transaction = context.Session.BeginTransaction())
                    {
                        foreach (var chatId in chatIdsBatch)
                        {
                            try
                            {
                                var chat = await context.ChatsNoCache.FirstOrDefaultAsync(c => c.Id == chatId);
                                if (chat == null) continue;

                                var messages = await context.ChatMessagesNoCache
                                    .Where(m => m.ChatId == chat.Id)
                                    .ToListAsync();

                                // Sort messages by Id
                                var sortedMessages = messages.OrderBy(m => m.Id).ToList();

                                // First pass: fix orphaned output messages before token calculation
                                var orphanedOutputIds = new List<int>();
                                foreach (var msg in sortedMessages)
                                {
                                    // Only "output" messages can be orphaned. A message whose
                                    // Content is not AssistantMessageContent has null content,
                                    // which counts as empty, so it is deleted too.
                                    if (msg.MessageType != "output")
                                        continue;

                                    var content = msg.Content as AssistantMessageContent;
                                    if (string.IsNullOrWhiteSpace(content?.Content) && string.IsNullOrWhiteSpace(content?.Thinking))
                                    {
                                        // Orphaned output - no actual content
                                        orphanedOutputIds.Add(msg.Id);
                                    }
                                }

                                // Delete orphaned outputs
                                foreach (var orphanId in orphanedOutputIds)
                                {
                                    var orphan = sortedMessages.FirstOrDefault(m => m.Id == orphanId);
                                    if (orphan != null)
                                    {
                                        context.Remove(orphan);
                                        messagesDeleted++;
                                    }
                                }
                                // Deleted messages must leave the working list before the token
                                // passes, or they would still count toward MessageCount and the
                                // totals.
                                sortedMessages = sortedMessages.Where(m => !orphanedOutputIds.Contains(m.Id)).ToList();
                                if (orphanedOutputIds.Count > 0)
                                {
                                    _logger.LogInformation("Chat {ChatId}: deleted {Count} orphaned output messages", chat.Id, orphanedOutputIds.Count);
                                }

                                // Next pass: recompute tokens and cost from raw JSON (userInput messages get zero)
                                foreach (var msg in sortedMessages)
                                {
                                    // User inputs never carry usage or cost. Zeroing them here
                                    // keeps them from adding to the totals later.
                                    if (msg.MessageType == "userInput")
                                    {
                                        msg.InputTokens = 0;
                                        msg.OutputTokens = 0;
                                        msg.CacheWriteTokens = 0;
                                        msg.CacheReadTokens = 0;
                                        msg.Cost = 0;
                                        continue;
                                    }

                                    // Extract tokens from Raw JSON if available; where the raw holds none (a mini
                                    // output row keeps an empty Raw), the stored tokens and cost stay.
                                    var (inputTokens, outputTokens, cacheWriteTokens, cacheReadTokens) = ExtractTokenUsageFromRawJson(msg.Raw);
                                    if (inputTokens == 0 && outputTokens == 0 && cacheWriteTokens == 0 && cacheReadTokens == 0)
                                    {
                                        continue;
                                    }
                                    msg.InputTokens = inputTokens;
                                    msg.OutputTokens = outputTokens;
                                    msg.CacheWriteTokens = cacheWriteTokens;
                                    msg.CacheReadTokens = cacheReadTokens;
                                    
                                    // Recalculate cost only for this assistant message
                                    if (inputTokens > 0 || outputTokens > 0 || cacheWriteTokens > 0 || cacheReadTokens > 0)
                                    {
                                        // Cost is priced with the chat's model, not the message's,
                                        // so every message in a chat is priced the same way.
                                        var msgCostBreakdown = CalculateCostBreakdownFromTokens(inputTokens, outputTokens, cacheWriteTokens, cacheReadTokens, chat.Model);
                                        msg.Cost = msgCostBreakdown.TotalCost;
                                    }
                                    else
                                    {
                                        msg.Cost = 0;
                                    }
                                }

                                // Second pass: Track processed messages and remove duplicates
                                var processedMessageIds = new HashSet<string>();
                                
                                // Track previous assistant message's tokens for content-based deduplication
                                var prevInputTokens = -1;
                                // The value -1 means "no previous assistant message". Since token
                                // counts are never below zero after extraction, the first message
                                // after a reset can never match as a duplicate.
                                var prevOutputTokens = -1;
                                var prevCacheWriteTokens = -1;
                                var prevCacheReadTokens = -1;
                                
                                // This pass depends on messages in Id order. The content
                                // comparison only looks at the neighbouring message, and the first
                                // occurrence of a messageId is the one that keeps its tokens.
                                foreach (var msg in sortedMessages)
                                {
                                    // Reset tracking on user messages
                                    if (msg.MessageType == "userInput")
                                    {
                                        prevInputTokens = -1;
                                        prevOutputTokens = -1;
                                        prevCacheWriteTokens = -1;
                                        prevCacheReadTokens = -1;
                                        continue;
                                    }

                                    // Skip messages with no tokens
                                    if (msg.InputTokens <= 0)
                                    {
                                        // A message with no input tokens breaks the run. A later
                                        // message with identical tokens is then kept rather than
                                        // treated as a duplicate.
                                        prevInputTokens = -1;
                                        prevOutputTokens = -1;
                                        prevCacheWriteTokens = -1;
                                        prevCacheReadTokens = -1;
                                        continue;
                                    }

                                    // Check if this message has a messageId in raw JSON
                                    var messageId = ExtractMessageIdFromRawJson(msg.Raw);
                                    
                                    // The messageId set lasts for the whole chat and is not
                                    // cleared on user input. A repeated id anywhere later in the
                                    // chat is zeroed.
                                    if (messageId != null)
                                    {
                                        // Has messageId - use primary deduplication strategy
                                        if (!processedMessageIds.Add(messageId))
                                        {
                                            // This messageId was already processed, add its tokens to removed total
                                            tokensRemoved += msg.InputTokens + msg.OutputTokens + msg.CacheWriteTokens + msg.CacheReadTokens;
                                            // Remove tokens from duplicate message
                                            msg.InputTokens = 0;
                                            // Cost is zeroed along with the tokens, so the
                                            // duplicate drops out of both the token and cost
                                            // totals below.
                                            msg.OutputTokens = 0;
                                            msg.CacheWriteTokens = 0;
                                            msg.CacheReadTokens = 0;
                                            msg.Cost = 0;
                                        }
                                    }
                                    else
                                    {
                                        // No messageId - try content-based deduplication
                                        if (msg.InputTokens == prevInputTokens && 
                                            msg.OutputTokens == prevOutputTokens &&
                                            msg.CacheWriteTokens == prevCacheWriteTokens &&
                                            msg.CacheReadTokens == prevCacheReadTokens)
                                        {
                                            // Consecutive message with same tokens - likely a duplicate
                                            // Add its tokens to removed total
                                            tokensRemoved += msg.InputTokens + msg.OutputTokens + msg.CacheWriteTokens + msg.CacheReadTokens;
                                            // Remove tokens from duplicate message
                                            msg.InputTokens = 0;
                                            // The tracking values then become the zeroed counts.
                                            // Since the next message with input tokens cannot
                                            // match zeros, at most one message in a row is zeroed.
                                            // With three identical messages A, A, A, only the
                                            // second is zeroed and the third is kept.
                                            msg.OutputTokens = 0;
                                            msg.CacheWriteTokens = 0;
                                            msg.CacheReadTokens = 0;
                                            msg.Cost = 0;
                                        }
                                    }

                                    // Update tracking for next comparison
                                    prevInputTokens = msg.InputTokens;
                                    prevOutputTokens = msg.OutputTokens;
                                    prevCacheWriteTokens = msg.CacheWriteTokens;
                                    prevCacheReadTokens = msg.CacheReadTokens;
                                }

                                // Recalculate all totals including cost breakdown components
                                chat.TotalInputTokens = 0;
                                // Every total is reset before summing, so running this again on
                                // the same data gives the same totals instead of doubling them.
                                chat.TotalOutputTokens = 0;
                                chat.TotalCacheWriteTokens = 0;
                                chat.TotalCacheReadTokens = 0;
                                chat.TotalCost = 0;
                                chat.TotalInputCost = 0;
                                chat.TotalOutputCost = 0;
                                chat.TotalCacheWriteCost = 0;
                                chat.TotalCacheReadCost = 0;
                                chat.TotalProcessingTimeMs = 0;
                                chat.Prompts = 0;
                                chat.MessageCount = 0;
                                
                                foreach (var msg in sortedMessages)
                                {
                                    chat.TotalInputTokens += msg.InputTokens;
                                    chat.TotalOutputTokens += msg.OutputTokens;
                                    chat.TotalCacheWriteTokens += msg.CacheWriteTokens;
                                    chat.TotalCacheReadTokens += msg.CacheReadTokens;
                                    // Only messages with positive cost count toward the cost
                                    // totals. Zeroed duplicates and user inputs add nothing to the
                                    // cost breakdown.
                                    if (msg.Cost > 0)
                                    {
                                        chat.TotalCost += msg.Cost;
                                        // The breakdown is priced again from the kept tokens
                                        // rather than split out of msg.Cost. The component costs
                                        // therefore add up to TotalCost only when pricing gives
                                        // the same TotalCost both times.
                                        if (msg.InputTokens > 0 || msg.OutputTokens > 0 || msg.CacheWriteTokens > 0 || msg.CacheReadTokens > 0)
                                        {
                                            // Calculate breakdown
                                            var costBreakdown = CalculateCostBreakdownFromTokens(msg.InputTokens, msg.OutputTokens, msg.CacheWriteTokens, msg.CacheReadTokens, chat.Model);
                                            chat.TotalInputCost += costBreakdown.InputCost;
                                            chat.TotalOutputCost += costBreakdown.OutputCost;
                                            chat.TotalCacheWriteCost += costBreakdown.CacheWriteCost;
                                            chat.TotalCacheReadCost += costBreakdown.CacheReadCost;
                                        }
                                    }
                                    chat.TotalProcessingTimeMs += msg.ProcessingTimeMs;
                                    // Only user-role userInput messages count as prompts.
                                    // MessageCount, by contrast, includes every message that
                                    // survived orphan removal.
                                    if (msg.Role == "user" && msg.MessageType == "userInput")
                                    {
                                        chat.Prompts++;
                                    }
                                }
                                chat.MessageCount = sortedMessages.Count;

                                chatsFixed++;
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(ex, "Failed to recalculate stats for chat {ChatId}", chatId);
                            }
                        }

                        // SaveChangesAsync runs once per batch, after every chat in it. Removals
                        // and field changes are flushed together inside the open transaction.
                        await context.SaveChangesAsync();
                        await transaction.CommitAsync();
                    }
                }

                    var processed = Math.Min(batchStart + 100, totalChats);
                    // The percent uses integer division and is capped by Math.Min. With 250 chats,
                    // the steps are 100/250 = 40%, 200/250 = 80% and 250/250 = 100%. The loop only
                    // runs when totalChats > 0, so there is no division by zero.
                    var percent = processed * 100 / totalChats;
                    _logger.LogInformation("Stats recalculation progress: {Processed}/{Total} chats ({Percent}%)", processed, totalChats, percent);

                    batchStart += 100;
                }

                _logger.LogInformation("Stats recalculation complete: {Chats} chats fixed, {Tokens} duplicate tokens removed, {Messages} orphaned messages deleted",
                    chatsFixed, tokensRemoved, messagesDeleted);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                _logger.LogError(ex, "Stats recalculation failed");
            }
            finally
            {
                // If the broadcast throws, the callback never runs and the exception is lost
                // inside the discarded task.
                await _eventBroadcastService.BroadcastStatsRecalculatedAsync(chatsFixed, tokensRemoved, error);
                
                // Also send via callback if provided
                try
                {
                    // Exceptions from the callback are swallowed, so a faulty handler cannot fault
                    // the background task.
                    onCompleted?.Invoke(chatsFixed, tokensRemoved, error);
                }
                catch { }
            }
        });
    }

#if LEGACY_COMMIT_MODEL // older copy of ReassignCommitsAsync (ChatService.Maintenance.cs), written for a former Commit model; kept out of the build
    public void ReassignCommits(string? repo = null, Action<int, int, string?>? onCompleted = null)
    {
        _ = Task.Run(async () =>
        {
            string? error = null;
            var chatsUpdated = 0;
            var commitsAssigned = 0;
            try
            {
                var (context, scope) = CreateContext();
                using (scope)
                {
                    // All commits are read from source control, limited to one repository when
                    // repo is given.
                    var commits = await _gitService.GetCommitsAsync(repo: repo, all: true);
                    var assignedCount = 0;
                    
                    foreach (var commit in commits)
                    {
                        var existingCommit = await context.Commits.FirstOrDefaultAsync(c => c.CommitHash == commit.Hash);
                        if (existingCommit != null)
                        {
                            // A commit already stored is re-linked only when the source-control
                            // record itself names a numeric chat id. Otherwise the stored link is
                            // left as it is, and the prompt hash is not looked up again.
                            if (!string.IsNullOrEmpty(commit.ChatId) && int.TryParse(commit.ChatId, out var chatId))
                            {
                                existingCommit.ChatId = chatId;
                                assignedCount++;
                            }
                            continue;
                        }
                        
                        // When several messages share the prompt hash, the newest one by Id
                        // decides the chat.
                        var chatMessage = await context.ChatMessagesNoCache
                            .Where(m => m.Hash == commit.PromptHash)
                            .OrderByDescending(m => m.Id)
                            .FirstOrDefaultAsync();
                        
                        var dbCommit = new Data.Commit();
                        dbCommit.CommitHash = commit.Hash;
                        dbCommit.Message = commit.Message;
                        dbCommit.AuthorName = commit.AuthorName;
                        dbCommit.AuthorEmail = commit.AuthorEmail;
                        dbCommit.CommitDate = commit.CommitDate;
                        dbCommit.CommitterName = commit.CommitterName;
                        dbCommit.CommitterEmail = commit.CommitterEmail;
                        dbCommit.Repository = commit.Repository;
                        // A new commit is stored even when no chat matches; its ChatId stays null.
                        dbCommit.ChatId = chatMessage?.ChatId;
                        dbCommit.AgentName = commit.AgentName;
                        dbCommit.AgentEmail = commit.AgentEmail;
                        dbCommit.PromptHash = commit.PromptHash;
                        
                        context.Commits.Add(dbCommit);
                        
                        if (chatMessage?.ChatId != null)
                        {
                            // This updates only the in-memory commit object; nothing here writes
                            // it back to source control.
                            commit.ChatId = chatMessage.ChatId.ToString();
                            assignedCount++;
                        }
                    }
                    
                    await context.SaveChangesAsync();
                    commitsAssigned = assignedCount;
                    // Both counts get the same value, which is the number of commits linked to a
                    // chat, not the number of distinct chats.
                    chatsUpdated = assignedCount;
                }
            }
            catch (Exception ex)
            {
                // Any failure drops the whole run, because SaveChangesAsync runs only once, after
                // the loop. Nothing is logged here; the error only reaches the broadcast and the
                // callback.
                error = ex.Message;
            }
            finally
            {
                // Broadcast reassignment completed
                await _eventBroadcastService.BroadcastCommitsReassignedAsync(chatsUpdated, commitsAssigned, error);
                
                // Also send via callback if provided
                try
                {
                    onCompleted?.Invoke(chatsUpdated, commitsAssigned, error);
                }
                catch { }
            }
        });
    }
#endif

    private static string FormatTitle(string? title)
    {
        // Null, empty or whitespace-only titles get the translated "untitled" text.
        if (string.IsNullOrWhiteSpace(title))
            return Extensions.Translate("untitled", null, null);

        // Remove newlines and extra whitespace
        var cleaned = System.Text.RegularExpressions.Regex.Replace(title, @"\s+", " ").Trim();

        // Truncate to 50 characters
        return cleaned.Length > 50 ? cleaned[..47] + "..." : cleaned;
    }
}
