/*
 * Polls the folder of chat log files and backfills per-message token counts and costs into stored
 * chats. ExecuteAsync waits until the folder can be found, then every 500 ms ScanFiles picks
 * .jsonl logs changed since they were last handled. ProcessChatLog takes the usage of the first
 * assistant line after each user line, matches it by uuid text to stored messages that still have
 * zero tokens, updates message and chat totals, saves and broadcasts the changes.
 */
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using Agent.Data.NHibernate;
using Agent.Hubs;
using Agent.Data;

namespace Agent.Services;

public class ChatLogStatsWatcherService : BackgroundService
{
    private readonly SubagentImportService _importService;
    private readonly EventBroadcastService _eventBroadcastService;
    private readonly PricingService _pricingService;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<ChatLogStatsWatcherService> _logger;

    private string? _watchPath;

    /// <summary>
    /// Keyed by file name: the write time each log had when last processed successfully. Only the
    /// polling loop touches it.
    /// </summary>
    private readonly Dictionary<string, DateTime> _knownFiles = new();

    public ChatLogStatsWatcherService(
        SubagentImportService importService,
        EventBroadcastService eventBroadcastService,
        PricingService pricingService,
        IServiceScopeFactory scopeFactory,
        ILogger<ChatLogStatsWatcherService> logger)
    {
        _importService = importService;
        _eventBroadcastService = eventBroadcastService;
        _pricingService = pricingService;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Retries every 5 s until the folder exists; cancellation during the delay throws and ends
        // the service.
        while (!stoppingToken.IsCancellationRequested)
        {
            _watchPath = _importService.DetectProjectFolder();
            if (_watchPath != null && Directory.Exists(_watchPath))
                break;

            _logger.LogDebug("Claude project folder not found yet, retrying in 5s...");
            await Task.Delay(5000, stoppingToken);
        }

        _logger.LogInformation("ChatLogStatsWatcherService polling {Path} every 500ms", _watchPath);

        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(500));

