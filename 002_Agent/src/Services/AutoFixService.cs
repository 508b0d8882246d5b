/*
 * Runs a hosted background loop that, while the autoFixMode setting is on, picks one build with
 * errors or warnings and queues its log as a fix request in the most recent chat. A timer drives
 * each pass: a tick checks the setting, then skips while prompts auto-send still has queued items
 * or any backend instance process is alive. Otherwise build state comes from BuildService through
 * a fresh scope, and result files are read from the build config directory. Builds are filtered by
 * autofix mode, running state and watched parent builds, and the worst one gets a truncated log
 * message. Public methods toggle the mode, run a pass on demand, and stop or remove backend
 * instances.
 */
using Microsoft.AspNetCore.SignalR;
using System.Text.Json;
using Agent.Hubs;
using Agent.Models;
using Agent.Data;
using Agent.DTOs;
using Agent.Services.Build;
using Agent.Services.AgentBackends;
using Agent.Services.YandexDisk;

namespace Agent.Services
{
    /// <summary>
    /// The timer is the only state kept between passes; build lists, counts and chat targets are
    /// rebuilt from services and files on every pass.
    /// </summary>
    public class AutoFixService : BackgroundService
    {
        /// <summary>
        /// Cap on non-empty log lines sent in one autofix message; a build with 250 error lines
        /// sends only its first 100 non-empty lines.
        /// </summary>
        private const int MaxItemsPerBatch = 100;
        private readonly ChatService _chatService;
        /// <summary>
        /// Tracks backend instances per chat id. It is used to block automation while any instance
        /// process is alive, and by the public methods to stop or remove instances.
        /// </summary>
        private readonly AgentBackendManager _claudeCodeInstanceManager;
        private readonly SettingsService _settingsService;
        private readonly IHubContext<SvelteChatHub> _hubContext;
        private readonly ILogger<AutoFixService> _logger;
        /// <summary>
        /// Builds, settings, queue and broadcast services are resolved from a new scope on each use
        /// rather than injected into the constructor.
        /// </summary>
        private readonly IServiceScopeFactory _scopeFactory;
        
        // Timer for polling builds and invoking automation
        private readonly System.Timers.Timer _timer;

        public AutoFixService(
            ChatService chatService,
            AgentBackendManager claudeCodeInstanceManager,
            SettingsService settingsService,
            IHubContext<SvelteChatHub> hubContext,
            ILogger<AutoFixService> logger,
            IServiceScopeFactory scopeFactory)
        {
            _chatService = chatService;
            _claudeCodeInstanceManager = claudeCodeInstanceManager;
            _settingsService = settingsService;
            _hubContext = hubContext;
            _logger = logger;
            _scopeFactory = scopeFactory;
            
            // Initialize timer
            _timer = new System.Timers.Timer();
            // Every tick runs OnTimerElapsed, and with AutoReset true it keeps firing at the
            // current Interval until StopAsync stops it. Interval is assigned in
            // ConfigureTimerAsync before Start and changed later by SetEnabledAsync.
            _timer.Elapsed += OnTimerElapsed;
            _timer.AutoReset = true;
        }

        /// <summary>
        /// Configures and starts the timer once, then only waits; the polling work happens in
        /// OnTimerElapsed on timer threads, not in this loop.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("AutoFixService started");
            
            // Load settings and configure timer
            await ConfigureTimerAsync();
            
            // Start the timer
            _timer.Start();
            
            // Keep the service running until cancellation
            while (!stoppingToken.IsCancellationRequested)
            {
                // The loop only keeps ExecuteAsync pending so the host treats the service as
                // running; cancelling stoppingToken ends the delay.
                await Task.Delay(1000, stoppingToken); // Check every second if service should stop
            }
            
            _logger.LogInformation("AutoFixService stopped");
        }

