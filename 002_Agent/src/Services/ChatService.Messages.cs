using System;
using System.Linq;
using System.Threading.Tasks;
using Agent.Data;
using Agent.Data.NHibernate;
using Agent.Services;
using Agent.Services.AgentBackends;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Agent.Services;

/// <summary>
/// Service for managing chat messages in the database
/// </summary>
public partial class ChatService
{
    /// <summary>
    /// Canonicalizes tool-call and tool-result content before it is stored, so
    /// every backend's tool vocabulary is persisted in the shared canonical
    /// vocabulary. Only <see cref="ToolUseContent"/> and
    /// <see cref="ToolResultContent"/> are touched; no message kind is filtered
    /// out. Failures leave the raw content in place.
    /// </summary>
    private void CanonicalizeToolContent(ChatMessage message)
    {
        // Only tool calls and tool results are rewritten. Every other content kind, and a null
        // message, returns here unchanged.
        if (message?.Content is not (ToolUseContent or ToolResultContent))
        {
            return;
        }

        try
        {
            switch (message.Content)
            {
                case ToolUseContent toolUse:
                    var (normalizedName, normalizedInput) = ToolCanonicalizer.Normalize(toolUse.Name, toolUse.Input, GetToolWorkingDirectory());
                    // A new content object replaces the old one instead of being edited in place.
                    // ToolUseId is carried over so the result can still be paired with its call.
                    message.Content = new ToolUseContent
                    {
                        Name = normalizedName,
                        Input = normalizedInput,
                        ToolUseId = toolUse.ToolUseId
                    };
                    break;
                case ToolResultContent toolResult:
                    var name = ToolCanonicalizer.NormalizeName(toolResult.ToolName);
                    // An error result is never hidden. Only a successful result can be marked
                    // hidden, and only when the canonicalizer asks for it under the normalized
                    // name.
                    var hidden = !toolResult.IsError && ToolCanonicalizer.ShouldHideResultOnSuccess(name, toolResult.Content);
                    message.Content = new ToolResultContent
                    {
                        Content = toolResult.Content,
                        IsError = toolResult.IsError,
                        ToolUseId = toolResult.ToolUseId,
                        ToolName = name,
                        Hidden = hidden
                    };
                    break;
            }
        }
        catch (Exception ex)
        {
            // The message has already gone through the switch, so a failure leaves the original
            // content on it and the save continues with that raw content.
            _logger.LogWarning(ex, "Failed to canonicalize tool content for chat {ChatId}; persisting raw content", message.ChatId);
        }
    }

    private string? GetToolWorkingDirectory()
    {
        // The flag is set before the lookup is tried. A failed lookup is therefore cached too, and
        // every later call returns null without asking the workspace service again.
        if (_toolWorkingDirectoryResolved)
        {
            return _toolWorkingDirectory;
        }

        _toolWorkingDirectoryResolved = true;
        try
        {
            _toolWorkingDirectory = _workspaceService.GetWorkspacePath();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to resolve the working directory for tool canonicalization");
        }

        return _toolWorkingDirectory;
    }

    /// <summary>
    /// Gets the latest assistant output for a chat, or null if none exists yet.
    /// </summary>
    public ChatMessage? GetLastAssistantOutput(int chatId)
    {
        var (context, scope) = CreateContext();
        using (scope)
        {
            // Ids grow as messages are inserted, so the highest Id is the newest assistant output.
            // The result is null when the chat has no output yet.
            return context.ChatMessagesNoCache
                .Where(m => m.ChatId == chatId && m.Role == "assistant" && m.MessageType == "output")
                .OrderByDescending(m => m.Id)
                .Take(1)
                .ToList()
                .FirstOrDefault();
        }
    }

