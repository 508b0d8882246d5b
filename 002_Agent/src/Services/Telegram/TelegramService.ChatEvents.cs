/*
 * Forwards events from the broadcast service to the Telegram chats mapped to them. The event
 * handlers start async handlers without awaiting them. Message updates for one chat run one at a
 * time under a per-chat semaphore, are deduplicated by message id, and are routed by type. Tool
 * calls collect into a batch message that is sent once and then edited as statuses change. A flush
 * closes that batch before output, errors, permission requests or a question are sent. A
 * processing start clears per-turn state, and a processing end stops typing, writes the batch's
 * last state and disposes the chat's queue and semaphore after a delay. AskUserQuestion calls
 * become a keyboard message that is kept as the chat's pending question.
 */
using System.Collections.Concurrent;
using Agent.Data;
using Agent.Helpers;
using Agent.Hubs;
using Agent.Models;
using Agent.Services.AgentBackends;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;

namespace Agent.Services.Telegram;

public partial class TelegramService : IHostedService, IDisposable
{
    /// <summary>
    /// Known types map to fixed extensions, so "image/svg+xml" gives ".svg" and not ".svg+xml". Any
    /// other type uses the text after the last slash, so "application/x-tar" gives ".x-tar". A
    /// value with no slash becomes the extension as a whole, so "foo" gives ".foo". Null or empty
    /// gives ".bin".
    /// </summary>
    private static string GetExtensionFromMime(string mimeType)
    {
        if (string.IsNullOrEmpty(mimeType))
            return ".bin";
            
        return mimeType switch
        {
            "image/png" => ".png",
            "image/jpeg" => ".jpg",
            "image/gif" => ".gif",
            "image/webp" => ".webp",
            "image/bmp" => ".bmp",
            "image/svg+xml" => ".svg",
            "video/mp4" => ".mp4",
            "video/quicktime" => ".mov",
            "video/x-msvideo" => ".avi",
            "audio/mpeg" => ".mp3",
            "audio/wav" => ".wav",
            "audio/ogg" => ".ogg",
            "application/pdf" => ".pdf",
            "application/zip" => ".zip",
            "application/json" => ".json",
            "text/plain" => ".txt",
            "text/csv" => ".csv",
            "text/markdown" => ".md",
            _ => "." + (mimeType.Split('/').LastOrDefault() ?? "bin")
        };
    }

    /// <summary>
    /// Attaches the same four method groups that UnsubscribeFromEvents removes. Delegates compare
    /// by target and method, so the later -= calls detach these handlers.
    /// </summary>
    private void SubscribeToEvents()
    {
        _eventBroadcastService.OnMessageUpdate += OnMessageUpdate;
        _eventBroadcastService.OnProcessingStateChanged += OnProcessingStateChanged;
        _eventBroadcastService.OnChatUpdated += OnChatUpdated;
        _eventBroadcastService.OnTimerUpdated += OnTimerUpdated;
    }

    private void UnsubscribeFromEvents()
    {
        _eventBroadcastService.OnMessageUpdate -= OnMessageUpdate;
        _eventBroadcastService.OnProcessingStateChanged -= OnProcessingStateChanged;
        _eventBroadcastService.OnChatUpdated -= OnChatUpdated;
        _eventBroadcastService.OnTimerUpdated -= OnTimerUpdated;
    }

    /// <summary>
    /// Broadcaster callbacks are synchronous, so this starts the async handler and discards its
    /// task. The broadcaster does not wait for Telegram I/O, and failures are caught and logged
    /// inside the handler.
    /// </summary>
    private void OnMessageUpdate(int chatId, ChatMessage message)
    {
        _ = HandleMessageUpdateAsync(chatId, message);
    }

    private void OnProcessingStateChanged(int chatId, bool isProcessing)
    {
        _ = HandleProcessingStateChangedAsync(chatId, isProcessing);
    }

    private void OnChatUpdated(int chatId, string title)
    {
        _ = HandleChatUpdatedAsync(chatId, title);
    }

    private void OnTimerUpdated(int chatId, bool isProcessing)
    {
        _ = HandleTimerUpdatedAsync(chatId, isProcessing);
    }

