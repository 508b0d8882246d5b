using System.Text.Json;
using Agent.Data;
using Agent.Helpers;
using Agent.Models;
using Agent.Services.AgentBackends;

namespace Agent.Services;

public class PromptsDispatchService : IHostedService, IDisposable
{
    private readonly AgentBackendManager _backendManager;
    private readonly AgentButtonAutocommitService _autocommitService;
    private readonly ChatService _chatService;
    private readonly EventBroadcastService _eventBroadcastService;
    private readonly ILogger<PromptsDispatchService> _logger;
    private readonly ModelService _modelService;
    private readonly SettingsService _settingsService;
    private System.Threading.Timer? _timer;
    private bool _dispatching;
    private int _lastFinishedChatId;

    private readonly Dictionary<int, DateTime> _inFlight = new();
    private readonly System.Threading.Lock _inFlightLock = new();
    private DateTime _nextDispatchAt = DateTime.MinValue;

    private static readonly TimeSpan InFlightTtl = TimeSpan.FromSeconds(60);

    private static readonly JsonSerializerOptions ItemJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public List<int> GetBusyChatIds()
    {
        // Prefer the authoritative processing state over ExecutionState.Running:
        // ClaudeCodeBackend only updates Running->Completed on its background task,
        // which lags StopProcessingAsync, leaving a stopped chat counted busy.
        var processing = _backendManager.GetActiveChatIds().Where(id => _backendManager.IsProcessing(id)).ToList();
        lock (_inFlightLock)
        {
            var now = DateTime.UtcNow;
            foreach (var entry in _inFlight.ToList())
            {
                // An entry leaves once its chat shows as processing, so that chat is counted once,
                // or after 60 seconds when the turn never started.
                if (processing.Contains(entry.Key) || now - entry.Value >= InFlightTtl)
                    _inFlight.Remove(entry.Key);
            }
            return _inFlight.Keys.Concat(processing).ToList();
        }
    }

    public void RegisterLaunch(int chatId)
    {
        lock (_inFlightLock)
        {
            _inFlight[chatId] = DateTime.UtcNow;
        }
    }

