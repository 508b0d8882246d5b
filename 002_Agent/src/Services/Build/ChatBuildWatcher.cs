namespace Agent.Services.Build;

using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using Agent.Services.AgentBackends;
using Microsoft.Extensions.Logging;

/// <summary>
/// Service that watches for idle state and triggers chat builds when clean.
/// </summary>
public class ChatBuildWatcher : IDisposable, Microsoft.Extensions.Hosting.IHostedService
{
    private readonly BuildService _buildService;
    private readonly ChatService _chatService;
    private readonly AgentBackendManager _claudeCodeInstanceManager;
    private readonly MessageQueueProcessingService _messageQueueProcessingService;
    private readonly ProjectSettingsService _projectSettingsService;
    private readonly Agent.Services.Deploy.DeployService _deployService;
    private readonly ILogger<ChatBuildWatcher> _logger;

    // Timer for periodic clean state checking when watching for chat build completion
    private System.Timers.Timer? _chatWatchTimer;
    /// <summary>
    /// Polling interval while waiting for a clean state; each tick awaits the queue count and
    /// probes every active chat's process, so a shorter interval means more of that work per
    /// second.
    /// </summary>
    private const int CleanStateCheckIntervalMs = 3000; // 3 seconds
    /// <summary>
    /// Volatile because timer ticks run on thread-pool threads and completion events can arrive
    /// from other threads; it is read and written under _chatWatchTimerLock with the timer itself.
    /// </summary>
    private volatile bool _chatWatchTimerActive;
    private readonly object _chatWatchTimerLock = new object();

    public ChatBuildWatcher(
        BuildService buildService,
        ChatService chatService,
        AgentBackendManager claudeCodeInstanceManager,
        MessageQueueProcessingService messageQueueProcessingService,
        ProjectSettingsService projectSettingsService,
        Agent.Services.Deploy.DeployService deployService,
        ILogger<ChatBuildWatcher> logger)
    {
        _buildService = buildService;
        _chatService = chatService;
        _claudeCodeInstanceManager = claudeCodeInstanceManager;
        _messageQueueProcessingService = messageQueueProcessingService;
        _projectSettingsService = projectSettingsService;
        _deployService = deployService;
        _logger = logger;

        // Subscribe to AgentBackendManager's processing state changes
        _claudeCodeInstanceManager.OnProcessingStateChanged += OnProcessingStateChanged;
    }

    /// <summary>
    /// Hosted only so that it is constructed at startup: the constructor subscribes to chat completions.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Stops the timer before unsubscribing. A tick already in flight may still finish and trigger
    /// builds after this returns.
    /// </summary>
    public void Dispose()
    {
        StopChatWatchTimer();
        _claudeCodeInstanceManager.OnProcessingStateChanged -= OnProcessingStateChanged;
    }

