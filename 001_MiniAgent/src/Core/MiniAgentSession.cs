/*
 * Drives an agent conversation. On first use it loads configuration and an optional resumed
 * session file. It keeps the in-memory message context mirrored to a session store and runs one
 * prompt at a time through an agent loop, followed by a possible compaction. Model and
 * thinking-level changes requested during a turn are parked in pending fields and applied later by
 * ApplyPendingUpdates; otherwise they apply and are recorded at once. PromptAsync, Abort and
 * Dispose share the running slot, the streaming flag and the linked cancellation source, and
 * Dispose cancels a turn and waits for it for a bounded time.
 */
using System.Text.Json;
using MiniAgent.Context;
using MiniAgent.Core.Compaction;
using MiniAgent.Events;
using MiniAgent.Providers;
using MiniAgent.Sessions;
using MiniAgent.Tools;
using MiniAgent.Types;

namespace MiniAgent.Core;

public sealed class MiniAgentSession : IDisposable
{
    public const string DefaultModelPattern = "deepseek/deepseek-v4-flash";

    private readonly ModelClientFactory clientFactory;
    /// <summary>
    /// Set only when the constructor builds the proxy handler itself and null for a caller-supplied
    /// handler, so Dispose releases just the handler this session created.
    /// </summary>
    private readonly HttpMessageHandler? ownedTransport;
    private readonly Compactor compactor;
    private readonly DirectoryCache searchCache;
    /// <summary>
    /// Conversation sent to the model: seeded from a resumed store, appended by AddMessage, and
    /// replaced wholesale by RefreshContextFromStore.
    /// </summary>
    private readonly List<AgentMessage> context = [];

    /// <summary>
    /// Assigned by EnsureInitialized; the null-forgiving initializers here and on currentModel and
    /// workingDirectory hold only after that call.
    /// </summary>
    private MiniAgentConfig config = null!;
    private SessionStore? store;
    private ModelDefinition currentModel = null!;
    /// <summary>
    /// Requests made while streaming; ApplyPendingUpdates consumes and clears them.
    /// </summary>
    private ModelDefinition? pendingModel;
    private ModelThinkingLevel? pendingThinkingLevel;
    private ModelThinkingLevel thinkingLevel = ModelThinkingLevel.Medium;
    private CancellationTokenSource? runCancellation;
    private string workingDirectory = null!;
    private string? systemPrompt;
    /// <summary>
    /// Recomputed on each MaybeCompactAsync call; stays true when compaction was needed but
    /// CompactAsync returned false.
    /// </summary>
    private bool compactionPending;
    /// <summary>
    /// Holds 0 or 1 and is switched with Interlocked so only one PromptAsync runs at a time;
    /// Dispose polls it.
    /// </summary>
    private int running;
    /// <summary>
    /// Volatile because it is read outside the turn that writes it, for example through
    /// IsStreaming; true from just before the user message is added until the turn's finally block.
    /// </summary>
    private volatile bool streaming;
    private bool initialized;
    private bool disposed;

    /// <summary>
    /// Upper bound in milliseconds that Dispose waits for an in-flight turn.
    /// </summary>
    private const long DisposalWaitTimeoutMs = 10_000;

    public MiniAgentSession(MiniAgentOptions? options = null)
    {
        Options = options ?? new MiniAgentOptions();
        Tools = ToolRegistry.CreateDefault(Options.ExtraTools, Options.DisabledTools);
        // Runs after Tools is built because it compares the disabled names against the registry.
        WarnAboutUnknownDisabledTools();
        var transport = Options.HttpMessageHandler;
        // Without a caller-supplied handler, a proxy-aware one is built and remembered as owned so
        // Dispose frees it.
        if (transport is null)
        {
            var handler = HttpProxyHandler.Create(Options.Variables, Options.WarningSink);
            transport = handler;
            ownedTransport = handler;
        }

        clientFactory = new ModelClientFactory(transport, Options.ModelClientOverride, Options.UserAgent);
        compactor = new Compactor(Options.Compaction);
        searchCache = new DirectoryCache(Options.DisableSearchCache, 250000);
        // Computed once; null unless a positive thinking budget is configured.
        ThinkingBudgets = BuildThinkingBudgets();
    }

