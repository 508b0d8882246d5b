using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using Agent.Data;
using Agent.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Agent.Services.AgentBackends;

/// <summary>
/// Agent backend that drives the <c>kimi</c> CLI (Kimi Code).
///
/// JSON output is requested with <c>--output-format stream-json</c>, which writes
/// trajectory lines ({role, content, tool_calls} / {role, content,
/// tool_call_id} / {role:"meta", type, ...}) to stdout. Sessions are kimi-CLI ids
/// from the {type:"session.resume_hint", session_id} meta line.
///
/// Usage and per-tool error status are not carried by stdout lines; both come from
/// the session's wire log (KimiCodeWireLog) and are reconciled at turn end on a
/// best-effort basis.
/// </summary>
public class KimiCodeBackend : AgentBackendBase
{
    // Per-assistant-turn accumulation (cleared on first text chunk of a new turn).
    private ChatMessage? _currentAssistant;
    private AssistantMessageContent? _assistantContent;
    private DateTime _segmentStartTime;

    // Wall-clock anchors for the current turn, used to attribute wire-log records.
    private DateTime _turnStartedAtUtc;

    // tool_call id → tool name from the upstream assistant line, used to fill
    // ToolResultContent.ToolName for trajectory result lines (which lack it).
    private readonly Dictionary<string, string> _toolNamesByCallId = new();

    // Carrier the turn's last consolidated assistant text was saved on; wire-log usage discovered
    // at the turn end describes the WHOLE turn, not a segment, so it is attributed here.
    private ChatMessage? _lastAssistantCarrier;

    // Tool results recorded so far this turn; their error status is reconciled against the wire
    // log at turn end.
    private readonly List<ChatMessage> _turnToolResults = new();

    // Wire log scanner, lazily created once the session id is known.
    private KimiCodeWireLog? _wireLog;

    // True once any assistant or tool line was seen this run. Gates surfacing of the error
    // buffer and the turn-end wait for a late-arriving session id.
    private bool _structuredEventSeen;

    // Process-lived directory holding the generated skill agent files (see WriteSkillAgentFile).
    private string? _skillAgentDir;

    /// <summary>
    /// Name of the single skill agent file, overwritten on every new-session round and passed
    /// via --agent-file.
    /// </summary>
    private const string SkillAgentFileName = "skill-agent.md";

    /// <summary>Buffered errors are surfaced only when no structured output was seen and no stop was requested.</summary>
    protected override bool ShouldSurfaceErrorBuffer => !_structuredEventSeen && !_stopRequested;

    public KimiCodeBackend(
        int chatId,
        SettingsService settingsService,
        ChatService chatService,
        WorkspaceService workspaceService,
        ILogger<KimiCodeBackend> logger,
        IServiceScopeFactory scopeFactory,
        ModelService modelService,
        Agent.Services.Proxy.IProxyPortProvider? proxyPortProvider = null)
        : base(chatId, settingsService, chatService, workspaceService, logger, scopeFactory, modelService, proxyPortProvider)
    {
    }

    public static readonly BackendInstallInfo Install = new()
    {
        BackendType = "kimi-code",
        DisplayName = "Kimi Code",
        NpmPackage = "@moonshot-ai/kimi-code",
        Version = "",
        VersionEnvVar = "KIMI_CODE_VERSION",
        ExecutableName = "kimi",
        PathEnvOverride = "KIMI_CODE_PATH",
        ManualHint = "Install Kimi Code: npm install -g @moonshot-ai/kimi-code",
    };

    /// <summary>
    /// The chat skill instruction is shipped via a main agent spec override
    /// (WriteSkillAgentFile) passed with --agent-file on every new-session round; resume
    /// rounds need none (the kimi session keeps the instruction).
    /// </summary>
    public override bool HasSkillInstructionChannel => true;

    public static bool IsBinaryPresent()
    {
        return TryResolvePath(out _);
    }

    private static bool TryResolvePath(out string path)
    {
        return BackendBinaryLocator.TryFind(
            Environment.GetEnvironmentVariable("KIMI_CODE_PATH"),
            BackendBinaryLocator.OsExecutableName("kimi"),
            out path);
    }

