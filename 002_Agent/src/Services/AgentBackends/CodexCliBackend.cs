/*
 * Runs the Codex command-line tool as a new subprocess for each user message and turns its
 * line-by-line JSON event stream into saved and raised chat messages. SendMessageAsync saves the
 * user input, resolves the model, builds arguments with BuildCommandArgs, resets per-turn state,
 * and writes the prompt to the process over stdin. ConfigureEnvironment puts model variables over
 * the inherited environment and picks which credential path Codex sees. Each output line reaches
 * ProcessOutputLineAsync, which routes it by event type to handlers that map Codex items onto
 * toolUse, toolResult, output and error messages. Turn-scoped fields carry buffered command
 * output, the message that receives token counts, and the last surfaced error text from one event
 * to the next, until turn.completed or a failure ends processing.
 */
using System.Diagnostics;
using System.Text.Json;
using Agent.Data;
using Agent.Models;
using Agent.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Agent.Services.AgentBackends;

/// <summary>
/// Codex CLI backend using `codex exec --json` with JSONL streaming.
/// Process is spawned per message (each `Send*` call starts a subprocess),
/// and session continuity uses `codex exec resume {thread_id}`.
/// </summary>
public class CodexCliBackend : AgentBackendBase
{
    /// <summary>
    /// Used only by ResolveAuthMode, to ask whether a ChatGPT login is available when CODEX_AUTH is
    /// "chatgpt" or "auto".
    /// </summary>
    private readonly CodexAuthStore _codexAuthStore;
    /// <summary>
    /// Message that receives the turn's token counts at turn.completed. An agent_message always
    /// replaces it. Reasoning, shell and MCP tool uses claim it only while it is still null. It is
    /// reset to null on each send and on each turn.started.
    /// </summary>
    private ChatMessage? _turnUsageMessage;
    /// <summary>
    /// Reference point for ProcessingTimeMs on agent messages. For example, an agent_message
    /// arriving 2.5 seconds after the reset is stamped 2500.
    /// </summary>
    private DateTime _turnStartTime;
    /// <summary>
    /// Reset to false on each send and set by the first parsed line that has a "type" property.
    /// Once it is true, ShouldSurfaceErrorBuffer turns false.
    /// </summary>
    private bool _structuredEventSeen;
    /// <summary>
    /// Latest aggregated_output per item id, taken from item.updated events. Command completion
    /// falls back to it when the completed item carries no output. It is cleared on each send and
    /// on each turn.started.
    /// </summary>
    private readonly Dictionary<string, string> _lastCommandOutputByItemId = new();

    public CodexCliBackend(int chatId, SettingsService settingsService, ChatService chatService,
        WorkspaceService workspaceService, ILogger<CodexCliBackend> logger, IServiceScopeFactory scopeFactory,
        ModelService modelService, CodexAuthStore codexAuthStore, Services.Proxy.IProxyPortProvider? proxyPortProvider = null)
        : base(chatId, settingsService, chatService, workspaceService, logger, scopeFactory, modelService, proxyPortProvider)
    {
        _codexAuthStore = codexAuthStore;
    }

    /// <summary>
    /// The raw error buffer is surfaced only when Codex never produced a structured event and no
    /// stop was requested. Otherwise the structured error handlers or the stop message already
    /// report the outcome.
    /// </summary>
    protected override bool ShouldSurfaceErrorBuffer => !_structuredEventSeen && !_stopRequested;

    /// <summary>
    /// Skills reach Codex through the developer_instructions override that BuildCommandArgs adds.
    /// </summary>
    public override bool HasSkillInstructionChannel => true;

    // "default" would be forwarded as `-m default` and rejected by Codex. When the caller doesn't pass
    // an explicit model, fall back to the MODEL variable of the chat's (or the selected) model.
    private string? ResolveModel(string? requestedModel)
    {
        // An explicit model wins unless it is the literal "default". That value is resolved
        // through the chat's model configuration instead.
        if (!string.IsNullOrEmpty(requestedModel) && requestedModel != "default")
        {
            return requestedModel;
        }

        try
        {
            // Model name lookup order: the chat's own model, then the "selectedModel" setting,
            // then "default". The setting read blocks synchronously on the async call.
            var chat = _chatService.GetChatById(_chatId);
            var modelName = chat?.Model;
            if (string.IsNullOrEmpty(modelName))
            {
                modelName = _settingsService.GetSettingAsync("selectedModel").GetAwaiter().GetResult()?.ToString() ?? "default";
            }

            // Only the MODEL entry of the resolved variables matters here. A missing or blank
            // value falls through to null.
            var vars = _modelService.ResolveVariables(modelName ?? "default");
            if (vars.TryGetValue("MODEL", out var configured) && !string.IsNullOrWhiteSpace(configured))
            {
                return configured;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Chat {ChatId}] Failed to resolve MODEL env var for Codex", _chatId);
        }

        // Null, including after a logged lookup failure, makes BuildCommandArgs add no -m flag.
        return null;
    }

    /// <summary>True if the Codex CLI binary is present on PATH (regardless of whether it is configured).</summary>
    public static bool IsBinaryPresent() => TryResolvePath(out _);