    /// <summary>
    /// Reacts to a natural turn end by handling the last assistant output's
    /// interactive controls: tops up server-side autoclick scheduling for an
    /// <c>&lt;agent.button&gt;</c> carrying autoclick (covering buttons a
    /// streamed turn added after the initial, mid-stream pass) and, when the
    /// output carries agent commands, asks the client to continue. Fires on
    /// the natural-end path only - a cancelled or killed turn gets no
    /// commands. Fire-and-forget.
    /// </summary>
    public void HandleNaturalTurnEnd(int chatId)
    {
        try
        {
            var output = GetLastAssistantOutput(chatId);
            if (output?.Content is not AssistantMessageContent content ||
                string.IsNullOrEmpty(content.Content))
            {
                return;
            }

            // Autoclick scheduling runs before the command check. An output with both buttons and
            // commands gets both treatments.
            ScheduleServerSideAutoclick(chatId, output.Id, output);

            // Only the command list decides the broadcast. The cleaned text is discarded, and an
            // output without commands ends the turn quietly.
            var (_, commands) = AgentMessageParser.Parse(content.Content);
            if (commands.Count > 0)
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await _eventBroadcastService.BroadcastNaturalTurnCompletedAsync(chatId);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error broadcasting natural turn completion for chat {ChatId}", chatId);
                    }
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to react to interactive controls after natural turn end for chat {ChatId}", chatId);
        }
    }

    private void ScheduleServerSideAutoclick(int chatId, int messageId, ChatMessage message)
    {
        try
        {
            if (message.Content is not AssistantMessageContent content ||
                string.IsNullOrEmpty(content.Content))
            {
                return;
            }

            // Cheap pre-filter - most assistant messages contain no buttons at
            // all, and there is no reason to parse them.
            if (content.Content.IndexOf("<agent.button", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return;
            }

            var (_, buttons) = AgentButtonParser.Parse(content.Content);
            // Only the first autoclick button is scheduled. Its index counts all buttons, not just
            // autoclick ones. For example, buttons [plain, auto, auto] schedule index 1.
            var autoclickIndex = buttons.FindIndex(b => b.Autoclick);
            if (autoclickIndex < 0)
            {
                return;
            }

            _agentButtonAutoclickService.TrySchedule(chatId, messageId, autoclickIndex, buttons[autoclickIndex]);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to schedule server-side autoclick for chat {ChatId} message {MessageId}", chatId, messageId);
        }
    }

    /// <summary>
    /// Keeps the auto-generated <c>[question]</c> label in step with the
    /// assistant output of a saved or edited message: it
    /// is assigned on the first question tag and only cleared when the output
    /// no longer carries any question. Fire-and-forget.
    /// </summary>
    private void UpdateQuestionLabelFromOutput(int chatId, AssistantMessageContent? output)
    {
        try
        {
            var content = output?.Content;
            if (string.IsNullOrEmpty(content))
            {
                return;
            }

            // Cheap pre-filter - most assistant messages carry neither tag.
            var hasButton = content.IndexOf("<agent.button", StringComparison.OrdinalIgnoreCase) >= 0;
            var hasQuestion = content.IndexOf("<agent.question", StringComparison.OrdinalIgnoreCase) >= 0;

            // When neither tag text is present, nothing can prompt the user, so the question label
            // is cleared without parsing.
            if (!hasButton && !hasQuestion)
            {
                _chatAutoLabelService.ClearQuestionLabelAsync(chatId);
                return;
            }

            // A parsed question wins over any buttons and assigns the label straight away.
            var (_, questions) = AgentQuestionParser.Parse(content);
            if (questions.Count > 0)
            {
                _chatAutoLabelService.AssignQuestionLabelAsync(chatId);
                return;
            }

            // A question tag that parsed to no questions, with no button text, falls through here
            // and leaves the label as it was.
            if (hasButton)
            {
                var (_, buttons) = AgentButtonParser.Parse(content);
                // At least one button the user must press assigns the label. A set made only of
                // autoclick buttons clears it, and so does an empty parse.
                if (!buttons.Any(b => !b.Autoclick))
                {
                    // Autoclick count-down buttons are server-driven, not a
                    // user prompt - the question drawer ignores them.
                    _chatAutoLabelService.ClearQuestionLabelAsync(chatId);
                    return;
                }

                _chatAutoLabelService.AssignQuestionLabelAsync(chatId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to update the auto question label from an assistant output for chat {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Reacts to a persisted assistant output: a delivered turn clears the
    /// auto-generated <c>[error]</c> label, and the
    /// auto-generated <c>[question]</c> label tracks the output's interactive
    /// controls. The error clear is awaited first, so the label
    /// list reads error, question.
    /// </summary>
    private async Task UpdateLabelsFromOutputAsync(int chatId, AssistantMessageContent? output)
    {
        // An output with neither text nor thinking counts as no delivered turn. Both labels are
        // then left as they are, including a pending [error].
        if (output == null || (string.IsNullOrEmpty(output.Content) && string.IsNullOrEmpty(output.Thinking)))
        {
            return;
        }

        // The question update starts only after the error clear completes. Swapping these two
        // lines would make the label order depend on timing.
        await _chatAutoLabelService.ClearErrorLabelAsync(chatId);
        UpdateQuestionLabelFromOutput(chatId, output);
    }

    /// <summary>
    /// Records the skill a chat loaded when one of its tool calls is a Skill
    /// load - the backends emit both the same canonical Skill
    /// tool for Claude and Codex - so the PDF footer can name the skill even
    /// when the user spelled it differently from its frontmatter name, aliased
    /// it, or pointed at it through a symlink. Skill files are shared, so there
    /// is no connection other than the tool call; until a chat has one recorded
    /// the PDF footer's own match of the first loaded skill stays the fallback.
    /// Fire-and-forget: a tracking failure must never break the message save.
    /// </summary>
    private void TrackChatSkillFromToolCall(Chat dbChat, ChatMessage message)
    {
        try
        {
            if (message.Content is not ToolUseContent toolCall ||
                !string.Equals(toolCall.Name, "Skill", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // First load wins: once the chat has a skill attributed, a later
            // load (a nested or composed skill) would only override it.
            if (Agent.Helpers.ChatSkills.IsRealSkill(dbChat.Skill))
            {
                return;
            }

            if (!toolCall.Input.TryGetValue("skill", out var skillValue))
            {
                return;
            }

            // Input values may arrive as plain strings or as JSON elements, depending on how the
            // input was built. Any other kind gives a null name for Resolve.
            var skillName = skillValue switch
            {
                string s => s,
                System.Text.Json.JsonElement { ValueKind: System.Text.Json.JsonValueKind.String } element => element.GetString(),
                _ => null
            };
            var skill = Agent.Helpers.ChatSkills.Resolve(skillName);
            // "none" is the value Resolve returns when it finds no skill. Storing it would block
            // the first-wins rule for no benefit.
            if (skill == "none")
            {
                return;
            }

            // The name is capped at 255 characters. For example, a 300-character name keeps its
            // first 255.
            dbChat.Skill = skill.Length > 255 ? skill[..255] : skill;
            _logger.LogInformation("Tracked skill '{Skill}' for chat {ChatId} from its Skill tool call", dbChat.Skill, dbChat.Id);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to track skill for chat {ChatId} from a Skill tool call", dbChat.Id);
        }
    }

    /// <summary>
    /// Adds a message to a chat in the database
    /// </summary>
    public void AddMessageToChat(ChatMessage message, int chatId)
    {
        // Canonicalize tool-call and tool-result content before it is stored, so
        // every backend's tool vocabulary is persisted in the shared canonical
        // vocabulary. Non-tool content is untouched.
        CanonicalizeToolContent(message);
        // A tool call keeps its tool's name in ToolCalls, which the analytics count tool calls by.
        if (message.Content is ToolUseContent toolUse)
        {
            message.ToolCalls = toolUse.Name;
        }

        _logger.LogInformation("Adding message to chat {ChatId}, type: {MessageType}",
            chatId, message.MessageType);

        var (context, scope) = CreateContext();
        using (scope)
        {
            // Find the chat
            var dbChat = context.ChatsNoCache.FirstOrDefault(c => c.Id == chatId);
            if (dbChat == null)
            {
                // A missing chat aborts the add before anything is tracked, labelled or saved.
                throw new InvalidOperationException($"Chat with ID {chatId} not found in database");
            }

            // The skill is set on the chat entity before SaveChanges, so it is written in the same
            // save as the message.
            TrackChatSkillFromToolCall(dbChat, message);

            // Keep the auto-generated error label in step with the turn: an
            // error message assigns it, any message of a delivered turn clears
            // it. Outputs are deferred to the awaited
            // clear path below so error/question ordering is deterministic.
            if (message.MessageType == "error")
            {
                _chatAutoLabelService.AssignErrorLabelAsync(chatId);
            }
            else if (message.MessageType != "output" && message.MessageType != "sessionInfo")
            {
                _chatAutoLabelService.ClearErrorLabelAsync(chatId);
            }

            // An assistant output may carry interactive controls (agent.button,
            // agent.question) that drive the auto-generated question label.
            // The label writes are fire-and-forget (the autoclick scheduler's
            // fire-and-forget-and-log pattern): awaiting a label write here
            // would hold up the output insert and the first client update on
            // the command-dispatch path.
            if (message.Role == "assistant" && message.MessageType == "output")
            {
                // Keep the server-side [error]/[question] labels in step with
                // the assistant output.
                UpdateLabelsFromOutputAsync(chatId, message.Content as AssistantMessageContent);
            }

            // Set chat relationship
            message.ChatId = chatId;
            // Both the foreign key and the navigation are set, so the message keeps its chat link
            // whichever one the mapping reads.
            message.Chat = dbChat;

            // Add message to collection
            dbChat.Messages.Add(message);
            // UpdatedAt is refreshed for every added message, not just for user input.
            dbChat.UpdatedAt = DateTime.UtcNow;

            // Update chat title if this is the first user message
            // prompt message is not set because the prompt is broken into 3 parts when starting skill Plan, Work or Resume
            if (message.Role == "user" && message.MessageType == "userInput")
            {
                // Extract text from message logic (same as in AgentService)
                string? messageText = null;

                // Typed content is tried first. Raw is tried only when that fails, and ContentJson
                // only when Raw is empty.
                if (message.Content is UserInputMessageContent userInput)
                {
                    messageText = userInput.Text;
                }
                else
                {
                    // Fallback extraction from JSON (simplified)
                    if (!string.IsNullOrEmpty(message.Raw))
                    {
                        try
                        {
                            var doc = System.Text.Json.JsonDocument.Parse(message.Raw);
                            var root = doc.RootElement;
                            // The Raw fallback expects message.content to be a non-empty array and
                            // reads "text" from its first item only. Any other shape leaves the
                            // text null, which ends in the untitled title.
                            if (root.TryGetProperty("message", out System.Text.Json.JsonElement msgEl) &&
                                msgEl.TryGetProperty("content", out System.Text.Json.JsonElement contentEl) &&
                                contentEl.ValueKind == System.Text.Json.JsonValueKind.Array &&
                                contentEl.GetArrayLength() > 0)
                            {
                                var firstItem = contentEl[0];
                                if (firstItem.TryGetProperty("text", out System.Text.Json.JsonElement textEl))
                                {
                                    messageText = textEl.GetString();
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                    else if (!string.IsNullOrEmpty(message.ContentJson))
                    {
                        try
                        {
                            var doc = System.Text.Json.JsonDocument.Parse(message.ContentJson);
                            var root = doc.RootElement;
                            // In ContentJson the property is "Text", capitalised, unlike the
                            // lower-case "text" in Raw.
                            if (root.TryGetProperty("Text", out System.Text.Json.JsonElement textEl))
                            {
                                messageText = textEl.GetString();
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                // Generate title from message text
                var newTitle = !string.IsNullOrEmpty(messageText) ? messageText : "untitled".Translate();

                // Check if it starts with skill prefix and remove it
                var skillPrefix = "start with loading skill".Translate() + " ";
                // The prefix match ignores case. The whole first line is dropped, not just the
                // prefix. For example, "start with loading skill Plan\nFix login" becomes "Fix
                // login".
                if (newTitle.StartsWith(skillPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    var lines = newTitle.Split('\n');
                    if (lines.Length > 0)
                    {
                        // Remove first line (the skill line) and trim rest
                        newTitle = string.Join('\n', lines.Skip(1)).Trim();
                        if (string.IsNullOrEmpty(newTitle))
                        {
                            newTitle = "untitled".Translate();
                        }
                    }
                }

                var maxTitleLength = _settingsService.GetMaxChatTitleLength();
                if (newTitle.Length > maxTitleLength)
                {
                    // The cut leaves room for the three dots, so the title ends up exactly at the
                    // limit. For example, with a limit of 50, an 80-character title becomes its
                    // first 47 characters plus "...", 50 in total.
                    newTitle = newTitle.Substring(0, maxTitleLength - 3) + "...";
                }

                var notSpecifiedTitle = "untitled".Translate();
                // The title is replaced only while it is blank, the literal "untitled", or the
                // translated untitled text. The first user input that arrives therefore names the
                // chat, and later inputs leave it alone.
                bool shouldUpdateTitle = string.IsNullOrWhiteSpace(dbChat.Title)
                                         || dbChat.Title == "untitled"
                                         || dbChat.Title == notSpecifiedTitle;

                if (shouldUpdateTitle)
                {
                    dbChat.Title = newTitle;
                    _logger.LogInformation("Updated chat {ChatId} title to: {Title}", chatId, dbChat.Title);

                    // Broadcast chat title update
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await _eventBroadcastService.BroadcastChatUpdatedAsync(chatId, newTitle);
                            _logger.LogInformation("Successfully broadcast chat title update for chat {ChatId}: {Title}", chatId, newTitle);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Error broadcasting chat title update for chat {ChatId}", chatId);
                        }
                    });
                }
            }

            // Update running totals
            bool hasAccumulatedValues = (message.InputTokens > 0 || message.OutputTokens > 0 || message.CacheWriteTokens > 0 || message.CacheReadTokens > 0);
            // Token counts already set on the message win over the content's Usage block. Usage is
            // copied in only when all four counters are zero.
            if (message.Content is AssistantMessageContent assistantMessage &&
                               assistantMessage.Usage != null &&
                               !hasAccumulatedValues)
            {
                // A missing Usage field counts as zero tokens. Cost is then priced from the Usage
                // object against the chat's model.
                message.InputTokens = assistantMessage.Usage.InputTokens ?? 0;
                message.OutputTokens = assistantMessage.Usage.OutputTokens ?? 0;
                message.CacheWriteTokens = assistantMessage.Usage.CacheWriteTokens ?? 0;
                message.CacheReadTokens = assistantMessage.Usage.CacheReadTokens ?? 0;

                // Calculate and store cost breakdown in message
                var costBreakdown = CalculateCostBreakdownFromUsage(assistantMessage.Usage, dbChat.Model);
                message.Cost = costBreakdown.TotalCost;
            }
            else if (hasAccumulatedValues)
            {
                // When counts are already set, the cost is recalculated from them and overwrites
                // any Cost the caller supplied.
                var costBreakdown = CalculateCostBreakdownFromTokens(
                    message.InputTokens,
                    message.OutputTokens,
                    message.CacheWriteTokens,
                    message.CacheReadTokens,
                    dbChat.Model);
                message.Cost = costBreakdown.TotalCost;
            }

            dbChat.TotalInputTokens += message.InputTokens;
            dbChat.TotalOutputTokens += message.OutputTokens;
            dbChat.TotalCacheWriteTokens += message.CacheWriteTokens;
            dbChat.TotalCacheReadTokens += message.CacheReadTokens;
            dbChat.TotalCost += message.Cost;

            // Update chat cost breakdown components
            if (message.Cost > 0.0 && (message.InputTokens > 0 || message.OutputTokens > 0 || message.CacheWriteTokens > 0 || message.CacheReadTokens > 0))
            {
                var costBreakdown = CalculateCostBreakdownFromTokens(
                    message.InputTokens,
                    message.OutputTokens,
                    message.CacheWriteTokens,
                    message.CacheReadTokens,
                    dbChat.Model);
                dbChat.TotalInputCost += costBreakdown.InputCost;
                dbChat.TotalOutputCost += costBreakdown.OutputCost;
                dbChat.TotalCacheWriteCost += costBreakdown.CacheWriteCost;
                dbChat.TotalCacheReadCost += costBreakdown.CacheReadCost;
            }

            dbChat.TotalProcessingTimeMs += message.ProcessingTimeMs;
            // Only userInput messages count as prompts. Prompt messages and other user-role
            // messages do not.
            if (message.Role == "user" && message.MessageType == "userInput")
            {
                dbChat.Prompts++;
            }
            // MessageCount grows once per add. UpdateMessageTokens never touches it, so streaming
            // updates do not inflate it.
            dbChat.MessageCount++;

            // Save changes
            context.SaveChanges();


            // Broadcast message update
            _ = Task.Run(async () =>
            {
                try
                {
                    await _eventBroadcastService.BroadcastMessageUpdateAsync(chatId, message);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error broadcasting message update for chat {ChatId}", chatId);
                }
            });

            // Broadcast totals update
            _ = Task.Run(async () =>
            {
                try
                {
                    await _eventBroadcastService.BroadcastTotalsUpdateAsync(
                        chatId,
                        dbChat.TotalProcessingTimeMs,
                        dbChat.TotalCost,
                        dbChat.TotalInputTokens,
                        dbChat.TotalOutputTokens,
                        dbChat.TotalCacheWriteTokens,
                        dbChat.TotalCacheReadTokens);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error broadcasting totals update for chat {ChatId}", chatId);
                }
            });

            // Broadcast prompts count update and stats update
            _ = Task.Run(async () =>
            {
                try
                {
                    // Both the count and the stats cover a rolling window of the last five hours,
                    // read after this message has been saved.
                    var count = GetPromptsCountLast5Hours();
                    await _eventBroadcastService.BroadcastPromptsCountUpdateAsync(count);

                    var stats = GetStatsForPeriod(DateTime.UtcNow.AddHours(-5));
                    var recentStats = new Agent.DTOs.StatsPeriodDto
                    {
                        PromptsCount = stats.PromptsCount,
                        MessagesCount = stats.MessagesCount,
                        TotalInputTokens = stats.TotalInputTokens,
                        TotalOutputTokens = stats.TotalOutputTokens,
                        TotalCacheReadTokens = stats.TotalCacheReadTokens,
                        TotalCacheWriteTokens = stats.TotalCacheWriteTokens,
                        TotalCost = stats.TotalCost,
                        TotalProcessingTimeMs = stats.TotalProcessingTimeMs
                    };
                    await _eventBroadcastService.BroadcastRecentStatsUpdateAsync(recentStats);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error broadcasting prompts count and stats updates");
                }
            });

            // If this is a subagent chat, also update the parent chat's agentic stats via SignalR
            if (dbChat.ParentChatId.HasValue)
            {
                // The parent id is copied before the task starts, so the background work does not
                // read the entity after the scope has closed.
                var parentChatId = dbChat.ParentChatId.Value;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var agenticStats = UpdateAgenticStats(parentChatId);
                        var subagentCount = GetSubagentCount(parentChatId);
                        await _eventBroadcastService.BroadcastSubagentStatsUpdateAsync(
                            parentChatId,
                            agenticStats,
                            subagentCount);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error broadcasting agentic stats update for parent chat {ParentChatId}", parentChatId);
                    }
                });
            }

            _logger.LogInformation("Message added to chat {ChatId}, total messages: {MessageCount}, total processing time: {TotalTime}ms",
                chatId, dbChat.Messages.Count, dbChat.TotalProcessingTimeMs);
        }

    }

    /// <summary>
    /// Updates an existing message in the database
    /// </summary>
    public void UpdateMessage(ChatMessage message)
    {
        _logger.LogInformation("Updating message {MessageId} in chat {ChatId}", message.Id, message.ChatId);

        var (context, scope) = CreateContext();
        using (scope)
        {
            var dbMessage = context.ChatMessages.FirstOrDefault(m => m.Id == message.Id);
            if (dbMessage == null)
            {
                _logger.LogWarning("Message {MessageId} not found in database", message.Id);
                return;
            }

            // Only the content is updated here; streamed token counts and cost are
            // persisted via UpdateMessageTokens, so no totals are touched to avoid double counting.
            dbMessage.ContentJson = message.ContentJson;
            dbMessage.Raw = message.Raw;
            context.SaveChanges();

            _logger.LogInformation("Message {MessageId} updated successfully", message.Id);

            // Keep the auto-generated error/question labels in step with the
            // question card shown in the chat bubble: an edited output can add
            // or remove its question, and the correction can clear a stale
            // [error]. Fire-and-forget, and skipped when a
            // newer message exists - the newest output owns the labels.
            if (dbMessage.Role == "assistant" && dbMessage.MessageType == "output")
            {
                // Any message with a higher Id in the same chat, of any role, means this output is
                // no longer the newest. Its edit then leaves the labels alone.
                var hasNewerMessage = context.ChatMessages
                    .Any(m => m.ChatId == dbMessage.ChatId && m.Id > dbMessage.Id);
                if (!hasNewerMessage)
                {
                    UpdateLabelsFromOutputAsync(dbMessage.ChatId, message.Content as AssistantMessageContent);
                }
            }

            // Broadcast message update
            _ = Task.Run(async () =>
            {
                try
                {
                    await _eventBroadcastService.BroadcastMessageUpdateAsync(message.ChatId, dbMessage);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error broadcasting message update for chat {ChatId}", message.ChatId);
                }
            });
        }
    }

    /// <summary>
    /// Updates only the message's token usage, cost and processing time and its chat's running
    /// totals (and broadcasts), without touching the message count or performing a full message update.
    /// Used to incrementally persist streaming output token counts so they survive a crash
    /// or termination of the claude process before it finishes.
    /// </summary>
    public void UpdateMessageTokens(ChatMessage message, int chatId)
    {
        var (context, scope) = CreateContext();
        using (scope)
        {
            var dbMessage = context.ChatMessages.FirstOrDefault(m => m.Id == message.Id);
            if (dbMessage == null)
            {
                _logger.LogWarning("UpdateMessageTokens: Message {MessageId} not found in database", message.Id);
                return;
            }

            var dbChat = context.Chats.FirstOrDefault(c => c.Id == chatId);
            if (dbChat == null)
            {
                _logger.LogWarning("UpdateMessageTokens: Chat {ChatId} not found in database", chatId);
                return;
            }

            // Recalculate cost from the (possibly incrementally updated) token counts
            var newCostBreakdown = CalculateCostBreakdownFromTokens(
                message.InputTokens,
                message.OutputTokens,
                message.CacheWriteTokens,
                message.CacheReadTokens,
                dbChat.Model);
            // The recalculated cost is also written back onto the caller's message object, not
            // just onto the stored row.
            message.Cost = newCostBreakdown.TotalCost;

            var oldCostBreakdown = CalculateCostBreakdownFromTokens(
                dbMessage.InputTokens,
                dbMessage.OutputTokens,
                dbMessage.CacheWriteTokens,
                dbMessage.CacheReadTokens,
                dbChat.Model);

            // Totals move by the difference from the stored counts, so repeated streaming calls
            // add up to the final figure. For example, stored output 100 and new output 250 add
            // 150. Sending the same 250 again adds 0.
            var deltaInput = message.InputTokens - dbMessage.InputTokens;
            var deltaOutput = message.OutputTokens - dbMessage.OutputTokens;
            var deltaCacheWrite = message.CacheWriteTokens - dbMessage.CacheWriteTokens;
            var deltaCacheRead = message.CacheReadTokens - dbMessage.CacheReadTokens;
            // The cost delta uses the stored Cost, while the component deltas below use a
            // breakdown recalculated from the stored tokens. Both compare old and new values of
            // the same message.
            var deltaCost = message.Cost - dbMessage.Cost;
            var deltaProcessingTime = message.ProcessingTimeMs - dbMessage.ProcessingTimeMs;

            // Update the persisted message's tokens, cost and processing time
            dbMessage.InputTokens = message.InputTokens;
            dbMessage.OutputTokens = message.OutputTokens;
            dbMessage.CacheWriteTokens = message.CacheWriteTokens;
            dbMessage.CacheReadTokens = message.CacheReadTokens;
            dbMessage.Cost = message.Cost;
            dbMessage.ProcessingTimeMs = message.ProcessingTimeMs;

            // Apply the deltas to the chat's running totals
            dbChat.TotalInputTokens += deltaInput;
            dbChat.TotalOutputTokens += deltaOutput;
            dbChat.TotalCacheWriteTokens += deltaCacheWrite;
            dbChat.TotalCacheReadTokens += deltaCacheRead;
            dbChat.TotalCost += deltaCost;
            // Each component moves by the new breakdown minus the old one. For example, an old
            // input cost of 0.02 and a new one of 0.05 add 0.03.
            dbChat.TotalInputCost += newCostBreakdown.InputCost - oldCostBreakdown.InputCost;
            dbChat.TotalOutputCost += newCostBreakdown.OutputCost - oldCostBreakdown.OutputCost;
            dbChat.TotalCacheWriteCost += newCostBreakdown.CacheWriteCost - oldCostBreakdown.CacheWriteCost;
            dbChat.TotalCacheReadCost += newCostBreakdown.CacheReadCost - oldCostBreakdown.CacheReadCost;

            // Mirror the message's processing-time delta into the chat's running total.
            dbChat.TotalProcessingTimeMs += deltaProcessingTime;

            context.SaveChanges();

            _logger.LogDebug("Updated message tokens for message {MessageId}, chat {ChatId}: Output={OutputTokens}, Cost={Cost}",
                message.Id, chatId, message.OutputTokens, message.Cost);

            // Broadcast message update so the editor updates token graphs
            _ = Task.Run(async () =>
            {
                try
                {
                    await _eventBroadcastService.BroadcastMessageUpdateAsync(chatId, dbMessage);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error broadcasting message update after token update for chat {ChatId}", chatId);
                }
            });

            // Broadcast totals update so the chat cost/token graphs update
            _ = Task.Run(async () =>
            {
                try
                {
                    await _eventBroadcastService.BroadcastTotalsUpdateAsync(
                        chatId,
                        dbChat.TotalProcessingTimeMs,
                        dbChat.TotalCost,
                        dbChat.TotalInputTokens,
                        dbChat.TotalOutputTokens,
                        dbChat.TotalCacheWriteTokens,
                        dbChat.TotalCacheReadTokens);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error broadcasting totals update after token update for chat {ChatId}", chatId);
                }
            });

            // If this is a subagent chat, also update the parent chat's agentic stats and broadcast
            if (dbChat.ParentChatId.HasValue)
            {
                var parentChatId = dbChat.ParentChatId.Value;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var agenticStats = UpdateAgenticStats(parentChatId);
                        var subagentCount = GetSubagentCount(parentChatId);
                        await _eventBroadcastService.BroadcastSubagentStatsUpdateAsync(
                            parentChatId,
                            agenticStats,
                            subagentCount);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error broadcasting agentic stats update for parent chat {ParentChatId}", parentChatId);
                    }
                });
            }
        }
    }

    /// <summary>
    /// Extracts token usage from raw JSON message
    /// </summary>
    private (int inputTokens, int outputTokens, int cacheWriteTokens, int cacheReadTokens) ExtractTokenUsageFromRawJson(string rawJson)
    {
        try
        {
            var jsonElement = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(rawJson);

            // Usage under "message" is preferred. The root "usage" is read only when there is no
            // "message" property at all. A "message" without "usage" yields zeros.
            if (jsonElement.TryGetProperty("message", out var messageElement))
            {
                if (messageElement.TryGetProperty("usage", out var usageElement))
                {
                    var usage = System.Text.Json.JsonSerializer.Deserialize<UsageInfoContent>(usageElement.GetRawText());
                    return (
                        usage?.InputTokens ?? 0,
                        usage?.OutputTokens ?? 0,
                        usage?.CacheWriteTokens ?? 0,
                        usage?.CacheReadTokens ?? 0);
                }
            }
            else if (jsonElement.TryGetProperty("usage", out var rootUsageElement))
            {
                var usage = System.Text.Json.JsonSerializer.Deserialize<UsageInfoContent>(rootUsageElement.GetRawText());
                return (
                    usage?.InputTokens ?? 0,
                    usage?.OutputTokens ?? 0,
                    usage?.CacheWriteTokens ?? 0,
                    usage?.CacheReadTokens ?? 0);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to extract token usage from raw JSON in ChatService");
        }

        // Any parse failure or missing usage returns all zeros, so callers never receive null
        // counts.
        return (0, 0, 0, 0);
    }

}