    protected override string GetExecutablePath()
    {
        if (TryResolvePath(out var path))
            return path;
        throw new FileNotFoundException("Kimi Code CLI not found in PATH. Install it: npm install -g @moonshot-ai/kimi-code (requires Node >= 22.19). You can also set KIMI_CODE_PATH to the binary.");
    }

    /// <summary>
    /// Resolves the model: when KIMI_MODEL_NAME is present in the resolved environment, no
    /// -m is passed; otherwise a non-default chat model wins, then a MODEL variable.
    /// </summary>
    private string? ResolveModel(string? requestedModel)
    {
        try
        {
            // The same resolved variables are also exported to the process in
            // ConfigureEnvironment, which is why a KIMI_MODEL_NAME here suppresses -m.
            var variables = ResolveChatVariables();
            if (variables.TryGetValue("KIMI_MODEL_NAME", out var envModel) && !string.IsNullOrWhiteSpace(envModel))
            {
                // KIMI_MODEL_NAME is handed to the process as an env var; that is the model the user asked for.
                return null;
            }

            // The literal "default" counts as no choice and falls through to the MODEL variable.
            if (!string.IsNullOrEmpty(requestedModel) && requestedModel != "default")
                return requestedModel;

            if (variables.TryGetValue("MODEL", out var model) && !string.IsNullOrWhiteSpace(model))
                return model;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Chat {ChatId}] Failed to resolve model for Kimi Code", _chatId);
        }
        return null;
    }

    protected override string[] BuildCommandArgs(string? sessionId, string? model, string workingDirectory)
    {
        var args = new List<string> { "--output-format", "stream-json" };
        if (!string.IsNullOrEmpty(sessionId))
        {
            args.Add("--session");
            args.Add(sessionId);
        }
        if (!string.IsNullOrEmpty(model))
        {
            args.Add("-m");
            args.Add(model);
        }

        // Skill instruction is delivered once per new session; resumed kimi sessions keep
        // the earlier instruction.
        if (string.IsNullOrEmpty(sessionId))
        {
            var file = WriteSkillAgentFile();
            // A missing skill or a failed write yields null, and the flag pair is then omitted
            // entirely rather than passed with an empty path.
            if (!string.IsNullOrEmpty(file))
            {
                args.Add("--agent-file");
                args.Add(file);
            }
        }

        return args.ToArray();
    }

    /// <summary>
    /// Process-lived directory holding the generated skill agent file(s). Lives outside the
    /// per-turn temp home so the file outlives the subprocess that used it.
    /// </summary>
    private string GetSkillAgentDir()
    {
        // The directory is derived from the chat id, e.g. chat 42 gives .kimi-agent/chats/chat-42
        // under AgentPaths.Home, so chats never share a skill file.
        _skillAgentDir ??= Path.Combine(AgentPaths.Home, ".kimi-agent", "chats", $"chat-{_chatId}");
        return _skillAgentDir;
    }

    /// <summary>
    /// Writes the skill agent file — the base prompt with the skill instruction appended —
    /// and returns its path (null when no skill is set, or on failure). One file for the
    /// whole chat, overwritten each new-session round so the current chat skill always wins.
    /// </summary>
    private string? WriteSkillAgentFile()
    {
        var instruction = BuildSkillInstructionLine(_chatService.GetChatById(_chatId)?.Skill, includeSkillsFolderPointer: false);
        if (instruction.Length == 0)
            return null;

        try
        {
            var dir = GetSkillAgentDir();
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, SkillAgentFileName);
            // The literal ${base_prompt} is written as-is, not interpolated, so the CLI can
            // substitute its own base prompt before the appended instruction.
            File.WriteAllText(path,
                "---\nname: agent-skill\ndescription: Main agent with the chat skill instruction appended\n---\n\n" +
                "${base_prompt}\n\n" + instruction + "\n");
            return path;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Chat {ChatId}] Failed to write the Kimi Code skill agent file; the skill will not be delivered this turn", _chatId);
            return null;
        }
    }

    protected override void ConfigureEnvironment(ProcessStartInfo startInfo)
    {
        startInfo.Environment["PYTHONIOENCODING"] = "utf-8";
        startInfo.Environment["LANG"] = "en_US.UTF-8";
        startInfo.Environment["LC_ALL"] = "en_US.UTF-8";

        Dictionary<string, string> variables;
        try
        {
            variables = ResolveChatVariables();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load model for chat {ChatId}", _chatId);
            variables = new Dictionary<string, string>();
        }

        // Chat variables are set first and take precedence; process environment entries below are
        // added with TryAdd and never override them.
        foreach (var (key, value) in variables)
        {
            startInfo.Environment[key] = value;
            _logger.LogDebug("Set environment variable {Key} for chat {ChatId}", key, _chatId);
        }

        foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
        {
            var key = (string)entry.Key;
            var value = (string?)entry.Value;
            if (string.IsNullOrEmpty(key) || value == null) continue;
            startInfo.Environment.TryAdd(key, value);
        }

        // Suppress upstream telemetry.
        startInfo.Environment["KIMI_DISABLE_TELEMETRY"] = "1";
    }

    public override async Task<string> SendMessageAsync(
        string message,
        bool planMode = false,
        bool thinkingMode = false,
        string? sessionId = null,
        string? model = null,
        List<ImageData>? images = null,
        Func<Task>? onMessageSavedToChat = null)
    {
        if (string.IsNullOrWhiteSpace(message))
            return "Empty message";

        // Images are not supported; warn rather than fail so the turn can still proceed as text.
        if (images is { Count: > 0 })
        {
            _logger.LogWarning("[Chat {ChatId}] Image input is not supported by the Kimi Code backend; ignoring {Count} image(s)",
                _chatId, images.Count);
        }

        _onMessageSavedToChatCallback = onMessageSavedToChat;

        // Inline user message.
        var userMessage = new Agent.Data.ChatMessage
        {
            ChatId = _chatId,
            Role = "user",
            MessageType = "userInput",
            SessionId = sessionId,
            Raw = JsonSerializer.Serialize(new { role = "user", content = message }),
            CreatedAt = DateTime.UtcNow
        };
        userMessage.Content = new UserInputMessageContent { Text = message };
        SaveMessage(userMessage);
        RaiseMessage(userMessage);

        try
        {
            var workingDirectory = _workspaceService.GetWorkspacePath()
                                   ?? Directory.GetCurrentDirectory();

            // An empty session id is normalized to null so CurrentSessionId checks treat it as not
            // yet known.
            _currentSessionId = string.IsNullOrEmpty(sessionId) ? null : sessionId;

            // The prompt is passed with -p.
            var commandArgs = new List<string>
            {
                "-p", message
            };
            commandArgs.AddRange(BuildCommandArgs(sessionId, ResolveModel(model), workingDirectory));

            SetProcessing(true);

            // All per-turn state is reset before the process starts, because output lines can
            // arrive as soon as StartProcessAsync runs.
            _segmentStartTime = DateTime.UtcNow;
            _turnStartedAtUtc = _segmentStartTime;
            _currentAssistant = null;
            _assistantContent = null;
            _lastAssistantCarrier = null;
            _wireLog = null;
            _structuredEventSeen = false;
            _stopRequested = false;
            _toolNamesByCallId.Clear();
            _turnToolResults.Clear();
            ClearErrorBuffer();

            await StartProcessAsync(commandArgs.ToArray(), workingDirectory);

            // Close stdin so the CLI does not wait for further input.
            try { _process?.StandardInput.Close(); }
            catch (Exception ex) { _logger.LogWarning(ex, "[Chat {ChatId}] Failed to close Kimi Code stdin", _chatId); }

            return "Message sent";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Chat {ChatId}] Failed to start Kimi Code process", _chatId);
            SetProcessing(false);

            var errorMessage = NewAssistant("error", "");
            errorMessage.Content = new ErrorContent { Message = $"Failed to start Kimi Code process: {ex.Message}" };
            SaveMessage(errorMessage);
            RaiseMessage(errorMessage);

            return $"Failed to start Kimi Code process: {ex.Message}";
        }
    }

    public override Task StopAsync(bool addStopErrorMessage = true)
    {
        // Mark the stop so output lines arriving afterwards are ignored.
        _stopRequested = true;

        // Kill the whole process tree.
        try { if (_process is { HasExited: false }) _process.Kill(entireProcessTree: true); }
        catch (Exception ex) { _logger.LogWarning(ex, "[Chat {ChatId}] Kimi Code stop failed", _chatId); }

        SetProcessing(false);

        if (addStopErrorMessage)
        {
            const string text = "Kimi Code was manually stopped";
            var stopMessage = NewAssistant("error", "");
            stopMessage.Content = new ErrorContent { Message = text };
            SaveMessage(stopMessage);
            RaiseMessage(stopMessage);
        }

        return Task.CompletedTask;
    }

    protected override void OnTurnCompleted()
    {
        // The open text segment must be flushed before accounting so that _lastAssistantCarrier
        // points at a saved message whose usage can be updated.
        FlushAssistant(ref _currentAssistant, ref _assistantContent, _segmentStartTime);

        // Turn usage + tool-error status are only available from the on-disk wire log; run
        // the one-shot scan once the (possibly late-arriving) session id is settled.
        AccountTurnFromWireLog();
    }

    /// <summary>
    /// Best-effort: rehydrate KimiCodeWireLog for the session, attach turn usage to the
    /// last consolidated assistant carrier, and reconcile tool-result isError against the
    /// wire log's per-tool-call error set.
    /// </summary>
    private void AccountTurnFromWireLog()
    {
        var wireLog = GetTurnEndWireLog();
        if (wireLog == null)
            return;

        wireLog.Scan(_turnStartedAtUtc, DateTime.UtcNow);
        if (wireLog.HasUsage)
            AttachTurnUsage(wireLog);
        else
            _logger.LogDebug("[Chat {ChatId}] Kimi Code turn recorded no wire usage", _chatId);
        ReconcileToolErrors(wireLog);
    }

    /// <summary>
    /// Attaches turn-level usage to the last consolidated assistant carrier and persists it.
    /// </summary>
    private void AttachTurnUsage(KimiCodeWireLog wireLog)
    {
        // Usage goes on the last text carrier of the turn rather than the current one, because
        // FlushAssistant in OnTurnCompleted has already closed the current segment.
        var carrier = _lastAssistantCarrier;
        if (carrier?.Content is not AssistantMessageContent content)
        {
            _logger.LogDebug("[Chat {ChatId}] Kimi Code usage with no assistant carrier to attach it to", _chatId);
            return;
        }

        // The wire-log totals are narrowed to int; values above int.MaxValue would not fit.
        carrier.InputTokens = (int)wireLog.InputTokens;
        carrier.OutputTokens = (int)wireLog.OutputTokens;
        carrier.CacheReadTokens = (int)wireLog.CacheReadTokens;
        carrier.CacheWriteTokens = (int)wireLog.CacheWriteTokens;

        content.Usage = new UsageInfoContent
        {
            InputTokens = carrier.InputTokens,
            OutputTokens = carrier.OutputTokens,
            CacheWriteTokens = carrier.CacheWriteTokens,
            CacheReadTokens = carrier.CacheReadTokens
        };
        carrier.Content = content;
        _chatService.UpdateMessageTokens(carrier, _chatId);
        _chatService.UpdateMessage(carrier);

        _logger.LogInformation("[Chat {ChatId}] Kimi Code turn: {In}in +{Out}out tokens, cache {CR}r/{CW}w",
            _chatId, carrier.InputTokens, carrier.OutputTokens, carrier.CacheReadTokens, carrier.CacheWriteTokens);
    }

    /// <summary>
    /// Trajectory tool-result lines carry no error status on the wire; flip ToolResultContent.
    /// IsError from the wire log's per-tool-call error set when they disagree at turn end.
    /// </summary>
    private void ReconcileToolErrors(KimiCodeWireLog wireLog)
    {
        foreach (var resultMessage in _turnToolResults)
        {
            if (resultMessage.Content is not ToolResultContent tool)
                continue;
            // A result counts as an error only when its call id is present in the wire log's error
            // set with a true value; a missing id or an unlisted call is treated as success, which
            // can clear an earlier true flag.
            var derived = tool.ToolUseId != null && wireLog.ToolErrors.TryGetValue(tool.ToolUseId, out var e) && e;
            // Only disagreeing results are rewritten and persisted, so a turn whose flags already
            // match the wire log costs no database updates.
            if (derived == tool.IsError)
                continue;
            tool.IsError = derived;
            resultMessage.Content = tool;
            _chatService.UpdateMessage(resultMessage);
            _logger.LogInformation("[Chat {ChatId}] Kimi Code tool result {ToolUseId} flagged isError after wire reconciliation",
                _chatId, tool.ToolUseId);
        }
    }

    /// <summary>
    /// Wire-log handle for the current turn's session, rehydrated once. The resume_hint
    /// can be captured after the process exits; when structured events proved the turn
    /// produced output, a missing id is given a brief grace window.
    /// </summary>
    private KimiCodeWireLog? GetTurnEndWireLog()
    {
        if (_wireLog == null && string.IsNullOrEmpty(CurrentSessionId)
            && _structuredEventSeen && !_stopRequested)
        {
            // The wait polls every 50 ms for at most 2 seconds on the calling thread, so a turn
            // whose resume_hint never arrives ends accounting about 2 s late and then skips it.
            var deadline = DateTime.UtcNow.AddSeconds(2);
            while (string.IsNullOrEmpty(CurrentSessionId) && DateTime.UtcNow < deadline)
                Thread.Sleep(50);
        }
        return GetWireLog();
    }

    private KimiCodeWireLog? GetWireLog()
    {
        // Created once per turn and only after a session id exists; SendMessageAsync resets it to
        // null so a new turn never reuses the previous session's scanner.
        _wireLog ??= string.IsNullOrEmpty(CurrentSessionId)
            ? null
            : new KimiCodeWireLog(CurrentSessionId, _chatId, _logger);
        return _wireLog;
    }

    private void FlushAssistant(ref ChatMessage? carrier, ref AssistantMessageContent? content, DateTime anchor)
    {
        var c = carrier;
        FlushAssistantText(ref carrier, ref content, anchor);
        // Token totals are refreshed only for a carrier that had content and a positive processing
        // time, which FlushAssistantText is expected to set.
        if (c?.Content != null && c.ProcessingTimeMs > 0)
            _chatService.UpdateMessageTokens(c, _chatId);
    }

    protected override async Task ProcessOutputLineAsync(JsonElement root, string raw)
    {
        try
        {
            var role = root.TryGetProperty("role", out var rEl) ? rEl.GetString() : null;
            switch (role)
            {
                case "meta":
                    ProcessMeta(root, raw);
                    break;
                case "assistant":
                    // The flag is set even after a stop, so a stopped turn that had produced
                    // output still suppresses the error buffer.
                    _structuredEventSeen = true;
                    if (_stopRequested) break;
                    ProcessAssistant(root, raw);
                    break;
                case "tool":
                    _structuredEventSeen = true;
                    if (_stopRequested) break;
                    ProcessToolResult(root, raw);
                    break;
                default:
                    _logger.LogDebug("[Chat {ChatId}] Unknown Kimi Code line role: {Raw}", _chatId, raw);
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Chat {ChatId}] Unhandled error in Kimi Code ProcessOutputLineAsync: {Raw}", _chatId, raw);
        }

        await Task.CompletedTask;
    }

    private void ProcessMeta(JsonElement root, string raw)
    {
        var type = root.TryGetProperty("type", out var tEl) ? tEl.GetString() : null;
        switch (type)
        {
            case "session.resume_hint":
                // Session ids are captured even after a stop so the conversation can still be
                // resumed.
                CaptureSessionId(root.TryGetProperty("session_id", out var sEl) ? sEl.GetString() : null, raw);
                break;
            case "turn.step.retrying":
                // Native retry: log the transient error.
                if (_stopRequested) break;
                var attempt = root.TryGetProperty("next_attempt", out var a) && a.ValueKind == JsonValueKind.Number ? a.GetInt32() : 0;
                var maxAttempts = root.TryGetProperty("max_attempts", out var m) && m.ValueKind == JsonValueKind.Number ? m.GetInt32() : 0;
                var errorName = root.TryGetProperty("error_name", out var e) ? e.GetString() : "";
                _logger.LogInformation("[Chat {ChatId}] Kimi Code retrying, attempt {Attempt}/{MaxAttempts} ({Error})",
                    _chatId, attempt, maxAttempts, errorName);
                break;
            // Version line: nothing to do.
            case "system.version":
                break;
            default:
                _logger.LogDebug("[Chat {ChatId}] Unknown Kimi Code meta type: {Raw}", _chatId, raw);
                break;
        }
    }

    private void CaptureSessionId(string? id, string raw)
    {
        // Repeated resume hints with the same id are ignored, so the session event and persistence
        // happen once per id change.
        if (string.IsNullOrEmpty(id) || _currentSessionId == id) return;

        // Read the persisted session id before updating it.
        string? existing = null;
        try { existing = _chatService.GetChatById(_chatId)?.SessionId; }
        catch (Exception ex) { _logger.LogDebug(ex, "[Chat {ChatId}] Could not read chat before session id update", _chatId); }

        _currentSessionId = id;
        RaiseSessionIdChanged();

        // Chats without a positive id are not persisted, but the in-memory id and change event
        // still update.
        if (_chatId > 0)
        {
            try
            {
                _chatService.UpdateChatSessionId(_chatId, id);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[Chat {ChatId}] Failed to persist Kimi Code session id {SessionId}", _chatId, id);
            }
        }

        // No session info message when the persisted id already matches.
        if (existing == id) return;

        var msg = NewAssistant("sessionInfo", raw);
        msg.Content = new SessionInfoContent { SessionId = id, Tools = [] };
        SaveMessage(msg);
        RaiseMessage(msg);
    }

    private void ProcessAssistant(JsonElement root, string raw)
    {
        if (root.TryGetProperty("content", out var cEl))
        {
            switch (cEl.ValueKind)
            {
                case JsonValueKind.String:
                    var text = cEl.GetString();
                    if (!string.IsNullOrEmpty(text))
                        AppendText(text);
                    break;
                case JsonValueKind.Null or JsonValueKind.Undefined:
                    break;
                default:
                    _logger.LogDebug("[Chat {ChatId}] Kimi Code assistant line with non-string content: {Raw}", _chatId, raw);
                    break;
            }
        }

        if (root.TryGetProperty("tool_calls", out var calls) && calls.ValueKind == JsonValueKind.Array)
        {
            foreach (var call in calls.EnumerateArray())
                EmitToolUse(call, raw);
        }
    }

    private void AppendText(string text)
    {
        // Each text line closes any open assistant segment and starts a new one.
        if (_currentAssistant != null)
            FlushAssistant(ref _currentAssistant, ref _assistantContent, _segmentStartTime);
        var carrier = EnsureAssistant();
        _assistantContent!.Content = text;
        carrier.Content = _assistantContent;
    }

    /// <summary>
    /// The continuation clock tracks the most recent tool/step activity, not the assistant
    /// segment start: a chat of many sequential tool calls would otherwise accrue the whole
    /// multi-call span into the next carrier's display duration.
    /// </summary>
    private void ProcessToolResult(JsonElement root, string raw)
    {
        var callId = root.TryGetProperty("tool_call_id", out var idEl) ? idEl.GetString() : "";
        var content = root.TryGetProperty("content", out var cEl) && cEl.ValueKind == JsonValueKind.String
            ? cEl.GetString() ?? "" : "";

        // The error status here is a best guess from the wire log at arrival time; it is false
        // whenever the session id is not yet known, and ReconcileToolErrors corrects it at turn
        // end.
        EmitToolResult(callId, content, IsWireToolError(callId), raw);
        // Restarting the segment clock after each tool result keeps the next assistant segment's
        // duration from including earlier tool calls.
        _segmentStartTime = DateTime.UtcNow;
    }

    /// <summary>
    /// Whether the wire log recorded a tool error for this tool call this turn; false while
    /// no wire log is known.
    /// </summary>
    private bool IsWireToolError(string? toolCallId)
    {
        var wireLog = GetWireLog();
        if (wireLog == null || string.IsNullOrEmpty(toolCallId))
            return false;

        // Re-scan the wire log for this turn's tool-call status.
        wireLog.Scan(_turnStartedAtUtc, DateTime.UtcNow);

        return wireLog.ToolErrors.TryGetValue(toolCallId, out var isErr) && isErr;
    }

    private void EmitToolUse(JsonElement call, string raw)
    {
        // Any open text segment is closed first so tool-use messages appear after the text that
        // preceded them.
        FlushAssistant(ref _currentAssistant, ref _assistantContent, _segmentStartTime);

        var toolCallId = call.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? "" : "";
        var name = "";
        var arguments = new Dictionary<string, object?>();
        if (call.TryGetProperty("function", out var fn) && fn.ValueKind == JsonValueKind.Object)
        {
            if (fn.TryGetProperty("name", out var nEl))
                name = nEl.GetString() ?? "";
            arguments = ParseToolArguments(fn);
        }

        // Calls without an id are still shown but cannot be matched to a result's tool name.
        if (!string.IsNullOrEmpty(toolCallId))
            _toolNamesByCallId[toolCallId] = name;

        var msg = NewAssistant("toolUse", raw);
        msg.Content = new ToolUseContent
        {
            Name = name,
            ToolUseId = toolCallId,
            Input = arguments
        };
        SaveMessage(msg);
        RaiseMessage(msg);
    }

    private void EmitToolResult(string? callId, string content, bool isError, string raw)
    {
        var name = callId != null && _toolNamesByCallId.TryGetValue(callId, out var n) ? n : "";
        var msg = NewAssistant("toolResult", raw);
        msg.Content = new ToolResultContent
        {
            Content = content,
            IsError = isError,
            ToolUseId = callId,
            ToolName = name
        };
        SaveMessage(msg);
        RaiseMessage(msg);
        _turnToolResults.Add(msg);
    }

    private Dictionary<string, object?> ParseToolArguments(JsonElement functionEl)
    {
        if (!functionEl.TryGetProperty("arguments", out var argsEl))
            return new Dictionary<string, object?>();

        try
        {
            switch (argsEl.ValueKind)
            {
                case JsonValueKind.Object:
                    return JsonSerializer.Deserialize<Dictionary<string, object?>>(argsEl.GetRawText())
                        ?? new Dictionary<string, object?>();
                case JsonValueKind.String:
                    // Arguments sent as a JSON-encoded string are parsed a second time; an empty
                    // or malformed string falls to the JsonException handler and yields no
                    // arguments.
                    return JsonSerializer.Deserialize<Dictionary<string, object?>>(argsEl.GetString() ?? "")
                        ?? new Dictionary<string, object?>();
                default:
                    return new Dictionary<string, object?>();
            }
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "[Chat {ChatId}] Kimi Code tool call carried malformed arguments JSON", _chatId);
            return new Dictionary<string, object?>();
        }
    }

    private ChatMessage EnsureAssistant()
    {
        if (_currentAssistant != null)
            return _currentAssistant;
        // The carrier is saved and raised empty first, then filled by AppendText, so the UI sees
        // the message before its text.
        var msg = NewAssistant("output", "");
        _currentAssistant = msg;
        _lastAssistantCarrier = msg;
        EnsureAssistantContent();
        msg.Content = _assistantContent;
        SaveMessage(msg);
        RaiseMessage(msg);
        return msg;
    }

    private void EnsureAssistantContent()
    {
        if (_assistantContent == null)
            _assistantContent = new AssistantMessageContent();
    }

    private ChatMessage NewAssistant(string messageType, string raw)
    {
        return new ChatMessage
        {
            ChatId = _chatId,
            Role = "assistant",
            MessageType = messageType,
            SessionId = CurrentSessionId,
            Raw = raw,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Model variables for this chat, resolved from the chat's model tag, or the selected
    /// model setting when the chat has none.
    /// </summary>
    private Dictionary<string, string> ResolveChatVariables()
    {
        var chat = _chatService.GetChatById(_chatId);
        var modelTag = chat?.Model;
        // The selected model setting is read synchronously; this runs inside synchronous
        // environment and argument setup.
        if (string.IsNullOrEmpty(modelTag))
            modelTag = _settingsService.GetSettingAsync("selectedModel").GetAwaiter().GetResult()?.ToString();
        // A chat without a model tag or selected setting resolves the "default" tag.
        modelTag ??= "default";

        return _modelService.ResolveVariables(modelTag);
    }
}
