using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Agent.Data;
using Agent.Services.AgentBackends;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Timer = System.Timers.Timer;

namespace Agent.Services.YandexDisk;

/// <summary>
/// Background service that monitors a Yandex.Disk folder for commands.
///
/// State machine:
///   Idle: scan chat subfolders for unprocessed .txt, otherwise poll root dir for .txt →
///         dequeue first → create chat, move .txt into chat subfolder, send prompt.
///   ProcessingChat: poll chat subfolder for stop → stop chat and go Idle,
///         poll subfolder for new .txt → if found, send next.
///   Autofix grace: after user prompt done, wait up to 30s for an autofix prompt
///         to arrive via LogAutofixPromptAsync(). Autofix work is merged into the
///         current prompt — root queue is NOT touched while waiting.
///   WaitingAutofixDone: autofix prompt was received, wait for it to finish
///         (same subfolder monitoring). After done → upload transcript → grace period again.
/// </summary>
public class YandexDiskMonitorService : BackgroundService
{
    private readonly YandexDiskService _diskService;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly EventBroadcastService _eventBroadcastService;
    private readonly ILogger<YandexDiskMonitorService> _logger;
    private readonly AgentBackendManager _instanceManager;

    private Timer? _timer;
    private Timer? _autofixGraceTimer;
    private int _tickRunning;
    private const int DefaultPollIntervalMs = 10_000;
    private const int AutofixGracePeriodMs = 30_000;

    // State machine — all mutations go through _stateLock
    private readonly Lock _stateLock = new();
    private QueueState _state = QueueState.Idle;
    private int? _activeChatId;
    private string? _rootFolder;
    private int _pollIntervalMs;

    // Track chatId → Yandex.Disk chat subfolder path
    private readonly ConcurrentDictionary<int, string> _chatFolderMap = new();

    // Track chatId → (mdDiskPath, promptTimestamp) for pending transcripts
    private readonly ConcurrentDictionary<int, (string mdPath, DateTime timestamp)> _pendingTranscripts = new();

    public YandexDiskMonitorService(
        YandexDiskService diskService,
        IServiceScopeFactory scopeFactory,
        EventBroadcastService eventBroadcastService,
        AgentBackendManager instanceManager,
        ILogger<YandexDiskMonitorService> logger)
    {
        _diskService = diskService;
        _scopeFactory = scopeFactory;
        _eventBroadcastService = eventBroadcastService;
        _instanceManager = instanceManager;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_diskService.IsEnabled)
        {
            _logger.LogInformation("Yandex Disk remote control is DISABLED — AGENT_YANDEX_DISK_TOKEN not set");
            return;
        }

        _rootFolder = Environment.GetEnvironmentVariable("AGENT_YANDEX_DISK_FOLDER");
        if (string.IsNullOrEmpty(_rootFolder)) _rootFolder = "app:/Yandex.Disk";

        var pollEnv = Environment.GetEnvironmentVariable("AGENT_YANDEX_DISK_POLL_INTERVAL");
        // Poll interval is read in seconds and stored in milliseconds; a missing, non-numeric,
        // zero or negative value falls back to 10 s. Example: "15" gives 15000 ms.
        _pollIntervalMs = int.TryParse(pollEnv, out var secs) && secs > 0 ? secs * 1000 : DefaultPollIntervalMs;

        _logger.LogInformation("Yandex Disk remote control ENABLED. Folder: {Folder}, Poll: {Interval}s",
            _rootFolder, _pollIntervalMs / 1000);

        // The root folder is created before the README, the state scan and the timer, so every
        // later listing has a target to read.
        await _diskService.CreateFolderAsync(_rootFolder);
        await EnsureReadmeAsync();

        // Initialize state from existing Yandex.Disk folders (recover after restart)
        await InitializeStateAsync();

        // Subscribe to chat processing completion
        _eventBroadcastService.OnProcessingStateChanged += OnProcessingStateChanged;

        // AutoReset is true, so a tick fires every interval even if the last one is still
        // awaiting; OnTimerElapsed skips a tick while the previous one is still running.
        _timer = new Timer(_pollIntervalMs);
        _timer.Elapsed += OnTimerElapsed;
        _timer.AutoReset = true;
        _timer.Start();

        _logger.LogInformation("Yandex Disk monitor started");

        // Keep service alive until cancellation
        while (!stoppingToken.IsCancellationRequested)
        {
            await Task.Delay(1000, stoppingToken);
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Unsubscribing first stops completion events from starting a new grace timer after it has
        // been disposed.
        _eventBroadcastService.OnProcessingStateChanged -= OnProcessingStateChanged;
        _timer?.Stop();
        _timer?.Dispose();
        _autofixGraceTimer?.Stop();
        _autofixGraceTimer?.Dispose();
        _chatFolderMap.Clear();
        _pendingTranscripts.Clear();
        _logger.LogInformation("Yandex Disk monitor stopped");
        await base.StopAsync(cancellationToken);
    }

    // ════════════════════════════════════════════════════
    // State machine tick
    // ════════════════════════════════════════════════════

