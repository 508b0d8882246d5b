using System.Diagnostics;
using System.Text.Json;
using Agent.Data;
using Agent.Models;
using Agent.Services.Proxy;

namespace Agent.Services.AgentBackends;

public abstract class AgentBackendBase : IAgentBackend, IDisposable
{
    protected readonly int _chatId;
    protected readonly ChatService _chatService;
    protected readonly SettingsService _settingsService;
    protected readonly WorkspaceService _workspaceService;
    protected readonly ModelService _modelService;
    protected readonly IServiceScopeFactory _scopeFactory;
    protected readonly IProxyPortProvider? _proxyPortProvider;
    protected readonly ILogger _logger;
    protected Process? _process;
    protected CancellationTokenSource? _cancellationTokenSource;
    protected Func<Task>? _onMessageSavedToChatCallback;
    protected DateTime? _requestStartTime;
    protected readonly System.Text.StringBuilder _errorBuffer = new();
    protected readonly Lock _errorBufferLock = new();
    protected bool _isProcessing;
    protected string? _currentSessionId;

    /// <summary>True when a manual stop was requested; suppresses the natural
    /// turn-end handling.</summary>
    protected volatile bool _stopRequested;
    protected int? _lastExitCode;

    /// <summary>
    /// Get the executable path for the agent backend
    /// </summary>
    protected abstract string GetExecutablePath();

    /// <summary>
    /// Build command line arguments for starting the agent process
    /// </summary>
    protected abstract string[] BuildCommandArgs(string? sessionId, string? model, string? workingDirectory);

    /// <summary>
    /// Configure environment variables for the agent process
    /// </summary>
    protected abstract void ConfigureEnvironment(ProcessStartInfo startInfo);

    /// <summary>
    /// Process output line from agent
    /// </summary>
    protected abstract Task ProcessOutputLineAsync(JsonElement root, string raw);

    /// <summary>
    /// Send a message to the agent
    /// </summary>
    public abstract Task<string> SendMessageAsync(
        string message,
        bool planMode = false,
        bool thinkingMode = false,
        string? sessionId = null,
        string? model = null,
        List<ImageData>? images = null,
        Func<Task>? onMessageSavedToChat = null);

    protected AgentBackendBase(
        int chatId,
        SettingsService settingsService,
        ChatService chatService,
        WorkspaceService workspaceService,
        ILogger logger,
        IServiceScopeFactory scopeFactory,
        ModelService modelService,
        IProxyPortProvider? proxyPortProvider = null)
    {
        _chatId = chatId;
        _settingsService = settingsService;
        _chatService = chatService;
        _workspaceService = workspaceService;
        _logger = logger;
        _scopeFactory = scopeFactory;
        _modelService = modelService;
        _proxyPortProvider = proxyPortProvider;
    }

    public int ChatId => _chatId;
    public bool IsProcessing => _isProcessing;
    public string? CurrentSessionId => _currentSessionId;

    public event Action<ChatMessage>? OnMessageReceived;
    public event Action<bool>? OnProcessingStateChanged;
    public event Action<string?>? OnSessionIdChanged;
    public event Action<PermissionRequestContent>? OnPermissionRequestReceived;
    public event Action<string?>? OnDeferredToolReceived;

    public virtual Task StopAsync(bool addStopErrorMessage = true) => Task.CompletedTask;

    /// <summary>
    /// Whether collected error output is surfaced as an error message when the process exits.
    /// </summary>
    protected virtual bool ShouldSurfaceErrorBuffer => true;

    /// <summary>
    /// Whether this backend has a native channel for skill-loading instructions.
    /// Default: false.
    /// </summary>
    public virtual bool HasSkillInstructionChannel => false;

    /// <summary>
    /// Whether this backend's model knows how to load a skill itself. True → the
    /// prompt is sent as-is. False → the "(skills are in .claude/skills folder)"
    /// hint is appended so the model can still locate the skill itself.
    /// </summary>
    protected virtual bool HasBuiltInSkillLoader => false;

