/*
 * Keeps at most one agent backend per chat id, choosing its type from the chat's model (or the
 * selectedModel setting) and installing its CLI on demand before creating the matching backend
 * class. Sends and resumes go through GetOrCreateInstance, which reuses an instance only while it
 * is processing and otherwise replaces it. Backend events are relayed to this manager's own
 * events, and processing changes also update the time tracker and are broadcast. Message and
 * processing events pass a reference check that drops events from instances no longer registered.
 * One lock guards the instance dictionary and is shared with a five-minute timer that disposes
 * instances of deleted or long-untouched chats and resets processing flags left set by exited
 * processes.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Agent.Services.Proxy;
using Agent.Data;
using Agent.Helpers;
using Agent.Models;
using Agent.Services.AgentBackends;
using Agent.Services.AgentBackends.DeepSeekHarness;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Agent.Services.AgentBackends;

public class AgentBackendManager : IDisposable
{
    private readonly ChatService _chatService;
    private readonly ChatAutoLabelService _chatAutoLabelService;
    /// <summary>
    /// One backend per chat id. It is read and written only inside _instancesLock, including from
    /// the timer thread, so every accessor takes the lock even for a single lookup.
    /// </summary>
    private readonly Dictionary<int, IAgentBackend> _instances = new();
    private readonly Lock _instancesLock = new();
    private readonly Timer _cleanupTimer;
    /// <summary>
    /// Compared against the chat's UpdatedAt from the database, not against activity tracked by the
    /// instance itself; only CleanupIdleInstances uses it.
    /// </summary>
    private readonly TimeSpan _instanceTimeout = TimeSpan.FromMinutes(30); // Stop instances after 30 minutes of inactivity

    public event Action<ChatMessage>? OnMessageReceived;
    public event Action<int, bool>? OnProcessingStateChanged;
    public event Action<string>? OnSessionIdChanged;
    public event Action<PermissionRequestContent>? OnPermissionRequestReceived;
    public event Action? OnClaudeCodeIdle; // Fires when last instance goes idle

    private readonly EventBroadcastService _eventBroadcastService;
    private readonly ModelService _modelService;
    private readonly BackendInstaller _backendInstaller;
    private readonly ILogger<AgentBackendManager> _logger;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly SettingsService _settingsService;
    private readonly ITotalTimeTracker _totalTimeTracker;
    private readonly WorkspaceService _workspaceService;
    /// <summary>
    /// Built per instance in the constructor rather than statically because its lambdas capture the
    /// injected _backendInstaller. A type listed here skips the npm path in
    /// EnsureBackendInstalledAsync.
    /// </summary>
    private readonly Dictionary<string, Func<Action<string>, CancellationToken, Task<(bool ok, string error)>>> _customInstallByType;
    /// <summary>
    /// Doubles as the list of known backend types: GetOrCreateInstance and
    /// EnsureBackendInstalledAsync reject any type missing from it, so a new backend needs an entry
    /// here, in _presenceByType and in the creation switch.
    /// </summary>
    private static readonly Dictionary<string, BackendInstallInfo> _installByType = new()
    {
        ["claude-code"] = ClaudeCodeBackend.Install,
        ["codex"] = CodexCliBackend.Install,
        ["opencode"] = OpenCodeBackend.Install,
        ["pi"] = PiBackend.Install,
        ["mini"] = MiniAgentBackend.Install,
        ["oh-my-pi"] = OhMyPiBackend.Install,
        ["reasonix"] = ReasonixBackend.Install,
        ["deepseek-harness"] = DeepSeekHarnessBackend.Install,
        ["kimi-code"] = KimiCodeBackend.Install,
        ["command-code"] = CommandCodeBackend.Install,
    };
    /// <summary>
    /// Presence probes called before and after installation; a type that is in _installByType but
    /// missing here is also refused by EnsureBackendInstalledAsync.
    /// </summary>
    private static readonly Dictionary<string, Func<bool>> _presenceByType = new()
    {
        ["claude-code"] = ClaudeCodeBackend.IsBinaryPresent,
        ["codex"] = CodexCliBackend.IsBinaryPresent,
        ["opencode"] = OpenCodeBackend.IsBinaryPresent,
        ["pi"] = PiBackend.IsBinaryPresent,
        ["mini"] = MiniAgentBackend.IsBinaryPresent,
        ["oh-my-pi"] = OhMyPiBackend.IsBinaryPresent,
        ["reasonix"] = ReasonixBackend.IsBinaryPresent,
        ["deepseek-harness"] = DeepSeekHarnessBackend.IsBinaryPresent,
        ["kimi-code"] = KimiCodeBackend.IsBinaryPresent,
        ["command-code"] = CommandCodeBackend.IsBinaryPresent,
    };

    // Backends that can resume a Chat mode session from a specific persisted message.
    private static readonly HashSet<string> _resumableFromMessageByType = new()
    {
        "mini",
        "pi",
        "oh-my-pi",
        "command-code",
        "deepseek-harness",
    };

    /// <summary>
    /// Stores the injected services and starts the cleanup timer. Its first tick comes five minutes
    /// after construction and then every five minutes on a thread-pool thread, so
    /// CleanupIdleInstances can run at the same time as any request.
    /// </summary>
    public AgentBackendManager(
        SettingsService settingsService,
        ChatService chatService,
        ChatAutoLabelService chatAutoLabelService,
        WorkspaceService workspaceService,
        ILogger<AgentBackendManager> logger,
        IServiceScopeFactory scopeFactory,
        ITotalTimeTracker totalTimeTracker,
        EventBroadcastService eventBroadcastService,
        ModelService modelService,
        BackendInstaller backendInstaller)
    {
        _settingsService = settingsService;
        _chatService = chatService;
        _chatAutoLabelService = chatAutoLabelService;
        _workspaceService = workspaceService;
        _logger = logger;
        _scopeFactory = scopeFactory;
        _totalTimeTracker = totalTimeTracker;
        _eventBroadcastService = eventBroadcastService;
        _modelService = modelService;
        _backendInstaller = backendInstaller;

        // Backends that install a private runtime instead of a globally-installed CLI.
        // Keyed by backend type.
        _customInstallByType = new Dictionary<string, Func<Action<string>, CancellationToken, Task<(bool ok, string error)>>>
        {
            // Each entry streams install output through onOutput and reports (ok, error);
            // EnsureBackendInstalledAsync hands in CancellationToken.None, so these provisions are
            // never cancelled from here.
            ["deepseek-harness"] = (onOutput, ct) =>
                DeepSeekHarnessRuntimeProvisioner.EnsureInstalledAsync(_backendInstaller, onOutput, ct),
            ["oh-my-pi"] = (onOutput, ct) =>
                OhMyPiProvisioner.EnsureInstalledAsync(_backendInstaller, onOutput, ct),
        };

        // Cleanup timer runs every 5 minutes to clean up idle instances
        _cleanupTimer = new Timer(CleanupIdleInstances, null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
    }

    /// <summary>
    /// Resolves the backend selected for the given chat from the active model.
    /// Falls back to claude-code when the model doesn't define the
    /// <c>AGENT_BACKEND</c> variable or the model can't be resolved.
    /// </summary>
    private string ResolveBackendType(int chatId)
    {
        // The chat's own model wins. When the chat is missing or has no model, the global
        // selectedModel setting is read synchronously by blocking on the async call, and "default"
        // is the last resort.
        var chat = _chatService.GetChatById(chatId);
        var modelName = chat?.Model;

        if (string.IsNullOrEmpty(modelName))
        {
            modelName = _settingsService.GetSettingAsync("selectedModel").GetAwaiter().GetResult()?.ToString();
        }

        modelName ??= "default";

        try
        {
            var resolved = _modelService.ResolveVariables(modelName);
            if (!resolved.TryGetValue("AGENT_BACKEND", out var value) || string.IsNullOrWhiteSpace(value))
            {
                return "claude-code";
            }

            // With a suffix, the whole lowercased value is kept unless the prefix is mini, so
            // every mini variant collapses to "mini" while other prefixed values must match a
            // dictionary key as a whole; without a suffix only the prefix is returned. The result
            // is not validated here.
            var (prefix, suffix) = MiniAgentSettingsService.SplitBackendValue(value);
            return suffix != null && prefix != "mini"
                ? value.ToLowerInvariant()
                : prefix;
        }
        catch (Exception ex)
        {
            // Logged as a warning, not rethrown, so a model that fails to resolve still lets the
            // chat run on claude-code.
            _logger.LogWarning(ex, "Failed to resolve model {ModelName} for chat {ChatId}, defaulting to claude-code",
                modelName, chatId);
            return "claude-code";
        }
    }

    /// <summary>Exposes the resolved backend type so callers can react accordingly.</summary>
    public string GetBackendType(int chatId) => ResolveBackendType(chatId);

    public void Dispose()
    {
        // Stopping the timer first keeps new cleanup passes from starting during teardown; a pass
        // already running is serialized with the disposal loop by the lock.
        _cleanupTimer?.Dispose();

        lock (_instancesLock)
        {
            _logger.LogInformation("Disposing AgentBackendManager. Stopping all {Count} active instances", _instances.Count);
            // Instances are disposed without StopAsync. One failing Dispose is only logged, so the
            // remaining instances are still disposed before the dictionary is cleared.
            foreach (var instance in _instances.Values)
            {
                try { instance?.Dispose(); }
                catch (Exception ex) { _logger.LogException(ex, "Error disposing agent backend instance during manager shutdown"); }
            }
            _instances.Clear();
            _logger.LogInformation("All agent backend instances disposed");
        }
    }

    public IAgentBackend GetOrCreateInstance(int chatId)
    {
        lock (_instancesLock)
        {
            // An instance is reused only while it is processing. An idle one is disposed and
            // replaced, so each new turn re-reads the chat's backend type and builds a fresh
            // backend object.
            if (_instances.TryGetValue(chatId, out var existingInstance))
            {
                if (existingInstance.IsProcessing)
                {
                    _logger.LogInformation("Reusing existing agent backend instance for chat {ChatId} (still processing)", chatId);
                    return existingInstance;
                }

                _logger.LogInformation("Removing existing agent backend instance for chat {ChatId} before creating new one", chatId);
                try { existingInstance.Dispose(); }
                catch (Exception ex) { _logger.LogException(ex, "Error disposing existing agent backend instance for chat {ChatId}", chatId); }
                _instances.Remove(chatId);
            }

            _logger.LogInformation("Creating new agent backend instance for chat {ChatId}", chatId);

            // Resolution runs inside the lock, so its chat and model lookups make other callers of
            // the manager wait.
            var backendType = ResolveBackendType(chatId);
            // Same check as the switch default below; the switch arms must stay in step with the
            // _installByType keys.
            if (!_installByType.ContainsKey(backendType))
                throw new InvalidOperationException($"Unknown AGENT_BACKEND '{backendType}' for chat {chatId}");

            // Each arm builds the concrete class for its type. The object returned here is the
            // same one stored in the dictionary and compared by reference in the handlers.
            IAgentBackend realInstance = backendType switch
            {
                "claude-code" => CreateClaudeCodeBackend(chatId),
                "codex" => CreateCodexBackend(chatId),
                "opencode"  => CreateOpenCodeBackend(chatId),
                "pi"        => CreatePiBackend(chatId),
                "mini" => CreateMiniAgentBackend(chatId),
                "oh-my-pi" => CreateOhMyPiBackend(chatId),
                "reasonix" => CreateReasonixBackend(chatId),
                "deepseek-harness" => CreateDeepSeekHarnessBackend(chatId),
                "kimi-code" => CreateKimiCodeBackend(chatId),
                "command-code" => CreateCommandCodeBackend(chatId),
                _ => throw new InvalidOperationException($"Unknown AGENT_BACKEND '{backendType}' for chat {chatId}"),
            };

            // Handlers close over chatId and realInstance, so each can check that this object is
            // still the one registered for the chat.
            realInstance.OnMessageReceived += message =>
            {
                Trace.WriteLine($"[DEBUG] AgentBackendManager: OnMessageReceived event fired for message {message.Id}, type {message.MessageType}, chatId {message.ChatId}");
                // Events from an instance that has since been replaced or removed are dropped
                // here, so an old backend can't add processing time or surface messages.
                if (!IsRegisteredInstance(chatId, realInstance)) return;
                // Safety net: if first message arrives and processing flag was lost, recover it
                if (message.ProcessingTimeMs > 0)
                {
                    // Only messages with a positive ProcessingTimeMs count. If the tracker lost
                    // the processing start while the instance still reports processing,
                    // EnsureProcessing restores it before the time is added. The time is keyed by
                    // the message's ChatId, not the captured chatId.
                    if (realInstance.IsProcessing)
                        _totalTimeTracker.EnsureProcessing(chatId);
                    _totalTimeTracker.AddMessageProcessingTime(message.ChatId, message.ProcessingTimeMs);
                }
                OnMessageReceived?.Invoke(message);
            };

            // The lambda is async void, so the try/catch around the broadcast keeps a failure from
            // escaping it. The tracker is updated before the broadcast, and the local event is
            // raised even when broadcasting fails.
            realInstance.OnProcessingStateChanged += async isProcessing =>
            {
                Trace.WriteLine($"[DEBUG] AgentBackendManager: OnProcessingStateChanged event fired: {isProcessing}");
                if (!IsRegisteredInstance(chatId, realInstance)) return;

                if (isProcessing)
                    _totalTimeTracker.StartProcessing(chatId);
                else
                    _totalTimeTracker.StopProcessing(chatId);

                try
                {
                    await _eventBroadcastService.BroadcastProcessingStateUpdateAsync(chatId, isProcessing);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to broadcast processing state change for chat {ChatId}", chatId);
                }

                OnProcessingStateChanged?.Invoke(chatId, isProcessing);
            };

            // Session changes are forwarded without the registration check, and the broadcast
            // carries only the session id, not the chat id.
            realInstance.OnSessionIdChanged += async sessionId =>
            {
                Trace.WriteLine("[DEBUG] AgentBackendManager: OnSessionIdChanged event fired: " + sessionId);
                try
                {
                    await _eventBroadcastService.BroadcastSessionUpdateAsync(sessionId);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to broadcast session update for chat {ChatId}", chatId);
                }

                OnSessionIdChanged?.Invoke(sessionId);
            };

            // Permission requests are also relayed without the registration check.
            realInstance.OnPermissionRequestReceived += permissionRequest =>
            {
                Trace.WriteLine($"[DEBUG] AgentBackendManager: OnPermissionRequestReceived event fired");
                OnPermissionRequestReceived?.Invoke(permissionRequest);
            };

            // Registration comes last, inside the same lock, after all handlers are attached.
            _instances[chatId] = realInstance;
            _logger.LogInformation("Created new {BackendType} backend instance for chat {ChatId}. Total active instances: {Count}", backendType, chatId, _instances.Count);

            return realInstance;
        }
    }

    /// <summary>
    /// Each factory resolves its per-backend dependencies from a scope that is disposed when the
    /// method returns. IProxyPortProvider is optional and becomes null when it is not registered.
    /// The scope factory itself is handed on to the backend.
    /// </summary>
    private ClaudeCodeBackend CreateClaudeCodeBackend(int chatId)
    {
        using var scope = _scopeFactory.CreateScope();
        var logger = scope.ServiceProvider.GetRequiredService<ILogger<ClaudeCodeBackend>>();
        var authStore = scope.ServiceProvider.GetRequiredService<ClaudeAuthStore>();
        var proxyPort = scope.ServiceProvider.GetService<IProxyPortProvider>();
        return new ClaudeCodeBackend(chatId, _settingsService, _chatService, _workspaceService, logger, _scopeFactory, _modelService, authStore, proxyPort);
    }

    private CodexCliBackend CreateCodexBackend(int chatId)
    {
        using var scope = _scopeFactory.CreateScope();
        var logger = scope.ServiceProvider.GetRequiredService<ILogger<CodexCliBackend>>();
        // CodexAuthStore is the one dependency that differs from the Claude Code factory.
        var authStore = scope.ServiceProvider.GetRequiredService<CodexAuthStore>();
        var proxyPort = scope.ServiceProvider.GetService<IProxyPortProvider>();
        return new CodexCliBackend(chatId, _settingsService, _chatService, _workspaceService, logger, _scopeFactory, _modelService, authStore, proxyPort);
    }

    private OpenCodeBackend CreateOpenCodeBackend(int chatId) 
    {
        using var scope = _scopeFactory.CreateScope();
        var logger = scope.ServiceProvider.GetRequiredService<ILogger<OpenCodeBackend>>();
        var proxyPort = scope.ServiceProvider.GetService<IProxyPortProvider>();
        return new OpenCodeBackend(chatId,_settingsService, _chatService, _workspaceService, logger, _scopeFactory, _modelService, proxyPort);
    }

    private PiBackend CreatePiBackend(int chatId)
    {
        using var scope = _scopeFactory.CreateScope();
        var logger = scope.ServiceProvider.GetRequiredService<ILogger<PiBackend>>();
        var proxyPort = scope.ServiceProvider.GetService<IProxyPortProvider>();
        return new PiBackend(chatId, _settingsService, _chatService, _workspaceService, logger, _scopeFactory, _modelService, proxyPort);
    }

    /// <summary>
    /// Besides the common arguments, the mini backend also takes ProvidersService and
    /// MiniAgentSettingsService from the scope.
    /// </summary>
    private MiniAgentBackend CreateMiniAgentBackend(int chatId)
    {
        using var scope = _scopeFactory.CreateScope();
        var logger = scope.ServiceProvider.GetRequiredService<ILogger<MiniAgentBackend>>();
        var providersService = scope.ServiceProvider.GetRequiredService<ProvidersService>();
        var settings = scope.ServiceProvider.GetRequiredService<MiniAgentSettingsService>();
        var proxyPort = scope.ServiceProvider.GetService<IProxyPortProvider>();
        return new MiniAgentBackend(chatId, _settingsService, _chatService, _workspaceService, logger, _scopeFactory, _modelService, settings, providersService, proxyPort);
    }

    private OhMyPiBackend CreateOhMyPiBackend(int chatId)
    {
        using var scope = _scopeFactory.CreateScope();
        var logger = scope.ServiceProvider.GetRequiredService<ILogger<OhMyPiBackend>>();
        var proxyPort = scope.ServiceProvider.GetService<IProxyPortProvider>();
        return new OhMyPiBackend(chatId, _settingsService, _chatService, _workspaceService, logger, _scopeFactory, _modelService, proxyPort);
    }

    private ReasonixBackend CreateReasonixBackend(int chatId)
    {
        using var scope = _scopeFactory.CreateScope();
        var logger = scope.ServiceProvider.GetRequiredService<ILogger<ReasonixBackend>>();
        var proxyPort = scope.ServiceProvider.GetService<IProxyPortProvider>();
        return new ReasonixBackend(chatId, _settingsService, _chatService, _workspaceService, logger, _scopeFactory, _modelService, proxyPort);
    }

    private DeepSeekHarnessBackend CreateDeepSeekHarnessBackend(int chatId)
    {
        using var scope = _scopeFactory.CreateScope();
        var logger = scope.ServiceProvider.GetRequiredService<ILogger<DeepSeekHarnessBackend>>();
        var proxyPort = scope.ServiceProvider.GetService<IProxyPortProvider>();
        return new DeepSeekHarnessBackend(chatId, _settingsService, _chatService, _workspaceService, logger, _scopeFactory, _modelService, proxyPort);
    }

    private KimiCodeBackend CreateKimiCodeBackend(int chatId)
    {
        using var scope = _scopeFactory.CreateScope();
        var logger = scope.ServiceProvider.GetRequiredService<ILogger<KimiCodeBackend>>();
        var proxyPort = scope.ServiceProvider.GetService<IProxyPortProvider>();
        return new KimiCodeBackend(chatId, _settingsService, _chatService, _workspaceService, logger, _scopeFactory, _modelService, proxyPort);
    }

    private CommandCodeBackend CreateCommandCodeBackend(int chatId)
    {
        using var scope = _scopeFactory.CreateScope();
        var logger = scope.ServiceProvider.GetRequiredService<ILogger<CommandCodeBackend>>();
        var proxyPort = scope.ServiceProvider.GetService<IProxyPortProvider>();
        return new CommandCodeBackend(chatId, _settingsService, _chatService, _workspaceService, logger, _scopeFactory, _modelService, proxyPort);
    }

    // Installs the chat's selected backend on demand when its CLI isn't present: runs
    // its private provision or a global npm install and streams the output to the chat's
    // Backend console card. Returns false when the backend can't be (or fails to be) installed.
    public async Task<bool> EnsureBackendInstalledAsync(int chatId)
    {
        // Uses the same resolution rules as instance creation, so the backend installed here is
        // the one GetOrCreateInstance builds next.
        var type = ResolveBackendType(chatId);
        // A type missing from either table is refused with a chat-visible error rather than an
        // exception, and the caller gets false.
        if (!_installByType.TryGetValue(type, out var info) || !_presenceByType.TryGetValue(type, out var isPresent))
        {
            _logger.LogError("Unknown AGENT_BACKEND '{BackendType}' for chat {ChatId}, refusing to send",
                type, chatId);
            EmitErrorMessage(chatId, Extensions.Translate("Backend '{name}' is not available in this build", null, new Dictionary<string, string>
            {
                ["name"] = type
            }));
            return false;
        }

        // Fast path: a binary that is already present skips the whole install flow and writes
        // nothing to the chat.
        if (isPresent())
            return true;

        // The same label keys every broadcast below, so all output lines land on one console card;
        // the label is also saved to the chat as a status message.
        var label = Extensions.Translate($"Installing {info.DisplayName} backend…", null, null);
        EmitStatusMessage(chatId, label);
        await _eventBroadcastService.BroadcastCommandOutputAsync(chatId, label, "Starting installation…", false);

        // Install the backend: a private provision when it has one, otherwise the
        // standard global npm install.
        (bool ok, string error) result;
        if (_customInstallByType.TryGetValue(type, out var customInstall))
        {
            // Each output line is broadcast fire-and-forget by discarding the task, so the
            // installer doesn't wait on the broadcast and a broadcast failure doesn't reach it.
            result = await customInstall(line =>
                _ = _eventBroadcastService.BroadcastCommandOutputAsync(chatId, label, line, false), CancellationToken.None);
        }
        else
        {
            // The npm path receives isPresent itself, so the installer can test presence with the
            // same probe.
            result = await _backendInstaller.EnsureNpmInstalledAsync(info, isPresent, line =>
                _ = _eventBroadcastService.BroadcastCommandOutputAsync(chatId, label, line, false));
        }

        // Re-check presence after the install.
        var ok = result.ok && isPresent();
        var error = result.error;
        // Example: the installer returns (true, "") but the probe still fails, so ok is false and
        // the empty error becomes the PATH message. A failure that already carries an error keeps
        // that error.
        if (!ok && string.IsNullOrEmpty(error))
            error = "the package was installed but its binary is not on PATH";

        // The final broadcast passes true, unlike the streaming calls, and attaches the error only
        // on failure.
        await _eventBroadcastService.BroadcastCommandOutputAsync(chatId, label,
            ok ? "Installation complete." : $"Installation failed: {error}", true, ok ? null : error);

        if (ok)
            return true;

        // Trim drops the trailing space when ManualHint is empty.
        var message = Extensions.Translate($"Failed to install the {info.DisplayName} backend. {info.ManualHint}".Trim(), null, null);
        EmitErrorMessage(chatId, message);
        return false;
    }

    /// <summary>Saves a chat-visible status message for a backend-install step.</summary>
    private void EmitStatusMessage(int chatId, string text)
    {
        // Chat ids of zero or below are skipped, and save failures are only logged, so reporting
        // install progress can't abort the install.
        if (chatId <= 0) return;

        try
        {
            // Stored as an assistant output message whose Raw JSON has type "status" and the text,
            // alongside typed content carrying the same text.
            var message = new ChatMessage
            {
                ChatId = chatId,
                Role = "assistant",
                MessageType = "output",
                Raw = JsonSerializer.Serialize(new { type = "status", text }),
                CreatedAt = DateTime.UtcNow,
            };
            message.Content = new AssistantMessageContent { Content = text };

            _chatService.AddMessageToChat(message, chatId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save backend-install status message for chat {ChatId}", chatId);
        }
    }

    /// <summary>Saves a chat-visible error message.</summary>
    private void EmitErrorMessage(int chatId, string text)
    {
        // Same guards as EmitStatusMessage; this one stores an error-type message with an
        // ErrorContent body.
        if (chatId <= 0) return;

        try
        {
            var message = new ChatMessage
            {
                ChatId = chatId,
                Role = "assistant",
                MessageType = "error",
                Raw = JsonSerializer.Serialize(new { type = "error", message = text }),
                CreatedAt = DateTime.UtcNow,
            };
            message.Content = new Agent.Data.ErrorContent { Message = text };

            _chatService.AddMessageToChat(message, chatId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save backend-install error message for chat {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Returns the backend's reply string, or the text "Backend not available" when the install
    /// check fails; that case does not throw, so callers must treat the returned string as the
    /// outcome.
    /// </summary>
    public async Task<string> SendMessageAsync(int chatId, string message, string? sessionId = null, string? model = null, List<ImageData>? images = null, Func<Task>? onMessageSavedToChat = null)
    {
        // A backend that's missing gets installed on demand (direct npm install or a
        // private provision), streaming its output to the chat's Backend console card.
        // If there is no backend to provision, or the install fails, surface an error
        // instead of leaving the message queued silently.
        if (!await EnsureBackendInstalledAsync(chatId))
            return "Backend not available";

        // Creation follows the install check, so the backend is built only after its binary was
        // found or installed.
        var backend = GetOrCreateInstance(chatId);

        // Backends without their own skill channel get the skill directive prepended to the
        // message text instead.
        if (!backend.HasSkillInstructionChannel)
            message = ApplySkillInstruction(chatId, message);

        // A new prompt was submitted: drop any auto-generated labels on this chat's
        // sub-chats. Not awaited, so it can't hold up the send.
        _chatAutoLabelService.ClearAutoLabelsAsync(chatId);

        return await backend.SendMessageAsync(message, false, false, sessionId, model, images, onMessageSavedToChat);
    }

    /// <summary>True for backends that can resume a session from a specific message.</summary>
    public bool SupportsResumeFromMessage(int chatId)
        => _resumableFromMessageByType.Contains(ResolveBackendType(chatId));

    /// <summary>
    /// Resumes a chat's Chat mode session from <paramref name="messageId"/> (an edit).
    /// Throws when the chat is busy or the backend can't support it.
    /// </summary>
    public async Task<int> ResumeFromMessageAsync(int chatId, int messageId)
    {
        // The checks run in this order, so a busy chat reports "busy" even when its backend is
        // unsupported. Callers tell the cases apart by the exception message.
        if (IsProcessing(chatId))
            throw new InvalidOperationException("busy");
        if (!SupportsResumeFromMessage(chatId))
            throw new InvalidOperationException("unsupported");

        // GetOrCreateInstance replaces the idle instance. The backend class must also implement
        // IResumableFromMessage: a listed type whose class doesn't still throws "unsupported".
        if (GetOrCreateInstance(chatId) is not IResumableFromMessage resumable)
            throw new InvalidOperationException("unsupported");

        // A new prompt was submitted: drop any auto-generated labels on this chat's
        // sub-chats. Not awaited, so it can't hold up the send.
        _chatAutoLabelService.ClearAutoLabelsAsync(chatId);

        return await resumable.ResumeFromMessageAsync(messageId);
    }

    /// <summary>Prepends the chat's selected skill to the first message of a chat that has none.</summary>
    private string ApplySkillInstruction(int chatId, string message)
    {
        try
        {
            // The directive is added only to a chat's first prompt (Prompts is 0) and only when
            // the chat has a real skill. Any failure returns the message untouched.
            var chat = _chatService.GetChatById(chatId);
            if (chat == null || chat.Prompts > 0 || !ChatSkills.IsRealSkill(chat.Skill))
                return message;

            var directive = Extensions.Translate("start with loading skill", null, null) + " ";
            // A message that already starts with the directive, in translated or English form, is
            // left alone so the directive is not doubled.
            if (!string.IsNullOrEmpty(message) &&
                (message.StartsWith(directive, StringComparison.OrdinalIgnoreCase) ||
                 message.StartsWith("start with loading skill ", StringComparison.OrdinalIgnoreCase)))
                return message;

            // Example, when the translation returns the English text unchanged: skill " review "
            // and message "fix tests" become "start with loading skill review\nfix tests".
            return directive + chat.Skill.Trim() + "\n" + message;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to apply skill instruction for chat {ChatId}", chatId);
            return message;
        }
    }

    public async Task StopInstanceAsync(int chatId)
    {
        IAgentBackend? instanceToStop = null;

        // The instance is taken out of the dictionary under the lock but stopped and disposed
        // outside it, so a slow StopAsync doesn't block other chats. A chat with no instance
        // returns early and skips the idle check.
        lock (_instancesLock)
        {
            if (_instances.TryGetValue(chatId, out var instance))
            {
                instanceToStop = instance;
                _instances.Remove(chatId);
                _logger.LogInformation("Removed agent backend instance for chat {ChatId} from tracking. Remaining instances: {Count}", chatId, _instances.Count);
            }
            else
            {
                _logger.LogWarning("Attempted to stop non-existent agent backend instance for chat {ChatId}", chatId);
                return;
            }
        }

        if (instanceToStop != null)
        {
            _logger.LogInformation("Stopping agent backend instance for chat {ChatId}", chatId);
            // StopAsync and Dispose are each attempted even when the other throws.
            try { await instanceToStop.StopAsync(true); }
            catch (Exception ex) { _logger.LogException(ex, "Error stopping agent backend instance for chat {ChatId}", chatId); }

            try { instanceToStop.Dispose(); }
            catch (Exception ex) { _logger.LogException(ex, "Error disposing agent backend instance for chat {ChatId}", chatId); }
        }

        // Another call may have registered a new instance for this chat during the awaited stop.
        // The tracker is stopped and a not-processing state broadcast only when no instance
        // exists.
        if (!HasInstance(chatId))
        {
            _totalTimeTracker.StopProcessing(chatId);
            try { await _eventBroadcastService.BroadcastProcessingStateUpdateAsync(chatId, false); }
            catch (Exception ex) { _logger.LogError(ex, "Failed to broadcast processing state change for chat {ChatId}", chatId); }
        }

        // Fires the idle event when no instances remain at all.
        CheckAndFireIdleEvent();
    }

    /// <summary>
    /// Unlike StopInstanceAsync, this disposes inside the lock without calling StopAsync and
    /// broadcasts no processing change. A chat with no instance only leads to the idle check.
    /// </summary>
    public void RemoveInstance(int chatId)
    {
        var wasRemoved = false;
        lock (_instancesLock)
        {
            if (_instances.TryGetValue(chatId, out var instance))
            {
                _logger.LogInformation("Removing agent backend instance for chat {ChatId}", chatId);
                try { instance.Dispose(); }
                catch (Exception ex) { _logger.LogException(ex, "Error disposing agent backend instance for chat {ChatId}", chatId); }
                _instances.Remove(chatId);
                wasRemoved = true;
                _logger.LogInformation("Removed agent backend instance for chat {ChatId}. Remaining instances: {Count}", chatId, _instances.Count);
            }
        }

        // The tracker is stopped only when this call removed an instance and no replacement has
        // appeared since the lock was released.
        if (wasRemoved && !HasInstance(chatId))
            _totalTimeTracker.StopProcessing(chatId);

        CheckAndFireIdleEvent();
    }

    public bool HasInstance(int chatId)
    {
        lock (_instancesLock)
        {
            return _instances.ContainsKey(chatId);
        }
    }

    /// <summary>
    /// Reference equality, not the chat id alone, tells the current instance from an older one
    /// replaced for the same chat.
    /// </summary>
    private bool IsRegisteredInstance(int chatId, IAgentBackend instance)
    {
        lock (_instancesLock)
        {
            return _instances.TryGetValue(chatId, out var current) && ReferenceEquals(current, instance);
        }
    }

    /// <summary>
    /// Reads the backend's flag, which can stay set after its process has gone; a chat with no
    /// instance reports false.
    /// </summary>
    public bool IsProcessing(int chatId)
    {
        lock (_instancesLock)
        {
            if (_instances.TryGetValue(chatId, out var instance))
            {
                return instance.IsProcessing;
            }
            return false;
        }
    }

    /// <summary>
    /// Whether the agent subprocess is actually alive — more truthful than
    /// IsProcessing, which is only a flag that can stick while the process is gone.
    /// </summary>
    public bool IsProcessActuallyRunning(int chatId)
    {
        // Delegates to the backend's own process probe under the lock; a chat with no instance
        // reports false.
        lock (_instancesLock)
        {
            if (_instances.TryGetValue(chatId, out var instance))
            {
                return instance.IsProcessRunning();
            }
            return false;
        }
    }

    /// <summary>
    /// Null when the chat has no instance.
    /// </summary>
    public string? GetCurrentSessionId(int chatId)
    {
        lock (_instancesLock)
        {
            if (_instances.TryGetValue(chatId, out var instance))
            {
                return instance.CurrentSessionId;
            }
            return null;
        }
    }

    public int GetActiveInstanceCount()
    {
        lock (_instancesLock)
        {
            return _instances.Count;
        }
    }

    /// <summary>
    /// Returns a copied list, so callers can enumerate it after the lock is released.
    /// </summary>
    public IEnumerable<int> GetActiveChatIds()
    {
        lock (_instancesLock)
        {
            return _instances.Keys.ToList();
        }
    }

    /// <summary>
    /// Timer callback. Instances that are processing with a live process are skipped. Every other
    /// instance is removed when its chat no longer exists, or when its process is not running and
    /// the chat's UpdatedAt is older than _instanceTimeout.
    /// </summary>
    private void CleanupIdleInstances(object? state)
    {
        List<IAgentBackend>? stuckInstances = null;

        lock (_instancesLock)
        {
            var now = DateTime.UtcNow;
            var instancesToRemove = new List<int>();
            var wasNonEmpty = _instances.Count > 0;

            foreach (var (chatId, instance) in _instances)
            {
                // A backend whose process has exited can leave its processing flag set,
                // which pins the UI on "thinking" and blocks idle detection. Reset it here.
                var stuck = instance.IsProcessing && !instance.IsProcessRunning();
                // A stuck instance is queued for a flag reset and still goes through the removal
                // checks below, since its process isn't running.
                if (stuck)
                {
                    _logger.LogWarning("Detected stale processing flag for chat {ChatId} (process not running); resetting to idle", chatId);
                    (stuckInstances ??= new List<IAgentBackend>()).Add(instance);
                }
                else if (instance.IsProcessing)
                {
                    continue;
                }

                var chat = _chatService.GetChatById(chatId);
                if (chat == null)
                {
                    instancesToRemove.Add(chatId);
                    _logger.LogInformation("Chat {ChatId} no longer exists in database, marking instance for cleanup", chatId);
                    continue;
                }

                // Example: process not running and chat updated 40 minutes ago gives 40 > 30, so
                // the instance is removed; at 20 minutes it is kept. A running process keeps the
                // instance however old the chat is.
                if (!instance.IsProcessRunning())
                {
                    var timeSinceLastActivity = now - chat.UpdatedAt;
                    if (timeSinceLastActivity > _instanceTimeout)
                    {
                        instancesToRemove.Add(chatId);
                        _logger.LogInformation("Chat {ChatId} has been idle for {Duration}, marking for cleanup", chatId, timeSinceLastActivity);
                    }
                }
            }

            foreach (var chatId in instancesToRemove)
            {
                try
                {
                    _logger.LogInformation("Cleaning up idle agent backend instance for chat {ChatId}", chatId);
                    // Removal waits until after the scan because the dictionary can't be changed
                    // while it is enumerated. A Dispose that throws skips the Remove, so that
                    // entry is retried on the next pass.
                    var instance = _instances[chatId];
                    instance.Dispose();
                    _instances.Remove(chatId);
                    _logger.LogInformation("Cleaned up idle agent backend instance for chat {ChatId}. Remaining instances: {Count}", chatId, _instances.Count);
                }
                catch (Exception ex)
                {
                    _logger.LogException(ex, "Error cleaning up idle agent backend instance for chat {ChatId}", chatId);
                }
            }

            if (instancesToRemove.Count > 0)
                _logger.LogInformation("Cleanup completed. Removed {Count} idle instances. {Remaining} instances remain active",
                    instancesToRemove.Count, _instances.Count);

            // Fires only when this pass emptied a dictionary that had entries, and the handlers
            // run while the lock is still held.
            if (wasNonEmpty && _instances.Count == 0)
            {
                _logger.LogInformation("Agent backend became idle after cleanup");
                OnClaudeCodeIdle?.Invoke();
            }
        }

        // Reset stale processing flags outside the lock.
        if (stuckInstances != null)
            foreach (var instance in stuckInstances)
            {
                // Each reset runs after the lock is released, so the reset and any handlers it
                // triggers don't run under it. One failing reset is logged and the rest still run.
                try { instance.ForceResetProcessing(); }
                catch (Exception ex) { _logger.LogException(ex, "Error resetting stale processing flag for chat {ChatId}", instance.ChatId); }
            }
    }

    /// <summary>
    /// Unlike the cleanup pass, this fires whenever the dictionary is empty, even if it was already
    /// empty before the call.
    /// </summary>
    private void CheckAndFireIdleEvent()
    {
        lock (_instancesLock)
        {
            if (_instances.Count == 0)
            {
                _logger.LogInformation("Agent backend is idle - firing idle event");
                OnClaudeCodeIdle?.Invoke();
            }
        }
    }

    /// <summary>
    /// Execute a slash command: login or switching the selected model.
    /// </summary>
    public async Task<string> ExecuteSlashCommandAsync(string command)
    {
        // Only these exact strings match. "/model opus" splits on the space to "opus", which is
        // saved as selectedModel; ResolveBackendType falls back to that setting for chats without
        // their own model. Any other casing or spacing returns the unknown-command text.
        switch (command)
        {
            case "/login":
                return await ExecuteLoginCommandAsync();
            case "/model opus":
            case "/model sonnet":
            case "/model default":
                var model = command.Split(' ')[1];
                await _settingsService.SetSettingAsync("selectedModel", model);
                return $"Model set to {model}";
            default:
                return $"Unknown command: {command}";
        }
    }

    public Task<string> OpenFileInEditorAsync(int chatId, string filePath)
    {
        // Runs on the thread pool. A relative path is joined to the workspace path, or to the
        // process's current directory when no workspace is set, and errors come back as text
        // rather than exceptions.
        return Task.Run(() =>
        {
            try
            {
                // Resolve absolute path
                var absolutePath = Path.IsPathRooted(filePath)
                    ? filePath
                    : Path.Combine(_workspaceService.GetWorkspacePath() ?? Directory.GetCurrentDirectory(), filePath);

                if (!File.Exists(absolutePath))
                    return $"File not found: {filePath}";

                // Ask OS to open with default handler
                var psi = new ProcessStartInfo
                {
                    FileName = absolutePath,
                    UseShellExecute = true,
                };
                // UseShellExecute lets the operating system open the file with its default
                // application; Process.Start returns null when no new process was started, which
                // is reported as a failed open.
                var proc = Process.Start(psi);
                return proc != null ? $"Opened file: {filePath}" : $"Failed to open file: {filePath}";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to open file in editor for chat {ChatId}", chatId);
                return $"Error opening file: {ex.Message}";
            }
        });
    }

    private Task<string> ExecuteLoginCommandAsync()
    {
        // Returns an already completed task holding a fixed message; nothing else is done.
        return Task.FromResult("Login command executed - please check your browser for authentication");
    }

    /// <summary>
    /// Get chat-level accumulated totals from the database.
    /// </summary>
    public (double TotalCost, long TotalInputTokens, long TotalOutputTokens, long TotalCacheWriteTokens, long TotalCacheReadTokens, long TotalProcessingTimeMs) GetChatTotalsFromDatabase(int chatId)
    {
        // A missing chat yields all zeros rather than null, so callers can't tell it apart from a
        // chat with no recorded usage.
        var chat = _chatService.GetChatById(chatId);
        if (chat != null)
            return (chat.TotalCost, chat.TotalInputTokens, chat.TotalOutputTokens,
                    chat.TotalCacheWriteTokens, chat.TotalCacheReadTokens, chat.TotalProcessingTimeMs);
        return (0.0, 0, 0, 0, 0, 0);
    }
}
