/*
 * Runs a Telegram bot as a hosted service and ties Telegram chats to the application's chats.
 * Settings come from a YAML file and are cached for one minute. The bot token may name an
 * environment variable, marked by a leading "$", which is resolved when the file is loaded or
 * saved. StartAsync opens the Telegram database and subscribes to events, then starts the bot in
 * the background with up to five connection attempts before long polling begins. Private messages
 * are split into files, slash commands and prompts. Group messages may be recorded, but they are
 * acted on only after a trigger from a user on the allow list. _isRunning is read and set under
 * _lifecycleLock, while the per-chat dictionaries hold state shared between handlers.
 */
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Net;
using System.Text.RegularExpressions;
using Agent.Data;
using Agent.Helpers;
using Agent.Models;
using MiniAgent;
using Newtonsoft.Json;
using Telegram.Bot;
using Telegram.Bot.Polling;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Agent.Services.Telegram;

public partial class TelegramService : IHostedService, IDisposable
{
    /// <summary>
    /// Both file paths are built from the project root in the constructor and do not change
    /// afterwards.
    /// </summary>
    private readonly string _ymlConfigPath;
    private readonly IServiceScopeFactory _serviceScopeFactory;
    private readonly EventBroadcastService _eventBroadcastService;
    private readonly TelegramTranscriptService _transcriptService;
    private readonly ILogger<TelegramService> _logger;
    private readonly IDeserializer _deserializer;
    private readonly ISerializer _serializer;
    /// <summary>
    /// _config holds BotToken with any "$NAME" already replaced by the environment value.
    /// </summary>
    private TelegramBotConfig? _config;
    /// <summary>
    /// _rawConfig keeps BotToken as written in the file, for example "$BOT_TOKEN", so a copy
    /// without the resolved secret stays available.
    /// </summary>
    private TelegramBotConfig? _rawConfig;
    /// <summary>
    /// Timestamp for the one-minute cache in EnsureConfigLoadedAsync; it is set even when loading
    /// fails.
    /// </summary>
    private DateTime _lastConfigLoaded;
    private TelegramBotClient? _botClient;
    private HttpClient? _httpClient;
    private CancellationTokenSource? _pollingCts;
    private TelegramDatabase? _database;
    private readonly ConcurrentDictionary<int, ChatToolBatch> _toolBatches = new();
    private readonly string _telegramDbPath;
    private readonly ConcurrentDictionary<int, CancellationTokenSource> _typingTimers = new();
    private readonly ConcurrentDictionary<int, SemaphoreSlim> _chatSemaphores = new();
    private readonly ConcurrentDictionary<int, string> _lastAssistantText = new();
    private readonly ConcurrentDictionary<int, TelegramUpdateQueue> _updateQueues = new();
    private readonly ConcurrentDictionary<int, HashSet<int>> _sentMessageIds = new();
    private readonly ConcurrentDictionary<int, PendingAskUserQuestion> _pendingQuestions = new();
    private readonly ConcurrentDictionary<long, List<string>> _pendingFilePaths = new();
    /// <summary>
    /// Holds a Telegram chat id, message id and the buttons shown, keyed by an int.
    /// </summary>
    private readonly ConcurrentDictionary<int, (long TelegramChatId, int TelegramMessageId, List<AgentButton> Buttons)> _agentButtonMessages = new();
    /// <summary>
    /// Guards only the check-and-set of _isRunning; _httpClient, _botClient and the other
    /// connection fields are written outside it.
    /// </summary>
    private readonly System.Threading.Lock _lifecycleLock = new();

    private bool _isRunning;
    private string? _botUsername;
    private long? _botUserId;
    /// <summary>
    /// Five attempts give waits of 2, 4, 8 and 16 seconds between them, about 30 seconds in total,
    /// with no wait after the last one.
    /// </summary>
    private const int MaxConnectRetries = 5;
    /// <summary>
    /// 20971520 bytes is 20 × 1024 × 1024, that is 20 MiB.
    /// </summary>
    private const int MaxTelegramFileSize = 20971520;

