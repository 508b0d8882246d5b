using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Agent.Data;
using Agent.Helpers;
using Agent.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;


namespace Agent.Services.AgentBackends;

/// <summary>
/// CommandCode backend implementation.
/// Uses Command Code's headless mode to communicate with the CommandCode CLI.
/// Command Code Docs: https://commandcode.ai/docs
/// CLI: cmd (provided by the command-code npm package, alias: command-code)
/// </summary>
public class CommandCodeBackend : AgentBackendBase, IResumableFromMessage
{
    public static readonly BackendInstallInfo Install = new BackendInstallInfo
    {
        BackendType = "command-code",
        DisplayName = "Command Code",
        NpmPackage = "command-code",
        Version = "",
        VersionEnvVar = "COMMAND_CODE_VERSION",
        ExecutableName = "cmd",
        PathEnvOverride = "COMMAND_CODE_PATH",
        ManualHint = "Install Command Code: npm install -g command-code"
    };

    // Per-process parser state for Command Code's headless JSON output
    private ChatMessage? _currentAssistant;
    private AssistantMessageContent? _assistantContent;
    private DateTime _segmentStartTime;

    // The assistant message carrying the current turn's footer — the open assistant segment,
    // or the last one if the turn spoke without a following tool. Usage attaches here.
    private ChatMessage? _lastAssistantCarrier;

    // A structured event (text delta or tool event) has been seen this turn, so the
    // plain-output error buffer must stay silent
    private bool _structuredEventSeen;

    // A result line with a non-success subtype already surfaced the failure — no base-class
    // classification of the exit on top
    private bool _resultFailureSurfaced;

    // A text delta carried text this turn: the final assistant segment is already
    // streamed, so the result line's finalText must not be appended on top of it.
    // Reset at the start of every turn
    private bool _turnTextStreamed;

    // Per-turn usage read from the result line, attached to the last assistant segment's footer
    private int _turnInputTokens;
    private int _turnOutputTokens;
    private int _turnCacheReadTokens;
    private int _turnCacheWriteTokens;

    // The per-chat directory holding the skill-instruction mod file, whose text is appended
    // to the model's system prompt every round
    private string? _skillModDir;
    private const string SkillModFileName = "skill-mod.ts";

    public CommandCodeBackend(
        int chatId,
        SettingsService settingsService,
        ChatService chatService,
        WorkspaceService workspaceService,
        ILogger<CommandCodeBackend> logger,
        IServiceScopeFactory scopeFactory,
        ModelService modelService,
        Services.Proxy.IProxyPortProvider? proxyPortProvider = null)
        : base(chatId, settingsService, chatService, workspaceService, logger, scopeFactory, modelService, proxyPortProvider)
    {
    }

    /// <summary>
    /// The CLI's plain-output error buffer is shown only when nothing better exists: no structured
    /// event arrived, no failing result line was already reported, and the turn was not stopped by
    /// the user.
    /// </summary>
    protected override bool ShouldSurfaceErrorBuffer
        => !_structuredEventSeen && !_resultFailureSurfaced && !_stopRequested;

    /// <summary>
    /// Command Code takes per-chat behavior from a generated mod file
    /// passed via --mod: each round's system prompt = the CLI's base prompt + the
    /// hook return value, delivered verbatim.
    /// </summary>
    public override bool HasSkillInstructionChannel => true;

    /// <summary>
    /// Command Code loads skills natively from a skill root passed via --skill; for a chat
    /// with a real skill selected, the skill root and the skill-instruction mod are written
    /// before the process starts.
    /// </summary>
    protected override bool HasBuiltInSkillLoader => true;

    /// <summary>
    /// Whether the Command Code CLI (cmd/command-code) is present in the process PATH.
    /// Static and offline-safe — never spawns the CLI.
    /// </summary>
    public static bool IsBinaryPresent()
    {
        // Consistent with GetExecutablePath (BackendBinaryLocator): a COMMAND_CODE_PATH
        // override wins over a PATH search.
        return TryResolvePath(out _);
    }

    // Candidate binary names: `cmdc` on Windows, `cmd` elsewhere, plus `command-code`.
    private static bool TryResolvePath(out string path)
    {
        // On Windows the npm package installs .cmd shims, and Process.Start does not resolve
        // PATHEXT — BackendBinaryLocator.OsExecutableName appends the OS-specific extension.
        string[] candidates = OperatingSystem.IsWindows()
            ? new[] { BackendBinaryLocator.OsExecutableName("cmdc"), BackendBinaryLocator.OsExecutableName("command-code") }
            : new[] { BackendBinaryLocator.OsExecutableName("cmd"), BackendBinaryLocator.OsExecutableName("command-code") };
        // The COMMAND_CODE_PATH override is handed to the locator before the PATH candidates,
        // which is why IsBinaryPresent and GetExecutablePath agree.
        return BackendBinaryLocator.TryFind(
            Environment.GetEnvironmentVariable("COMMAND_CODE_PATH"),
            candidates,
            out path);
    }