    /// <summary>
    /// Augments a user prompt of the form "start with loading skill X\nrest"
    /// with a folder-location hint, so a model that lacks a built-in skill
    /// loader can still discover where the skill definition lives. The hint
    /// " (skills are in .claude/skills folder)" is inserted at the end of the
    /// first line, before the rest of the body.
    /// </summary>
    protected static string AugmentSkillPrompt(string message)
    {
        // The marker is translated and matched case-insensitively at the start of the message,
        // followed by a single space.
        var marker = Extensions.Translate("start with loading skill") + " ";
        if (string.IsNullOrEmpty(message)
            || !message.StartsWith(marker, StringComparison.OrdinalIgnoreCase))
            return message;
        var firstNewline = message.IndexOf('\n');
        // A trailing CR is trimmed so CRLF messages get the hint before the line break instead of
        // after a stray \r.
        var firstLine = (firstNewline < 0 ? message : message[..firstNewline]).TrimEnd('\r');
        var rest = firstNewline < 0 ? "" : message[firstNewline..];
        // An already-present hint makes the call idempotent, so resending a prompt does not stack
        // hints.
        if (firstLine.Contains("(skills are in .claude/skills folder)", StringComparison.OrdinalIgnoreCase))
            return message;
        return firstLine + " (skills are in .claude/skills folder)" + rest;
    }

    /// <summary>
    /// Builds the instruction line that tells the model to load a skill,
    /// resolving the skill name first.
    /// </summary>
    protected static string BuildSkillInstructionLine(string skill, bool includeSkillsFolderPointer)
        => BuildSkillInstructionLineForName(Helpers.ChatSkills.Resolve(skill), includeSkillsFolderPointer);

    /// <summary>
    /// Builds the skill-loading instruction line for <paramref name="resolvedSkillName"/>.
    /// Returns an empty string when the name does not resolve to a real skill.
    /// </summary>
    protected static string BuildSkillInstructionLineForName(string resolvedSkillName, bool includeSkillsFolderPointer)
    {
        // The name is resolved again even though callers such as BuildSkillInstructionLine have
        // already resolved it.
        var resolved = Helpers.ChatSkills.Resolve(resolvedSkillName);
        if (!Helpers.ChatSkills.IsRealSkill(resolved))
            return string.Empty;
        var line = $"Start by loading the \"{resolved}\" skill before doing anything else, then follow its instructions for the rest of the session.";
        if (includeSkillsFolderPointer)
            line += " The project's skills are in the .claude/skills folder.";
        return line;
    }

    /// <summary>
    /// Applies <see cref="AugmentSkillPrompt"/> unless this backend has a built-in
    /// skill loader, in which case the prompt goes through unchanged.
    /// </summary>
    protected string PreparePromptForSend(string message) =>
        HasBuiltInSkillLoader ? message : AugmentSkillPrompt(message);