    public TelegramService(
        ProjectSettingsService projectSettingsService,
        IServiceScopeFactory serviceScopeFactory,
        EventBroadcastService eventBroadcastService,
        TelegramTranscriptService transcriptService,
        ILogger<TelegramService> logger)
    {
        _serviceScopeFactory = serviceScopeFactory;
        _eventBroadcastService = eventBroadcastService;
        _transcriptService = transcriptService;
        _logger = logger;
        var projectRoot = projectSettingsService.GetProjectRoot();
        _ymlConfigPath = BrandService.GetConfigFilePath(projectRoot, "telegram.yml");
        _telegramDbPath = BrandService.GetConfigFilePath(projectRoot, "telegram.db");
        // With camel case, a YAML key such as botToken maps to BotToken, and unknown keys are
        // skipped instead of throwing.
        _deserializer = new DeserializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .IgnoreUnmatchedProperties()
            .Build();
        // Uses the same naming convention as the deserializer, so a saved file reads back into the
        // same fields.
        _serializer = new SerializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .Build();
    }

    public async Task EnsureConfigLoadedAsync()
    {
        // Keeps the cache if it was loaded less than a minute ago: a reload 59 seconds later is
        // skipped, while one 60 seconds later reads the file again.
        if (_config != null && (DateTime.UtcNow - _lastConfigLoaded).TotalMinutes < 1)
            return;

        // Both configs are reset to defaults first, so a missing or unreadable file leaves
        // defaults in place rather than old values.
        _config = new TelegramBotConfig();
        _rawConfig = new TelegramBotConfig();

        if (File.Exists(_ymlConfigPath))
        {
            try
            {
                var yaml = await File.ReadAllTextAsync(_ymlConfigPath);
                var ymlConfig = _deserializer.Deserialize<TelegramYml>(yaml);
                // The settings sit under a top-level telegram key; a file that yields nothing or
                // lacks that key falls back to defaults.
                _rawConfig = ymlConfig?.Telegram ?? new TelegramBotConfig();
                // The clone keeps the token resolution below from changing _rawConfig.
                _config = CloneConfig(_rawConfig);
                _config.BotToken = ResolveEnvironmentVariable(_config.BotToken);
            }
            catch (Exception ex)
            {
                // After a failure both configs stay at defaults, and the timestamp below stops
                // another attempt for a minute.
                _logger.LogError(ex, "Failed to load telegram.yml");
            }
        }

        _lastConfigLoaded = DateTime.UtcNow;
    }

    public TelegramBotConfig GetConfig()
    {
        // Blocks the caller synchronously while a due reload runs.
        EnsureConfigLoadedAsync().Wait();
        return _config!;
    }

    public TelegramBotConfig GetRawConfig()
    {
        EnsureConfigLoadedAsync().Wait();
        return _rawConfig!;
    }

