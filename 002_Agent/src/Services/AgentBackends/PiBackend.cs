/*
 * Runs each chat turn through a child CLI process started in RPC mode and turns its line-by-line
 * JSON events into saved and raised chat messages. SendMessageAsync saves the user row, resolves
 * the model pattern and session file, resets the per-turn parser fields, starts the process, then
 * writes get_state followed by the prompt. ProcessOutputLineAsync dispatches every event: text and
 * thinking deltas build one assistant row, tool events flush that row and add tool rows,
 * message_end attaches usage, and the get_state response records the session file. EndTurn closes
 * stdin once per turn, and ResumeFromMessageAsync forks the session file before deleting rows and
 * sending the planned prompt. Virtual members let a subclass change the binary name, the model
 * pattern format and the session directory layout.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Agent.Data;
using Agent.Models;
using Agent.Services.Proxy;
using MiniAgent.Providers;
using MiniAgent.Sessions;
using Microsoft.Extensions.DependencyInjection;

namespace Agent.Services.AgentBackends;

/// <summary>
/// Backend that delegates to the pi coding agent CLI in RPC mode (<c>pi --mode rpc</c>): JSON
/// commands go to the child's stdin, which stays open for the whole turn, and events come back on
/// stdout, one JSON object per line. One process per turn; the turn ends on <c>agent_settled</c>
/// (or <c>agent_end</c> without a retry), when stdin is closed so the process exits and the base
/// class finishes the turn. The session lives in pi's JSONL session file, whose path is the chat's
/// session id, so resume-from-message can fork it.
/// </summary>
public class PiBackend : AgentBackendBase, IResumableFromMessage
{
    /// <summary>
    /// Static install descriptor; its executable name and path override variable match the values
    /// IsBinaryPresent and GetExecutablePath look up.
    /// </summary>
    public static readonly BackendInstallInfo Install = new()
    {
        BackendType = "pi",
        DisplayName = "Pi",
        NpmPackage = "@mariozechner/pi-coding-agent",
        Version = "",
        VersionEnvVar = "PI_VERSION",
        ExecutableName = "pi",
        PathEnvOverride = "PI_PATH",
        ManualHint = "Install pi: npm install -g @mariozechner/pi-coding-agent",
    };

    // stdin of the running child, kept open between commands; disposing it closes the pipe.
    private StreamWriter? _stdin;

    // Per-turn parser state
    private ChatMessage? _currentAssistant;
    /// <summary>
    /// Content object of _currentAssistant. AppendDelta creates both together, and FlushAssistant
    /// passes both by ref to FlushAssistantText.
    /// </summary>
    private AssistantMessageContent? _assistantContent;
    /// <summary>
    /// Start time of the current text segment, handed to FlushAssistantText. It is reset when a
    /// message is sent and after every tool result.
    /// </summary>
    private DateTime _segmentStartTime;
    /// <summary>
    /// Set by any handled message_update, tool event or assistant message_end. While it is still
    /// false and no stop was requested, ShouldSurfaceErrorBuffer lets the buffered error output be
    /// shown.
    /// </summary>
    private bool _structuredEventSeen;
    /// <summary>
    /// Guards EndTurn, so a turn that emits both agent_end and agent_settled closes stdin and
    /// schedules the kill only once.
    /// </summary>
    private bool _turnEnded;

    /// <summary>
    /// Holds no state of its own; every dependency goes to the base class.
    /// </summary>
    public PiBackend(int chatId,
        SettingsService settingsService,
        ChatService chatService,
        WorkspaceService workspaceService,
        ILogger logger,
        IServiceScopeFactory scopeFactory,
        ModelService modelService,
        IProxyPortProvider? proxyPortProvider = null)
        : base(chatId, settingsService, chatService, workspaceService, logger, scopeFactory, modelService, proxyPortProvider)
    {
    }

    /// <summary>
    /// Static, so presence can be checked without a chat. It always reads PI_PATH and the name
    /// "pi", not the overridable PathEnvVarName.
    /// </summary>
    public static bool IsBinaryPresent() => BackendBinaryLocator.TryFind(
        Environment.GetEnvironmentVariable("PI_PATH"), BackendBinaryLocator.OsExecutableName("pi"), out _);

    /// <summary>
    /// Asks BackendBinaryLocator with the override variable's value and the OS-specific executable
    /// name, and throws when neither yields a file.
    /// </summary>
    protected override string GetExecutablePath()
    {
        // Reads the variable named by PathEnvVarName, so a subclass that overrides it is located
        // through its own variable.
        if (BackendBinaryLocator.TryFind(Environment.GetEnvironmentVariable(PathEnvVarName),
                BackendBinaryLocator.OsExecutableName("pi"), out var path))
            return path;

        throw new FileNotFoundException(
            $"{BinaryDisplayName} CLI not found in PATH. Install it: {InstallHint}. " +
            $"You can also set {PathEnvVarName} to the binary.");
    }

    /// <summary>
    /// Used in log lines, error rows and the not-found message.
    /// </summary>
    protected virtual string BinaryDisplayName => "Pi";

    protected virtual string InstallHint => "npm install -g @mariozechner/pi-coding-agent";

    protected virtual string PathEnvVarName => "PI_PATH";

    /// <summary>Model variable naming the provider when the model string has none.</summary>
    protected virtual string ProviderFallbackEnvVar => "PI_PROVIDER";

    /// <summary>Model used when neither the call nor the chat names one; empty = pi's own default.</summary>
    protected virtual string DefaultModelPattern => "";

    /// <summary>pi's --model accepts provider/id[:thinking].</summary>
    protected virtual string ComposeModelPattern(string provider, string modelId, string thinking)
    {
        // Example: provider "prov", id "m1" and thinking "high" give "prov/m1:high".
        return $"{provider}/{modelId}:{thinking}";
    }

    protected virtual string GetSessionDirectoryRoot()
    {
        // With the default settings this resolves to the .pi/agent/sessions folder under the
        // user's profile.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return Path.Combine(home, ".pi", "agent", "sessions");
    }

    /// <summary>Whether session files sit in a per-working-directory subfolder of the root.</summary>
    protected virtual bool SessionFilesAreBucketedByCwd => false;

    /// <summary>Called right after the process starts, before the prompt. No-op for pi.</summary>
    protected virtual Task OnProcessStartedAsync(string? provider, string modelId, string thinking)
    {
        // The base version does nothing, so SendMessageAsync goes straight on to the get_state and
        // prompt commands.
        return Task.CompletedTask;
    }

    /// <summary>
    /// True because BuildCommandArgs passes the skill line through --append-system-prompt.
    /// </summary>
    public override bool HasSkillInstructionChannel => true;

    /// <summary>
    /// Error output is shown only when no structured event arrived and the user did not stop the
    /// turn.
    /// </summary>
    protected override bool ShouldSurfaceErrorBuffer => !_structuredEventSeen && !_stopRequested;

    /// <summary>
    /// Builds the CLI arguments; an empty model or session id omits that flag.
    /// </summary>
    protected override string[] BuildCommandArgs(string? sessionId, string model, string workingDirectory)
    {
        // Example: model "p/m:medium" and session "/s.jsonl" give --mode rpc --model p/m:medium
        // --session /s.jsonl, then any skill arguments.
        var args = new List<string> { "--mode", "rpc" };

        if (!string.IsNullOrEmpty(model))
        {
            args.Add("--model");
            args.Add(model);
        }

        if (!string.IsNullOrEmpty(sessionId))
        {
            args.Add("--session");
            args.Add(sessionId);
        }

        AppendSkillInstructionArgs(args);

        return args.ToArray();
    }

    /// <summary>Adds the chat's skill line to the system prompt.</summary>
    protected void AppendSkillInstructionArgs(List<string> args)
    {
        // A chat that is not found passes a null skill, and an empty line adds no flag.
        var line = BuildSkillInstructionLine(_chatService.GetChatById(_chatId)?.Skill, includeSkillsFolderPointer: true);
        if (string.IsNullOrEmpty(line))
            return;
        args.Add("--append-system-prompt");
        args.Add(line);
    }

    /// <summary>Writes one JSON command line to the child's stdin and leaves stdin open.</summary>
    protected async Task SendCommandAsync(object command)
    {
        // Reads the field once into a local, so the null check and the write use the same writer.
        var stdin = _stdin;
        if (stdin == null)
        {
            _logger.LogWarning("[Chat {ChatId}] {Backend} process is not available for command", _chatId, BinaryDisplayName);
            return;
        }
        // One serialized command per line; the flush pushes it through the writer's buffer so the
        // child sees it at once.
        await stdin.WriteLineAsync(JsonSerializer.Serialize(command));
        await stdin.FlushAsync();
    }

    protected override void ConfigureEnvironment(ProcessStartInfo startInfo)
    {
        // Forces a UTF-8 locale and Python I/O encoding for the child and anything it spawns.
        startInfo.Environment["PYTHONIOENCODING"] = "utf-8";
        startInfo.Environment["LANG"] = "en_US.UTF-8";
        startInfo.Environment["LC_ALL"] = "en_US.UTF-8";

        Dictionary<string, string> chatVariables;
        try
        {
            // When the variables cannot be resolved, the process still starts with an empty set.
            chatVariables = ResolveChatVariables();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load model for chat {ChatId}", _chatId);
            chatVariables = new Dictionary<string, string>();
        }
        foreach (var (key, value) in chatVariables)
            startInfo.Environment[key] = value;

        // Model variables win over inherited server variables of the same name.
        foreach (System.Collections.DictionaryEntry envVar in Environment.GetEnvironmentVariables())
        {
            // Entries with an empty name or a null value are skipped. TryAdd leaves any key that
            // is already set unchanged.
            var name = (string)envVar.Key;
            var val = (string?)envVar.Value;
            if (!string.IsNullOrEmpty(name) && val != null)
                startInfo.Environment.TryAdd(name, val);
        }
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
        // Returns at once without saving a row or starting a process.
        if (string.IsNullOrWhiteSpace(message))
            return "Empty message";

        // Images are only logged and are not sent to the child.
        if (images != null && images.Count > 0)
            _logger.LogWarning("[Chat {ChatId}] Image input is not supported by the {Backend} backend; ignoring {Count} image(s)", _chatId, BinaryDisplayName, images.Count);

        _onMessageSavedToChatCallback = onMessageSavedToChat;

        // The user row stores the prompt command as its raw JSON. It is saved and raised before
        // the process starts, so it stays even when the start fails.
        var saved = NewMessage("user", "userInput", JsonSerializer.Serialize(new { type = "prompt", message }));
        saved.Content = new UserInputMessageContent { Text = message };
        SaveMessage(saved);
        RaiseMessage(saved);

        try
        {
            // Falls back to the server's current directory when no workspace path is set.
            var workingDirectory = _workspaceService.GetWorkspacePath() ?? Directory.GetCurrentDirectory();
            var vars = ResolveChatVariables();

            // Parse [provider/]model[:thinking]; the provider falls back to the backend's model variable.
            var source = ResolveModelSource(model, vars);
            // Defaults used when no model source exists: null provider, "medium" thinking and an
            // empty pattern, so no --model flag is passed.
            string? provider = null;
            var modelId = "";
            var thinking = "medium";
            var modelPattern = "";
            if (!string.IsNullOrEmpty(source))
            {
                // The provider variable is used only when the source names no provider; the parsed
                // thinking enum is lowercased, for example High gives "high".
                var parsed = ModelPattern.Parse(source, vars.GetValueOrDefault(ProviderFallbackEnvVar));
                provider = parsed.Provider;
                modelId = parsed.ModelId;
                thinking = parsed.Thinking.ToString().ToLowerInvariant();
                modelPattern = ComposeModelPattern(provider, modelId, thinking);
            }

            // Stored as the current session id so NewMessage stamps rows with this file during the
            // turn.
            var sessionFile = ResolveSessionFile(sessionId, workingDirectory);
            _currentSessionId = sessionFile;

            // Per-turn state is reset before the process starts: output can arrive right away.
            SetProcessing(true);
            _stopRequested = false;
            _structuredEventSeen = false;
            _turnEnded = false;
            _currentAssistant = null;
            _assistantContent = null;
            _segmentStartTime = DateTime.UtcNow;
            ClearErrorBuffer();

            // Arguments are built from the resolved file and pattern; StartProcessAsync comes from
            // the base class.
            var process = await StartProcessAsync(BuildCommandArgs(sessionFile, modelPattern, workingDirectory), workingDirectory);
            // UTF8Encoding(false) writes no byte-order mark, so the first JSON line reaches the
            // child without extra leading bytes.
            _stdin = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false));

            await OnProcessStartedAsync(provider, modelId, thinking);
            // The answer carries the session file, which becomes the chat's session id.
            await SendCommandAsync(new { type = "get_state" });
            await SendCommandAsync(new { type = "prompt", message = PreparePromptForSend(message) });

            // Returns before any output; replies arrive later through ProcessOutputLineAsync.
            return "Message sent";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Chat {ChatId}] Failed to start {Backend} process", _chatId, BinaryDisplayName);
            // Clears the processing flag set above, then records the failure as an error row.
            SetProcessing(false);

            var text = $"Failed to start {BinaryDisplayName} process: {ex.Message}";
            var error = NewMessage("assistant", "error", "");
            error.Content = new ErrorContent { Message = text };
            SaveMessage(error);
            RaiseMessage(error);
            return text;
        }
    }

    /// <summary>The requested model unless empty or "default", else the chat's MODEL variable, else the default.</summary>
    private string ResolveModelSource(string? requestedModel, Dictionary<string, string> vars)
    {
        // "default" counts as no request, so the chat's MODEL variable is used next.
        if (!string.IsNullOrEmpty(requestedModel) && requestedModel != "default")
            return requestedModel;
        if (vars.TryGetValue("MODEL", out var m) && !string.IsNullOrWhiteSpace(m))
            return m;
        return DefaultModelPattern;
    }

    /// <summary>
    /// The session file to continue: the in-memory one, else the given id, else the chat's stored
    /// id — a path, or an id looked up under the session directory. Null starts a new session.
    /// </summary>
    private string? ResolveSessionFile(string? sessionIdArgument, string workingDirectory)
    {
        string? chatSessionId = null;
        try
        {
            // A failed chat lookup is logged and treated as having no stored id.
            chatSessionId = _chatService.GetChatById(_chatId)?.SessionId;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Chat {ChatId}] Failed to load chat for {Backend} session resume", _chatId, BinaryDisplayName);
        }

        // Candidates are tried in order. After a fork, CurrentSessionId is the forked file and
        // wins over the stored id.
        foreach (var id in new[] { CurrentSessionId, sessionIdArgument, chatSessionId })
        {
            if (string.IsNullOrEmpty(id))
                continue;
            // A candidate that does not resolve to a file is skipped and the next one is tried;
            // null starts a fresh session.
            var file = SessionLocator.ResolveById(GetSessionDirectory(workingDirectory), id);
            if (file != null)
                return file;
        }
        return null;
    }

    private string GetSessionDirectory(string workingDirectory)
    {
        var root = GetSessionDirectoryRoot();
        if (!SessionFilesAreBucketedByCwd)
            return root;
        // Example: "/home/u/proj" gives "--home-u-proj--", and "C:\w" gives "--C--w--".
        var bucket = "--" + workingDirectory.TrimStart('/', '\\').Replace('/', '-').Replace('\\', '-').Replace(':', '-') + "--";
        return Path.Combine(root, bucket);
    }

    public override Task StopAsync(bool addStopErrorMessage = true)
    {
        // Set before the kill so the parser drops the late events that the dying process may still
        // emit.
        _stopRequested = true;

        try
        {
            // Kills the whole process tree, so processes the CLI spawned stop as well.
            if (_process is { HasExited: false })
                _process.Kill(entireProcessTree: true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Chat {ChatId}] {Backend} stop failed", _chatId, BinaryDisplayName);
        }
        // Processing is cleared even when the kill failed.
        SetProcessing(false);

        if (addStopErrorMessage)
        {
            var error = NewMessage("assistant", "error", "");
            error.Content = new ErrorContent { Message = $"{BinaryDisplayName} was manually stopped" };
            SaveMessage(error);
            RaiseMessage(error);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the number of deleted rows and throws when a turn is running, the chat is missing or
    /// no session file exists.
    /// </summary>
    public async Task<int> ResumeFromMessageAsync(int messageId)
    {
        if (IsProcessing)
            throw new InvalidOperationException("busy");

        var chat = _chatService.GetChatWithMessages(_chatId);
        if (chat?.Messages == null)
            throw new InvalidOperationException($"Chat {_chatId} not found");

        // Messages are sorted by Id before planning, so the anchor occurrence is counted in the
        // order they were stored.
        var plan = ResumeFromPlanner.Plan(chat.Messages.OrderBy(m => m.Id).ToList(), messageId);

        var workingDirectory = _workspaceService.GetWorkspacePath() ?? Directory.GetCurrentDirectory();
        // Passing null skips the argument; the in-memory id or the chat's stored id is used.
        var sessionFile = ResolveSessionFile(null, workingDirectory);
        if (string.IsNullOrEmpty(sessionFile))
            throw new InvalidOperationException($"No {BinaryDisplayName} session file to resume from for chat {_chatId}");

        // Regenerate drops the anchor turn from the replayed transcript, continue keeps it.
        var fork = SessionFork.Fork(sessionFile, plan.AnchorUserText, plan.AnchorOccurrence, keepTargetTurn: !plan.Regenerate,
            warning => _logger.LogWarning("[Chat {ChatId}] Session fork: {Warning}", _chatId, warning));
        // The next turn runs on the fork; its get_state records it as the chat's session.
        _currentSessionId = fork.ForkedFile;

        // Rows go only once the fork exists, so a failed fork removes no history.
        var deleted = _chatService.DeleteMessagesFrom(_chatId, plan.DeleteFromMessageId, plan.DeleteInclusive);
        // Logs the mode, the cut row, the deleted count and the fork file for this resume.
        _logger.LogInformation(
            "[Chat {ChatId}] Resume from message {MessageId}: {Mode} mode, cut at row {CutRowId}, deleted {Deleted} row(s), fork {ForkFile}",
            _chatId, messageId, plan.Regenerate ? "regenerate" : "continue", plan.DeleteFromMessageId, deleted, fork.ForkedFile);

        // No session id is passed: ResolveSessionFile picks up the fork through CurrentSessionId.
        // A new user row is saved for plan.Prompt.
        await SendMessageAsync(plan.Prompt);
        return deleted;
    }

    protected override void OnTurnCompleted()
    {
        // Flush a trailing text segment if the child exited without its end events.
        FlushAssistant();
        // Later SendCommandAsync calls only log a warning until the next turn creates a writer.
        _stdin = null;
    }

    // ---- RPC output parsing ----------------------------------------------------

    protected override Task ProcessOutputLineAsync(JsonElement root, string raw)
    {
        try
        {
            // A missing or non-string type gives "", which falls to the debug log in the default
            // branch.
            var type = ReadString(root, "type");
            switch (type)
            {
                // Responses are handled even after a stop; ProcessResponse checks the stop flag
                // for rejections itself.
                case "response":
                    ProcessResponse(root, raw);
                    break;
                case "message_update":
                    if (_stopRequested) break;
                    _structuredEventSeen = true;
                    // Only text_delta and thinking_delta change the row; other delta kinds are
                    // ignored.
                    if (root.TryGetProperty("assistantMessageEvent", out var delta) && delta.ValueKind == JsonValueKind.Object)
                    {
                        var deltaType = ReadString(delta, "type");
                        if (deltaType == "text_delta")
                            AppendDelta(ReadString(delta, "delta"), isThinking: false);
                        else if (deltaType == "thinking_delta")
                            AppendDelta(ReadString(delta, "delta"), isThinking: true);
                    }
                    break;
                case "message_end":
                    if (_stopRequested) break;
                    ProcessMessageEnd(root, raw);
                    break;
                case "tool_execution_start":
                    if (_stopRequested) break;
                    _structuredEventSeen = true;
                    // Flushing first ends the text segment, so text written before a tool call and
                    // after it land in separate rows.
                    FlushAssistant();
                    // The tool row keeps the whole event line as raw, with arguments parsed from
                    // "args".
                    var toolUse = NewMessage("assistant", "toolUse", raw);
                    toolUse.Content = new ToolUseContent
                    {
                        Name = ReadString(root, "toolName"),
                        ToolUseId = ReadString(root, "toolCallId"),
                        Input = ParseArgs(root)
                    };
                    SaveMessage(toolUse);
                    RaiseMessage(toolUse);
                    break;
                case "tool_execution_end":
                    if (_stopRequested) break;
                    _structuredEventSeen = true;
                    // A result object is reduced to its joined text blocks; any other result is
                    // read as a plain string. IsError is set only by a literal JSON true.
                    var toolResult = NewMessage("assistant", "toolResult", raw);
                    toolResult.Content = new ToolResultContent
                    {
                        Content = root.TryGetProperty("result", out var result) && result.ValueKind == JsonValueKind.Object
                            ? ReadTextBlocks(result, "content")
                            : ReadString(root, "result"),
                        IsError = root.TryGetProperty("isError", out var isError) && isError.ValueKind == JsonValueKind.True,
                        ToolUseId = ReadString(root, "toolCallId"),
                        ToolName = ReadString(root, "toolName")
                    };
                    SaveMessage(toolResult);
                    RaiseMessage(toolResult);
                    // The next text segment is timed from the end of the tool.
                    _segmentStartTime = DateTime.UtcNow;
                    break;
                case "agent_end":
                    // A retried run keeps going; only a final agent_end ends the turn.
                    if (root.TryGetProperty("willRetry", out var retry) && retry.ValueKind == JsonValueKind.True)
                        break;
                    // Example: agent_end with willRetry true is skipped; agent_end without it, or
                    // agent_settled, ends the turn.
                    EndTurn();
                    break;
                case "agent_settled":
                    EndTurn();
                    break;
                default:
                    // Events with no case are only logged at debug level.
                    _logger.LogDebug("[Chat {ChatId}] {Backend} event {Type}", _chatId, BinaryDisplayName, type);
                    break;
            }
        }
        catch (Exception ex)
        {
            // The exception is logged with the raw line and swallowed, so one bad event does not
            // stop the next lines from being handled.
            _logger.LogError(ex, "[Chat {ChatId}] Unhandled error in {Backend} ProcessOutputLineAsync: {Raw}", _chatId, BinaryDisplayName, raw);
        }
        return Task.CompletedTask;
    }

    private void ProcessResponse(JsonElement root, string raw)
    {
        var command = ReadString(root, "command");
        // A rejected command becomes an error row naming the command and the child's error text.
        if (root.TryGetProperty("success", out var success) && success.ValueKind == JsonValueKind.False)
        {
            if (_stopRequested) return;
            var error = NewMessage("assistant", "error", raw);
            error.Content = new ErrorContent { Message = $"{BinaryDisplayName} rejected '{command}': {ReadString(root, "error")}" };
            SaveMessage(error);
            RaiseMessage(error);
            return;
        }

        // Only a successful get_state carrying a data object can record a session file.
        if (command == "get_state" && root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object)
            CaptureSession(ReadString(data, "sessionFile"), raw);
    }

    private void ProcessMessageEnd(JsonElement root, string raw)
    {
        // message_end events for non-assistant roles are ignored.
        if (!root.TryGetProperty("message", out var message) || message.ValueKind != JsonValueKind.Object
            || ReadString(message, "role") != "assistant")
            return;

        _structuredEventSeen = true;
        // FlushAssistant receives the fields by ref, so the row is kept in a local first to take
        // the usage.
        var carrier = _currentAssistant;
        FlushAssistant();

        // An error stop reason adds an error row and skips the usage step, using a generic text
        // when no message is given.
        if (ReadString(message, "stopReason") == "error")
        {
            var text = ReadString(message, "errorMessage");
            var error = NewMessage("assistant", "error", raw);
            error.Content = new ErrorContent { Message = string.IsNullOrEmpty(text) ? $"{BinaryDisplayName} turn failed" : text };
            SaveMessage(error);
            RaiseMessage(error);
            return;
        }

        // Usage lands on the text segment this message produced.
        if (carrier?.Content is not AssistantMessageContent content
            || !message.TryGetProperty("usage", out var usage) || usage.ValueKind != JsonValueKind.Object)
            return;

        // Missing counts, or counts beyond the int range, are stored as 0.
        carrier.InputTokens = ReadInt(usage, "input");
        carrier.OutputTokens = ReadInt(usage, "output");
        carrier.CacheReadTokens = ReadInt(usage, "cacheRead");
        carrier.CacheWriteTokens = ReadInt(usage, "cacheWrite");
        // Cost is set only when usage.cost.total is a number; otherwise it stays as it was.
        if (usage.TryGetProperty("cost", out var cost) && cost.ValueKind == JsonValueKind.Object
            && cost.TryGetProperty("total", out var total) && total.ValueKind == JsonValueKind.Number)
            carrier.Cost = total.GetDouble();
        content.Usage = new UsageInfoContent
        {
            InputTokens = carrier.InputTokens,
            OutputTokens = carrier.OutputTokens,
            CacheWriteTokens = carrier.CacheWriteTokens,
            CacheReadTokens = carrier.CacheReadTokens
        };
        carrier.Content = content;
        // Token counts and the message content are written in two separate updates.
        _chatService.UpdateMessageTokens(carrier, _chatId);
        _chatService.UpdateMessage(carrier);
    }

    /// <summary>
    /// The run is over: close stdin so the child exits and the base class finishes the turn.
    /// A child that does not exit on EOF is killed after a grace period.
    /// </summary>
    private void EndTurn()
    {
        if (_turnEnded)
            return;
        _turnEnded = true;
        FlushAssistant();

        // Captured so the delayed kill can compare it with _process: if another turn has started a
        // new process, that one is left alone.
        var process = _process;
        try
        {
            // Disposing the writer closes the pipe, and the child reads end-of-file on stdin.
            _stdin?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[Chat {ChatId}] Closing {Backend} stdin failed", _chatId, BinaryDisplayName);
        }

        // Fire-and-forget check that kills the captured process if it is still running five
        // seconds later.
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(5));
            try
            {
                if (process != null && ReferenceEquals(process, _process) && !process.HasExited)
                    process.Kill(entireProcessTree: true);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "[Chat {ChatId}] {Backend} exit after turn end failed", _chatId, BinaryDisplayName);
            }
        });
    }

    private void CaptureSession(string sessionFile, string raw)
    {
        // An empty session file in the response is ignored.
        if (string.IsNullOrEmpty(sessionFile))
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

        // Set before the comparison, so the sessionInfo row below is stamped with the new file.
        _currentSessionId = sessionFile;
        // When the stored id already matches, nothing is raised, saved or persisted.
        if (previousSessionId == sessionFile)
            return;

        RaiseSessionIdChanged();
        // Persisting happens only for a positive chat id; the event and the sessionInfo row are
        // emitted in either case.
        if (_chatId > 0)
        {
            try
            {
                _chatService.UpdateChatSessionId(_chatId, sessionFile);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[Chat {ChatId}] Failed to persist {Backend} session id", _chatId, BinaryDisplayName);
            }
        }

        var info = NewMessage("assistant", "sessionInfo", raw);
        info.Content = new SessionInfoContent { SessionId = sessionFile, Tools = new List<string>() };
        SaveMessage(info);
        RaiseMessage(info);
    }

    /// <summary>
    /// Empty chunks are dropped, so no empty row is created.
    /// </summary>
    private void AppendDelta(string chunk, bool isThinking)
    {
        if (string.IsNullOrEmpty(chunk))
            return;

        // The first chunk of a segment creates, saves and raises the row; later chunks change only
        // the in-memory content, and this method saves nothing more.
        if (_currentAssistant == null)
        {
            _assistantContent = new AssistantMessageContent();
            _currentAssistant = NewMessage("assistant", "output", "");
            _currentAssistant.Content = _assistantContent;
            SaveMessage(_currentAssistant);
            RaiseMessage(_currentAssistant);
        }

        if (isThinking)
            _assistantContent!.Thinking += chunk;
        else
            _assistantContent!.Content += chunk;
        _currentAssistant.Content = _assistantContent;
    }

    private void FlushAssistant()
    {
        FlushAssistantText(ref _currentAssistant, ref _assistantContent, _segmentStartTime);
    }

    /// <summary>
    /// Arguments that are missing or not an object give an empty dictionary; object values
    /// deserialize as JsonElement.
    /// </summary>
    private Dictionary<string, object> ParseArgs(JsonElement root)
    {
        if (!root.TryGetProperty("args", out var args) || args.ValueKind != JsonValueKind.Object)
            return new Dictionary<string, object>();
        return JsonSerializer.Deserialize<Dictionary<string, object>>(args.GetRawText()) ?? new Dictionary<string, object>();
    }

    /// <summary>
    /// Every row is stamped with the chat, the current session id and a UTC timestamp.
    /// </summary>
    private ChatMessage NewMessage(string role, string messageType, string raw) => new ChatMessage
    {
        ChatId = _chatId,
        Role = role,
        MessageType = messageType,
        SessionId = CurrentSessionId,
        Raw = raw,
        CreatedAt = DateTime.UtcNow
    };

    /// <summary>
    /// Model chain: the chat's model, then the selectedModel setting (waited on synchronously),
    /// then "default".
    /// </summary>
    private Dictionary<string, string> ResolveChatVariables()
    {
        var chat = _chatService.GetChatById(_chatId);
        var modelValue = chat?.Model;
        if (string.IsNullOrEmpty(modelValue))
            modelValue = _settingsService.GetSettingAsync("selectedModel").GetAwaiter().GetResult()?.ToString();
        modelValue ??= "default";
        return _modelService.ResolveVariables(modelValue);
    }

    /// <summary>
    /// Returns "" for a missing or non-string property, so callers compare results without null
    /// checks.
    /// </summary>
    private static string ReadString(JsonElement el, string name)
        => el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? (p.GetString() ?? "") : "";

    /// <summary>
    /// Returns 0 for a missing property, a non-number or a number that does not fit an int.
    /// </summary>
    private static int ReadInt(JsonElement el, string name)
        => el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var n) ? n : 0;

    /// <summary>Joins the text blocks of a content array ([{"type":"text","text":"..."}]) or returns a plain string.</summary>
    private static string ReadTextBlocks(JsonElement el, string name)
    {
        // A missing property or any kind other than string or array gives "".
        if (!el.TryGetProperty(name, out var p))
            return "";
        if (p.ValueKind == JsonValueKind.String)
            return p.GetString() ?? "";
        if (p.ValueKind != JsonValueKind.Array)
            return "";
        var parts = new List<string>();
        foreach (var block in p.EnumerateArray())
        {
            // Block types are not checked. Example:
            // [{"type":"text","text":"a"},{"type":"image"},{"text":"b"}] gives "a\nb".
            if (block.ValueKind == JsonValueKind.Object && block.TryGetProperty("text", out var text)
                && text.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(text.GetString()))
                parts.Add(text.GetString()!);
        }
        return string.Join("\n", parts);
    }
}