    protected override string GetExecutablePath()
    {
        if (TryResolvePath(out var path)) return path;
        throw new FileNotFoundException(
            "Command Code CLI not found in PATH. Install it: " +
            "npm install -g command-code (requires Node >= 22). " +
            "You can also set COMMAND_CODE_PATH to the binary.");
    }

    /// <summary>
    /// Resolve the model to use: per-call override > chat model > selected default.
    /// Command Code expects a model name directly.
    /// </summary>
    private string? ResolveModel(string? requestedModel)
    {
        try
        {
            // The literal "default" counts as no override, so the request falls through to the
            // chat's MODEL variable. When nothing resolves, the result is null and no -m flag is
            // passed, which leaves the CLI's own default in effect.
            if (!string.IsNullOrEmpty(requestedModel) && requestedModel != "default")
                return requestedModel;

            // A failure while looking up chat variables is logged and treated as "no model", so a
            // broken model entry never stops the turn from starting.
            var vars = ResolveChatVariables();
            if (vars.TryGetValue("MODEL", out var m) && !string.IsNullOrWhiteSpace(m))
                return m;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Chat {ChatId}] Failed to resolve model for Command Code", _chatId);
        }
        return null;
    }

    protected override string[] BuildCommandArgs(string? sessionId, string? model, string workingDirectory)
    {
        var args = new List<string>
        {
            // Structured machine (JSON) output: the stdout event frames drive the parser
            "--output-format", "json"
        };

        // --yolo: non-interactive, everything auto-approved without prompting
        args.Add("--yolo");

        // Skip the interactive onboarding and keep the CLI's own self-updater out of the way
        args.Add("--skip-onboarding");
        // -t is passed as it stands, next to the self-updater flag.
        args.Add("-t");
        args.Add("--no-auto-update");

        // Model: Command Code expects the plain model name — see ResolveModel
        if (!string.IsNullOrEmpty(model))
        {
            args.Add("-m");
            args.Add(model);
        }

        var chatSkill = ChatSkills.Resolve(_chatService.GetChatById(_chatId)?.Skill);
        var skillAlias = CmdSkillAlias(chatSkill);
        if (ChatSkills.IsRealSkill(chatSkill))
        {
            // Native skill loading: --skill <dir> layers a skill root holding the project's
            // skills under spec-valid [a-z0-9]+(-[a-z0-9]+)* alias names
            var aliasRoot = WriteSkillAliasRoot(workingDirectory);
            if (!string.IsNullOrEmpty(aliasRoot))
            {
                args.Add("--skill");
                args.Add(aliasRoot);
            }

            // The standard skill-instruction line, delivered verbatim via the mod channel;
            // a skill with a valid alias is named by that alias, since the registry's '.'
            // maps to '-' in the skill's advertised name
            var skillInstructionLine = skillAlias != null
                ? BuildSkillInstructionLineForName(skillAlias, false)
                : BuildSkillInstructionLine(chatSkill, true);
            var modPath = WriteSkillModFile(skillInstructionLine);
            if (!string.IsNullOrEmpty(modPath))
            {
                args.Add("--mod");
                args.Add(modPath);
            }
        }

        return args.ToArray();
    }

    // The spec-valid alias name for a chat's Skill setting or a skill directory name
    // (the registry's own '.' maps to '-'). Null when no valid alias can be formed.
    private static string? CmdSkillAlias(string? skill)
    {
        if (string.IsNullOrEmpty(skill)) return null;
        // A worked example: "My.Skill..Name" becomes "my-skill--name" after lowering and mapping
        // dots. Collapsing repeated hyphens gives "my-skill-name". Names with spaces or
        // underscores fail the pattern below and get no alias.
        var s = skill.ToLowerInvariant().Replace('.', '-');
        s = System.Text.RegularExpressions.Regex.Replace(s, "-{2,}", "-").Trim('-');
        // The length is checked after trimming. A name made only of dots or hyphens trims to empty
        // and is rejected here.
        if (s.Length < 1 || s.Length > 64) return null;
        if (!System.Text.RegularExpressions.Regex.IsMatch(s, "^[a-z0-9]+(-[a-z0-9]+)*$")) return null;
        return s;
    }

    /// <summary>
    /// The per-chat skill root: read the project's own skills (.claude/skills) and copy
    /// each one with a SKILL.md under its spec-valid alias name, with the name metadata
    /// rewritten to that alias.
    /// Returns null when the project root holds no skills (the mod alone delivers the content).
    /// </summary>
    private string? WriteSkillAliasRoot(string workingDirectory)
    {
        try
        {
            var projectSkills = Path.Combine(workingDirectory, ".claude", "skills");
            if (!Directory.Exists(projectSkills)) return null;
            // The alias root is deleted and rebuilt on every launch, so a skill that was removed
            // from or renamed in the project never lingers from an earlier turn.
            var root = Path.Combine(GetSkillModDir(), "skills");
            if (Directory.Exists(root)) Directory.Delete(root, true);
            Directory.CreateDirectory(root);
            foreach (var skillDir in Directory.GetDirectories(projectSkills))
            {
                var skillMd = Path.Combine(skillDir, "SKILL.md");
                if (!File.Exists(skillMd)) continue;
                var name = Path.GetFileName(skillDir);
                // Directories whose name cannot be turned into a valid alias are skipped
                var alias = CmdSkillAlias(name);
                if (alias == null) continue;
                var outDir = Path.Combine(root, alias);
                Directory.CreateDirectory(outDir);
                var content = File.ReadAllText(skillMd);
                File.WriteAllText(Path.Combine(outDir, "SKILL.md"), RewriteSkillName(content, alias));
            }
            // The root is returned only when at least one skill was copied. An empty root would
            // add a --skill flag with nothing in it, so null keeps the flag off and the mod alone
            // delivers the skill line.
            return Directory.GetDirectories(root).Length > 0 ? root : null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Chat {ChatId}] Failed to write the Command Code skill alias root; the project's skills will not be natively loadable this turn", _chatId);
            return null;
        }
    }

    // Rewrite the skill's first name: metadata line to the spec-valid alias.
    private static string RewriteSkillName(string skillMarkdown, string alias)
    {
        using var reader = new StringReader(skillMarkdown);
        var lines = new List<string>();
        var done = false;
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            // Only the first line that starts with "name:" is rewritten, and the match is ordinal
            // and case-sensitive. Any later name: lines, for example inside the body, are kept as
            // they are.
            if (!done && line.StartsWith("name:", StringComparison.Ordinal))
            {
                line = "name: " + alias;
                done = true;
            }
            lines.Add(line);
        }
        // Lines are rejoined with '\n' and a trailing newline is added, so files with CRLF line
        // endings come out with LF endings.
        return string.Join('\n', lines) + "\n";
    }

    // The per-chat directory for the generated mod file and skill root.
    private string GetSkillModDir()
    {
        // The path is computed once per backend instance and cached. The skill root and the mod
        // file share this directory, so both stay inside one chat's folder, for example chat-42.
        _skillModDir ??= Path.Combine(AgentPaths.Home, ".commandcode-agent", "chats", $"chat-{_chatId}");
        return _skillModDir;
    }

    private string? WriteSkillModFile(string skillLine)
    {
        try
        {
            var dir = GetSkillModDir();
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, SkillModFileName);
            // Single-quoted JS string: the skill line is plain prose; escape backslashes/quotes.
            var lineJs = skillLine.Replace("\\", "\\\\").Replace("'", "\\'");
            var source =
                "// Generated by the Agent server — the skill-instruction channel for this chat.\n" +
                "// Loaded via --mod; the hook's return value is appended after the CLI's own\n" +
                "// base system prompt on every round.\n" +
                "export default function (cmd) {\n" +
                "\tcmd.hooks({\n" +
                "\t\tappendSystemPrompt: () => '" + lineJs + "',\n" +
                "\t});\n" +
                "}\n";
            // The file is overwritten on every launch, so the mod always carries the chat's
            // current skill line.
            File.WriteAllText(path, source);
            return path;
        }
        catch (Exception ex)
        {
            // A chat started without its skill mod loses the skill instructions —
            // log it and let the turn proceed
            _logger.LogWarning(ex, "[Chat {ChatId}] Failed to write the Command Code skill mod file; the skill will not be delivered this turn", _chatId);
            return null;
        }
    }

    protected override void ConfigureEnvironment(System.Diagnostics.ProcessStartInfo startInfo)
    {
        startInfo.Environment["PYTHONIOENCODING"] = "utf-8";
        startInfo.Environment["LANG"] = "en_US.UTF-8";
        startInfo.Environment["LC_ALL"] = "en_US.UTF-8";

        Dictionary<string, string> chatVariables;
        try
        {
            chatVariables = ResolveChatVariables();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load model for chat {ChatId}", _chatId);
            chatVariables = new Dictionary<string, string>();
        }
        foreach (var (key, value) in chatVariables)
        {
            startInfo.Environment[key] = value;
            _logger.LogDebug("Set environment variable {Key} for chat {ChatId}", key, _chatId);
        }

        // TryAdd never overwrites, so the per-chat model variables set above take precedence over
        // inherited server variables with the same name. Because of that, this loop must stay
        // after the chat-variable loop.
        foreach (System.Collections.DictionaryEntry envVar in Environment.GetEnvironmentVariables())
        {
            var name = (string)envVar.Key;
            var val = (string?)envVar.Value;
            if (!string.IsNullOrEmpty(name) && val != null)
                startInfo.Environment.TryAdd(name, val);
        }

        // Keep the out-of-process CLI quiet: no self-update check, no CLI telemetry
        startInfo.Environment["COMMANDCODE_SKIP_UPDATES"] = "1";
        startInfo.Environment["DO_NOT_TRACK"] = "1";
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

        // Images are dropped with a warning. Only the text goes into the payload.
        if (images != null && images.Count > 0)
            _logger.LogWarning("[Chat {ChatId}] Image input is not supported by the Command Code backend; ignoring {Count} image(s)", _chatId, images.Count);

        // Store callback for AgentMessageRouter to invoke after the user message is saved
        _onMessageSavedToChatCallback = onMessageSavedToChat;

        // The history must be built before the user message is saved below. Otherwise the new
        // message would appear twice in the payload: once inside the history and once as the
        // trailing "User:" line.
        var history = BuildConversationHistory();

        // Save the user message, same as the other backends
        var saved = new ChatMessage
        {
            ChatId = _chatId,
            Role = "user",
            MessageType = "userInput",
            SessionId = sessionId,
            Raw = JsonSerializer.Serialize(new { role = "user", content = message }),
            CreatedAt = DateTime.UtcNow
        };
        saved.Content = new UserInputMessageContent
        {
            Text = message
        };
        SaveMessage(saved);
        RaiseMessage(saved);

        try
        {
            var workingDirectory = _workspaceService.GetWorkspacePath()
                                   ?? Directory.GetCurrentDirectory();

            // An empty session id is stored as null, so CaptureSessionId treats the first id the
            // CLI reports as a change.
            _currentSessionId = string.IsNullOrEmpty(sessionId) ? null : sessionId;

            // -p must come first, ahead of the arguments built for this turn. The prompt is
            // written to stdin afterwards and not passed as an argument.
            var args = new List<string> { "-p" }; // headless print mode, prompt delivered via stdin
            args.AddRange(BuildCommandArgs(sessionId, ResolveModel(model), workingDirectory));

            // All per-turn parser state is reset before the process starts, because output lines
            // can arrive as soon as it runs. State left over from the previous turn would leak
            // into this one, for example usage attached to last turn's reply or suppressed
            // finalText.
            SetProcessing(true);
            _segmentStartTime = DateTime.UtcNow;
            _currentAssistant = null;
            _assistantContent = null;
            _lastAssistantCarrier = null;
            _structuredEventSeen = false;
            _resultFailureSurfaced = false;
            _turnTextStreamed = false;
            // A stop from the previous turn must be cleared here. Otherwise every delta and tool
            // event in the new turn would be dropped.
            _stopRequested = false;
            _turnInputTokens = 0;
            _turnOutputTokens = 0;
            _turnCacheReadTokens = 0;
            _turnCacheWriteTokens = 0;
            // Start the turn with an empty error buffer
            ClearErrorBuffer();

            await StartProcessAsync(args.ToArray(), workingDirectory);
            // One payload carrying the whole turn, the conversation history included
            await SendToProcessAsync(ComposeTurnPayload(history, message));

            return "Message sent";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Chat {ChatId}] Failed to start Command Code process", _chatId);
            SetProcessing(false);

            // A launch failure is turned into a saved error message, and the caller gets a text
            // result rather than an exception. The user message above stays saved either way.
            var errorMessage = NewAssistant("error", "");
            errorMessage.Content = new ErrorContent
            {
                Message = $"Failed to start Command Code process: {ex.Message}"
            };
            SaveMessage(errorMessage);
            RaiseMessage(errorMessage);

            return $"Failed to start Command Code process: {ex.Message}";
        }
    }

    /// <summary>
    /// The CLI has no control-protocol pipe, so stopping kills the process tree
    /// and optionally surfaces the stop as an error message.
    /// </summary>
    public override Task StopAsync(bool addStopErrorMessage = true)
    {
        // The flag is set before the kill, so any lines still buffered from the dying process are
        // ignored by the event handlers and also keep the error buffer quiet.
        _stopRequested = true;

        try
        {
            // Killing the entire tree also ends child processes the CLI started, such as tool
            // commands. If the process has already exited, nothing is killed and processing is
            // still switched off.
            if (_process is { HasExited: false })
                _process.Kill(entireProcessTree: true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Chat {ChatId}] Command Code stop failed", _chatId);
        }
        SetProcessing(false);

        if (addStopErrorMessage)
        {
            var errorText = "Command Code was manually stopped";
            var errorMessage = NewAssistant("error", "");
            errorMessage.Content = new ErrorContent { Message = errorText };
            SaveMessage(errorMessage);
            RaiseMessage(errorMessage);
        }
        return Task.CompletedTask;
    }

    public async Task<int> ResumeFromMessageAsync(int messageId)
    {
        // A resume while a turn is still running is refused, because the message deletion below
        // would race with rows the live turn is writing.
        if (IsProcessing)
            throw new InvalidOperationException("busy");

        var chat = _chatService.GetChatWithMessages(_chatId);
        if (chat?.Messages == null)
            throw new InvalidOperationException($"Chat {_chatId} not found");

        var ordered = chat.Messages.OrderBy(m => m.Id).ToList();
        var plan = ResumeFromPlanner.Plan(ordered, messageId);

        // Rows are deleted before the new prompt is sent, so the rebuilt history sent with that
        // prompt no longer contains the removed tail.
        var deleted = _chatService.DeleteMessagesFrom(_chatId, plan.DeleteFromMessageId, plan.DeleteInclusive);

        _logger.LogInformation(
            "[Chat {ChatId}] Resume from message {MessageId}: {Mode} mode, cut at row {CutRowId}, deleted {Deleted} row(s)",
            _chatId, messageId, plan.Regenerate ? "regenerate" : "continue", plan.DeleteFromMessageId, deleted);

        // The prompt is sent with no session id or model, so the resumed turn uses the chat's
        // resolved model and carries context only through the rebuilt history.
        await SendMessageAsync(plan.Prompt);
        return deleted;
    }


    protected override void OnTurnCompleted()
    {
        // Defensive: flush a trailing text segment if the child exited without its result line
        FlushAssistant(ref _currentAssistant, ref _assistantContent, _segmentStartTime);
    }

    /// <summary>
    /// Finalize the open assistant text segment and, when the flushed segment has content
    /// and a recorded processing time, update its token counts in the database.
    /// </summary>
    private void FlushAssistant(ref ChatMessage? carrier, ref AssistantMessageContent? content, DateTime segmentAnchor)
    {
        // The carrier is captured before flushing, because FlushAssistantText clears the reference
        // through ref and the token update needs the message that was just closed.
        var flushedCarrier = carrier;
        FlushAssistantText(ref carrier, ref content, segmentAnchor);
        // Token counts are written only for a segment that has content and a recorded duration, so
        // an already-flushed or empty segment causes no database write.
        if (flushedCarrier?.Content != null && flushedCarrier.ProcessingTimeMs > 0)
            _chatService.UpdateMessageTokens(flushedCarrier, _chatId);
    }

    /// <summary>
    /// Render the chat's persisted conversation as a text block for the stdin turn
    /// input: the full history rides in every turn's payload. It is built before the
    /// current user message is saved, so that message is not part of the block.
    /// </summary>
    private string BuildConversationHistory()
    {
        try
        {
            var chat = _chatService.GetChatWithMessages(_chatId);
            var messages = chat?.Messages;
            if (messages == null || messages.Count == 0)
                return "";

            var lines = new List<string>();
            foreach (var message in messages.OrderBy(m => m.Id))
            {
                var line = RenderConversationTurn(message);
                if (string.IsNullOrEmpty(line))
                    continue;
                lines.Add(line);
            }
            return string.Join("\n\n", lines);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Chat {ChatId}] Failed to load Command Code conversation history", _chatId);
            return "";
        }
    }

    /// <summary>
    /// Render one persisted message as a history block line: user input verbatim,
    /// assistant segments as their text. Tool, status, error and other rows render
    /// nothing — the reply, not the tool chatter, is what the CLI needs to continue
    /// the conversation.
    /// </summary>
    private static string? RenderConversationTurn(ChatMessage message)
    {
        if (message == null || string.IsNullOrEmpty(message.MessageType))
            return null;
        if (string.Equals(message.MessageType, "userInput", StringComparison.OrdinalIgnoreCase)
            && message.Content is UserInputMessageContent user
            && !string.IsNullOrWhiteSpace(user.Text))
            return "User: " + user.Text.Trim();
        // Rows marked as status messages are left out even when their type is output, so only real
        // replies reach the CLI as assistant history.
        if (string.Equals(message.MessageType, "output", StringComparison.OrdinalIgnoreCase)
            && message.Content is AssistantMessageContent assistant
            && !string.IsNullOrWhiteSpace(assistant.Content)
            && !MessageHelpers.IsStatusMessage(message))
            return "Assistant: " + assistant.Content.Trim();
        return null;
    }

    /// <summary>
    /// The turn payload the server writes to the CLI's stdin: the conversation history
    /// followed by the new user message.
    /// </summary>
    private static string ComposeTurnPayload(string history, string message)
        => string.IsNullOrEmpty(history) ? message : $"{history}\n\nUser: {message}";

    // ---- Stream-json parsing -------------------------------------------------

    protected override async Task ProcessOutputLineAsync(JsonElement root, string raw)
    {
        try
        {
            var type = root.TryGetProperty("type", out var typeProp) ? typeProp.GetString() : null;
            switch (type)
            {
                case "event":
                    if (root.TryGetProperty("event", out var evt) && evt.ValueKind == JsonValueKind.Object)
                        ProcessEvent(evt, raw);
                    else
                        _logger.LogDebug("[Chat {ChatId}] Command Code event frame without event object: {Raw}", _chatId, raw);
                    break;
                case "result":
                    ProcessResultLine(root, raw);
                    break;
                default:
                    _logger.LogDebug("[Chat {ChatId}] Unknown Command Code line type: {Raw}", _chatId, raw);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Errors are caught per line, so one bad line is logged and the following lines are
            // still parsed.
            _logger.LogError(ex, "[Chat {ChatId}] Unhandled error in Command Code ProcessOutputLineAsync: {Raw}", _chatId, raw);
        }
        await Task.CompletedTask;
    }

    private void ProcessEvent(JsonElement evt, string raw)
    {
        var type = evt.TryGetProperty("type", out var typeProp) ? typeProp.GetString() : null;
        switch (type)
        {
            case "text_delta":
                // delta is a flat string inside the event
                _structuredEventSeen = true;
                if (_stopRequested) return;
                AppendDelta(ReadString(evt, "delta"), isThinking: false);
                break;
            case "thinking_delta":
                // Reasoning text goes into the segment's thinking content
                if (_stopRequested) return;
                AppendDelta(ReadString(evt, "delta"), isThinking: true);
                break;
            case "tool_queued":
                _structuredEventSeen = true;
                if (_stopRequested) return;
                EmitToolUse(evt, raw);
                break;
            case "tool_completed":
                _structuredEventSeen = true;
                if (_stopRequested) return;
                // result and error may be an array of text blocks or a plain string
                EmitToolResult(ReadString(evt, "toolCallId"), ReadString(evt, "toolName"),
                    ReadTextBlocks(evt, "result"), isError: false, raw);
                // Each tool outcome restarts the timing window, so the next text segment is
                // measured from the end of the tool, not from the start of the turn.
                AdvanceTimingAnchor();
                break;
            case "tool_errored":
                _structuredEventSeen = true;
                if (_stopRequested) return;
                EmitToolResult(ReadString(evt, "toolCallId"), ReadString(evt, "toolName"),
                    ReadTextBlocks(evt, "error"), isError: true, raw);
                AdvanceTimingAnchor();
                break;
            case "tool_denied":
                _structuredEventSeen = true;
                if (_stopRequested) return;
                var deniedName = ReadString(evt, "toolName");
                EmitToolResult(ReadString(evt, "toolCallId"), deniedName,
                    $"Tool {deniedName} was denied by a permission rule", isError: true, raw);
                AdvanceTimingAnchor();
                break;
            case "run_start":
                // Persist the session id immediately so a mid-turn stop keeps the session
                CaptureSessionId(ReadString(evt, "sessionId"), raw);
                break;
            default:
                // Other event types are only logged; usage comes from the result line
                _logger.LogDebug("[Chat {ChatId}] Unhandled Command Code event type {EventType}", _chatId, type);
                break;
        }
    }

    /// <summary>
    /// The summary line closes the turn: its subtype decides success vs error,
    /// and its sessionId is the resumable key.
    /// </summary>
    private void ProcessResultLine(JsonElement root, string raw)
    {
        var subtype = root.TryGetProperty("subtype", out var subtypeProp) ? subtypeProp.GetString() : null;
        // Session id and usage are read before any flush. The flush decides which message is the
        // last carrier, and AttachTurnUsage runs after every subtype, including error and unknown
        // ones.
        CaptureSessionId(ReadString(root, "sessionId"), raw);
        // Per-turn usage, read here so the footer lands on whichever assistant carrier
        // the segment flush resolves to
        ReadTurnUsage(root);

        switch (subtype)
        {
            case "success":
                FlushAssistant(ref _currentAssistant, ref _assistantContent, _segmentStartTime);
                // When no text was streamed this turn, deliver the result line's finalText
                // so the assistant bubble is not empty
                BackfillFinalText(root);
                break;
            case "max_turns":
                FlushAssistant(ref _currentAssistant, ref _assistantContent, _segmentStartTime);
                // A turn that hit the turn limit still keeps any final text before the warning is
                // added, so the partial answer appears above the error.
                BackfillFinalText(root);
                _resultFailureSurfaced = true;
                var warn = NewAssistant("error", raw);
                warn.Content = new ErrorContent { Message = "Command Code hit the turn limit (--max-turns) before finishing" };
                SaveMessage(warn);
                RaiseMessage(warn);
                break;
            case "error":
                FlushAssistant(ref _currentAssistant, ref _assistantContent, _segmentStartTime);
                // Surface the result line's own error text, else the accumulated error
                // buffer, else the plain fallback
                var message = ReadString(root, "error").Trim();
                if (string.IsNullOrEmpty(message))
                    message = GetErrorBufferSnapshot().Trim();
                if (string.IsNullOrEmpty(message))
                    message = "Command Code failed (subtype=error, result line carried no message)";
                _resultFailureSurfaced = true;
                var fail = NewAssistant("error", raw);
                fail.Content = new ErrorContent { Message = message };
                SaveMessage(fail);
                RaiseMessage(fail);
                break;
            default:
                // Any other subtype: log it and flush the open segment
                _logger.LogDebug("[Chat {ChatId}] Unknown Command Code result subtype {Subtype}", _chatId, subtype);
                FlushAssistant(ref _currentAssistant, ref _assistantContent, _segmentStartTime);
                break;
        }
        // Usage is attached only when some count is non-zero and an assistant segment exists this
        // turn. Error-only turns record no tokens.
        AttachTurnUsage();
    }

    private void BackfillFinalText(JsonElement root)
    {
        // finalText is used only when no text delta carried text this turn. Otherwise the reply
        // would be shown twice.
        if (_turnTextStreamed) return;
        var finalText = ReadString(root, "finalText");
        if (string.IsNullOrEmpty(finalText)) return;
        AppendDelta(finalText, isThinking: false);
        // The backfilled text is flushed at once, so the new segment becomes the last carrier
        // before usage is attached.
        FlushAssistant(ref _currentAssistant, ref _assistantContent, _segmentStartTime);
    }

    private void AppendDelta(string chunk, bool isThinking)
    {
        if (string.IsNullOrEmpty(chunk)) return;
        if (_stopRequested) return;

        // The first chunk of a segment creates, saves and raises an empty output message. Later
        // chunks only grow its content, which is flushed and written when the segment closes.
        var msg = EnsureAssistant();
        EnsureAssistantContent();
        if (isThinking)
        {
            _assistantContent!.Thinking += chunk;
        }
        else
        {
            _assistantContent!.Content += chunk;
            _turnTextStreamed = true;
        }
        msg.Content = _assistantContent;
    }

    private void EmitToolUse(JsonElement evt, string raw)
    {
        // Open text is closed before the tool row is saved, so the text and the tool call keep
        // their order by row id. Text after the tool starts a new segment.
        FlushAssistant(ref _currentAssistant, ref _assistantContent, _segmentStartTime);
        var toolUse = NewAssistant("toolUse", raw);
        toolUse.Content = new ToolUseContent
        {
            Name = ReadString(evt, "toolName"),
            ToolUseId = ReadString(evt, "toolCallId"),
            Input = ParseToolInput(evt)
        };
        SaveMessage(toolUse);
        RaiseMessage(toolUse);
    }

    private void EmitToolResult(string callId, string name, string content, bool isError, string raw)
    {
        var toolResult = NewAssistant("toolResult", raw);
        toolResult.Content = new ToolResultContent
        {
            Content = content,
            IsError = isError,
            ToolUseId = callId,
            ToolName = name
        };
        SaveMessage(toolResult);
        RaiseMessage(toolResult);
    }

    private Dictionary<string, object> ParseToolInput(JsonElement evt)
    {
        if (!evt.TryGetProperty("input", out var input)
            || input.ValueKind == JsonValueKind.Undefined
            || input.ValueKind == JsonValueKind.Null)
            return new Dictionary<string, object>();

        try
        {
            switch (input.ValueKind)
            {
                case JsonValueKind.Object:
                    return JsonSerializer.Deserialize<Dictionary<string, object>>(input.GetRawText())
                           ?? new Dictionary<string, object>();
                case JsonValueKind.String:
                    // Some events carry the tool input as a JSON string rather than an object, so
                    // the string is parsed again. A string that is not a JSON object ends in the
                    // catch and gives an empty input.
                    return JsonSerializer.Deserialize<Dictionary<string, object>>(input.GetString() ?? "")
                           ?? new Dictionary<string, object>();
                default:
                    return new Dictionary<string, object>();
            }
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "[Chat {ChatId}] Command Code tool call carried malformed input JSON", _chatId);
            return new Dictionary<string, object>();
        }
    }

    private void CaptureSessionId(string id, string raw)
    {
        // A repeated id, for example the same id from run_start and then from the result line, is
        // handled only once per turn.
        if (string.IsNullOrEmpty(id) || _currentSessionId == id)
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

        _currentSessionId = id;
        RaiseSessionIdChanged();

        // The id is saved only for chats that have a real id above zero. A failed save is logged
        // and does not stop the stream.
        if (_chatId > 0)
        {
            try
            {
                _chatService.UpdateChatSessionId(_chatId, id);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[Chat {ChatId}] Failed to persist Command Code session id {SessionId}", _chatId, id);
            }
        }

        // A sessionInfo row is added only when the id differs from the one already stored on the
        // chat, so resuming the same session adds no duplicate row.
        if (previousSessionId == id)
            return;

        var info = NewAssistant("sessionInfo", raw);
        info.Content = new SessionInfoContent
        {
            SessionId = id,
            Tools = new List<string>()
        };
        SaveMessage(info);
        RaiseMessage(info);
    }

    /// <summary>
    /// Read the result line's usage object: inputTokens/outputTokens/cacheReadTokens/
    /// cacheWriteTokens. The totals are reset first, so a line without usage leaves them at zero.
    /// </summary>
    private void ReadTurnUsage(JsonElement root)
    {
        _turnInputTokens = 0;
        _turnOutputTokens = 0;
        _turnCacheReadTokens = 0;
        _turnCacheWriteTokens = 0;
        if (!root.TryGetProperty("usage", out var usage) || usage.ValueKind != JsonValueKind.Object)
        {
            _logger.LogDebug("[Chat {ChatId}] Command Code result line carried no usage object", _chatId);
            return;
        }
        _turnInputTokens = ReadInt(usage, "inputTokens");
        _turnOutputTokens = ReadInt(usage, "outputTokens");
        _turnCacheReadTokens = ReadInt(usage, "cacheReadTokens");
        _turnCacheWriteTokens = ReadInt(usage, "cacheWriteTokens");
    }

    private void AttachTurnUsage()
    {
        if (_turnInputTokens == 0 && _turnOutputTokens == 0
            && _turnCacheReadTokens == 0 && _turnCacheWriteTokens == 0)
            return;
        // Usage goes to the last assistant segment opened this turn, even if a tool ran after it,
        // because that segment holds the turn's footer.
        var carrier = _lastAssistantCarrier;
        if (carrier?.Content is not AssistantMessageContent content)
        {
            // No assistant segment this turn (error-only turn) — nothing to attach to
            _logger.LogDebug("[Chat {ChatId}] Command Code usage with no assistant carrier to attach it to", _chatId);
            return;
        }
        carrier.InputTokens = _turnInputTokens;
        carrier.OutputTokens = _turnOutputTokens;
        carrier.CacheReadTokens = _turnCacheReadTokens;
        carrier.CacheWriteTokens = _turnCacheWriteTokens;
        content.Usage = new UsageInfoContent
        {
            InputTokens = carrier.InputTokens,
            OutputTokens = carrier.OutputTokens,
            CacheWriteTokens = carrier.CacheWriteTokens,
            CacheReadTokens = carrier.CacheReadTokens
        };
        carrier.Content = content;
        // The token columns and the serialized content with its usage are written separately. Both
        // calls are needed for the footer to show after a reload.
        _chatService.UpdateMessageTokens(carrier, _chatId);
        _chatService.UpdateMessage(carrier); // immediate DB write of the usage content
        _logger.LogInformation("[Chat {ChatId}] Command Code turn: {In}in +{Out}out tokens, cache {CR}r/{CW}w",
            _chatId, carrier.InputTokens, carrier.OutputTokens, carrier.CacheReadTokens, carrier.CacheWriteTokens);
    }

    /// <summary>
    /// Each tool result restarts the timing anchor, so the next text segment's
    /// processing time covers only its own window.
    /// </summary>
    private void AdvanceTimingAnchor()
    {
        // Nothing else in the parser moves this anchor once the turn has started.
        _segmentStartTime = DateTime.UtcNow;
    }

    private ChatMessage EnsureAssistant()
    {
        if (_currentAssistant != null) return _currentAssistant;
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
        _assistantContent ??= new AssistantMessageContent();
    }

    private ChatMessage NewAssistant(string messageType, string raw) => new ChatMessage
    {
        ChatId = _chatId,
        Role = "assistant",
        MessageType = messageType,
        SessionId = CurrentSessionId,
        Raw = raw,
        CreatedAt = DateTime.UtcNow
    };

    private Dictionary<string, string> ResolveChatVariables()
    {
        var chat = _chatService.GetChatById(_chatId);
        var modelValue = chat?.Model;
        if (string.IsNullOrEmpty(modelValue))
            modelValue = _settingsService.GetSettingAsync("selectedModel").GetAwaiter().GetResult()?.ToString();
        modelValue ??= "default";
        return _modelService.ResolveVariables(modelValue);
    }

    // ---- Small JSON readers --------------------------------------------------

    private static string ReadString(JsonElement el, string name)
        => el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? (p.GetString() ?? "") : "";

    private static int ReadInt(JsonElement el, string name)
        => el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var n) ? n : 0;

    /// <summary>
    /// Read a field that may be a plain string or an array of content blocks
    /// ([{"type":"text","text":"..."}]), joined by newlines in array order.
    /// Non-text blocks are skipped; absent yields "".
    /// </summary>
    private static string ReadTextBlocks(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var p)) return "";
        switch (p.ValueKind)
        {
            case JsonValueKind.String:
                return p.GetString() ?? "";
            case JsonValueKind.Array:
                var parts = new List<string>();
                foreach (var block in p.EnumerateArray())
                {
                    // Array entries are kept by their "text" string field alone. Empty strings are
                    // dropped, so ["a","","b"] joins to "a\nb".
                    if (block.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String)
                    {
                        var t = text.GetString();
                        if (!string.IsNullOrEmpty(t)) parts.Add(t);
                    }
                }
                return string.Join("\n", parts);
            default:
                return "";
        }
    }
}
