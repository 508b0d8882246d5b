/*
 * Polls a detected project folder every 500 ms for agent-*.jsonl files, looking at its top level
 * and at the subagents folder of each immediate subdirectory. A file is imported when it is new or
 * its write time has moved forward since the previous scan. At startup the service waits three
 * seconds, then retries folder detection every five seconds until the folder exists. The first
 * pass only records the files already there, so they are not imported. Each successful import
 * broadcasts a chat update and then refreshed agentic stats for that chat.
 */
using Agent.Models.SignalR;

namespace Agent.Services
{
    /// <summary>
    /// Background service that polls the current project's Claude directory for agent-*.jsonl files.
    /// Watches ~/.claude/projects/{current-project}/ (flat files + subagents/ subdirs), imports new agents
    /// as child chats, and broadcasts events to all connected clients via SignalR.
    /// Uses polling instead of FileSystemWatcher to avoid kqueue file descriptor exhaustion on macOS.
    /// </summary>
    public class SubagentFileWatcherService : BackgroundService
    {
        private readonly SubagentImportService _importService;
        private readonly EventBroadcastService _eventBroadcastService;
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly ILogger<SubagentFileWatcherService> _logger;
        private string _watchPath;
        /// <summary>
        /// Keys are paths relative to _watchPath, as produced by GetRelativeKey. Each completed
        /// scan replaces the whole dictionary rather than editing it.
        /// </summary>
        private Dictionary<string, DateTime> _knownFiles = new(); // FilePath -> LastWriteTimeUtc
        /// <summary>
        /// ProcessAgentFile fills this set during a scan, and the end of the same scan empties it,
        /// so it never holds keys across ticks.
        /// </summary>
        private readonly HashSet<string> _failedFiles = new(); // Keys whose import failed in this scan

