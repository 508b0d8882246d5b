/*
 * Runs one bot configured in bots.yml as a self-contained client. StartAsync builds the HTTP and
 * bot clients, checks the token with getMe, registers the command menu, starts long polling and
 * subscribes to the chat events of EventBroadcastService. HandleUpdateAsync applies the
 * allowed-user check to incoming updates, then handles commands, button presses and prompts
 * against CurrentChatId. Outgoing work starts in the event handlers and runs one action at a time
 * through RelayAsync, using _lastDeliveredMessageId and the tool checklist state, which are reset
 * when the bot moves to another chat. StopAsync undoes the start; Dispose stops the bot and
 * releases the relay lock.
 */
using Agent.Data;
using Agent.Helpers;
using Agent.Models;
using Agent.Services.AgentBackends;
using Agent.Services.Telegram;
using Telegram.Bot;
using Telegram.Bot.Exceptions;
using Telegram.Bot.Polling;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;

namespace Agent.Services.TelegramBots;

/// <summary>
/// One bot from bots.yml: polls Telegram, sends what its allowed users write into the agent chat
/// it is bound to (creating one on the first message when chatId is 0), and relays that chat's
/// replies back. Replies follow the delivery protocol of <see cref="BotSystemPromptDefaults"/>:
/// each &lt;agent.message&gt; block of the turn's last output becomes one Telegram message with its
/// images, files and buttons.
/// </summary>
public class TelegramBotInstance : IDisposable
{
    /// <summary>
    /// Longest piece of block text, in characters, handed to TelegramMessageSplitter before HTML
    /// conversion; Telegram's own limit is 4096 characters per message.
    /// </summary>
    private const int MaxHtmlLength = 4000;

    /// <summary>
    /// The resolved token used to connect, as opposed to RawToken.
    /// </summary>
    private readonly string _token;
    private readonly string _fallbackWebUrl;
    private readonly BotsSettingsService _botsSettingsService;
    private readonly ChatService _chatService;
    private readonly MessageQueueProcessingService _queueService;
    private readonly EventBroadcastService _eventBroadcastService;
    private readonly WorkspaceService _workspaceService;
    private readonly IServiceScopeFactory _serviceScopeFactory;
    private readonly ILogger<TelegramBotInstance> _logger;

    /// <summary>
    /// Replaced by ApplyConfig and read on each update and relay, so new allowed users, web URL and
    /// display flags apply at once.
    /// </summary>
    private BotConfig _config;
    private TelegramBotClient? _botClient;
    /// <summary>
    /// Owned by this instance; StopAsync or a failed start disposes and clears it.
    /// </summary>
    private HttpClient? _httpClient;
    /// <summary>
    /// Cancelling it ends the long polling started in StartAsync.
    /// </summary>
    private CancellationTokenSource? _pollingCts;
    /// <summary>
    /// Non-null while the typing loop runs; StartTyping checks it so that no second loop starts.
    /// </summary>
    private CancellationTokenSource? _typingCts;
    /// <summary>
    /// Keeps Subscribe and Unsubscribe from attaching or detaching the handlers twice.
    /// </summary>
    private bool _subscribed;

    /// <summary>
    /// Telegram chats that wrote to the bot since it started; replies go to them, or to the
    /// private chats of the allowed users while none has written yet.
    /// </summary>
    private readonly HashSet<long> _telegramChats = new();
    /// <summary>One relay at a time, so replies keep their order.</summary>
    private readonly SemaphoreSlim _relayLock = new(1, 1);
    /// <summary>
    /// Id of the assistant output last sent. Both the processing-stopped event and the
    /// natural-completion event can deliver the same output, and this makes the second call a
    /// no-op. Zero after ReassignChat.
    /// </summary>
    private int _lastDeliveredMessageId;
    /// <summary>
    /// Tool calls of the current turn, shown as one checklist; cleared when a turn starts, after
    /// delivery and on reassignment.
    /// </summary>
    private readonly List<ToolCallEntry> _toolEntries = new();
    /// <summary>
    /// Maps a Telegram chat id to the message id of its checklist, so later updates edit that
    /// message instead of sending a new one.
    /// </summary>
    private readonly Dictionary<long, int> _toolMessageIds = new();