    /// <summary>
    /// Writes the given object as is, so a "$NAME" token is stored literally. Afterwards _config is
    /// the caller's own instance, and its BotToken is replaced with the resolved value.
    /// </summary>
    public async Task SaveConfigAsync(TelegramBotConfig config)
    {
        var dir = Path.GetDirectoryName(_ymlConfigPath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var ymlConfig = new TelegramYml { Telegram = config };
        var yaml = _serializer.Serialize(ymlConfig);
        await File.WriteAllTextAsync(_ymlConfigPath, yaml);

        // The clone is taken before resolving, so _rawConfig keeps the placeholder form.
        _rawConfig = CloneConfig(config);
        _config = config;
        _config.BotToken = ResolveEnvironmentVariable(_config.BotToken);
        _lastConfigLoaded = DateTime.UtcNow;

        _logger.LogInformation("Telegram config saved. Enabled={Enabled}", config.Enabled);
    }

    /// <summary>
    /// "$BOT_TOKEN" returns the value of BOT_TOKEN, or "$BOT_TOKEN" itself if that variable is
    /// unset. Null, empty and plain values come back unchanged.
    /// </summary>
    private static string? ResolveEnvironmentVariable(string? value)
    {
        if (string.IsNullOrEmpty(value) || !value.StartsWith("$"))
            return value;

        var varName = value[1..];
        return Environment.GetEnvironmentVariable(varName) ?? value;
    }

    /// <summary>
    /// AllowedUserIds gets a new list and Tag is cloned, or defaulted if null, so editing one
    /// config does not change the other.
    /// </summary>
    private static TelegramBotConfig CloneConfig(TelegramBotConfig source)
    {
        return new TelegramBotConfig
        {
            Enabled = source.Enabled,
            BotToken = source.BotToken,
            WebUrl = source.WebUrl,
            AllowedUserIds = new List<string>(source.AllowedUserIds),
            ShowToolCalls = source.ShowToolCalls,
            ShowThinking = source.ShowThinking,
            Tag = source.Tag?.Clone() ?? new TelegramTagConfig()
        };
    }

    // ========== IHostedService ==========

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // The config and database are ready before events are subscribed and before the bot
        // starts.
        await EnsureConfigLoadedAsync();
        _database = new TelegramDatabase(_telegramDbPath);
        await _database.InitializeAsync();
        SubscribeToEvents();

        if (_config!.Enabled && !string.IsNullOrWhiteSpace(_config.BotToken))
        {
            // Not awaited, so host startup does not wait through the connection retries;
            // StartBotNonBlockingAsync catches any failure itself.
            _ = StartBotNonBlockingAsync();
        }
    }

    private async Task StartBotNonBlockingAsync()
    {
        try
        {
            await StartBotAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            // Resets the connection state so a later start can begin from scratch.
            lock (_lifecycleLock) { _isRunning = false; }
            _httpClient?.Dispose();
            _httpClient = null;
            _botUsername = null;
            _botUserId = null;
            _logger.LogError(ex, "Telegram bot failed to start (non-blocking)");
        }
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // The bot stops before the database is disposed.
        StopBot();
        UnsubscribeFromEvents();
        _database?.Dispose();
        return Task.CompletedTask;
    }

    private async Task StartBotAsync(CancellationToken cancellationToken)
    {
        // The check-and-set under the lock means that of concurrent calls, only the one that sees
        // _isRunning false continues.
        lock (_lifecycleLock)
        {
            if (_isRunning) return;
            _isRunning = true;
        }

        // A snapshot, so a config reload during the retries does not switch the token between
        // attempts.
        var config = _config;
        if (config == null)
        {
            lock (_lifecycleLock) { _isRunning = false; }
            return;
        }

        for (var attempt = 1; attempt <= MaxConnectRetries; attempt++)
        {
            try
            {
                // Each attempt creates a fresh HttpClient, and the catch below disposes a failed
                // one.
                _httpClient = CreateHttpClientWithProxy();
                // AGENT_TELEGRAM_API_URL points the client at another Bot API server (such as the
                // loopback stand-in); unset, the library's https://api.telegram.org is used.
                var apiUrl = BrandService.GetEnv("TELEGRAM_API_URL");
                // BotToken is taken as non-null; StartAsync calls this only when the token is not
                // blank.
                _botClient = new TelegramBotClient(new TelegramBotClientOptions(config.BotToken!, string.IsNullOrEmpty(apiUrl) ? null : apiUrl), httpClient: _httpClient, cancellationToken: cancellationToken);
                // GetMe checks the token and the connection, and any failure here leads to a
                // retry.
                var me = await _botClient.GetMe(cancellationToken: cancellationToken);
                _botUsername = me.Username;
                _botUserId = me.Id;

                _logger.LogInformation("Telegram bot connected: @{Username} (id: {Id})", me.Username, me.Id);

                // Command registration catches its own errors, so a failure there does not cause
                // another attempt.
                await RegisterBotCommandsAsync();

                _pollingCts = new CancellationTokenSource();
                // An empty AllowedUpdates list asks for the Bot API's default update types.
                // DropPendingUpdates discards updates that were queued while the bot was offline.
                var receiverOptions = new ReceiverOptions
                {
                    AllowedUpdates = [],
                    DropPendingUpdates = true
                };

                // StartReceiving returns at once; polling runs in the background until _pollingCts
                // is cancelled in StopBot.
                _botClient.StartReceiving(
                    updateHandler: HandleUpdateAsync,
                    errorHandler: HandlePollingErrorAsync,
                    receiverOptions: receiverOptions,
                    cancellationToken: _pollingCts.Token);

                break;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                lock (_lifecycleLock) { _isRunning = false; }
                break;
            }
            catch (Exception ex)
            {
                _httpClient?.Dispose();
                _httpClient = null;
                _botClient = null;
                _botUsername = null;
                _botUserId = null;

                // After the fifth failure the method returns and leaves _isRunning false, so a
                // later start can try again.
                if (attempt == MaxConnectRetries)
                {
                    lock (_lifecycleLock) { _isRunning = false; }
                    _logger.LogError(ex, "Failed to start Telegram bot after {Attempts} attempts", MaxConnectRetries);
                    return;
                }

                // The delay is 2^attempt seconds: attempt 1 waits 2 s and attempt 4 waits 16 s,
                // while attempt 5 returns above.
                var delay = TimeSpan.FromSeconds(Math.Pow(2, attempt));
                _logger.LogWarning(ex,
                    "Telegram bot connection attempt {Attempt}/{Max} failed, retrying in {Delay}s",
                    attempt, MaxConnectRetries, delay.TotalSeconds);
                await Task.Delay(delay, cancellationToken);
            }
        }
    }

