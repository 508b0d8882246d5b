using System.Diagnostics;
using System.Text.Json;
using Agent.Data;
using Agent.Models;
using Agent.Services.Proxy;

namespace Agent.Services.AgentBackends.DeepSeekHarness;

// Agent backend that hosts the DeepSeek Harness ("dsh") runtime over its JSON-RPC control plane. This
// backend owns the runtime client (the single instance field the base class observes), the session, and
// the event mapping.
public class DeepSeekHarnessBackend : AgentBackendBase, IResumableFromMessage
{
    private const string ProviderId = "deepseek-official";

    private const string DefaultModel = "deepseek-v4-flash";

    // Per-chat counter so a respawn / model switch (dsh pins provider and model at runtime spawn)
    // never produces a colliding session id.
    private static int _sessionSeq = System.Random.Shared.Next(1000, 999999);

    // One turn on one chat at a time; a message arriving mid-turn waits for the current turn to finish
    // instead of interleaving prompts.
    private readonly SemaphoreSlim _turnGate = new(1, 1);

    // session.status "running"/"idle" is the server's turn boundary for our own session; completes when
    // the root session returns to idle.
    private TaskCompletionSource<bool>? _turnCompletion;

    private DshJsonRpcClient? _client;

    private string? _runningModel;

    private bool _sawRootRunning;

    // Keep-warm idle timer state (per turn window). The runtime stays alive between turns; after
    // DSH_IDLE_SHUTDOWN_SECONDS of quiet the runtime is torn down.
    private CancellationTokenSource? _idleShutdownCts;

    // Unknown event types are logged once each, never silently mis-rendered.
    private readonly HashSet<string> _unknownEventTypes =
        new(StringComparer.Ordinal);

    // Events for session ids with no registered renderer are skipped; each skipped session id is
    // logged once.
    private readonly HashSet<string> _skippedSessionIds =
        new(StringComparer.Ordinal);

    // Maps a runtime session id to the renderer for the chat it renders into: the root session to this
    // backend's own chat, and a created child session to its child chat.
    private readonly Dictionary<string, DshSessionRenderer> _renderersBySessionId = new();

    // The session_info row, kept so the request/header event can enrich it with the merged tool set and
    // the system prompt length.
    private ChatMessage? _sessionInfoMessage;

    private bool _sessionInfoHeaderSeen;

    // The live turn block mapping (root session only; child sessions own their own renderers).
    private readonly DshSessionRenderer _rootRenderer;

    public DeepSeekHarnessBackend(
        int chatId,
        SettingsService settingsService,
        ChatService chatService,
        WorkspaceService workspaceService,
        ILogger<DeepSeekHarnessBackend> logger,
        IServiceScopeFactory scopeFactory,
        ModelService modelService,
        IProxyPortProvider? proxyPortProvider = null)
        : base(chatId, settingsService, chatService, workspaceService, logger, scopeFactory, modelService, proxyPortProvider)
    {
        // The root renderer reports live messages to this chat, and its stop callback starts
        // StopAsync(false) without awaiting it, so no stop error block is added on that path.
        _rootRenderer = new DshSessionRenderer(chatId, chatService, logger, RaiseMessage, () => _ = StopAsync(false));
    }

    // Stream errors build dedicated error blocks; keep stdout clean.
    protected override bool ShouldSurfaceErrorBuffer => false;

    public override bool HasSkillInstructionChannel => true;

    /// <summary>Whether a DeepSeek Harness runtime is already provisioned on this machine.</summary>
    public static bool IsBinaryPresent()
    {
        return DeepSeekHarnessRuntimeProvisioner.IsRuntimePresent();
    }

    protected override string GetExecutablePath()
    {
        return DeepSeekHarnessRuntimeProvisioner.ResolveBinLaunch().Item1;
    }

    protected override string[] BuildCommandArgs(string sessionId, string model, string workingDirectory)
    {
        return new[] { DeepSeekHarnessRuntimeProvisioner.ConfigPath };
    }

    protected override void ConfigureEnvironment(ProcessStartInfo startInfo)
    {
        foreach (var kv in ResolveChatVariables()) startInfo.Environment[kv.Key] = kv.Value;
    }

    protected override Task ProcessOutputLineAsync(JsonElement root, string raw)
    {
        return Task.CompletedTask;
    }

    // The JSON-RPC client is the one instance field the base class observes.
    public override bool IsProcessRunning() => _client is { IsRunning: true };

