/*
 * Runs every configured Telegram bot as one hosted service, keeping the running instances in a
 * dictionary keyed by bot id that is read and written only under a lock. Startup creates a linked
 * cancellation source, reads the fallback web URL and runs a start pass over the enabled entries
 * in bots.yml. Config reloads, restarts and chat binding all follow one pattern: change the
 * dictionary under the lock, stop or start instances outside it, then run the same start pass to
 * fill in whatever is missing. Later start passes reuse the startup token, or
 * CancellationToken.None when StartAsync has not run.
 */
using Agent.Models;
using Agent.Services.Tasks;
using Microsoft.Extensions.Hosting;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Agent.Services.TelegramBots;

/// <summary>
/// Long-running service that owns every configured Telegram bot: it reads <c>bots.yml</c> at
/// startup, starts one <see cref="TelegramBotInstance"/> per enabled bot, and reloads the
/// running set whenever <c>bots.yml</c> changes.
/// </summary>
public class TelegramBotsService : IHostedService, IBotsNotifier
{
    private readonly BotsSettingsService _botsSettingsService;
    private readonly ChatService _chatService;
    private readonly MessageQueueProcessingService _queueService;
    private readonly GitService _gitService;
    private readonly EventBroadcastService _eventBroadcastService;
    private readonly WorkspaceService _workspaceService;
    private readonly IServiceScopeFactory _serviceScopeFactory;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<TelegramBotsService> _logger;

    /// <summary>
    /// Linked to the host's start token and cancelled in StopAsync; reloads and restarts pass its
    /// token to new instances, so it must be created before they can cancel cleanly.
    /// </summary>
    private CancellationTokenSource _startupCts;
    /// <summary>
    /// Read at startup and again on every config change, then handed to each instance at creation
    /// time through CreateInstance.
    /// </summary>
    private string _fallbackWebUrl;

    private readonly Lock _instancesLock = new();
    /// <summary>
    /// Bot id to live instance. Instances are awaited while stopping or starting, so that work runs
    /// outside the lock on lists or references taken under it.
    /// </summary>
    private readonly Dictionary<string, TelegramBotInstance> _instances = [];

    public TelegramBotsService(
        BotsSettingsService botsSettingsService,
        ChatService chatService,
        MessageQueueProcessingService queueService,
        GitService gitService,
        EventBroadcastService eventBroadcastService,
        WorkspaceService workspaceService,
        IServiceScopeFactory serviceScopeFactory,
        ILoggerFactory loggerFactory,
        ILogger<TelegramBotsService> logger)
    {
        _botsSettingsService = botsSettingsService;
        _chatService = chatService;
        _queueService = queueService;
        _gitService = gitService;
        _eventBroadcastService = eventBroadcastService;
        _workspaceService = workspaceService;
        _serviceScopeFactory = serviceScopeFactory;
        _loggerFactory = loggerFactory;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Either the host's token or StopAsync can now cancel a start pass that is still in
        // progress.
        _startupCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Must be loaded before the start pass, because CreateInstance reads this field.
        _fallbackWebUrl = LoadTelegramWebUrl();
        var started = await StartEnabledBotsAsync(_startupCts.Token);
        _logger.LogInformation("Telegram bots service started {Started} bot(s)", started);
    }

    /// <summary>
    /// Cancels any in-flight start first, then stops and disposes every instance one after another.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_startupCts != null)
        {
            await _startupCts.CancelAsync();
        }

        List<TelegramBotInstance> instances;
        // Snapshots and clears the dictionary under the lock so the awaits below do not hold it.
        using (_instancesLock.EnterScope())
        {
            instances = _instances.Values.ToList();
            _instances.Clear();
        }

        foreach (var instance in instances)
        {
            await instance.StopAsync();
            instance.Dispose();
        }