    /// <summary>
    /// Event handler for AgentBackendManager processing state changes.
    /// </summary>
    private void OnProcessingStateChanged(int chatId, bool isProcessing)
    {
        // Only react when processing completes (not when it starts)
        if (isProcessing)
        {
            return;
        }

        // Exceptions are caught here so a failure in completion handling never reaches
        // AgentBackendManager, which raised the event.
        try
        {
            OnUserChatCompleted(chatId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in OnUserChatCompleted for chat {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Called when a chat's processing completes.
    /// Only triggers chat watch timer for user-initiated chats, not sub-agent chats.
    /// </summary>
    private void OnUserChatCompleted(int chatId)
    {
        // A chat id with no stored chat is ignored, so neither the transcript save nor the timer
        // start happens for it.
        var chat = _chatService.GetChatById(chatId);
        if (chat == null)
        {
            _logger.LogDebug("Chat {ChatId} not found, skipping chat build trigger", chatId);
            return;
        }

        // Skip sub-agent chats (they have ParentChatId set)
        if (chat.ParentChatId.HasValue)
        {
            _logger.LogDebug("Chat {ChatId} is a subagent chat (ParentChatId={ParentId}), skipping", chatId, chat.ParentChatId);
            return;
        }

        // Everything below runs on every user-chat completion, even when a watch timer is already
        // running; only the timer start is idempotent.
        _logger.LogInformation("User chat {ChatId} completed, starting chat watch timer", chatId);

        // Save chat transcript as markdown for all builds to use
        try
        {
            // The transcript is written before any build can be scheduled, so chat-watch builds
            // see the latest conversation. A failed save is only logged and the timer still
            // starts.
            _chatService.SaveChatAsMarkdown(chatId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save chat {ChatId} as markdown for build transcript", chatId);
        }

        // Notify deploy services that this chat has completed
        try
        {
            // A deploy notification failure is logged and does not stop the watch timer from
            // starting.
            _deployService.NotifyDeploysOfChatCompletion();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error notifying deploys of chat completion for chat {ChatId}", chatId);
        }

        StartChatWatchTimer();
    }

    /// <summary>
    /// Start the timer for chat build watching (idempotent).
    /// </summary>
    private void StartChatWatchTimer()
    {
        lock (_chatWatchTimerLock)
        {
            // A second completion while the timer is already running does not reset or restart it; the
            // running timer keeps its original schedule.
            if (_chatWatchTimerActive)
            {
                _logger.LogDebug("Chat watch timer already active, skipping start");
                return;
            }

            _chatWatchTimerActive = true;
            _chatWatchTimer = new System.Timers.Timer(CleanStateCheckIntervalMs);
            _chatWatchTimer.Elapsed += OnChatWatchTimerElapsed;
            // AutoReset keeps the timer firing every interval until a clean state is seen, and it is
            // stopped then.
            _chatWatchTimer.AutoReset = true;
            _logger.LogInformation("Chat watch timer started (interval: {Interval}ms)", CleanStateCheckIntervalMs);
            _chatWatchTimer.Start();
        }
    }

    /// <summary>
    /// Stop the timer and cleanup.
    /// </summary>
    private void StopChatWatchTimer()
    {
        lock (_chatWatchTimerLock)
        {
            if (!_chatWatchTimerActive)
            {
                return;
            }

            // The flag is cleared together with the timer under the lock, so a later completion can
            // start a fresh timer once this returns.
            _chatWatchTimerActive = false;
            _chatWatchTimer?.Stop();
            _chatWatchTimer?.Dispose();
            _chatWatchTimer = null;
            _logger.LogInformation("Chat watch timer stopped");
        }
    }

    /// <summary>
    /// Timer callback that checks if system is clean and triggers builds.
    /// </summary>
    private async void OnChatWatchTimerElapsed(object? sender, ElapsedEventArgs e)
    {
        try
        {
            // Ticks can overlap when this check takes longer than 3 seconds, so two ticks may both
            // see a clean state; TriggerChatWatchBuilds skips builds already waiting or running.
            var isClean = await IsCleanStateAsync();
            if (!isClean)
            {
                return;
            }

            _logger.LogInformation("Clean state confirmed, triggering chat watch builds");
            // The timer is stopped before builds are triggered, so the builds' own running state
            // cannot hold the watcher in a loop. The next user-chat completion starts it again.
            StopChatWatchTimer();
            TriggerChatWatchBuilds();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in chat watch timer elapsed callback");
        }
    }

    /// <summary>
    /// Check if system is in a clean state.
    /// </summary>
    private async Task<bool> IsCleanStateAsync()
    {
        // Check 1: Empty queue
        var totalQueued = await _messageQueueProcessingService.GetTotalQueuedMessagesAsync();
        if (totalQueued > 0)
        {
            _logger.LogDebug("System not clean: {Count} messages in queue", totalQueued);
            return false;
        }

        // Check 2: No Claude processes actually running
        var activeChatIds = _claudeCodeInstanceManager.GetActiveChatIds().ToList();
        // A chat whose process probe throws is treated as not running and does not block the clean
        // state.
        foreach (var chatId in activeChatIds)
        {
            try
            {
                if (_claudeCodeInstanceManager.IsProcessActuallyRunning(chatId))
                {
                    _logger.LogDebug("System not clean: Claude Code process still running for chat {ChatId}", chatId);
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Error checking process for chat {ChatId}", chatId);
            }
        }

        // Check 3: autofix config criteria — delay over, not running, conditions not met
        if (HasUnresolvedAutofixIssues(out var reason))
        {
            _logger.LogDebug("System not clean: {Reason}", reason);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Check if any build with autofix condition not met is blocking chat-watch.
    /// When autofix is set and not met, build is still active (waiting for delay or running).
    /// Only when autofix condition IS met can chat-watch proceed.
    /// </summary>
    private bool HasUnresolvedAutofixIssues(out string reason)
    {
        var buildManagers = _buildService.GetBuildManagers();
        var buildDir = BrandService.GetConfigFilePath(_projectSettingsService.GetProjectRoot(), "build");

        foreach (var kvp in buildManagers)
        {
            var buildManager = kvp.Value;
            var config = buildManager.GetBuildConfiguration();
            // A missing Autofix value counts as "always", the strictest level, blocking on errors
            // or warnings. ValidationBuildManager reports "never" and so is never checked here.
            var autofix = config.Autofix ?? "always";

            if (autofix == "never")
            {
                continue;
            }

            // Check builds that are waiting for delay or currently running — always blocking
            if (buildManager.IsRunning || buildManager.IsWaitingForDelay)
            {
                reason = $"build '{buildManager.Name}' is {GetBuildState(buildManager)}";
                return true;
            }

            // Build has finished — check if autofix condition is met
            // If not met: chat-watch waits
            // If met: build has done its work, chat-watch can proceed
            var errorCount = ParseIssueCount(Path.Combine(buildDir, $"{buildManager.Name}.errors.txt"));
            // The counts come from the report files the builds write; a missing or empty file
            // counts as zero issues.
            var warningCount = ParseIssueCount(Path.Combine(buildDir, $"{buildManager.Name}.warnings.txt"));

            // "errors" ignores warnings: 0 errors and 5 warnings does not block. Any other value
            // besides the four named ones never blocks.
            if (autofix == "errors" && errorCount > 0)
            {
                reason = $"build '{buildManager.Name}' has {errorCount} error(s) (autofix: errors)";
                return true;
            }

            if ((autofix == "warnings" || autofix == "always") && (errorCount > 0 || warningCount > 0))
            {
                reason = $"build '{buildManager.Name}' has {errorCount} error(s) and {warningCount} warning(s) (autofix: {autofix})";
                return true;
            }
        }

        // reason is only meaningful when the method returns true.
        reason = null!;
        return false;
    }

    private static string GetBuildState(BuildManager buildManager)
    {
        if (buildManager.IsRunning && buildManager.IsWaitingForDelay)
        {
            return "running and waiting";
        }
        if (buildManager.IsRunning)
        {
            return "running";
        }
        return "waiting for delay";
    }

    /// <summary>
    /// Any read or parse failure returns 0, so an unreadable report never blocks chat-watch.
    /// </summary>
    private static int ParseIssueCount(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                return 0;
            }

            var content = File.ReadAllText(filePath).Trim();
            if (string.IsNullOrEmpty(content))
            {
                return 0;
            }

            // Format: "N errors\n..." or "N warnings\n..." or just text
            var firstLine = content.Split('\n')[0].Trim();
            var parts = firstLine.Split(' ');
            // Reads the leading count from the "N errors" / "N warnings" header, e.g. "3
            // errors\n..." gives 3, and "0 errors" gives 0, which does not block.
            if (parts.Length >= 2 && int.TryParse(parts[0], out var count))
            {
                return count;
            }

            // A non-empty file without a numeric header counts as one issue, so free-form text
            // still blocks.
            return content.Length > 0 ? 1 : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Trigger builds configured with watch_for chat via BuildService with the configured delay.
    /// </summary>
    private void TriggerChatWatchBuilds()
    {
        var buildManagers = _buildService.GetBuildManagers();
        
        foreach (var buildManager in buildManagers.Values)
        {
            var config = buildManager.GetBuildConfiguration();

            // Check if this build is configured to watch chat completion
            if (buildManager.IsChatWatch())
            {
                // Skip if this build is already waiting or running
                if (buildManager.IsRunning || buildManager.IsWaitingForDelay)
                {
                    _logger.LogDebug("Chat build '{Name}' is {State}, skipping", buildManager.Name, GetBuildState(buildManager));
                    continue;
                }

                _logger.LogInformation("Triggering chat build '{Name}'", buildManager.Name);
                
                // Mark build as waiting for delay
                buildManager.SetWaitingForDelay(true);
                
                // Schedule build with configured delay
                var delayMs = config.Delay * 1000;
                // Fire-and-forget: nothing awaits this task, and an exception from
                // TriggerBuildPublic is not observed here.
                Task.Delay(delayMs).ContinueWith(_ =>
                {
                    _buildService.TriggerBuildPublic(buildManager.Name);
                });
            }
        }
    }
}