    public PromptsDispatchService(
        SettingsService settingsService,
        ChatService chatService,
        AgentBackendManager backendManager,
        EventBroadcastService eventBroadcastService,
        ModelService modelService,
        AgentButtonAutocommitService autocommitService,
        ILogger<PromptsDispatchService> logger)
    {
        _settingsService = settingsService;
        _chatService = chatService;
        _backendManager = backendManager;
        _eventBroadcastService = eventBroadcastService;
        _modelService = modelService;
        _autocommitService = autocommitService;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Prompts dispatch service starting");
        _backendManager.OnProcessingStateChanged += OnBackendProcessingStateChanged;
        // Fixed 1s tick; longer effective intervals handled via rescheduling after each check.
        _timer = new System.Threading.Timer(Dispatch, null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Prompts dispatch service stopping");
        _timer?.Dispose();
        _backendManager.OnProcessingStateChanged -= OnBackendProcessingStateChanged;
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _timer?.Dispose();
    }

    // Fires on turn end (success, stop or error). A stopped turn must not freeze
    // the prompts queue: recheck the eligibility conditions immediately instead
    // of waiting for the next regular tick.
    private void OnBackendProcessingStateChanged(int chatId, bool isProcessing)
    {
        if (isProcessing)
            return;

        // Clearing the wait lets the very next one-second tick dispatch, so a freed slot is used
        // without waiting for the poll interval.
        _nextDispatchAt = DateTime.UtcNow;
        lock (_inFlightLock)
        {
            _inFlight.Remove(chatId);
        }
        _ = TrackFinishedChatAsync(chatId);
    }

    // Records the most recently finished chat so the next dispatch can auto-commit
    // its changes once the queue goes quiet. Touches only this service's own settings.
    private async Task TrackFinishedChatAsync(int chatId)
    {
        try
        {
            var chat = _chatService.GetChatById(chatId);
            // Child chats, those with a parent id, are not recorded, so auto-commit targets only
            // top-level chats.
            if (chat == null || chat.ParentChatId.HasValue)
                return;

            // Repeated finish events for the same chat skip the settings write.
            if (_lastFinishedChatId == chatId)
                return;

            _lastFinishedChatId = chatId; // in-memory fast path
            await _settingsService.SetSettingAsync("promptsLastFinishedChatId", chatId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to record finished chat {ChatId} for prompts auto-commit", chatId);
        }
    }

    // async void: the System.Threading.Timer callback signature is void, so async
    // exceptions would otherwise be unobservable. try/catch logs them instead.
    private async void Dispatch(object? state)
    {
        try
        {
            // The timer fires every second and callbacks may overlap; this flag skips a tick while
            // a dispatch is still awaiting, and the time check stretches the effective interval to
            // the poll setting.
            if (_dispatching || DateTime.UtcNow < _nextDispatchAt)
                return;

            _dispatching = true;
            try
            {
                await DispatchDueAsync();
            }
            finally
            {
                _dispatching = false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in prompts dispatch tick");
        }
    }

    private async Task DispatchDueAsync()
    {
        var pollSeconds = 20;
        try
        {
            var pollSetting = await _settingsService.GetSettingAsync("promptsPollSeconds");
            pollSeconds = ClampInt(pollSetting?.ToString(), 20, 1, 3600);

            var autoSend = await _settingsService.GetBoolSettingAsync("promptsAutoSend", false);
            if (!autoSend)
                return;

            var itemsJson = await _settingsService.GetSettingAsync("promptsItems");
            var items = ParseItems(itemsJson?.ToString());
            if (items == null || items.Count == 0)
                return;

            // Pruning may disable AutoSend when every row was empty, and the empty list then ends
            // this tick.
            items = await PruneEmptyItemsAsync(items);
            if (items.Count == 0)
                return;

            var autoRedirect = await _settingsService.GetBoolSettingAsync("promptsAutoRedirect", true);

            var maxSetting = await _settingsService.GetSettingAsync("promptsMaxActiveChats");
            var maxActiveChats = ClampInt(maxSetting?.ToString(), 1, 1, 10);

            // busy chats: currently processing turns, plus in-flight launches that
            // started their turn (IsProcessing is true) after this tick's snapshot
            var processingIds = _backendManager.GetActiveChatIds().Where(id => _backendManager.IsProcessing(id)).ToHashSet();
            List<int> inFlightIds;
            lock (_inFlightLock)
            {
                var now = DateTime.UtcNow;
                // Same pruning as in GetBusyChatIds; busyCount adds processing and in-flight ids
                // without overlap because an id seen as processing is dropped from the in-flight
                // set here.
                foreach (var entry in _inFlight.ToList())
                {
                    if (processingIds.Contains(entry.Key) || now - entry.Value >= InFlightTtl)
                        _inFlight.Remove(entry.Key);
                }
                inFlightIds = _inFlight.Keys.ToList();
            }
            var busyCount = processingIds.Count + inFlightIds.Count;

            // With maxActiveChats clamped to 1..10, setting 3 and one running chat plus one
            // pending launch leaves room for one more dispatch.
            if (busyCount >= maxActiveChats)
                return;

            var ignorePeakHours = await _settingsService.GetBoolSettingAsync("promptsIgnorePeakHours", true);
            // When peak hours are ignored an active item always drains from the end,
            // so the prompt queued longest (the earliest row) runs last.
            PromptItem? item = ignorePeakHours ? items[^1] : await PickOffPeakItemAsync(items);
            if (item == null)
                return;

            // Dispatch exactly this item, even if it no longer matches the active
            // drain end (e.g. off-peak item kept running across a peak window)
            var latestItemsJson = await _settingsService.GetSettingAsync("promptsItems");
            var currentItems = ParseItems(latestItemsJson?.ToString()) ?? items;
            item = currentItems.FirstOrDefault(i => i.Id == item.Id) ?? item;
            // An empty or whitespace item is left in place; a lone empty row survives pruning and
            // is never sent.
            if (string.IsNullOrWhiteSpace(item.Text))
                return;

            // Prefer finishing the previous turn's work before launching a new one
            var autoCommit = await _settingsService.GetBoolSettingAsync("promptsAutoCommit", false);
            if (autoCommit)
                await CommitBeforeDispatchAsync();

            var prompt = item.Text;
            var maxTitleLength = await _settingsService.GetMaxChatTitleLengthAsync();
            var title = DeriveTitle(prompt, maxTitleLength);

            var busyChatIds = inFlightIds.Concat(processingIds).ToList();

            var chatId = await GetOrCreateChatForItemAsync(item, title, busyChatIds);

            // The rest is computed from the fresh list, not the earlier snapshot, so rows added
            // since the first read are kept.
            var remaining = currentItems.Where(i => i.Id != item.Id).ToList();
            var remainingJson = JsonSerializer.Serialize(remaining, ItemJsonOptions);
            await _settingsService.SetSettingAsync("promptsItems", remainingJson);
            await _eventBroadcastService.BroadcastSettingChangedAsync("promptsItems", remainingJson);

            // AutoSend is turned off as soon as the last item is taken, before it is sent, so the
            // queue does not restart on later edits until the user enables it again.
            if (remaining.Count == 0)
                await DisableAutoSendWhenDrainedAsync();

            // register before SendMessageAsync: it returns before the backend sets
            // the chat as processing, so the next tick may run concurrently
            lock (_inFlightLock)
            {
                // Registered after the queue write, so a failure before this point leaves no stale
                // busy slot; the chat counts against the limit until its turn reports processing,
                // its finish event removes it, or 60 seconds pass.
                _inFlight[chatId] = DateTime.UtcNow;
            }
            var processedPrompt = ChatMessagePreparer.Prepare(item.Text, chatId, _chatService, _settingsService);
            // The send is not awaited; only a failed send is logged, and the queue entry is
            // already gone by then.
            _ = _backendManager.SendMessageAsync(chatId, processedPrompt).ContinueWith(t =>
                _logger.LogError(t.Exception, "Failed to send dispatched prompt to chat {ChatId}", chatId),
                TaskContinuationOptions.OnlyOnFaulted);

            if (autoRedirect)
                _eventBroadcastService.BroadcastPromptRedirectAsync(chatId, title);

            _logger.LogInformation("Dispatched prompt {PromptId} to chat {ChatId}", item.Id, chatId);
        }
        finally
        {
            // next tick no earlier than poll interval; dispatch may take longer
            _nextDispatchAt = DateTime.UtcNow + TimeSpan.FromSeconds(pollSeconds);
        }
    }

    // Deletes rows whose text is empty, but only while other rows wait; a lone empty
    // row keeps AutoSend running so the user can still fill it in.
    private async Task<List<PromptItem>> PruneEmptyItemsAsync(List<PromptItem> items)
    {
        // Fast path: when no row is empty the settings are not re-read or written.
        if (items.All(i => !string.IsNullOrWhiteSpace(i.Text)))
            return items;

        var latestJson = await _settingsService.GetSettingAsync("promptsItems");
        var current = ParseItems(latestJson?.ToString()) ?? items;
        var remaining = current.Where(i => !string.IsNullOrWhiteSpace(i.Text)).ToList();
        // Returns the fresh list unchanged when the re-read copy has no empty rows, even if the
        // older snapshot did.
        if (remaining.Count == current.Count)
            return current;

        var remainingJson = JsonSerializer.Serialize(remaining, ItemJsonOptions);
        await _settingsService.SetSettingAsync("promptsItems", remainingJson);
        await _eventBroadcastService.BroadcastSettingChangedAsync("promptsItems", remainingJson);
        _logger.LogInformation("Deleted {Count} empty prompt rows from the queue", current.Count - remaining.Count);

        if (remaining.Count == 0)
            await DisableAutoSendWhenDrainedAsync();

        return remaining;
    }

    private async Task DisableAutoSendWhenDrainedAsync()
    {
        await _settingsService.SetSettingAsync("promptsAutoSend", false);
        await _eventBroadcastService.BroadcastSettingChangedAsync("promptsAutoSend", false);
        _logger.LogInformation("Prompts queue drained, AutoSend disabled");
    }

    // Commits the most recently finished chat's changes via the agentButton_autocommit
    // tag pipeline. Uses this service's own in-memory/settings record; no-op if nothing
    // has finished yet.
    private async Task CommitBeforeDispatchAsync()
    {
        var chatId = _lastFinishedChatId;
        // After a restart the in-memory value is 0, so the persisted id is used; only a stored
        // positive int is taken.
        if (chatId == 0 && await _settingsService.GetSettingAsync("promptsLastFinishedChatId") is int persisted && persisted > 0)
            chatId = persisted;

        if (chatId == 0)
        {
            _logger.LogInformation("Prompts auto-commit skipped: no finished chat recorded yet");
            return;
        }

        await _autocommitService.CommitAsync(chatId, "Prompts dispatch");
    }

    private async Task<PromptItem?> PickOffPeakItemAsync(List<PromptItem> items)
    {
        // Drain preference: start with the latest prompt (end of the list).
        // Skip items whose model is in peak hours — try the next item up.
        for (var i = items.Count - 1; i >= 0; i--)
        {
            var candidate = items[i];
            if (!await IsModelInPeakHoursAsync(candidate))
                return candidate;
        }
        return null;
    }

    private async Task<bool> IsModelInPeakHoursAsync(PromptItem item)
    {
        var variables = _modelService.ResolveVariables(await ResolveItemModelAsync(item));
        variables.TryGetValue("MODEL_PEAK_HOURS", out var peakHours);
        variables.TryGetValue("MODEL_PEAK_DAYS", out var peakDays);

        return PeakHours.IsInPeakPeriod(peakHours, peakDays, DateTime.UtcNow);
    }

    private async Task<string?> ResolveItemModelAsync(PromptItem item)
    {
        // An item's own model overrides the global selection; the same resolution feeds both the
        // peak check and the created chat, so they agree.
        return !string.IsNullOrWhiteSpace(item.Model)
            ? item.Model.Trim()
            : (await _settingsService.GetSettingAsync("selectedModel"))?.ToString();
    }

    private async Task<int> GetOrCreateChatForItemAsync(PromptItem item, string title, List<int> busyChatIds)
    {
        // The item's skill wins; otherwise the globally selected skill is resolved.
        var skill = !string.IsNullOrWhiteSpace(item.Skill)
            ? ChatSkills.Resolve(item.Skill)
            : ChatSkills.Resolve((await _settingsService.GetSettingAsync("selectedSkill"))?.ToString());

        var model = await ResolveItemModelAsync(item);

        // A prompt launched with a previous prompt's identical model/skill may reuse that
        // freshly created, still empty chat instead of spawning another one. Skips chats
        // currently running or already claimed by another in-flight launch.
        var emptyChatId = _chatService.TryReuseEmptyChat(model, skill, busyChatIds);
        if (emptyChatId.HasValue)
        {
            _logger.LogInformation("Reusing fresh empty chat {ChatId} for dispatched prompt", emptyChatId.Value);
            return emptyChatId.Value;
        }

        var chat = new Chat
        {
            SessionId = null,
            Title = title,
            Model = model,
            Skill = skill,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
            Messages = []
        };

        return _chatService.CreateChat(chat);
    }

    private static string DeriveTitle(string text, int maxLength)
    {
        // Only the first line is used, with whitespace runs collapsed to single spaces; with
        // maxLength 10, "Fix  the build\nmore" gives "Fix the bu".
        var firstLine = text.Split('\n').FirstOrDefault() ?? "";
        var cleaned = System.Text.RegularExpressions.Regex.Replace(firstLine, @"\s+", " ").Trim();
        if (cleaned.Length == 0)
            return "untitled".Translate();
        return cleaned.Length <= maxLength ? cleaned : cleaned.Substring(0, maxLength);
    }

    private List<PromptItem>? ParseItems(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            // The options are shared with serialisation, so rows written back keep camelCase names
            // and reading ignores case.
            return JsonSerializer.Deserialize<List<PromptItem>>(json, ItemJsonOptions);
        }
        catch (JsonException ex)
        {
            _logger.LogError(ex, "Failed to parse promptsItems setting");
            return null;
        }
    }

    private static int ClampInt(string? value, int defaultValue, int min, int max)
    {
        // Non-numeric or missing values take the default; numbers outside the range are pinned, so
        // 0 becomes min and 99999 becomes max.
        if (!int.TryParse(value, out var parsed))
            return defaultValue;
        return Math.Max(min, Math.Min(max, parsed));
    }
}
