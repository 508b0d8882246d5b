/*
 * Sends assistant replies and other text to Telegram and handles presses on the inline buttons
 * attached to them. Assistant messages lose their button and form markup, are converted to
 * Telegram HTML and sent with a keyboard. A message sent with buttons is remembered per chat in
 * _agentButtonMessages so that a later press can remove its keyboard, and a sent question form is
 * registered in _pendingQuestions. Button callbacks carry "ab:chat:message:index" and are resolved
 * by reloading that message and extracting its buttons again; the button's prompt is then queued
 * in the current chat or in a newly created one. Several send paths retry once without a parse
 * mode when Telegram answers with a matching 400 error, and long text goes out in parts of at most
 * 4000 characters.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Agent.Data;
using Agent.Helpers;
using Agent.Models;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Options;
using Telegram.Bot;
using Telegram.Bot.Exceptions;
using Telegram.Bot.Polling;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;

namespace Agent.Services.Telegram;

public partial class TelegramService : IHostedService, IDisposable
{
    /// <summary>
    /// Sends an assistant message with Agent button and agent-form parsing.
    /// </summary>
    private async Task SendAssistantMessageWithButtonsAsync(long telegramChatId, int chatId, ChatMessage message, List<AgentButton> buttons, int? replyToMessageId = null)
    {
        // Content that is not AssistantMessageContent is ignored, so callers may pass any message.
        if (message.Content is not AssistantMessageContent asst) return;

        var textToSend = asst.Content;

        // Tags are stripped so they do not show in the Telegram text; the buttons themselves
        // arrive separately in the buttons parameter.
        textToSend = AgentButtonParser.StripTags(textToSend);

        // When only thinking text exists, it replaces the content if ShowThinking is on; otherwise
        // nothing is sent.
        if (string.IsNullOrEmpty(textToSend) && !string.IsNullOrEmpty(asst.Thinking))
        {
            if (!_config.ShowThinking) return;
            textToSend = asst.Thinking;
        }

        if (string.IsNullOrEmpty(textToSend)) return;

        // The check compares the stripped text, before HTML conversion, with the last text sent
        // for this chatId, so identical consecutive text is not sent again even if its buttons
        // differ.
        if (_lastAssistantText.TryGetValue(chatId, out var lastText) && lastText == textToSend)
            return; // Skip duplicate

        // The text is recorded before the send is attempted, so it counts as the last text even if
        // the send below throws.
        _lastAssistantText[chatId] = textToSend;

        RecordResponseIfGroup(telegramChatId, textToSend);
        var htmlText = TelegramMarkdownConverter.ToTelegramHtml(textToSend);

        // The keyboard is built from message.Id so that a button press can reload this exact
        // message from the database.
        var keyboard = BuildAgentButtonKeyboard(chatId, message.Id, buttons);
        // A null value sends a standalone message; the null-forgiving operators below only quiet
        // nullable warnings.
        var replyParameters = replyToMessageId.HasValue ? new ReplyParameters { MessageId = replyToMessageId.Value } : null;

        try
        {
            // Any exception other than the filtered 400 propagates to the caller.
            var sentMessage = await _botClient!.SendMessage(
                chatId: telegramChatId,
                text: htmlText,
                parseMode: ParseMode.Html,
                replyParameters: replyParameters!,
                replyMarkup: keyboard);

            // Only one button message is kept per chatId, and a newer one overwrites it, so only
            // the latest keyboard can be removed later.
            _agentButtonMessages[chatId] = (telegramChatId, sentMessage.MessageId, buttons);
        }
        catch (global::Telegram.Bot.Exceptions.ApiRequestException ex) when (ex.ErrorCode == 400 && (ex.Message.Contains("can't parse") || ex.Message.Contains("Bad Request")))
        {
            // The filter also matches any 400 whose text contains "Bad Request". The retry sends
            // the unconverted text with no parse mode but keeps the same keyboard.
            _logger.LogDebug("Telegram HTML parse failed, sending as plain text");
            var sentMessage = await _botClient!.SendMessage(
                chatId: telegramChatId,
                text: textToSend,
                replyParameters: replyParameters!,
                replyMarkup: keyboard);

            _agentButtonMessages[chatId] = (telegramChatId, sentMessage.MessageId, buttons);
        }
    }

    /// <summary>
    /// Sends an assistant message with ask_user question options parsed from agent-form blocks.
    /// Mirrors SendAssistantMessageWithButtonsAsync but for interactive user questions.
    /// </summary>
    private async Task SendAssistantMessageWithQuestionsAsync(long telegramChatId, int chatId, ChatMessage message, int? replyToMessageId = null)
    {
        // Non-assistant content is ignored here as well.
        if (message.Content is not AssistantMessageContent asst) return;

        // Buttons are extracted first and the text without them goes to the question parser, so
        // neither kind of block stays in the text; the buttons are discarded here.
        var (buttonStripped, _) = AgentButtonParser.Extract(message);
        var (stripped, questions) = AgentQuestionParser.Extract(message, buttonStripped);
        // With no questions nothing is sent and any existing pending question is left untouched.
        if (questions.Count == 0) return;

        var parsedQuestions = ToParsedQuestions(questions);
        // Both an HTML and a plain version are built up front so that the fallback send can use
        // the plain one.
        var questionText = BuildQuestionText(parsedQuestions);
        var plainQuestionText = BuildQuestionTextPlain(parsedQuestions);

        // Prepend any remaining assistant text (if any)
        bool hasRemainingText = !string.IsNullOrWhiteSpace(stripped);
        // Leftover assistant text is converted to HTML and placed above the questions, separated
        // by a blank line; the plain variant uses the trimmed text unchanged.
        var textToSend = hasRemainingText
            ? TelegramMarkdownConverter.ToTelegramHtml(stripped.Trim()) + "\n\n" + questionText
            : questionText;
        var plainText = hasRemainingText
            ? stripped.Trim() + "\n\n" + plainQuestionText
            : plainQuestionText;

        // SelectedOptions starts empty, and TelegramMessageId is filled in only after a send
        // succeeds.
        var pending = new PendingAskUserQuestion
        {
            MessageId = message.Id,
            TelegramChatId = telegramChatId,
            ChatId = chatId,
            Questions = parsedQuestions,
            SelectedOptions = new Dictionary<int, HashSet<int>>(),
            Source = QuestionSource.Markup
        };

        // The keyboard is built from the pending object before the Telegram message exists.
        var keyboard = BuildQuestionKeyboard(pending);
        var replyParameters = replyToMessageId.HasValue ? new ReplyParameters { MessageId = replyToMessageId.Value } : null;

        try
        {
            var sentMessage = await _botClient!.SendMessage(
                chatId: telegramChatId,
                text: textToSend,
                parseMode: ParseMode.Html,
                replyParameters: replyParameters!,
                replyMarkup: keyboard);

            pending.TelegramMessageId = sentMessage.MessageId;
        }
        catch (global::Telegram.Bot.Exceptions.ApiRequestException ex) when (ex.ErrorCode == 400 && (ex.Message.Contains("can't parse") || ex.Message.Contains("Bad Request")))
        {
            _logger.LogDebug("Telegram HTML parse failed, sending question as plain text");
            var sentMessage = await _botClient!.SendMessage(
                chatId: telegramChatId,
                text: plainText,
                replyParameters: replyParameters!,
                replyMarkup: keyboard);

            pending.TelegramMessageId = sentMessage.MessageId;
        }
        catch (Exception ex)
        {
            // On any other failure the method returns before registration, so a question that was
            // never sent does not replace the pending question.
            _logger.LogWarning(ex, "Failed to send Telegram agent-form question");
            return;
        }

        // Register as pending question (replaces any pending question for this chat)
        _pendingQuestions[chatId] = pending;
    }

    /// <summary>
    /// Converts shared AgentQuestion/AgentQuestionOption models to ParsedQuestion/ParsedOption,
    /// the parallel structures used by the Telegram ask_user answer flow. Both are POCOs with
    /// scalar props, so this is a simple projection.
    /// </summary>
    private static List<ParsedQuestion> ToParsedQuestions(List<AgentQuestion> questions)
    {
        // Options are copied in order, so an option index means the same choice in both models.
        var result = new List<ParsedQuestion>();
        foreach (var q in questions)
        {
            var parsed = new ParsedQuestion
            {
                QuestionText = q.Question,
                Header = q.Header,
                MultiSelect = q.MultiSelect
            };
            foreach (var opt in q.Options)
            {
                parsed.Options.Add(new ParsedOption { Label = opt.Label, Description = opt.Description });
            }
            result.Add(parsed);
        }
        return result;
    }

    /// <summary>
    /// Builds inline keyboard for Agent buttons, 1 per row.
    /// </summary>
    private InlineKeyboardMarkup BuildAgentButtonKeyboard(int chatId, int messageId, List<AgentButton> buttons)
    {
        // Each button gets its own row, in list order.
        var rows = new List<List<InlineKeyboardButton>>();

        for (int i = 0; i < buttons.Count; i++)
        {
            var btn = buttons[i];
            // Captions are HTML-escaped even though button text isn't parsed as HTML, so "&" shows
            // as "&amp;" on the button.
            var captionEscaped = EscapeTelegramHtml(btn.Caption);
            // For chatId 12, messageId 345 and the third button this yields "ab:12:345:2". The
            // index is resolved later by running AgentButtonParser.Extract on the stored message
            // again, so its button order must match the buttons list passed here. Only integers
            // are used, which keeps the data within Telegram's 64-byte callback limit.
            var data = $"ab:{chatId}:{messageId}:{i}";
            rows.Add(new List<InlineKeyboardButton>
            {
                InlineKeyboardButton.WithCallbackData(captionEscaped, data)
            });
        }

        return new InlineKeyboardMarkup(rows);
    }

    /// <summary>
    /// "&amp;" is replaced first so that the entities added by the later replacements are not
    /// escaped again; "a&lt;b" becomes "a&amp;lt;b". Quotes are left unchanged.
    /// </summary>
    private static string EscapeTelegramHtml(string text)
    {
        return text
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;");
    }

    /// <summary>
    /// Handles an Agent button callback from an inline button press.
    /// Data format: ab:{chatId}:{messageId}:{buttonIndex}
    /// </summary>
    private async Task HandleAgentButtonCallbackAsync(ITelegramBotClient bot, string callbackQueryId, long telegramChatId, long telegramUserId, int xedantChatId, string data, CancellationToken cancellationToken)
    {
        // Dropping the three-character prefix leaves, for example, "12:345:2" split into three
        // parts; malformed data returns without answering the callback.
        var parts = data.Substring(3).Split(':');
        if (parts.Length != 3) return;

        if (!int.TryParse(parts[0], out var chatId) ||
            !int.TryParse(parts[1], out var messageId) ||
            !int.TryParse(parts[2], out var buttonIndex))
            return;

        // Answer callback query immediately so Telegram doesn't spinner indefinitely
        try
        {
            // A failure to answer is swallowed so that the button action still runs.
            await bot.AnswerCallbackQuery(callbackQueryId, text: "✅", cancellationToken: cancellationToken);
        }
        catch { }

        // Lookup the message from DB
        using var scope = _serviceScopeFactory.CreateScope();
        var chatService = scope.ServiceProvider.GetRequiredService<ChatService>();
        // The buttons come from the stored message, not from _agentButtonMessages.
        var message = chatService.GetMessageById(messageId);

        if (message?.Content is not AssistantMessageContent msgContent)
            return;

        var (_, buttons) = AgentButtonParser.Extract(message);
        // An index outside the extracted list is ignored after the callback was already answered.
        if (buttonIndex < 0 || buttonIndex >= buttons.Count)
            return;

        var button = buttons[buttonIndex];

        // Only the "send" action does anything; other actions are acknowledged and dropped.
        if (button.Action == "send")
        {
            // The chat id from the callback data is used as the source chat.
            await ExecuteSendButtonActionForTelegramAsync(bot, telegramChatId, telegramUserId, chatId, button, cancellationToken);
        }
    }

    /// <summary>
    /// Executes a Agent text action for Telegram — autocommit first, then respond with new chat link or remove the keyboard.
    /// </summary>
    private async Task ExecuteSendButtonActionForTelegramAsync(
        ITelegramBotClient bot,
        long telegramChatId,
        long telegramUserId,
        int sourceChatId,
        AgentButton button,
        CancellationToken cancellationToken)
    {
        // One scope serves every service that this action resolves.
        using var scope = _serviceScopeFactory.CreateScope();
        var chatService = scope.ServiceProvider.GetRequiredService<ChatService>();
        var queueService = scope.ServiceProvider.GetRequiredService<MessageQueueProcessingService>();

        // ── 1. Autocommit first ──
        if (button.Autoclick)
        {
            var settingsService = scope.ServiceProvider.GetRequiredService<SettingsService>();
            // Autocommit needs both the button's Autoclick flag and the "autocommitEnabled"
            // setting, which defaults to false, and it finishes before any prompt is enqueued.
            var commitMode = await settingsService.GetBoolSettingAsync("autocommitEnabled", false);
            if (commitMode)
            {
                var autocommitService = scope.ServiceProvider.GetRequiredService<AgentButtonAutocommitService>();
                await autocommitService.CommitAsync(sourceChatId, "Agent button");
            }
        }

        // Any Target other than "new", including null, uses the current chat branch.
        if (button.Target == "new")
        {
            // New chat mode: create new chat with same session, enqueue prompt, respond with link.
            var sourceChat = chatService.GetChatById(sourceChatId);
            // A missing source chat stops the action before anything is created.
            if (sourceChat == null) return;

            var settingsService = scope.ServiceProvider.GetRequiredService<SettingsService>();
            var maxTitleLength = await settingsService.GetMaxChatTitleLengthAsync();

            // Titles are cut to the maximum length including "...": with a maximum of 20 and a
            // 30-character prompt, the title is 17 characters plus "...". The cut needs a maximum
            // of at least 3. The button's skill wins over the source chat's skill.
            var newChat = new Data.Chat
            {
                SessionId = sourceChat.SessionId,
                Title = button.Prompt.Length > maxTitleLength
                    ? button.Prompt.Substring(0, maxTitleLength - 3) + "..."
                    : button.Prompt,
                Model = sourceChat.Model,
                Skill = ChatSkills.Resolve(string.IsNullOrEmpty(button.Skill) ? sourceChat.Skill : button.Skill),
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow,
                Messages = new List<ChatMessage>()
            };
            // The chat is stored first so that its id exists for the mapping and the queue.
            var newChatId = chatService.CreateChat(newChat);

            // Update Telegram mapping to the new chat
            var mapping = new TelegramChatMapping
            {
                TelegramChatId = telegramChatId,
                CyririoChatId = newChatId
            };
            // The mapping now points this Telegram chat at the new chat id.
            await _database.SaveMappingAsync(mapping);

            // Update user session active chat
            var userSession = await _database.GetUserSessionAsync(telegramUserId);
            // A user with no saved session has no active chat to update, so the update is skipped.
            if (userSession != null)
            {
                var session = userSession;
                session.ActiveChatId = newChatId;
                await _database.SaveUserSessionAsync(session);
            }

            // Enqueue the prompt immediately so the AI starts processing
            await queueService.EnqueueMessageAsync(newChatId, button.Prompt);

            // Remove Agent button keyboard from source chat (edit previous message)
            if (_agentButtonMessages.TryGetValue(sourceChatId, out var prev))
            {
                try
                {
                    // A null markup clears the keyboard. Any error is ignored, and the entry is
                    // removed either way.
                    await bot.EditMessageReplyMarkup(
                        chatId: prev.TelegramChatId,
                        messageId: prev.TelegramMessageId,
                        replyMarkup: null! /* remove keyboard */);
                }
                catch { }
                _agentButtonMessages.TryRemove(sourceChatId, out _);
            }

            // Respond with link to new chat
            var baseUrl = GetWebUrl();
            try
            {
                // The link is the web base URL followed by "/" and the new chat id. A failure is
                // ignored because the chat already exists and its prompt is already queued.
                await bot.SendMessage(
                    chatId: telegramChatId,
                    text: $"🔗 {baseUrl}/{newChatId}",
                    cancellationToken: cancellationToken);
            }
            catch { }
        }
        else
        {
            // Current chat mode: update skill if set, enqueue prompt, and remove the keyboard.
            if (!string.IsNullOrEmpty(button.Skill))
            {
                // The skill is changed before the prompt is enqueued.
                chatService.UpdateChatSkill(sourceChatId, button.Skill);
            }
            await queueService.EnqueueMessageAsync(sourceChatId, button.Prompt);

            // Remove Agent button keyboard from source chat (edit previous message)
            if (_agentButtonMessages.TryGetValue(sourceChatId, out var prev))
            {
                try
                {
                    // Same keyboard removal as in the new-chat branch: errors are ignored and the
                    // entry is dropped.
                    await bot.EditMessageReplyMarkup(
                        chatId: prev.TelegramChatId,
                        messageId: prev.TelegramMessageId,
                        replyMarkup: null! /* remove keyboard */);
                }
                catch { }
                _agentButtonMessages.TryRemove(sourceChatId, out _);
            }
        }
    }

    /// <summary>
    /// Helper to send a message with error handling for closed bot.
    /// </summary>
    private async Task SendMessageSafeAsync(long telegramChatId, string text, ParseMode? parseMode = null)
    {
        try
        {
            // Without a bot client the text is dropped silently.
            if (_botClient == null) return;
            if (parseMode != null)
            {
                // The parse mode is passed only when the caller gave one.
                await _botClient.SendMessage(
                    chatId: telegramChatId,
                    text: text,
                    parseMode: parseMode.Value);
            }
            else
            {
                await _botClient.SendMessage(
                    chatId: telegramChatId,
                    text: text);
            }
        }
        catch (ApiRequestException ex) when (ex.ErrorCode == 429)
        {
            // A 429 waits a fixed 2 seconds and retries once through SendMessageWithFallbackAsync,
            // which can also fall back to plain text; a failed retry is only logged.
            _logger.LogWarning("Telegram rate limit hit for send. Waiting before retry.");
            await Task.Delay(2000);
            try { await SendMessageWithFallbackAsync(_botClient!, telegramChatId, text, parseMode, CancellationToken.None); }
            catch (Exception retryEx) { _logger.LogWarning(retryEx, "Failed to send Telegram message after retry"); }
        }
        catch (ApiRequestException ex) when (ex.ErrorCode == 403)
        {
            // Bot was blocked by user
            _logger.LogWarning("Telegram bot lost access to chat {ChatId}", telegramChatId);
        }
        catch (Exception ex)
        {
            // Every other failure is logged, so nothing propagates to the caller.
            _logger.LogWarning(ex, "Failed to send Telegram message");
        }
    }

    /// <summary>
    /// Sends a message and invokes a callback with the sent Telegram Message object.
    /// </summary>
    private async Task SendMessageWithResultSafeAsync(long telegramChatId, string text, Action<global::Telegram.Bot.Types.Message> onSent)
    {
        try
        {
            // With no bot client, onSent is never called.
            if (_botClient == null) return;
            var sentMessage = await _botClient.SendMessage(
                chatId: telegramChatId,
                text: text);
            // onSent runs only after a successful send; an exception thrown by onSent is caught
            // and logged as a send failure.
            onSent(sentMessage);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to send Telegram message");
        }
    }

    private async Task SendLongMessageAsync(ITelegramBotClient bot, long telegramChatId, string text, CancellationToken cancellationToken)
    {
        // Without a parse mode the text is sent as plain text.
        await SendLongMessageAsync(bot, telegramChatId, text, null, cancellationToken);
    }

    private async Task SendLongMessageAsync(ITelegramBotClient bot, long telegramChatId, string text, ParseMode? parseMode, CancellationToken cancellationToken, int? replyToMessageId = null)
    {
        // 4000 stays below Telegram's 4096-character message limit.
        const int maxLength = 4000;

        // Short text goes out as one message with the same fallback rules.
        if (text.Length <= maxLength)
        {
            await SendMessageWithFallbackAsync(bot, telegramChatId, text, parseMode, cancellationToken, replyToMessageId);
            return;
        }

        var parts = new List<string>();
        var remaining = text;

        while (remaining.Length > 0)
        {
            if (remaining.Length <= maxLength)
            {
                parts.Add(remaining);
                break;
            }

            // The search runs backward from index 4000, and the part stops before the newline, so
            // no part is longer than 4000 characters. A newline at position 0 counts as not found,
            // which prevents empty parts. A space is tried next, then a hard cut at 4000.
            var splitIndex = remaining.LastIndexOf('\n', maxLength);
            if (splitIndex <= 0)
                splitIndex = remaining.LastIndexOf(' ', maxLength);
            if (splitIndex <= 0)
                splitIndex = maxLength;

            parts.Add(remaining.Substring(0, splitIndex));
            // With 6000 characters and a newline at 3500, the first part has 3500 characters; the
            // rest loses its leading newline and any other leading whitespace, leaving up to 2499
            // characters for the second part.
            remaining = remaining.Substring(splitIndex).TrimStart();
        }

        foreach (var part in parts)
        {
            // Each part is sent on its own and replies to the same message, so one part can fall
            // back to plain text while the others keep their formatting.
            await SendMessageWithFallbackAsync(bot, telegramChatId, part, parseMode, cancellationToken, replyToMessageId);
        }
    }

    private async Task SendMessageWithFallbackAsync(ITelegramBotClient bot, long telegramChatId, string text, ParseMode? parseMode, CancellationToken cancellationToken, int? replyToMessageId = null)
    {
        var replyParameters = replyToMessageId.HasValue ? new ReplyParameters { MessageId = replyToMessageId.Value } : null;
        // Without a parse mode there is no fallback, and any error propagates.
        if (parseMode == null)
        {
            await bot.SendMessage(
                chatId: telegramChatId,
                text: text,
                parseMode: ParseMode.None,
                replyParameters: replyParameters!,
                cancellationToken: cancellationToken);
            return;
        }

        try
        {
            // Errors other than the filtered 400 propagate, for example to the 429 handling in
            // SendMessageSafeAsync.
            await bot.SendMessage(
                chatId: telegramChatId,
                text: text,
                parseMode: parseMode.Value,
                replyParameters: replyParameters!,
                cancellationToken: cancellationToken);
        }
        catch (ApiRequestException ex) when (ex.ErrorCode == 400 && (ex.Message.Contains("can't parse") || ex.Message.Contains("Bad Request")))
        {
            // The retry sends the same text with ParseMode.None, so any markup appears as literal
            // characters.
            _logger.LogDebug("Telegram HTML parse failed, sending as plain text");
            await bot.SendMessage(
                chatId: telegramChatId,
                text: text,
                parseMode: ParseMode.None,
                replyParameters: replyParameters!,
                cancellationToken: cancellationToken);
        }
    }
}