    /// <summary>
    /// Both IsBinaryPresent and GetExecutablePath use this lookup, which takes the CODEX_PATH
    /// environment value and the platform's executable name for codex.
    /// </summary>
    private static bool TryResolvePath(out string? path) => BackendBinaryLocator.TryFind(
        Environment.GetEnvironmentVariable("CODEX_PATH"), BackendBinaryLocator.OsExecutableName("codex"), out path);

    protected override string GetExecutablePath()
    {
        if (TryResolvePath(out var cliPath))
        {
            return cliPath!;
        }

        // A missing binary is reported as FileNotFoundException carrying an install hint.
        throw new FileNotFoundException("Codex CLI not found in PATH. Install it: npm install -g @openai/codex");
    }

    protected override string[] BuildCommandArgs(string? sessionId, string? model, string workingDirectory)
    {
        // Arguments are built in a fixed order: options first, then an optional "resume <id>",
        // then "-" last. For example, session "abc", model "m1" and workspace "/ws" with no skill
        // give: exec --json --yolo -C /ws --skip-git-repo-check -m m1 resume abc -.
        var args = new List<string>
        {
            "exec",
            "--json"
        };

        // Full-access mode: no sandbox, no approval prompts.
        args.Add("--yolo");

        // Working directory
        args.Add("-C");
        // Codex runs in the workspace directory that SendMessageAsync resolved, which falls back
        // to the current directory.
        args.Add(workingDirectory);

        // Skip git repo check (we may run outside a git repo)
        args.Add("--skip-git-repo-check");

        // Model
        if (!string.IsNullOrEmpty(model) && model != "default")
        {
            // The "default" check is repeated here because a model's MODEL variable could itself
            // be "default".
            args.Add("-m");
            args.Add(model);
        }

        // Skill steering via a developer-instructions TOML override.
        var skill = _chatService.GetChatById(_chatId)?.Skill;
        // An empty or null skill line means no -c override is added, so Codex gets no developer
        // instructions from this backend.
        var skillLine = AgentBackendBase.BuildSkillInstructionLine(skill, true);
        if (!string.IsNullOrEmpty(skillLine))
        {
            // The skill text is passed as a single "key=value" config argument, so it stays one
            // argv entry whatever it contains.
            args.Add("-c");
            args.Add($"developer_instructions={skillLine}");
        }

        // Resume an existing Codex thread
        if (!string.IsNullOrEmpty(sessionId))
        {
            // Resume and its thread id go after all options, so a new thread is started whenever
            // sessionId is null or empty.
            args.Add("resume");
            args.Add(sessionId);
        }

        // Read prompt from stdin (avoids command-line length limits on Windows)
        args.Add("-");

        // The stdin marker is always the last element, so the prompt written by SendToProcessAsync
        // is what Codex reads.
        return args.ToArray();
    }

    /// <summary>Set when an error was already surfaced this turn, to avoid duplicate saves.</summary>
    private string? _lastTurnErrorText;

    protected override void ConfigureEnvironment(ProcessStartInfo startInfo)
    {
        // Force UTF-8 encoding for stdout/stdin (critical on Windows with non-ASCII content)
        startInfo.Environment["PYTHONIOENCODING"] = "utf-8";
        // Locale variables are set first, so both model variables and existing process values can
        // replace them.
        startInfo.Environment["LANG"] = "en_US.UTF-8";
        startInfo.Environment["LC_ALL"] = "en_US.UTF-8";

        // Set model-specific environment variables
        var chat = _chatService.GetChatById(_chatId);
        // Same model lookup order as ResolveModel: the chat's model, then the "selectedModel"
        // setting, then "default".
        var modelName = chat?.Model;
        if (string.IsNullOrEmpty(modelName))
        {
            modelName = _settingsService.GetSettingAsync("selectedModel").GetAwaiter().GetResult()?.ToString()
                ?? "default";
        }

        // If loading the model variables fails, the run continues with an empty set, so CODEX_AUTH
        // falls back to "auto" and no model variables are exported.
        Dictionary<string, string> envVars;
        try
        {
            envVars = _modelService.ResolveVariables(modelName);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load model {ModelName} for chat {ChatId}", modelName, _chatId);
            envVars = new Dictionary<string, string>();
        }

        // CODEX_AUTH selects how credentials reach Codex: "chatgpt" uses the ChatGPT login,
        // "apikey" keeps forwarding the API key, "auto" prefers a ChatGPT login when one is present.
        var useChatGptAuth = ResolveAuthMode(envVars);

        // Model variables overwrite any same-named values already present in the start info. The
        // later TryAdd loop cannot undo them.
        foreach (var (key, value) in envVars)
        {
            startInfo.Environment[key] = value;
            _logger.LogDebug("Set environment variable {Key} from model {ModelName} for chat {ChatId}", key, modelName, _chatId);
        }

        // Inherit existing environment
        foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
        {
            // Only string keys with non-null values are copied. TryAdd keeps every value already
            // present, so model and locale settings win over inherited ones.
            if (entry.Key is string key && !string.IsNullOrEmpty(key) && entry.Value != null)
            {
                startInfo.Environment.TryAdd(key, (string)entry.Value);
            }
        }

        // Model provider variables are ignored in subscription mode so ChatGPT tokens are used
        if (useChatGptAuth)
        {
            // Removal happens after both merges, so an API key or base URL from either the model
            // variables or the inherited environment cannot reach a ChatGPT-authenticated run.
            startInfo.Environment.Remove("OPENAI_API_KEY");
            startInfo.Environment.Remove("CODEX_API_KEY");
            startInfo.Environment.Remove("OPENAI_BASE_URL");

            _logger.LogInformation("[Chat {ChatId}] Codex auth: chatgpt (ChatGPT subscription)", _chatId);
        }
        else
        {
            _logger.LogInformation("[Chat {ChatId}] Codex auth: apikey (prepaid credits)", _chatId);
        }
    }

