using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Agent.Data;
using Agent.Models;

namespace Agent.Services.AgentBackends;

/// <summary>
/// OpenCode CLI backend (https://opencode.ai). Each WebApp turn spawns:
///   opencode run --format json --auto --thinking --dir &lt;work&gt; -m &lt;model&gt; [--session &lt;id&gt;] -- &lt;prompt&gt;
/// and streams line-delimited JSON events from stdout, mapped into ChatMessage rows.
/// SessionId is captured from the first event that carries it and persisted via ChatService.
/// </summary>
public class OpenCodeBackend : AgentBackendBase
{
    private ChatMessage? _currentAssistant;
    private AssistantMessageContent? _assistantContent;
    private string? _currentTextPartId;
    private DateTime _segmentStartTime;

    private long _unattachedInput, _unattachedOutput, _unattachedCacheRead, _unattachedCacheWrite;
    private double _unattachedCost;

    // Set as soon as the CLI prints any structured event. Lets the watchdog
    // tell a process that is actually working apart from one stuck on a
    // silent failure (expired token, unreachable provider).
    private bool _structuredEventSeen;
    private const int StartupTimeoutSeconds = 180;

    private Timer? _startupWatchdog;

    private void StartStartupWatchdog()
    {
        // Any earlier timer is stopped first, so a new turn never leaves two watchdogs armed.
        StopStartupWatchdog();
        // This is a one-shot timer: the period is infinite, so the callback runs at most once. It
        // runs on a thread-pool thread, possibly at the same time as output processing.
        _startupWatchdog = new Timer(_ =>
        {
            StopStartupWatchdog();
            // An event already seen means the CLI is working. A stop already requested means
            // someone else is ending the run. In either case no error row is added.
            if (_structuredEventSeen || _stopRequested)
                return;
            var proc = _process;
            if (proc == null || proc.HasExited)
                return;
            _logger.LogWarning(
                "[Chat {ChatId}] OpenCode produced no events within {Seconds}s, killing the hung process",
                _chatId, StartupTimeoutSeconds);
            // The stop passes addStopErrorMessage false so that only the timeout message below is
            // shown, not a second "manually stopped" error.
            _ = StopAsync(addStopErrorMessage: false);
            var message = NewAssistant("error", "");
            message.Content = new ErrorContent
            {
                Message = $"OpenCode produced no output within {StartupTimeoutSeconds} seconds and was stopped. Send the message again.".Translate()
            };
            SaveMessage(message);
            RaiseMessage(message);
        }, null, TimeSpan.FromSeconds(StartupTimeoutSeconds), Timeout.InfiniteTimeSpan);
    }

    private void StopStartupWatchdog()
    {
        // The field is cleared before Dispose so that repeated or concurrent calls, from the
        // callback itself or from the first event, dispose the timer at most once.
        var watchdog = _startupWatchdog;
        if (watchdog == null) return;
        _startupWatchdog = null;
        try { watchdog.Dispose(); }
        catch (Exception ex) { _logger.LogDebug(ex, "[Chat {ChatId}] Failed to dispose OpenCode startup watchdog", _chatId); }
    }

    public OpenCodeBackend(
        int chatId,
        SettingsService settingsService,
        ChatService chatService,
        WorkspaceService workspaceService,
        ILogger<OpenCodeBackend> logger,
        IServiceScopeFactory scopeFactory,
        ModelService modelService,
        Agent.Services.Proxy.IProxyPortProvider? proxyPortProvider = null)
        : base(chatId, settingsService, chatService, workspaceService, logger, scopeFactory, modelService, proxyPortProvider)
    {
    }

    // While the CLI can still report a hang through its own stderr it must stay
    // silent; once nothing can recover the turn, the captured output is the message.
    protected override bool ShouldSurfaceErrorBuffer => !_structuredEventSeen && !_stopRequested;

    // The skill body is delivered through OPENCODE_CONFIG_CONTENT's
    // "instructions", OpenCode's documented system-prompt path.
    public override bool HasSkillInstructionChannel => true;

    // OpenCode has no Anthropic-style "Skills" directory to install into; the
    // packaged skill content goes through the same instruction channel as above.
    protected override bool HasBuiltInSkillLoader => true;