    private HttpClient CreateHttpClientWithProxy()
    {
        var proxyUrl = BrandService.GetEnv("TELEGRAM_HTTP_PROXY");

        if (string.IsNullOrEmpty(proxyUrl))
        {
            return new HttpClient();
        }

        _logger.LogInformation("Telegram bot using HTTP proxy: {ProxyUrl}", proxyUrl);

        var uri = new Uri(proxyUrl);
        var proxy = new WebProxy(uri.GetComponents(UriComponents.HttpRequestUrl, UriFormat.Unescaped))
        {
            UseDefaultCredentials = false
        };

        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            var userInfo = uri.UserInfo;
            var colon = userInfo.IndexOf(':');
            if (colon >= 0)
            {
                proxy.Credentials = new System.Net.NetworkCredential(
                    Uri.UnescapeDataString(userInfo[..colon]),
                    Uri.UnescapeDataString(userInfo[(colon + 1)..]));
            }
            else
            {
                // User info without a colon is taken as a user name with an empty password.
                proxy.Credentials = new System.Net.NetworkCredential(Uri.UnescapeDataString(userInfo), "");
            }
        }

        // The HttpClient owns this handler and disposes it together with itself.
        var handler = new HttpClientHandler
        {
            Proxy = proxy,
            UseProxy = true,
        };

