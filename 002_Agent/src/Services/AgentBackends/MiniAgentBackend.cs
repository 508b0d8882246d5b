/*
 * Runs a chat's agent turns inside the server through a MiniAgentSession, so the base class's
 * process-launch overrides are stubs here. SendMessageAsync saves the user text, resolves the
 * chat's variables into a model pattern and calls EnsureSession, which creates the session,
 * switches its model, or rebuilds it on the same session file. It then starts the prompt without
 * awaiting it. Session events go through OnSessionEvent into MiniAgentEventMapper, whose
 * MapperSink calls back to save or update chat rows, record the session file and finish the turn.
 * ResumeFromMessageAsync forks the session file, drops the live session, deletes the later chat
 * rows and sends again.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Agent.Data;
using Agent.Helpers;
using Agent.Models;
using Agent.Services.Proxy;
using MiniAgent;
using MiniAgent.Core;
using MiniAgent.Events;
using MiniAgent.Providers;
using MiniAgent.Sessions;
using MiniAgent.Types;
using Sentry;

namespace Agent.Services.AgentBackends;

/// <summary>
/// Agent backend backed by the MiniAgent library: an in-process agent loop with a provider
/// registry, built-in tools and JSONL session files. There is no external executable — the
/// server hosts <see cref="MiniAgentSession"/> directly.
///
/// Image input is not wired here yet.
/// </summary>
public class MiniAgentBackend : AgentBackendBase, IResumableFromMessage
{
    /// <summary>
    /// Optional. When it is null, ResolveWiring only honours the chat's own MINI_* variables and
    /// never reads provider-level harness overrides.
    /// </summary>
    private readonly ProvidersService? _providersService;
    /// <summary>
    /// Read by ApplyMiniSettings each time CreateSession builds a new session, not on every
    /// message.
    /// </summary>
    private readonly MiniAgentSettingsService _miniAgentSettings; // miniagent.yml settings profiles
    /// <summary>
    /// Null before the first send and after ResumeFromMessageAsync or Dispose. Its IsStreaming flag
    /// is the busy signal used by IsProcessRunning and by the guards in SendMessageAsync and
    /// ResumeFromMessageAsync.
    /// </summary>
    private MiniAgentSession? _session;
    /// <summary>
    /// Replaced together with the session in CreateSession. It reads the session file through a
    /// closure over the session it was built for.
    /// </summary>
    private MiniAgentEventMapper? _mapper;
    /// <summary>
    /// The composed pattern the live session serves. EnsureSession compares it as an exact string,
    /// so any difference, including the thinking part, triggers a switch.
    /// </summary>
    private string? _runningModel;
    /// <summary>
    /// The in-flight prompt task that StopAsync waits on. LogPromptOutcomeAsync clears it only
    /// while it still holds the same task, so a finished older prompt never clears a newer one.
    /// </summary>
    private Task<PromptResult>? _activePrompt;

    // Brand-prefixed User-Agent ("<Brand>MiniAgent/<version>"), built once per process.
    private static readonly string UserAgent =
        char.ToUpperInvariant(BrandService.Current.CurrentBrand.BrandName[0])
        + BrandService.Current.CurrentBrand.BrandName.Substring(1)
        + "MiniAgent/" + AppVersion.Current;

    /// <summary>
    /// Install metadata with no package to fetch. The "mini" type key is the same prefix
    /// ApplyMiniSettings expects in the composite AGENT_BACKEND value.
    /// </summary>
    public static readonly BackendInstallInfo Install = new()
    {
        BackendType = "mini",
        DisplayName = "MiniAgent",
        NpmPackage = null,
        ManualHint = "In-process library — ships inside the server, nothing to install",
    };

    /// <summary>
    /// Only stores the services. No session exists until the first SendMessageAsync, so building
    /// the backend does no agent work.
    /// </summary>
    public MiniAgentBackend(
        int chatId,
        SettingsService settingsService,
        ChatService chatService,
        WorkspaceService workspaceService,
        ILogger<MiniAgentBackend> logger,
        IServiceScopeFactory scopeFactory,
        ModelService modelService,
        MiniAgentSettingsService miniAgentSettings,
        ProvidersService? providersService = null,
        IProxyPortProvider? proxyPortProvider = null)
        : base(chatId, settingsService, chatService, workspaceService, logger, scopeFactory, modelService, proxyPortProvider)
    {
        _miniAgentSettings = miniAgentSettings;
        _providersService = providersService;
    }

    /// <summary>
    /// There is no binary to download — the library is compiled into the server. Always reported
    /// present so the API never offers an install for it.
    /// </summary>
    public static bool IsBinaryPresent() => true;

    /// <summary>
    /// Throws instead of returning a path, so any attempt to launch a process for this backend
    /// fails at once.
    /// </summary>
    protected override string GetExecutablePath()
    {
        throw new NotSupportedException("MiniAgent is an in-process library; there is no executable.");
    }

    protected override string[] BuildCommandArgs(string? sessionId, string model, string workingDirectory)
    {
        // No process is spawned, so there are no launch arguments.
        return Array.Empty<string>();
    }

    protected override void ConfigureEnvironment(ProcessStartInfo startInfo)
    {
        // No child process to configure.
    }

    protected override Task ProcessOutputLineAsync(JsonElement root, string raw)
    {
        // Never called: the backend does not start a child process.
        return Task.CompletedTask;
    }

    /// <summary>
    /// The field is copied to a local so the null check and the IsStreaming read use the same
    /// instance. With no session this reports false.
    /// </summary>
    public override bool IsProcessRunning()
    {
        var session = _session;
        return session is { IsStreaming: true };
    }

    /// <summary>
    /// Skill text reaches the session through MiniAgentOptions.Skill in CreateSession and through
    /// PreparePromptForSend for each prompt.
    /// </summary>
    protected override bool HasBuiltInSkillLoader => true;

    /// <summary>
    /// Full skill bodies are handed to the in-process prompt explicitly via <see cref="PreparePromptForSend"/>.
    /// </summary>
    public override bool HasSkillInstructionChannel => true;

    /// <summary>
    /// The returned task is already complete and carries a status string, not the agent's reply.
    /// The reply arrives later through session events. The user row is saved and raised before any
    /// model resolution, so a failure to start still leaves the user's text in the chat, followed
    /// by an error row.
    /// </summary>
    public override Task<string> SendMessageAsync(string message, bool planMode = false, bool thinkingMode = false,
        string? sessionId = null, string? model = null, List<ImageData>? images = null,
        Func<Task>? onMessageSavedToChat = null)
    {
        // Blank input returns early without saving a row or touching the processing state.
        if (string.IsNullOrWhiteSpace(message))
        {
            return Task.FromResult("Empty message");
        }

        var session = _session;
        // A second prompt during streaming is not queued. It gets an error row in the chat and the
        // same text as its return value.
        if (session is { IsStreaming: true })
        {
            _logger.LogWarning("[Chat {ChatId}] Concurrent MiniAgent prompt rejected", _chatId);
            EmitError("MiniAgent is already processing a message in this chat");
            return Task.FromResult("MiniAgent is already processing a message in this chat");
        }

        if (images is { Count: > 0 })
        {
            _logger.LogWarning("[Chat {ChatId}] Image input is not yet wired through the MiniAgent backend; ignoring {Count} image(s)", _chatId, images.Count);
        }

        // Kept until CompleteTurn takes and clears it, so the callback runs at most once per
        // settled turn.
        _onMessageSavedToChatCallback = onMessageSavedToChat;

        var userMessage = new ChatMessage
        {
            ChatId = _chatId,
            Role = "user",
            MessageType = "userInput",
            SessionId = sessionId,
            Raw = JsonSerializer.Serialize(new { type = "user", message }),
            CreatedAt = DateTime.UtcNow,
        };
        userMessage.Content = new UserInputMessageContent { Text = message };
        SaveMessage(userMessage);
        RaiseMessage(userMessage);

        try
        {
            // Falls back to the process's current directory when no workspace path is set.
            var workingDirectory = _workspaceService.GetWorkspacePath() ?? Directory.GetCurrentDirectory();
            var vars = ResolveChatVariables();
            // The model is chosen from the explicit argument, then the chat's MODEL variable, then
            // the built-in default. The chat's MINI_PROVIDER variable is passed to the parser
            // along with that string.
            var parsedModel = ModelPattern.Parse(ResolveModelSource(model, vars), vars.GetValueOrDefault("MINI_PROVIDER"));
            // Composing from the parsed parts gives the string stored in _runningModel.
            // EnsureSession's exact comparison therefore works on parsed values rather than on the
            // raw input.
            var modelPattern = ModelPattern.Compose(parsedModel.Provider, parsedModel.ModelId, parsedModel.Thinking);

            // Processing is set before the session is built. If EnsureSession or PromptAsync
            // throws, the catch below sets it back to false.
            SetProcessing(true);
            _stopRequested = false;

            EnsureSession(modelPattern, workingDirectory, vars, sessionId);

            // The mapper is reset before PromptAsync, so the first event of this turn cannot be
            // mapped against the previous turn's state.
            _mapper!.BeginTurn();
            _activePrompt = _session!.PromptAsync(PreparePromptForSend(message));
            // The outcome task is discarded on purpose. Failures are logged there, and the turn's
            // end is reported separately by the mapper through CompleteTurn.
            _ = LogPromptOutcomeAsync(_activePrompt);
            return Task.FromResult("Message sent");
        }
        catch (Exception ex)
        {
            // Any failure while resolving the model, building the session or starting the prompt
            // ends up here. The returned text matches the error row added to the chat.
            _logger.LogError(ex, "[Chat {ChatId}] Failed to send to MiniAgent session", _chatId);
            SetProcessing(false);
            var text = $"Failed to send to MiniAgent session: {ex.Message}";
            EmitError(text);
            return Task.FromResult(text);
        }
    }

    /// <summary>
    /// The requested model unless it is empty or "default", else the chat's MODEL variable, else the built-in default.
    /// </summary>
    private static string ResolveModelSource(string? requestedModel, Dictionary<string, string?>? vars)
    {
        // Example: a request of "default" with MODEL set to "p/m" returns "p/m". A null request
        // with null or empty variables returns the built-in string.
        if (!string.IsNullOrEmpty(requestedModel) && requestedModel != "default")
        {
            return requestedModel;
        }

        var variableModel = vars?.GetValueOrDefault("MODEL");
        if (!string.IsNullOrEmpty(variableModel))
        {
            return variableModel;
        }

        return "deepseek/deepseek-v4-flash";
    }

    /// <summary>
    /// MiniAgentSession is a bound, single-provider/model processor: a model change either switches
    /// the live session's model or, for an unregistered model with its own wiring, respawns the
    /// session on the same transcript.
    /// </summary>
    private void EnsureSession(string modelPattern, string workingDirectory, Dictionary<string, string?> vars, string? sessionIdArgument)
    {
        // Parse once: the provider/model split and the thinking suffix both come from the pattern.
        var pattern = ModelPattern.Parse(modelPattern);

        // First send, or first send after a resume cleared the session. ResolveResumableSession
        // supplies an existing transcript file when one is known, so earlier history is reopened.
        if (_session == null)
        {
            CreateSession(modelPattern, pattern, ResolveResumableSession(sessionIdArgument), workingDirectory, vars);
            return;
        }

        // The same composed pattern leaves the live session untouched, including its transcript
        // and thinking level.
        if (_runningModel == modelPattern)
        {
            return;
        }

        // An unregistered model served through its own wiring needs a new session carrying the
        // synthetic definition. The session file carries the transcript across the respawn.
        if (BuildAutoModel(pattern.Provider, pattern.ModelId, vars) is not null)
        {
            // The file path is read before disposal, and the field is cleared before Dispose so it
            // never points at a disposed session.
            var sessionFile = _session.SessionFile;
            var previous = _session;
            _session = null;
            previous.Dispose();
            CreateSession(modelPattern, pattern, sessionFile, workingDirectory, vars);
            _logger.LogInformation("[Chat {ChatId}] MiniAgent respawned for model switch to {Model}", _chatId, modelPattern);
            return;
        }

        // A registered model switches in place. _runningModel is updated only after both calls
        // return, so a throw leaves the old value and the next send tries again.
        _session.SetModel(pattern.Provider, pattern.ModelId);
        _session.SetThinkingLevel(pattern.Thinking);
        _runningModel = modelPattern;
        _logger.LogInformation("[Chat {ChatId}] MiniAgent switching model to {Model}", _chatId, modelPattern);
    }

    private void CreateSession(string modelPattern, ModelPattern parsed, string? sessionFile,
        string workingDirectory, Dictionary<string, string?> vars)
    {
        // Models stays null for registered models, leaving resolution to the library. Skill comes
        // from the chat record at creation time, so a later skill change applies only to the next
        // session.
        var options = new MiniAgentOptions
        {
            ModelPattern = modelPattern,
            SessionFile = sessionFile,
            WorkingDirectory = workingDirectory,
            Variables = vars,
            UserAgent = UserAgent,

            // A provider/model that resolves through the wiring variables but is not registered is
            // installed as the single serveable model for the session; registered models win.
            Models = BuildAutoModelList(parsed.Provider, parsed.ModelId, vars),

            Skill = ChatSkills.Resolve(_chatService.GetChatById(_chatId)?.Skill),

            WarningSink = warning => _logger.LogWarning("[Chat {ChatId}] MiniAgent: {Warning}", _chatId, warning),
            RetrySink = CaptureTransientRetry,
            InformationSink = note => _logger.LogInformation("[Chat {ChatId}] MiniAgent {Note}", _chatId, note),
        };
        // Runs after the initializer, so whatever the profile writes into options takes precedence
        // over the values set above.
        ApplyMiniSettings(options, vars);

        var session = new MiniAgentSession(options);
        // The lambda captures the local session, not the field, so the mapper keeps reading the
        // file of the session it was built for.
        _mapper = new MiniAgentEventMapper(new MapperSink(this), () => session.SessionFile);
        // The handler is attached before the session is published, so no event from a prompt on
        // this session can be missed.
        session.EventReceived += OnSessionEvent;
        _session = session;

        _runningModel = modelPattern;
        // Persists the initial session file to the chat record whenever it differs from the
        // current id.
        CaptureSessionFile(_session.SessionFile);
    }

    /// <summary>
    /// Applies the settings profile selected by the chat's AGENT_BACKEND variable (composite
    /// form <c>mini/&lt;BackendSettingsName&gt;</c>). Environment overrides are applied to the profile
    /// first, then the profile is applied to the options.
    /// Unresolvable values degrade to the warning sink instead of failing the chat.
    /// </summary>
    private void ApplyMiniSettings(MiniAgentOptions options, Dictionary<string, string?> vars)
    {
        // Only the profile name part of AGENT_BACKEND is used. A value with no name leaves name
        // null and selects the defaults.
        var (_, name) = MiniAgentSettingsService.SplitBackendValue(vars.GetValueOrDefault("AGENT_BACKEND"));
        var settings = new MiniAgentProfile();
        // Stays false when no name is given, which selects the "defaults" note below. Example:
        // "mini/fast" with no "fast" profile gives a warning, then "defaults (profile 'fast' not
        // found)", and whatever Resolve returned is still used.
        var matched = false;
        if (name != null)
        {
            (settings, matched) = _miniAgentSettings.Resolve(name);
            if (!matched)
            {
                options.WarningSink?.Invoke($"profile '{name}' not found in miniagent.yml, the default settings apply");
            }
        }
        if (name == null)
        {
            options.InformationSink?.Invoke("mini settings: defaults");
        }
        else if (matched)
        {
            options.InformationSink?.Invoke($"mini settings: profile '{name}'");
        }
        else
        {
            options.InformationSink?.Invoke($"mini settings: defaults (profile '{name}' not found)");
        }
        // Environment overrides apply after the profile lookup, so they take effect even when only
        // the defaults are in use.
        settings.ApplyEnvironmentOverrides(Environment.GetEnvironmentVariable);
        // ApplyTo returns the tool names it could not find in the registry. They are reported, and
        // session creation continues.
        var unknownTools = settings.ApplyTo(options);
        if (unknownTools.Count > 0)
        {
            options.WarningSink?.Invoke($"tool names not found in the registry (ignored): {string.Join(", ", unknownTools)}");
        }
    }

    /// <summary>
    /// Each retry notice becomes a Sentry warning tagged with the chat id, with the detail as an
    /// extra. Nothing is written to the chat.
    /// </summary>
    private void CaptureTransientRetry(string retry)
    {
        // A transient provider failure the session retries on its own; reported as a warning.
        SentrySdk.CaptureMessage("MiniAgent transient provider failure (retry scheduled)", scope =>
        {
            scope.Level = SentryLevel.Warning;
            scope.SetTag("chat_id", _chatId.ToString());
            scope.SetExtra("detail", retry);
        }, SentryLevel.Info);
    }

    /// <summary>
    /// Returns the number of chat rows deleted. It throws while a turn is streaming or processing,
    /// or when the chat or its session file cannot be found. All of these checks run before
    /// anything is changed.
    /// </summary>
    public async Task<int> ResumeFromMessageAsync(int messageId)
    {
        if (_session is { IsStreaming: true } || IsProcessing)
        {
            throw new InvalidOperationException("busy");
        }

        var chat = _chatService.GetChatWithMessages(_chatId);
        if (chat?.Messages == null)
        {
            throw new InvalidOperationException($"Chat {_chatId} not found");
        }

        // Messages are ordered by Id so the planner sees them in insertion order whatever order
        // the chat service returns.
        var plan = ResumeFromPlanner.Plan(chat.Messages.OrderBy(m => m.Id).ToList(), messageId);

        // A null argument limits the lookup to the in-memory id and the chat record. The file must
        // exist on disk to be forked.
        var sessionFile = ResolveResumableSession(sessionIdArgument: null);
        if (string.IsNullOrEmpty(sessionFile) || !File.Exists(sessionFile))
        {
            throw new InvalidOperationException($"No MiniAgent session file to resume from for chat {_chatId}");
        }

        // Regenerate keeps the anchor turn in the replay, continue drops it.
        var fork = SessionFork.Fork(sessionFile, plan.AnchorUserText, plan.AnchorOccurrence, keepTargetTurn: !plan.Regenerate,
            warning => _logger.LogWarning("[Chat {ChatId}] Session fork: {Warning}", _chatId, warning));

        // The next SendMessageAsync respawns onto the forked file via EnsureSession.
        var discarded = _session;
        // The fork has already succeeded at this point, so a throwing Fork leaves the session, the
        // chat rows and the stored id as they were. After this, the current id names the forked
        // file.
        _session = null;
        discarded?.Dispose();
        CaptureSessionFile(fork.ForkedFile);

        // Rows are deleted only after the fork and session swap. DeleteInclusive decides whether
        // the cut row itself is removed.
        var deleted = _chatService.DeleteMessagesFrom(_chatId, plan.DeleteFromMessageId, plan.DeleteInclusive);
        _logger.LogInformation(
            "[Chat {ChatId}] Resume from message {MessageId}: {Mode} mode, cut at row {CutRowId}, deleted {Deleted} row(s), fork {ForkFile}",
            _chatId, messageId, plan.Regenerate ? "regenerate" : "continue", plan.DeleteFromMessageId, deleted, fork.ForkedFile);

        // SendMessageAsync reports most failures as a status string rather than throwing, so the
        // deleted count is returned even when the send reports an error.
        await SendMessageAsync(plan.Prompt);
        return deleted;
    }

    /// <summary>
    /// The synthetic model list for an unregistered provider/model pair, or null when the pattern
    /// defers to the library's registry.
    /// </summary>
    private List<ModelDefinition>? BuildAutoModelList(string provider, string modelId, Dictionary<string, string?> vars)
    {
        // A single auto definition is wrapped in a one-element list. Null leaves Models unset so
        // the library's registry decides.
        var model = BuildAutoModel(provider, modelId, vars);
        return model is null ? null : [model];
    }

    /// <summary>The auto model definition itself, or null when the pattern should defer to the library registry.</summary>
    private ModelDefinition? BuildAutoModel(string provider, string modelId, Dictionary<string, string?> vars)
    {
        // Without a base URL from either the chat or the provider override, no auto model is
        // built.
        var wiring = ResolveWiring(provider, vars);
        if (wiring is null)
        {
            return null;
        }

        // A registered model always wins; only a lookup miss produces the auto model.
        MiniAgentConfig config;
        try
        {
            // The config is loaded from the chat variables on every call, including each model
            // change in EnsureSession. A load failure returns null.
            config = MiniAgentConfig.Load(vars);
        }
        catch (InvalidOperationException)
        {
            // A malformed models.yml: let the session report it instead.
            return null;
        }
        try
        {
            // A successful Resolve means the model is registered, so no synthetic definition is
            // made.
            config.Resolve(provider, modelId);
            return null;
        }
        catch (InvalidOperationException)
        {
            // not registered: serve a synthetic definition below
        }

        // Api falls back to "anthropic-messages" when the wiring leaves it unset.
        var definition = new ModelDefinition
        {
            Id = modelId,
            Name = modelId,
            Api = wiring.Api ?? "anthropic-messages",
            Provider = provider,
            BaseUrl = wiring.BaseUrl,
            ApiKey = wiring.ApiKey,
        };
        // The MINI_AUTH comparison ignores case. Example: Auth "Bearer" with key K gives the
        // header authorization: "Bearer K" and clears ApiKey. Other APIs keep ApiKey as given.
        if (definition.Api == "anthropic-messages"
            && string.Equals(wiring.Auth, "bearer", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrEmpty(wiring.ApiKey))
        {
            // Bearer auth: the key travels as an authorization header instead of the api key.
            definition.Headers = new Dictionary<string, string> { ["authorization"] = "Bearer " + wiring.ApiKey };
            definition.ApiKey = null;
        }

        // Parsed as a double and cast to int. Only positive values replace the window, so "0" or
        // "abc" leave the definition's default.
        if (TryParseNumber(vars, "MODEL_CONTEXT_LENGTH", out var contextLength) && contextLength > 0)
        {
            definition.ContextWindow = (int)contextLength;
        }
        // Prices are parsed with the invariant culture, so "0.5" gives 0.5 while "0,5" fails and
        // leaves the cost unset. Any value that parses, including zero, is written.
        if (TryParseNumber(vars, "MODEL_INPUT_PRICE", out var input))
        {
            definition.Cost.Input = input;
        }
        if (TryParseNumber(vars, "MODEL_OUTPUT_PRICE", out var output))
        {
            definition.Cost.Output = output;
        }
        if (TryParseNumber(vars, "MODEL_CACHE_READ_PRICE", out var cacheRead))
        {
            definition.Cost.CacheRead = cacheRead;
        }
        if (TryParseNumber(vars, "MODEL_CACHE_WRITE_PRICE", out var cacheWrite))
        {
            definition.Cost.CacheWrite = cacheWrite;
        }
        return definition;
    }

    /// <summary>
    /// The wiring for a provider: the chat's MINI_BASE_URL, MINI_API, MINI_AUTH and MINI_API_KEY
    /// variables win; otherwise the provider's "mini" harness override variables are used.
    /// </summary>
    private MiniAgentWiring? ResolveWiring(string provider, Dictionary<string, string?> vars)
    {
        // A non-empty chat-level MINI_BASE_URL alone selects this branch. The other three chat
        // values are taken verbatim, with no "$NAME" resolution.
        var baseUrlOverride = vars?.GetValueOrDefault("MINI_BASE_URL");
        if (!string.IsNullOrEmpty(baseUrlOverride))
        {
            return new MiniAgentWiring
            {
                BaseUrl = baseUrlOverride,
                Api = vars!.GetValueOrDefault("MINI_API"),
                Auth = vars.GetValueOrDefault("MINI_AUTH"),
                ApiKey = vars.GetValueOrDefault("MINI_API_KEY"),
            };
        }
        // Needs the provider, its harness overrides, a "mini" entry and that entry's variables.
        // Any missing link yields no wiring.
        if (_providersService?.GetProvider(provider)?.HarnessOverrides?.GetValueOrDefault("mini")?.Variables is not { } dbVars)
        {
            return null;
        }
        // The base URL is resolved first because it is required. Empty after resolution means no
        // wiring.
        var baseUrl = ResolveWiringValue(dbVars.GetValueOrDefault("MINI_BASE_URL"), vars);
        if (string.IsNullOrEmpty(baseUrl))
        {
            return null;
        }
        // "$NAME" references resolve through the chat variables, then the host environment.
        return new MiniAgentWiring
        {
            BaseUrl = baseUrl,
            Api = ResolveWiringValue(dbVars.GetValueOrDefault("MINI_API"), vars),
            Auth = ResolveWiringValue(dbVars.GetValueOrDefault("MINI_AUTH"), vars),
            ApiKey = ResolveWiringValue(dbVars.GetValueOrDefault("MINI_API_KEY"), vars),
        };
    }

    /// <summary>A "$NAME" value resolves through the chat variables first, then the environment.</summary>
    private static string? ResolveWiringValue(string? value, Dictionary<string, string?>? vars)
    {
        // Values not starting with '$' pass through unchanged, including null and empty.
        if (string.IsNullOrEmpty(value) || !value.StartsWith('$'))
        {
            return value;
        }
        // TrimStart removes every leading '$', so "$$KEY" and "$KEY" both look up KEY. Example:
        // KEY empty in the chat variables and set in the environment gives the environment value;
        // empty in both gives null.
        var name = value.TrimStart('$');
        var resolved = vars?.GetValueOrDefault(name);
        if (string.IsNullOrEmpty(resolved))
        {
            resolved = Environment.GetEnvironmentVariable(name);
        }
        return string.IsNullOrEmpty(resolved) ? null : resolved;
    }

    /// <summary>
    /// Carries the four resolved wiring strings from ResolveWiring into BuildAutoModel.
    /// </summary>
    private sealed class MiniAgentWiring
    {
        public string? BaseUrl { get; init; }
        public string? Api { get; init; }
        public string? Auth { get; init; }
        public string? ApiKey { get; init; }
    }

    /// <summary>
    /// A missing variable yields null, which fails to parse, so the out value is 0 and the caller
    /// skips it.
    /// </summary>
    private static bool TryParseNumber(Dictionary<string, string?> vars, string name, out double value) =>
        double.TryParse(vars.GetValueOrDefault(name), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    /// <summary>The session file to resume a chat from: the in-memory file, else the persisted chat session id.</summary>
    private string? ResolveResumableSession(string? sessionIdArgument)
    {
        // The in-memory id is used only while its file still exists on disk.
        if (!string.IsNullOrEmpty(CurrentSessionId) && File.Exists(CurrentSessionId))
        {
            return CurrentSessionId;
        }

        string? chatSessionId = null;
        try
        {
            // A failed chat lookup is logged and treated as no stored id.
            chatSessionId = _chatService.GetChatById(_chatId)?.SessionId;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Chat {ChatId}] Failed to load chat for MiniAgent session resume", _chatId);
        }

        // The explicit argument wins over the chat record. With both empty this returns null and
        // the session is created without a session file.
        return new[] { sessionIdArgument, chatSessionId }.FirstOrDefault(s => !string.IsNullOrEmpty(s));
    }

    // Fire-and-observe: logs how a turn ended. Turn settlement itself is signalled by the
    // mapper's TurnSettled callback.
    private async Task LogPromptOutcomeAsync(Task<PromptResult> prompt)
    {
        // Only logs the outcome. Turn completion is driven by the mapper, so this observer can
        // finish before or after CompleteTurn.
        try
        {
            var result = await prompt;
            if (result is { Success: false })
            {
                _logger.LogError("[Chat {ChatId}] MiniAgent turn failed: {Error}", _chatId, result.ErrorMessage);
            }
            else
            {
                _logger.LogInformation("[Chat {ChatId}] MiniAgent turn settled ({Count} messages, session {SessionId})", _chatId, result.Messages.Count, result.SessionId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Chat {ChatId}] MiniAgent prompt crashed", _chatId);
        }
        finally
        {
            // Reference comparison keeps a newer prompt's task from being cleared when an older
            // one finishes late.
            if (ReferenceEquals(_activePrompt, prompt))
            {
                _activePrompt = null;
            }
        }
    }

    /// <summary>
    /// Compaction events are logged here and still passed to the mapper. Exceptions are caught so a
    /// mapping failure never reaches the session's event dispatch.
    /// </summary>
    private Task OnSessionEvent(MiniAgentEvent evt)
    {
        try
        {
            if (evt is CompactionStartEvent)
            {
                _logger.LogInformation("[Chat {ChatId}] MiniAgent compaction_start", _chatId);
            }
            else if (evt is CompactionEndEvent end)
            {
                _logger.LogInformation(
                    "[Chat {ChatId}] MiniAgent compaction_end: reason={Reason} aborted={Aborted} tokensBefore={TokensBefore} tokensAfter={TokensAfter} errorMessage={ErrorMessage}",
                    _chatId, end.Reason, end.Aborted, end.TokensBefore, end.EstimatedTokensAfter, end.ErrorMessage);
            }

            _mapper!.Handle(evt);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Chat {ChatId}] Unhandled error mapping MiniAgent {Type} event", _chatId, evt.Type);
        }
        return Task.CompletedTask;
    }

    // MiniAgentEventMapper sink --------------------------------------------------------------

    private sealed class MapperSink : IMiniAgentMapperSink
    {
        /// <summary>
        /// Forwards each mapper callback to the owning backend's private handlers. It holds no
        /// state of its own.
        /// </summary>
        private readonly MiniAgentBackend owner;
        public MapperSink(MiniAgentBackend owner) { this.owner = owner; }

        public void Save(MiniAgentMappedMessage message, MiniAgentEvent source) => owner.SaveMapped(message, source);
        public void Update(MiniAgentMappedMessage message) => owner.UpdateMapped(message);
        public void UpdateTokens(MiniAgentMappedMessage message) => owner.UpdateTokensMapped(message);
        public void RaiseSessionId(string sessionFile) => owner.CaptureSessionFile(sessionFile);
        public void TurnSettled() => owner.CompleteTurn();
    }

    /// <summary>
    /// The new ChatMessage is stored in message.Tag, so later Update and UpdateTokens calls from
    /// the mapper modify that same row.
    /// </summary>
    private void SaveMapped(MiniAgentMappedMessage message, MiniAgentEvent source)
    {
        if (message.Type == MiniAgentMappedMessageType.Error)
        {
            _logger.LogError("[Chat {ChatId}] MiniAgent error: {Error}", _chatId, message.Text);
        }

        var chatMessage = NewAssistant(MessageTypeName(message.Type), RawOf(source, message.Type));
        ApplyMapped(message, chatMessage);
        SaveMessage(chatMessage);
        RaiseMessage(chatMessage);
        message.Tag = chatMessage;
    }

    private void UpdateMapped(MiniAgentMappedMessage message)
    {
        // A mapped message that was never saved has no Tag, so its updates are ignored.
        if (message.Tag is not ChatMessage chatMessage)
        {
            return;
        }
        ApplyMapped(message, chatMessage);
        _chatService.UpdateMessage(chatMessage);
    }

    private void UpdateTokensMapped(MiniAgentMappedMessage message)
    {
        // Token updates need both a saved row and usage data. Without usage, nothing is changed or
        // logged.
        if (message.Tag is not ChatMessage chatMessage || message.Usage == null)
        {
            return;
        }

        ApplyMapped(message, chatMessage);
        _chatService.UpdateMessageTokens(chatMessage, _chatId);
        _logger.LogInformation(
            "[Chat {ChatId}] MiniAgent segment: {In}in +{Out}out tokens{Estimated}, cache {CR}r/{CW}w, cost {Cost}",
            _chatId, message.Usage.InputTokens, message.Usage.OutputTokens,
            message.Usage.OutputEstimated ? " (estimated)" : string.Empty,
            message.Usage.CacheReadTokens, message.Usage.CacheWriteTokens, message.Usage.Cost);
    }

    /// <summary>
    /// Content is replaced according to the mapped type. Usage counters and cost are copied for
    /// every type when present, and ProcessingTimeMs is always overwritten.
    /// </summary>
    private static void ApplyMapped(MiniAgentMappedMessage message, ChatMessage chatMessage)
    {
        switch (message.Type)
        {
            case MiniAgentMappedMessageType.Output:
                var assistant = new AssistantMessageContent
                {
                    Content = message.Text ?? string.Empty,
                    Thinking = message.Thinking,
                };
                if (message.Usage != null)
                {
                    assistant.Usage = ToUsageInfo(message.Usage);
                }
                chatMessage.Content = assistant;
                break;

            case MiniAgentMappedMessageType.ToolUse:
                chatMessage.Content = new ToolUseContent
                {
                    Name = message.ToolName ?? string.Empty,
                    ToolUseId = message.ToolUseId ?? string.Empty,
                    Input = ToInputDictionary(message.ToolInput),
                };
                break;

            case MiniAgentMappedMessageType.ToolResult:
                chatMessage.Content = new ToolResultContent
                {
                    Content = message.Text ?? string.Empty,
                    IsError = message.IsError,
                    ToolUseId = message.ToolUseId ?? string.Empty,
                    ToolName = message.ToolName,
                };
                break;

            case MiniAgentMappedMessageType.Error:
                chatMessage.Content = new ErrorContent { Message = message.Text ?? string.Empty };
                break;
        }

        if (message.Usage != null)
        {
            chatMessage.InputTokens = (int)message.Usage.InputTokens;
            chatMessage.OutputTokens = (int)message.Usage.OutputTokens;
            chatMessage.CacheReadTokens = (int)message.Usage.CacheReadTokens;
            chatMessage.CacheWriteTokens = (int)message.Usage.CacheWriteTokens;
            chatMessage.Cost = message.Usage.Cost;
        }
        chatMessage.ProcessingTimeMs = message.ProcessingTimeMs;
    }

    private static UsageInfoContent ToUsageInfo(MiniAgentMappedUsage usage) => new()
    {
        InputTokens = (int)usage.InputTokens,
        OutputTokens = (int)usage.OutputTokens,
        CacheWriteTokens = (int)usage.CacheWriteTokens,
        CacheReadTokens = (int)usage.CacheReadTokens,
    };

    /// <summary>
    /// Copies into a new dictionary so stored content does not share the mapper's instance. Null
    /// becomes an empty dictionary.
    /// </summary>
    private static Dictionary<string, object?> ToInputDictionary(IReadOnlyDictionary<string, object?>? input) =>
        input != null ? new Dictionary<string, object?>(input) : new Dictionary<string, object?>();

    /// <summary>
    /// Error and any type not listed both map to "error".
    /// </summary>
    private static string MessageTypeName(MiniAgentMappedMessageType type) => type switch
    {
        MiniAgentMappedMessageType.Output => "output",
        MiniAgentMappedMessageType.ToolUse => "toolUse",
        MiniAgentMappedMessageType.ToolResult => "toolResult",
        _ => "error",
    };

    /// <summary>
    /// Output rows get an empty Raw. Other rows store the source event serialized with its runtime
    /// type, so properties of the derived event type are kept.
    /// </summary>
    private static string RawOf(MiniAgentEvent? source, MiniAgentMappedMessageType type)
    {
        if (type != MiniAgentMappedMessageType.Output && source != null)
        {
            return JsonSerializer.Serialize(source, source.GetType(), MiniAgentJson.Options);
        }
        return string.Empty;
    }

    /// <summary>
    /// Empty or unchanged files are ignored, so repeated reports of the same file do nothing. The
    /// stored id is persisted only for positive chat ids. A failed save is logged after the
    /// in-memory id and the change event have already been updated.
    /// </summary>
    private void CaptureSessionFile(string? sessionFile)
    {
        if (string.IsNullOrEmpty(sessionFile) || sessionFile == CurrentSessionId)
        {
            return;
        }

        _currentSessionId = sessionFile;
        RaiseSessionIdChanged();
        if (_chatId > 0)
        {
            try
            {
                _chatService.UpdateChatSessionId(_chatId, sessionFile);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[Chat {ChatId}] Failed to persist MiniAgent session id", _chatId);
            }
        }
        _logger.LogInformation("[Chat {ChatId}] MiniAgent session captured: {SessionFile}", _chatId, sessionFile);
    }

    /// <summary>
    /// The order matters. Abort comes first, then a wait of up to ten seconds, and only then is
    /// processing cleared. A timeout or a faulted prompt is logged and the stop still completes.
    /// The stop row is optional.
    /// </summary>
    public override async Task StopAsync(bool addStopErrorMessage = true)
    {
        _stopRequested = true;
        try
        {
            _session?.Abort();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Chat {ChatId}] MiniAgent abort failed", _chatId);
        }

        var prompt = _activePrompt;
        if (prompt != null)
        {
            try
            {
                // Bounded wait for the aborted turn; past the timeout the stop goes ahead anyway.
                await prompt.WaitAsync(TimeSpan.FromSeconds(10));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[Chat {ChatId}] MiniAgent stop wait for the aborted turn failed", _chatId);
            }
        }

        SetProcessing(false);

        if (addStopErrorMessage)
        {
            var text = "MiniAgent was manually stopped".Translate();
            var stopMessage = NewAssistant("error", JsonSerializer.Serialize(new { type = "error", error = text }));
            stopMessage.Content = new ErrorContent { Message = text };
            SaveMessage(stopMessage);
            RaiseMessage(stopMessage);
        }
    }

    /// <summary>
    /// Called by the mapper through MapperSink.TurnSettled once a turn has fully ended.
    /// </summary>
    private void CompleteTurn()
    {
        SetProcessing(false);
        OnNaturalTurnEnd();

        // Fire-and-forget, the same contract as every other backend.
        var callback = _onMessageSavedToChatCallback;
        // The callback is taken and cleared before it runs, so a turn that settles again cannot
        // run it twice.
        _onMessageSavedToChatCallback = null;
        if (callback != null)
        {
            _logger.LogInformation("Executing onMessageSavedToChat callback for chat {ChatId} after MiniAgent turn", _chatId);
            _ = Task.Run(async () =>
            {
                try { await callback(); }
                catch (Exception ex) { _logger.LogException(ex, "Failed to execute onMessageSavedToChat callback for chat {ChatId}", _chatId); }
            });
        }

        // Markdown is saved synchronously on the settling path. Failures are logged and do not
        // affect the turn's completion.
        if (_chatId > 0)
        {
            try
            {
                _chatService.SaveChatAsMarkdown(_chatId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save chat {ChatId} as markdown after MiniAgent turn", _chatId);
            }
        }
    }

    /// <summary>
    /// Saves an error row and raises it to listeners. Raw holds a small JSON object with the same
    /// text.
    /// </summary>
    private void EmitError(string text)
    {
        var msg = NewAssistant("error", JsonSerializer.Serialize(new { type = "error", error = text }));
        msg.Content = new ErrorContent { Message = text };
        SaveMessage(msg);
        RaiseMessage(msg);
    }

    /// <summary>
    /// SessionId is stamped from the current id, so rows created after a respawn or fork carry the
    /// new session file.
    /// </summary>
    private ChatMessage NewAssistant(string messageType, string raw)
    {
        return new ChatMessage
        {
            ChatId = _chatId,
            Role = "assistant",
            MessageType = messageType,
            SessionId = CurrentSessionId,
            Raw = raw,
            CreatedAt = DateTime.UtcNow,
        };
    }

    /// <summary>
    /// The model comes from the chat record, then the "selectedModel" setting (waited on
    /// synchronously), then "default". ModelService turns that name into the variable map used
    /// throughout this class.
    /// </summary>
    private Dictionary<string, string?> ResolveChatVariables()
    {
        var chat = _chatService.GetChatById(_chatId);
        var model = chat?.Model;
        if (string.IsNullOrEmpty(model))
        {
            model = _settingsService.GetSettingAsync("selectedModel").GetAwaiter().GetResult()?.ToString();
        }
        model ??= "default";
        return _modelService.ResolveVariables(model);
    }

    /// <summary>
    /// A failed session disposal is logged, the field is still cleared, and the base disposal
    /// always runs.
    /// </summary>
    public override void Dispose()
    {
        try
        {
            _session?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Chat {ChatId}] MiniAgent session dispose failed", _chatId);
        }
        _session = null;
        base.Dispose();
    }
}
