/*
 * Totals one turn's token usage and records per-tool-call error flags from a session's wire.jsonl
 * logs. Scan clears earlier results, finds the session directory through ResolveSessionDir, and
 * widens the turn window by the slack constants. It then passes each wire.jsonl file to ScanFile,
 * which hands in-window lines to AccumulateUsage or AccumulateToolResult. Results sit in the
 * counter properties and ToolErrors, so read them after Scan returns. Listing, index and file-read
 * failures go through WarnOnce, which logs at most one warning per instance.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Agent.Services.AgentBackends;

/// <summary>
/// Best-effort reading of a Kimi Code session's wire.jsonl files (under
/// ~/.kimi-code/sessions/&lt;project&gt;/&lt;session-id&gt;/). Token usage and per-tool
/// isError flags are read from this JSONL.
/// Never throws: any read failure leaves usage as zero and the per-tool error flags
/// unpopulated.
/// Line format:
///   time (epoch ms integer), type, usageScope, usage{
///   inputOther, output, inputCacheRead, inputCacheCreation }; lines whose usageScope
///   is "turn" (or absent) are summed.
///   context.append_loop_event lines of type tool.result carry event.toolCallId and
///   event.result.isError.
/// 250 ms slack before the turn start, 2 s after the end.
/// </summary>
public class KimiCodeWireLog
{
    private const int StartSlackMs = 250;
    private const int EndSlackMs = 2000;

    private readonly string _sessionId;
    private readonly int _chatId;
    private readonly ILogger _logger;
    private readonly string _kimiHome;
    /// <summary>
    /// Set by the first warning and never cleared, so later Scan calls on the same instance log
    /// nothing more.
    /// </summary>
    private bool _warned;

    /// <summary>
    /// Keyed by toolCallId; true only when the result carried a JSON true isError. Cleared at the
    /// start of each Scan.
    /// </summary>
    public Dictionary<string, bool> ToolErrors { get; } = new();

    public KimiCodeWireLog(string sessionId, int chatId, ILogger logger)
    {
        _sessionId = sessionId;
        _chatId = chatId;
        _logger = logger;
        _kimiHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".kimi-code");
    }

    public long InputTokens { get; private set; }
    public long OutputTokens { get; private set; }
    public long CacheReadTokens { get; private set; }
    public long CacheWriteTokens { get; private set; }
    /// <summary>
    /// False before any Scan, or when no in-window turn-scoped usage line had a positive counter.
    /// </summary>
    public bool HasUsage => InputTokens > 0 || OutputTokens > 0 || CacheReadTokens > 0 || CacheWriteTokens > 0;

    /// <summary>
    /// Resolve the session directory.
    /// Primary: scan ~/.kimi-code/sessions/*/&lt;session-id&gt; directly. Fallback: index line
    /// filtering via session_index.jsonl containing the session id. Files are enumerated
    /// recursively below the resolved directory.
    /// </summary>
    private string? ResolveSessionDir()
    {
        // Primary: ~/.kimi-code/sessions/*/<session-id>
        string sessionsRoot = Path.Combine(_kimiHome, "sessions");
        try
        {
            if (Directory.Exists(sessionsRoot))
            {
                // The first project directory holding a subdirectory named after the session wins,
                // in enumeration order.
                foreach (var projectDir in Directory.GetDirectories(sessionsRoot))
                {
                    var candidate = Path.Combine(projectDir, _sessionId);
                    if (Directory.Exists(candidate)) return candidate;
                }
            }
        }
        catch (Exception ex)
        {
            WarnOnce(ex, "[Chat {ChatId}] Failed to list Kimi Code sessions directory", _chatId);
            // A listing failure returns null at once, so the session index fallback is not tried.
            return null;
        }

        // Fallback: session_index.jsonl line filtering
        try
        {
            var indexPath = Path.Combine(_kimiHome, "session_index.jsonl");
            if (File.Exists(indexPath))
            {
                foreach (var line in File.ReadLines(indexPath))
                {
                    // The substring test is a cheap filter before parsing; exact id equality is
                    // checked below.
                    if (string.IsNullOrWhiteSpace(line) || !line.Contains(_sessionId)) continue;
                    JsonElement root;
                    try { root = JsonSerializer.Deserialize<JsonElement>(line); }
                    catch (JsonException) { continue; }
                    if (root.TryGetProperty("sessionDir", out var dirProp) &&
                        root.TryGetProperty("sessionId", out var idProp) &&
                        idProp.GetString() == _sessionId)
                    {
                        var dir = dirProp.GetString();
                        // A listed directory that no longer exists does not end the search; later
                        // index lines are still tried.
                        if (dir != null && Directory.Exists(dir)) return dir;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            WarnOnce(ex, "[Chat {ChatId}] Failed to read Kimi Code session index", _chatId);
            return null;
        }

        // Reached only when neither the direct scan nor the index produced an existing directory.
        WarnOnce(null, "[Chat {ChatId}] Kimi Code session directory not found for {SessionId}; usage and tool error flags stay unavailable", _chatId, _sessionId);
        return null;
    }

    public void Scan(DateTime turnStartUtc, DateTime endUtc)
    {
        // Reset before scanning to guard against double-counting.
        InputTokens = 0;
        OutputTokens = 0;
        CacheReadTokens = 0;
        CacheWriteTokens = 0;
        ToolErrors.Clear();

        // With no session id, counters stay zero and ToolErrors stays empty.
        if (string.IsNullOrEmpty(_sessionId)) return;
        var dir = ResolveSessionDir();
        if (dir == null) return;

        // Example: a start of 1,000,000 ms and an end of 1,005,000 ms give an inclusive window of
        // 999,750 to 1,007,000.
        var fromMs = ToEpochMs(turnStartUtc) - StartSlackMs;
        var toMs = ToEpochMs(endUtc) + EndSlackMs;

        try
        {
            // The search is recursive, so every nested wire.jsonl adds into the same totals. An
            // exception mid-enumeration keeps what earlier files added.
            foreach (var wirePath in Directory.EnumerateFiles(dir, "wire.jsonl", SearchOption.AllDirectories))
                ScanFile(wirePath, fromMs, toMs);
        }
        catch (Exception ex)
        {
            WarnOnce(ex, "[Chat {ChatId}] Failed to scan Kimi Code wire log for session {SessionId}", _chatId, _sessionId);
        }
    }

    private void ScanFile(string path, long fromMs, long toMs)
    {
        string content;
        try
        {
            // Read with FileShare.ReadWrite so we don't collide with the writer
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(fs))
                content = reader.ReadToEnd();
        }
        catch (Exception ex)
        {
            WarnOnce(ex, "[Chat {ChatId}] Failed to read Kimi Code wire log file {Path}", _chatId, path);
            return;
        }

        // Splitting on LF and trimming CR handles both line endings. A partly written last line
        // fails to parse and is skipped.
        foreach (var rawLine in content.Split('\n'))
        {
            var trimmed = rawLine.TrimEnd('\r');
            if (trimmed.Length == 0) continue;

            JsonElement root;
            try { root = JsonSerializer.Deserialize<JsonElement>(trimmed); }
            catch (JsonException) { continue; }

            // Lines without a numeric time are dropped before their type is looked at.
            if (!root.TryGetProperty("time", out var timeProp) || timeProp.ValueKind != JsonValueKind.Number)
                continue;
            long ts = timeProp.GetInt64();
            if (ts < fromMs || ts > toMs) continue;

            string? type = root.TryGetProperty("type", out var typeProp) ? typeProp.GetString() : null;
            // Line types other than these two are ignored.
            switch (type)
            {
                case "usage.record":
                    AccumulateUsage(root);
                    break;
                case "context.append_loop_event":
                    AccumulateToolResult(root);
                    break;
            }
        }
    }

    private void AccumulateUsage(JsonElement root)
    {
        var scope = root.TryGetProperty("usageScope", out var scopeProp) ? scopeProp.GetString() : null;
        // A missing scope counts as turn; any other explicit scope is excluded, so those records
        // are not summed.
        if (scope != null && scope != "turn") return;
        if (!root.TryGetProperty("usage", out var usage) || usage.ValueKind != JsonValueKind.Object) return;
        // Missing or non-numeric fields add 0. Example: usage {inputOther: 120, output: 40} adds
        // 120 input and 40 output and leaves the cache counters unchanged.
        InputTokens += ReadLong(usage, "inputOther");
        OutputTokens += ReadLong(usage, "output");
        CacheReadTokens += ReadLong(usage, "inputCacheRead");
        CacheWriteTokens += ReadLong(usage, "inputCacheCreation");
    }

    private void AccumulateToolResult(JsonElement root)
    {
        if (!root.TryGetProperty("event", out var ev) || ev.ValueKind != JsonValueKind.Object) return;
        // An event with no type still passes; only a type that is present and not tool.result is
        // rejected.
        if (ev.TryGetProperty("type", out var typeProp) && typeProp.GetString() != "tool.result") return;
        if (!ev.TryGetProperty("toolCallId", out var idProp)) return;
        // A null id string is stored under the empty-string key.
        var toolCallId = idProp.GetString() ?? "";
        // Check the result's isError flag strictly; only a JSON true counts as an error.
        bool isError = ev.TryGetProperty("result", out var result) &&
                       result.ValueKind == JsonValueKind.Object &&
                       result.TryGetProperty("isError", out var isErrorProp) &&
                       isErrorProp.ValueKind == JsonValueKind.True;
        // A later result for the same call id overwrites the earlier flag.
        ToolErrors[toolCallId] = isError;
    }

    private static long ReadLong(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;

    private static long ToEpochMs(DateTime utc) =>
        new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToUnixTimeMilliseconds();

    private void WarnOnce(Exception? ex, string message, params object[] args)
    {
        if (_warned) return;
        _warned = true;
        _logger.LogWarning(ex, message, args);
    }
}