    /// <summary>
    /// Resolves the `--model` argument. OpenCode uses "provider/model" form (e.g. anthropic/claude-sonnet-4).
    /// If the chat has no per-chat model set, fall back to the MODEL env var from the chat's model
    /// variables, then to anthropic/claude-sonnet-4-20250514.
    /// </summary>
    private string ResolveModel(string? requestedModel)
    {
        // The placeholder "default" counts as no choice. The order is the explicit model, then the
        // MODEL variable, then the fixed fallback. A failure while resolving variables falls
        // through to the fallback instead of aborting the turn.
        if (!string.IsNullOrEmpty(requestedModel) && requestedModel != "default")
            return requestedModel;

        try
        {
            var vars = ResolveChatVariables();
            if (vars.TryGetValue("MODEL", out var envModel) && !string.IsNullOrWhiteSpace(envModel))
                return envModel;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Chat {ChatId}] Failed to resolve MODEL env var for OpenCode", _chatId);
        }

        return "anthropic/claude-sonnet-4-20250514";
    }

    public static bool IsBinaryPresent() => TryResolvePath(out _);

    private static bool TryResolvePath(out string? path)
    {
        return BackendBinaryLocator.TryFind(
            Environment.GetEnvironmentVariable("OPENCODE_PATH"),
            BackendBinaryLocator.OsExecutableName("opencode"),
            out path);
    }

    // --- AgentBackendBase hooks ---

    protected override string GetExecutablePath()
    {
        if (TryResolvePath(out var path))
            return path!;
        throw new FileNotFoundException("OpenCode CLI not found in PATH. Install it: curl -fsSL https://opencode.ai/install | bash (or: npm install -g opencode-ai). You can also set OPENCODE_PATH to the binary.");
    }

    protected override string[] BuildCommandArgs(string? sessionId, string model, string workingDirectory)
    {
        var args = new List<string>
        {
            "run",
            "--format", "json"
        };

        // Always pass --auto so every opencode tool (file edits, bash, etc.) is
        // auto-approved. The WebApp has no UI to resolve OpenCode's per-tool
        // permission prompts; honoring ask/plan-mode without an approval flow
        // just stalls the run.
        args.Add("--auto");

        // --thinking asks the CLI to stream reasoning, which is stored as Thinking on the
        // assistant row.
        args.Add("--thinking");

        // The run command takes the working directory as `--dir`; `--cwd`
        // is not accepted by `opencode run`.
        args.Add("--dir");
        args.Add(workingDirectory);

        args.Add("-m");
        args.Add(model);

        // Without a session id the CLI starts a new session, and its id is captured from the first
        // event that carries it.
        if (!string.IsNullOrEmpty(sessionId))
        {
            args.Add("--session");
            args.Add(sessionId);
        }

        return args.ToArray();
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

        // Chat model variables are written first. The host environment is added afterwards with
        // TryAdd, so a chat variable always wins over an inherited variable of the same name.
        // Swapping the two loops would let the host override the chat's settings.
        foreach (var (key, value) in variables)
        {
            startInfo.Environment[key] = value;
            _logger.LogDebug("Set environment variable {Key} for chat {ChatId}", key, _chatId);
        }

        foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
        {
            var key = (string?)entry.Key;
            var value = (string?)entry.Value;
            // Entries with an empty key or a null value are skipped rather than passed to the
            // child.
            if (!string.IsNullOrEmpty(key) && value != null)
                startInfo.Environment.TryAdd(key, value);
        }

        // Deliver the skill body through OpenCode's own instruction channel.
        var skill = _chatService.GetChatById(_chatId)?.Skill;
        var skillInstruction = BuildSkillInstructionLine(skill, false);

        // A skill that yields no instruction text leaves OPENCODE_CONFIG_CONTENT unset. Writing or
        // serialising failures only cost this turn's skill and do not stop the process from
        // starting.
        if (!string.IsNullOrEmpty(skillInstruction))
        {
            try
            {
                var dir = GetSkillInstructionDir();
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, SkillInstructionFileName);
                File.WriteAllText(path, skillInstruction);
                // The JSON holds only the file path, so the skill body itself never travels
                // through the environment.
                startInfo.Environment["OPENCODE_CONFIG_CONTENT"] = JsonSerializer.Serialize(
                    new Dictionary<string, object> { ["instructions"] = new[] { path } });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[Chat {ChatId}] Failed to write the OpenCode skill instruction file; the skill will not be delivered this turn", _chatId);
            }
        }
    }

    // The packaged skill travels through the instructions of
    // OPENCODE_CONFIG_CONTENT: plain JSON whose "instructions" array names an
    // .md file holding the body. The directory is per chat so two chats never
    // rewrite each other's file, and it lives outside the working directory.
    private const string SkillInstructionFileName = "skill-instruction.md";
    private string? _skillInstructionDir;

    private string GetSkillInstructionDir()
    {
        // The path is computed once per backend instance and depends only on the chat id.
        _skillInstructionDir ??= Path.Combine(AgentPaths.Home, ".opencode-agent", "chats", $"chat-{_chatId}");
        return _skillInstructionDir;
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
        // A blank message is rejected before anything is saved or started.
        if (string.IsNullOrWhiteSpace(message))
            return "Empty message";

        if (images != null && images.Count > 0)
        {
            _logger.LogWarning("[Chat {ChatId}] Image input is not supported by the OpenCode backend; ignoring {Count} image(s)",
                _chatId, images.Count);
        }

        // The user row is saved before the process starts, so it exists even when startup fails.
        _onMessageSavedToChatCallback = onMessageSavedToChat;

        var userMessage = new ChatMessage
        {
            ChatId = _chatId,
            Role = "user",
            MessageType = "userInput",
            SessionId = sessionId,
            Raw = JsonSerializer.Serialize(new { role = "user", message }),
            CreatedAt = DateTime.UtcNow,
            Content = new UserInputMessageContent { Text = message }
        };
        SaveMessage(userMessage);
        RaiseMessage(userMessage);

        try
        {
            var workingDirectory = _workspaceService.GetWorkspacePath() ?? Directory.GetCurrentDirectory();
            var commandArgs = new List<string>(BuildCommandArgs(sessionId, ResolveModel(model), workingDirectory));
            // The "--" ends option parsing, so a prompt that starts with "-" is passed as text and
            // not read as a flag.
            commandArgs.Add("--");
            commandArgs.Add(message);

            // The per-turn state is reset before the process starts, because output lines can
            // arrive as soon as it runs. Leftovers from the previous turn would otherwise leak
            // into this one.
            SetProcessing(true);
            _segmentStartTime = DateTime.UtcNow;
            _currentAssistant = null;
            _assistantContent = null;
            _currentTextPartId = null;
            _structuredEventSeen = false;
            _stopRequested = false;
            _unattachedInput = _unattachedOutput = _unattachedCacheRead = _unattachedCacheWrite = 0;
            _unattachedCost = 0;
            ClearErrorBuffer();

            // The prompt is already on argv (after "--").
            await StartProcessAsync(commandArgs.ToArray(), workingDirectory);

            // Close stdin so the CLI doesn't wait on EOF.
            try { _process?.StandardInput.Close(); } catch (Exception ex) { _logger.LogWarning(ex, "[Chat {ChatId}] Failed to close OpenCode stdin", _chatId); }

            // The watchdog is armed only after the process started. A failed start goes to the
            // catch block and never arms it.
            StartStartupWatchdog();
            return "Message sent";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Chat {ChatId}] Failed to start OpenCode process", _chatId);
            SetProcessing(false);
            var errorMessage = NewAssistant("error", "");
            errorMessage.Content = new ErrorContent { Message = $"Failed to start OpenCode process: {ex.Message}" };
            SaveMessage(errorMessage);
            RaiseMessage(errorMessage);
            return $"Failed to start OpenCode process: {ex.Message}";
        }
    }

    public override Task StopAsync(bool addStopErrorMessage = true)
    {
        // The flag is set before the kill, so output still being read while the tree dies is
        // dropped.
        _stopRequested = true;

        try
        {
            var proc = _process;
            // The whole process tree is killed, so helpers spawned by the CLI do not outlive the
            // stop.
            if (proc is { HasExited: false })
                _process!.Kill(entireProcessTree: true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Chat {ChatId}] OpenCode stop failed", _chatId);
        }

        SetProcessing(false);

        if (addStopErrorMessage)
        {
            var stopMsg = "OpenCode was manually stopped";
            var msg = NewAssistant("error", "");
            msg.Content = new ErrorContent { Message = stopMsg };
            SaveMessage(msg);
            RaiseMessage(msg);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Called once the CLI has exited. Flush whatever assistant text is still
    /// buffered: OpenCode emits no turn-ending event, so without this the last
    /// reply only reaches the chat when the next message starts a new row.
    /// </summary>
    protected override void OnTurnCompleted()
    {
        // OnTurnCompleted keeps the last row's text even if no usage event ever closed it.
        FlushAssistantText(ref _currentAssistant, ref _assistantContent, _segmentStartTime);
    }

    // --- Stream JSON mapping ---

    protected override async Task ProcessOutputLineAsync(JsonElement root, string raw)
    {
        try
        {
        // The first structured event proves the CLI is alive; from here the
        // stalled-process watchdog stops and the watcher trusts genuine errors.
        if (!_structuredEventSeen)
        {
            _structuredEventSeen = true;
            StopStartupWatchdog();
        }

        // The session id is captured even for events that are later dropped after a stop, so a
        // follow-up turn can still resume the session.
        CaptureSessionId(root);

        // Once Stop was requested every emitter call would attach the message to
        // the chat again and SignalR would push it right back, so a late output
        // line is dropped instead of being processed.
        if (_stopRequested) return;

        var rawType = root.TryGetProperty("type", out var rtEl) ? rtEl.GetString() : null;
        // Events come in several envelopes: fields nested in "payload", fields nested in
        // "properties", or fields at the top level. The type is read from the root first, and from
        // "payload" only when the root has none. A "properties" envelope never supplies the type.
        var payload = root;
        if (root.TryGetProperty("payload", out var payloadEl) && payloadEl.ValueKind == JsonValueKind.Object)
        {
            payload = payloadEl;
            if (rawType == null)
                rawType = payloadEl.TryGetProperty("type", out var payloadType) ? payloadType.GetString() : null;
        }
        else if (root.TryGetProperty("properties", out var propertiesEl) && propertiesEl.ValueKind == JsonValueKind.Object)
        {
            payload = propertiesEl;
        }

        if (string.IsNullOrEmpty(rawType))
        {
            _logger.LogDebug("[Chat {ChatId}] OpenCode event without type: {Raw}", _chatId, raw);
            return;
        }

            switch (rawType)
            {
                case "session.created":
                    ProcessSessionCreated(payload, raw);
                    break;

                case "session.idle":
                case "session.status":
                    // Only a busy or retry status switches processing back on. Idle and other
                    // statuses leave the flag as it is, because the turn is treated as finished
                    // when the process exits.
                    if (payload.TryGetProperty("status", out var statusEl)
                        && statusEl.ValueKind == JsonValueKind.Object
                        && statusEl.TryGetProperty("type", out var statusType)
                        && statusType.GetString() is "busy" or "retry")
                    {
                        SetProcessing(true);
                    }
                    break;

                case "session.error":
                case "error":
                    ProcessError(payload, raw);
                    break;

                case "text":
                case "message.part.updated":
                case "message.part.delta":
                    ProcessPart(payload, raw);
                    break;

                case "reasoning":
                    ProcessReasoning(payload, raw);
                    break;

                case "tool":
                case "tool_use":
                    ProcessTool(payload, raw);
                    break;

                case "message.updated":
                    ProcessMessageUpdated(payload, raw);
                    break;

                case "step_finish":
                case "step-finish":
                    // Usage sits either directly on the event or inside its "part". Tokens on the
                    // event itself take precedence.
                    if (payload.ValueKind == JsonValueKind.Object
                        && payload.TryGetProperty("tokens", out var directTokensEl))
                        AttachUsage(directTokensEl, payload);
                    else if (payload.TryGetProperty("part", out var partEl)
                        && partEl.ValueKind == JsonValueKind.Object
                        && partEl.TryGetProperty("tokens", out var tokensEl))
                        AttachUsage(tokensEl, partEl);
                    break;

                case "step_start":
                    break;

                default:
                    _logger.LogDebug("[Chat {ChatId}] Unknown OpenCode event: {Raw}", _chatId, raw);
                    break;
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "[Chat {ChatId}] Unhandled error in OpenCode ProcessOutputLineAsync: {Raw}", _chatId, raw);
        }

        await Task.CompletedTask;
    }

    // --- Per-event handlers ---

    /// <summary>
    /// Takes the session id from the first event that carries it, either as
    /// top-level `sessionID` or as `info.id`, and persists it on the chat.
    /// </summary>
    private void CaptureSessionId(JsonElement root)
    {
        // Only the first id of a backend instance is taken. Later events, including those from a
        // resumed session, cannot change it.
        if (!string.IsNullOrEmpty(_currentSessionId))
            return;

        string? sessionId = root.TryGetProperty("sessionID", out var idEl)
            ? idEl.GetString()
            : null;
        if (string.IsNullOrEmpty(sessionId) && root.TryGetProperty("info", out var infoEl)
            && infoEl.ValueKind == JsonValueKind.Object
            && infoEl.TryGetProperty("id", out var infoIdEl))
            sessionId = infoIdEl.GetString();
        if (string.IsNullOrEmpty(sessionId))
            return;

        string? previousSessionId = null;
        try
        {
            previousSessionId = _chatService.GetChatById(_chatId)?.SessionId;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[Chat {ChatId}] Could not read chat before session id update", _chatId);
        }

        _currentSessionId = sessionId;
        RaiseSessionIdChanged();

        // A chat id of zero or below has no stored chat, so the id is kept in memory only.
        if (_chatId > 0)
        {
            try
            {
                _chatService.UpdateChatSessionId(_chatId, sessionId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[Chat {ChatId}] Failed to persist OpenCode session id {SessionId}", _chatId, sessionId);
            }
        }

        // A sessionInfo row is added only when the id differs from the one already stored on the
        // chat. Resuming the same session therefore adds no duplicate row. If reading the chat
        // failed, the previous id is null and a row is always added.
        if (previousSessionId == sessionId)
            return;

        // Here the model is resolved without the per-chat request, so the JSON shows the model
        // from variables or the fallback, which can differ from the model passed with -m.
        var msg = NewAssistant("sessionInfo", $"{{\"sessionID\":\"{sessionId}\",\"model\":\"{ResolveModel(null)}\"}}");
        msg.Content = new SessionInfoContent
        {
            SessionId = sessionId,
            Tools = new List<string>()
        };
        SaveMessage(msg);
        RaiseMessage(msg);
    }

    private void ProcessSessionCreated(JsonElement ev, string raw)
    {
        var sessionId = ev.TryGetProperty("info", out var info) && info.TryGetProperty("id", out var id)
            ? id.GetString() ?? ""
            : (ev.TryGetProperty("sessionID", out var sid) ? sid.GetString() ?? "" : "");

        var msg = NewAssistant("sessionInfo", raw);
        msg.Content = new SessionInfoContent
        {
            SessionId = sessionId,
            Tools = new List<string>()
        };
        SaveMessage(msg);
        RaiseMessage(msg);
    }

    private void ProcessError(JsonElement ev, string raw)
    {
        string errorText = "Unknown error";
        if (ev.TryGetProperty("error", out var errEl))
        {
            // The error may be a plain string or an object with a message. A top-level "message"
            // is used only when "error" is absent.
            if (errEl.ValueKind == JsonValueKind.String)
                errorText = errEl.GetString() ?? errorText;
            else if (errEl.TryGetProperty("message", out var msgEl))
                errorText = msgEl.GetString() ?? errorText;
        }
        else if (ev.TryGetProperty("message", out var msgEl))
        {
            errorText = msgEl.GetString() ?? errorText;
        }

        _logger.LogError("[Chat {ChatId}] OpenCode error: {Error}", _chatId, errorText);
        // Processing is turned off on the first error event, while the process may still be
        // running.
        SetProcessing(false);

        var msg = NewAssistant("error", raw);
        msg.Content = new ErrorContent { Message = errorText };
        SaveMessage(msg);
        RaiseMessage(msg);
    }

    /// <summary>
    /// Handles `message.part.updated`-style events where the actual part payload is nested in `part`.
    /// Routes text → content, reasoning → thinking, tool → tool handler.
    /// </summary>
    private void ProcessPart(JsonElement ev, string raw)
    {
        var part = ev.TryGetProperty("part", out var partEl) && partEl.ValueKind == JsonValueKind.Object
            ? partEl
            : ev;

        var partType = part.TryGetProperty("type", out var pType) ? pType.GetString() : null;
        // delta events carry the part kind in `field` ("text"/"reasoning")
        if (part.TryGetProperty("field", out var field))
            partType = field.GetString() ?? partType;

        if (partType == "reasoning" || partType == "thinking")
        {
            AppendText(part, isThinking: true);
            return;
        }

        if (partType == "tool")
        {
            ProcessTool(part, raw);
            return;
        }

        // text, text-delta, and any unknown text-like part
        AppendText(part, isThinking: false);
    }

    /// <summary>Handles standalone `reasoning` events (distinct from `text`).</summary>
    private void ProcessReasoning(JsonElement ev, string raw)
    {
        var part = ev.TryGetProperty("part", out var partEl) && partEl.ValueKind == JsonValueKind.Object
            ? partEl
            : ev;
        AppendText(part, isThinking: true);
    }

    /// <summary>
    /// Appends text content to the current assistant message (or opens a new one).
    /// Starts a new row when there is no open row, or when the part changes (different partID
    /// than the open row) unless the open row has no text yet and text is being appended.
    /// </summary>
    private void AppendText(JsonElement part, bool isThinking)
    {
        var partId = part.TryGetProperty("partID", out var pidEl) ? pidEl.GetString()
            : part.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;

        var delta = part.TryGetProperty("delta", out var dEl) ? dEl.GetString() : null;
        var content = part.TryGetProperty("text", out var tEl) ? tEl.GetString() : null;

        // A non-empty delta wins over text. When both are missing or empty the event adds nothing
        // and opens no row.
        var chunk = !string.IsNullOrEmpty(delta) ? delta : content;
        if (string.IsNullOrEmpty(chunk)) return;

        if (_stopRequested) return;

        var current = _currentAssistant;
        // keepRow applies only to non-thinking chunks and only while the open row's Content is
        // null or empty. Once a reply has started, a new part id always splits the row.
        var keepRow = current != null
            && !isThinking && _assistantContent != null && string.IsNullOrEmpty(_assistantContent.Content);

        // A new row opens when none is open, or when a different non-empty part id arrives. An
        // open row that still has no reply text keeps taking plain text even under a new part id.
        // This stops a reasoning-only row from being left behind and split from the answer that
        // follows it. A chunk with no part id always joins the open row.
        if (current == null || !keepRow && !string.IsNullOrEmpty(partId) && partId != _currentTextPartId)
        {
            if (current != null)
                FlushAssistantText(ref _currentAssistant, ref _assistantContent, _segmentStartTime);
            current = EnsureAssistant();
            _currentTextPartId = partId;
        }

        var c = _assistantContent ??= new AssistantMessageContent();
        // Thinking always accumulates. Reply text accumulates only for delta chunks. A chunk taken
        // from "text" replaces Content, because such events carry the whole part so far, not an
        // increment. For example, "Hel" then "Hello" as text gives "Hello", while "Hel" then "lo"
        // as deltas also gives "Hello".
        if (isThinking)
            c.Thinking = (c.Thinking ?? "") + chunk;
        else if (!string.IsNullOrEmpty(delta))
            c.Content = c.Content + chunk;
        else
            c.Content = chunk;

        current.Content = c;
    }

    /// <summary>
    /// OpenCode tool event shape in 1.15:
    ///   { "type": "tool", "part": { "id", "messageID", "sessionID", "type": "tool",
    ///     "tool": "write", "callID": "call_…",
    ///     "state": { "status": "pending"|"running"|"completed"|"error",
    ///                "input": {…}, "output": "…", "error": "…" } } }
    /// Legacy shape (0.x/1.0): { "type": "tool", "tool": "edit", "id": "call_…",
    ///   "status": "running", "input": {…} }, also sent as "tool_use".
    /// Running/pending carries input: emit ToolUseContent. Completed carries output: emit ToolResultContent.
    /// </summary>
    private void ProcessTool(JsonElement ev, string raw)
    {
        var part = ev.TryGetProperty("tool", out var t) && t.ValueKind == JsonValueKind.Object
            ? t
            : ev.TryGetProperty("part", out var p) && p.ValueKind == JsonValueKind.Object
                ? p
                : ev;

        var name = part.TryGetProperty("tool", out var nEl) ? nEl.GetString() ?? ""
            : part.TryGetProperty("name", out var n2En) ? n2En.GetString() ?? "" : "";
        // With a "callID" property present, its null value stays null. Only the legacy "id" path
        // falls back to an empty string.
        var callId = part.TryGetProperty("callID", out var idEl) ? idEl.GetString()
            : part.TryGetProperty("id", out var idEl2) ? idEl2.GetString() ?? "" : "";

        // A tool event with no status at all is treated as completed. It emits both a use row and
        // a result row, with empty output if none is given.
        var status = "completed";
        JsonElement state = default;
        if (part.TryGetProperty("state", out var ste) && ste.ValueKind == JsonValueKind.Object)
        {
            state = ste;
            status = ste.TryGetProperty("status", out var sEl) ? sEl.GetString() ?? "completed" : "completed";
        }
        else if (part.TryGetProperty("status", out var sLegacy))
        {
            status = sLegacy.GetString() ?? "completed";
        }

        var input = state.ValueKind == JsonValueKind.Object && state.TryGetProperty("input", out var inputEl)
            ? inputEl
            : part.TryGetProperty("input", out var inputEl2) ? inputEl2 : default;

        switch (status)
        {
            case "pending":
            case "running":
                EmitToolUse(callId!, name, input, raw);
                // The stop is fire-and-forget after the question row is saved. Any later lines are
                // dropped by the stop check.
                if (ToolCanonicalizer.NormalizeName(name) == "AskUserQuestion")
                {
                    // OpenCode runs with --auto, where the question tool is not an
                    // approval prompt, so the run has to stop here and the user's
                    // answer arrives as the next message.
                    _logger.LogInformation("AskUserQuestion dispatched for chat {ChatId}, stopping so the user can answer", _chatId);
                    _ = StopAsync(addStopErrorMessage: false);
                }
                break;
            case "error":
                var err = state.ValueKind == JsonValueKind.Object && state.TryGetProperty("error", out var errEl)
                    ? errEl.GetString() ?? "Tool error"
                    : part.TryGetProperty("error", out var topErr) ? topErr.GetString() ?? "Tool error" : "Tool error";
                // The error and completed paths emit the use row again before the result. A tool
                // first reported as running will therefore show two use rows for the same call id.
                EmitToolUse(callId!, name, input, raw);
                EmitToolResult(callId!, name, err, isError: true, raw: raw);
                break;
            default:
                var output = state.ValueKind == JsonValueKind.Object && state.TryGetProperty("output", out var outEl)
                    ? outEl.GetString() ?? ""
                    : part.TryGetProperty("output", out var outEl2) ? outEl2.GetString() ?? "" : "";
                EmitToolUse(callId!, name, input, raw);
                EmitToolResult(callId!, name, output, isError: false, raw: raw);
                break;
        }
    }

    private void EmitToolUse(string? callId, string name, JsonElement input, string raw)
    {
        // A tool step ends the text segment: surface any reply text that is
        // still buffered before the tool row is added.
        FlushAssistantText(ref _currentAssistant, ref _assistantContent, _segmentStartTime);
        _currentTextPartId = null;

        var msg = NewAssistant("toolUse", raw);
        msg.Content = new ToolUseContent
        {
            Name = name,
            ToolUseId = callId,
            Input = input.ValueKind != JsonValueKind.Object
                ? new Dictionary<string, object?>()
                : JsonSerializer.Deserialize<Dictionary<string, object?>>(input.GetRawText()) ?? new Dictionary<string, object?>()
        };
        SaveMessage(msg);
        RaiseMessage(msg);
    }

    private void EmitToolResult(string? callId, string name, string content, bool isError, string raw)
    {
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
    }

    private void ProcessMessageUpdated(JsonElement ev, string raw)
    {
        var info = ev.TryGetProperty("info", out var infoEl) && infoEl.ValueKind == JsonValueKind.Object
            ? infoEl
            : ev;

        if (info.TryGetProperty("tokens", out var tokensEl) || info.TryGetProperty("cost", out _))
        {
            // A cost without tokens still attaches, with zero token counts.
            AttachUsage(tokensEl.ValueKind == JsonValueKind.Object ? tokensEl : default, info);
        }

        // Only an error object with a non-empty message produces an error row. A string error here
        // is ignored.
        if (info.TryGetProperty("error", out var errEl) && errEl.ValueKind == JsonValueKind.Object
            && errEl.TryGetProperty("message", out var msgEl)
            && !string.IsNullOrEmpty(msgEl.GetString()))
        {
            var msg = NewAssistant("error", raw);
            msg.Content = new ErrorContent { Message = msgEl.GetString()! };
            SaveMessage(msg);
            RaiseMessage(msg);
        }
    }

    private void AttachUsage(JsonElement tokens, JsonElement info)
    {
        var hasTokens = tokens.ValueKind == JsonValueKind.Object;
        var input = hasTokens && tokens.TryGetProperty("input", out var iEl) && iEl.ValueKind == JsonValueKind.Number ? iEl.GetInt64() : 0;
        var output = hasTokens && tokens.TryGetProperty("output", out var oEl) && oEl.ValueKind == JsonValueKind.Number ? oEl.GetInt64() : 0;
        long cacheRead = 0, cacheWrite = 0;
        if (hasTokens && tokens.TryGetProperty("cache", out var cacheEl) && cacheEl.ValueKind == JsonValueKind.Object)
        {
            cacheRead = cacheEl.TryGetProperty("read", out var cr) && cr.ValueKind == JsonValueKind.Number ? cr.GetInt64() : 0;
            cacheWrite = cacheEl.TryGetProperty("write", out var cw) && cw.ValueKind == JsonValueKind.Number ? cw.GetInt64() : 0;
        }

        var cost = info.TryGetProperty("cost", out var costEl) && costEl.ValueKind == JsonValueKind.Number ? costEl.GetDouble() : 0;

        var carrier = _currentAssistant;
        // Usage can arrive before any reply text exists, for example after a tool-only step. It is
        // summed here and added to the next row that carries usage, so no tokens or cost are
        // dropped. The sums are cleared at the start of each turn, so anything still stashed when
        // the CLI exits is lost.
        if (carrier == null)
        {
            _logger.LogDebug("[Chat {ChatId}] OpenCode usage arrived with no assistant carrier, stashing", _chatId);
            _unattachedInput += input;
            _unattachedOutput += output;
            _unattachedCacheRead += cacheRead;
            _unattachedCacheWrite += cacheWrite;
            _unattachedCost += cost;
            return;
        }

        // Stashed totals are folded in once and then zeroed. A second usage event can never count
        // them twice. For example, a stash of 100 input tokens plus a carrier event of 50 writes
        // 150.
        input += _unattachedInput;
        output += _unattachedOutput;
        cacheRead += _unattachedCacheRead;
        cacheWrite += _unattachedCacheWrite;
        cost += _unattachedCost;
        _unattachedInput = _unattachedOutput = _unattachedCacheRead = _unattachedCacheWrite = 0;
        _unattachedCost = 0;

        // The counts are cast from long to int with no check, so a value above int.MaxValue wraps.
        carrier.InputTokens = (int)input;
        carrier.OutputTokens = (int)output;
        carrier.CacheReadTokens = (int)cacheRead;
        carrier.CacheWriteTokens = (int)cacheWrite;
        carrier.Cost = cost;
        EnsureAssistantContent();
        _assistantContent!.Usage = new UsageInfoContent
        {
            InputTokens = (int)input,
            OutputTokens = (int)output,
            CacheWriteTokens = (int)cacheWrite,
            CacheReadTokens = (int)cacheRead
        };
        carrier.Content = _assistantContent;

        // Processing time is set only on the first attach to a row. The segment clock then
        // restarts, so the next row measures only its own span.
        if (carrier.ProcessingTimeMs == 0 && _segmentStartTime != default)
            carrier.ProcessingTimeMs = (int)(DateTime.UtcNow - _segmentStartTime).TotalMilliseconds;
        _segmentStartTime = DateTime.UtcNow;

        _chatService.UpdateMessageTokens(carrier, _chatId);
        _chatService.UpdateMessage(carrier);

        // Attaching usage closes the row. The next text chunk opens a fresh assistant row, so each
        // row holds at most one usage record.
        _currentAssistant = null;
        _assistantContent = null;

        _logger.LogInformation("[Chat {ChatId}] OpenCode turn: {In}in +{Out}out tokens, cache {CR}r/{CW}w, cost {Cost}",
            _chatId, input, output, cacheRead, cacheWrite, cost);
    }

    // --- Helpers ---

    private ChatMessage EnsureAssistant()
    {
        if (_currentAssistant != null) return _currentAssistant;

        var msg = NewAssistant("output", "");
        _currentAssistant = msg;
        EnsureAssistantContent();
        msg.Content = _assistantContent;
        SaveMessage(msg);
        RaiseMessage(msg);
        return msg;
    }

    private void EnsureAssistantContent()
    {
        _assistantContent ??= new AssistantMessageContent();
    }

    private ChatMessage NewAssistant(string messageType, string raw) => new()
    {
        ChatId = _chatId,
        Role = "assistant",
        MessageType = messageType,
        SessionId = CurrentSessionId,
        Raw = raw,
        CreatedAt = DateTime.UtcNow
    };

    /// <summary>
    /// Resolve ${KEY} placeholders from the chat's model definition.
    /// </summary>
    private Dictionary<string, string> ResolveChatVariables()
    {
        var chat = _chatService.GetChatById(_chatId);
        var modelName = chat?.Model;
        if (string.IsNullOrEmpty(modelName))
            modelName = _settingsService.GetSettingAsync("selectedModel").GetAwaiter().GetResult()?.ToString();
        modelName ??= "default";
        return _modelService.ResolveVariables(modelName);
    }

    public static readonly BackendInstallInfo Install = new()
    {
        BackendType = "opencode",
        DisplayName = "OpenCode",
        NpmPackage = "opencode-ai",
        Version = "",
        VersionEnvVar = "OPENCODE_VERSION",
        ExecutableName = "opencode",
        PathEnvOverride = "OPENCODE_PATH",
        ManualHint = "Install OpenCode: npm install -g opencode-ai (or: curl -fsSL https://opencode.ai/install | bash)"
    };
}