    private async void OnTimerElapsed(object? sender, ElapsedEventArgs e)
    {
        if (Interlocked.Exchange(ref _tickRunning, 1) == 1) return;
        try
        {
            await ProcessStateMachineAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in Yandex Disk monitor state machine tick");
        }
        finally
        {
            Interlocked.Exchange(ref _tickRunning, 0);
        }
    }

    private async Task ProcessStateMachineAsync()
    {
        // _state is read outside _stateLock, so a completion event or the grace timer may change
        // it while a tick runs; each branch acts on the state seen at entry.
        switch (_state)
        {
            case QueueState.Idle:
                // Poll root folder for .txt files
            var rootListing = await _diskService.ListResourcesAsync(_rootFolder, 100);

            // Scan ALL chat subfolders for .txt files without .md (works even if queue file was consumed)
            var foundScan = await ScanAllChatSubfoldersAsync(rootListing);
            // Follow-up prompts in existing chat folders come before new root files, so a chat
            // gets its follow-ups before a new chat starts.
            if (foundScan) return; // State was updated to ProcessingChat, skip queue processing

            // No .txt in chat folders → process next root .txt file
            await TryProcessNextInQueueAsync(rootListing);
            break;

            case QueueState.ProcessingChat:
                // Poll chat subfolder for stop file and new prompts
                var chatFolderPath = _activeChatId.HasValue ? _chatFolderMap.GetValueOrDefault(_activeChatId.Value) : null;
                if (chatFolderPath != null)
                {
                    // One file listing serves both the stop check and the prompt scan, which saves
                    // an API call per tick.
                    var folderListing = await _diskService.ListFilesOnlyAsync(chatFolderPath, 100);

                    // Check for stop file
                    var foundStop = await CheckForStopFileAsync(chatFolderPath, _activeChatId!.Value, folderListing);
                    if (foundStop)
                    {
                        // _activeChatId is checked again under the lock because the grace timer or
                        // a completion event may have cleared it since the stop check began.
                        lock (_stateLock)
                        {
                            if (_activeChatId.HasValue)
                            {
                                _activeChatId = null;
                                _state = QueueState.Idle;
                            }
                        }
                        _logger.LogInformation("Chat processing stopped — returning to Idle");
                        break;
                    }

                    // Scan subfolder for new .md-less .txt files (in-chat queue)
                    await ScanActiveChatSubfolderAsync(folderListing);
                }
                break;

            case QueueState.WaitingAutofixGrace:
                // Also check for stop file in subfolder
                var waFolder = _activeChatId.HasValue ? _chatFolderMap.GetValueOrDefault(_activeChatId.Value) : null;
                if (waFolder != null)
                {
                    // In the grace states only the stop file is checked; new .txt files are left
                    // alone until the chat goes back to Idle or ProcessingChat.
                    var foundStopWa = await CheckForStopFileAsync(waFolder, _activeChatId!.Value);
                    if (foundStopWa)
                    {
                        lock (_stateLock)
                        {
                            if (_activeChatId.HasValue)
                            {
                                _activeChatId = null;
                                _state = QueueState.Idle;
                            }
                        }
                    }
                }
                break;

            case QueueState.WaitingAutofixDone:
                // Check for stop file in subfolder too
                var waDoneFolder = _activeChatId.HasValue ? _chatFolderMap.GetValueOrDefault(_activeChatId.Value) : null;
                if (waDoneFolder != null)
                {
                    var foundStopWd = await CheckForStopFileAsync(waDoneFolder, _activeChatId!.Value);
                    if (foundStopWd)
                    {
                        lock (_stateLock)
                        {
                            if (_activeChatId.HasValue)
                            {
                                _activeChatId = null;
                                _state = QueueState.Idle;
                            }
                        }
                    }
                }
                break;
        }
    }

    // ════════════════════════════════════════════════════
    // Phase 1: Scan ALL chat subfolders for unprocessed .txt (find .txt without .md)
    // Called from Idle state — works even if root queue file was accidentally consumed
    // ════════════════════════════════════════════════════