    public event Func<MiniAgentEvent, Task>? EventReceived;

    public bool IsStreaming => streaming;
    /// <summary>
    /// Reading either property triggers lazy initialization; both stay null until a session is
    /// resumed or the first prompt creates a store.
    /// </summary>
    public string? SessionFile { get { EnsureInitialized(); return store?.SessionFile; } }
    public string? SessionId { get { EnsureInitialized(); return store?.SessionId; } }

    internal MiniAgentOptions Options { get; }
    internal ToolRegistry Tools { get; }
    internal ModelDefinition CurrentModel => currentModel;
    internal ModelThinkingLevel ThinkingLevel => thinkingLevel;
    internal IReadOnlyDictionary<ModelThinkingLevel, int>? ThinkingBudgets { get; }
    internal IReadOnlyList<AgentMessage> Context => context;

    internal IModelClient CreateClient() => clientFactory.Create(currentModel);

    internal SessionIdentityHeader SessionHeader => SessionIdentityHeader.Resolve(
        Options.SessionHeaderName, currentModel, store?.SessionId);

    /// <summary>
    /// Built on first access and then cached for the session's lifetime, so nothing rebuilds it
    /// afterwards.
    /// </summary>
    internal string SystemPrompt => systemPrompt ??= BuildSystemPrompt();

    // Prefer the latest recorded snapshot so resumed sessions keep the system
    // prompt byte-identical (a changed prompt invalidates the KV cache); build
    // and persist it only for new or pre-existing sessions.
    private string BuildSystemPrompt()
    {
        var recorded = store?.LastSystemPrompt;
        if (!string.IsNullOrEmpty(recorded))
        {
            return recorded;
        }

        var built = SystemPromptBuilder.Build(Options, Tools.ToPromptTools(),
            Options.WarningSink, Options.InformationSink);
        // Persisting the built prompt lets a later resume find it as LastSystemPrompt; when there
        // is no store yet, nothing is recorded but the value is still cached.
        store?.Append(new SystemPromptEntry { Prompt = built });
        return built;
    }

    internal SessionStore? Store => store;

    public async Task<PromptResult> PromptAsync(string message, CancellationToken cancellationToken = default)
    {
        if (disposed)
        {
            throw new ObjectDisposedException(nameof(MiniAgentSession));
        }

        // Claims the single run slot atomically; a concurrent call gets a failed result instead of
        // waiting, and the finally block below never runs for it.
        if (Interlocked.CompareExchange(ref running, 1, 0) != 0)
        {
            return PromptResult.Failed(
                "MiniAgent is already processing",
                [],
                store?.SessionFile,
                store?.SessionId);
        }

        // Collects only this call's messages for the result, including those added before a
        // failure.
        var runMessages = new List<AgentMessage>();

        CancellationTokenSource? linked = null;

        try
        {
            try
            {
                EnsureInitialized();
                // Creates a store on the first prompt of a new session, writing the current model
                // and thinking level as its opening entries.
                EnsureStore();
                // Sessions written by crashed or pre-fix versions may resume
                // with an unanswered assistant tool call; repair before any
                // provider call or new persistence.
                RepairContext();
                // The linked source lets both the caller's token and Abort cancel the turn;
                // publishing it in runCancellation is what Abort reads.
                linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                runCancellation = linked;
                streaming = true;
                // AddMessage needs a store, which EnsureStore has just guaranteed.
                AddMessage(new UserMessage(message) { Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds() }, runMessages);
                await new AgentLoop(this, runMessages, linked.Token).RunAsync().ConfigureAwait(false);
                // Compaction runs at the turn boundary with the same token, so an aborted turn
                // skips it.
                await MaybeCompactAsync(linked.Token).ConfigureAwait(false);

                return PromptResult.Succeeded(runMessages, store!.SessionFile, store.SessionId);
            }
            catch (Exception exception)
            {
                // Failures from initialization, the loop or compaction, cancellation included,
                // become an ErrorEvent plus a failed result carrying the messages gathered so far.
                await EmitAsync(new ErrorEvent(exception.Message)).ConfigureAwait(false);
                return PromptResult.Failed(exception.Message, runMessages, store?.SessionFile, store?.SessionId);
            }
        }
        finally
        {
            // Streaming and the cancellation reference are cleared and the source is disposed
            // before the run slot is released, so the next prompt starts from a clean state.
            streaming = false;
            runCancellation = null;
            linked?.Dispose();
            Interlocked.Exchange(ref running, 0);
            // Emitted after the slot is freed, so a handler that starts another prompt is not
            // rejected as already processing.
            await EmitAsync(new AgentSettledEvent()).ConfigureAwait(false);
        }
    }