        /// <summary>
        /// The setting is re-read on every tick, so switching autoFixMode off stops processing from
        /// the next tick even though the timer keeps firing. The catch keeps exceptions from
        /// escaping an async void handler, where no caller could observe them.
        /// </summary>
        private async void OnTimerElapsed(object? sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                var isEnabled = await IsAutomationEnabled();
                if (!isEnabled)
                {
                    return;
                }

                await ProcessBuildsWithIssuesAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in automation timer callback");
            }
        }

        /// <summary>
        /// Called once from ExecuteAsync before Start. While automation is off the timer still
        /// ticks every 1000 ms and each tick re-reads the setting, so a change to autoFixMode made
        /// outside SetEnabledAsync is picked up at that pace. When on, TimerIntervalMs is whatever
        /// AutoFixSettings initializes it to, because GetAutoFixSettings does not set it.
        /// </summary>
        private async Task ConfigureTimerAsync()
        {
            var isEnabled = await IsAutomationEnabled();
            var settings = await GetAutoFixSettings();
            
            _timer.Interval = isEnabled ? settings.TimerIntervalMs : 1000; // Fixed 1 second when disabled
            
            _logger.LogInformation("Timer configured with {Interval}ms interval (automation enabled: {Enabled})", 
                _timer.Interval, isEnabled);
        }

        /// <summary>
        /// Stops and disposes the timer before base.StopAsync cancels ExecuteAsync, so no new tick
        /// starts a pass during shutdown.
        /// </summary>
        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Stopping AutomateService");
            _timer?.Stop();
            _timer?.Dispose();
            
            await base.StopAsync(cancellationToken);
        }

        /// <summary>
        /// Reads the persisted autoFixMode flag, defaulting to false when unset; a failure in the
        /// settings store also yields false, so store errors leave automation off.
        /// </summary>
        private async Task<bool> IsAutomationEnabled()
        {
            try
            {
                return await _settingsService.GetBoolSettingAsync("autoFixMode", false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to check automation mode, defaulting to false");
                return false;
            }
        }

        /// <summary>
        /// Builds a new settings object on every call; only IsEnabled reflects stored state, and
        /// the other values are fixed here or left at their defaults.
        /// </summary>
        private async Task<AutoFixSettings> GetAutoFixSettings()
        {
            return new AutoFixSettings 
            { 
                IsEnabled = await IsAutomationEnabled(),
                MaxConcurrentAutomationChats = 1,
                EnabledByDefault = false
            };
        }

        /// <summary>
        /// Returns true when at least one tracked instance has a live process. Ids listed as active
        /// whose process has exited, or whose check throws, are not counted and never block
        /// automation; three active ids with one live process give true, three with none give
        /// false.
        /// </summary>
        private Task<bool> HasActiveClaudeCodeInstancesAsync()
        {
            var activeChatIds = _claudeCodeInstanceManager.GetActiveChatIds().ToList();
            
            // Count only instances that are actually running (not zombie instances)
            var actuallyRunningCount = 0;
            foreach (var chatId in activeChatIds)
            {
                if (IsProcessActuallyRunning(chatId))
                {
                    actuallyRunningCount++;
                }
            }
            
            return Task.FromResult(actuallyRunningCount > 0);
        }

        /// <summary>
        /// Wraps the manager's process check so a failure for one chat counts as not running
        /// instead of aborting the caller's loop; both the busy check and
        /// ForceCleanupStaleInstancesAsync depend on this.
        /// </summary>
        private bool IsProcessActuallyRunning(int chatId)
        {
            try
            {
                return _claudeCodeInstanceManager.IsProcessActuallyRunning(chatId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking if process is actually running for chat {ChatId}", chatId);
                return false;
            }
        }

        /// <summary>
        /// Reports whether prompts auto-send still has work queued, in which case a pass does
        /// nothing. It is busy only when promptsAutoFixDisabledUntilDone (default true) and
        /// promptsAutoSend (default false) are both on and promptsItems parses as a non-empty JSON
        /// array.
        /// </summary>
        private async Task<bool> IsPromptsAutoSendQueueBusyAsync()
        {
            try
            {
                var shouldWaitForPromptsAutoSend = await _settingsService.GetBoolSettingAsync("promptsAutoFixDisabledUntilDone", true);
                if (!shouldWaitForPromptsAutoSend)
                {
                    return false;
                }

                var autoSendEnabled = await _settingsService.GetBoolSettingAsync("promptsAutoSend", false);
                if (!autoSendEnabled)
                {
                    return false;
                }

                // A stored array with one or more elements counts as busy; an empty array, a JSON
                // object, blank text or text that is not valid JSON all count as idle.
                var promptsJson = await _settingsService.GetSettingAsync("promptsItems");
                var promptsText = promptsJson?.ToString();
                if (string.IsNullOrWhiteSpace(promptsText))
                {
                    return false;
                }

                using var promptDoc = JsonDocument.Parse(promptsText);
                return promptDoc.RootElement.ValueKind == JsonValueKind.Array && promptDoc.RootElement.GetArrayLength() > 0;
            }
            catch (JsonException)
            {
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to check prompts AutoSend queue state");
                return false;
            }
        }

        /// <summary>
        /// One automation pass, called from timer ticks, SetEnabledAsync and
        /// ManualTriggerProcessing. It walks builds in UI order, keeps idle eligible builds that
        /// have issues, picks one, and sends at most one message per pass. Any exception is logged
        /// as a warning and ends the pass.
        /// </summary>
        private async Task ProcessBuildsWithIssuesAsync()
        {
            try
            {
                // Skip building automation if Prompts AutoSend still has queue items left.
                if (await IsPromptsAutoSendQueueBusyAsync())
                {
                    return;
                }

                // Skip if any Claude Code instances are currently running (across all chats)
                if (await HasActiveClaudeCodeInstancesAsync())
                {
                    return;
                }

                // Build state and result files are re-read on every pass; nothing from an earlier
                // pass is reused.
                var builds = await GetBuildsInUIOrderAsync();

                var filteredBuilds = new List<BuildDto>();
                
                foreach (var build in builds)
                {
                    // A build with no Autofix value is treated as "always".
                    var mode = build.Autofix ?? "always";

                    // Mode filter: "never" excludes the build, "errors" needs errors, and
                    // "warnings", "always" or any unknown mode pass. The count check below still
                    // drops builds with nothing to fix.
                    if (!ShouldParticipateInAutofix(mode, build.ErrorCount, build.WarningCount))
                    {
                        continue;
                    }
                    
                    // Skip if build is currently running (manually or otherwise)
                    if (build.IsRunning)
                    {
                        continue;
                    }
                    
                    // Skip if build is waiting for delay (not actually running yet)
                    if (build.IsWaitingForDelay)
                    {
                        continue;
                    }
                    
                    // Skip if any build this one watches is still active or waiting
                    if (AreDependentBuildsStillActive(build.Name))
                    {
                        continue;
                    }
                    
                    // Counts come only from the leading "N errors" or "N warnings" header of the
                    // result files. A build whose file lacks that header keeps a count of 0 and is
                    // never selected here, even though LoadBuildResultsAsync marks it Failed or
                    // Warning.
                    if (build.ErrorCount > 0 || build.WarningCount > 0)
                    {
                        filteredBuilds.Add(build);
                    }
                }

                // Builds with errors rank above warning-only builds, then by the larger relevant
                // count. With A at 3 errors, B at 7 errors and C at 20 warnings, B is chosen; if
                // only C and D (5 warnings) remain, C wins. Ties keep UI order because LINQ
                // ordering is stable.
                var selectedBuild = filteredBuilds
                    .OrderByDescending(b => b.ErrorCount > 0)
                    .ThenByDescending(b => b.ErrorCount > 0 ? b.ErrorCount : b.WarningCount)
                    .FirstOrDefault();

                if (selectedBuild != null)
                {
                    // Errors take precedence: a build with both errors and warnings gets only the
                    // error message in this pass.
                    if (selectedBuild.ErrorCount > 0)
                    {
                        await CreateErrorAutomationChatAsync(selectedBuild);
                    }
                    else if (selectedBuild.WarningCount > 0)
                    {
                        await CreateWarningAutomationChatAsync(selectedBuild);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to process builds with issues");
            }
        }

        /// <summary>
        /// Returns builds in the order from BuildSettingsService.GetBuildOrder, then any builds not
        /// named there in their original order; without that service it sorts by name. A failure
        /// returns an empty list, so the pass selects nothing.
        /// </summary>
        private async Task<List<BuildDto>> GetBuildsInUIOrderAsync()
        {
            try
            {
                var buildList = await GetBuildListAsync();

                // Sort by the same order as the UI (build order from BuildSettingsService)
                using var scope = _scopeFactory.CreateScope();
                var buildSettingsService = scope.ServiceProvider.GetService<BuildSettingsService>();
                
                if (buildSettingsService != null)
                {
                    var buildOrder = buildSettingsService.GetBuildOrder();
                    var orderedBuilds = new List<BuildDto>();
                    
                    // Sort by the build order
                    foreach (var buildName in buildOrder)
                    {
                        // Names in the order that match no current build are skipped; a name
                        // listed twice adds the same build twice.
                        var build = buildList.Builds.FirstOrDefault(b => b.Name == buildName);
                        if (build != null)
                        {
                            orderedBuilds.Add(build);
                        }
                    }
                    
                    // Add any builds not in the order at the end
                    var remainingBuilds = buildList.Builds.Where(b => !orderedBuilds.Contains(b));
                    orderedBuilds.AddRange(remainingBuilds);
                    
                    return orderedBuilds;
                }
                
                // Fallback to alphabetical order
                return buildList.Builds.OrderBy(b => b.Name).ToList();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to get builds in UI order");
                return new List<BuildDto>();
            }
        }

        /// <summary>
        /// Collects a BuildDto for each configured build, leaving out those for which
        /// GetBuildDtoAsync returns null. If BuildService or BuildSettingsService cannot be
        /// resolved, the result holds an empty list and the other fields keep their defaults.
        /// </summary>
        private async Task<BuildListDto> GetBuildListAsync()
        {
            // Create a scope to access the BuildService and related services
            using var scope = _scopeFactory.CreateScope();
            
            var buildService = scope.ServiceProvider.GetService<BuildService>();
            var buildSettingsService = scope.ServiceProvider.GetService<BuildSettingsService>();
            
            if (buildService != null && buildSettingsService != null)
            {
                // Get real build data from BuildService
                var builds = new List<BuildDto>();
                var buildConfigurations = buildService.GetBuildConfigurations();
                
                foreach (var config in buildConfigurations)
                {
                    var buildDto = await GetBuildDtoAsync(config.Key, buildService);
                    if (buildDto != null)
                    {
                        builds.Add(buildDto);
                    }
                }

                return new BuildListDto
                {
                    Builds = builds,
                    TotalCount = builds.Count,
                    RunningCount = builds.Count(b => b.IsRunning)
                };
            }

            // Return empty dto when services are unavailable.
            return new BuildListDto
            {
                Builds = new List<BuildDto>()
            };
        }

        /// <summary>
        /// Returns true when the build watches parent builds and at least one parent is running or
        /// waiting for its delay, holding the child back until its parents settle. A missing
        /// BuildService, an unknown build, no watched parents, unknown parent names or any
        /// exception give false, so these cases never block autofix.
        /// </summary>
        private bool AreDependentBuildsStillActive(string buildName)
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var buildService = scope.ServiceProvider.GetService<BuildService>();
                
                if (buildService == null)
                {
                    _logger.LogWarning("BuildService not available for dependency check");
                    return false;
                }

                var buildManagers = buildService.GetBuildManagers();
                if (!buildManagers.TryGetValue(buildName, out var buildManager))
                {
                    _logger.LogDebug("Build manager not found for {BuildName}", buildName);
                    return false;
                }

                // Check if this build has build-in-watch parents
                if (!buildManager.HasParentBuildInWatch())
                {
                    _logger.LogDebug("Build {BuildName} does not watch other builds", buildName);
                    return false;
                }

                var parentBuildNames = buildManager.GetParentBuildNames();
                
                // Check if any of the dependent builds are still active or waiting
                foreach (var parentBuildName in parentBuildNames)
                {
                    if (buildManagers.TryGetValue(parentBuildName, out var parentBuildManager))
                    {
                        if (parentBuildManager.IsRunning || parentBuildManager.IsWaitingForDelay)
                        {
                            _logger.LogInformation("Build {BuildName} is waiting for parent build {ParentBuildName} (Running: {IsRunning}, Waiting: {IsWaiting})", 
                                buildName, parentBuildName, parentBuildManager.IsRunning, parentBuildManager.IsWaitingForDelay);
                            return true;
                        }
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error checking dependent build status for {BuildName}", buildName);
                return false;
            }
        }

        /// <summary>
        /// Builds a DTO from the live build info and the build's configuration. It returns null
        /// when there is no configuration or on any exception, which leaves that build out of the
        /// pass. For an idle or never-triggered build, the saved result files supply counts, text
        /// and status.
        /// </summary>
        private async Task<BuildDto?> GetBuildDtoAsync(string buildName, BuildService buildService)
        {
            try
            {
                var buildInfo = buildService.GetActiveBuild(buildName);
                var buildConfig = buildService.GetBuildConfiguration(buildName);

                if (buildConfig == null)
                {
                    return null;
                }

                // When buildInfo is null the build is Idle, with LastTrigger DateTime.MinValue and
                // no start or end time; otherwise LastTrigger becomes StartTime while running and
                // EndTime when not.
                var buildDto = new BuildDto
                {
                    Name = buildName,
                    Status = buildInfo?.IsRunning == true ? "Running" : "Idle",
                    IsRunning = buildInfo?.IsRunning ?? false,
                    LastTrigger = buildInfo?.LastTrigger ?? DateTime.MinValue,
                    StartTime = buildInfo?.IsRunning == true ? buildInfo.LastTrigger : (DateTime?)null,
                    EndTime = buildInfo?.IsRunning == false ? buildInfo.LastTrigger : (DateTime?)null,
                    Display = buildConfig.Display ?? "always",
                    Autofix = buildConfig.Autofix ?? "always"
                };

                // Get build results from file system if build is not running
                if (buildInfo?.IsRunning != true || buildInfo == null)
                {
                    // Running builds skip the file read, so their counts stay 0 and their Status
                    // stays Running; the IsRunning check in the pass excludes them anyway.
                    await LoadBuildResultsAsync(buildDto);
                }

                // Calculate duration if we have start and end times
                if (buildDto.StartTime.HasValue && buildDto.EndTime.HasValue)
                {
                    buildDto.Duration = (long)(buildDto.EndTime.Value - buildDto.StartTime.Value).TotalMilliseconds;
                }

                return buildDto;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating BuildDto for {BuildName}", buildName);
                return null;
            }
        }

        /// <summary>
        /// Reads the saved errors, warnings and output files for one build from the build config
        /// directory under the project root, then sets counts, text and Status. A missing file
        /// leaves its fields untouched. On any exception the DTO keeps whatever was set before the
        /// failure.
        /// </summary>
        private async Task LoadBuildResultsAsync(BuildDto buildDto)
        {
            try
            {
                // Build results are stored in the build config directory.
                var scope = _scopeFactory.CreateScope();
                var projectSettingsService = scope.ServiceProvider.GetRequiredService<ProjectSettingsService>();
                var projectPath = projectSettingsService.GetProjectRoot();
                var buildConfigDir = BrandService.GetConfigFilePath(projectPath, "build");
                
                var errorsFile = Path.Combine(buildConfigDir, $"{buildDto.Name}.errors.txt");
                var warningsFile = Path.Combine(buildConfigDir, $"{buildDto.Name}.warnings.txt");
                var outputFile = Path.Combine(buildConfigDir, $"{buildDto.Name}.output.txt");

                // Load errors
                if (File.Exists(errorsFile))
                {
                    var errorsContent = await File.ReadAllTextAsync(errorsFile);
                    // The split drops empty lines. The first remaining line is a header such as "3
                    // errors": its number becomes ErrorCount and the other lines become Errors. A
                    // file holding "3 errors", "A", a blank line and "B" gives ErrorCount 3 and
                    // Errors "A\nB".
                    var lines = errorsContent.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                    if (lines.Length > 0)
                    {
                        var firstLine = lines[0].Trim();
                        if (firstLine.EndsWith(" errors"))
                        {
                            // If the header ends in " errors" but the rest is not an integer, the
                            // count stays 0 while the header line is still removed from Errors.
                            if (int.TryParse(firstLine.Replace(" errors", ""), out var count))
                            {
                                buildDto.ErrorCount = count;
                            }
                            buildDto.Errors = string.Join('\n', lines.Skip(1));
                        }
                        else
                        {
                            // Without a header the whole file, blank lines included, becomes
                            // Errors and ErrorCount stays 0.
                            buildDto.Errors = errorsContent;
                        }
                    }
                    else
                    {
                        // A file that is empty or holds only newlines yields no error text.
                        buildDto.Errors = string.Empty;
                    }
                }

                // Load warnings
                if (File.Exists(warningsFile))
                {
                    var warningsContent = await File.ReadAllTextAsync(warningsFile);
                    var lines = warningsContent.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                    if (lines.Length > 0)
                    {
                        var firstLine = lines[0].Trim();
                        // Same header rule as for errors, with the " warnings" suffix; "2
                        // warnings" sets WarningCount to 2.
                        if (firstLine.EndsWith(" warnings"))
                        {
                            if (int.TryParse(firstLine.Replace(" warnings", ""), out var count))
                            {
                                buildDto.WarningCount = count;
                            }
                            buildDto.Warnings = string.Join('\n', lines.Skip(1));
                        }
                        else
                        {
                            buildDto.Warnings = warningsContent;
                        }
                    }
                    else
                    {
                        buildDto.Warnings = string.Empty;
                    }
                }

                // Load output
                if (File.Exists(outputFile))
                {
                    buildDto.Output = await File.ReadAllTextAsync(outputFile);
                }

                // Determine build status based on results
                if (buildDto.ErrorCount > 0 || !string.IsNullOrEmpty(buildDto.Errors))
                {
                    buildDto.Status = "Failed";
                }
                else if (buildDto.WarningCount > 0 || !string.IsNullOrEmpty(buildDto.Warnings))
                {
                    buildDto.Status = "Warning";
                }
                else if (!string.IsNullOrEmpty(buildDto.Output))
                {
                    buildDto.Status = "Success";
                }
                else
                {
                    buildDto.Status = "Idle";
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error loading build results for {BuildName}", buildDto.Name);
            }
        }

        /// <summary>
        /// Posts the build's errors, cut to MaxItemsPerBatch lines, into the chat from
        /// GetLastActiveChatId rather than a new chat. Returns that chat id, or -1 when there is no
        /// chat, the chat awaits a user answer, has a pending autoclick button, or already holds
        /// similar error content.
        /// </summary>
        private async Task<int> CreateErrorAutomationChatAsync(BuildDto build)
        {
            // Limit errors to batch size (first 100 items)
            var limitedErrors = LimitToBatchSize(build.Errors);

            // The log is wrapped in a fenced block tagged build.log; unlike the warning message,
            // no instruction text follows it.
            var errorMessage = "```build.log\n" + limitedErrors + "\n```";

            // Find an existing active chat to add the automation message to
            var chatId = GetLastActiveChatId();
            
            if (!chatId.HasValue)
            {
                _logger.LogWarning("No active chat found for automated error fix");
                return -1;
            }

            // Skip if a question dialog is pending — don't touch this chat
            if (_chatService.HasPendingUserQuestion(chatId.Value))
            {
                _logger.LogInformation("Skipping error autofix for chat {ChatId} — waiting for user answer", chatId);
                return -1;
            }

            // Skip if chat has a pending autoclick button
            if (_chatService.HasAutoclickButton(chatId.Value))
            {
                _logger.LogInformation("Skipping error autofix for chat {ChatId} — chat has a pending autoclick button", chatId);
                return -1;
            }

            // Check for similar content in recent messages
            if (_chatService.HasSimilarContentInRecentMessages(chatId.Value, build.Errors, isWarning: false))
            {
                _logger.LogInformation("Skipping duplicate error automation - same errors already in chat {ChatId}", chatId);
                return -1;
            }

            // The duplicate check compares the full, untruncated error text, so unchanged errors
            // add nothing while the similarity check matches. Clients get the autofixChatCreated
            // event before enqueueing, so they receive it even if enqueueing fails.
            _logger.LogInformation("Adding automated error fix to existing chat {ChatId}", chatId);

            // Notify all connected clients about the autofix chat
            await _hubContext.Clients.All.SendAsync("autofixChatCreated", new { chatId, buildName = build.Name, type = "errors" });
            
            // Send the error message to the existing chat
            try
            {
                // Enqueues the message with an empty third argument, then reads the chat's current
                // queue back and passes it to BroadcastQueuedMessagesUpdateAsync. A failure here
                // is logged and does not skip the disk log step or change the returned id.
                using var scope = _scopeFactory.CreateScope();
                var messageQueueProcessingService = scope.ServiceProvider.GetService<MessageQueueProcessingService>();
                var eventBroadcastService = scope.ServiceProvider.GetService<EventBroadcastService>();
                    
                if (messageQueueProcessingService != null)
                {
                    // Enqueue and force process the automation message
                    await messageQueueProcessingService.EnqueueMessageForceQueueAsync(chatId.Value, errorMessage, "");

                    // Broadcast queue update after enqueueing
                    var queuedMessages = await messageQueueProcessingService.GetQueuedMessagesAsync(chatId.Value);
                    await eventBroadcastService.BroadcastQueuedMessagesUpdateAsync(chatId.Value, queuedMessages);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to enqueue automation message for chat {ChatId}", chatId);
            }

            // Log autofix prompt to Yandex Disk
            try
            {
                // Also records the prompt through YandexDiskMonitorService when that service
                // resolves; a failure is logged at debug level only.
                var scope = _scopeFactory.CreateScope();
                var yandexDiskMonitorService = scope.ServiceProvider.GetService<YandexDiskMonitorService>();
                if (yandexDiskMonitorService != null)
                {
                    await yandexDiskMonitorService.LogAutofixPromptAsync(chatId.Value, errorMessage);
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to log autofix to Yandex Disk for chat {ChatId}", chatId.Value);
            }

            return chatId.Value;
        }

        /// <summary>
        /// Takes the first chat returned by GetChatList(false) as the target. A null or empty list,
        /// or an exception, gives null, which makes both create methods return -1.
        /// </summary>
        private int? GetLastActiveChatId()
        {
            try
            {
                var allChats = _chatService.GetChatList(false);
                if (allChats == null || allChats.Count == 0)
                {
                    _logger.LogWarning("No chats found in database");
                    return null;
                }

                var mostRecentChat = allChats.First();
                _logger.LogInformation("Found last active chat {ChatId}: {Title}", mostRecentChat.Id, mostRecentChat.Title);
                return mostRecentChat.Id;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get last active chat");
                return null;
            }
        }

        /// <summary>
        /// Same flow and skip rules as CreateErrorAutomationChatAsync, using the warnings text,
        /// isWarning: true for the duplicate check, and the event type "warnings".
        /// </summary>
        private async Task<int> CreateWarningAutomationChatAsync(BuildDto build)
        {
            // Limit warnings to batch size (first 100 items)
            var limitedWarnings = LimitToBatchSize(build.Warnings);

            // Unlike the error message, this one appends an explicit instruction after the fenced
            // log.
            var warningMessage = "```build.log\n" + limitedWarnings + "\n```\n\nfix warnings, don't ignore them";

            // Find an existing active chat to add the automation message to
            var chatId = GetLastActiveChatId();
            
            if (!chatId.HasValue)
            {
                _logger.LogWarning("No active chat found for automated warning fix");
                return -1;
            }

            // Skip if a question dialog is pending — don't touch this chat
            if (_chatService.HasPendingUserQuestion(chatId.Value))
            {
                _logger.LogInformation("Skipping warning autofix for chat {ChatId} — waiting for user answer", chatId);
                return -1;
            }

            // Skip if chat has a pending autoclick button
            if (_chatService.HasAutoclickButton(chatId.Value))
            {
                _logger.LogInformation("Skipping warning autofix for chat {ChatId} — chat has a pending autoclick button", chatId);
                return -1;
            }

            // Check for similar content in recent messages
            if (_chatService.HasSimilarContentInRecentMessages(chatId.Value, build.Warnings, isWarning: true))
            {
                _logger.LogInformation("Skipping duplicate warning automation - same warnings already in chat {ChatId}", chatId);
                return -1;
            }

            _logger.LogInformation("Adding automated warning fix to existing chat {ChatId}", chatId);

            // Notify all connected clients about the autofix chat
            await _hubContext.Clients.All.SendAsync("autofixChatCreated", new { chatId, buildName = build.Name, type = "warnings" });
            
            // Send the warning message to the existing chat
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var messageQueueProcessingService = scope.ServiceProvider.GetService<MessageQueueProcessingService>();
                var eventBroadcastService = scope.ServiceProvider.GetService<EventBroadcastService>();
                    
                if (messageQueueProcessingService != null)
                {
                    // Enqueue and force process the automation message
                    await messageQueueProcessingService.EnqueueMessageForceQueueAsync(chatId.Value, warningMessage, "");

                    // Broadcast queue update after enqueueing
                    var queuedMessages = await messageQueueProcessingService.GetQueuedMessagesAsync(chatId.Value);
                    await eventBroadcastService.BroadcastQueuedMessagesUpdateAsync(chatId.Value, queuedMessages);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to enqueue automation message for chat {ChatId}", chatId);
            }

            // Log autofix prompt to Yandex Disk
            try
            {
                var scope = _scopeFactory.CreateScope();
                var yandexDiskMonitorService = scope.ServiceProvider.GetService<YandexDiskMonitorService>();
                if (yandexDiskMonitorService != null)
                {
                    await yandexDiskMonitorService.LogAutofixPromptAsync(chatId.Value, warningMessage);
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to log autofix to Yandex Disk for chat {ChatId}", chatId.Value);
            }

            return chatId.Value;
        }

        /// <summary>
        /// A chat counts as automation when its title ends with "[automated]". An unknown id gives
        /// false, and any exception, such as from a null title, is logged and also gives false.
        /// </summary>
        private Task<bool> IsAutomationChatAsync(int chatId)
        {
            try
            {
                var chat = _chatService.GetChatById(chatId);
                if (chat == null)
                {
                    return Task.FromResult(false);
                }

                // Check if it's an automation chat by the naming convention
                return Task.FromResult(chat.Title.EndsWith("[automated]"));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to check if chat {ChatId} is an automation chat", chatId);
                return Task.FromResult(false);
            }
        }

        // Public methods for API access

        public async Task SetEnabledAsync(bool enabled)
        {
            // The value is persisted first, so every later tick's IsAutomationEnabled sees it.
            await _settingsService.SetSettingAsync("autoFixMode", enabled);
            
            // Reconfigure timer with new interval
            var settings = await GetAutoFixSettings();
            // Disabling sets the timer to 1000 ms, and enabling applies TimerIntervalMs from
            // AutoFixSettings; the change applies to the timer that is already running.
            _timer.Interval = enabled ? settings.TimerIntervalMs : 1000; // Fixed 1 second when disabled
            
            // Notify all connected clients about the automation status change
            await _hubContext.Clients.All.SendAsync("autofixStatusChanged", enabled);
            
            // If automation was just enabled, immediately process any builds with issues
            if (enabled)
            {
                _logger.LogInformation("Automation enabled - triggering immediate processing");
                // Runs one pass right away rather than waiting up to a full interval for the next
                // tick.
                await ProcessBuildsWithIssuesAsync();
            }
            
            _logger.LogInformation("Automation mode set to: {Enabled}, timer interval: {Interval}ms", enabled, _timer.Interval);
        }

        public async Task<bool> GetStatusAsync()
        {
            return await IsAutomationEnabled();
        }

        public async Task ManualTriggerProcessing()
        {
            await ProcessBuildsWithIssuesAsync();
        }

        public Task<int> ManuallyTriggerCompletedChatCheck()
        {
            return Task.FromResult(0);
        }

        /// <summary>
        /// Stops each tracked instance whose chat title marks it as automation; a failed stop is
        /// logged and the loop continues. Other chats and ids with no chat are left running.
        /// </summary>
        public async Task StopAllAutomationInstancesAsync()
        {
            var activeChatIds = _claudeCodeInstanceManager.GetActiveChatIds().ToList();
            
            foreach (var chatId in activeChatIds)
            {
                // Stop any instance that is an automation chat
                var isAutomationChat = await IsAutomationChatAsync(chatId);
                if (isAutomationChat)
                {
                    try
                    {
                        await _claudeCodeInstanceManager.StopInstanceAsync(chatId);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to stop automation chat instance {ChatId}", chatId);
                    }
                }
            }
        }

        /// <summary>
        /// Removes instances whose chat no longer exists (counted as stale) and instances whose
        /// chat exists but whose process is not running (counted as dead). It returns a summary
        /// such as "Cleaned up 1 stale + 2 dead process instances"; a removal that throws is logged
        /// and not counted.
        /// </summary>
        public Task<string> ForceCleanupStaleInstancesAsync()
        {
            var activeChatIds = _claudeCodeInstanceManager.GetActiveChatIds().ToList();
            var cleanedUp = 0;
            var cleanedUpDead = 0;

            foreach (var chatId in activeChatIds)
            {
                var chat = _chatService.GetChatById(chatId);
                var isActuallyRunning = IsProcessActuallyRunning(chatId);
                
                // Clean up if chat is not found OR if process is actually dead
                if (chat == null)
                {
                    try
                    {
                        _claudeCodeInstanceManager.RemoveInstance(chatId);
                        cleanedUp++;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to remove stale instance for chat {ChatId}", chatId);
                    }
                }
                else if (!isActuallyRunning)
                {
                    try
                    {
                        _claudeCodeInstanceManager.RemoveInstance(chatId);
                        cleanedUpDead++;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to remove dead process instance for chat {ChatId}", chatId);
                    }
                }
            }

            return Task.FromResult($"Cleaned up {cleanedUp} stale + {cleanedUpDead} dead process instances");
        }

        // Batching methods for autofix
        private string LimitToBatchSize(string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                return string.Empty;
            }

            // Split by lines and take first MaxItemsPerBatch items
            var lines = content.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length <= MaxItemsPerBatch)
            {
                return content;
            }

            _logger.LogInformation("Truncating autofix batch from {Total} to {Max} items", lines.Length, MaxItemsPerBatch);
            return string.Join('\n', lines.Take(MaxItemsPerBatch));
        }

        /// <summary>
        /// Unknown modes, including "always" and null mapped earlier to "always", fall through to
        /// true.
        /// </summary>
        private static bool ShouldParticipateInAutofix(string mode, int errorCount, int warningCount)
        {
            return mode switch
            {
                "never" => false,
                "errors" => errorCount > 0,
                "warnings" => errorCount > 0 || warningCount > 0,
                _ => true
            };
        }
    }
}