    private async Task<bool> ScanAllChatSubfoldersAsync(IReadOnlyList<DiskResource> rootListing)
    {
        // Only directories whose names parse as integers and are in the folder map are treated
        // as chat folders; other folders are skipped.
        var chatDirs = rootListing
            .Where(r => r.Type == "dir")
            .OrderByDescending(d => d.Modified) // most recent chat folders first
            .ToList();

        foreach (var dir in chatDirs)
        {
            var chatId = ParseChatIdFromFolderName(dir.Name);
            if (chatId == null || !_chatFolderMap.ContainsKey(chatId.Value)) continue;

            try
            {
                var subListing = await _diskService.ListFilesOnlyAsync(dir.Path, 100);

                // Check for stop file first (stops this chat)
                var stopFileCheck = subListing.FirstOrDefault(f => f.Name.Equals("stop", StringComparison.OrdinalIgnoreCase));
                // A stop file in a folder seen from Idle has no running chat to stop; it is
                // deleted (not permanently) and the folder is skipped for this tick. Any pending
                // .txt there is picked up on a later tick.
                if (stopFileCheck != null)
                {
                    _logger.LogDebug("Cleaning up stale stop file in {Path}", dir.Path);
                    await _diskService.DeleteResourceAsync(stopFileCheck.Path, permanently: false);
                    continue;
                }

                // Collect .md base names
                var mdNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var file in subListing)
                {
                    if (file.Name.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
                        mdNames.Add(file.Name);
                }

                // Find first .txt without matching .md
                DiskResource? unprocessedTxt = null;
                // Zero-byte .txt files are ignored, so a file still uploading or created empty is
                // not taken as a prompt.
                foreach (var file in subListing.Where(f => f.Name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) && f.Size > 0))
                {
                    var expectedMd = Path.ChangeExtension(file.Name, ".md");
                    // The prompt whose transcript is still pending for this chat is skipped, even
                    // if its .md is not yet listed, so it is not sent twice.
                    if (_pendingTranscripts.TryGetValue(chatId.Value, out var pending) && pending.mdPath == dir.Path + "/" + expectedMd)
                        continue;
                    if (!mdNames.Contains(expectedMd))
                    {
                        unprocessedTxt = file;
                        break;
                    }
                }

                if (unprocessedTxt == null) continue;

                // Re-activate this chat!
                var expectedMdName = Path.ChangeExtension(unprocessedTxt.Name, ".md");
                var mdPath = dir.Path + "/" + expectedMdName;

                // State is set to ProcessingChat before the prompt is sent, so the next tick
                // monitors this chat rather than dequeuing a root file.
                lock (_stateLock)
                {
                    _activeChatId = chatId;
                    _state = QueueState.ProcessingChat;
                }

                await SendSubfolderPromptAsync(unprocessedTxt.Path, mdPath, unprocessedTxt.Name, chatId.Value);
                _logger.LogInformation("Reactivated chat {ChatId} from Idle — follow-up prompt: {FileName}",
                    chatId, unprocessedTxt.Name);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to scan chat subfolder {Folder} for chat {ChatId}", dir.Path, chatId);
            }
        }
        // False tells the Idle branch that no chat was reactivated and the root queue may be
        // processed.
        return false;
    }

    // ════════════════════════════════════════════════════
    // Phase 2: Process first .txt in root folder (chat setup)
    // ════════════════════════════════════════════════════

    private async Task TryProcessNextInQueueAsync(IReadOnlyList<DiskResource> rootListing)
    {
        try
        {
            // Find .txt files in root folder, sorted alphabetically
            var txtFiles = rootListing
                .Where(f => f.Type == "file" && f.Name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) && f.Size > 0)
                .OrderBy(f => f.Name)
                .ToList();

            if (txtFiles.Count == 0) return;

            var sourceFile = txtFiles.First();
            _logger.LogInformation("Dequeueing root .txt: {FileName}", sourceFile.Name);

            await HandleRootTxtFileAsync(sourceFile.Path, sourceFile.Name);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to process next item in queue");
        }
    }

    // ════════════════════════════════════════════════════
    // Phase 2: Handle root .txt file → create chat, move it to subfolder
    // ════════════════════════════════════════════════════

    private async Task HandleRootTxtFileAsync(string sourceDiskPath, string sourceFileName)
    {
        // Read content
        var content = await _diskService.DownloadTextFileAsync(sourceDiskPath);
        // Whitespace-only and unreadable (null) files are deleted rather than left in place, so
        // they cannot block the queue by being picked first every tick.
        if (string.IsNullOrEmpty(content?.Trim()))
        {
            _logger.LogWarning("Root .txt is empty, deleting: {FileName}", sourceFileName);
            await _diskService.DeleteResourceAsync(sourceDiskPath, false);
            return;
        }

        // Create chat
        int chatId;
        // ChatService and SettingsService come from a short-lived scope because this hosted
        // service is a singleton and cannot hold scoped services.
        using (var scope = _scopeFactory.CreateScope())
        {
            var chatService = scope.ServiceProvider.GetRequiredService<ChatService>();
            var settingsService = scope.ServiceProvider.GetRequiredService<SettingsService>();

            var selectedModelSetting = await settingsService.GetSettingAsync("selectedModel");
            var selectedModel = selectedModelSetting?.ToString();

            var maxTitleLength = await settingsService.GetMaxChatTitleLengthAsync();
            var chatTitle = ExtractTitleFromPrompt(content, maxTitleLength);

            var newChat = new Chat
            {
                Title = chatTitle,
                Model = selectedModel,
                Skill = "none",
                CreatedAt = DateTime.UtcNow
            };
            chatId = chatService.CreateChat(newChat);
        }

        // Create chat subfolder inside the queue folder, named by chat ID (5-digit)
        var chatFolderName = chatId.ToString("D5");
        var chatFolderPath = _rootFolder + "/" + chatFolderName;
        await _diskService.CreateFolderAsync(chatFolderPath);

        // Move .txt into chat subfolder, stripping queue prefix (e.g. "01-hello.txt" → "hello.txt")
        var strippedName = StripQueuePrefix(sourceFileName);
        var destTxtPath = chatFolderPath + "/" + strippedName;
        // On a failed move the state stays Idle and the source file stays in the root folder, so a
        // later tick dequeues it again; the chat created here is left without a prompt.
        var movedOk = await _diskService.MoveTextFileAsync(sourceDiskPath, destTxtPath);
        if (!movedOk)
        {
            _logger.LogError("Failed to move {Source} to {Dest} — chat {ChatId} created but file not moved",
                sourceFileName, strippedName, chatId);
            return;
        }

        // Set state
        lock (_stateLock)
        {
            _activeChatId = chatId;
            _state = QueueState.ProcessingChat;
        }
        // The folder map is written after the state change; ScanActiveChatSubfolderAsync looks the
        // folder up here, so this must happen before the scan below.
        _chatFolderMap[chatId] = chatFolderPath;

        _logger.LogInformation("Created chat {ChatId} from root .txt '{OriginalName}' → subfolder: {Folder}, file: {StrippedName}",
            chatId, sourceFileName, chatFolderName, strippedName);

        await _eventBroadcastService.BroadcastYandexDiskChatCreatedAsync(chatId, chatFolderPath);

        // Scan the subfolder to find the .txt we just moved
        await ScanActiveChatSubfolderAsync();
    }

    // ════════════════════════════════════════════════════
    // Phase 3: Monitor chat subfolder for new .md-less .txt files (in-chat queue)
    // ════════════════════════════════════════════════════

    private async Task ScanActiveChatSubfolderAsync()
    {
        // Overload that lists the active chat's folder itself, for callers without a listing.
        if (!_activeChatId.HasValue) return;

        var chatFolderPath = _chatFolderMap.GetValueOrDefault(_activeChatId.Value);
        if (chatFolderPath == null) return;

        var listing = await _diskService.ListFilesOnlyAsync(chatFolderPath, 100);
        await ScanActiveChatSubfolderAsync(listing);
    }

    private async Task ScanActiveChatSubfolderAsync(List<DiskResource> files)
    {
        // Sends at most one prompt per call: the first .txt by name with no .md and not already
        // pending.
        if (!_activeChatId.HasValue) return;

        var chatFolderPath = _chatFolderMap.GetValueOrDefault(_activeChatId.Value);
        if (chatFolderPath == null) return;
        if (_pendingTranscripts.ContainsKey(_activeChatId.Value)) return;

        try
        {
            // Collect existing .md base names
            var existingMd = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in files)
            {
                if (file.Name.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
                    existingMd.Add(file.Name);
            }

            // Find .txt files without matching .md
            var txtFilesNoMd = files
                .Where(f => f.Name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) && f.Size > 0)
                .OrderBy(f => f.Name)
                .ToList();

            foreach (var txtFile in txtFilesNoMd)
            {
                var expectedMd = Path.ChangeExtension(txtFile.Name, ".md");
                var mdPath = chatFolderPath + "/" + expectedMd;

                // Already tracking this .txt for this chat — skip
                if (_pendingTranscripts.TryGetValue(_activeChatId.Value, out var pending) && pending.mdPath == mdPath)
                    continue;

                if (existingMd.Contains(expectedMd)) continue;

                // Found unprocessed txt — send it
                await SendSubfolderPromptAsync(txtFile.Path, mdPath, txtFile.Name, _activeChatId.Value);
                return;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to scan subfolder for chat {ChatId}", _activeChatId!.Value);
        }
    }

    private async Task SendSubfolderPromptAsync(string txtDiskPath, string mdDiskPath, string txtFileName, int chatId)
    {
        // Read prompt content
        var content = await _diskService.DownloadTextFileAsync(txtDiskPath);
        if (string.IsNullOrEmpty(content?.Trim()))
        {
            _logger.LogWarning("Empty .txt file in subfolder, skipping: {FileName}", txtFileName);
            return;
        }

        // Create .md marker (holding the prompt) FIRST to prevent re-processing
        var mdCreated = await _diskService.UploadFileAsync(mdDiskPath, content);
        if (!mdCreated)
        {
            _logger.LogWarning("Failed to create .md marker for {FileName} — skipping prompt", txtFileName);
            return;
        }

        // Track transcript timestamp so we only capture messages from THIS prompt
        var promptTimestamp = DateTime.UtcNow;
        _pendingTranscripts[chatId] = (mdDiskPath, promptTimestamp);

        // Send message to chat
        using var scope = _scopeFactory.CreateScope();
        // GetService may return null; only the queue service is checked, and a null result returns
        // after the .md marker and pending entry are already written.
        var queueService = scope.ServiceProvider.GetService<MessageQueueProcessingService>();
        var eventBroadcastService = scope.ServiceProvider.GetService<EventBroadcastService>();

        if (queueService == null)
        {
            _logger.LogError("MessageQueueProcessingService not available — cannot send prompt");
            return;
        }

        await queueService.EnqueueMessageAsync(chatId, content, string.Empty);

        var queue = await queueService.GetQueuedMessagesAsync(chatId);
        await eventBroadcastService!.BroadcastQueuedMessagesUpdateAsync(chatId, queue);

        _logger.LogInformation("Sent prompt from '{FileName}' to chat {ChatId}", txtFileName, chatId);
    }

    // ════════════════════════════════════════════════════
    // Phase 4: Chat processing state changes
    // ════════════════════════════════════════════════════

    private async void OnProcessingStateChanged(int chatId, bool isProcessing)
    {
        try
        {
            // Events for chats not created or recovered by this service are ignored.
            if (!_chatFolderMap.ContainsKey(chatId)) return;

            await _eventBroadcastService.BroadcastYandexDiskStatusChangedAsync(chatId, isProcessing);

            if (isProcessing)
            {
                _logger.LogDebug("Chat {ChatId} started processing", chatId);
                return;
            }

            // Chat finished processing
            _logger.LogInformation("Chat {ChatId} finished processing", chatId);

            // Upload transcript
            await HandleChatTranscriptUploadAsync(chatId);

            // Completion of a chat that is no longer active only uploads its transcript; state
            // follows the active chat only.
            lock (_stateLock)
            {
                if (chatId != _activeChatId) return;
            }

            // Check if subfolder has more user prompts waiting
            var hasMorePrompts = await CheckSubfolderHasUnprocessedTxtAsync(chatId);

            lock (_stateLock)
            {
                // Checked again after the awaited listing, since a stop or grace expiry may have
                // cleared the active chat during it.
                if (chatId != _activeChatId) return;

                // With more prompts waiting, state stays ProcessingChat and the next tick sends
                // the next one; the grace period starts only once the in-chat queue is empty.
                if (hasMorePrompts)
                {
                    // User already queued more prompts — autofix is postponed!
                    // ScanActiveChatSubfolderAsync() in ProcessingChat will pick up the next prompt
                    _logger.LogInformation("Chat {ChatId}: more user prompts in subfolder, continuing in-chat queue (autofix postponed)", chatId);
                    return;
                }

                // No more user prompts — enter autofix grace period
                _logger.LogInformation("Chat {ChatId}: no more user prompts, entering autofix grace period (30s)", chatId);
                _state = QueueState.WaitingAutofixGrace;
                // Called under _stateLock; the timer callback takes the same lock, so it cannot
                // act before the state change is visible.
                StartAutofixGraceTimer();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling processing state change for Yandex Disk chat {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Check if the chat's subfolder has any .txt files that don't have .md counterparts.
    /// Used to determine whether more user prompts are waiting after a chat finishes.
    /// </summary>
    private async Task<bool> CheckSubfolderHasUnprocessedTxtAsync(int chatId)
    {
        // An unmapped chat counts as having no pending prompts.
        if (!_chatFolderMap.TryGetValue(chatId, out var chatFolderPath)) return false;

        try
        {
            var files = await _diskService.ListFilesOnlyAsync(chatFolderPath, 100);
            var existingMd = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in files)
            {
                if (file.Name.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
                    existingMd.Add(file.Name);
            }

            // Unlike the scans that send prompts, this ignores _pendingTranscripts, so it relies
            // on the .md marker written before sending.
            var txtFilesNoMd = files
                .Where(f => f.Name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) && f.Size > 0)
                .OrderBy(f => f.Name);

            foreach (var txtFile in txtFilesNoMd)
            {
                var expectedMd = Path.ChangeExtension(txtFile.Name, ".md");
                if (!existingMd.Contains(expectedMd))
                    return true;
            }
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to check subfolder for chat {ChatId}", chatId);
            // On a listing error it returns false, so the caller starts the grace period rather
            // than waiting on prompts it cannot see.
            return false;
        }
    }

    // ════════════════════════════════════════════════════
    // Phase 4.5: Upload transcript (show ALL messages since prompt started)
    // ════════════════════════════════════════════════════

    private async Task HandleChatTranscriptUploadAsync(int chatId)
    {
        if (!_chatFolderMap.ContainsKey(chatId)) return;

        try
        {
            // TryRemove means a transcript is uploaded at most once per tracked prompt; a second
            // completion event for the same chat finds nothing to upload.
            if (_pendingTranscripts.TryRemove(chatId, out var pending))
            {
                var (mdPath, transcriptFrom) = pending;
                using var scope = _scopeFactory.CreateScope();
                var chatService = scope.ServiceProvider.GetRequiredService<ChatService>();

                // Get FULL chat from the prompt timestamp — show everything (tools, text, system)
                var markdownContent = chatService.GetChatMarkdownContentFromTime(chatId, transcriptFrom);

                if (string.IsNullOrEmpty(markdownContent))
                {
                    _logger.LogWarning("No transcript content for chat {ChatId} from {Time}", chatId, transcriptFrom);
                    // A placeholder is written so the .md does not keep holding only the prompt
                    // text.
                    markdownContent = "(no transcript generated)";
                }

                // Overwrite the existing .md marker with real content
                await _diskService.UploadFileAsync(mdPath, markdownContent);
                _logger.LogInformation("Uploaded transcript for chat {ChatId} to {MdPath} ({Length} chars)",
                    chatId, mdPath, markdownContent.Length);
            }
            else
            {
                _logger.LogError("No pending transcript tracked for chat {ChatId} — cannot upload transcript", chatId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to upload transcript for chat {ChatId}", chatId);
        }
    }

    // ════════════════════════════════════════════════════
    // Phase 5: Autofix grace period & detection
    // ════════════════════════════════════════════════════

    private void StartAutofixGraceTimer()
    {
        // Any earlier grace timer is disposed first, so only one can be pending.
        _autofixGraceTimer?.Dispose();
        // AutoReset is false, so it fires once, 30,000 ms after the start.
        _autofixGraceTimer = new Timer(AutofixGracePeriodMs) { AutoReset = false };
        _autofixGraceTimer.Elapsed += OnAutofixGraceExpired;
        _autofixGraceTimer.Start();
    }

    private async void OnAutofixGraceExpired(object? sender, ElapsedEventArgs e)
    {
        try
        {
            QueueState currentState;
            lock (_stateLock) { currentState = _state; }

            // A late fire does nothing once an autofix arrived or a stop already reset the state.
            if (currentState != QueueState.WaitingAutofixGrace) return;

            var chatFolderPath = _activeChatId.HasValue ? _chatFolderMap.GetValueOrDefault(_activeChatId.Value) : null;
            if (chatFolderPath != null)
            {
                var foundStop = await CheckForStopFileAsync(chatFolderPath, _activeChatId!.Value);
                if (foundStop)
                {
                    // Clears the chat without checking _activeChatId, since the stop check just
                    // used it.
                    lock (_stateLock) { _activeChatId = null; _state = QueueState.Idle; }
                    return;
                }
            }

            lock (_stateLock)
            {
                // Checked again under the lock because an autofix may have arrived during the
                // awaited stop check.
                if (_state == QueueState.WaitingAutofixGrace)
                {
                    _logger.LogInformation("Autofix grace period expired for chat {ChatId} — no autofix detected, moving to next in queue", _activeChatId);
                    _activeChatId = null;
                    _state = QueueState.Idle;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in autofix grace expiration handler");
        }
    }

    // ════════════════════════════════════════════════════
    // Public API for autofix detection
    // ════════════════════════════════════════════════════

    /// <summary>
    /// Log an autofix prompt to the chat's Yandex Disk subfolder.
    /// Called when an autofix is dispatched.
    /// This keeps the autofix work inside the same chat subfolder.
    /// </summary>
    public async Task LogAutofixPromptAsync(int chatId, string promptContent)
    {
        // Autofixes for chats not in the folder map are ignored, so only folder-driven chats get
        // autofix files.
        if (!_chatFolderMap.ContainsKey(chatId))
        {
            _logger.LogDebug("Autofix for chat {ChatId} — not a Yandex Disk managed chat, skipping", chatId);
            return;
        }

        // Transition state: if we're in autofix grace period, wait for autofix to finish
        lock (_stateLock)
        {
            // Only the grace state moves to WaitingAutofixDone; in any other state the autofix
            // files are still written and tracked below, but state is unchanged.
            if (_state == QueueState.WaitingAutofixGrace)
            {
                _logger.LogInformation("Autofix detected for chat {ChatId} — waiting for it to finish", chatId);
                _state = QueueState.WaitingAutofixDone;
                _autofixGraceTimer?.Stop();
                _autofixGraceTimer?.Dispose();
            }
            else
            {
                _logger.LogDebug("Autofix for chat {ChatId} logged but state is {State} (not WaitingAutofixGrace)",
                    chatId, _state);
            }
        }

        // Can throw if StopAsync clears the map between the check above and this read.
        var subfolderPath = _chatFolderMap[chatId];
        var now = DateTime.UtcNow;
        // Timestamp to the second, e.g. 2 Mar 14:05:09 UTC gives "autofix-…-14-05-09"; two
        // autofixes in the same second share a file name.
        var autofixTimestamp = now.ToString("yyyy-MM-dd-HH-mm-ss");

        var txtFileName = "autofix-" + autofixTimestamp + ".txt";
        var mdFileName = "autofix-" + autofixTimestamp + ".md";
        var promptDiskPath = subfolderPath + "/" + txtFileName;
        var transcriptDiskPath = subfolderPath + "/" + mdFileName;

        // Upload the prompt, then the .md marker (holding the prompt) to prevent re-processing
        await _diskService.UploadFileAsync(promptDiskPath, promptContent);
        // The .md is written right after the .txt, so scans treat the autofix .txt as already
        // handled and never send it as a user prompt.
        await _diskService.UploadFileAsync(transcriptDiskPath, promptContent);
        // Track autofix transcript timestamp
        _pendingTranscripts[chatId] = (transcriptDiskPath, DateTime.UtcNow);

        _logger.LogInformation("Logged autofix prompt for chat {ChatId}: {FileName}", chatId, txtFileName);
    }

    /// <summary>
    /// Scan existing Yandex.Disk chat subfolders on startup and resume where we left off.
    /// For each chat subfolder, checks if the chat is still processing (resume monitoring)
    /// or if it has unprocessed prompts to send.
    /// </summary>
    private async Task InitializeStateAsync()
    {
        try
        {
            // Only the first 100 directories are recovered; folders are taken in name order, so a
            // later recovered chat overrides an earlier one as active.
            var rootListing = await _diskService.ListDirectoriesOnlyAsync(_rootFolder!, 100);

            // Build chatFolderMap from existing chat subfolders (all start with 5-digit chat ID)
            var subDirs = rootListing
                .OrderBy(d => d.Name);

            foreach (var dir in subDirs)
            {
                var chatId = ParseChatIdFromFolderName(dir.Name);
                if (chatId == null) continue;

                // CRITICAL: Verify the chat actually exists in the database!
                // If the chat doesn't exist, skip its folder entirely.
                Chat? dbChat;
                using (var checkScope = _scopeFactory.CreateScope())
                {
                    var chatService = checkScope.ServiceProvider.GetRequiredService<ChatService>();
                    // A folder whose ID has no chat in the database is left out of the map, so it
                    // is never resumed or written to.
                    dbChat = chatService.GetChatWithMessages(chatId.Value);
                }

                if (dbChat == null)
                {
                    _logger.LogWarning("Chat folder {Folder} found but chat {ChatId} doesn't exist in database — skipping", dir.Name, chatId);
                    continue;
                }

                var chatFolderPath = dir.Path;

                _chatFolderMap[chatId.Value] = chatFolderPath;

                // Check if chat is still processing — resume monitoring it
                if (_instanceManager.IsProcessing(chatId.Value))
                {
                    _logger.LogInformation("Chat {ChatId} is still processing — resuming monitoring", chatId);
                    lock (_stateLock)
                    {
                        _activeChatId = chatId;
                        _state = QueueState.ProcessingChat;
                        continue; // Don't check for unprocessed .txt — chat is still running
                    }
                }

                // Check for .md empty markers (AI processed the prompt but transcript was never uploaded)
                var subfolderListing = await _diskService.ListFilesOnlyAsync(chatFolderPath, 100);
                // Only case-sensitive ".md" names count here, unlike the case-insensitive scans
                // elsewhere.
                foreach (var mdFile in subfolderListing.Where(f => f.Name.EndsWith(".md")))
                {
                    if (mdFile.Size == 0)
                    {
                        _logger.LogInformation("Found empty .md in {Folder}/{File} — will attempt transcript recovery",
                            chatFolderPath, mdFile.Name);
                        // Attempt immediate transcript upload since the chat is idle
                        await HandleChatTranscriptUploadAsync(chatId.Value);
                    }
                }

                // Check if chat has unprocessed .txt files — resume in-chat queue
                var hasUnprocessed = await CheckSubfolderHasUnprocessedTxtAsync(chatId.Value);
                // If several folders have pending prompts, the last one in name order becomes
                // active.
                if (hasUnprocessed)
                {
                    _logger.LogInformation("Chat {ChatId} has unprocessed .txt — resuming in-chat queue", chatId);
                    lock (_stateLock)
                    {
                        _activeChatId = chatId;
                        _state = QueueState.ProcessingChat;
                    }
                }
            }

            _logger.LogInformation("Yandex Disk state initialized: {ChatCount} chat folders, State={State}, ActiveChat={ActiveChat}",
                _chatFolderMap.Count, _state, _activeChatId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize Yandex Disk state");
            // Don't throw — proceed with the state built so far
        }
    }

    /// <summary>
    /// Create a README.md in the Yandex.Disk root folder explaining the workflow.
    /// Only written if README.md doesn't already exist (never overwrites).
    /// </summary>
    private async Task EnsureReadmeAsync()
    {
        try
        {
            var readmePath = _rootFolder + "/README.md";
            var existing = await _diskService.DownloadTextFileAsync(readmePath);
            // Any non-null download counts as existing, so an edited or empty README is never
            // overwritten.
            if (existing != null) return; // Already exists — don't overwrite

            var content = """
# Yandex.Disk Remote Control

Drop `.txt` files into this folder to send prompts to the agent.

## How it works

1. Create a `.txt` file in this folder with your prompt as the file content
2. The agent picks it up, creates a chat, and starts processing
3. When done, a `.md` transcript appears in a subfolder named after the chat

## File naming

- Use any name for your `.txt` file — the filename becomes the chat subject
- For multiple prompts, prefix with numbers: `01-fix-auth.txt`, `02-deploy.txt`
- They are processed in order (sorted by filename)

## Stopping a running chat

To stop a currently processing chat, create a file named `stop` (no extension)
inside the chat's folder. It will be automatically detected and deleted after processing.

## Folder structure

```
/                     ← you are here
├── README.md         ← this file
├── fix-login.txt     ← drop your prompts here
├── deploy.txt
├── 00001/            ← auto-created chat folders
│   ├── fix-login.md  ← transcript appears when chat finishes
│   └── stop          ← create this file to stop processing
└── 00002/
    └── deploy.md
```

""";

            await _diskService.UploadFileAsync(readmePath, content);
            _logger.LogInformation("Created README.md in {Folder}", _rootFolder);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to create README.md in {Folder}", _rootFolder);
        }
    }

    /// <summary>
    /// Check for a `stop` file in the given chat subfolder. If found: stop the chat,
    /// upload the transcript, delete the stop file, and clean up.
    /// Returns true if stop was detected.
    /// </summary>
    private async Task<bool> CheckForStopFileAsync(string chatFolderPath, int chatId)
    {
        var listing = await _diskService.ListFilesOnlyAsync(chatFolderPath, 100);
        return await CheckForStopFileAsync(chatFolderPath, chatId, listing);
    }

    /// <summary>
    /// Same as above, but accepts a pre-fetched file list to avoid redundant API calls.
    /// </summary>
    private async Task<bool> CheckForStopFileAsync(string chatFolderPath, int chatId, List<DiskResource> files)
    {
        try
        {
            var stopFile = files.FirstOrDefault(f => f.Name.Equals("stop", StringComparison.OrdinalIgnoreCase));
            if (stopFile == null) return false;

            _logger.LogInformation("Stop file detected in {Path} for chat {ChatId} — stopping processing",
                chatFolderPath, chatId);

            // Stop the chat
            await _instanceManager.StopInstanceAsync(chatId);

            // Upload partial transcript if one is pending, then stop tracking it
            if (_pendingTranscripts.TryGetValue(chatId, out var pending))
            {
                try
                {
                    var transcript = await GetChatTranscriptContentAsync(chatId, pending.timestamp);
                    if (!string.IsNullOrEmpty(transcript))
                    {
                        await _diskService.UploadFileAsync(pending.mdPath, transcript);
                        _logger.LogInformation("Uploaded partial transcript after stop for chat {ChatId} ({Length} chars)",
                            chatId, transcript.Length);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to upload partial transcript after stop for chat {ChatId}", chatId);
                }
                // Tracking is removed even if the upload failed, so the later completion event
                // does not upload over this transcript.
                _pendingTranscripts.TryRemove(chatId, out _);
            }

            // Delete the stop file so we don't keep finding it
            await _diskService.DeleteResourceAsync(stopFile.Path, permanently: false);

            await _eventBroadcastService.BroadcastYandexDiskStatusChangedAsync(chatId, false);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing stop file in {Path} for chat {ChatId}", chatFolderPath, chatId);
            return false;
        }
    }

    // ════════════════════════════════════════════════════
    // Helpers
    // ════════════════════════════════════════════════════

    /// <summary>
    /// Get the chat transcript starting from when the prompt was processed.
    /// Shows ALL messages (user prompts, assistant text, tool calls, errors, etc.)
    /// without any filtering — raw complete transcript of what happened.
    /// </summary>
    private Task<string> GetChatTranscriptContentAsync(int chatId, DateTime fromTime)
    {
        // The content is built synchronously while the scope is alive; the task is already
        // complete when returned.
        using var scope = _scopeFactory.CreateScope();
        var chatService = scope.ServiceProvider.GetRequiredService<ChatService>();
        return Task.FromResult(chatService.GetChatMarkdownContentFromTime(chatId, fromTime));
    }

    /// <summary>Strip queue ordering prefix (e.g. "01-hello.txt" → "hello.txt"). Only strips digits followed by "-".</summary>
    private static string StripQueuePrefix(string fileName)
    {
        // Only the text before the first '-' is checked: "01-hello.txt" → "hello.txt", "v2-a.txt"
        // and "-a.txt" stay unchanged.
        var dashIndex = fileName.IndexOf('-');
        if (dashIndex > 0)
        {
            var prefix = fileName[..dashIndex];
            if (prefix.All(char.IsDigit))
                return fileName[(dashIndex + 1)..];
        }
        return fileName;
    }

    /// <summary>Parse a 5-digit chat folder name (e.g. "00001") back to chat ID</summary>
    private static int? ParseChatIdFromFolderName(string folderName)
    {
        // Any integer name counts, not only five-digit ones: "7" and "00007" both give 7, and "-3"
        // parses too.
        return int.TryParse(folderName, out var id) ? id : null;
    }

    /// <summary>Extract a clean chat title from the prompt file content</summary>
    private static string ExtractTitleFromPrompt(string content, int maxLength)
    {
        // Take the first non-empty line as the title basis
        var firstLine = content.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(l => !string.IsNullOrWhiteSpace(l)) ?? "";

        if (string.IsNullOrEmpty(firstLine)) return "Yandex Remote";
        if (firstLine.Length <= maxLength) return firstLine;
        // The "..." is added past maxLength, so a long title ends up maxLength + 3 characters
        // long; e.g. maxLength 10 gives 13.
        return firstLine[..maxLength] + "...";
    }
}