    public string BotId { get; }
    /// <summary>The token as written in bots.yml, "$VAR" included.</summary>
    public string RawToken { get; }
    /// <summary>
    /// Fixed at construction and left unchanged by ApplyConfig, so new chats keep the model the bot
    /// started with.
    /// </summary>
    public string StartedModel { get; }
    /// <summary>
    /// Agent chat the bot is bound to; 0 or less means none yet, and events for other chats are
    /// ignored.
    /// </summary>
    public long CurrentChatId { get; private set; }
    public bool IsRunning { get; private set; }
    public string? PollingError { get; private set; }
    public string? BotUsername { get; private set; }

    public TelegramBotInstance(
        string botId,
        BotConfig config,
        string token,
        string fallbackWebUrl,
        BotsSettingsService botsSettingsService,
        ChatService chatService,
        MessageQueueProcessingService queueService,
        GitService gitService,
        EventBroadcastService eventBroadcastService,
        WorkspaceService workspaceService,
        IServiceScopeFactory serviceScopeFactory,
        ILogger<TelegramBotInstance> logger)
    {
        BotId = botId;
        _config = config;
        _token = token;
        _fallbackWebUrl = fallbackWebUrl;
        RawToken = config.BotToken;
        StartedModel = config.Model;
        CurrentChatId = config.ChatId;
        _botsSettingsService = botsSettingsService;
        _chatService = chatService;
        _queueService = queueService;
        _eventBroadcastService = eventBroadcastService;
        _workspaceService = workspaceService;
        _serviceScopeFactory = serviceScopeFactory;
        _logger = logger;
    }

    /// <summary>
    /// Connects (getMe) and starts long polling. Never throws: a failure is kept in PollingError.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            _httpClient = BotsHttpClientFactory.Create(_logger);
            // AGENT_TELEGRAM_API_URL points the client at another Bot API server; unset, the
            // library's https://api.telegram.org is used.
            var apiUrl = BrandService.GetEnv("TELEGRAM_API_URL");
            _botClient = new TelegramBotClient(new TelegramBotClientOptions(_token, string.IsNullOrEmpty(apiUrl) ? null : apiUrl), _httpClient);
            // getMe fails on a bad token, which lands in the catch below and leaves the bot
            // stopped.
            var me = await _botClient.GetMe(cancellationToken);
            BotUsername = me.Username;