    public override async Task<string?> SendMessageAsync(
        string message,
        bool planMode = false,
        bool thinkingMode = false,
        string? sessionId = null,
        string? model = null,
        List<ImageData>? images = null,
        Func<Task>? onMessageSavedToChat = null)
    {
        if (string.IsNullOrWhiteSpace(message)) return "Empty message";
        if (images is { Count: > 0 })
        {
            _logger.LogWarning(
                "[Chat {ChatId}] Image input is not yet wired through the DeepSeek Harness backend; ignoring {Count} image(s)",
                _chatId, images.Count);
        }

        _onMessageSavedToChatCallback = onMessageSavedToChat;

        var userMessage = new ChatMessage
        {
            ChatId = _chatId,
            Role = "user",
            MessageType = "userInput",
            SessionId = sessionId,
            Raw = JsonSerializer.Serialize(new { role = "user", content = message }),
            CreatedAt = DateTime.UtcNow,
        };
        userMessage.Content = new UserInputMessageContent { Text = message };
        SaveMessage(userMessage);
        RaiseMessage(userMessage);

        // The user message is saved and raised before the gate is entered, so it shows at once
        // even while an earlier turn still holds the gate.
        await _turnGate.WaitAsync();
        try
        {
            return await RunTurnAsync(message, sessionId, model, userMessage.Id);
        }
        finally
        {
            _turnGate.Release();
        }
    }

    // The turn window: processing=true spans the whole start → session.prompt → turn end window, while
    // the runtime itself stays warm. Ordering inside the window: subscribe → start → prompt → await the
    // server's idle status.
    private async Task<string?> RunTurnAsync(string message, string? sessionId, string? model, int currentMessageId)
    {
        Dictionary<string, string> vars;
        try
        {
            vars = ResolveChatVariables();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Chat {ChatId}] Failed to resolve model variables for dsh", _chatId);
            vars = new Dictionary<string, string>();
        }

        var apiKey = ResolveDeepSeekApiKey(vars);
        if (string.IsNullOrEmpty(apiKey))
        {
            return EmitError("DEEPSEEK_API_KEY is not set. Add it to the chat model (or the system environment) and try again.");
        }

        var resolvedModel = ResolveModel(model, vars);
        // The chat workspace is passed to the runtime as an explicit field; the process cwd is the
        // fallback only when the chat has no configured workspace.
        var workingDirectory = _workspaceService.GetWorkspacePath() ?? Directory.GetCurrentDirectory();

        // These resets must run before the runtime is touched. A previous stop leaves
        // _stopRequested and DropFurtherChunks set, and both would otherwise swallow this turn's
        // output or failures.
        _stopRequested = false;
        _rootRenderer.DropFurtherChunks = false;
        _rootRenderer.BeginTurn();
        ClearErrorBuffer();

        // A new turn cancels any pending idle-shutdown timer.
        if (_idleShutdownCts != null)
        {
            // The pending idle timer is cancelled before EnsureRuntimeAsync, so the timer cannot
            // dispose the client between reuse and prompt.
            await _idleShutdownCts.CancelAsync();
        }