    /// <summary>
    /// Check if the agent process is currently running
    /// </summary>
    public virtual bool IsProcessRunning()
    {
        try
        {
            return _process != null && !_process.HasExited;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Start the agent process
    /// </summary>
    public Task<Process> StartProcessAsync(string[] args, string? workingDirectory)
    {
        // Start runs on the thread pool, so the caller awaits process launch instead of blocking
        // on it.
        return Task.Run(() =>
        {
            try
            {
                var executablePath = GetExecutablePath();
                _logger.LogDebug("Using backend executable path: {ExecutablePath}", executablePath);

                var startInfo = new ProcessStartInfo
                {
                    FileName = executablePath,
                    WorkingDirectory = workingDirectory,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    StandardOutputEncoding = System.Text.Encoding.UTF8,
                    StandardErrorEncoding = System.Text.Encoding.UTF8
                };

                foreach (var arg in args)
                    startInfo.ArgumentList.Add(arg);

                // Configure environment via derived class
                ConfigureEnvironment(startInfo);

                var process = new Process
                {
                    StartInfo = startInfo,
                    EnableRaisingEvents = true
                };

                // Handlers are attached before Start and reading begins right after it, so no
                // early output is missed.
                process.OutputDataReceived += (sender, e) => OnOutputDataReceived(e.Data);
                process.ErrorDataReceived += (sender, e) => OnErrorDataReceived(e.Data);
                // Exited is raised on the thread that first sees the exit, which can be a caller of
                // HasExited holding a lock the output handlers need: the handler runs on its own.
                process.Exited += (sender, e) => Task.Run(() => OnProcessExited(sender, e));

                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // _process is set only after a successful start; OnProcessExited uses this
                // reference to ignore exits of replaced processes.
                _process = process;
                return process;
            }
            catch (Exception ex)
            {
                _logger.LogException(ex, "Failed to start agent process for chat {ChatId}",
                    _chatId);
                throw;
            }
        });
    }

    protected async Task SendToProcessAsync(string message)
    {
        if (_process != null && !_process.HasExited)
        {
            try
            {
                // UTF-8 without a byte order mark, which would otherwise start the prompt.
                var utf8Writer = new System.IO.StreamWriter(_process.StandardInput.BaseStream, new System.Text.UTF8Encoding(false));
                await utf8Writer.WriteLineAsync(message);
                await utf8Writer.FlushAsync();
                await _process.StandardInput.DisposeAsync();
            }
            catch (Exception ex)
            {
                LogError("Failed to send message to agent process", ex);
            }
        }
        else
        {
            LogError("Agent process is not available for sending message");
        }
    }

    private void OnOutputDataReceived(string? data)
    {
        if (string.IsNullOrEmpty(data))
            return;

        try
        {
            var json = JsonSerializer.Deserialize<JsonElement>(data);
            // The task is not awaited, so output handling runs as fire-and-forget and its
            // exceptions are not observed here.
            ProcessOutputLineAsync(json, data);
        }
        catch (JsonException ex)
        {
            LogError("Failed to parse JSON from agent output", ex);
        }
    }

    private void OnErrorDataReceived(string? data)
    {
        OnProcessErrorLine(data);
    }

    /// <summary>
    /// Virtual method for handling error data received from the process.
    /// Default implementation logs the error. Derived classes can override
    /// to implement special error handling.
    /// </summary>
    protected virtual void OnProcessErrorLine(string? data)
    {
        // A null line at the end of stderr becomes an empty string, which LogError ignores.
        LogError(data?.Trim()!);
    }

    private void OnProcessExited(object? sender, EventArgs e)
    {
        var exitedProcess = sender as Process;
        // Exit events from an old process after a restart must not reset state or save messages
        // for the new turn.
        if (exitedProcess != _process)
        {
            _logger.LogDebug("OnProcessExited called for old process {OldPid}, new process already started", exitedProcess?.Id);
            return;
        }

        // Exited is raised before the redirected output has been read to its end: the turn ends
        // after its last lines are handled, waiting a bounded time since a child left running can
        // hold the pipe open.
        try { exitedProcess?.WaitForExitAsync().Wait(TimeSpan.FromSeconds(5)); }
        catch (Exception ex) { _logger.LogDebug(ex, "Waiting for the output of chat {ChatId} failed", _chatId); }

        // Processing is cleared first so the UI unblocks even if the later steps throw.
        SetProcessing(false);

        try
        {
            // Each hook runs in its own try block so a failure in one does not skip exit-code
            // handling or the markdown save.
            OnTurnCompleted();
        }
        catch (Exception ex)
        {
            _logger.LogException(ex, "Error flushing pending assistant text on turn completion for chat {ChatId}", _chatId);
        }

        try
        {
            OnNaturalTurnEnd();
        }
        catch (Exception ex)
        {
            _logger.LogException(ex, "Error reacting to interactive controls for chat {ChatId}", _chatId);
        }

        int? exitCode = null;

        if (_process != null)
        {
            try
            {
                // Give some time for normal exit
                if (_process.WaitForExit(1000))
                {
                    // Process exited normally, wait a bit more to ensure all cleanup
                    try
                    {
                        _process.WaitForExit();
                    }
                    catch
                    {
                        // Ignore
                    }
                }
                else
                {
                    // Process didn't exit normally, force kill
                    _logger.LogInformation(
                        "Process for chat {ChatId} did not exit within timeout, killing it",
                        _chatId);

                    try
                    {
                        _process.Kill(true); // Kill entire process tree
                        // Blocking for 200 ms gives the killed process tree time to exit before
                        // HasExited is read.
                        Task.Delay(200).Wait(); // Give it a moment
                    }
                    catch (Exception killEx)
                    {
                        _logger.LogException(killEx, "Failed to kill non-exiting process for chat {ChatId}", _chatId);
                    }
                }

                // Check if process has actually exited
                if (_process.HasExited)
                {
                    // exitCode stays null if the process could not be confirmed as exited, and
                    // null counts as failure for the callback below.
                    exitCode = _process.ExitCode;
                }
            }
            catch (InvalidOperationException ex)
            {
                _logger.LogException(ex, "Failed to get exit code for chat {ChatId} process", _chatId);
            }
            catch (Exception ex)
            {
                _logger.LogException(ex, "Unexpected error while checking process exit status for chat {ChatId}", _chatId);
            }

            _process?.Dispose();
            _process = null;
        }

        _lastExitCode = exitCode;

        // Check if we have an error message (stderr content)
        var errorBuffer = GetErrorBufferSnapshot();

        // The saved-message callback runs only on exit code 0 with empty stderr; any stderr line,
        // even a harmless one, cancels it.
        if (exitCode == 0 && errorBuffer.Length == 0 && _onMessageSavedToChatCallback != null)
        {
            // Process completed successfully, execute the callback
            _logger.LogInformation("Executing onMessageSavedToChat callback for chat {ChatId} after successful processing", _chatId);
            Task.Run(async () =>
            {
                try
                {
                    await _onMessageSavedToChatCallback();
                    _logger.LogInformation("onMessageSavedToChat callback completed successfully for chat {ChatId}", _chatId);
                }
                catch (Exception ex)
                {
                    _logger.LogException(ex, "Failed to execute onMessageSavedToChat callback for chat {ChatId}", _chatId);
                }
                finally
                {
                    // The callback is cleared in every outcome, so it fires at most once per send.
                    _onMessageSavedToChatCallback = null;
                }
            });
        }
        else if (_onMessageSavedToChatCallback != null)
        {
            // Process failed, don't execute the callback
            _logger.LogWarning("Processing failed for chat {ChatId}, not executing onMessageSavedToChat callback", _chatId);
            _onMessageSavedToChatCallback = null;
        }

        // Send error message with content from stderr if process failed
        if (errorBuffer.Length > 0 && ShouldSurfaceErrorBuffer)
        {
            // Wrapping in {error} never yields a "usage" property, so the token counts come out as
            // zero here.
            var errorRaw = JsonSerializer.Serialize(new { error = errorBuffer });
            var tokenUsage = ExtractTokenUsageFromErrorRawJson(errorRaw);

            var message = new ChatMessage
            {
                ChatId = _chatId,
                Role = "assistant",
                MessageType = "error",
                Content = new ErrorContent { Message = errorBuffer },
                SessionId = CurrentSessionId,
                Raw = errorRaw,
                CreatedAt = DateTime.UtcNow,
                InputTokens = tokenUsage.InputTokens,
                OutputTokens = tokenUsage.OutputTokens,
                CacheWriteTokens = tokenUsage.CacheWriteTokens,
                CacheReadTokens = tokenUsage.CacheReadTokens
            };

            try
            {
                // A chat id of zero or less means the chat is not persisted: the message is still
                // raised to listeners but not stored.
                if (_chatId > 0)
                {
                    _chatService.AddMessageToChat(message, _chatId);
                }
            }
            catch (Exception ex)
            {
                _logger.LogException(ex, "Failed to save error message to chat {ChatId}", _chatId);
            }

            RaiseMessage(message);
        }

        // Save chat as markdown when process exits
        if (_chatId > 0)
        {
            try
            {
                _chatService.SaveChatAsMarkdown(_chatId);
                _logger.LogInformation("Chat {ChatId} saved as markdown on process exit", _chatId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save chat {ChatId} as markdown on process exit", _chatId);
            }
        }
    }

    private void LogError(string message, Exception? exception = null)
    {
        if (string.IsNullOrWhiteSpace(message))
            return;

        _logger.LogError(exception, message);

        // Accumulate error content into a buffer so it can be surfaced
        // when the process exits.
        using (_errorBufferLock.EnterScope())
        {
            // Lines are joined with \n; the lock guards against stderr and output callbacks
            // arriving on different threads.
            if (_errorBuffer.Length > 0)
                _errorBuffer.Append("\n");
            _errorBuffer.Append(message);
        }
    }

    protected void SetProcessing(bool value)
    {
        _isProcessing = value;
        OnProcessingStateChanged?.Invoke(value);
    }

    /// <summary>
    /// Forcefully resets _isProcessing if the process is no longer running.
    /// Used to recover from a stuck state where the process has exited
    /// but _isProcessing was not reset (e.g., due to exceptions in OnProcessExited).
    /// </summary>
    public void ForceResetProcessing()
    {
        if (_isProcessing && !IsProcessRunning())
        {
            SetProcessing(false);
        }
    }

    protected void RaiseSessionIdChanged()
    {
        OnSessionIdChanged?.Invoke(CurrentSessionId);
    }

    protected void RaiseMessage(ChatMessage message)
    {
        if (message == null)
        {
            _logger.LogWarning("[Chat {ChatId}] Suppressing null message raise", _chatId);
            return;
        }
        OnMessageReceived?.Invoke(message);
    }

    protected void RaisePermissionRequest(PermissionRequestContent request)
    {
        OnPermissionRequestReceived?.Invoke(request);
    }

    protected void RaiseDeferredTool(string? sessionId)
    {
        OnDeferredToolReceived?.Invoke(sessionId);
    }

    /// <summary>
    /// Called when a turn completes, so backends that buffer per-turn output
    /// can flush it. Default: no-op.
    /// </summary>
    protected virtual void OnTurnCompleted()
    {
    }

    /// <summary>
    /// Entry point for a genuine turn end. Skips when a manual stop was
    /// requested or the chat is not persisted, then delegates to
    /// <see cref="ChatService.HandleNaturalTurnEnd"/>.
    /// </summary>
    protected void OnNaturalTurnEnd()
    {
        // A manual stop or an unsaved chat skips turn-end reactions; the flag is volatile because
        // Exited fires on another thread.
        if (_stopRequested || _chatId <= 0)
            return;
        try
        {
            _chatService.HandleNaturalTurnEnd(_chatId);
        }
        catch (Exception ex)
        {
            _logger.LogException(ex, "Failed to react to interactive controls after natural turn end for chat {ChatId}", _chatId);
        }
    }

    /// <summary>
    /// Ends an accumulated assistant-text block: clears the carrier and content,
    /// records the time elapsed since <paramref name="turnStart"/> (when set) on
    /// the message's ProcessingTimeMs and persists it via a single UpdateMessage.
    /// </summary>
    protected void FlushAssistantText(ref ChatMessage? carrier, ref AssistantMessageContent? content, DateTime turnStart)
    {
        // The caller's refs are cleared before any early return, so an empty block is dropped
        // rather than carried into the next turn.
        var msg = carrier;
        carrier = null;
        content = null;

        // Only flush a message that carries assistant content with text or thinking.
        if (msg?.Content is not AssistantMessageContent c)
            return;
        if (string.IsNullOrEmpty(c.Content) && string.IsNullOrEmpty(c.Thinking))
            return;

        // A default turnStart means no start time was recorded, so ProcessingTimeMs is left
        // unchanged.
        if (turnStart != default)
            msg.ProcessingTimeMs = (int)(DateTime.UtcNow - turnStart).TotalMilliseconds;

        _chatService.UpdateMessage(msg);
    }

    protected void SaveMessage(ChatMessage message)
    {
        if (_chatId > 0)
        {
            _chatService.AddMessageToChat(message, _chatId);
        }
    }

    protected void ClearErrorBuffer()
    {
        using (_errorBufferLock.EnterScope())
        {
            _errorBuffer.Clear();
        }
    }

    protected string GetErrorBufferSnapshot()
    {
        using (_errorBufferLock.EnterScope())
        {
            return _errorBuffer.ToString();
        }
    }

    private (int InputTokens, int OutputTokens, int CacheWriteTokens, int CacheReadTokens) ExtractTokenUsageFromErrorRawJson(string rawJson)
    {
        try
        {
            var raw = JsonSerializer.Deserialize<JsonElement>(rawJson);

            if (raw.TryGetProperty("usage", out var usageElement))
            {
                var usage = JsonSerializer.Deserialize<UsageInfoContent>(usageElement.GetRawText());
                return (
                    usage?.InputTokens ?? 0,
                    usage?.OutputTokens ?? 0,
                    usage?.CacheWriteTokens ?? 0,
                    usage?.CacheReadTokens ?? 0);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to extract token usage from raw JSON: {RawJson}", rawJson);
        }

        return (0, 0, 0, 0);
    }

    public virtual void Dispose()
    {
        _process?.Dispose();
        _process = null;
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = null;
    }
}