            try
            {
                // Registering the command menu is best effort; a failure is logged and the bot
                // still starts.
                await _botClient.SetMyCommands(new List<BotCommand>
                {
                    new() { Command = "new", Description = "Start a new chat".Translate() },
                    new() { Command = "stop", Description = "Stop current chat".Translate() },
                    new() { Command = "help", Description = "Show available commands".Translate() },
                }, cancellationToken: cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Bot {BotId}: failed to register commands", BotId);
            }

            _pollingCts = new CancellationTokenSource();
            // StartReceiving returns at once and polls in the background. DropPendingUpdates
            // discards messages sent while the bot was offline, and the empty AllowedUpdates list
            // leaves the update types to Telegram's default.
            _botClient.StartReceiving(
                updateHandler: HandleUpdateAsync,
                errorHandler: HandlePollingErrorAsync,
                receiverOptions: new ReceiverOptions { AllowedUpdates = [], DropPendingUpdates = true },
                cancellationToken: _pollingCts.Token);

            // Subscribed only after polling has started, so a failed start leaves no event
            // handlers attached.
            Subscribe();
            PollingError = null;
            IsRunning = true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Bot {BotId} failed to connect to Telegram", BotId);
            PollingError = ex.Message;
            IsRunning = false;
            // The clients are cleared, so the relay methods, which check _botClient, send nothing.
            _botClient = null;
            _httpClient?.Dispose();
            _httpClient = null;
        }
    }

    public Task StopAsync()
    {
        // Detached first, so that no new relay starts while the clients are torn down.
        Unsubscribe();
        // Ends the typing loop at its next delay.
        _typingCts?.Cancel();
        _typingCts = null;
        try
        {
            _pollingCts?.Cancel();
            _pollingCts?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Bot {BotId}: error stopping polling", BotId);
        }
        _pollingCts = null;
        // Relays that start after this find _botClient null and return without sending.
        _botClient = null;
        _httpClient?.Dispose();
        _httpClient = null;
        IsRunning = false;
        return Task.CompletedTask;
    }

    /// <summary>Takes the settings that apply without a restart (token and model do not).</summary>
    public void ApplyConfig(BotConfig config)
    {
        // A clone is kept rather than the caller's object.
        _config = config.Clone();
    }

    /// <summary>Binds the bot to another agent chat; its replies are relayed from now on.</summary>
    public void ReassignChat(long chatId)
    {
        CurrentChatId = chatId;
        // Reset so that the new chat's latest output is not skipped as already delivered, and the
        // old checklist is neither reused nor edited.
        _lastDeliveredMessageId = 0;
        _toolEntries.Clear();
        _toolMessageIds.Clear();
    }

    public void Dispose()
    {
        // StopAsync completes synchronously, so ignoring its task is enough; relays still waiting
        // on the disposed lock end with ObjectDisposedException, which RelayAsync swallows.
        StopAsync();
        _relayLock.Dispose();
    }

    // ========== Telegram -> agent ==========

    private async Task HandleUpdateAsync(ITelegramBotClient bot, Update update, CancellationToken cancellationToken)
    {
        try
        {
            if (update.CallbackQuery is { } callbackQuery)
            {
                // Refused button presses are still answered so the client stops showing its
                // loading state; failures to answer are ignored.
                if (!IsAllowed(callbackQuery.From))
                {
                    try { await bot.AnswerCallbackQuery(callbackQuery.Id, cancellationToken: cancellationToken); } catch { }
                    return;
                }
                await HandleCallbackQueryAsync(bot, callbackQuery, cancellationToken);
                return;
            }

            // Updates without a message or without a sender are dropped.
            if (update.Message is not { From: not null } message)
            {
                return;
            }

            if (!IsAllowed(message.From))
            {
                // As with the single bot, an empty list lets no one in and tells a private user
                // the id to add.
                if (_config.AllowedUserIds.Count == 0 && message.Chat.Type == ChatType.Private)
                {
                    await bot.SendMessage(message.Chat.Id,
                        ("🔒 Bot is not configured for public access.\n\n" +
                         "Your Telegram user ID: `{userId}`").Translate(null, new Dictionary<string, string> { ["userId"] = message.From.Id.ToString() }),
                        parseMode: ParseMode.Markdown, cancellationToken: cancellationToken);
                }
                return;
            }

            // Remembers the chat so that replies reach group chats as well as private ones; locked
            // because relays read the set on other threads.
            lock (_telegramChats)
            {
                _telegramChats.Add(message.Chat.Id);
            }

            // Media with a caption count as text; anything without text is ignored.
            var text = (message.Text ?? message.Caption)?.Trim();
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            if (text.StartsWith("/"))
            {
                // Example: "/new Weekly report" gives the command "/new" and the args "Weekly
                // report".
                var parts = text.Split(' ', 2);
                // "/new@MyBot" in groups names the bot after the command.
                var command = parts[0].Split('@')[0].ToLower();
                var args = parts.Length > 1 ? parts[1].Trim() : string.Empty;
                switch (command)
                {
                    case "/new":
                    {
                        // The new chat becomes the bound one, and the reply is its web link.
                        var chatId = await CreateChatAsync(string.IsNullOrEmpty(args) ? null : args);
                        await bot.SendMessage(message.Chat.Id, $"🔗 {GetWebUrl()}/{chatId}", cancellationToken: cancellationToken);
                        return;
                    }
                    case "/stop":
                    {
                        // With no bound chat nothing is stopped, but the reply is still sent with
                        // the current id.
                        if (CurrentChatId > 0)
                        {
                            using var scope = _serviceScopeFactory.CreateScope();
                            await scope.ServiceProvider.GetRequiredService<AgentBackendManager>().StopInstanceAsync((int)CurrentChatId);
                        }
                        await bot.SendMessage(message.Chat.Id, $"⏹ {"Stopped chat:".Translate()} #{CurrentChatId}", cancellationToken: cancellationToken);
                        return;
                    }
                    case "/start":
                    case "/help":
                        await bot.SendMessage(message.Chat.Id,
                            ("/new [title] — Start a new chat\n" +
                             "/stop — Stop current chat\n" +
                             "/help — Show this help\n\n" +
                             "Any other message will be sent as a prompt to the bot's chat.").Translate(),
                            cancellationToken: cancellationToken);
                        return;
                    default:
                        await bot.SendMessage(message.Chat.Id, "Unknown command. Type / to see available commands.".Translate(), cancellationToken: cancellationToken);
                        return;
                }
            }

            // A bound chat that no longer exists is replaced by a new one, so the prompt goes to a
            // chat that exists.
            var targetChatId = CurrentChatId > 0 && _chatService.GetChatById((int)CurrentChatId) != null
                ? CurrentChatId
                : await CreateChatAsync(null);
            // Queued rather than sent directly; the reply comes back through the event handlers
            // below.
            await _queueService.EnqueueMessageAsync((int)targetChatId, text);
        }
        catch (Exception ex)
        {
            // One bad update must not stop polling.
            _logger.LogError(ex, "Bot {BotId}: error handling Telegram update", BotId);
        }
    }

    private bool IsAllowed(User? user)
    {
        // Ids are compared as strings; an empty list lets no one in.
        return user != null && _config.AllowedUserIds.Contains(user.Id.ToString());
    }

    /// <summary>
    /// Creates the bot's chat (model, skill, system prompt plus the delivery protocol), binds the
    /// bot to it and stores the id in bots.yml.
    /// </summary>
    private async Task<long> CreateChatAsync(string? title)
    {
        // Example: SystemPrompt "Be brief" and the text from BotSystemPromptDefaults.Effective
        // give "Be brief", a blank line, then that text; blank parts are dropped.
        var systemPrompt = string.Join("\n\n", new[] { _config.SystemPrompt, BotSystemPromptDefaults.Effective(_config) }
            .Where(p => !string.IsNullOrWhiteSpace(p)));
        // The title falls back from the /new argument to the configured title and then to the bot
        // id; an empty StartedModel leaves the model unset.
        var chat = new Agent.Data.Chat
        {
            Title = title ?? (string.IsNullOrWhiteSpace(_config.Title) ? BotId : _config.Title),
            Model = string.IsNullOrEmpty(StartedModel) ? null : StartedModel,
            Skill = ChatSkills.Resolve(_config.Skill),
            SystemPrompt = systemPrompt,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
        var chatId = _chatService.CreateChat(chat);
        ReassignChat(chatId);
        // Stored so that the binding is read back as config.ChatId when the bot is built again.
        await _botsSettingsService.SetBotChatIdAsync(BotId, chatId);
        return chatId;
    }

    /// <summary>
    /// Buttons carry "ab:{chatId}:{messageId}:{index}", the index counting every button of the
    /// stored message. Only action "send" does anything; target "new" rebinds the bot.
    /// </summary>
    private async Task HandleCallbackQueryAsync(ITelegramBotClient bot, CallbackQuery callbackQuery, CancellationToken cancellationToken)
    {
        // Answered before any check, so each press clears the client's spinner; the ✅ shows as a
        // brief notification.
        try { await bot.AnswerCallbackQuery(callbackQuery.Id, text: "✅", cancellationToken: cancellationToken); } catch { }

        // Example: "ab:12:345:2" means chat 12, stored message 345 and the third button of that
        // message; any other shape is ignored.
        var parts = (callbackQuery.Data ?? "").Split(':');
        if (parts.Length != 4 || parts[0] != "ab" ||
            !int.TryParse(parts[1], out var chatId) ||
            !int.TryParse(parts[2], out var messageId) ||
            !int.TryParse(parts[3], out var buttonIndex))
        {
            return;
        }

        // The button is looked up again from the stored message, so only its index has to fit in
        // the callback data.
        var (_, buttons) = AgentButtonParser.Extract(_chatService.GetMessageById(messageId));
        // Out-of-range indexes and buttons whose action is anything other than "send" do nothing.
        if (buttonIndex < 0 || buttonIndex >= buttons.Count || buttons[buttonIndex].Action != "send")
        {
            return;
        }

        if (callbackQuery.Message != null)
        {
            // The keyboard is removed so that the same button cannot be pressed twice; failures
            // are ignored.
            try { await bot.EditMessageReplyMarkup(callbackQuery.Message.Chat.Id, callbackQuery.Message.Id, null, cancellationToken: cancellationToken); } catch { }
        }

        using var scope = _serviceScopeFactory.CreateScope();
        // Executed against the chat id from the callback data, which may differ from
        // CurrentChatId.
        var result = await scope.ServiceProvider.GetRequiredService<AgentButtonExecutionService>().ExecuteSendAsync(chatId, buttons[buttonIndex]);
        if (result.NewChatId is int newChatId)
        {
            ReassignChat(newChatId);
            await _botsSettingsService.SetBotChatIdAsync(BotId, newChatId);
            if (callbackQuery.Message != null)
            {
                await bot.SendMessage(callbackQuery.Message.Chat.Id, $"🔗 {GetWebUrl()}/{newChatId}", cancellationToken: cancellationToken);
            }
        }
    }

    private Task HandlePollingErrorAsync(ITelegramBotClient bot, Exception exception, CancellationToken cancellationToken)
    {
        // Only the latest error is kept; IsRunning is not changed.
        PollingError = exception.Message;
        _logger.LogError(exception, "Bot {BotId} polling error", BotId);
        return Task.CompletedTask;
    }

    private string GetWebUrl()
    {
        var url = !string.IsNullOrWhiteSpace(_config.WebUrl) ? _config.WebUrl : _fallbackWebUrl;
        if (string.IsNullOrWhiteSpace(url))
            url = "http://localhost:5173";
        return url.TrimEnd('/');
    }

    // ========== agent -> Telegram ==========

    private void Subscribe()
    {
        if (_subscribed) return;
        _eventBroadcastService.OnMessageUpdate += OnMessageUpdate;
        _eventBroadcastService.OnProcessingStateChanged += OnProcessingStateChanged;
        _eventBroadcastService.OnNaturalTurnCompleted += OnNaturalTurnCompleted;
        _subscribed = true;
    }

    private void Unsubscribe()
    {
        if (!_subscribed) return;
        _eventBroadcastService.OnMessageUpdate -= OnMessageUpdate;
        _eventBroadcastService.OnProcessingStateChanged -= OnProcessingStateChanged;
        _eventBroadcastService.OnNaturalTurnCompleted -= OnNaturalTurnCompleted;
        _subscribed = false;
    }

    private void OnMessageUpdate(int chatId, ChatMessage message)
    {
        // Only events for the bound chat go on; the work is queued through RelayAsync and the
        // handler returns at once.
        if (chatId == CurrentChatId) _ = RelayAsync(() => HandleMessageUpdateAsync(message));
    }

    private void OnProcessingStateChanged(int chatId, bool isProcessing)
    {
        if (chatId != CurrentChatId) return;
        if (isProcessing)
        {
            // Typing starts at once, while the checklist reset is queued behind pending relays.
            StartTyping();
            _ = RelayAsync(() => { _toolEntries.Clear(); _toolMessageIds.Clear(); return Task.CompletedTask; });
        }
        else
        {
            // Stopping the typing loop needs no queueing.
            _typingCts?.Cancel();
            _typingCts = null;
            // A turn whose last output holds no <agent.message> block (a chat bound from a task
            // or the remote API, say) is delivered whole here.
            _ = RelayAsync(() => DeliverLastOutputAsync(chatId, wholeWithoutBlocks: true));
        }
    }

    /// <summary>Raised when a turn ends naturally with &lt;agent.message&gt; blocks in its last output.</summary>
    private void OnNaturalTurnCompleted(int chatId)
    {
        if (chatId == CurrentChatId) _ = RelayAsync(() => DeliverLastOutputAsync(chatId, wholeWithoutBlocks: false));
    }

    /// <summary>
    /// Runs one queued action at a time; failures are logged, so an error in one relay does not
    /// block later ones.
    /// </summary>
    private async Task RelayAsync(Func<Task> action)
    {
        try
        {
            // After Dispose the wait throws ObjectDisposedException, which is swallowed below.
            await _relayLock.WaitAsync();
            try { await action(); }
            finally { _relayLock.Release(); }
        }
        catch (ObjectDisposedException) { }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Bot {BotId}: error relaying to Telegram", BotId);
        }
    }

    private List<long> GetRecipients()
    {
        lock (_telegramChats)
        {
            // A copy is returned so that callers can iterate outside the lock.
            if (_telegramChats.Count > 0) return _telegramChats.ToList();
        }
        // Until some chat has written, the allowed user ids double as private chat ids; entries
        // that do not parse as numbers are dropped.
        return _config.AllowedUserIds.Select(id => long.TryParse(id, out var v) ? v : 0).Where(v => v != 0).ToList();
    }

    private async Task HandleMessageUpdateAsync(ChatMessage message)
    {
        if (_botClient == null) return;
        switch (message.Content)
        {
            case ToolUseContent toolUse when _config.ShowToolCalls:
                // A repeated ToolUseId adds no second entry.
                if (_toolEntries.Any(e => e.ToolUseId == toolUse.ToolUseId)) return;
                _toolEntries.Add(new ToolCallEntry { ToolName = ToolCanonicalizer.NormalizeName(toolUse.Name), ToolUseId = toolUse.ToolUseId });
                await UpdateToolChecklistAsync();
                break;
            case ToolResultContent result when _config.ShowToolCalls:
                // A result whose tool is not in the list is ignored.
                var entry = _toolEntries.LastOrDefault(e => e.ToolUseId == result.ToolUseId);
                if (entry == null) return;
                entry.Status = result.IsError ? "error" : "done";
                await UpdateToolChecklistAsync();
                break;
            // Thinking goes out in italics to each recipient, with the raw text as the plain
            // fallback.
            case AssistantMessageContent assistant when _config.ShowThinking && !string.IsNullOrEmpty(assistant.Thinking):
                foreach (var recipient in GetRecipients())
                {
                    await SendHtmlAsync(recipient, $"<i>{TelegramMarkdownConverter.ToTelegramHtml(assistant.Thinking)}</i>", assistant.Thinking, null);
                }
                break;
            case ErrorContent error:
                foreach (var recipient in GetRecipients())
                {
                    // Errors are sent as plain text only.
                    await SendHtmlAsync(recipient, null, $"⚠️ {"Error:".Translate()} {error.Message}", null);
                }
                break;
        }
    }

    /// <summary>One checklist message per Telegram chat and turn, edited in place.</summary>
    private async Task UpdateToolChecklistAsync()
    {
        // Example: a finished call and a running one give "✅ <first name>" and "⏳ <second name>"
        // on two lines, names translated; any status other than done or error shows ⏳.
        var text = string.Join("\n", _toolEntries.Select(e =>
            (e.Status switch { "done" => "✅", "error" => "❌", _ => "⏳" }) + " " + e.ToolName.Translate("toolcall")));
        foreach (var recipient in GetRecipients())
        {
            try
            {
                // The first update of a turn sends the checklist, and later ones edit that
                // message.
                if (_toolMessageIds.TryGetValue(recipient, out var messageId))
                {
                    await _botClient!.EditMessageText(recipient, messageId, text);
                }
                else
                {
                    var sent = await _botClient!.SendMessage(recipient, text);
                    _toolMessageIds[recipient] = sent.MessageId;
                }
            }
            catch (Exception ex)
            {
                // A failed send or edit is only logged at debug level, and the other recipients
                // are still updated.
                _logger.LogDebug(ex, "Bot {BotId}: tool checklist update failed", BotId);
            }
        }
    }

    private async Task DeliverLastOutputAsync(int chatId, bool wholeWithoutBlocks)
    {
        if (_botClient == null) return;
        // Only the latest assistant output is considered; earlier outputs of the turn are not
        // sent.
        var output = _chatService.GetLastAssistantOutput(chatId);
        if (output?.Content is not AssistantMessageContent content || string.IsNullOrWhiteSpace(content.Content)) return;
        if (output.Id == _lastDeliveredMessageId) return;

        var (_, blocks) = AgentMessageParser.Parse(content.Content);
        if (blocks.Count == 0)
        {
            // Returning here without recording the id lets the processing-stopped call deliver the
            // same output whole.
            if (!wholeWithoutBlocks) return;
            var (text, buttons) = AgentButtonParser.Extract(output);
            // The whole output becomes one block, with its buttons extracted and question tags
            // stripped.
            blocks = new List<AgentMessage> { new() { Text = AgentQuestionParser.StripTags(text ?? ""), Buttons = buttons } };
        }
        // Recorded before sending, so a failed send is not retried and a second event for this
        // output returns above.
        _lastDeliveredMessageId = output.Id;
        _toolEntries.Clear();
        _toolMessageIds.Clear();

        // Each block's buttons start at an index into the full button list of the message.
        // Example: blocks with 2 and 1 buttons give offsets 0 and 2, so the second block's button
        // is index 2, as HandleCallbackQueryAsync expects. A block with no offset, such as the
        // single whole block, starts at 0.
        var offsets = AgentMessageParser.GetButtonIndexOffsets(content.Content);
        foreach (var recipient in GetRecipients())
        {
            // Each recipient gets all blocks in order before the next recipient is served.
            for (var i = 0; i < blocks.Count; i++)
            {
                await SendBlockAsync(recipient, chatId, output.Id, blocks[i], i < offsets.Count ? offsets[i] : 0);
            }
        }
    }

    private async Task SendBlockAsync(long telegramChatId, int chatId, int messageId, AgentMessage block, int buttonOffset)
    {
        // One button per row.
        InlineKeyboardMarkup? keyboard = block.Buttons.Count == 0
            ? null
            : new InlineKeyboardMarkup(block.Buttons.Select((b, i) => new List<InlineKeyboardButton>
            {
                InlineKeyboardButton.WithCallbackData(b.Caption, $"ab:{chatId}:{messageId}:{buttonOffset + i}")
            }));

        // Long text is split into several messages.
        var parts = TelegramMessageSplitter.Split(block.Text, MaxHtmlLength);
        for (var i = 0; i < parts.Count; i++)
        {
            // The keyboard goes under the last part, or under a separate message when the block
            // has buttons but no text.
            await SendHtmlAsync(telegramChatId, TelegramMarkdownConverter.ToTelegramHtml(parts[i]), parts[i], i == parts.Count - 1 ? keyboard : null);
        }

        foreach (var attachment in block.Attachments)
        {
            // Attachments follow the text of their block.
            await SendAttachmentAsync(telegramChatId, attachment);
        }

        if (parts.Count == 0 && keyboard != null)
        {
            // Sent after the attachments, so in a block without text the buttons come last.
            await SendHtmlAsync(telegramChatId, null, "⬇️", keyboard);
        }
    }

    /// <summary>Sends HTML, falling back to the plain text when Telegram rejects the markup.</summary>
    private async Task SendHtmlAsync(long telegramChatId, string? html, string plain, InlineKeyboardMarkup? keyboard)
    {
        try
        {
            // A null html goes straight to plain text.
            if (html != null)
            {
                try
                {
                    await _botClient!.SendMessage(telegramChatId, html, parseMode: ParseMode.Html, replyMarkup: keyboard);
                    return;
                }
                catch (ApiRequestException ex) when (ex.ErrorCode == 400)
                {
                    // A 400 is taken as rejected markup; the plain retry keeps the keyboard.
                    _logger.LogDebug("Telegram HTML parse failed, sending as plain text");
                }
            }
            await _botClient!.SendMessage(telegramChatId, plain, replyMarkup: keyboard);
        }
        catch (Exception ex)
        {
            // Any other failure is only logged, so one bad message does not stop the rest of a
            // delivery.
            _logger.LogWarning(ex, "Bot {BotId}: failed to send a message to {ChatId}", BotId, telegramChatId);
        }
    }

    /// <summary>
    /// Sources are http(s) URLs, data: URIs, or workspace paths (absolute, or relative to the
    /// workspace).
    /// </summary>
    private async Task SendAttachmentAsync(long telegramChatId, AgentMessageAttachment attachment)
    {
        var source = attachment.Source ?? "";
        Stream? stream = null;
        try
        {
            InputFile input;
            if (source.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || source.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // Telegram fetches the URL itself.
                input = InputFile.FromUri(source);
            }
            else if (source.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                // Everything after the first comma is base64-decoded. With no comma, IndexOf gives
                // -1 and the whole string is decoded; that decode throws, and the catch logs it.
                var comma = source.IndexOf(',');
                stream = new MemoryStream(Convert.FromBase64String(source[(comma + 1)..]));
                input = InputFile.FromStream(stream, attachment.FileName ?? "file");
            }
            else
            {
                // Relative paths are resolved against the workspace.
                var path = Path.IsPathRooted(source) ? source : Path.Combine(_workspaceService.GetWorkspacePath(), source);
                if (!System.IO.File.Exists(path))
                {
                    // A missing file is reported in the chat instead of being skipped silently.
                    await SendHtmlAsync(telegramChatId, null, $"⚠️ {"File not found:".Translate()} {source}", null);
                    return;
                }
                stream = System.IO.File.OpenRead(path);
                // The file name given in the message wins over the file's own name.
                input = InputFile.FromStream(stream, string.IsNullOrEmpty(attachment.FileName) ? Path.GetFileName(path) : attachment.FileName);
            }

            if (attachment.Kind == AgentMessageAttachmentKind.Image)
            {
                await _botClient!.SendPhoto(telegramChatId, input);
            }
            else
            {
                await _botClient!.SendDocument(telegramChatId, input);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Bot {BotId}: failed to send attachment {Source}", BotId, source);
        }
        finally
        {
            // Disposed only after the upload call has finished with it.
            stream?.Dispose();
        }
    }

    private void StartTyping()
    {
        // At most one loop runs, and none without a connected client.
        if (_typingCts != null || _botClient == null) return;
        // The loop holds its own token source, so clearing _typingCts does not affect a loop that
        // is already running.
        var cts = new CancellationTokenSource();
        _typingCts = cts;
        // Runs until the processing-stopped event or StopAsync cancels it.
        _ = Task.Run(async () =>
        {
            try
            {
                while (!cts.Token.IsCancellationRequested)
                {
                    foreach (var recipient in GetRecipients())
                    {
                        try { await _botClient!.SendChatAction(recipient, ChatAction.Typing); } catch { }
                    }
                    // Telegram shows the indicator for about 5 seconds.
                    await Task.Delay(4000, cts.Token);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Bot {BotId}: typing loop ended", BotId);
            }
        });
    }
}