        public SubagentFileWatcherService(
            SubagentImportService importService,
            EventBroadcastService eventBroadcastService,
            IServiceScopeFactory scopeFactory,
            ILogger<SubagentFileWatcherService> logger)
        {
            _importService = importService;
            _eventBroadcastService = eventBroadcastService;
            _scopeFactory = scopeFactory;
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            await Task.Delay(3000, stoppingToken);

            // Wait for Claude project folder to appear
            while (!stoppingToken.IsCancellationRequested)
            {
                // Detection can return null or a path that does not exist yet; both cases fall
                // through to the five-second retry.
                _watchPath = _importService.DetectProjectFolder();
                if (_watchPath != null && Directory.Exists(_watchPath))
                    break;
                _logger.LogDebug("Claude project folder not found yet, retrying in 5s...");
                await Task.Delay(5000, stoppingToken);
            }

            _logger.LogInformation("SubagentFileWatcherService polling {Path} for agent-*.jsonl files every 500ms", _watchPath);

            // Initialize known files with current state
            InitializeKnownFiles();

            // PeriodicTimer supports one awaiter and does not queue overlapping ticks. A slow scan
            // therefore delays the next one instead of running alongside it, so _knownFiles and
            // _failedFiles are only touched by one scan at a time.
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(500));

            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                try
                {
                    // The catch keeps the polling loop alive after an unexpected error; the next
                    // tick simply scans again.
                    ScanForAgentFiles();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error scanning for agent files");
                }
            }
        }

        /// <summary>
        /// Records the current write times without calling ProcessAgentFile. Files present at
        /// startup are only imported if they are modified later.
        /// </summary>
        private void InitializeKnownFiles()
        {
            if (!Directory.Exists(_watchPath))
                return;

            try
            {
                // Check flat directory and all subdirectory subagents/ folders
                foreach (var file in Directory.EnumerateFiles(_watchPath, "agent-*.jsonl"))
                {
                    var fileInfo = new FileInfo(file);
                    _knownFiles[GetRelativeKey(file)] = fileInfo.LastWriteTimeUtc;
                }

                // Also check all subdirectory subagents/ folders for existing files
                foreach (var dir in Directory.EnumerateDirectories(_watchPath))
                {
                    var subagentsDir = Path.Combine(dir, "subagents");
                    if (Directory.Exists(subagentsDir))
                    {
                        foreach (var file in Directory.EnumerateFiles(subagentsDir, "agent-*.jsonl"))
                        {
                            var fileInfo = new FileInfo(file);
                            _knownFiles[GetRelativeKey(file)] = fileInfo.LastWriteTimeUtc;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error initializing known agent files in {Path}", _watchPath);
            }
        }

        private void ScanForAgentFiles()
        {
            if (!Directory.Exists(_watchPath))
                return;

            try
            {
                var currentFiles = new Dictionary<string, DateTime>();

                // Check flat directory
                foreach (var file in Directory.EnumerateFiles(_watchPath, "agent-*.jsonl"))
                {
                    var fileInfo = new FileInfo(file);
                    var key = GetRelativeKey(file);
                    currentFiles[key] = fileInfo.LastWriteTimeUtc;

                    // Detect new or modified files
                    if (!_knownFiles.TryGetValue(key, out var lastKnownWrite) || fileInfo.LastWriteTimeUtc > lastKnownWrite)
                    {
                        ProcessAgentFile(file);
                    }
                }

                // Also check all subdirectory subagents/ folders
                foreach (var dir in Directory.EnumerateDirectories(_watchPath))
                {
                    var subagentsDir = Path.Combine(dir, "subagents");
                    if (Directory.Exists(subagentsDir))
                    {
                        foreach (var file in Directory.EnumerateFiles(subagentsDir, "agent-*.jsonl"))
                        {
                            var fileInfo = new FileInfo(file);
                            var key = GetRelativeKey(file);
                            currentFiles[key] = fileInfo.LastWriteTimeUtc;

                            if (!_knownFiles.TryGetValue(key, out var lastKnownWrite) || fileInfo.LastWriteTimeUtc > lastKnownWrite)
                            {
                                ProcessAgentFile(file);
                            }
                        }
                    }
                }

                // Removing failed keys keeps them out of the next known map, so the following tick
                // treats those files as new and retries the import.
                foreach (var failedKey in _failedFiles)
                    currentFiles.Remove(failedKey);
                _failedFiles.Clear();
                // Swapping in the fresh map drops entries for deleted files. A file recreated
                // under the same name is therefore imported again.
                _knownFiles = currentFiles;
            }
            catch (Exception ex)
            {
                // On an enumeration error the previous _knownFiles stays in place, so changes
                // detected in this pass are seen again on the next tick.
                _logger.LogError(ex, "Error enumerating agent files in {Path}", _watchPath);
            }
        }

        /// <summary>
        /// Example: with _watchPath "/p", the file "/p/x/subagents/agent-1.jsonl" becomes
        /// "x/subagents/agent-1.jsonl". A path outside _watchPath is returned unchanged.
        /// </summary>
        private string GetRelativeKey(string filePath)
        {
            // Create a key relative to the watch path for dictionary lookups
            if (filePath.StartsWith(_watchPath))
            {
                return filePath.Substring(_watchPath.Length).TrimStart(Path.DirectorySeparatorChar);
            }
            return filePath;
        }

        private void ProcessAgentFile(string filePath)
        {
            try
            {
                // A null chat means there is nothing to report. No failure is recorded, so the
                // file is still marked as known.
                var (chat, chatId, messageOrder, messageCount) = _importService.ImportSingleAgentFile(filePath);
                if (chat == null)
                    return;

                _logger.LogInformation(
                    "Message added to chat {ChatId}, total messages: {MessageCount}",
                    chatId, messageCount);
                // The broadcast task is discarded rather than awaited, so the scan continues
                // without waiting for clients.
                _ = _eventBroadcastService.BroadcastChatUpdatedAsync(chat.Id, chat.Title);

                // Update agentic stats on the parent chat
                try
                {
                    // A new scope supplies a ChatService, and disposing the scope at the end of
                    // this block releases it.
                    using var scope = _scopeFactory.CreateScope();
                    var chatSvc = scope.ServiceProvider.GetRequiredService<ChatService>();
                    var stats = chatSvc.UpdateAgenticStats(chat.Id);
                    var subagentCount = chatSvc.GetSubagentCount(chat.Id);
                    _ = _eventBroadcastService.BroadcastSubagentStatsUpdateAsync(chat.Id, stats, subagentCount);
                }
                catch (Exception ex)
                {
                    // A stats failure is only logged and does not add the file to _failedFiles, so
                    // the import itself is not retried.
                    _logger.LogWarning(ex, "Failed to update agentic stats for parent chat {ParentChatId}", chat.Id);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing agent file {FilePath}", Path.GetFileName(filePath));
                // Marking the key as failed makes ScanForAgentFiles leave it out of the new known
                // map, which forces a retry on the next tick.
                _failedFiles.Add(GetRelativeKey(filePath));
            }
        }
    }
}