    private async Task HandleMessageUpdateAsync(int chatId, ChatMessage message)
    {
        // Events that arrive before the bot is running, or after it stops, are dropped.
        if (_botClient == null || !_isRunning)
            return;

        try
        {
            var mapping = await _database.GetMappingByCyririoChatIdAsync(chatId);
            // A chat with no mapping has no Telegram target, so nothing is sent.
            if (mapping == null)
                return;

            // A one-slot semaphore per chat keeps one handler at a time for that chat. This guards
            // the plain HashSet below and the tool batch for that chat, while different chats
            // still run in parallel.
            var semaphore = _chatSemaphores.GetOrAdd(chatId, _ => new SemaphoreSlim(1, 1));
            await semaphore.WaitAsync();

            try
            {
                // Dedup: per-ID idempotency first (cheap, strictly correctness-preserving).
                var sentIds = _sentMessageIds.GetOrAdd(chatId, _ => new HashSet<int>());
                // Add returns false when the id is already present, so a repeated broadcast of the
                // same message stops here. The set is discarded when the next turn starts
                // processing.
                if (!sentIds.Add(message.Id))
                {
                    _logger.LogDebug("Skipping duplicate Telegram broadcast for message {MessageId}", message.Id);
                    return;
                }

                // Status messages are skipped after the dedup step, so their ids are still
                // recorded.
                if (MessageHelpers.IsStatusMessage(message))
                    return;

                switch (message.MessageType)
                {
                    case "toolUse":
                        if (message.Content is ToolUseContent tu)
                        {
                            // AskUserQuestion goes out even when ShowToolCalls is off, because the
                            // user has to answer it through its keyboard.
                            if (tu.Name == "AskUserQuestion")
                            {
                                await HandleAskUserQuestionAsync(mapping.TelegramChatId, chatId, message);
                                break;
                            }
                            if (_config.ShowToolCalls)
                                await HandleToolUseAsync(mapping.TelegramChatId, chatId, message);
                        }
                        break;
                    case "toolResult":
                        if (_config.ShowToolCalls)
                            await HandleToolResultAsync(mapping.TelegramChatId, chatId, message);
                        break;
                    case "output":
                        // Closing the tool batch first puts its message above the reply, and the
                        // next tool call starts a new batch message.
                        await FlushToolBatchAsync(mapping.TelegramChatId, chatId);
                        // The button parser returns the text without button markup, and the
                        // question parser reads that cleaned text. Questions take priority over
                        // buttons, and plain text is the last case.
                        var (_prefixCleanedText, agentButtons) = AgentButtonParser.Extract(message);
                        var (__, agentQuestions) = AgentQuestionParser.Extract(message, _prefixCleanedText);

                        if (agentQuestions.Count > 0)
                        {
                            await SendAssistantMessageWithQuestionsAsync(
                                mapping.TelegramChatId,
                                chatId,
                                message,
                                mapping.ReplyMessageId);
                            break;
                        }

                        if (agentButtons.Count > 0)
                        {
                            await SendAssistantMessageWithButtonsAsync(
                                mapping.TelegramChatId,
                                chatId,
                                message,
                                agentButtons,
                                mapping.ReplyMessageId);
                            break;
                        }

                        await SendAssistantMessageAsync(
                            mapping.TelegramChatId,
                            chatId,
                            message,
                            mapping.ReplyMessageId);
                        break;
                    case "error":
                        await FlushToolBatchAsync(mapping.TelegramChatId, chatId);
                        // Content of any other shape is ignored without a message.
                        if (message.Content is ErrorContent err)
                            await SendMessageSafeAsync(mapping.TelegramChatId, $"⚠️ {"Error:".Translate()} {err.Message}");
                        break;
                    case "permissionRequest":
                        await FlushToolBatchAsync(mapping.TelegramChatId, chatId);
                        if (message.Content is PermissionRequestContent perm)
                            await SendMessageSafeAsync(mapping.TelegramChatId, $"🔐 {"Permission required:".Translate()} {perm.Tool} — {perm.Prompt}");
                        break;
                }
            }
            finally
            {
                // Released in finally, so the duplicate and status returns, or an exception, never
                // leave the chat locked.
                semaphore.Release();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling message update for Telegram chat {ChatId}", chatId);
        }
    }

    private async Task HandleProcessingStateChangedAsync(int chatId, bool isProcessing)
    {
        if (_botClient == null || !_isRunning)
            return;

        try
        {
            var mapping = await _database.GetMappingByCyririoChatIdAsync(chatId);
            if (mapping == null)
                return;

            if (isProcessing)
            {
                // The new turn makes any leftover option message stale, so pending questions, sent
                // ids and button links are cleared along with the last assistant text.
                StartTypingIndicator(mapping.TelegramChatId, chatId);
                // The new turn makes any leftover option message stale — clear its links so we
                // never edit/delete a message that may have since been superseded.
                _lastAssistantText.TryRemove(chatId, out _);
                _pendingQuestions.TryRemove(chatId, out _);
                _sentMessageIds.TryRemove(chatId, out _);
                _agentButtonMessages.TryRemove(chatId, out _);
            }
            else
            {
                StopTypingIndicator(chatId);
                // The remaining batch is taken out of the dictionary. It is edited with its final
                // statuses only if its message was already sent, and an unsent batch is dropped.
                if (_toolBatches.TryRemove(chatId, out var batch))
                {
                    if (batch.Entries.Count > 0)
                    {
                        if (batch.EditMessageId.HasValue)
                        {
                            EnqueueToolBatchEdit(
                                mapping.TelegramChatId,
                                chatId,
                                batch.EditMessageId.Value,
                                FormatToolBatch(batch));
                        }
                    }
                }

                // The queue leaves the dictionary at once but is disposed only after 2000 ms, on a
                // background task.
                if (_updateQueues.TryRemove(chatId, out var queue))
                {
                    _ = Task.Run(async () =>
                    {
                        try { await Task.Delay(2000); } catch { }
                        queue.Dispose();
                    });
                }

                // The semaphore is disposed 2000 ms later, and the next message for this chat gets
                // a new one from GetOrAdd.
                if (_chatSemaphores.TryRemove(chatId, out var sem))
                {
                    _ = Task.Run(async () =>
                    {
                        try { await Task.Delay(2000); } catch { }
                        sem.Dispose();
                    });
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling processing state for Telegram");
        }
    }

    /// <summary>
    /// Title changes are not forwarded to Telegram.
    /// </summary>
    private Task HandleChatUpdatedAsync(int chatId, string title)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Timer events only toggle the typing indicator. Unlike processing changes, they leave
    /// batches, pending questions and dedup state alone.
    /// </summary>
    private async Task HandleTimerUpdatedAsync(int chatId, bool isProcessing)
    {
        if (_botClient == null || !_isRunning)
            return;

        try
        {
            var mapping = await _database.GetMappingByCyririoChatIdAsync(chatId);
            if (mapping == null)
                return;

            if (isProcessing)
            {
                StartTypingIndicator(mapping.TelegramChatId, chatId);
            }
            else
            {
                StopTypingIndicator(chatId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling timer update for Telegram chat {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Adds a "running" entry for the tool call to the chat's batch and re-renders the batch
    /// message.
    /// </summary>
    private async Task HandleToolUseAsync(long telegramChatId, int chatId, ChatMessage message)
    {
        if (message.Content is not ToolUseContent toolContent)
            return;

        var batch = _toolBatches.GetOrAdd(chatId, _ => new ChatToolBatch());

        // Once a batch holds 20 entries, FlushToolBatchAsync writes it out and removes it from the
        // dictionary.
        if (batch.Entries.Count >= 20)
        {
            await FlushToolBatchAsync(telegramChatId, chatId);
        }

        // A tool-use id already in the batch is ignored, so a repeated tool call adds no second
        // line.
        if (batch.Entries.Any(e => e.ToolUseId == toolContent.ToolUseId))
            return;

        var entry = new ToolCallEntry
        {
            ToolName = toolContent.Name,
            ToolUseId = toolContent.ToolUseId,
            Description = GetToolDescription(toolContent),
            Status = "running"
        };
        batch.Entries.Add(entry);

        await UpdateToolBatchMessageAsync(telegramChatId, chatId);
    }

    /// <summary>
    /// A result with no open batch, for example after a flush, is ignored.
    /// </summary>
    private async Task HandleToolResultAsync(long telegramChatId, int chatId, ChatMessage message)
    {
        if (!_toolBatches.TryGetValue(chatId, out var batch))
            return;
            
        if (message.Content is not ToolResultContent result)
            return;

        // Matches the most recent entry with that id. IsError sets "error" and otherwise "done".
        // An unmatched id still re-renders the batch unchanged.
        var entry = batch.Entries.LastOrDefault(e => e.ToolUseId == result.ToolUseId);
        if (entry != null)
        {
            entry.Status = result.IsError ? "error" : "done";
        }

        await UpdateToolBatchMessageAsync(telegramChatId, chatId);
    }

    private async Task FlushToolBatchAsync(long telegramChatId, int chatId)
    {
        // TryRemove makes the next tool call start a fresh batch and a new Telegram message. A
        // batch that is missing or empty sends nothing.
        if (!_toolBatches.TryRemove(chatId, out var batch))
            return;
            
        if (batch.Entries.Count == 0)
            return;

        var batchText = FormatToolBatch(batch);
        batch.Finalized = true;

        // A batch already on screen gets a queued final edit. One that was never sent goes out as
        // a new message.
        if (batch.EditMessageId.HasValue)
        {
            EnqueueToolBatchEdit(telegramChatId, chatId, batch.EditMessageId.Value, batchText);
        }
        else
        {
            await SendMessageSafeAsync(telegramChatId, batchText);
        }
    }

    /// <summary>
    /// The first render sends a new message and the callback stores its id. Later renders queue
    /// edits to it. For example, one Read call first shows "⏳ …" and becomes "✅ …" once its result
    /// arrives.
    /// </summary>
    private async Task UpdateToolBatchMessageAsync(long telegramChatId, int chatId)
    {
        if (!_toolBatches.TryGetValue(chatId, out var batch))
            return;

        var batchText = FormatToolBatch(batch);
        
        if (batch.EditMessageId.HasValue)
        {
            EnqueueToolBatchEdit(telegramChatId, chatId, batch.EditMessageId.Value, batchText);
        }
        else
        {
            await SendMessageWithResultSafeAsync(telegramChatId, batchText, sent => batch.EditMessageId = sent.MessageId);
        }
    }

    /// <summary>
    /// Renders one line per entry as the icon, the display name and then the description if it is
    /// not empty. For example, a finished Bash entry with command "ls" renders as "✅" followed by
    /// Bash's display name and "ls".
    /// </summary>
    private string FormatToolBatch(ChatToolBatch batch)
    {
        var lines = batch.Entries.Select(e =>
        {
            // Any status other than the three known ones renders as ⬜.
            var icon = e.Status switch { "running" => "⏳", "done" => "✅", "error" => "❌", _ => "⬜" };
            var displayName = GetToolDisplayName(e.ToolName);
            var desc = string.IsNullOrEmpty(e.Description) ? displayName : $"{displayName} {e.Description}";
            return $"{icon} {desc}";
        });
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Names are normalized first. WebSearch and Skill use the plain Translate call, and every
    /// other name goes through Translate with the "toolcall" argument.
    /// </summary>
    private static string GetToolDisplayName(string name)
    {
        name = ToolCanonicalizer.NormalizeName(name);
        if (name == "WebSearch")
            return "Search".Translate();
        if (name == "Skill")
            return "Skill".Translate();
        return name.Translate("toolcall");
    }

    /// <summary>
    /// Names that start with "mcp__" or contain a slash get the pretty MCP name as their
    /// description. Known tools show one input field or a fixed phrase, and any other name falls
    /// back to the raw, unnormalized toolContent.Name.
    /// </summary>
    private string GetToolDescription(ToolUseContent toolContent)
    {
        var normalized = ToolCanonicalizer.NormalizeName(toolContent.Name);
        if (normalized.StartsWith("mcp__", StringComparison.Ordinal) || normalized.Contains('/'))
        {
            return ToolCanonicalizer.PrettyMcpName(normalized);
        }

        return normalized switch
        {
            "Read" => GetFilePath(toolContent.Input),
            "Write" => GetFilePath(toolContent.Input),
            "Edit" => GetFilePath(toolContent.Input),
            "MultiEdit" => GetFilePath(toolContent.Input),
            "List" => GetInputString(toolContent.Input, "path"),
            "Bash" => GetBashDescription(toolContent.Input),
            "Grep" => GetInputString(toolContent.Input, "pattern"),
            "Glob" => GetInputString(toolContent.Input, "pattern"),
            "WebSearch" => GetInputString(toolContent.Input, "query"),
            "Agent" => GetInputString(toolContent.Input, "description"),
            "TaskOutput" => string.IsNullOrEmpty(GetInputString(toolContent.Input, "description")) ? "checking result" : GetInputString(toolContent.Input, "description"),
            "TaskStop" => "stopping task",
            "TaskCreate" => GetInputString(toolContent.Input, "subject"),
            "TaskUpdate" => GetInputString(toolContent.Input, "subject"),
            "TaskGet" => "task " + GetInputString(toolContent.Input, "taskId"),
            "TaskList" => "listing tasks",
            "CronCreate" => "scheduling task",
            "CronDelete" => "removing scheduled task",
            "CronList" => "listing scheduled tasks",
            "ScheduleWakeup" => GetInputString(toolContent.Input, "reason"),
            "EnterPlanMode" => "entering plan mode",
            "ExitPlanMode" => "exiting plan mode",
            "EnterWorktree" => "entering worktree",
            "ExitWorktree" => "exiting worktree",
            "NotebookEdit" => GetFilePath(toolContent.Input),
            "Skill" => GetInputString(toolContent.Input, "skill"),
            "AskUserQuestion" => GetInputString(toolContent.Input, "question"),
            _ => toolContent.Name
        };
    }

    /// <summary>
    /// Returns "file" when the "file_path" key is missing or its value is null.
    /// </summary>
    private string GetFilePath(Dictionary<string, object> input)
    {
        if (input.TryGetValue("file_path", out var path))
        {
            return path?.ToString() ?? "file";
        }
        return "file";
    }

    /// <summary>
    /// Commands longer than 60 characters keep their first 57 and gain "...", so the result is 60
    /// characters, as when a 75-character command comes back at 60. A missing key gives "bash" and
    /// a null value gives an empty string.
    /// </summary>
    private string GetBashDescription(Dictionary<string, object> input)
    {
        if (input.TryGetValue("command", out var cmd))
        {
            var cmdStr = cmd?.ToString() ?? "";
            if (cmdStr.Length > 60)
                return cmdStr.Substring(0, 57) + "...";
            return cmdStr;
        }
        return "bash";
    }

    /// <summary>
    /// A missing key or a null value both give an empty string, which several callers check with
    /// IsNullOrEmpty.
    /// </summary>
    private string GetInputString(Dictionary<string, object> input, string key)
    {
        if (input.TryGetValue(key, out var value))
        {
            return value?.ToString() ?? "";
        }
        return "";
    }

    private async Task HandleAskUserQuestionAsync(long telegramChatId, int chatId, ChatMessage message)
    {
        if (message.Content is not ToolUseContent toolContent)
            return;

        // The open tool batch is written out first, so the question appears below it.
        await FlushToolBatchAsync(telegramChatId, chatId);

        var questions = ParseQuestions(toolContent.Input);
        // With no parsed questions, nothing is sent and no pending entry is stored.
        if (questions.Count == 0)
            return;

        var pending = new PendingAskUserQuestion
        {
            MessageId = message.Id,
            TelegramChatId = telegramChatId,
            ChatId = chatId,
            Questions = questions,
            SelectedOptions = new Dictionary<int, HashSet<int>>()
        };

        var text = BuildQuestionText(questions);
        // One keyboard object is reused for the HTML attempt and the plain-text resend, so the
        // buttons stay the same whichever attempt succeeds.
        var keyboard = BuildQuestionKeyboard(pending);

        // The first attempt uses HTML. A rate limit (429) waits 2000 ms and retries once, and
        // any other failure resends at once; both resend the plain-text version with the same
        // keyboard.
        Message sent;
        try
        {
            sent = await _botClient!.SendMessage(
                chatId: telegramChatId,
                text: text,
                parseMode: ParseMode.Html,
                replyMarkup: keyboard);
            // Records the Telegram message id on the pending entry.
            pending.TelegramMessageId = sent.MessageId;
        }
        catch (global::Telegram.Bot.Exceptions.ApiRequestException ex) when (ex.ErrorCode == 429)
        {
            _logger.LogWarning("Telegram rate limit on question send. Waiting before retry.");
            await Task.Delay(2000);
            try
            {
                sent = await _botClient!.SendMessage(
                    chatId: telegramChatId,
                    text: BuildQuestionTextPlain(questions),
                    parseMode: ParseMode.None,
                    replyMarkup: keyboard);
                pending.TelegramMessageId = sent.MessageId;
            }
            catch (Exception retryEx)
            {
                _logger.LogWarning(retryEx, "Failed to send Telegram question after retry");
                return;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to send Telegram question with HTML, trying plain text");
            try
            {
                var plainText = BuildQuestionTextPlain(questions);
                sent = await _botClient!.SendMessage(
                    chatId: telegramChatId,
                    text: plainText,
                    parseMode: ParseMode.None,
                    replyMarkup: keyboard);
                pending.TelegramMessageId = sent.MessageId;
            }
            catch (Exception fallbackEx)
            {
                _logger.LogWarning(fallbackEx, "Failed to send Telegram question (fallback)");
                return;
            }
        }

        // Reached only after a send succeeds. The entry replaces any earlier pending question for
        // the chat and is cleared when the next turn starts processing.
        _pendingQuestions[chatId] = pending;
    }

    private List<ParsedQuestion> ParseQuestions(Dictionary<string, object> input)
    {
        var result = new List<ParsedQuestion>();

        // Without a "questions" key, the result is an empty list, so the caller sends nothing.
        if (!input.TryGetValue("questions", out var questionsObj))
            return result;

        // Only a JsonElement array is read, and any other value yields an empty list. Fields that
        // are missing keep the defaults of ParsedQuestion and ParsedOption.
        if (questionsObj is System.Text.Json.JsonElement je && je.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (var qe in je.EnumerateArray())
            {
                var q = new ParsedQuestion();

                if (qe.TryGetProperty("question", out var qt))
                    q.QuestionText = qt.GetString() ?? "";
                if (qe.TryGetProperty("header", out var h))
                    q.Header = h.GetString() ?? "";
                // GetBoolean throws when multiSelect is not a JSON boolean. That exception ends
                // the handler and is logged by HandleMessageUpdateAsync's catch.
                if (qe.TryGetProperty("multiSelect", out var ms))
                    q.MultiSelect = ms.GetBoolean();

                if (qe.TryGetProperty("options", out var options) && options.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    foreach (var oe in options.EnumerateArray())
                    {
                        var opt = new ParsedOption();
                        if (oe.TryGetProperty("label", out var l))
                            opt.Label = l.GetString() ?? "";
                        if (oe.TryGetProperty("description", out var d))
                            opt.Description = d.GetString() ?? "";
                        q.Options.Add(opt);
                    }
                }

                result.Add(q);
            }
        }

        return result;
    }

    /// <summary>
    /// Builds the HTML text with a bold header, the escaped question and a multi-select hint, with
    /// a blank line between questions. Option labels are not part of this text. TrimEnd drops the
    /// final newline.
    /// </summary>
    private string BuildQuestionText(List<ParsedQuestion> questions)
    {
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < questions.Count; i++)
        {
            if (i > 0) sb.AppendLine();
            sb.AppendLine($"<b>{EscapeHtml(questions[i].Header)}</b>");
            sb.AppendLine(EscapeHtml(questions[i].QuestionText));
            if (questions[i].MultiSelect)
                sb.AppendLine("<i>(select multiple)</i>");
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Uses the same layout as BuildQuestionText, without tags or escaping, for the ParseMode.None
    /// resends.
    /// </summary>
    private string BuildQuestionTextPlain(List<ParsedQuestion> questions)
    {
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < questions.Count; i++)
        {
            if (i > 0) sb.AppendLine();
            sb.AppendLine(questions[i].Header);
            sb.AppendLine(questions[i].QuestionText);
            if (questions[i].MultiSelect)
                sb.AppendLine("(select multiple)");
        }
        return sb.ToString().TrimEnd();
    }

    private static string EscapeHtml(string text)
    {
        // "&" is replaced first so the entities added by the later replacements are not escaped
        // again. For example, "a<b&c" becomes "a&lt;b&amp;c".
        return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
    }
}