        try
        {
            // Processing goes true before spawning. The idle timer also checks IsProcessing, so it
            // leaves a runtime alone while it boots.
            SetProcessing(true);

            var (client, spawnedFresh) = await EnsureRuntimeAsync(vars, resolvedModel, workingDirectory, sessionId);

            // Both are reset after EnsureRuntimeAsync and before the prompt. A running status left
            // over from an earlier turn then cannot complete this one.
            // RunContinuationsAsynchronously keeps the turn tail off the notification thread that
            // calls TrySetResult.
            _sawRootRunning = false;
            _turnCompletion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            // A fresh runtime has no conversation memory: prepend a condensed recap of the real chat so
            // respawns / model switches never wipe the agent's context.
            var promptText = message;
            // The recap is added only on a freshly spawned runtime, because a warm runtime already
            // holds the conversation. currentMessageId lets Build treat the just-saved user row on
            // its own.
            if (spawnedFresh && DshContextRecap.IsEnabled(vars))
            {
                var settled = _chatService.GetChatWithMessages(_chatId)?.Messages;
                var recap = DshContextRecap.Build(settled, currentMessageId);
                if (!string.IsNullOrEmpty(recap))
                {
                    promptText = recap + "\n\n" + promptText;
                    _logger.LogInformation(
                        "[Chat {ChatId}] Prepended a context recap ({Length} chars) for the fresh dsh runtime",
                        _chatId, recap.Length);
                }
            }

            // EnsureRuntimeAsync always sets _currentSessionId before returning, either by minting
            // a new id or by keeping the live one.
            await client.PromptAsync(_currentSessionId!, promptText);
            // This completes on the root's running→idle pair. It faults on a turn/end error or
            // when the process closes, and either fault lands in the catch below.
            await _turnCompletion.Task;

            SetProcessing(false);
            CompleteTurn();
            return _rootRenderer.FinalAssistantText ?? "Message sent";
        }
        catch (Exception ex)
        {
            SetProcessing(false);
            return HandleTurnFailure(ex);
        }
        finally
        {
            // The idle timer is armed after success and after failure alike, so a runtime left
            // running by a failed turn is still reaped.
            ScheduleIdleShutdown(vars);
        }
    }

    // Keep-warm: after the turn window the runtime stays up; a timer stops it after the configured idle
    // seconds so a quiet chat does not hold a process forever. 0 disables the timer.
    private void ScheduleIdleShutdown(Dictionary<string, string> vars)
    {
        // Only one timer is ever pending. Arming a new one cancels and disposes the previous one
        // first.
        _idleShutdownCts?.Cancel();
        _idleShutdownCts?.Dispose();
        _idleShutdownCts = null;

        var delaySeconds = ReadIdleShutdownSeconds(vars);
        // Zero or a negative value disables the keep-warm shutdown entirely.
        if (delaySeconds <= 0) return;

        var cts = new CancellationTokenSource();
        _idleShutdownCts = cts;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds), cts.Token);
                var client = _client;
                // IsProcessing is checked again when the timer fires, because a turn may have
                // started after the timer was armed.
                if (client is { IsRunning: true } && !IsProcessing)
                {
                    _logger.LogInformation(
                        "[Chat {ChatId}] dsh runtime idle for {Seconds}s; shutting it down (the next message boots a fresh one)",
                        _chatId, delaySeconds);
                    // Disposing leaves _client null, so the next message spawns a fresh runtime.
                    await DisposeClientAsync();
                }
            }
            catch (OperationCanceledException)
            {
                // a new turn or a stop cancelled the timer
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[Chat {ChatId}] dsh idle shutdown failed", _chatId);
            }
        });
    }

    private static int ReadIdleShutdownSeconds(Dictionary<string, string> vars)
    {
        // A chat value wins only if it parses as an int. A non-numeric chat value falls through to
        // the process environment, then to the 300-second default (five minutes).
        if (vars != null && vars.TryGetValue("DSH_IDLE_SHUTDOWN_SECONDS", out var fromChat) &&
            int.TryParse(fromChat, out var parsed))
        {
            return parsed;
        }

        if (int.TryParse(Environment.GetEnvironmentVariable("DSH_IDLE_SHUTDOWN_SECONDS"), out var fromEnv))
        {
            return fromEnv;
        }

        return 300;
    }

    // Common turn completion tail: bank the still-open block, signal the natural turn end, fire the turn
    // callback, and save the markdown snapshot.
    private void CompleteTurn()
    {
        // Pending content is flushed before OnNaturalTurnEnd, so the final block is banked before
        // the turn is reported as ended.
        _rootRenderer.FlushPending();
        OnNaturalTurnEnd();

        // The callback is taken and cleared before it runs, so it fires at most once per
        // SendMessageAsync.
        var callback = _onMessageSavedToChatCallback;
        _onMessageSavedToChatCallback = null;
        if (callback != null)
        {
            _logger.LogInformation("Executing onMessageSavedToChat callback for chat {ChatId} after dsh turn", _chatId);
            // The callback runs off the turn path. Its failures are only logged and never fail the
            // turn.
            _ = Task.Run(async () =>
            {
                try
                {
                    await callback();
                }
                catch (Exception ex)
                {
                    Extensions.LogException(_logger, ex, "Failed to execute onMessageSavedToChat callback for chat {ChatId}", _chatId);
                }
            });
        }

        // Chats without a positive id have no stored chat to export.
        if (_chatId > 0)
        {
            try
            {
                _chatService.SaveChatAsMarkdown(_chatId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save chat {ChatId} as markdown after dsh turn", _chatId);
            }
        }
    }

    private string HandleTurnFailure(Exception ex)
    {
        // After a stop, the failure usually comes from the disposed runtime closing. StopAsync
        // already writes its own stop block, so no error block is emitted here.
        if (_stopRequested)
        {
            _logger.LogInformation("[Chat {ChatId}] dsh turn ended by stop: {Message}", _chatId, ex.Message);
            return "DeepSeek Harness was manually stopped";
        }

        var text = ex switch
        {
            DshRpcException rpc => $"DeepSeek Harness rejected the request ({rpc.Code}): {rpc.Message}",
            DshTransportClosedException => "DeepSeek Harness runtime closed unexpectedly: " + ex.Message,
            TimeoutException => ex.Message,
            _ => "DeepSeek Harness turn failed: " + ex.Message,
        };
        _logger.LogError(ex, "[Chat {ChatId}] dsh turn failed", _chatId);
        return EmitError(text);
    }

    private string EmitError(string text)
    {
        var errorMessage = new ChatMessage
        {
            ChatId = _chatId,
            Role = "assistant",
            MessageType = "error",
            SessionId = CurrentSessionId,
            Raw = JsonSerializer.Serialize(new { error = text }),
            CreatedAt = DateTime.UtcNow,
        };
        errorMessage.Content = new ErrorContent { Message = text };
        SaveMessage(errorMessage);
        RaiseMessage(errorMessage);
        return text;
    }

    // The runtime env (and its provider selection) is fixed at spawn. A warm runtime is therefore reused
    // only for the same model; a model change boots a fresh runtime with a new session (context is not
    // dropped — the per-turn recap covers it).
    private async Task<(DshJsonRpcClient Client, bool Spawned)> EnsureRuntimeAsync(
        Dictionary<string, string> vars, string model, string workingDirectory, string? incomingSessionId)
    {
        var warm = _client;
        // A warm runtime is reused only when it is alive and was spawned for the same model.
        // Provider and model are fixed at spawn.
        if (warm is { IsRunning: true } && _runningModel == model)
        {
            // The live session id wins over a persisted id that differs, and the stored value is
            // rewritten to match.
            if (incomingSessionId != null && incomingSessionId != _currentSessionId)
            {
                _logger.LogInformation(
                    "[Chat {ChatId}] Persisted dsh session {Persisted} differs from the live session {Live}; keeping the live session",
                    _chatId, incomingSessionId, _currentSessionId);
                // Heal the persisted value to the live session.
                PersistCurrentSessionId();
            }
            return (_client!, false);
        }

        if (warm is { IsRunning: true })
        {
            _logger.LogInformation(
                "[Chat {ChatId}] Restarting the dsh runtime: model changed from {Old} to {New} (initialize params are process-wide)",
                _chatId, _runningModel, model);
        }
        else
        {
            _logger.LogInformation("[Chat {ChatId}] Starting a fresh dsh runtime (no live process)", _chatId);
        }

        // The old runtime is shut down before a new session id is minted, so events from the dying
        // process cannot match the new id.
        await DisposeClientAsync();

        // The id has the form dsh-<chatId>-<seq>. For example, chat 42 with the counter at 1001
        // yields "dsh-42-1001".
        _currentSessionId = MintSessionId(_chatId);
        _runningModel = model;
        PersistCurrentSessionId();
        RaiseSessionIdChanged();

        // A respawn restarts dsh's own session counter, so stale per-chat renderers would collide with
        // the fresh session ids — drop them all and re-register only the new root.
        _renderersBySessionId.Clear();
        _rootRenderer.SessionId = _currentSessionId;
        _renderersBySessionId[_currentSessionId] = _rootRenderer;
        _sessionInfoHeaderSeen = false;

        // Handlers are wired before StartAsync, so notifications sent during startup are not lost.
        var client = new DshJsonRpcClient(_logger);
        WireClient(client);

        // _client is assigned only after StartAsync succeeds. If start fails, IsProcessRunning
        // stays false and the next turn tries again.
        await client.StartAsync(BuildStartup(vars, model, workingDirectory), CancellationToken.None);
        _client = client;
        EmitSessionInfo(model);
        return (client, true);
    }

    // Subscribes BEFORE any request so no notification is missed.
    private void WireClient(DshJsonRpcClient client)
    {
        client.OnStderrLine += line => _logger.LogInformation("[Chat {ChatId}] dsh runtime stderr: {Line}", _chatId, line);
        client.OnClosed += closed =>
        {
            _logger.LogWarning("[Chat {ChatId}] dsh runtime process closed: {Message}", _chatId, closed.Message);
            // A process exit mid-turn faults the pending turn, so RunTurnAsync does not wait
            // forever for an idle status.
            _turnCompletion?.TrySetException(closed);
        };
        client.Notifications.SessionEvent += OnSessionEvent;
        client.Notifications.SessionStatus += OnSessionStatus;
        client.Notifications.SubagentStarted += OnSubagentStarted;
        client.Notifications.SubagentFinished += OnSubagentFinished;
    }

    private DshRuntimeStartup BuildStartup(Dictionary<string, string> vars, string model, string workingDirectory)
    {
        var sessionRoot = DshHome.SessionRootFor(_chatId);
        // The per-chat session root is created before the runtime is started with it.
        Directory.CreateDirectory(sessionRoot);

        // The provider API key comes from the chat's variable resolution (chat model → system env),
        // never the persisted runtime config.
        var environment = new Dictionary<string, string>(vars)
        {
            ["LANG"] = "en_US.UTF-8",
            ["LC_ALL"] = "en_US.UTF-8",
            ["DSH_CORDIS_CONFIG"] = DeepSeekHarnessRuntimeProvisioner.ConfigPath,
            ["DSH_CWD"] = workingDirectory,
            ["DSH_SESSION_ROOT"] = sessionRoot + Path.DirectorySeparatorChar,
        };

        var skillInstruction = AgentBackendBase.BuildSkillInstructionLine(
            _chatService.GetChatById(_chatId)?.Skill, includeSkillsFolderPointer: true);
        if (!string.IsNullOrEmpty(skillInstruction))
        {
            // The system prompt is overridden only when the chat's skill yields an instruction
            // line. Otherwise the runtime keeps its own prompt.
            environment["DSH_SYSTEM_PROMPT"] = "You are a coding agent.\n\n" + skillInstruction;
        }

        // Endpoint compat gate: some OpenAI-compatible gateways reject reasoning params, so a custom
        // DEEPSEEK_BASE_URL is routed through a loopback compat proxy when one is returned for it.
        if (environment.TryGetValue("DEEPSEEK_BASE_URL", out var upstreamBaseUrl) &&
            !string.IsNullOrWhiteSpace(upstreamBaseUrl))
        {
            // This blocks synchronously on the proxy setup. A null result keeps the upstream URL
            // unchanged.
            var wrapped = DshEndpointCompatProxy.WrapAsync(upstreamBaseUrl, _logger)
                .GetAwaiter().GetResult();
            if (wrapped != null)
            {
                environment["DEEPSEEK_BASE_URL"] = wrapped;
                _logger.LogInformation(
                    "[Chat {ChatId}] dsh endpoint {Upstream} routed through the compat proxy at {Wrapped}",
                    _chatId, upstreamBaseUrl, wrapped);
            }
        }

        return new DshRuntimeStartup
        {
            BinPath = DeepSeekHarnessRuntimeProvisioner.ResolveBinPath(),
            ConfigPath = DeepSeekHarnessRuntimeProvisioner.ConfigPath,
            WorkingDirectory = workingDirectory,
            Provider = ProviderId,
            Model = model,
            SessionRoot = sessionRoot,
            Environment = environment,
        };
    }

    // One session_info row per runtime, emitted right after the client starts.
    private void EmitSessionInfo(string model)
    {
        // ServerInfo may be null, in which case the runtime name and version are stored as null.
        var info = _client!.ServerInfo;
        var sessionInfoData = new
        {
            type = "sessionInfo",
            agent = "deepseek-harness",
            model,
            session_id = _currentSessionId,
            runtimeName = info?.Name,
            runtimeVersion = info?.Version,
        };
        _sessionInfoMessage = new ChatMessage
        {
            ChatId = _chatId,
            Role = "assistant",
            MessageType = "sessionInfo",
            SessionId = _currentSessionId,
            Raw = JsonSerializer.Serialize(sessionInfoData),
            CreatedAt = DateTime.UtcNow,
        };
        // Until a request/header enriches it, the tool list holds only the agent name and the
        // model as placeholders.
        _sessionInfoMessage.Content = new SessionInfoContent
        {
            SessionId = _currentSessionId ?? string.Empty,
            Tools = new List<string> { "deepseek-harness", model },
        };
        SaveMessage(_sessionInfoMessage);
        RaiseMessage(_sessionInfoMessage);
    }

    // The merged tool set arrives with the first request/header event; enrich the session_info content
    // with it once.
    private void OnRequestHeader(JsonElement data)
    {
        // Enrichment happens once per runtime. The flag resets in EnsureRuntimeAsync when a new
        // runtime spawns.
        if (_sessionInfoHeaderSeen) return;

        var toolNames = ReadHeaderToolNames(data);
        // A header without tool names leaves the flag unset, so a later header can still enrich
        // the row.
        if (toolNames == null || toolNames.Count == 0) return;

        var systemPrompt = ReadHeaderSystemPrompt(data);
        if (systemPrompt != null)
        {
            // Only the prompt's length is recorded, appended as an extra entry in the tool list.
            toolNames.Add($"system prompt: {systemPrompt.Length} chars");
        }

        // The seen flag is set only after a session_info row exists to update.
        if (_sessionInfoMessage?.Content is not SessionInfoContent content) return;

        _sessionInfoHeaderSeen = true;
        content.Tools = toolNames;
        _sessionInfoMessage.Content = content;
        _chatService.UpdateMessage(_sessionInfoMessage);
        _logger.LogInformation(
            "[Chat {ChatId}] dsh request/header enriched the session info with {Count} tools",
            _chatId, toolNames.Count);
    }

    // `tools` is an array of names (strings) or records carrying `name`, either at the data root or under
    // `data.header`. Entries without a usable name are skipped; no tools array at all yields null.
    private static List<string>? ReadHeaderToolNames(JsonElement data)
    {
        JsonElement? toolsElement = null;
        // A top-level tools array takes precedence over data.header.tools.
        if (data.TryGetProperty("tools", out var direct) && direct.ValueKind == JsonValueKind.Array)
        {
            toolsElement = direct;
        }
        else if (data.TryGetProperty("header", out var header) && header.ValueKind == JsonValueKind.Object &&
                 header.TryGetProperty("tools", out var nested) && nested.ValueKind == JsonValueKind.Array)
        {
            toolsElement = nested;
        }

        if (toolsElement is not { ValueKind: JsonValueKind.Array } tools) return null;

        var names = new List<string>();
        foreach (var tool in tools.EnumerateArray())
        {
            var name = tool.ValueKind == JsonValueKind.String
                ? tool.GetString()
                : tool.ValueKind == JsonValueKind.Object && tool.TryGetProperty("name", out var n)
                    ? n.GetString()
                    : null;
            // Null or empty names are dropped. Non-string, non-object entries therefore add
            // nothing.
            if (!string.IsNullOrEmpty(name)) names.Add(name);
        }

        return names;
    }

    // The system prompt lands in a header field; probe the plausible keys — under `data` directly, or
    // under `data.header` likewise. Absent → null.
    private static string? ReadHeaderSystemPrompt(JsonElement data)
    {
        // "systemPrompt" is checked before "system" at the data root, and both are checked before
        // the header object.
        foreach (var (element, key) in new[] { (data, "systemPrompt"), (data, "system") })
        {
            if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(key, out var value) &&
                value.ValueKind == JsonValueKind.String)
            {
                return value.GetString();
            }
        }

        if (data.TryGetProperty("header", out var nested) && nested.ValueKind == JsonValueKind.Object)
        {
            foreach (var key in new[] { "systemPrompt", "system" })
            {
                if (nested.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String)
                {
                    return value.GetString();
                }
            }
        }

        return null;
    }

    // Best-effort only — a failed write leaves the in-memory value correct for the process lifetime.
    private void PersistCurrentSessionId()
    {
        // Nothing is written for chats without a positive id or while no session is active.
        if (_chatId <= 0 || string.IsNullOrEmpty(_currentSessionId)) return;
        try
        {
            _chatService.UpdateChatSessionId(_chatId, _currentSessionId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Chat {ChatId}] Failed to persist dsh session id", _chatId);
        }
    }

    private static string MintSessionId(int chatId) =>
        $"dsh-{chatId}-{Interlocked.Increment(ref _sessionSeq)}";

    // chat variables (UI / system env) take precedence; the process environment is the fallback.
    private static string? ResolveDeepSeekApiKey(Dictionary<string, string> vars)
    {
        // A whitespace-only chat key counts as absent and falls back to the process environment. A
        // whitespace-only environment value yields null.
        if (vars.TryGetValue("DEEPSEEK_API_KEY", out var fromChat) && !string.IsNullOrWhiteSpace(fromChat))
        {
            return fromChat;
        }

        var fromEnv = Environment.GetEnvironmentVariable("DEEPSEEK_API_KEY");
        return string.IsNullOrWhiteSpace(fromEnv) ? null : fromEnv;
    }

    // Caller model wins unless it is the generic "default"; then the chat's DSH_MODEL variable; then the
    // built-in default.
    private string ResolveModel(string? requestedModel, Dictionary<string, string> vars)
    {
        // "default" is treated as no request, so the chat's DSH_MODEL or the built-in model
        // applies.
        if (!string.IsNullOrEmpty(requestedModel) && requestedModel != "default")
        {
            return requestedModel;
        }

        if (vars.TryGetValue("DSH_MODEL", out var fromChat) && !string.IsNullOrWhiteSpace(fromChat))
        {
            return fromChat;
        }

        return DefaultModel;
    }

    // session.status across ALL sessions: the server's turn boundary for our own session only.
    private void OnSessionStatus(DshSessionStatus status)
    {
        try
        {
            // Statuses for child sessions that have renderers are ignored here. Only the root
            // session drives the turn boundary.
            if (status.SessionId != _currentSessionId)
            {
                if (!_renderersBySessionId.ContainsKey(status.SessionId))
                {
                    SkipNonRootSession(status.SessionId, "status " + status.Status);
                }

                return;
            }

            switch (status.Status)
            {
                case "running":
                    _sawRootRunning = true;
                    break;
                case "idle":
                    // Completion requires having observed running first, so an initial idle emitted
                    // before the prompt cannot end the turn early.
                    if (_sawRootRunning)
                    {
                        _turnCompletion?.TrySetResult(true);
                    }

                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Chat {ChatId}] dsh session.status handler failed", _chatId);
        }
    }

    private void OnSessionEvent(DshSessionEvent sessionEvent)
    {
        try
        {
            // Root events go through a type filter. Child sessions pass every event type straight
            // to their renderer.
            if (sessionEvent.SessionId == _currentSessionId)
            {
                HandleRootEvent(sessionEvent);
                return;
            }

            if (_renderersBySessionId.TryGetValue(sessionEvent.SessionId, out var renderer))
            {
                renderer.HandleEvent(sessionEvent);
                return;
            }

            SkipNonRootSession(sessionEvent.SessionId, "event " + sessionEvent.Type);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Chat {ChatId}] dsh {Type} handler failed", _chatId, sessionEvent.Type);
        }
    }

    private void HandleRootEvent(DshSessionEvent sessionEvent)
    {
        switch (sessionEvent.Type)
        {
            case "assistant/chunk":
            case "assistant/message":
            case "tool/call":
            case "tool/result":
            case "todo/write":
                _rootRenderer.HandleEvent(sessionEvent);
                break;

            case "turn/end":
                ProcessTurnEnd(sessionEvent.Data);
                break;

            case "request/header":
                OnRequestHeader(sessionEvent.Data);
                break;

            case "request/context":
            case "step/start":
            case "turn/start":
            case "step/end":
            case "user/message":
            case "session/end-seed":
                _logger.LogDebug("[Chat {ChatId}] dsh {Type} event (not rendered)", _chatId, sessionEvent.Type);
                break;

            default:
                // HashSet.Add returns false on repeats, so each unknown type is logged only on its
                // first sighting.
                if (_unknownEventTypes.Add(sessionEvent.Type))
                {
                    _logger.LogWarning("[Chat {ChatId}] dsh emitted an unknown event type (skipped): {Type}", _chatId, sessionEvent.Type);
                }

                break;
        }
    }

    // Never-silently-drop rule: events for a session with no chat surface are logged once per session
    // and skipped.
    private void SkipNonRootSession(string sessionId, string context)
    {
        // Sessions with empty ids are skipped without any log.
        if (string.IsNullOrEmpty(sessionId) || !_skippedSessionIds.Add(sessionId)) return;
        _logger.LogInformation(
            "[Chat {ChatId}] dsh events for session {SessionId} have no chat and are skipped (first: {Context})",
            _chatId, sessionId, context);
    }

    // turn/end: a clean end needs nothing; a turn-level failure rejects this turn.
    private void ProcessTurnEnd(JsonElement data)
    {
        // A turn/end without an object reason counts as a clean end.
        if (!data.TryGetProperty("reason", out var reason) || reason.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        var kind = reason.TryGetProperty("kind", out var kindElement) ? kindElement.GetString() : null;
        switch (kind)
        {
            case "error":
            {
                // reason.kind == "error" either carries the failure as a top-level message + code or as a
                // nested `error` object. Read both.
                var node = reason.TryGetProperty("error", out var errorNode) && errorNode.ValueKind == JsonValueKind.Object
                    ? errorNode
                    : reason;
                var code = node.TryGetProperty("code", out var codeEl) ? codeEl.GetString() : null;
                var messageText = node.TryGetProperty("message", out var messageEl) ? messageEl.GetString() : null;
                var reasonText = string.IsNullOrEmpty(messageText) ? "the runtime reported a turn error" : messageText;
                if (!string.IsNullOrEmpty(code))
                {
                    reasonText += $" (code {code})";
                }

                // TrySetException faults the awaited turn. A turn that has already completed is
                // left unchanged.
                _turnCompletion?.TrySetException(new InvalidOperationException(reasonText));
                break;
            }

            case "aborted":
            case "interrupted":
                // interrupted/aborted normally accompanies our own stop path.
                _logger.LogInformation("[Chat {ChatId}] dsh turn {Kind} (expected on the stop path)", _chatId, kind);
                break;

            case "max-tokens":
                _rootRenderer.AppendMaxTokensNote();
                break;

            case "blocked":
                _logger.LogWarning("[Chat {ChatId}] dsh turn ended blocked", _chatId);
                break;
        }
    }

    // subagent.started: a child chat (ParentChat = this chat) is created before the child's first event,
    // and subagent output renders into that child chat rather than inline in this chat.
    private void OnSubagentStarted(DshSubagentStarted started)
    {
        try
        {
            // Only children of the current root are accepted. An already-registered child is not
            // given a second chat.
            if (started.ParentSessionId != _currentSessionId) return;
            if (string.IsNullOrEmpty(started.ChildSessionId)) return;
            if (_renderersBySessionId.ContainsKey(started.ChildSessionId)) return;

            var parentChat = _chatService.GetChatById(_chatId);
            // Without the parent chat row, no child chat is created, and the child's events later
            // fall into the skipped-session path.
            if (parentChat == null) return;

            var childChatId = _chatService.CreateChat(new Chat
            {
                Title = "dsh subagent",
                Skill = "none",
                ParentChat = parentChat,
                ParentChatId = _chatId,
                AgentId = started.ChildSessionId,
                AgentDescription = "DeepSeek Harness subagent",
                Messages = new List<ChatMessage>(),
            });

            // Child renderers get no live-message or stop callbacks. Their output is saved to the
            // child chat only.
            var renderer = new DshSessionRenderer(childChatId, _chatService, _logger, null, null)
            {
                SessionId = started.ChildSessionId,
            };
            _renderersBySessionId[started.ChildSessionId] = renderer;
            _logger.LogInformation(
                "[Chat {ChatId}] dsh subagent session {ChildSessionId} renders into child chat {ChildChatId}",
                _chatId, started.ChildSessionId, childChatId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex, "[Chat {ChatId}] Failed to create a child chat for dsh subagent {ChildSessionId}",
                _chatId, started?.ChildSessionId);
        }
    }

    // subagent.finished carries the result: flush the child renderer's open blocks in the child chat,
    // then append the last assistant message. Error subagents also get a child error block.
    private void OnSubagentFinished(DshSubagentFinished finished)
    {
        try
        {
            if (finished.ParentSessionId != _currentSessionId) return;
            if (!_renderersBySessionId.TryGetValue(finished.ChildSessionId, out var renderer)) return;
            // This guards against a child session id that maps to the root renderer, so the root's
            // blocks are never finalized here.
            if (renderer == _rootRenderer) return;

            renderer.FlushPending();
            renderer.EmitFinalBlocks(finished.LastAssistantMessage, finished.Raw);
            // The error block follows the final blocks, so it is the last row in the child chat.
            if (finished.Status == "error")
            {
                renderer.EmitError(
                    "The subagent ended with an error" +
                    (string.IsNullOrEmpty(finished.StopReason) ? "" : ": " + finished.StopReason));
            }

            // Stats are refreshed on the parent chat after each subagent finishes.
            _chatService.UpdateAgenticStats(_chatId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Chat {ChatId}] Failed to finalize dsh subagent {ChildSessionId}",
                _chatId, finished?.ChildSessionId);
        }
    }

    // The stop path disposes the whole runtime; the next message boots a fresh one.
    public override async Task StopAsync(bool addStopErrorMessage = true)
    {
        // Both flags are set before disposing. The resulting close error is then treated as a
        // stop, and late chunks are dropped.
        _stopRequested = true;
        _rootRenderer.DropFurtherChunks = true;
        try
        {
            await DisposeClientAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Chat {ChatId}] dsh stop/kill failed", _chatId);
        }

        SetProcessing(false);
        // The forced reset follows SetProcessing(false), so a processing flag left in any state
        // ends up cleared.
        ForceResetProcessing();

        if (addStopErrorMessage)
        {
            var text = Extensions.Translate("DeepSeek Harness was manually stopped", null, null);
            var stopMessage = new ChatMessage
            {
                ChatId = _chatId,
                Role = "assistant",
                MessageType = "error",
                SessionId = CurrentSessionId,
                Raw = JsonSerializer.Serialize(new { error = text }),
                CreatedAt = DateTime.UtcNow,
            };
            stopMessage.Content = new ErrorContent { Message = text };
            SaveMessage(stopMessage);
            RaiseMessage(stopMessage);
        }
    }

    private async Task DisposeClientAsync()
    {
        var client = _client;
        if (client == null) return;
        // The field is cleared before the awaited shutdown, so concurrent callers see null and
        // return. IsProcessRunning also turns false at once.
        _client = null;
        try
        {
            await client.ShutdownAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Chat {ChatId}] dsh shutdown ladder failed; disposing the client", _chatId);
        }
        // The client is disposed whether or not the shutdown sequence succeeded.
        client.Dispose();
    }

    public Task<int> ResumeFromMessageAsync(int messageId)
    {
        // A resume is refused while a turn is in flight, because it deletes rows that turn may
        // still be writing.
        if (IsProcessing)
        {
            throw new InvalidOperationException("busy");
        }

        var chat = _chatService.GetChatWithMessages(_chatId);
        if (chat?.Messages == null)
        {
            throw new InvalidOperationException($"Chat {_chatId} not found");
        }

        // The planner receives the rows ordered by id, whatever order storage returned them in.
        var plan = ResumeFromPlanner.Plan(chat.Messages.OrderBy(m => m.Id).ToList(), messageId);
        var deleted = _chatService.DeleteMessagesFrom(_chatId, plan.DeleteFromMessageId, plan.DeleteInclusive);
        _logger.LogInformation(
            "[Chat {ChatId}] Resume from message {MessageId}: {Mode} mode, cut at row {CutRowId}, deleted {Deleted} row(s), forcing a fresh runtime",
            _chatId, messageId, plan.Regenerate ? "regenerate" : "continue", plan.DeleteFromMessageId, deleted);

        // The resume turn runs without being awaited. The caller gets the deleted-row count
        // immediately.
        _ = SendResumeTurnAsync(plan.Prompt);
        return Task.FromResult(deleted);
    }

    private async Task SendResumeTurnAsync(string prompt)
    {
        if (_idleShutdownCts != null)
        {
            await _idleShutdownCts.CancelAsync();
        }

        // A resumed conversation cannot continue on a runtime holding the pre-cut history: force a fresh
        // runtime — the per-turn recap supplies the remaining history.
        try
        {
            await DisposeClientAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Chat {ChatId}] dsh resume-from runtime shutdown failed", _chatId);
        }
        // The old session id belonged to the disposed runtime. With no live client, the send
        // spawns a fresh runtime and mints a new id.
        _currentSessionId = null;

        try
        {
            // This goes through SendMessageAsync, so the prompt is saved as a user row and waits
            // on the turn gate like any message.
            await SendMessageAsync(prompt);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Chat {ChatId}] dsh resume-from send failed", _chatId);
        }
    }

    public override void Dispose()
    {
        // The timer is cancelled before the client is disposed, so it cannot start its own
        // disposal concurrently.
        _idleShutdownCts?.Cancel();
        try
        {
            DisposeClientAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Chat {ChatId}] dsh dispose failed", _chatId);
        }
        _idleShutdownCts?.Dispose();
        _idleShutdownCts = null;
        _turnGate.Dispose();
        base.Dispose();
    }

    // The chat's own model resolves the per-chat variables (chat model → selected model setting → "default").
    private Dictionary<string, string> ResolveChatVariables()
    {
        var chat = _chatService.GetChatById(_chatId);
        var chatModel = chat?.Model;
        if (string.IsNullOrEmpty(chatModel))
        {
            chatModel = _settingsService.GetSettingAsync("selectedModel")
                .GetAwaiter().GetResult()?.ToString();
        }

        // With neither a chat model nor a selected model setting, variables resolve for "default".
        chatModel ??= "default";
        return _modelService.ResolveVariables(chatModel);
    }

    /// <summary>Install entry for this backend: a runtime version pinned through DSH_RUNTIME_VERSION,
    /// with its executable overridable through DSH_AGENT_PATH.</summary>
    public static readonly BackendInstallInfo Install = new()
    {
        BackendType = "deepseek-harness",
        DisplayName = "DeepSeek Harness",
        NpmPackage = null,
        Version = "0.1.1-rc.2",
        VersionEnvVar = "DSH_RUNTIME_VERSION",
        ExecutableName = "dsh-jsonrpc-agent",
        PathEnvOverride = "DSH_AGENT_PATH",
        ManualHint = "Requires Node.js ^22.19.0 || >=24.0.0. The runtime installs into the managed runtime directory under the dsh home (~/.dsh) on first use; verify with: npx @deepseek-ai/dsh@latest --version",
    };
}