    public void Abort()
    {
        // Reads the field once into a local because the turn's finally may null it concurrently.
        var cancellation = runCancellation;
        if (cancellation is null)
        {
            return;
        }

        // The catch covers the source being disposed between the read above and Cancel.
        try
        {
            cancellation.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public void SetModel(string provider, string modelId)
    {
        EnsureNotDisposed();
        EnsureInitialized();
        // Resolution happens immediately even while streaming; only applying the result is
        // deferred.
        var model = config.Resolve(provider, modelId);
        // During a turn the model is only parked; a second call before ApplyPendingUpdates
        // replaces the first.
        if (streaming)
        {
            pendingModel = model;
            return;
        }

        ApplyModel(model);
    }

    public void SetThinkingLevel(ModelThinkingLevel level)
    {
        EnsureNotDisposed();
        EnsureInitialized();
        // Same deferral as SetModel; a later call while streaming overwrites an earlier pending
        // level.
        if (streaming)
        {
            pendingThinkingLevel = level;
            return;
        }

        ApplyThinkingLevel(level);
    }

    public MiniAgentState GetState()
    {
        EnsureInitialized();
        // MessageCount counts the in-memory context, which repair or a store refresh after
        // compaction can shrink.
        return new MiniAgentState(
            ModelPattern.Compose(currentModel.Provider, currentModel.Id, thinkingLevel),
            thinkingLevel,
            streaming,
            store?.SessionFile,
            store?.SessionId,
            context.Count);
    }

    public IReadOnlyList<AgentMessage> GetMessages()
    {
        EnsureInitialized();
        // Returns a copy, so callers cannot mutate the live context.
        return context.ToList();
    }

    /// <summary>
    /// Releases the session. Owned transports (the default OS-proxy handler)
    /// are disposed; caller-supplied ones (<see cref="MiniAgentOptions.HttpMessageHandler"/>)
    /// stay open because the caller keeps ownership. Any in-flight turn is
    /// cancelled and awaited, bounded internally, so a cancellation-ignorant
    /// provider cannot hang <c>Dispose</c> forever. Idempotent.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // Set before Abort so PromptAsync and the setters already reject new work while the turn
        // drains.
        disposed = true;
        Abort();
        WaitForRunningTurn();
        // The store and owned handler are released only after the wait, so a turn that finishes in
        // time still persists its last entries.
        store?.Dispose();
        ownedTransport?.Dispose();
    }

    // Best-effort drain: the turn only unwinds at the next cancellation check,
    // which a non-cancellable read can delay arbitrarily long. Waiting is
    // bounded; a still-running turn after the bound only loses its final store
    // append (appends tolerate a disposed store).
    private void WaitForRunningTurn()
    {
        var deadline = Environment.TickCount64 + DisposalWaitTimeoutMs;
        // TickCount64 is monotonic, so wall-clock changes do not stretch the wait; it polls every
        // 10 ms up to the 10 000 ms bound.
        while (Volatile.Read(ref running) != 0 && Environment.TickCount64 < deadline)
        {
            Thread.Sleep(10);
        }
    }

    private void EnsureInitialized()
    {
        if (initialized)
        {
            return;
        }

        // An empty option means the process's current directory; a relative path is made absolute
        // against it.
        workingDirectory = string.IsNullOrEmpty(Options.WorkingDirectory)
            ? Directory.GetCurrentDirectory()
            : Path.GetFullPath(Options.WorkingDirectory);
        config = MiniAgentConfig.Load(Options.Variables, Options.Models);

        // Resumed messages seed the context before ResolveInitialState, which reads the store's
        // last model and thinking level.
        var resumeFile = ResolveResumeFile();
        if (resumeFile is not null && store is null)
        {
            store = SessionStore.Open(resumeFile, Options.WarningSink);
            foreach (var message in store.Messages)
            {
                context.Add(message);
            }
        }

        ResolveInitialState();
        // The resumed context is repaired before initialization completes, ahead of any system
        // prompt build.
        RepairContext();
        // Set last, so a throw above leaves the session uninitialized; the store check above keeps
        // a retry from loading the messages twice.
        initialized = true;
    }

    private string? ResolveResumeFile()
    {
        if (string.IsNullOrEmpty(Options.SessionFile))
        {
            return null;
        }

        // The SessionFile option goes to SessionLocator.ResolveById together with the explicit
        // session directory or, when that is empty, the default one.
        var directory = !string.IsNullOrEmpty(Options.SessionDirectory)
            ? Options.SessionDirectory!
            : SessionStore.ResolveDefaultDirectory(Options.Variables);
        return SessionLocator.ResolveById(directory, Options.SessionFile);
    }

    private void ResolveInitialState()
    {
        string? provider = null;
        string? modelId = null;
        ModelThinkingLevel? thinking = null;

        // Model precedence: the explicit pattern option, then the last model in the resumed store,
        // then DefaultModelPattern.
        if (!string.IsNullOrEmpty(Options.ModelPattern))
        {
            var parsed = ModelPattern.Parse(Options.ModelPattern, ProviderFallback());
            provider = parsed.Provider;
            modelId = parsed.ModelId;
            // Thinking from the pattern counts only when the pattern spells out a suffix, so a
            // plain pattern does not override a stored level.
            if (ModelPattern.HasThinkingSuffix(Options.ModelPattern))
            {
                thinking = parsed.Thinking;
            }
        }
        else if (store is not null && store.LastModel is { } last)
        {
            provider = last.Provider;
            modelId = last.Model;
        }

        // The stored level is parsed case-insensitively; an unparseable value is ignored and
        // Medium becomes the fallback.
        if (!thinking.HasValue && store?.LastThinkingLevel is not null &&
            Enum.TryParse<ModelThinkingLevel>(store.LastThinkingLevel, ignoreCase: true, out var stored))
        {
            thinking = stored;
        }

        // Falls back to the default pattern when neither the option nor the store supplied a
        // provider.
        if (provider is null)
        {
            var defaults = ModelPattern.Parse(DefaultModelPattern, ProviderFallback());
            provider = defaults.Provider;
            modelId = defaults.ModelId;
        }

        currentModel = ApplyOutputOverride(config.Resolve(provider, modelId!));
        thinkingLevel = thinking ?? ModelThinkingLevel.Medium;

        // Appends entries only when they differ from the last recorded ones, so an unchanged
        // reopen adds nothing. Example: stored "high" with no pattern suffix gives High,
        // LevelName(High) is "high", and nothing is appended.
        if (store is not null)
        {
            if (store.LastModel is not { } last2 ||
                last2.Provider != currentModel.Provider || last2.Model != currentModel.Id)
            {
                store.Append(new ModelChangeEntry
                {
                    Provider = currentModel.Provider,
                    ModelId = currentModel.Id
                });
            }

            if (store.LastThinkingLevel is null ||
                !string.Equals(store.LastThinkingLevel, LevelName(thinkingLevel), StringComparison.OrdinalIgnoreCase))
            {
                store.Append(new ThinkingLevelChangeEntry { ThinkingLevel = LevelName(thinkingLevel) });
            }
        }
    }

    private void EnsureStore()
    {
        if (store is not null)
        {
            return;
        }

        // An explicit session directory wins over the default one resolved from the variables.
        var directory = !string.IsNullOrEmpty(Options.SessionDirectory)
            ? Options.SessionDirectory!
            : SessionStore.ResolveDefaultDirectory(Options.Variables);
        store = SessionStore.Create(directory, workingDirectory);
        store.Append(new ModelChangeEntry
        {
            Provider = currentModel.Provider,
            ModelId = currentModel.Id
        });
        store.Append(new ThinkingLevelChangeEntry { ThinkingLevel = LevelName(thinkingLevel) });
    }

    private void ApplyModel(ModelDefinition model)
    {
        currentModel = ApplyOutputOverride(model);
        // Records the registry model's provider and id; the override only changes MaxTokens, so
        // these match currentModel.
        store?.Append(new ModelChangeEntry { Provider = model.Provider, ModelId = model.Id });
    }

    // Clones the model when its output cap must be overridden, preserving the
    // registry definition (and its reported window) untouched.
    private ModelDefinition ApplyOutputOverride(ModelDefinition model)
    {
        // Returns the model unchanged when no positive override is set or it already equals
        // MaxTokens. Example: an override of 8192 on a model with 4096 yields a copy with
        // MaxTokens 8192.
        if (Options.MaxOutputTokens is not > 0 || Options.MaxOutputTokens.Value == model.MaxTokens)
        {
            return model;
        }

        return new ModelDefinition
        {
            Id = model.Id,
            Name = model.Name,
            Api = model.Api,
            Provider = model.Provider,
            BaseUrl = model.BaseUrl,
            ApiKey = model.ApiKey,
            Reasoning = model.Reasoning,
            ThinkingLevelMap = model.ThinkingLevelMap,
            ContextWindow = model.ContextWindow,
            MaxTokens = Options.MaxOutputTokens.Value,
            Cost = model.Cost,
            Headers = model.Headers
        };
    }

    // One value for every reasoning level.
    private IReadOnlyDictionary<ModelThinkingLevel, int>? BuildThinkingBudgets()
    {
        // A null, zero or negative budget returns null. Example: 2048 maps Minimal, Low, Medium
        // and High each to 2048.
        if (Options.ThinkingBudgetTokens is not > 0)
        {
            return null;
        }

        var budget = Options.ThinkingBudgetTokens.Value;
        return new Dictionary<ModelThinkingLevel, int>
        {
            [ModelThinkingLevel.Minimal] = budget,
            [ModelThinkingLevel.Low] = budget,
            [ModelThinkingLevel.Medium] = budget,
            [ModelThinkingLevel.High] = budget
        };
    }

    private void ApplyThinkingLevel(ModelThinkingLevel level)
    {
        // Setting the current level again is a no-op and writes no store entry.
        if (level == thinkingLevel)
        {
            return;
        }

        thinkingLevel = level;
        store?.Append(new ThinkingLevelChangeEntry { ThinkingLevel = LevelName(level) });
    }

    private string? ProviderFallback()
    {
        // MINI_PROVIDER from the option variables wins over the process environment; an empty
        // value in either place counts as absent.
        if (Options.Variables is not null &&
            Options.Variables.TryGetValue("MINI_PROVIDER", out var fromOptions) &&
            !string.IsNullOrEmpty(fromOptions))
        {
            return fromOptions;
        }

        var environment = Environment.GetEnvironmentVariable("MINI_PROVIDER");
        return string.IsNullOrEmpty(environment) ? null : environment;
    }

    internal void AddMessage(AgentMessage message, List<AgentMessage>? runMessages)
    {
        context.Add(message);
        runMessages?.Add(message);
        // Requires a store: the null-forgiving access throws NullReferenceException when none
        // exists. The context, the run list and the store receive the same message in that order.
        store!.Append(new SessionMessageEntry { Message = message });
    }

    // Deterministic drop of unanswered assistant tool calls. Idempotent and
    // cheap; runs before the system prompt is built and before each prompt.
    private void RepairContext()
    {
        // Only a nonzero removal count produces a warning, which names the session as "new" when
        // no store exists yet.
        var removed = ContextRepair.Apply(context);
        if (removed > 0)
        {
            Options.WarningSink?.Invoke(
                $"session {store?.SessionId ?? "new"}: removed {removed} " +
                "unanswered tool call(s) from the context before continuing " +
                "(aborted or interrupted turn)");
        }
    }

    internal void ApplyPendingUpdates()
    {
        // Each pending value is cleared before it is applied, so a request is applied at most
        // once.
        if (pendingModel is not null)
        {
            var model = pendingModel;
            pendingModel = null;
            ApplyModel(model);
        }

        if (pendingThinkingLevel is { } level)
        {
            pendingThinkingLevel = null;
            ApplyThinkingLevel(level);
        }
    }

    // Auto-compaction guard: compact at the turn boundary when the context
    // has grown close to the model's window.
    internal async Task MaybeCompactAsync(CancellationToken cancellation)
    {
        if (cancellation.IsCancellationRequested)
        {
            return;
        }

        // Tokens are estimated from the store's messages, not the in-memory context; a window of
        // zero or less disables compaction.
        var tokens = TokenEstimator.EstimateContext(null, store!.Messages).Tokens;
        var window = currentModel.ContextWindow;
        compactionPending = window > 0 && compactor.ShouldCompact(tokens, window);
        if (!compactionPending)
        {
            return;
        }

        // The pending flag is cleared only when CompactAsync reports success.
        if (await compactor.CompactAsync(this, cancellation).ConfigureAwait(false))
        {
            compactionPending = false;
        }
    }

    internal void RefreshContextFromStore()
    {
        // Replaces the whole context with the store's messages and repairs it again, so unanswered
        // tool calls stay dropped.
        context.Clear();
        context.AddRange(store!.Messages);
        RepairContext();
    }

    internal AssistantMessage BuildStartPartial() => new()
    {
        Api = currentModel.Api,
        Provider = currentModel.Provider,
        Model = currentModel.Id,
        Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds()
    };

    /// <summary>
    /// Skills are not loaded here; the delegate loads them from the working directory and config
    /// root only when it is invoked.
    /// </summary>
    internal ToolExecutionContext BuildToolContext() => new(
        workingDirectory,
        store?.SessionFile,
        store?.SessionId,
        currentModel.Provider,
        currentModel.Id,
        skills: null,
        skillsProvider: () => SkillLoader.Load(
            workingDirectory, MiniAgentConfig.ResolveRoot(Options.Variables),
            disabled: Options.DisableSkills, warning: Options.WarningSink),
        searchCache: searchCache,
        searchMaxParallelism: Options.SearchMaxParallelism,
        parallelBashThreads: Options.ParallelBashThreads);

    // Programmer error: a disabled name that matches no built-in, extension, or
    // configured tool disables nothing. Warn rather than throw.
    private void WarnAboutUnknownDisabledTools()
    {
        if (Options.DisabledTools is not { Count: > 0 })
        {
            return;
        }

        // The known set is the built-in names plus the names of the tools in the registry,
        // compared case-insensitively.
        var known = new HashSet<string>(ToolRegistry.BuiltInNames(), StringComparer.OrdinalIgnoreCase);
        known.UnionWith(Tools.Tools.Select(tool => tool.Name));
        // Example: with known names "read" and "write", disabling "read" and "raed" warns only
        // about "raed".
        var unknown = Options.DisabledTools.Where(name => !known.Contains(name)).ToList();
        if (unknown.Count > 0)
        {
            Options.WarningSink?.Invoke(
                "disabled tools not found in the registry (ignored): " + string.Join(", ", unknown));
        }
    }

    // Awaits every subscriber in registration order; a throwing handler
    // propagates to the turn driver's terminal-error path.
    internal Task EmitAsync(MiniAgentEvent evt)
        => EventReceived is { } handlers ? DispatchAsync(handlers, evt) : Task.CompletedTask;

    private static async Task DispatchAsync(Func<MiniAgentEvent, Task> handlers, MiniAgentEvent evt)
    {
        // GetInvocationList splits the multicast delegate so each handler's task is awaited;
        // invoking the delegate directly would await only the last handler's task.
        foreach (var handler in handlers.GetInvocationList().Cast<Func<MiniAgentEvent, Task>>())
        {
            await handler(evt).ConfigureAwait(false);
        }
    }

    private void EnsureNotDisposed()
    {
        if (disposed)
        {
            throw new ObjectDisposedException(nameof(MiniAgentSession));
        }
    }

    /// <summary>
    /// Camel-cases the enum name for store entries, for example High becomes "high"; resume
    /// compares stored levels in this form.
    /// </summary>
    private static string LevelName(ModelThinkingLevel level) =>
        JsonNamingPolicy.CamelCase.ConvertName(level.ToString());
}