    /// <summary>
    /// True when Codex should use the ChatGPT login: requested explicitly or, in "auto" mode, when a login exists.
    /// Falls back to the API-key path when no ChatGPT login exists.
    /// </summary>
    private bool ResolveAuthMode(IReadOnlyDictionary<string, string> vars)
    {
        // A missing CODEX_AUTH means "auto". Trimming and lowercasing make " ChatGPT " equal
        // "chatgpt". Unrecognized values behave like "auto".
        var mode = vars.GetValueOrDefault("CODEX_AUTH", "auto").Trim().ToLowerInvariant();
        var loginAvailable = _codexAuthStore.IsAuthAvailable();

        var useChatGpt = mode switch
        {
            "chatgpt" => true,
            "apikey" => false,
            _ => loginAvailable
        };

        // Even an explicit "chatgpt" request downgrades to the API-key path when no login is
        // found, with a warning.
        if (useChatGpt && !loginAvailable)
        {
            _logger.LogWarning("[Chat {ChatId}] CODEX_AUTH={Mode} but no ChatGPT login found in ~/.codex/auth.json; falling back to the API-key path", _chatId, mode);
            useChatGpt = false;
        }

        return useChatGpt;
    }

    public override async Task<string> SendMessageAsync(string message, bool planMode = false,
        bool thinkingMode = false, string? sessionId = null, string? model = null,
        List<ImageData>? images = null, Func<Task>? onMessageSavedToChat = null)
    {
        // A blank message returns before anything is saved or any process is started.
        if (string.IsNullOrWhiteSpace(message))
        {
            return "Empty message";
        }

        if (images != null && images.Count > 0)
        {
            // Images are logged and dropped, so only the text is forwarded to Codex.
            _logger.LogWarning("[Chat {ChatId}] Image input is not supported by the Codex backend; ignoring {Count} image(s)",
                _chatId, images.Count);
        }

        // Stored before the process starts, so it is already in place when output handlers run.
        _onMessageSavedToChatCallback = onMessageSavedToChat;

        // Save user message
        var userMsg = new ChatMessage
        {
            ChatId = _chatId,
            Role = "user",
            MessageType = "userInput",
            SessionId = sessionId,
            Raw = JsonSerializer.Serialize(new { type = "user", text = message }),
            CreatedAt = DateTime.UtcNow
        };
        // The user message is saved and raised before the process starts. A start failure
        // therefore leaves it in history, followed by the error message from the catch block.
        userMsg.Content = new UserInputMessageContent { Text = message };
        SaveMessage(userMsg);
        RaiseMessage(userMsg);

        try
        {
            var workspacePath = _workspaceService.GetWorkspacePath() ?? Directory.GetCurrentDirectory();
            var resolvedModel = ResolveModel(model);
            var args = BuildCommandArgs(sessionId, resolvedModel, workspacePath);

            // Reset turn state
            SetProcessing(true);
            // Per-turn state is reset before the process starts, so no output line can be handled
            // against the previous turn's buffers, usage target or error text.
            _turnStartTime = DateTime.UtcNow;
            _lastCommandOutputByItemId.Clear();
            _turnUsageMessage = null;
            _structuredEventSeen = false;
            // Clearing the stop flag re-enables error-buffer surfacing for this run after an
            // earlier StopAsync.
            _stopRequested = false;
            _lastTurnErrorText = null;
            // Stale stderr from a previous run is discarded, so it cannot be surfaced for this
            // turn.
            ClearErrorBuffer();

            // Start process and send prompt via stdin
            await StartProcessAsync(args, workspacePath);
            await SendToProcessAsync(message);

            // This return only confirms the prompt was delivered. Replies arrive later through
            // ProcessOutputLineAsync.
            return "Message sent";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Chat {ChatId}] Failed to start Codex process", _chatId);
            // Failures here cover a missing binary, a failed start or a failed stdin write.
            // Processing is cleared so the chat does not stay busy.
            SetProcessing(false);

            var errorMsg = NewAssistant("error", "");
            errorMsg.Content = new ErrorContent { Message = $"Failed to start Codex process: {ex.Message}" };
            SaveMessage(errorMsg);
            RaiseMessage(errorMsg);
            return $"Failed to start Codex process: {ex.Message}";
        }
    }

    public override Task StopAsync(bool addStopErrorMessage = true)
    {
        // Set before the kill so the exit it causes does not surface the raw error buffer.
        _stopRequested = true;
        try
        {
            if (_process is { HasExited: false })
            {
                // Killing the whole process tree also ends child processes the CLI started, such
                // as running shell commands.
                _process.Kill(entireProcessTree: true);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Chat {ChatId}] Codex stop failed", _chatId);
        }

        // Processing is cleared even when the kill threw or the process had already exited.
        SetProcessing(false);

        // Callers can pass false to stop without leaving an error entry in the chat.
        if (addStopErrorMessage)
        {
            var errorMessage = "Codex was manually stopped";

            var errorMsg = NewAssistant("error", "");
            errorMsg.Content = new ErrorContent { Message = errorMessage };
            SaveMessage(errorMsg);
            RaiseMessage(errorMsg);
        }

        return Task.CompletedTask;
    }

    // --- JSONL output processing ---

    /// <summary>
    /// Dispatches one parsed --json line.
    /// Known event types: thread.started, turn.started, item.started/updated/completed,
    /// turn.completed, turn.failed, error.
    /// Known item types: agent_message, reasoning, command_execution, file_change,
    /// mcp_tool_call, web_search, todo_list, error, collab_tool_call.
    /// Unknown event and item types are logged at Debug and ignored.
    /// </summary>
    protected override async Task ProcessOutputLineAsync(JsonElement root, string raw)
    {
        // Any exception from a handler is logged together with the raw line and swallowed, so it
        // does not propagate out of this method.
        try
        {
            if (!root.TryGetProperty("type", out var typeElement))
            {
                // Lines without a "type" are ignored and do not count as structured output.
                return;
            }

            // First structured event disables the error-buffer fallback
            // (see ShouldSurfaceErrorBuffer).
            _structuredEventSeen = true;

            // The switch is keyed on the event type. Unknown types still count as structured
            // because the flag is set before dispatch.
            var type = typeElement.GetString();

            switch (type)
            {
                case "thread.started":
                    await ProcessThreadStarted(root, raw);
                    break;
                case "turn.started":
                    ProcessTurnStarted(root, raw);
                    break;
                case "item.started":
                    await ProcessItemStarted(root, raw);
                    break;
                case "item.updated":
                    await ProcessItemUpdated(root, raw);
                    break;
                case "item.completed":
                    await ProcessItemCompleted(root, raw);
                    break;
                case "turn.completed":
                    ProcessTurnCompleted(root, raw);
                    break;
                case "turn.failed":
                    await ProcessTurnFailed(root, raw);
                    break;
                case "error":
                    await ProcessStreamError(root, raw);
                    break;
                default:
                    _logger.LogDebug("[Chat {ChatId}] Unknown Codex event: {Raw}", _chatId, raw);
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Chat {ChatId}] Unhandled error in Codex ProcessOutputLineAsync: {Raw}", _chatId, raw);
        }
    }

    /// <summary>`thread.started`: records `thread_id` as current session id.</summary>
    private Task ProcessThreadStarted(JsonElement root, string raw)
    {
        // A missing thread_id becomes an empty string. It is still published as the current
        // session id, but the guard below skips persisting it.
        var threadId = root.TryGetProperty("thread_id", out var tid) ? tid.GetString() ?? "" : "";
        var sessionId = threadId;

        _currentSessionId = sessionId;
        RaiseSessionIdChanged();

        // Only positive chat ids with a non-empty thread id are written, so the next send can pass
        // it back as sessionId for "resume".
        if (_chatId > 0 && !string.IsNullOrEmpty(sessionId))
        {
            try
            {
                _chatService.UpdateChatSessionId(_chatId, sessionId);
            }
            catch (Exception ex)
            {
                // A failed write is only logged, and the in-memory session id stays updated.
                _logger.LogWarning(ex, "[Chat {ChatId}] Failed to persist Codex thread id {ThreadId}", _chatId, sessionId);
            }
        }

        // The sessionInfo entry has an empty tool list because this event carries no tool
        // information.
        var sessionInfoMsg = NewAssistant("sessionInfo", raw);
        sessionInfoMsg.Content = new SessionInfoContent
        {
            SessionId = sessionId,
            Tools = new List<string>()
        };
        SaveMessage(sessionInfoMsg);
        RaiseMessage(sessionInfoMsg);

        return Task.CompletedTask;
    }

    /// <summary>`turn.started`: new turn; reset per-turn buffers.</summary>
    private void ProcessTurnStarted(JsonElement root, string raw)
    {
        // Repeats the send-time reset of timing, command buffers and usage target. It leaves
        // _structuredEventSeen, _stopRequested and _lastTurnErrorText unchanged.
        SetProcessing(true);
        _turnStartTime = DateTime.UtcNow;
        _lastCommandOutputByItemId.Clear();
        _turnUsageMessage = null;
    }

    /// <summary>`item.started`: announces tool calls (`command_execution`, `mcp_tool_call`).</summary>
    private Task ProcessItemStarted(JsonElement root, string raw)
    {
        if (!root.TryGetProperty("item", out var item))
        {
            return Task.CompletedTask;
        }

        // A missing id becomes an empty string, which then serves as the ToolUseId linking the
        // later toolResult.
        var itemId = item.TryGetProperty("id", out var iidE) ? iidE.GetString() ?? "" : "";
        var itemType = item.TryGetProperty("type", out var itE) ? itE.GetString() : null;

        // Only shell commands and MCP calls are announced at start. Other item types produce
        // messages only on completion or update.
        switch (itemType)
        {
            case "command_execution":
                EmitShellToolUse(item, itemId, raw);
                break;
            case "mcp_tool_call":
                EmitMcpToolUse(item, itemId, raw);
                break;
        }

        return Task.CompletedTask;
    }

    /// <summary>`item.updated`: refreshes todo lists and command output buffer.</summary>
    private Task ProcessItemUpdated(JsonElement root, string raw)
    {
        if (!root.TryGetProperty("item", out var item))
        {
            return Task.CompletedTask;
        }

        var itemType = item.TryGetProperty("type", out var itE) ? itE.GetString() : null;

        switch (itemType)
        {
            case "todo_list":
                ProcessTodoList(item, raw);
                break;
            case "command_execution":
                // Live stdout/stderr — buffered for the eventual toolResult.
                if (item.TryGetProperty("aggregated_output", out var outE))
                {
                    // Each update replaces the stored snapshot rather than appending, so the
                    // buffer holds the latest aggregated output.
                    var itemId = item.TryGetProperty("id", out var idE) ? idE.GetString() ?? "" : "";
                    _lastCommandOutputByItemId[itemId] = outE.GetString() ?? "";
                }
                break;
        }

        return Task.CompletedTask;
    }

    /// <summary>`item.completed`: handles the terminal shape of every supported item type.</summary>
    private Task ProcessItemCompleted(JsonElement root, string raw)
    {
        if (!root.TryGetProperty("item", out var item))
        {
            return Task.CompletedTask;
        }

        // The same item id is reused as ToolUseId, so a completion's toolResult pairs with the
        // toolUse emitted at item.started.
        var itemId = item.TryGetProperty("id", out var idE) ? idE.GetString() ?? "" : "";
        var itemType = item.TryGetProperty("type", out var itE) ? itE.GetString() : null;

        switch (itemType)
        {
            case "agent_message":
                ProcessAgentMessage(item, raw);
                break;
            case "reasoning":
                ProcessReasoning(item, raw);
                break;
            case "command_execution":
                ProcessCommandExecutionCompleted(item, itemId, raw);
                break;
            case "file_change":
                ProcessFileChange(item, itemId, raw);
                break;
            case "mcp_tool_call":
                ProcessMcpToolCallCompleted(item, itemId, raw);
                break;
            case "web_search":
                ProcessWebSearch(item, itemId, raw);
                break;
            case "todo_list":
                ProcessTodoList(item, raw);
                break;
            case "error":
                ProcessItemError(item, raw);
                break;
            case "collab_tool_call":
                // V1: logged and ignored.
                _logger.LogDebug("[Chat {ChatId}] collab_tool_call ignored (V1)", _chatId);
                break;
            default:
                _logger.LogDebug("[Chat {ChatId}] Unhandled item.completed type: {Type}", _chatId, itemType);
                break;
        }

        return Task.CompletedTask;
    }

    /// <summary>agent_message → `output` assistant message + stashed for turn token backfill.</summary>
    private void ProcessAgentMessage(JsonElement item, string raw)
    {
        // A missing or null text yields an empty output message rather than skipping it.
        var text = item.TryGetProperty("text", out var txtE) ? txtE.GetString() ?? "" : "";

        var assistantMsg = NewAssistant("output", raw);
        assistantMsg.Content = new AssistantMessageContent { Content = text };
        // Elapsed time is measured from the send or from the most recent turn.started, whichever
        // came last.
        assistantMsg.ProcessingTimeMs = (int)(DateTime.UtcNow - _turnStartTime).TotalMilliseconds;
        SaveMessage(assistantMsg);
        RaiseMessage(assistantMsg);

        // The final answer always takes over as the usage target, replacing any reasoning or tool
        // message that claimed it earlier.
        _turnUsageMessage = assistantMsg;
    }

    /// <summary>reasoning → `output` assistant message with thinking payload (extended thinking).</summary>
    private void ProcessReasoning(JsonElement item, string raw)
    {
        // Reasoning text goes into Thinking, not Content, so it is stored as thinking rather than
        // answer text.
        var text = item.TryGetProperty("text", out var txtE) ? txtE.GetString() ?? "" : "";

        var assistantMsg = NewAssistant("output", raw);
        assistantMsg.Content = new AssistantMessageContent { Thinking = text };
        SaveMessage(assistantMsg);
        RaiseMessage(assistantMsg);

        // Reasoning is associated with the turn's usage as well — record it on the same message
        // if no agent_message has replaced it yet. The agent_message that follows will overwrite
        // _turnUsageMessage when it arrives.
        _turnUsageMessage ??= assistantMsg;
    }

    /// <summary>`command_execution` item.started → synthetic `toolUse` named `shell` with command text.</summary>
    private void EmitShellToolUse(JsonElement item, string itemId, string raw)
    {
        // A missing command becomes an empty string in the tool input.
        var command = item.TryGetProperty("command", out var cmdE) ? cmdE.GetString() ?? "" : "";

        var assistantMsg = NewAssistant("toolUse", raw);
        assistantMsg.Content = new ToolUseContent
        {
            Name = "shell",
            ToolUseId = itemId,
            Input = new Dictionary<string, object?> { ["command"] = command }
        };
        SaveMessage(assistantMsg);
        RaiseMessage(assistantMsg);
        // Tool uses claim the usage target only when nothing has yet. Because AttachTurnUsage
        // embeds Usage only in AssistantMessageContent, a tool message receives just the
        // message-level token fields.
        _turnUsageMessage ??= assistantMsg;
    }

    /// <summary>`command_execution` item.completed → `toolResult` with aggregated stdout/stderr.</summary>
    private void ProcessCommandExecutionCompleted(JsonElement item, string itemId, string raw)
    {
        var output = item.TryGetProperty("aggregated_output", out var outE) ? outE.GetString() ?? "" : "";
        // A missing or non-numeric exit_code counts as 0, so only the status can then mark
        // failure.
        var exitCode = item.TryGetProperty("exit_code", out var exitE) && exitE.ValueKind == JsonValueKind.Number ? exitE.GetInt32() : 0;
        var status = item.TryGetProperty("status", out var statusE) ? statusE.GetString() ?? "completed" : "completed";

        // A failure is flagged by status "failed" or "declined" or by any nonzero exit. For
        // example, status "completed" with exit code 1 is still shown as an error.
        var isError = status == "failed" || status == "declined" || exitCode != 0;

        // Fall back to buffered output in case item.completed omitted aggregated_output
        if (string.IsNullOrEmpty(output) && _lastCommandOutputByItemId.TryGetValue(itemId, out var buffered))
        {
            output = buffered;
        }

        var resultMsg = NewAssistant("toolResult", raw);
        resultMsg.Content = new ToolResultContent
        {
            Content = output,
            IsError = isError,
            ToolUseId = itemId,
            ToolName = "shell",
            Hidden = false
        };
        SaveMessage(resultMsg);
        RaiseMessage(resultMsg);
    }

    /// <summary>Emits a synthetic `Edit` / `MultiEdit` toolUse followed by toolResult with a summary of all changes.</summary>
    private void ProcessFileChange(JsonElement item, string itemId, string raw)
    {
        // Without a "changes" array, neither the toolUse nor the toolResult is emitted.
        if (!item.TryGetProperty("changes", out var changesE) || changesE.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        var status = item.TryGetProperty("status", out var statusE) ? statusE.GetString() ?? "completed" : "completed";

        // Check if multiple changes (as MultiEdit)
        var hasMultipleChanges = changesE.EnumerateArray()
            .Skip(1)
            .Any();

        // Skip(1).Any() is true only when there are at least two entries. One or zero changes are
        // labelled "Edit".
        var toolName = hasMultipleChanges ? "MultiEdit" : "Edit";

        // toolUse
        var assistantMsg = NewAssistant("toolUse", raw);
        // The changes are deserialized as a list of untyped objects, which System.Text.Json fills
        // with JsonElement values.
        assistantMsg.Content = new ToolUseContent
        {
            Name = toolName,
            ToolUseId = itemId,
            Input = new Dictionary<string, object?>
            {
                ["changes"] = JsonSerializer.Deserialize<List<object?>>(changesE.GetRawText()) ?? new List<object?>()
            }
        };
        SaveMessage(assistantMsg);
        RaiseMessage(assistantMsg);

        // toolResult
        var changeTexts = string.Join(", ", changesE.EnumerateArray()
            .Select(c =>
                (c.TryGetProperty("kind", out var k) ? k.GetString() : "?")
                + " "
                + (c.TryGetProperty("path", out var p) ? p.GetString() : "")));
        var resultMsg = NewAssistant("toolResult", raw);
        resultMsg.Content = new ToolResultContent
        {
            Content = changeTexts,
            IsError = status == "failed",
            ToolUseId = itemId,
            ToolName = toolName
        };
        SaveMessage(resultMsg);
        RaiseMessage(resultMsg);
    }

    /// <summary>`mcp_tool_call` item.started → toolUse `{server}/{tool}` with parsed arguments JSON.</summary>
    private void EmitMcpToolUse(JsonElement item, string itemId, string raw)
    {
        var tool = item.TryGetProperty("tool", out var toolE) ? toolE.GetString() ?? "" : "";
        var server = item.TryGetProperty("server", out var srvE) ? srvE.GetString() ?? "" : "";

        // When arguments are absent, the default JsonElement has ValueKind Undefined, so the input
        // becomes an empty dictionary.
        var argsElement = item.TryGetProperty("arguments", out var argsE) ? argsE : default;

        var assistantMsg = NewAssistant("toolUse", raw);
        // The tool is named "server/tool", for example "files/read". An empty server still yields
        // a leading slash.
        assistantMsg.Content = new ToolUseContent
        {
            Name = $"{server}/{tool}",
            ToolUseId = itemId,
            Input = argsElement.ValueKind == JsonValueKind.Object
                ? (JsonSerializer.Deserialize<Dictionary<string, object?>>(argsElement.GetRawText()) ?? new())
                : new Dictionary<string, object?>()
        };
        SaveMessage(assistantMsg);
        RaiseMessage(assistantMsg);
        // The first tool use of a turn can hold the usage target until an agent_message replaces
        // it.
        _turnUsageMessage ??= assistantMsg;
    }

    /// <summary>`mcp_tool_call` item.completed → toolResult with `result.content[].text` joined.</summary>
    private void ProcessMcpToolCallCompleted(JsonElement item, string itemId, string raw)
    {
        var tool = item.TryGetProperty("tool", out var toolE) ? toolE.GetString() ?? "" : "";
        var status = item.TryGetProperty("status", out var statusE) ? statusE.GetString() ?? "completed" : "completed";

        // Only "failed" counts as an error here. Other statuses fall through to reading result
        // content.
        var isError = status == "failed";

        string resultText;
        // For a failed call, the error message takes priority. A failed call with no error.message
        // then tries result content.
        if (isError && item.TryGetProperty("error", out var errE) && errE.TryGetProperty("message", out var errMsgE))
        {
            resultText = errMsgE.GetString() ?? "Unknown error";
        }
        else if (item.TryGetProperty("result", out var resE)
                 && resE.TryGetProperty("content", out var contentE)
                 && contentE.ValueKind == JsonValueKind.Array)
        {
            // Only parts typed "text" are kept and joined with newlines. Images and other part
            // types are dropped.
            resultText = string.Join("\n", contentE.EnumerateArray()
                .Where(p => p.TryGetProperty("type", out var t) && t.GetString() == "text")
                .Select(p => p.TryGetProperty("text", out var t) ? t.GetString() ?? "" : ""));
        }
        else
        {
            // No error message and no result content array give an empty result rather than no
            // message.
            resultText = "";
        }

        var resultMsg = NewAssistant("toolResult", raw);
        resultMsg.Content = new ToolResultContent
        {
            Content = resultText,
            IsError = isError,
            ToolUseId = itemId,
            ToolName = tool
        };
        SaveMessage(resultMsg);
        RaiseMessage(resultMsg);
    }

    /// <summary>`web_search` → synthetic `toolUse` `web_search` with the search query.</summary>
    private void ProcessWebSearch(JsonElement item, string itemId, string raw)
    {
        // Web searches produce only a toolUse and never a paired toolResult.
        var query = item.TryGetProperty("query", out var qE) ? qE.GetString() ?? "" : "";

        var assistantMsg = NewAssistant("toolUse", raw);
        assistantMsg.Content = new ToolUseContent
        {
            Name = "web_search",
            ToolUseId = itemId,
            Input = new Dictionary<string, object?> { ["query"] = query }
        };
        SaveMessage(assistantMsg);
        RaiseMessage(assistantMsg);
    }

    /// <summary>`todo_list` → synthetic `toolUse` `TodoWrite` with the items list (sent on update and completion).</summary>
    private void ProcessTodoList(JsonElement item, string raw)
    {
        var id = item.TryGetProperty("id", out var idE) ? idE.GetString() ?? "" : "";
        var items = item.TryGetProperty("items", out var itemsE) ? itemsE : default;

        var assistantMsg = NewAssistant("toolUse", raw);
        assistantMsg.Content = new ToolUseContent
        {
            Name = "TodoWrite",
            ToolUseId = id,
            Input = new Dictionary<string, object?>
            {
                ["items"] = items.ValueKind == JsonValueKind.Array
                    ? (JsonSerializer.Deserialize<List<object?>>(items.GetRawText()) ?? new List<object?>())
                    : new List<object?>()
            }
        };
        SaveMessage(assistantMsg);
        RaiseMessage(assistantMsg);
    }

    /// <summary>`error` item (non-fatal warning, e.g. deprecated model) → `error` message.</summary>
    private void ProcessItemError(JsonElement item, string raw)
    {
        // A missing or null message becomes "Unknown error". The item does not clear processing.
        var message = item.TryGetProperty("message", out var msgE) ? msgE.GetString() ?? "Unknown error" : "Unknown error";

        var errorMsg = NewAssistant("error", raw);
        errorMsg.Content = new ErrorContent { Message = message };
        SaveMessage(errorMsg);
        RaiseMessage(errorMsg);
    }

    /// <summary>
    /// `turn.failed`: turn-level error. Records the message and clears processing state.
    /// `_lastTurnErrorText` suppresses a duplicate if the same text was already surfaced this turn.
    /// </summary>
    private Task ProcessTurnFailed(JsonElement root, string raw)
    {
        // Reads error.message. Either level missing yields "Unknown error".
        var message = root.TryGetProperty("error", out var errE) && errE.TryGetProperty("message", out var errMsgE)
            ? errMsgE.GetString() ?? "Unknown error"
            : "Unknown error";

        // A repeated text saves nothing but still clears processing, so the turn ends either way.
        if (message == _lastTurnErrorText)
        {
            SetProcessing(false);
            return Task.CompletedTask;
        }

        SetProcessing(false);
        // Recording the text lets a following top-level "error" with the same message be skipped.
        _lastTurnErrorText = message;

        var errorMsg = NewAssistant("error", raw);
        errorMsg.Content = new ErrorContent { Message = message };
        SaveMessage(errorMsg);
        RaiseMessage(errorMsg);
        return Task.CompletedTask;
    }

    /// <summary>
    /// `error` top-level event (stream fatal): records the message and clears processing state,
    /// unless it duplicates a text already surfaced by `turn.failed` this turn.
    /// </summary>
    private Task ProcessStreamError(JsonElement root, string raw)
    {
        // The top-level error carries its message directly, unlike turn.failed's nested error
        // object.
        var message = root.TryGetProperty("message", out var msgE)
            ? msgE.GetString() ?? "Unknown stream error"
            : "Unknown stream error";

        // A duplicate is only logged and returns before SetProcessing, unlike the turn.failed
        // duplicate path.
        if (message == _lastTurnErrorText)
        {
            _logger.LogDebug("[Chat {ChatId}] Codex stream error duplicated by turn.failed, not re-saved: {Error}", _chatId, message);
            return Task.CompletedTask;
        }

        _logger.LogError("[Chat {ChatId}] Codex stream error: {Error}", _chatId, message);
        SetProcessing(false);
        _lastTurnErrorText = message;

        var errorMsg = NewAssistant("error", raw);
        errorMsg.Content = new ErrorContent { Message = message };
        SaveMessage(errorMsg);
        RaiseMessage(errorMsg);
        return Task.CompletedTask;
    }

    /// <summary>
    /// `turn.completed`: clears processing state and backfills token counts onto the last
    /// surviving assistant message via <see cref="AttachTurnUsage"/>.
    /// </summary>
    private void ProcessTurnCompleted(JsonElement root, string raw)
    {
        // Processing is cleared even when no usage is reported.
        SetProcessing(false);
        if (root.TryGetProperty("usage", out var usageElement))
        {
            AttachTurnUsage(usageElement);
        }
    }

    /// <summary>
    /// Applies Codex `usage` counts to `_turnUsageMessage`.
    /// Called from `ProcessTurnCompleted`.
    /// </summary>
    private void AttachTurnUsage(JsonElement usage)
    {
        // Each count defaults to 0 when it is missing or not a number, so a partial usage object
        // still applies.
        long inputTokens = usage.TryGetProperty("input_tokens", out var inE) && inE.ValueKind == JsonValueKind.Number ? inE.GetInt64() : 0;
        long cachedInput = usage.TryGetProperty("cached_input_tokens", out var cachedE) && cachedE.ValueKind == JsonValueKind.Number ? cachedE.GetInt64() : 0;
        long cacheWriteInput = usage.TryGetProperty("cache_write_input_tokens", out var cwinE) && cwinE.ValueKind == JsonValueKind.Number ? cwinE.GetInt64() : 0;
        long outputTokens = usage.TryGetProperty("output_tokens", out var outE) && outE.ValueKind == JsonValueKind.Number ? outE.GetInt64() : 0;
        long reasoningOutput = usage.TryGetProperty("reasoning_output_tokens", out var roE) && roE.ValueKind == JsonValueKind.Number ? roE.GetInt64() : 0;

        // Counts are parsed first but discarded when no message claimed the usage, for example a
        // turn that produced only file changes.
        if (_turnUsageMessage == null)
        {
            _logger.LogDebug("[Chat {ChatId}] Codex turn.completed with no message to attach usage to", _chatId);
            return;
        }

        // Reasoning output tokens are not stored on the message; they appear only in the log line
        // below.
        _turnUsageMessage.InputTokens = (int)inputTokens;
        _turnUsageMessage.OutputTokens = (int)outputTokens;
        _turnUsageMessage.CacheWriteTokens = (int)cacheWriteInput;
        _turnUsageMessage.CacheReadTokens = (int)cachedInput;

        // Usage is embedded in the content only for assistant text or reasoning messages. Other
        // content types keep just the message-level fields.
        if (_turnUsageMessage.Content is AssistantMessageContent content)
        {
            content.Usage = new UsageInfoContent
            {
                InputTokens = (int)inputTokens,
                OutputTokens = (int)outputTokens,
                CacheWriteTokens = (int)cacheWriteInput,
                CacheReadTokens = (int)cachedInput
            };
            _turnUsageMessage.Content = content;
        }

        // The token fields and then the full message are written back, because the message was
        // already saved without counts.
        _chatService.UpdateMessageTokens(_turnUsageMessage, _chatId);
        _chatService.UpdateMessage(_turnUsageMessage);

        // The reasoning placeholder and its argument are added together so template and arguments
        // always match. With reasoning 40, six arguments fill six placeholders; with 0, five fill
        // five.
        _logger.LogInformation(
            "[Chat {ChatId}] Codex turn: {In}in +{Cached}cached/{CW}cw +{Out}out" + (reasoningOutput > 0 ? " +{Reasoning}reasoning" : "") + " tokens",
            reasoningOutput > 0
                ? new object[] { _chatId, inputTokens, cachedInput, cacheWriteInput, outputTokens, reasoningOutput }
                : new object[] { _chatId, inputTokens, cachedInput, cacheWriteInput, outputTokens });
    }

    /// <summary>
    /// Builds a new <see cref="ChatMessage"/> stamped with the chat id, role, and current session id.
    /// Used by most item handlers; callers populate <c>Content</c> before saving.
    /// </summary>
    private ChatMessage NewAssistant(string messageType, string raw) => new()
    {
        ChatId = _chatId,
        Role = "assistant",
        MessageType = messageType,
        SessionId = CurrentSessionId,
        Raw = raw,
        CreatedAt = DateTime.UtcNow
    };

    // --- Install-manifest metadata ---

    public static readonly BackendInstallInfo Install = new()
    {
        BackendType = "codex",
        DisplayName = "Codex",
        NpmPackage = "@openai/codex",
        Version = "0.146.0",
        VersionEnvVar = "CODEX_VERSION",
        ExecutableName = "codex",
        PathEnvOverride = "CODEX_PATH",
        ManualHint = "Install Codex: npm install -g @openai/codex"
    };
}