        return new HttpClient(handler);
    }

    private async Task RegisterBotCommandsAsync()
    {
        if (_botClient == null) return;

        try
        {
            // These names must match the cases handled in HandleMessageAsync's switch, with the
            // leading "/" added.
            var commands = new List<BotCommand>
            {
                new() { Command = "new", Description = "Start a new chat".Translate() },
                new() { Command = "stop", Description = "Stop current chat".Translate() },
                new() { Command = "resume", Description = "List or resume a chat".Translate() },
                new() { Command = "skill", Description = "List or select active skill".Translate() },
                new() { Command = "model", Description = "List or select model".Translate() },
                new() { Command = "help", Description = "Show available commands".Translate() },
            };

            await _botClient.SetMyCommands(commands);
            _logger.LogInformation("Telegram bot commands registered");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to register Telegram bot commands");
        }
    }

    private void StopBot()
    {
        lock (_lifecycleLock)
        {
            // Returns early when the bot is not running, so a second call does nothing.
            if (!_isRunning) return;
            _isRunning = false;
        }

        try
        {
            _pollingCts?.Cancel();
            _pollingCts?.Dispose();
            _pollingCts = null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error stopping Telegram bot polling");
        }

        // _botClient is not cleared here; StartBotAsync replaces it on the next start.
        _httpClient?.Dispose();
        _httpClient = null;

        _botUsername = null;
        _botUserId = null;
    }

    public TelegramStatus GetStatus()
    {
        // Connected mirrors _isRunning, which is set as soon as a start begins, including while
        // attempts are retried. Error is "Not connected" only when the bot is enabled and not
        // running.
        return new TelegramStatus
        {
            Enabled = _config?.Enabled ?? false,
            Connected = _isRunning,
            BotUsername = _botUsername,
            Error = _isRunning ? null : ((_config?.Enabled ?? false) ? "Not connected" : null)
        };
    }

    // ========== Authorization ==========

    private AuthResult CheckAuthorization(Update update)
    {
        var chatType = update.Message?.Chat.Type ?? update.CallbackQuery?.Message?.Chat.Type;
        // Group messages pass here because HandleGroupMessageAsync applies its own trigger and
        // allow-list checks; button callbacks from groups still go through the checks below.
        if ((chatType == ChatType.Group || chatType == ChatType.Supergroup) && update.CallbackQuery == null)
        {
            return AuthResult.Allowed;
        }

        var allowedIds = _config?.AllowedUserIds;
        // An empty allow list gives NotConfigured here, while IsUserAllowed treats the same case
        // as a refusal.
        if (allowedIds == null || allowedIds.Count == 0)
        {
            return AuthResult.NotConfigured;
        }

        var user = update.Message?.From ?? update.CallbackQuery?.From;
        if (user == null)
        {
            return AuthResult.Rejected;
        }

        // IDs are compared as strings, so user 12345 matches the entry "12345".
        var userId = user.Id.ToString();
        if (allowedIds.Contains(userId))
        {
            return AuthResult.Allowed;
        }

        _logger.LogWarning("Telegram message rejected from unauthorized user {UserId} (@{Username})", user.Id, user.Username ?? "unknown");
        return AuthResult.Rejected;
    }

    // ========== Message Handling ==========

    private async Task HandleMessageAsync(ITelegramBotClient bot, Message message, CancellationToken cancellationToken)
    {
        if (message.From == null)
        {
            return;
        }

        // Groups branch off first, so files and slash commands in groups never reach the handling
        // below.
        if (message.Chat.Type == ChatType.Group || message.Chat.Type == ChatType.Supergroup)
        {
            await HandleGroupMessageAsync(bot, message, cancellationToken);
            return;
        }

        var chatId = message.Chat.Id;
        var userId = message.From.Id;

        // Media is checked before text, so any document, photo, video or audio message goes to
        // file handling even if text is present.
        if (message.Document != null || message.Photo != null || message.Video != null || message.Audio != null)
        {
            await HandleFileMessageAsync(bot, chatId, userId, message, cancellationToken);
            return;
        }

        if (string.IsNullOrEmpty(message.Text))
        {
            return;
        }

        var text = message.Text.Trim();

        if (text.StartsWith("/"))
        {
            // "/Resume 42" gives command "/resume" and args "42"; "/new" alone gives empty args.
            var parts = text.Split(' ', 2);
            var command = parts[0].ToLower();
            var args = text.Length > command.Length ? text[(command.Length + 1)..].Trim() : string.Empty;

            switch (command)
            {
                case "/new":
                    await HandleNewCommandAsync(bot, chatId, userId, args, cancellationToken);
                    break;
                case "/stop":
                    await HandleStopCommandAsync(bot, chatId, userId, cancellationToken);
                    break;
                case "/resume":
                    await HandleResumeCommandAsync(bot, chatId, userId, args, cancellationToken);
                    break;
                case "/skill":
                    await HandleSkillCommandAsync(bot, chatId, userId, args, cancellationToken);
                    break;
                case "/model":
                    await HandleModelCommandAsync(bot, chatId, userId, args, cancellationToken);
                    break;
                case "/help":
                    await HandleHelpCommandAsync(bot, chatId, cancellationToken);
                    break;
                default:
                    await bot.SendMessage(chatId, "Unknown command. Type / to see available commands.".Translate(), cancellationToken: cancellationToken);
                    break;
            }
            return;
        }

        // Any other non-empty text goes to the chat as a prompt.
        await HandleUserPromptAsync(bot, chatId, userId, text, cancellationToken);
    }

    // ========== Group Tag handling ==========

    private async Task HandleGroupMessageAsync(ITelegramBotClient bot, Message message, CancellationToken cancellationToken)
    {
        TelegramTagConfig tag = _config?.Tag ?? new TelegramTagConfig();

        // Recording happens before the enabled, trigger and sender checks, so when it is on, every
        // group message is queued from any sender.
        if (tag.RecordTranscripts)
        {
            _transcriptService.TryEnqueue(message);
        }

        if (!tag.Enabled)
        {
            return;
        }

        // On a match, rest holds the text after the trigger, which is routed below.
        bool triggered = TryExtractTrigger(message, tag, _botUsername, _botUserId, out string rest);
        if (!triggered)
        {
            return;
        }

        // In groups, an empty allow list blocks everyone, and refused users get no reply.
        if (!IsUserAllowed(message.From))
        {
            return;
        }

        await RouteGroupTriggerAsync(bot, message, rest, cancellationToken);
    }

    /// <summary>
    /// Returns false for a null user or an empty list; otherwise compares the user id as a string.
    /// </summary>
    private bool IsUserAllowed(User? user)
    {
        var allowedIds = _config?.AllowedUserIds;
        if (allowedIds == null || allowedIds.Count == 0)
        {
            return false;
        }

        if (user == null)
        {
            return false;
        }

        return allowedIds.Contains(user.Id.ToString());
    }

    private async Task RouteGroupTriggerAsync(ITelegramBotClient bot, Message message, string rest, CancellationToken cancellationToken)
    {
        // "New Weekly sync" gives token "new" and args "Weekly sync". An empty rest gives "" and
        // shows help. Any other first word sends the whole rest as a prompt.
        string firstToken = rest.Split(' ', 2).FirstOrDefault() ?? "";
        string lower = firstToken.ToLowerInvariant();
        string args = rest.Length > firstToken.Length ? rest[firstToken.Length..].Trim() : string.Empty;

        switch (lower)
        {
            case "new":
                await HandleGroupNewCommandAsync(bot, message, args, cancellationToken);
                return;
            case "stop":
                await HandleGroupStopCommandAsync(bot, message, cancellationToken);
                return;
            case "resume":
                await HandleGroupResumeCommandAsync(bot, message, args, cancellationToken);
                return;
            case "skill":
                await HandleGroupSkillCommandAsync(bot, message, args, cancellationToken);
                return;
            case "model":
                await HandleGroupModelCommandAsync(bot, message, args, cancellationToken);
                return;
            case "help":
            case "":
                await HandleGroupHelpCommandAsync(bot, message, cancellationToken);
                return;
            default:
                await HandleGroupPromptAsync(bot, message, rest, cancellationToken);
                return;
        }
    }

    private async Task HandleGroupNewCommandAsync(ITelegramBotClient bot, Message message, string args, CancellationToken cancellationToken)
    {
        using var scope = _serviceScopeFactory.CreateScope();
        var chatService = scope.ServiceProvider.GetRequiredService<ChatService>();
        var settingsService = scope.ServiceProvider.GetRequiredService<SettingsService>();

        // The model comes from the global setting. The skill comes from this group's mapping first
        // and falls back to the global setting.
        var selectedModel = (await settingsService.GetSettingAsync("selectedModel"))?.ToString();
        var mapping = await _database!.GetMappingByTelegramChatIdAsync(message.Chat.Id);
        var skillId = mapping?.SelectedSkill;
        if (string.IsNullOrWhiteSpace(skillId))
        {
            skillId = (await settingsService.GetSettingAsync("selectedSkill"))?.ToString();
        }
        var newChat = new Agent.Data.Chat
        {
            Title = string.IsNullOrEmpty(args) ? DeriveTitle(message.Chat) : args,
            Model = selectedModel,
            Skill = ChatSkills.Resolve(skillId)
        };
        var chatId = chatService.CreateChat(newChat);

        // An existing mapping row is repointed instead of replaced, so its other fields such as
        // SelectedSkill are kept.
        if (mapping != null)
        {
            await _database.UpdateCyririoChatIdAsync(mapping.Id, chatId);
        }
        else
        {
            await _database.SaveMappingAsync(new TelegramChatMapping
            {
                TelegramChatId = message.Chat.Id,
                CyririoChatId = chatId
            });
        }

        var webUrl = GetWebUrl();
        // Replies with a link to the new chat built from the configured web URL.
        await SendGroupReplyAsync(message, $"🔗 {webUrl}/{chatId}", cancellationToken);
    }

    private async Task HandleGroupStopCommandAsync(ITelegramBotClient bot, Message message, CancellationToken cancellationToken)
    {
        var mapping = await _database!.GetMappingByTelegramChatIdAsync(message.Chat.Id);
        if (mapping == null)
        {
            await SendGroupReplyAsync(message, "No active chat in this group.".Translate(), cancellationToken);
            return;
        }

        // The mapping is kept, so later prompts in the group still target the stopped chat until
        // /new or resume changes it.
        await StopChatAsync(mapping.CyririoChatId);
        await SendGroupReplyAsync(message, $"⏹ {"Stopped chat:".Translate()} #{mapping.CyririoChatId}", cancellationToken);
    }

    private async Task HandleGroupResumeCommandAsync(ITelegramBotClient bot, Message message, string args, CancellationToken cancellationToken)
    {
        // "resume 42 extra" resumes chat 42. Empty or non-numeric args fall through to the listing
        // below.
        if (!string.IsNullOrEmpty(args) && int.TryParse(args.Split(' ')[0], out var targetChatId))
        {
            using var scope = _serviceScopeFactory.CreateScope();
            var chatService = scope.ServiceProvider.GetRequiredService<ChatService>();
            var chat = chatService.GetChatById(targetChatId);
            if (chat == null)
            {
                // The fallback to "" covers a null result from Translate.
                await SendGroupReplyAsync(message, "Chat #{id} not found.".Translate(null, new Dictionary<string, string> { ["id"] = targetChatId.ToString() }) ?? "", cancellationToken);
                return;
            }

            // Creates the group's mapping if it is missing, then points it at the chosen chat.
            var mapping = await GetOrCreateGroupMappingAsync(message);
            await _database!.UpdateCyririoChatIdAsync(mapping.Id, targetChatId);

            var webUrl = GetWebUrl();
            await SendGroupReplyAsync(message, $"🔄 {"Resumed chat:".Translate()} {chat.Title}\n🔗 {webUrl}/{targetChatId}", cancellationToken);
            return;
        }

        using var listScope = _serviceScopeFactory.CreateScope();
        var listChatService = listScope.ServiceProvider.GetRequiredService<ChatService>();
        // Lists the 20 most recently updated chats, newest first.
        var chats = listChatService.GetChatList(false)
            .OrderByDescending(c => c.UpdatedAt)
            .Take(20)
            .ToList();

        if (chats.Count == 0)
        {
            await SendGroupReplyAsync(message, "No chats found.".Translate(), cancellationToken);
            return;
        }

        // Each line reads like "#42 — Title", giving the id to pass to resume.
        var lines = chats.Select(c => $"#{c.Id} — {c.Title}");
        await SendGroupReplyAsync(message, $"📋 {"Recent chats:".Translate()}\n\n" + string.Join("\n", lines), cancellationToken);
    }
}
