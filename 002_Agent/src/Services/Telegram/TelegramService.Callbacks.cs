/*
 * Handles presses on the bot's inline buttons and some outgoing chat behaviour for a Telegram chat
 * that is linked to an internal chat. BuildQuestionKeyboard draws a pending question as option
 * buttons. HandleCallbackQueryAsync sends each press, by the prefix of its callback data, to a
 * handler that toggles an option, submits the answers, sets the skill or model, or handles an
 * agent button. Selection state lives in the shared _pendingQuestions entry keyed by the internal
 * chat id. Each toggle rebuilds the keyboard from that entry, and Continue saves the answers to
 * the stored message before it forwards answer text to the agent backend. The file also runs the
 * per-chat typing-indicator loops in _typingTimers, queues tool edits per chat, and sends
 * assistant replies after deduplicating them, recording them for group transcripts and converting
 * them to HTML.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Telegram.Bot;
using Telegram.Bot.Exceptions;
using Telegram.Bot.Polling;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;
using File = System.IO.File;
using Task = System.Threading.Tasks.Task;
using Agent.Models;
using Agent.Data;
using Agent.Services.AgentBackends;

namespace Agent.Services.Telegram
{
    /// <summary>
    /// Background service that manages the Telegram bot lifecycle
    /// </summary>
    public partial class TelegramService : IHostedService, IDisposable
    {
        /// <summary>
        /// Produces three kinds of callback data: "q:{question}:{option}" for options,
        /// "sep:{question}" for separators and "c:{MessageId}" for Continue. Options are laid out
        /// two per row, so five options give rows [0,1], [2,3], [4]. A ✓ marks each index found in
        /// SelectedOptions.
        /// </summary>
        private InlineKeyboardMarkup BuildQuestionKeyboard(PendingAskUserQuestion pending)
        {
            var keyboard = new List<List<InlineKeyboardButton>>();

            for (int qi = 0; qi < pending.Questions.Count; qi++)
            {
                // separator between question groups (multiple questions), not before the first
                if (keyboard.Count > 0)
                {
                    // A separator goes before every question group except the first, because only
                    // the first group starts with an empty keyboard. Its "sep:" data makes
                    // HandleCallbackQueryAsync simply acknowledge the press.
                    keyboard.Add(new List<InlineKeyboardButton> { InlineKeyboardButton.WithCallbackData("──────────", $"sep:{qi}") });
                }

                var question = pending.Questions[qi];
                // A question with no entry in SelectedOptions is treated as an empty set, so none
                // of its options shows a checkmark.
                pending.SelectedOptions.TryGetValue(qi, out var selected);
                selected ??= new HashSet<int>();

                for (int oi = 0; oi < question.Options.Count; oi++)
                {
                    var option = question.Options[oi];
                    var isSelected = selected.Contains(oi);

                    // first option button
                    var label = TruncateButtonLabel(isSelected ? $"✓ {option.Label}" : option.Label);
                    var row = new List<InlineKeyboardButton>
                    {
                        InlineKeyboardButton.WithCallbackData(label, $"q:{qi}:{oi}")
                    };

                    // try to pair with the next option if available
                    if (oi + 1 < question.Options.Count)
                    {
                        var nextOption = question.Options[oi + 1];
                        var nextSelected = selected.Contains(oi + 1);
                        var nextLabel = TruncateButtonLabel(nextSelected ? $"✓ {nextOption.Label}" : nextOption.Label);
                        row.Add(InlineKeyboardButton.WithCallbackData(nextLabel, $"q:{qi}:{oi + 1}"));
                        // Together with the loop's own increment this moves the index forward by
                        // two, so the paired option gets no row of its own.
                        oi++; // skip next — already paired
                    }

                    keyboard.Add(row);
                }
            }

            // continue button on its own row
            keyboard.Add(new List<InlineKeyboardButton>
            {
                InlineKeyboardButton.WithCallbackData("▶ " + "Continue".Translate(), $"c:{pending.MessageId}")
            });

            return new InlineKeyboardMarkup(keyboard);
        }

        /// <summary>
        /// Labels longer than 64 characters are cut to their first 61 characters plus "...", which
        /// makes exactly 64. A 70-character label becomes 61 + 3 = 64. The ✓ prefix is added before
        /// this call, so it counts toward the limit.
        /// </summary>
        private static string TruncateButtonLabel(string label)
        {
            if (label.Length <= 64) return label;
            return label[..61] + "...";
        }

        /// <summary>
        /// Separator presses are acknowledged before any database lookup. A callback with no
        /// message or a zero chat id returns without answering. A chat with no mapping and any
        /// unknown prefix are answered with no text, so the client stops waiting but nothing
        /// changes.
        /// </summary>
        private async Task HandleCallbackQueryAsync(ITelegramBotClient bot, CallbackQuery callbackQuery, CancellationToken cancellationToken)
        {
            var data = callbackQuery.Data;
            if (string.IsNullOrEmpty(data)) return;

            if (data.StartsWith("sep:"))
            {
                try { await bot.AnswerCallbackQuery(callbackQuery.Id, cancellationToken: cancellationToken); } catch { }
                return;
            }

            var telegramChatId = callbackQuery.Message?.Chat.Id;
            if (telegramChatId == null || telegramChatId == 0) return;

            // The mapping turns the Telegram chat id into the internal chat id. That id keys
            // _pendingQuestions and is what the backend receives.
            var mapping = await _database!.GetMappingByTelegramChatIdAsync(telegramChatId.Value);
            if (mapping == null)
            {
                try { await bot.AnswerCallbackQuery(callbackQuery.Id, cancellationToken: cancellationToken); } catch { }
                return;
            }

            var chatId = mapping.CyririoChatId;
            // The skill and model handlers work on the pressing user's session, not on the chat,
            // so in a group each member sets their own.
            var telegramUserId = callbackQuery.From.Id;

            if (data.StartsWith("q:"))
            {
                await HandleQuestionOptionCallbackAsync(bot, callbackQuery.Id, telegramChatId.Value, chatId, data, cancellationToken);
            }
            else if (data.StartsWith("c:"))
            {
                await HandleContinueCallbackAsync(bot, callbackQuery.Id, telegramChatId.Value, chatId, data, cancellationToken);
            }
            else if (data.StartsWith("skill:"))
            {
                await HandleSkillCallbackAsync(bot, callbackQuery.Id, telegramChatId.Value, telegramUserId, data, cancellationToken);
            }
            else if (data.StartsWith("model:"))
            {
                await HandleModelCallbackAsync(bot, callbackQuery.Id, telegramChatId.Value, telegramUserId, data, cancellationToken);
            }
            else if (data.StartsWith("ab:"))
            {
                await HandleAgentButtonCallbackAsync(bot, callbackQuery.Id, telegramChatId.Value, telegramUserId, chatId, data, cancellationToken);
            }
            else
            {
                try { await bot.AnswerCallbackQuery(callbackQuery.Id, cancellationToken: cancellationToken); } catch { }
            }
        }

        /// <summary>
        /// Returns without answering when no question is pending for the chat, when the data is not
        /// "q:x:y" with integers, or when either index is out of range. A stale button therefore
        /// changes nothing.
        /// </summary>
        private async Task HandleQuestionOptionCallbackAsync(ITelegramBotClient bot, string callbackQueryId, long telegramChatId, int chatId, string data, CancellationToken cancellationToken)
        {
            if (!_pendingQuestions.TryGetValue(chatId, out var pending)) return;

            var parts = data.Split(':');
            if (parts.Length != 3) return;
            if (!int.TryParse(parts[1], out var qi) || !int.TryParse(parts[2], out var oi)) return;
            if (qi < 0 || qi >= pending.Questions.Count) return;
            if (oi < 0 || oi >= pending.Questions[qi].Options.Count) return;

            var question = pending.Questions[qi];
            if (!pending.SelectedOptions.ContainsKey(qi))
            {
                pending.SelectedOptions[qi] = new HashSet<int>();
            }
            var selected = pending.SelectedOptions[qi];

            // Multi-select toggles the option: Remove returns false when the index was absent, and
            // the index is then added.
            if (question.MultiSelect)
            {
                if (!selected.Remove(oi))
                {
                    selected.Add(oi);
                }
            }
            else
            {
                // Single-select keeps at most one index. Given {2}, tapping 2 gives {}, and
                // tapping 3 gives {3}.
                if (selected.Contains(oi) && selected.Count == 1)
                {
                    // deselect if already selected
                    selected.Clear();
                }
                else
                {
                    selected.Clear();
                    selected.Add(oi);
                }
            }

            // rebuild keyboard with updated selection state
            var newKeyboard = BuildQuestionKeyboard(pending);

            // The callback is answered before the slower edit, so the button's loading state
            // clears even if the edit fails.
            try
            {
                await bot.AnswerCallbackQuery(callbackQueryId, cancellationToken: cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to answer question option callback");
            }

            try
            {
                await _botClient.EditMessageReplyMarkup(
                    chatId: telegramChatId,
                    messageId: pending.TelegramMessageId,
                    replyMarkup: newKeyboard,
                    cancellationToken: cancellationToken);
            }
            catch (ApiRequestException apiEx) when (apiEx.ErrorCode == 400 && apiEx.Message.Contains("message is not modified"))
            {
                // keyboard unchanged, no update needed
            }
            catch (ApiRequestException apiEx) when (apiEx.ErrorCode == 429)
            {
                // On a 429, waits 2 seconds and retries once with CancellationToken.None so the
                // retry cannot be cut off by the token. A failed retry is ignored and the keyboard
                // shows the old state until the next press.
                _logger.LogWarning("Telegram rate limit on keyboard edit. Waiting 2s.");
                await Task.Delay(2000, cancellationToken);
                try
                {
                    await _botClient.EditMessageReplyMarkup(
                        chatId: telegramChatId,
                        messageId: pending.TelegramMessageId,
                        replyMarkup: newKeyboard,
                        cancellationToken: CancellationToken.None);
                }
                catch { }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to edit question keyboard for Telegram");
            }
        }

        /// <summary>
        /// Continue carries the id of the message it was built for. A press whose id differs from
        /// the pending MessageId comes from an older prompt and is only acknowledged. Malformed
        /// data returns without answering.
        /// </summary>
        private async Task HandleContinueCallbackAsync(ITelegramBotClient bot, string callbackQueryId, long telegramChatId, int chatId, string data, CancellationToken cancellationToken)
        {
            if (!_pendingQuestions.TryGetValue(chatId, out var pending)) return;

            var parts = data.Split(':');
            if (parts.Length != 2 || !int.TryParse(parts[1], out var messageId))
                return;

            // must match the pending message
            if (messageId != pending.MessageId)
            {
                try { await bot.AnswerCallbackQuery(callbackQueryId, cancellationToken: cancellationToken); } catch { }
                return;
            }

            // check that required (single-select) questions have at least one selection
            var unanswered = pending.Questions
                .Select((q, i) => (q, i))
                .Where(x => !x.q.MultiSelect)
                .Where(x => !pending.SelectedOptions.TryGetValue(x.i, out var sel) || sel.Count == 0)
                .ToList();

            // Single-select questions must have a selection, while multi-select ones may stay
            // empty. The popup alert leaves the pending entry and keyboard in place so the user
            // can keep choosing.
            if (unanswered.Count > 0)
            {
                try
                {
                    await bot.AnswerCallbackQuery(callbackQueryId, "Please answer all required questions first", showAlert: true, cancellationToken: cancellationToken);
                }
                catch { }
                return;
            }

            try
            {
                await bot.AnswerCallbackQuery(callbackQueryId, cancellationToken: cancellationToken);
            }
            catch { }

            // build answer dictionary
            var answers = new Dictionary<string, string>();
            // Builds answers keyed by question text, with the chosen labels joined by commas.
            // Options A, B and C with {0,2} selected give "A,C", in the set's enumeration order.
            // Two questions with the same text collapse into one entry, and the later one wins.
            for (int i = 0; i < pending.Questions.Count; i++)
            {
                var question = pending.Questions[i];
                pending.SelectedOptions.TryGetValue(i, out var selected);
                if (selected != null && selected.Count > 0)
                {
                    var labels = selected.Where(idx => idx >= 0 && idx < question.Options.Count)
                        .Select(idx => question.Options[idx].Label);
                    answers[question.QuestionText] = string.Join(",", labels);
                }
            }

            // This is reached when every question is multi-select and none has a selection. The
            // pending entry is dropped without saving or forwarding anything, and the keyboard is
            // not removed.
            if (answers.Count == 0)
            {
                _pendingQuestions.TryRemove(chatId, out _);
                return;
            }

            // Markup questions come from an assistant message and keep their answers in
            // QuestionAnswers. The other branch expects an AskUserQuestion tool-use message and
            // writes into its input.
            if (pending.Source == QuestionSource.Markup)
            {
                // handle agent-form question — load ChatMessage from DB
                using var markupScope = _serviceScopeFactory.CreateScope();
                var markupChatService = markupScope.ServiceProvider.GetRequiredService<ChatService>();
                var markupInstanceManager = markupScope.ServiceProvider.GetRequiredService<AgentBackendManager>();

                ChatMessage? markupMessage;
                try
                {
                    markupMessage = markupChatService.GetMessageById(pending.MessageId);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to load agent-form message {MessageId}", pending.MessageId);
                    // Any early return in either branch leaves the pending entry, so pressing
                    // Continue again retries the whole submit.
                    return;
                }

                if (markupMessage?.Content is not AssistantMessageContent markupContent)
                {
                    _logger.LogWarning("Agent-form message {MessageId} not found or invalid content type", pending.MessageId);
                    return;
                }

                var markupSessionId = markupMessage.SessionId;
                if (string.IsNullOrEmpty(markupSessionId))
                {
                    _logger.LogWarning("Agent-form message {MessageId} has no session ID", pending.MessageId);
                    return;
                }

                // Uses the parsed-question overload, which follows the order of pending.Questions.
                var markupAnswerText = BuildAnswerText(pending.Questions, answers);

                // persist answers
                markupContent.QuestionAnswers = new Dictionary<string, string>(answers);
                markupMessage.Content = markupContent;
                // The answers are saved before the keyboard is removed and before the backend is
                // messaged. The stored message therefore shows them even if a later step fails.
                markupChatService.UpdateMessage(markupMessage);

                try
                {
                    // An empty markup removes all buttons, so later presses on this prompt can no
                    // longer arrive.
                    await _botClient.EditMessageReplyMarkup(
                        chatId: telegramChatId,
                        messageId: pending.TelegramMessageId,
                        replyMarkup: InlineKeyboardMarkup.Empty(),
                        cancellationToken: cancellationToken);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to remove agent-form question keyboard");
                }

                await SendMessageSafeAsync(telegramChatId, "✅ " + markupAnswerText);
                // The pending entry is removed before the backend is messaged. A new question
                // raised by that reply can then be registered without meeting this one.
                _pendingQuestions.TryRemove(chatId, out _);
                await markupInstanceManager.SendMessageAsync(chatId, markupAnswerText, markupSessionId);
            }
            else
            {
            // handle AskUserQuestion tool
            using var scope = _serviceScopeFactory.CreateScope();
            var chatService = scope.ServiceProvider.GetRequiredService<ChatService>();
            var instanceManager = scope.ServiceProvider.GetRequiredService<AgentBackendManager>();

            ChatMessage? message;
            try
            {
                message = chatService.GetMessageById(pending.MessageId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to load question message {MessageId}", pending.MessageId);
                return;
            }

            // Only a tool-use message named AskUserQuestion is accepted. Any other content leaves
            // the question pending and logs a warning.
            if (message?.Content is not ToolUseContent toolUse || toolUse.Name != "AskUserQuestion")
            {
                _logger.LogWarning("Question message {MessageId} not found or invalid content type", pending.MessageId);
                return;
            }

            var sessionId = message.SessionId;
            if (string.IsNullOrEmpty(sessionId))
            {
                _logger.LogWarning("Question message {MessageId} has no session ID", pending.MessageId);
                return;
            }

            // Uses the tool-input overload, which orders the pairs by the "questions" array in the
            // tool's input.
            var answerText = BuildAnswerText(toolUse.Input, answers);

            // Writes a copy of the answers plus status "answered" into the tool input, which is
            // the form the stored message keeps.
            toolUse.Input["answers"] = new Dictionary<string, string>(answers);
            toolUse.Input["status"] = "answered";
            message.Content = toolUse;
            chatService.UpdateMessage(message);

            try
            {
                await _botClient.EditMessageReplyMarkup(
                    chatId: telegramChatId,
                    messageId: pending.TelegramMessageId,
                    replyMarkup: InlineKeyboardMarkup.Empty(),
                    cancellationToken: cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to remove question keyboard");
            }

            await SendMessageSafeAsync(telegramChatId, "✅ " + answerText);
            _pendingQuestions.TryRemove(chatId, out _);
            await instanceManager.SendMessageAsync(chatId, answerText, sessionId);
            } // end else (AskUserQuestion handling)
        }

        /// <summary>
        /// Empty skill data returns without answering. A user with no session gets a new one, so
        /// the choice is stored even before any chat is active, and it is also applied to the
        /// active chat when ActiveChatId is positive.
        /// </summary>
        private async Task HandleSkillCallbackAsync(ITelegramBotClient bot, string callbackQueryId, long telegramChatId, long telegramUserId, string data, CancellationToken cancellationToken)
        {
            var skillName = data.Substring("skill:".Length);
            if (string.IsNullOrEmpty(skillName)) return;

            var session = await _database!.GetUserSessionAsync(telegramUserId) ?? new TelegramUserSession
            {
                TelegramUserId = telegramUserId
            };

            session.SelectedSkill = skillName;
            await _database.SaveUserSessionAsync(session);

            if (session.ActiveChatId > 0)
            {
                using var scope = _serviceScopeFactory.CreateScope();
                var chatService = scope.ServiceProvider.GetRequiredService<ChatService>();
                chatService.UpdateChatSkill(session.ActiveChatId, skillName);
            }

            try
            {
                await bot.AnswerCallbackQuery(callbackQueryId, "✅ " + "Active skill set to".Translate() + ": " + skillName, cancellationToken: cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to answer skill callback");
            }
        }

        /// <summary>
        /// Unlike the skill, the model is not stored on the user session; it is only applied to the
        /// active chat. With no session or no active chat nothing is saved, but the confirmation
        /// toast still appears.
        /// </summary>
        private async Task HandleModelCallbackAsync(ITelegramBotClient bot, string callbackQueryId, long telegramChatId, long telegramUserId, string data, CancellationToken cancellationToken)
        {
            var modelName = data.Substring("model:".Length);
            if (string.IsNullOrEmpty(modelName)) return;

            var session = await _database!.GetUserSessionAsync(telegramUserId);
            // The lifted comparison is false when session is null, so a missing session skips the
            // update.
            if (session?.ActiveChatId > 0)
            {
                using var scope = _serviceScopeFactory.CreateScope();
                var chatService = scope.ServiceProvider.GetRequiredService<ChatService>();
                chatService.UpdateChatModel(session.ActiveChatId, modelName);
            }

            try
            {
                await bot.AnswerCallbackQuery(callbackQueryId, "✅ " + "Active model set to".Translate() + ": " + modelName, cancellationToken: cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to answer model callback");
            }
        }

        /// <summary>
        /// Walks the "questions" JSON array in order and emits "question\nanswer" for each question
        /// that has an answer, joined by newlines. For example, {"Color?":"Red"} gives
        /// "Color?\nRed". If nothing matches, only the values are joined. If "questions" is missing
        /// or not a JsonElement, each line is "key: value". Any exception, such as an entry with no
        /// "question" property, falls back to values only.
        /// </summary>
        private string BuildAnswerText(Dictionary<string, object> toolInput, Dictionary<string, string> answers)
        {
            try
            {
                if (toolInput.TryGetValue("questions", out var questionsObj) && questionsObj is JsonElement qe)
                {
                    var pairs = new List<string>();
                    foreach (var q in qe.EnumerateArray())
                    {
                        var questionText = q.GetProperty("question").GetString();
                        if (questionText != null && answers.TryGetValue(questionText, out var answerValue))
                        {
                            pairs.Add($"{questionText}\n{answerValue}");
                        }
                    }
                    return pairs.Count > 0 ? string.Join("\n", pairs) : string.Join("\n", answers.Select(kv => $"{kv.Value}"));
                }

                return string.Join("\n", answers.Select(kv => $"{kv.Key}: {kv.Value}"));
            }
            catch
            {
            }

            return string.Join("\n", answers.Select(kv => $"{kv.Value}"));
        }

        /// <summary>
        /// Gives the same "question\nanswer" layout for parsed questions, skipping questions with
        /// empty text. When none match it falls back to the joined values, with no "key: value"
        /// form.
        /// </summary>
        private string BuildAnswerText(List<ParsedQuestion> questions, Dictionary<string, string> answers)
        {
            var pairs = new List<string>();
            foreach (var q in questions)
            {
                if (!string.IsNullOrEmpty(q.QuestionText) && answers.TryGetValue(q.QuestionText, out var answerValue))
                {
                    pairs.Add($"{q.QuestionText}\n{answerValue}");
                }
            }
            return pairs.Count > 0 ? string.Join("\n", pairs) : string.Join("\n", answers.Select(kv => kv.Value));
        }

        /// <summary>
        /// Keeps one queue per internal chat id. It is created lazily with the Telegram chat id of
        /// the first call, so later calls reuse that queue whatever Telegram id they pass.
        /// </summary>
        private void EnqueueToolBatchEdit(long telegramChatId, int chatId, int messageId, string text)
        {
            var queue = _updateQueues.GetOrAdd(chatId, _ => new TelegramUpdateQueue(telegramChatId, this));
            queue.EnqueueEdit(messageId, text);
        }

        /// <summary>
        /// At most one loop runs per chat. Starting again while a loop is running does nothing, and
        /// the stored token source is what StopTypingIndicator cancels.
        /// </summary>
        private void StartTypingIndicator(long telegramChatId, int chatId)
        {
            if (_typingTimers.ContainsKey(chatId))
            {
                return; // Already typing
            }

            var cts = new CancellationTokenSource();
            _typingTimers[chatId] = cts;

            // Fire and forget typing indicator loop
            _ = RunTypingIndicatorLoopAsync(telegramChatId, cts.Token);
        }

        /// <summary>
        /// Removing the entry first means a later StartTypingIndicator for the same chat can begin
        /// a fresh loop.
        /// </summary>
        private void StopTypingIndicator(int chatId)
        {
            if (_typingTimers.TryRemove(chatId, out var cts))
            {
                cts.Cancel();
            }
        }

        /// <summary>
        /// Sends the typing action every 4 seconds, inside Telegram's roughly five-second display
        /// window, until cancelled. Cancellation usually ends the loop through Task.Delay throwing
        /// OperationCanceledException, which is treated as normal.
        /// </summary>
        private async Task RunTypingIndicatorLoopAsync(long telegramChatId, CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Send typing indicator
                    if (_botClient is not null)
                    {
                        try
                        {
                            await _botClient!.SendChatAction(telegramChatId, ChatAction.Typing);
                        }
                        catch (Exception)
                        {
                            // Ignore typing indicator failures
                        }
                    }

                    // Wait before next typing indicator
                    await Task.Delay(4000, cancellationToken); // Telegram typing expires after 5s
                }
            }
            catch (OperationCanceledException)
            {
                // Normal cancellation
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Typing indicator loop ended unexpectedly");
            }
        }

        /// <summary>
        /// Telegram group and channel chat ids are negative, so only those are recorded. Recording
        /// also needs Tag.RecordTranscripts to be true, and a null config or Tag counts as off. The
        /// response is attributed to the brand's product name.
        /// </summary>
        private void RecordResponseIfGroup(long telegramChatId, string text)
        {
            if (telegramChatId >= 0) return; // private chat — no transcript

            var config = _config;
            if (config?.Tag?.RecordTranscripts != true) return;

            var username = BrandService.Current.CurrentBrand.ProductName;
            _transcriptService.TryEnqueueResponse(telegramChatId, username, text);
        }

        /// <summary>
        /// Non-assistant content and empty text send nothing. Thinking is used only when there is
        /// no regular text and ShowThinking is on.
        /// </summary>
        private async Task SendAssistantMessageAsync(long telegramChatId, int chatId, ChatMessage message, int? replyToMessageId = null)
        {
            if (message.Content is not AssistantMessageContent assistantContent)
            {
                return;
            }

            var text = assistantContent.Content;
            var isThinking = false;
            if (string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(assistantContent.Thinking))
            {
                if (!_config.ShowThinking) return;
                text = assistantContent.Thinking;
                isThinking = true;
            }

            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            // deduplicate consecutive identical text output (e.g. from "result" after "assistant")
            if (_lastAssistantText.TryGetValue(chatId, out var lastText) && lastText == text)
            {
                return;
            }
            // The check compares raw text with the last text kept for this chat, so only
            // consecutive repeats are dropped. The text is stored before sending, so a failed send
            // still blocks an identical retry.
            _lastAssistantText[chatId] = text;

            // Record for transcript
            RecordResponseIfGroup(telegramChatId, text);

            // Convert to Telegram HTML
            var htmlText = TelegramMarkdownConverter.ToTelegramHtml(text);
            // The italic tags wrap the already converted HTML, so the markup made by the converter
            // stays intact inside them.
            if (isThinking)
            {
                htmlText = $"<i>{htmlText}</i>";
            }

            // Split into message-sized chunks
            await SendLongMessageAsync(_botClient!, telegramChatId, htmlText, parseMode: ParseMode.Html, cancellationToken: CancellationToken.None, replyToMessageId: replyToMessageId);
        }
    }
}