        // Errors in a tick are logged and polling continues.
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            try
            {
                ScanFiles();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in ChatLogStatsWatcherService tick");
            }
        }
    }

    private void ScanFiles()
    {
        if (!Directory.Exists(_watchPath))
            return;

        // Logs untouched for 24 hours are ignored unless already tracked.
        var minAge = DateTime.UtcNow.AddHours(-24);

        foreach (var filePath in Directory.EnumerateFiles(_watchPath, "*.jsonl"))
        {
            var fileName = Path.GetFileName(filePath);

            if (fileName.StartsWith("agent-"))
                continue;

            var fileInfo = new FileInfo(filePath);
            if (fileInfo.LastWriteTimeUtc < minAge && !_knownFiles.ContainsKey(fileName))
                continue;

            var fileWriteTime = fileInfo.LastWriteTimeUtc;
            if (_knownFiles.TryGetValue(fileName, out var lastProcessed) && lastProcessed >= fileWriteTime)
                continue;

            var sessionId = Path.GetFileNameWithoutExtension(filePath);
            try
            {
                ProcessChatLog(sessionId, filePath);
                // The write time read before processing is stored, so a write landing during
                // processing makes the next tick process the file again.
                _knownFiles[fileName] = fileWriteTime;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing chat log {FileName}", fileName);
                // Forgetting the file gets it retried on the next tick while it is within the
                // 24-hour window.
                _knownFiles.Remove(fileName);
            }
        }
    }

    /// <summary>
    /// Reads the whole log on every pass; one unparsable line throws and aborts the file. Returns
    /// without saving when no usage is found, the chat is unknown, or every uuid is already
    /// attributed.
    /// </summary>
    private void ProcessChatLog(string sessionId, string filePath)
    {
        var lines = File.ReadAllLines(filePath);
        var tokensByUuid = new Dictionary<string, (long Input, long Output, long CacheWrite, long CacheRead)>();
        // Starts true so a log that opens with assistant output still counts.
        bool pendingGroup = true;

        foreach (var line in lines)
        {
            var root = JsonSerializer.Deserialize<JsonElement>(line);

            if (!root.TryGetProperty("type", out var typeProp))
                continue;

            var type = typeProp.GetString();

            if (type == "user")
            {
                pendingGroup = true;
            }
            else if (type == "assistant")
            {
                if (!pendingGroup)
                    continue;

                // A string stop_reason of "None" is skipped without closing the turn, so the next
                // assistant line is tried instead.
                if (root.TryGetProperty("message", out var msg)
                    && msg.TryGetProperty("stop_reason", out var sr)
                    && sr.ValueKind == JsonValueKind.String
                    && sr.GetString() == "None")
                    continue;

                // Only one assistant line per user turn is used. Example: user, A, B, user, C
                // collects A and C.
                pendingGroup = false;

                // A line with no uuid still closes the turn but records nothing.
                var uuid = root.TryGetProperty("uuid", out var uuidProp) ? uuidProp.GetString() : null;
                if (string.IsNullOrEmpty(uuid))
                    continue;

                var (input, output, cacheWrite, cacheRead) = _importService.ExtractTokensFromLine(line);
                // All-zero usage is not kept; a repeated uuid keeps the last values.
                if (input > 0 || output > 0 || cacheWrite > 0 || cacheRead > 0)
                    tokensByUuid[uuid] = (input, output, cacheWrite, cacheRead);
            }
        }

        if (tokensByUuid.Count == 0)
            return;

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<CodeDbContext>();

        var chat = db.ChatsNoCache.FirstOrDefault(c => c.SessionId == sessionId);
        if (chat == null)
            return;

        var updatedMessages = new List<ChatMessage>();

        // Drops uuids already in the raw text of a message that has tokens, so usage is not
        // attributed twice across scans.
        foreach (var msg in chat.Messages)
        {
            if (msg.InputTokens != 0 || msg.OutputTokens != 0)
            {
                if (!string.IsNullOrEmpty(msg.Raw))
                {
                    foreach (var uuid in tokensByUuid.Keys.ToList())
                    {
                        if (msg.Raw.Contains(uuid, StringComparison.Ordinal))
                            tokensByUuid.Remove(uuid);
                    }
                }
            }
        }

        if (tokensByUuid.Count == 0)
            return;

        foreach (var msg in chat.Messages)
        {
            // Each remaining uuid fills at most one output or toolUse message with no tokens yet:
            // the first uuid found in its raw text, which is then removed.
            if (msg.MessageType != "output" && msg.MessageType != "toolUse")
                continue;
            if (msg.InputTokens != 0 || msg.OutputTokens != 0)
                continue;
            if (string.IsNullOrEmpty(msg.Raw))
                continue;

            string? matchedUuid = null;
            foreach (var kv in tokensByUuid)
            {
                if (msg.Raw.Contains(kv.Key, StringComparison.Ordinal))
                {
                    matchedUuid = kv.Key;
                    break;
                }
            }

            if (matchedUuid == null)
                continue;

            var (input, output, cacheWrite, cacheRead) = tokensByUuid[matchedUuid];

            msg.InputTokens = (int)input;
            msg.OutputTokens = (int)output;
            msg.CacheWriteTokens = (int)cacheWrite;
            msg.CacheReadTokens = (int)cacheRead;

            var costBreakdown = _pricingService.CalculateCostBreakdown(
                (int)input, (int)output, (int)cacheWrite, (int)cacheRead, chat.Model);
            msg.Cost = costBreakdown.TotalCost;

            updatedMessages.Add(msg);
            tokensByUuid.Remove(matchedUuid);
        }

        if (updatedMessages.Count == 0)
            return;

        // Totals grow only by the newly filled messages; the cost split is recomputed per message
        // and added only when its cost is positive.
        foreach (var msg in updatedMessages)
        {
            chat.TotalInputTokens += msg.InputTokens;
            chat.TotalOutputTokens += msg.OutputTokens;
            chat.TotalCacheWriteTokens += msg.CacheWriteTokens;
            chat.TotalCacheReadTokens += msg.CacheReadTokens;
            chat.TotalCost += msg.Cost;

            if (msg.Cost > 0)
            {
                var msgBreakdown = _pricingService.CalculateCostBreakdown(
                    msg.InputTokens, msg.OutputTokens, msg.CacheWriteTokens, msg.CacheReadTokens, chat.Model);
                chat.TotalInputCost += msgBreakdown.InputCost;
                chat.TotalOutputCost += msgBreakdown.OutputCost;
                chat.TotalCacheWriteCost += msgBreakdown.CacheWriteCost;
                chat.TotalCacheReadCost += msgBreakdown.CacheReadCost;
            }
        }

        // Saved synchronously, blocking this tick, before any broadcast, so broadcasts report
        // stored values.
        db.SaveChangesAsync().GetAwaiter().GetResult();

        foreach (var msg in updatedMessages)
        {
            _eventBroadcastService.BroadcastMessageUpdateAsync(chat.Id, msg);
        }

        _eventBroadcastService.BroadcastTotalsUpdateAsync(
            chat.Id, chat.TotalProcessingTimeMs, chat.TotalCost,
            chat.TotalInputTokens, chat.TotalOutputTokens,
            chat.TotalCacheWriteTokens, chat.TotalCacheReadTokens);
    }
}