        _logger.LogInformation("Telegram bots service stopped");
    }

    /// <summary>
    /// Reacts to <c>bots.yml</c> changes: the <c>webUrl</c> fallback is re-read from
    /// <c>telegram.yml</c>, instances whose YAML entry disappeared or went disabled are stopped,
    /// bots whose token or model changed are stopped and started again, still-running ones get
    /// their settings refreshed, and newly added or newly enabled bots start up.
    /// </summary>
    public async Task OnConfigChangedAsync()
    {
        // Exceptions are logged rather than rethrown, so a failed reload leaves the service
        // running with whatever instances it already had.
        try
        {
            _fallbackWebUrl = LoadTelegramWebUrl();
            var desired = _botsSettingsService.Load().Bots;

            var toStop = new List<TelegramBotInstance>();
            var toApply = new List<(TelegramBotInstance Instance, BotConfig Config)>();

            using (_instancesLock.EnterScope())
            {
                // ToList materialises the ids to remove before Remove is called, so the dictionary
                // is not changed while it is being enumerated.
                foreach (var id in _instances.Keys.Where(id => !desired.TryGetValue(id, out var b) || !b.Enabled).ToList())
                {
                    if (_instances.Remove(id, out var removed))
                    {
                        toStop.Add(removed);
                    }
                }

                foreach (var (id, config) in desired)
                {
                    // Disabled ids were already removed above; ids with no instance are left for
                    // the start pass at the end.
                    if (!config.Enabled || !_instances.TryGetValue(id, out var instance))
                    {
                        continue;
                    }

                    // A token or model change needs a new instance; any other setting change is
                    // applied in place below.
                    var needsRestart = instance.RawToken != config.BotToken || instance.StartedModel != config.Model;
                    if (needsRestart)
                    {
                        // Removing the id here lets the final start pass create a replacement from
                        // the new config.
                        _instances.Remove(id, out var stopping);
                        if (stopping != null)
                        {
                            toStop.Add(stopping);
                        }
                    }
                    else
                    {
                        toApply.Add((instance, config));
                    }
                }
            }

            foreach (var instance in toStop)
            {
                _logger.LogInformation("Stopping bot {BotId} (removed, disabled, or reconfigured)", instance.BotId);
                await StopAndDisposeAsync(instance);
            }

            // Runs outside the lock. The chat is reassigned only when the configured id differs
            // from the one the instance is using.
            foreach (var (instance, config) in toApply)
            {
                instance.ApplyConfig(config);
                if (config.ChatId != instance.CurrentChatId)
                {
                    instance.ReassignChat(config.ChatId);
                }
            }

            // Starts newly added or newly enabled bots and the replacements for the restarted
            // ones.
            await StartEnabledBotsAsync(_startupCts?.Token ?? CancellationToken.None);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error reloading bots after bots.yml change");
        }
    }

    /// <summary>
    /// Iterates bots.yml rather than the dictionary, so an id that is no longer in the config is
    /// not reported.
    /// </summary>
    public List<BotStatus> GetStatus()
    {
        var desired = _botsSettingsService.Load().Bots;
        var statuses = new List<BotStatus>();
        foreach (var (id, config) in desired)
        {
            TelegramBotInstance instance;
            using (_instancesLock.EnterScope())
            {
                _instances.TryGetValue(id, out instance);
            }

            statuses.Add(new BotStatus
            {
                Id = id,
                Enabled = config.Enabled,
                Running = instance?.IsRunning ?? false,
                PollingError = instance?.PollingError,
                CurrentChatId = instance?.CurrentChatId ?? config.ChatId,
                BotUsername = instance?.BotUsername
            });
        }

        return statuses;
    }

    /// <summary>Stops the named bot (if running) and starts it again with the current <c>bots.yml</c> config.</summary>
    public async Task<BotStatus> RestartBotAsync(string botId)
    {
        TelegramBotInstance stopping = null;
        using (_instancesLock.EnterScope())
        {
            // Removed before stopping so the start pass below does not skip this id as already
            // running.
            if (_instances.Remove(botId, out var instance))
            {
                stopping = instance;
            }
        }

        if (stopping != null)
        {
            _logger.LogInformation("Restarting bot {BotId}", botId);
            await StopAndDisposeAsync(stopping);
        }

        // The pass starts every enabled bot that is missing, not only botId. A disabled or
        // tokenless bot stays stopped.
        await StartEnabledBotsAsync(_startupCts?.Token ?? CancellationToken.None);

        TelegramBotInstance started;
        using (_instancesLock.EnterScope())
        {
            _instances.TryGetValue(botId, out started);
        }

        // An id absent from bots.yml yields Enabled false and CurrentChatId 0.
        var config = _botsSettingsService.Load().Bots.GetValueOrDefault(botId);
        return new BotStatus
        {
            Id = botId,
            Enabled = config?.Enabled ?? false,
            Running = started?.IsRunning ?? false,
            PollingError = started?.PollingError,
            CurrentChatId = started?.CurrentChatId ?? config?.ChatId ?? 0,
            BotUsername = started?.BotUsername
        };
    }

    /// <summary>
    /// Rebinds the named bot at runtime by assigning it the given Telegram chat: the assignment
    /// is persisted to <c>bots.yml</c> and the running instance adopts the new chat id without
    /// waiting for the file watcher to fire. The result tells whether the chat ended up linked
    /// and, if not, why.
    /// </summary>
    public async Task<BotBindResult> BindBotToChatAsync(string botId, long chatId)
    {
        try
        {
            var configs = _botsSettingsService.Load().Bots;
            // Checks run in order (not found, disabled, not running), and nothing is persisted
            // unless all three pass.
            if (!configs.TryGetValue(botId, out var config))
            {
                return new BotBindResult { Reason = BotBindReason.NotFound, Note = "bot not found" };
            }

            if (!config.Enabled)
            {
                return new BotBindResult { Reason = BotBindReason.Disabled, Note = "bot disabled" };
            }

            TelegramBotInstance instance;
            using (_instancesLock.EnterScope())
            {
                _instances.TryGetValue(botId, out instance);
            }

            if (instance == null)
            {
                return new BotBindResult { Reason = BotBindReason.NotRunning, Note = "bot is not running" };
            }

            await _botsSettingsService.SetBotChatIdAsync(botId, chatId);
            // configs was loaded before the write above, so ReassignChat must come after
            // ApplyConfig to make the new chat id win over the old one.
            instance.ApplyConfig(configs[botId]);
            instance.ReassignChat(chatId);

            // Linked stays true even without a live connection: the binding is saved, and delivery
            // waits for a reconnect.
            var result = new BotBindResult { Linked = true };
            if (!instance.IsRunning)
            {
                result.Reason = BotBindReason.NoConnection;
                result.PollingError = instance.PollingError;
                result.Note = $"bot has no live Telegram connection (last error: {instance.PollingError ?? "unknown"}); chat {chatId} is bound but nothing will be delivered until the bot reconnects";
                return result;
            }

            result.Reason = BotBindReason.Linked;
            return result;
        }
        catch (Exception e)
        {
            // Any failure, including the persist step, is returned as an Error result carrying the
            // exception instead of being thrown.
            return new BotBindResult { Reason = BotBindReason.Error, Note = e.Message, Error = e };
        }
    }

    /// <summary>
    /// Binds the bot to the task's chat and turns each bind reason into a log entry. It does not
    /// throw for bind failures because BindBotToChatAsync catches them.
    /// </summary>
    public async Task NotifyTaskChatCreatedAsync(string botId, TaskConfig task, long chatId)
    {
        var result = await BindBotToChatAsync(botId, chatId);
        switch (result.Reason)
        {
            case BotBindReason.NotFound:
            case BotBindReason.Disabled:
                _logger.LogWarning("Task {TaskTitle} references bot {BotId} which is missing or disabled, skipping notification", task?.Title, botId);
                break;
            case BotBindReason.NotRunning:
                _logger.LogWarning("Bot {BotId} for task {TaskTitle} is not running, skipping notification", botId, task?.Title);
                break;
            case BotBindReason.NoConnection:
                _logger.LogWarning("Bot {BotId} for task {TaskTitle} has no live Telegram connection (last error: {PollingError}); chat {ChatId} is bound but nothing will be delivered until the bot reconnects", botId, task?.Title, result.PollingError ?? "unknown", chatId);
                break;
            case BotBindReason.Error:
                _logger.LogError(result.Error, "Failed to notify bot {BotId} about a task chat", botId);
                break;
            // Reached for BotBindReason.Linked, the one successful outcome.
            default:
                _logger.LogInformation("Bot {BotId} reassigned to task chat {ChatId} for task {TaskTitle}", botId, chatId, task?.Title);
                break;
        }
    }

    private async Task<int> StartEnabledBotsAsync(CancellationToken cancellationToken)
    {
        // bots.yml is reloaded on every pass, so each pass works from the current file.
        var configs = _botsSettingsService.Load().Bots;
        var started = 0;
        foreach (var (botId, config) in configs)
        {
            if (!config.Enabled)
            {
                continue;
            }

            // Running bots are skipped here; the insert below checks again under the lock.
            lock (_instancesLock)
            {
                // Quick check to avoid building an instance for a bot that is already running.
                if (_instances.ContainsKey(botId))
                {
                    continue;
                }
            }

            var token = BotsSettingsService.ResolveToken(config.BotToken);
            if (string.IsNullOrWhiteSpace(token))
            {
                _logger.LogWarning("Bot {BotId} has no token configured, not started", botId);
                continue;
            }

            // A resolved value still beginning with '$' is treated as an unset variable reference
            // and logged by name.
            if (token.StartsWith('$'))
            {
                _logger.LogWarning("Bot {BotId} token variable {Variable} is not set, bot not started", botId, token);
                continue;
            }

            // Built before the lock is taken again. The TryAdd below decides whether it is used.
            var instance = CreateInstance(botId, config, token);
            lock (_instancesLock)
            {
                // Checked and registered in one step before StartAsync, so a concurrent start pass
                // (bots.yml's Created and Changed events) skips this id rather than starting it twice.
                if (!_instances.TryAdd(botId, instance))
                {
                    continue;
                }
            }

            // The instance is registered and started even when it fails to reach Telegram;
            // its state is logged either way.
            await instance.StartAsync(cancellationToken);
            _logger.LogInformation("Bot {BotId} instance {State}", botId,
                instance.IsRunning ? "started as @" + instance.BotUsername : "failed: " + instance.PollingError);
            if (instance.IsRunning)
            {
                // Only instances that reached Telegram count toward the returned total.
                started++;
            }
        }

        return started;
    }

    private TelegramBotInstance CreateInstance(string botId, BotConfig config, string token)
    {
        // The fallback URL is the value current at creation, and the instance gets config.Clone()
        // rather than the loaded object.
        return new TelegramBotInstance(
            botId,
            config.Clone(),
            token,
            _fallbackWebUrl,
            _botsSettingsService,
            _chatService,
            _queueService,
            _gitService,
            _eventBroadcastService,
            _workspaceService,
            _serviceScopeFactory,
            _loggerFactory.CreateLogger<TelegramBotInstance>());
    }

    private async Task StopAndDisposeAsync(TelegramBotInstance instance)
    {
        try
        {
            // Stop comes before Dispose. Failures are logged, so in the reload loop one bad bot
            // does not block stopping the others.
            await instance.StopAsync();
            instance.Dispose();
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Error stopping bot {BotId}", instance.BotId);
        }
    }

    /// <summary>
    /// Reads the Telegram web URL from the <c>telegram.yml</c> file next to <c>bots.yml</c>;
    /// returns an empty string when it cannot be read.
    /// </summary>
    private string LoadTelegramWebUrl()
    {
        try
        {
            // A second guard: any exception, including one from resolving the path, becomes an
            // empty URL.
            return ReadTelegramWebUrlFromDisk();
        }
        catch
        {
            return string.Empty;
        }
    }
    private string ReadTelegramWebUrlFromDisk()
    {
        var filePath = GetTelegramYmlPath();
        // A missing telegram.yml is normal and gives an empty URL without a warning.
        if (!File.Exists(filePath))
        {
            return string.Empty;
        }

        try
        {
            // Expects a telegram: webUrl: shape in camelCase; IgnoreUnmatchedProperties lets other
            // keys in the file pass without failing deserialisation.
            var deserializer = new DeserializerBuilder()
                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                .IgnoreUnmatchedProperties()
                .Build();
            var yml = deserializer.Deserialize<TelegramYml>(File.ReadAllText(filePath));
            return yml?.Telegram?.WebUrl ?? string.Empty;
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Failed to read webUrl from telegram.yml");
            return string.Empty;
        }
    }

    private string GetTelegramYmlPath()
    {
        var botsFilePath = _botsSettingsService.GetFilePath();
        // For example, bots.yml at /data/config/bots.yml gives /data/config/telegram.yml; a null
        // directory gives the relative path "telegram.yml".
        return Path.Combine(Path.GetDirectoryName(botsFilePath) ?? string.Empty, "telegram.yml");
    }
}
