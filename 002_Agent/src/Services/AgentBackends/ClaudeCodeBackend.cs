using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Linq;
using Agent.Data;
using Agent.Data.NHibernate;
using Agent.Helpers;
using Agent.Models;
using Agent.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Agent.Services.AgentBackends {



/// <summary>
/// This backend runs the Claude Code CLI in print mode with stream-json output, one process per
/// turn. It maps each event to stored chat messages and keeps the CLI session ID on the chat so
/// later turns can resume it.
/// </summary>
public class ClaudeCodeBackend : AgentBackendBase
{
    private bool _pendingEnglishRewrite;

    // Sticky: once a structured CLI event arrives the CLI has accepted the
    // protocol, so its stdout is no longer a reliable predictor of a failed
    // turn — e.g. a quota error surfaces as a "result" event that Claude Code
    // also writes bare to stdout. Dumping the buffer then leaks those internal
    // lines into the chat.
    private volatile bool _structuredEventSeen;

    protected override bool HasBuiltInSkillLoader => true;
    public override bool HasSkillInstructionChannel => true;
    /// <summary>
    /// The error buffer is shown only for a turn that was not stopped by this backend, and then
    /// only if the CLI never produced a structured event or it exited with a non-zero code. A clean
    /// exit after protocol output keeps the buffer hidden.
    /// </summary>
    protected override bool ShouldSurfaceErrorBuffer => !_stopRequested && (!_structuredEventSeen || _lastExitCode != 0);
    private bool _isFirstAssistantOutputInTurn = true;
    private readonly ClaudeAuthStore? _claudeAuthStore;

    // The agent's interactive-markup contract ends the TURN right after an
    // agent.form / agent.question control. Without an explicit instruction the
    // model often keeps going — answering the question itself or writing a
    // follow-up — and those later turns wipe the buttons the next reload would
    // show. Appended to the system prompt on every chat start.
    private const string InteractiveMarkupStopNotice =
        "IMPORTANT: After printing an <agent.form> block (or a bare " +
        "<agent.question>/<agent.button> control) you MUST end your response " +
        "immediately. The control is rendered to the user as an interactive " +
        "card and their answer arrives as the next message. Never answer the " +
        "question yourself, never print a fallback answer after the control, " +
        "and never continue working past it.";

    public ClaudeCodeBackend(int chatId, SettingsService settingsService, ChatService chatService, WorkspaceService workspaceService, ILogger<ClaudeCodeBackend> logger, IServiceScopeFactory scopeFactory, ModelService modelService, ClaudeAuthStore? claudeAuthStore = null, Agent.Services.Proxy.IProxyPortProvider? proxyPortProvider = null)
        : base(chatId, settingsService, chatService, workspaceService, logger, scopeFactory, modelService, proxyPortProvider)
    {
        _claudeAuthStore = claudeAuthStore;
        // Initialize session ID from database on startup
        LoadExistingSessionId();
    }

    public override async Task<string> SendMessageAsync(string message, bool planMode = false, bool thinkingMode = false, string? sessionId = null, string? model = null,
        System.Collections.Generic.List<ImageData>? images = null, Func<Task>? onMessageSavedToChat = null)
    {
        // Cancel any previous processing (but preserve extra metadata from previous session)
        if (_cancellationTokenSource != null)
        {
            // The old token is cancelled without waiting, then disposed. Stream handlers that
            // check the token stop accepting lines from the previous run.
            _ = _cancellationTokenSource.CancelAsync();
            _cancellationTokenSource.Dispose();
        }

        _cancellationTokenSource = new CancellationTokenSource();
        _stopRequested = false;
        SetProcessing(true);
        _requestStartTime = DateTime.UtcNow;
        _isFirstAssistantOutputInTurn = true;
        
        _logger.LogInformation("Request sent to Claude Code for chat {ChatId} at: {Timestamp}", ChatId, _requestStartTime.Value);

        // Get the Claude session ID for resumption
        string? externalSessionId = null;
        if (!string.IsNullOrEmpty(sessionId))
        {
            externalSessionId = GetSessionIdFromDatabase(sessionId);
        }
        else if (!string.IsNullOrEmpty(CurrentSessionId))
        {
            externalSessionId = GetSessionIdFromDatabase(CurrentSessionId);
        }

        // Clear error buffer BEFORE adding user message so only new process errors are captured
        ClearErrorBuffer();

        // If no workspace path is available, the CLI runs in the host's current directory.
        var workingDirectory = _workspaceService.GetWorkspacePath() ?? Directory.GetCurrentDirectory();
        var settings = _settingsService.GetAllSettings();
        // Prepare actual message to send with replaced commands and English language instruction using EXISTING settings
        string actualMessage = PrepareMessageWithModes(message, false, false, settings, images);

        // Add user message to chat immediately after clearing error buffer
        // Skip when resuming a session with no new prompt — the session already has the original message
        if (!string.IsNullOrEmpty(message) || sessionId == null)
        {
            var userContent = new UserInputMessageContent { Text = message! };

            // Serialize the user input as the raw JSON stored with the message
            var rawJson = System.Text.Json.JsonSerializer.Serialize(new
            {
                type = "user",
                message = new { content = new[] { new { type = "text", text = message } } }
            });

            // user input message has no usage, use helper to clarify
            var (inputTokens, outputTokens, cacheWriteTokens, cacheReadTokens) = ExtractTokenUsageFromRawJson(rawJson);

            var userMessage = new ChatMessage
            {
                ChatId = ChatId,
                Role = "user",
                MessageType = "userInput",
                Content = userContent,
                SessionId = sessionId!,
                Raw = rawJson,
                CreatedAt = DateTime.UtcNow,
            ProcessingTimeMs = 0, // User input messages have zero processing time
                // we must fill token values explicitely, because user menu depends on it — it consoder null values as missing report and will show a warning upon MessageType == ChatMessageType.Output
                InputTokens = inputTokens,
                OutputTokens = outputTokens,
                CacheWriteTokens = cacheWriteTokens,
                CacheReadTokens = cacheReadTokens
            };

            // Only the first 50 characters go to the log. A null message is logged as empty.
            _logger.LogInformation("Adding user message to chat {ChatId}: {Message}", ChatId, (message ?? "").Substring(0, Math.Min(50, (message ?? "").Length)));
            // With no real chat ID, the user message is neither stored nor raised, and the
            // callback is not kept.
            if (ChatId > 0)
            {
                _chatService.AddMessageToChat(userMessage, ChatId);
                _logger.LogInformation("User message added to chat {ChatId}", ChatId);
                
                // Trigger UI update immediately after user message is added to database
                RaiseMessage(userMessage);
                _logger.LogInformation("UI update triggered for user message in chat {ChatId}", ChatId);
                
                // IMPORTANT: Store callback for execution only after successful processing
                // User message will be saved to database, but sidebar update will wait for assistant response
                if (onMessageSavedToChat != null)
                {
                    _logger.LogInformation("Storing onMessageSavedToChat callback for chat {ChatId} to execute after successful processing", ChatId);
                    // The callback runs only after a successful turn. The start failure,
                    // cancellation and manual stop paths all clear it.
                    _onMessageSavedToChatCallback = onMessageSavedToChat;
                }
            }
        }
        else
        {
            _logger.LogInformation("Resuming session {SessionId} for chat {ChatId} without adding user message", sessionId, ChatId);
        }

        // Kill existing Claude process if it's running (for new messages only)
        if (_process != null && !_process.HasExited)
        {
            _logger.LogInformation("Killing existing Claude process for chat {ChatId} before starting new one", ChatId);
            // The stop flag is raised during the kill so the exit of the old process is not
            // reported as a failure. It is lowered again once the new process starts.
            _stopRequested = true;
            await KillAllClaudeProcessesAsync();
        }

        // Check if model is actually selected (use chat's model or fallback to selectedModel)
        var chatForModelCheck = _chatService.GetChatById(ChatId);
        var currentModel = chatForModelCheck?.Model;
        if (string.IsNullOrEmpty(currentModel))
        {
            // The setting is read synchronously with a blocking wait.
            currentModel = _settingsService.GetSettingAsync("selectedModel").GetAwaiter().GetResult()?.ToString();
        }
        // Both a non-empty model list and a chosen model are required. Otherwise an error message
        // is stored and no process is started.
        if (!_modelService.HasModels() || string.IsNullOrEmpty(currentModel))
        {
            SetProcessing(false);
            var errorMessage = "No model selected. Please select a model before sending a message.".Translate();
            var errorRawJson = System.Text.Json.JsonSerializer.Serialize(new { type = "error", message = errorMessage });

            // no API token data, use helper
            var (inputTokens, outputTokens, cacheWriteTokens, cacheReadTokens) = ExtractTokenUsageFromRawJson(errorRawJson);

            var errorChatMessage = new ChatMessage
            {
                ChatId = ChatId,
                Role = "assistant",
                MessageType = "error",
                Content = new ErrorContent { Message = errorMessage },
                SessionId = sessionId!,
                Raw = errorRawJson,
                CreatedAt = DateTime.UtcNow,
                // we must fill token values explicitely, because user menu depends on it — it consoder null values as missing report and will show a warning upon MessageType == ChatMessageType.Output
                InputTokens = inputTokens,
                OutputTokens = outputTokens,
                CacheWriteTokens = cacheWriteTokens,
                CacheReadTokens = cacheReadTokens
            };
            
            // Save error to chat if possible
            try
            {
                if (ChatId > 0)
                {
                    _chatService.AddMessageToChat(errorChatMessage, ChatId);
                }
            }
            catch (Exception ex)
            {
                _logger.LogException(ex, "Failed to save no-model error message to chat {ChatId}", ChatId);
            }
            
            // Notify handlers about the error via OnMessage
            RaiseMessage(errorChatMessage);
            
            return "No model selected";
        }

        var commandArgs = BuildCommandArgs(externalSessionId, model, workingDirectory);

        try
        {
            _process = await StartProcessAsync(commandArgs, workingDirectory);
            
            // Reset stop flag when process successfully starts
            _stopRequested = false;
            // This is reset per process. A structured event from the previous run must not hide
            // the error output of this one.
            _structuredEventSeen = false;
        }
        catch (Exception ex)
        {
            SetProcessing(false);
            var errorMessage = $"Failed to start Claude process\n\nError: {ex.Message}\n\nFull details:\n```\n{ex}\n```";

            var errorRawJson = System.Text.Json.JsonSerializer.Serialize(new { type = "error", message = ex.Message, stackTrace = ex.StackTrace });

            // no API token data, use helper
            var (inputTokens, outputTokens, cacheWriteTokens, cacheReadTokens) = ExtractTokenUsageFromRawJson(errorRawJson);

            var errorChatMessage = new ChatMessage
            {
                ChatId = ChatId,
                Role = "assistant",
                MessageType = "error",
                Content = new ErrorContent { Message = errorMessage + GetErrorBufferSnapshot() },
                SessionId = sessionId!,
                Raw = errorRawJson,
                CreatedAt = DateTime.UtcNow,
                // we must fill token values explicitely, because user menu depends on it — it consoder null values as missing report and will show a warning upon MessageType == ChatMessageType.Output
                InputTokens = inputTokens,
                OutputTokens = outputTokens,
                CacheWriteTokens = cacheWriteTokens,
                CacheReadTokens = cacheReadTokens
            };
            
            // Save error to chat if possible
            try
            {
                if (ChatId > 0)
                {
                    _chatService.AddMessageToChat(errorChatMessage, ChatId);
                }
            }
            catch (Exception saveEx)
            {
                _logger.LogException(saveEx, "Failed to save error message to chat {ChatId}", ChatId);
            }
            
            // Notify handlers about the error via OnMessage
            RaiseMessage(errorChatMessage);

            // IMPORTANT: Clear onMessageSavedToChatCallback since process failed to start
            // Otherwise sidebar will be updated with error message after 2 seconds
            if (_onMessageSavedToChatCallback != null)
            {
                _logger.LogWarning("Process failed to start for chat {ChatId}, clearing onMessageSavedToChat callback", ChatId);
                _onMessageSavedToChatCallback = null;
            }

            return "Failed to start Claude process: " + ex.Message;
        }

        try
        {
            await SendToProcessAsync(actualMessage);
            // The call returns only after the process exits. Output is handled line by line
            // through ProcessOutputLineAsync meanwhile.
            await _process.WaitForExitAsync();
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Message sending was cancelled for chat {ChatId}", ChatId);
            // Clear onMessageSavedToChatCallback when processing is cancelled
            // Sidebar update should only happen for completed processing, not cancelled
            if (_onMessageSavedToChatCallback != null)
            {
                _logger.LogWarning("Message sending cancelled for chat {ChatId}, clearing onMessageSavedToChat callback", ChatId);
                _onMessageSavedToChatCallback = null;
            }
            return "Message cancelled";
        }

        return "Message sent";
    }
    
    private string ReplaceMarkdownCommands(string message)
    {
        // Disabled - let Claude CLI natively parse markdown commands from System Prompt
        _logger.LogDebug("ReplaceMarkdownCommands called - skipping substitution");
        return message;
    }

    private string PrepareMessageWithModes(string message, bool planMode, bool thinkingMode, Dictionary<string, object> settings, System.Collections.Generic.List<ImageData>? images = null)
    {
        // First replace markdown commands
        string processedMessage = ReplaceMarkdownCommands(message);

        // Add image references if present
        if (images != null && images.Count > 0)
        {
            // Ensure we add a blank line after the message before images
            processedMessage += "\n\n";
            foreach (var img in images)
            {
                // Only image names are added to the prompt text, one per line, followed by a blank
                // line.
                processedMessage += $"[Image: {img.Name}]\n";
            }
            processedMessage += "\n";
        }

        // Enforce English language regardless of chat history language
        bool enforceEnglish = _settingsService.GetBoolSetting("enforceEnglishResponses", settings, false);
        if (enforceEnglish)
        {
            // This appends the same sentence that the English-rewrite relaunch sends as its whole
            // message.
            processedMessage += $"\n\nPlease reason and respond in English only";
        }

        return processedMessage;
    }

    protected override string[] BuildCommandArgs(string sessionId, string? model, string workingDirectory)
    {
        var args = new List<string>
        {
            "-p",  // print mode for non-interactive output
            "--output-format", "stream-json",
            "--verbose",
            "--dangerously-skip-permissions"
        };

        // "default" means no --model flag, which leaves the model choice to the CLI.
        if (!string.IsNullOrEmpty(model) && model != "default")
        {
            args.Add("--model");
            args.Add(model);
        }

        // Check if we should resume an existing session
        if (!string.IsNullOrEmpty(sessionId))
        {
            args.Add("--resume");
            args.Add(sessionId);
        }

        var skillLine = AgentBackendBase.BuildSkillInstructionLine(_chatService.GetChatById(ChatId)?.Skill, false);
        // The stop notice is always sent. The skill line is appended after a blank line only when
        // the chat has a skill.
        string systemPrompt = string.IsNullOrEmpty(skillLine)
            ? InteractiveMarkupStopNotice
            : InteractiveMarkupStopNotice + "\n\n" + skillLine;
        args.Add("--append-system-prompt");
        args.Add(systemPrompt);

        return args.ToArray();
    }

    public static bool IsBinaryPresent() => TryResolvePath(out _);

    internal static bool TryResolvePath(out string path)
    {
        var candidates = new List<string>();
        if (OperatingSystem.IsWindows())
        {
            var userProfile = Environment.GetEnvironmentVariable("USERPROFILE");
            if (!string.IsNullOrEmpty(userProfile))
                candidates.Add(Path.Combine(userProfile, ".local", "bin", "claude.exe"));
            candidates.Add("claude.cmd");
        }
        candidates.Add("claude");
        return BackendBinaryLocator.TryFind(BrandService.GetEnv("CLAUDE_PATH"), candidates, out path);
    }

    protected override string GetExecutablePath()
    {
        if (TryResolvePath(out var path)) return path;
        return OperatingSystem.IsWindows() ? "claude.cmd" : "claude";
    }
    
    public override async Task StopAsync(bool addStopErrorMessage = true)
    {
        _stopRequested = true;
        
        // Enhanced logging for debugging stuck processes
        _logger.LogInformation("StopAsync called for chat {ChatId}. Process exists: {ProcessExists}, HasExited: {HasExited}, Processing: {IsProcessing}", 
            ChatId, _process != null, _process?.HasExited ?? true, IsProcessing);
        
        // Cancel all pending operations to prevent hanging tasks
        if (_cancellationTokenSource != null)
        {
            _logger.LogInformation("Cancelling pending operations for chat {ChatId}...", ChatId);
            _ = _cancellationTokenSource.CancelAsync();
            // The token is nulled after disposal, so later cancellation checks see no token
            // instead of a disposed one.
            _cancellationTokenSource.Dispose();
            _cancellationTokenSource = null;
        }
        
        // Ultimate approach: kill ALL Claude processes to ensure cleanup
        await KillAllClaudeProcessesAsync();

        if (addStopErrorMessage)
        {
            var stopMessage = "Claude Code was manually stopped".Translate();
            var rawJson = System.Text.Json.JsonSerializer.Serialize(new { type = "error", message = stopMessage });

            // no API token data, use helper
            var (inputTokens, outputTokens, cacheWriteTokens, cacheReadTokens) = ExtractTokenUsageFromRawJson(rawJson);

            var stopErrorMessage = new ChatMessage
            {
                ChatId = ChatId,
                Role = "assistant",
                MessageType = "error",
                Content = new ErrorContent { Message = stopMessage },
                SessionId = CurrentSessionId,
                Raw = rawJson,
                CreatedAt = DateTime.UtcNow,
                InputTokens = inputTokens,
                OutputTokens = outputTokens,
                CacheWriteTokens = cacheWriteTokens,
                CacheReadTokens = cacheReadTokens
            };
            
            try
            {
                if (ChatId > 0)
                {
                    _chatService.AddMessageToChat(stopErrorMessage, ChatId);
                    _logger.LogInformation("Error message saved to chat {ChatId}", ChatId);
                    
                    // Save chat as markdown for SubAgents (Fire & Forget)
                    // Note: For manual stops we save the markdown since the process was manually interrupted
                    try
                    {
                        // The markdown file is written only for manual stops that store a stop
                        // message. Quiet internal stops skip it.
                        _chatService.SaveChatAsMarkdown(ChatId);
                        _logger.LogInformation("Chat {ChatId} saved as markdown after manual stop", ChatId);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to save chat {ChatId} as markdown after manual stop", ChatId);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogException(ex, "Failed to save manual stop error message to chat {ChatId}", ChatId);
            }
            
            RaiseMessage(stopErrorMessage);
        }

        // The short pause lets the stream readers see the cancelled token before the process
        // reference is cleared.
        await Task.Delay(100);     // minimal pause

        // The reference is cleared only after the kill, so KillAllClaudeProcessesAsync can still
        // read the PID.
        _process = null;         // clear process reference
        SetProcessing(false);

        // IMPORTANT: Manual stop should clear pending onMessageSavedToChatCallback
        // Sidebar update should only happen for completed processing, not manual stops
        if (_onMessageSavedToChatCallback != null)
        {
            _logger.LogWarning("Processing manually stopped for chat {ChatId}, clearing onMessageSavedToChat callback", ChatId);
            _onMessageSavedToChatCallback = null;
        }

        _logger.LogInformation("StopAsync completed for chat {ChatId}. Final state - Processing: {IsProcessing}, Process exists: {ProcessExists}", 
            ChatId, IsProcessing, _process != null);
    }

    protected override void ConfigureEnvironment(ProcessStartInfo startInfo)
    {

        // Ensure proper encoding for international characters and use English locale
        startInfo.Environment["PYTHONIOENCODING"] = "utf-8";
        startInfo.Environment["LANG"] = "en_US.UTF-8";
        startInfo.Environment["LC_ALL"] = "en_US.UTF-8";

        // Set environment variables from model for Claude Code
        var chat = _chatService.GetChatById(ChatId);
        var modelName = chat?.Model;
        if (string.IsNullOrEmpty(modelName))
        {
            modelName = _settingsService.GetSettingAsync("selectedModel").GetAwaiter().GetResult()?.ToString();
        }
        // Chat model first, then the selectedModel setting, then "default". The string is never
        // empty here, so the resolve below always runs.
        modelName ??= "default";

        // Resolve variables with proxy override for Claude Code backend

        string proxyType = "direct";
        var proxyAuthMode = string.Empty;
        if (!string.IsNullOrEmpty(modelName))
        {
            try
            {
                var resolved = _modelService.ResolveVariables(modelName);

                // Set environment variables from resolved variables
                foreach (var kvp in resolved)
                {
                    startInfo.Environment[kvp.Key] = kvp.Value;
                    _logger.LogDebug("Set environment variable {Key} from model {ModelName} for chat {ChatId}", kvp.Key, modelName, ChatId);
                }

                // Get PROXY_TYPE to determine if proxy should be used
                var proxyTypeKey = "AGENT_PROXY_TYPE";
                resolved.TryGetValue(proxyTypeKey, out var proxyTypeResolved);
                if (!string.IsNullOrEmpty(proxyTypeResolved))
                {
                    // A missing or empty PROXY_TYPE keeps "direct", which means no proxy URL is
                    // written.
                    proxyType = proxyTypeResolved.ToLowerInvariant();
                }
                // The auth mode is compared in trimmed lower case, so " Claude " selects the
                // subscription login path.
                proxyAuthMode = (resolved.GetValueOrDefault("ANTHROPIC_AUTH", string.Empty) ?? string.Empty).Trim().ToLowerInvariant();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to load model {ModelName} for chat {ChatId}", modelName, ChatId);
            }
        }

        // Add the host's environment variables to the Claude process without overriding the ones set above
        var envVars = Environment.GetEnvironmentVariables();
        foreach (System.Collections.DictionaryEntry env in envVars)
        {
            var key = env.Key as string;
            var value = env.Value as string;
            if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
            {
                // TryAdd never overwrites a key. The model's resolved variables and the locale
                // settings above take precedence over the same keys from the host.
                startInfo.Environment.TryAdd(key, value);
            }
        }

        // "claude" mode: strip API key and base URL so Claude Code falls back to its own auth
        // (subscription OAuth login).
        if (proxyAuthMode == "claude")
        {
            // Only strip the API key when Claude auth is actually available; otherwise
            // log a warning and keep the API key path.
            bool hasAlternativeAuth = _claudeAuthStore?.IsAuthAvailable() ?? false;
            if (hasAlternativeAuth)
            {
                startInfo.Environment.Remove("ANTHROPIC_API_KEY");
                startInfo.Environment.Remove("ANTHROPIC_AUTH_TOKEN");
                startInfo.Environment.Remove("ANTHROPIC_BASE_URL");
                _logger.LogInformation("[Chat {ChatId}] Claude auth: claude (subscription OAuth login)", ChatId);
            }
            else
            {
                // Without a stored login, the API key and base URL are kept, so the request still
                // has credentials.
                _logger.LogWarning("[Chat {ChatId}] ANTHROPIC_AUTH=claude but no Claude login found in ~/.claude/.credentials.json; falling back to the API-key path", ChatId);
            }
        }

        // Only set ANTHROPIC_BASE_URL when proxy is actually enabled (not "direct")
        if (_proxyPortProvider != null)
        {
            if (_proxyPortProvider.Port.HasValue && proxyType != "direct")
            {
                var baseUrl = $"http://127.0.0.1:{_proxyPortProvider.Port.Value}/{modelName}/{ChatId}";
                startInfo.Environment["ANTHROPIC_BASE_URL"] = baseUrl;
                _logger.LogInformation("Set ANTHROPIC_BASE_URL to proxy URL for chat {ChatId}: {ProxyUrl} (proxy type: {ProxyType})", ChatId, baseUrl, proxyType);
                // This return skips the "direct" log below. That log is reached only when no proxy
                // URL was set.
                return;
            }
        }

        // Don't set ANTHROPIC_BASE_URL when PROXY_TYPE=direct
        if (proxyType == "direct")
        {
            _logger.LogInformation("Proxy bypassed for chat {ChatId} (proxy type: direct)", ChatId);
        }
    }

    protected override async Task ProcessOutputLineAsync(JsonElement jsonData, string raw)        
    {
        try
        {
            // Check if cancellation was requested - ignore all data after cancellation
            if (_cancellationTokenSource?.Token.IsCancellationRequested == true)
            {
                _logger.LogInformation("Message processing cancelled for chat {ChatId} - ignoring incoming data", ChatId);
                return;
            }

            string rawJson = raw;
            
            if (!jsonData.TryGetProperty("type", out var typeElement))
            {
                _logger.LogWarning("JSON message missing 'type' property for chat {ChatId}: {RawJson}", ChatId, rawJson);
                return;
            }
            
            string? messageType = typeElement.GetString();
            if (string.IsNullOrEmpty(messageType))
            {
                _logger.LogWarning("JSON message has null or empty 'type' property for chat {ChatId}: {RawJson}", ChatId, rawJson);
                return;
            }

            // A structured event arrived — the CLI is speaking the protocol, so
            // any stdout it still emits as raw lines is protocol/log noise.
            _structuredEventSeen = true;

            switch (messageType)
            {
                case "user":
                    // User messages come as containers, process them directly
                    ProcessUserMessage(jsonData, rawJson);
                    break;
                    
                case "result":
                    ProcessResultMessage(jsonData, rawJson);
                    break;
                    
                case "permission":
                    ProcessPermissionMessage(jsonData, rawJson);
                    break;

            case "system":
                ProcessSystemMessage(jsonData, rawJson);
                break;

            case "assistant":
                await ProcessAssistantMessageAsync(jsonData, rawJson);
                break;

                default:
                    _logger.LogWarning("Unknown message type for chat {ChatId}: {Type}, RawJson: {RawJson}", ChatId, messageType, rawJson);
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unhandled error in ProcessOutputLineAsync for chat {ChatId}", ChatId);
        }
    }

    private void ProcessSystemMessage(JsonElement jsonData, string rawJson)
    {
        // System messages can have subtype: "init", "compact_boundary", etc.
        if (jsonData.TryGetProperty("subtype", out var subtypeElement))
        {
            var subtype = subtypeElement.GetString();
            if (subtype == "init")
            {
                // Capture session ID from init message
                if (jsonData.TryGetProperty("session_id", out var sessionIdElement))
                {
                    string? sessionId = sessionIdElement.GetString();
                    if (!string.IsNullOrEmpty(sessionId))
                    {
                        // The field is set before any store write. Even if the database update
                        // fails, the next SendMessageAsync resumes this session.
                        _currentSessionId = sessionId;
                        UpdateCurrentChatSessionId(sessionId);
                        RaiseSessionIdChanged();
                        _logger.LogInformation("Updated session ID for chat {ChatId} from Claude Code init: {SessionId}", ChatId, CurrentSessionId);
                        
                        // Update the session ID in the database immediately when captured
                        if (ChatId > 0)
                        {
                            var chat = _chatService.GetChatById(ChatId);
                            if (chat != null)
                            {
                                _chatService.UpdateChatSessionId(chat.Id, sessionId);
                                _logger.LogInformation("Updated chat session ID for chat {ChatId} to {SessionId}", chat.Id, sessionId);
                            }
                        }
                    }
                }
                
                // Send system message to UI via RaiseMessage to be saved
                var sessionInfo = new SessionInfoContent
                {
                    SessionId = CurrentSessionId ?? string.Empty,
                    Tools = GetToolsFromJson(jsonData)
                };

                var (inputTokens, outputTokens, cacheWriteTokens, cacheReadTokens) = ExtractTokenUsageFromRawJson(rawJson);

                var systemMessage = new ChatMessage
                {
                    ChatId = ChatId,
                    Role = "assistant",
                    MessageType = "sessionInfo",
                    Content = sessionInfo,
                    SessionId = CurrentSessionId,
                    Raw = rawJson,
                    CreatedAt = DateTime.UtcNow,
                     // we must fill token values explicitely, because user menu depends on it — it consoder null values as missing report and will show a warning upon MessageType == ChatMessageType.Output
                    InputTokens = inputTokens,
                    OutputTokens = outputTokens,
                    CacheWriteTokens = cacheWriteTokens,
                    CacheReadTokens = cacheReadTokens
                };

                // Save to chat first
                try
                {
                    if (ChatId > 0)
                    {
                        _chatService.AddMessageToChat(systemMessage, ChatId);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogException(ex, "Failed to save session info message to chat {ChatId}", ChatId);
                }
                
                // Trigger OnMessage handlers for UI update and Telegram processing
                RaiseMessage(systemMessage);
            }
        }
    }
    
    private async Task ProcessAssistantMessageAsync(JsonElement jsonData, string rawJson)
    {
        // Check if cancellation was requested - ignore all data after cancellation
        if (_cancellationTokenSource?.Token.IsCancellationRequested == true)
        {
            _logger.LogInformation("Assistant message processing cancelled for chat {ChatId} - ignoring incoming data", ChatId);
            return;
        }

        // Process the full assistant message content
        if (jsonData.TryGetProperty("message", out var messageElement))
        {
            var assistantContent = new AssistantMessageContent();

            // Extract usage information from message if available
            if (messageElement.TryGetProperty("usage", out var usageElement))
            {
                var usageJson = usageElement.GetRawText();
                assistantContent.Usage = System.Text.Json.JsonSerializer.Deserialize<UsageInfoContent>(usageJson);
            }

            // Check if full content contains a text or thinking block
            bool isLargeContent = false;
            if (messageElement.TryGetProperty("content", out var fullContentElement))
            {
                // EnumerateArray throws if "content" is not an array. The exception is caught in
                // ProcessOutputLineAsync and the whole event is dropped.
                foreach (var block in fullContentElement.EnumerateArray())
                {
                    if (block.TryGetProperty("type", out var bTypeElement))
                    {
                        string bType = bTypeElement.GetString() ?? "";
                        if (bType == "text" || bType == "thinking")
                        {
                            // Any text or thinking block means an "output" message will be
                            // written. Without one, the tokens go to the last tool use instead.
                            isLargeContent = true;
                            break;
                        }
                    }
                }
            }

            // Each assistant message in a turn carries its own equal usage block; only the turn's
            // first one feeds the per-turn running total, later ones land with zero tokens.
            bool isFirstOutputOfTurn = _isFirstAssistantOutputInTurn;
            // The flag is consumed before any block is processed, so only one assistant event per
            // turn can ever carry the usage totals. It is set back to true only by a "user" event
            // or a new SendMessageAsync.
            _isFirstAssistantOutputInTurn = false;

            // Extract tokens if this is the first assistant output in a user's turn
            int turnInputTokens = 0;
            int turnOutputTokens = 0;
            int turnCacheWriteTokens = 0;
            int turnCacheReadTokens = 0;

            if (isFirstOutputOfTurn)
            {
                (turnInputTokens, turnOutputTokens, turnCacheWriteTokens, turnCacheReadTokens) = ExtractTokenUsageFromRawJson(rawJson);
            }

            // Track the last message we inserted
            ChatMessage? lastInsertedMessage = null;

            // Process all blocks in a single pass to keep their order
            if (messageElement.TryGetProperty("content", out var contents))
            {
                foreach (var messageContent in contents.EnumerateArray())
                {
                    if (messageContent.TryGetProperty("type", out var typeElement))
                    {
                        string contentType = typeElement.GetString() ?? "";

                        switch (contentType)
                        {
                            case "text":
                                // If an event has several text blocks, the last one wins, because
                                // the content is assigned and not appended.
                                assistantContent.Content = messageContent.GetProperty("text").GetString() ?? string.Empty;
                                break;

                            case "thinking":
                                assistantContent.Thinking = messageContent.GetProperty("thinking").GetString();
                                break;

                            case "tool_use":
                                // Extract tool use and save as separate ChatMessage
                                var inputJson = messageContent.GetProperty("input").GetRawText();
                                var parsedInput = ParseToolInput(inputJson);
                                
                                var toolUse = new ToolUseContent
                                {
                                    Name = messageContent.GetProperty("name").GetString() ?? string.Empty,
                                    Input = parsedInput,
                                    ToolUseId = messageContent.GetProperty("id").GetString() ?? string.Empty
                                };
                                
                                assistantContent.ToolUses.Add(toolUse);
                                
                                // Calculate processing time for tool use message
                                long toolUseProcessingTime = 0;
                                if (_requestStartTime.HasValue)
                                {
                                    var toolUseTime = DateTime.UtcNow - _requestStartTime.Value;
                                    toolUseProcessingTime = (long)toolUseTime.TotalMilliseconds;
                                    // The start time moves forward after each segment, so each
                                    // message records only its own share of the time. For example,
                                    // a tool use 3 s after the request and an output 5 s after it
                                    // get 3000 ms and 2000 ms.
                                    _requestStartTime = DateTime.UtcNow; // Reset for next segment
                                }
                                
                                // Create separate message for tool use
                                var toolUseMessage = new ChatMessage
                                {
                                    ChatId = ChatId,
                                    Role = "assistant",
                                    MessageType = "toolUse",
                                    Content = toolUse,
                                    SessionId = CurrentSessionId,
                                    Raw = rawJson,
                                    CreatedAt = DateTime.UtcNow,
                                    ProcessingTimeMs = (int)toolUseProcessingTime,
                                    InputTokens = 0,
                                    OutputTokens = 0,
                                    CacheWriteTokens = 0,
                                    CacheReadTokens = 0
                                };
                                
                                // Save to chat if possible
                                try
                                {
                                    if (ChatId > 0)
                                    {
                                        _chatService.AddMessageToChat(toolUseMessage, ChatId);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogException(ex, "Failed to save tool use message to chat {ChatId}", ChatId);
                                }

                                lastInsertedMessage = toolUseMessage;
                                
                                // Trigger OnMessage handlers for UI update
                                RaiseMessage(toolUseMessage);
                                
                                // Stop process immediately if AskUserQuestion tool detected
                                if (toolUse.Name == "AskUserQuestion")
                                {
                                    _logger.LogInformation("AskUserQuestion tool use detected for chat {ChatId}, stopping process immediately", ChatId);

                                    // Stopping without an error message ends the turn right at the
                                    // question. The return also skips any remaining blocks and the
                                    // output message for this event.
                                    await StopAsync(addStopErrorMessage: false);
                                    return;
                                }

                                break;
                        }
                    }
                }
            }

            // A first output made only of tool calls carries the turn's tokens on its last tool-use message
            if (!isLargeContent && lastInsertedMessage != null && isFirstOutputOfTurn)
            {
                lastInsertedMessage.InputTokens = turnInputTokens;
                lastInsertedMessage.OutputTokens = turnOutputTokens;
                lastInsertedMessage.CacheWriteTokens = turnCacheWriteTokens;
                lastInsertedMessage.CacheReadTokens = turnCacheReadTokens;
                _chatService.UpdateMessageTokens(lastInsertedMessage, ChatId);
                RaiseMessage(lastInsertedMessage);
                return;
            }

            if (!isFirstOutputOfTurn)
            {
                // Later assistant events repeat the turn's usage block. Clearing it keeps the
                // stored content from counting those tokens a second time, to match the zero token
                // fields.
                assistantContent.Usage = null;
            }

            long outputProcessingTime = 0;
            if (_requestStartTime.HasValue)
            {
                var outputTime = DateTime.UtcNow - _requestStartTime.Value;
                outputProcessingTime = (long)outputTime.TotalMilliseconds;
                _requestStartTime = DateTime.UtcNow; // Reset for next segment
            }

            var output = new ChatMessage
            {
                ChatId = ChatId,
                Role = "assistant",
                MessageType = "output",
                Content = assistantContent,
                SessionId = CurrentSessionId,
                Raw = rawJson,
                CreatedAt = DateTime.UtcNow,
                ProcessingTimeMs = (int)outputProcessingTime,
                InputTokens = turnInputTokens,
                OutputTokens = turnOutputTokens,
                CacheWriteTokens = turnCacheWriteTokens,
                CacheReadTokens = turnCacheReadTokens
            };

            // English-only rewrite: when a response contains Chinese, stop the CLI and
            // relaunch with an English instruction; the next response is accepted as-is.
            var settings = _settingsService.GetAllSettings();
            var enforceEnglish = _settingsService.GetBoolSetting("enforceEnglishResponses", settings, false);
            if (enforceEnglish && !string.IsNullOrEmpty(assistantContent.Content))
            {
                // Once a rewrite has been requested, the next non-empty answer is accepted in any
                // language. This stops an endless stop-and-relaunch loop when the model keeps
                // answering in Chinese.
                if (_pendingEnglishRewrite)
                {
                    _logger.LogInformation("English rewrite received for chat {ChatId}, accepting as-is", ChatId);
                    _pendingEnglishRewrite = false;
                }
                else if (Agent.Helpers.MessageHelpers.ContainsChineseCharacters(assistantContent.Content!))
                {
                    _logger.LogInformation("Chinese detected in response for chat {ChatId}, stopping process for rewrite", ChatId);
                    _pendingEnglishRewrite = true;

                    // Save an English message as violation marker (BEFORE stopping process)
                    var translatingMessage = new ChatMessage
                    {
                        ChatId = ChatId,
                        Role = "assistant",
                        MessageType = "output",
                        Content = new AssistantMessageContent { Content = "[Translating to English...]" },
                        SessionId = CurrentSessionId,
                        CreatedAt = DateTime.UtcNow
                    };

                    if (ChatId > 0)
                    {
                        try
                        {
                            _chatService.AddMessageToChat(translatingMessage, ChatId);
                        }
                        catch (Exception saveEx)
                        {
                            _logger.LogException(saveEx, "Failed to save translating message to chat {ChatId}", ChatId);
                        }
                    }

                    RaiseMessage(translatingMessage);

                    // The process is stopped before the relaunch so SendMessageAsync starts a
                    // fresh process instead of killing the current one mid-read. The relaunch is
                    // fire-and-forget, and its message is non-empty, so it is stored as a visible
                    // user message.
                    await StopAsync(addStopErrorMessage: false);
                    _logger.LogInformation("Re-launching chat with English rewrite message for chat {ChatId}", ChatId);
                    // CurrentSessionId is passed so the relaunch resumes the same CLI session,
                    // which still holds the Chinese answer it is asked to redo.
                    _ = SendMessageAsync(
                        message: "Please reason and respond in English only",
                        planMode: false,
                        thinkingMode: false,
                        sessionId: CurrentSessionId);
                    return;
                }
            }

            // Save assistant message to database
            try
            {
                if (ChatId > 0)
                {
                    _chatService.AddMessageToChat(output, ChatId);
                }
            }
            catch (Exception ex)
            {
                _logger.LogException(ex, "Failed to save assistant message to chat {ChatId}", ChatId);
            }

            // Trigger OnMessage handlers for UI update and Telegram processing
            RaiseMessage(output);
        }
    }
    
    private void ProcessUserMessage(JsonElement jsonData, string rawJson)
    {
        // New user turn — arm token attachment for the next first assistant output
        _isFirstAssistantOutputInTurn = true;

        // Check if cancellation was requested - ignore all data after cancellation
        if (_cancellationTokenSource?.Token.IsCancellationRequested == true)
        {
            _logger.LogInformation("User message processing cancelled for chat {ChatId} - ignoring incoming data", ChatId);
            return;
        }
        
        // Handle tool_result messages - check if inside message object
        if (!jsonData.TryGetProperty("message", out var messageElement))
        {
            return;
        }
        
        // Check if this user message contains a tool_result
        if (messageElement.TryGetProperty("content", out var contentElement))
        {
            foreach (var content in contentElement.EnumerateArray())
            {
                if (content.TryGetProperty("type", out var contentType) && 
                    contentType.GetString() == "tool_result")
                {
                    string textContent;
                    try
                    {
                        if (!content.TryGetProperty("content", out var contentProp))
                        {
                            textContent = string.Empty;
                        }
                        else if (contentProp.ValueKind == JsonValueKind.String)
                        {
                            textContent = contentProp.GetString() ?? string.Empty;
                        }
                        else if (contentProp.ValueKind == JsonValueKind.Array)
                        {
                            var textParts = new List<string>();
                            foreach (var item in contentProp.EnumerateArray())
                            {
                                try
                                {
                                    if (item.TryGetProperty("type", out var itemType) && 
                                        itemType.GetString() == "text")
                                    {
                                        if (item.TryGetProperty("text", out var textProp))
                                        {
                                            textParts.Add(textProp.GetString() ?? string.Empty);
                                        }
                                    }
                                }
                                catch (Exception safeEx)
                                {
                                    _logger.LogWarning(safeEx, "Error processing tool_result content array item for chat {ChatId}", ChatId);
                                }
                            }
                            // Text parts are joined with no separator. For example, "ab" and "cd"
                            // become "abcd".
                            textContent = string.Join("", textParts);
                        }
                        else
                        {
                            // Any other value kind, such as an object or a number, is stored as
                            // its raw JSON text.
                            textContent = contentProp.GetRawText();
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error processing tool_result content for chat {ChatId}", ChatId);
                        textContent = "[Error processing tool result content]";
                    }
                    
                    var toolResult = new ToolResultContent
                    {
                        Content = textContent,
                        IsError = content.TryGetProperty("is_error", out var isErrorProp) && isErrorProp.GetBoolean(),
                        ToolUseId = content.GetProperty("tool_use_id").GetString() ?? string.Empty
                    };
                    
                    // Look up toolUse message in database instead of memory cache
                    ChatMessage? toolUseMessage = ChatId > 0
                        ? _chatService.GetChatWithMessages(ChatId)?.Messages.LastOrDefault(m => m.MessageType == "toolUse")
                        : null;
                    if (toolUseMessage != null)
                    {
                        try
                        {
                            var toolUseContent = toolUseMessage.Content as ToolUseContent;
                            toolResult.ToolName = toolUseContent?.Name ?? string.Empty;
                        }
                        catch
                        {
                            toolResult.ToolName = string.Empty;
                        }
                    }
                    
                    // Calculate new processing time for tool result message
                    long toolResultProcessingTime = 0;
                    if (_requestStartTime.HasValue)
                    {
                        var toolResultTime = DateTime.UtcNow - _requestStartTime.Value;
                        toolResultProcessingTime = (long)toolResultTime.TotalMilliseconds;
                        _requestStartTime = DateTime.UtcNow; // Reset for next segment
                    }

                    // Extract tokens and create message for toolResult
                    var (inputTokens, outputTokens, cacheWriteTokens, cacheReadTokens) = ExtractTokenUsageFromRawJson(rawJson);

                    var toolResultMessage = new ChatMessage
                    {
                        ChatId = ChatId,
                        Role = "assistant",
                        MessageType = "toolResult",
                        Content = toolResult,
                        SessionId = CurrentSessionId,
                        Raw = rawJson,
                        CreatedAt = DateTime.UtcNow,
                        ProcessingTimeMs = (int)toolResultProcessingTime,
                        InputTokens = inputTokens,
                        OutputTokens = outputTokens,
                        CacheWriteTokens = cacheWriteTokens,
                        CacheReadTokens = cacheReadTokens
                    };
                    
                    // Save to chat if possible
                    if (ChatId > 0)
                    {
                        // This save has no try/catch. An exception here is caught by
                        // ProcessOutputLineAsync, which then skips the rest of this event.
                        _chatService.AddMessageToChat(toolResultMessage, ChatId);
                    }

                    // Trigger OnMessage handlers for UI update
                    RaiseMessage(toolResultMessage);
                }
            }
        }
    }
    
    private void ProcessResultMessage(JsonElement jsonData, string rawJson)
    {
        // Check if cancellation was requested - ignore all data after cancellation
        if (_cancellationTokenSource?.Token.IsCancellationRequested == true)
        {
            _logger.LogInformation("Result message processing cancelled for chat {ChatId} - ignoring incoming data", ChatId);
            return;
        }
        
        // Handle success subtype
        if (jsonData.TryGetProperty("subtype", out var subtype) && subtype.GetString() == "success")
        {
            // Check for interactive tools that trigger tool_deferred
            if (jsonData.TryGetProperty("stop_reason", out var stopReason) && stopReason.GetString() == "tool_deferred")
            {
                _logger.LogInformation("Tool deferred detected for chat {ChatId}", ChatId);
                // Listeners are notified only when the deferred tool is named. A bare
                // "tool_deferred" stop reason is only logged.
                if (jsonData.TryGetProperty("deferred_tool_use", out var deferredTool))
                {
                    _logger.LogInformation("Deferred tool: {DeferredTool}", deferredTool.GetRawText());
                    // Notify listeners that the tool was deferred
                    RaiseDeferredTool(CurrentSessionId);
                }
            }
            
            // Update session ID and save chat after successful completion
            var chat = ChatId > 0 ? _chatService.GetChatById(ChatId) : null;
            
            // Capture session_id from result
            if (jsonData.TryGetProperty("session_id", out var sessionId))
            {
                string? newSessionId = sessionId.GetString();
                if (!string.IsNullOrEmpty(newSessionId))
                {
                    // Both the init event and the success result can carry a session ID. The later
                    // one wins, which also follows a session that the CLI changed mid-run.
                    _currentSessionId = newSessionId;
                    UpdateCurrentChatSessionId(newSessionId);
                    RaiseSessionIdChanged();
                    if (chat != null)
                    {
                        _chatService.UpdateChatSessionId(chat.Id, newSessionId);
                    }
                }
            }
            
            // Reset requestStartTime to prevent old time accumulation
            _requestStartTime = null;
            _logger.LogInformation("Request completed for chat {ChatId}, reset processing time tracking", ChatId);
        }
    }
    
    
    private List<string> GetToolsFromJson(JsonElement jsonData)
    {
        var tools = new List<string>();
        if (jsonData.TryGetProperty("tools", out var toolsElement))
        {
            foreach (var tool in toolsElement.EnumerateArray())
            {
                // Non-string tool entries become empty strings, so their positions are kept.
                tools.Add(tool.GetString() ?? string.Empty);
            }
        }
        return tools;
    }

    private void ProcessPermissionMessage(JsonElement jsonData, string rawJson)
    {
        // Handle permission requests from Claude Code
        if (jsonData.TryGetProperty("subtype", out var subtype) && subtype.GetString() == "request")
        {
            // Create permission request object
            var permissionRequest = new PermissionRequestContent
            {
                Id = jsonData.TryGetProperty("id", out var id) ? id.GetString() ?? Guid.NewGuid().ToString() : Guid.NewGuid().ToString(),
                Tool = jsonData.TryGetProperty("tool", out var tool) ? tool.GetString() ?? string.Empty : string.Empty,
                Input = jsonData.TryGetProperty("input", out var input) ? System.Text.Json.JsonSerializer.Deserialize<object>(input.GetRawText()) : new object(),
                Pattern = jsonData.TryGetProperty("pattern", out var pattern) ? pattern.GetString() : null,
                Timestamp = DateTime.UtcNow
            };
            
            // Trigger permission request event
            RaisePermissionRequest(permissionRequest);
        }
    }
    
    private Dictionary<string, object> ParseToolInput(string inputJson)
    {
        try
        {
            // First try parsing as dictionary
            try
            {
                // A JSON object becomes the dictionary itself. An array or a scalar throws
                // JsonException and falls through to be wrapped under the key "input".
                var dict = JsonSerializer.Deserialize<Dictionary<string, object>>(inputJson);
                if (dict != null)
                {
                    return dict;
                }
            }
            catch (JsonException)
            {
            }

            // If dictionary parsing fails, try parsing as any JSON object
            var obj = JsonSerializer.Deserialize<object>(inputJson);
            // Literal JSON null also lands here, because the dictionary parse returns null. It is
            // stored as "input" with a null value.
            return new Dictionary<string, object> { { "input", obj! } };
        }
        catch (Exception ex)
        {
            _logger.LogException(ex, "Failed to parse tool input for chat {ChatId}, returning original", ChatId);
            // If even the generic parse fails, the raw input text is kept under "input", so no
            // tool use loses its arguments.
            return new Dictionary<string, object> { { "input", inputJson } };
        }
    }
    
    
    private string? GetSessionIdFromDatabase(string sessionId)
    {
        if (string.IsNullOrEmpty(sessionId))
            return null;
            
        // Check for "null" and "undefined" strings which are stored in DB from previous errors
        if (sessionId == "null" || sessionId == "undefined" || sessionId.Trim().Length < 3)
            return null;
            
        var (context, scope) = CreateContext();
        using (scope)
        {
            // The ID is returned only if some chat row stores it. An ID that is not in the
            // database yields null, so the CLI starts a new session instead of resuming.
            var chat = context.Chats.FirstOrDefault(c => c.SessionId == sessionId);
            // Return the actual stored session ID from database, not the input parameter
            return chat?.SessionId;
        }
    }
    
    private void UpdateCurrentChatSessionId(string sessionId)
    {
        // Prevent invalid session IDs or artificial nonce strings
        if (string.IsNullOrEmpty(sessionId) || sessionId == "null" || sessionId == "undefined" || sessionId.Trim().Length < 3)
        {
            _logger.LogWarning("Rejecting invalid or artificial session ID: {SessionId}", sessionId);
            return;
        }

        if (ChatId > 0)
        {
            // Use a fresh context
            var (context, scope) = CreateContext();
            using (scope)
            {
                // Simple update - just find and update the chat by ID
                var chat = context.Find<Chat>(ChatId);
                if (chat != null)
                {
                    chat.SessionId = sessionId;
                    chat.UpdatedAt = DateTime.UtcNow;
                    context.SaveChanges();
                    _logger.LogInformation("Updated session ID for chat {ChatId} to {SessionId}", ChatId, sessionId);
                }
            }
        }
    }
    
    private void LoadExistingSessionId()
    {
        try
        {
            var chat = _chatService.GetChatById(ChatId);
            if (chat != null && !string.IsNullOrEmpty(chat.SessionId))
            {
                    // The stored session ID becomes the default resume target when
                    // SendMessageAsync gets no session ID.
                    _currentSessionId = chat.SessionId;
                _logger.LogInformation("Loaded existing session ID for chat {ChatId}: {SessionId}", ChatId, CurrentSessionId);
            }
            else
            {
                _logger.LogInformation("No existing session ID found for chat {ChatId}", ChatId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load existing session ID for chat {ChatId}", ChatId);
        }
    }
    

    

    
    private (CodeDbContext Context, IServiceScope Scope) CreateContext()
    {
        // The caller owns the scope and must dispose it. The context lives only as long as the
        // scope does.
        var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<CodeDbContext>();
        return (context, scope);
    }
    
    private async Task KillAllClaudeProcessesAsync()
    {
        _logger.LogInformation("Starting Claude process cleanup for chat {ChatId}...", ChatId);
        
        // First, try to kill the main process and its entire process tree
        int? mainProcessId = null;
        if (_process != null && !_process.HasExited)
        {
            try
            {
                mainProcessId = _process.Id;
                // The PID is captured before the kill, because it cannot be read once the process
                // is gone.
                _logger.LogInformation($"Killing main Claude process for chat {ChatId} (PID: {mainProcessId})");
                // Killing the whole tree also ends the shell and node processes that the CLI
                // launched.
                _process.Kill(entireProcessTree: true);
                
                // Give it a moment to fully terminate and clean up
                await Task.Delay(200);
            }
            catch (Exception ex)
            {
                _logger.LogException(ex, "Error killing main Claude process for chat {ChatId}", ChatId);
            }
        }
        else if (_process != null && _process.HasExited)
        {
            _logger.LogInformation("Main Claude process for chat {ChatId} has already exited (PID: {ProcessId}, Exit code: {ExitCode})", ChatId, _process.Id, _process.ExitCode);
        }
        else
        {
            _logger.LogWarning("No Claude process reference available for chat {ChatId}", ChatId);
        }

        // On Windows, also kill any child processes that might have been spawned
        if (Environment.OSVersion.Platform == PlatformID.Win32NT && mainProcessId.HasValue)
        {
            try
            {
                _logger.LogInformation("Searching for child processes of Claude process for chat {ChatId} (PID: {ParentId})...", ChatId, mainProcessId.Value);
                
                // Use WMI to find child processes
                var childProcesses = GetChildProcesses(mainProcessId.Value);
                foreach (var childProcess in childProcesses)
                {
                    try
                    {
                        if (!childProcess.HasExited)
                        {
                            // Each child is killed with its own taskkill, one at a time.
                            _logger.LogInformation($"Killing child process for chat {ChatId}: {childProcess.ProcessName} (PID: {childProcess.Id})");
                            
                            var killStartInfo = new ProcessStartInfo
                            {
                                FileName = "taskkill",
                                Arguments = $"/F /PID {childProcess.Id}",
                                UseShellExecute = false,
                                CreateNoWindow = true,
                                RedirectStandardOutput = true,
                                RedirectStandardError = true,
                            };
                            // The taskkill output is redirected, and English output keeps its text
                            // in one known language.
                            Extensions.ForceEnglishOutput(killStartInfo);
                            
                            var taskKillProcess = Process.Start(killStartInfo);
                            if (taskKillProcess != null)
                            {
                                await taskKillProcess.WaitForExitAsync();
                            }
                            
                            // Give it a moment to clean up
                            await Task.Delay(100);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogException(ex, $"Error killing child process {childProcess.Id} for chat {ChatId}", ChatId);
                    }
                    finally
                    {
                        // Dispose of process object to prevent handle leaks
                        try { childProcess.Dispose(); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogException(ex, "Error cleaning up child processes for chat {ChatId}", ChatId);
            }
        }
        
        // As a final safety net, also check for any Claude processes in our session
        // that might have been orphaned and not caught above
        await CleanupOrphanedClaudeProcessesAsync();
        
        _logger.LogInformation("Claude process cleanup completed for chat {ChatId}", ChatId);
    }
    
    private async Task CleanupOrphanedClaudeProcessesAsync()   
    {
        // The orphan sweep, like the child-process search, runs only on Windows.
        if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            return;
            
        try
        {
            _logger.LogDebug("Checking for orphaned Claude processes for chat {ChatId}", ChatId);
            
            // Get all claude processes
            var allClaudeProcesses = Process.GetProcessesByName("claude")
                .Concat(Process.GetProcessesByName("claude.cmd"))
                .ToArray();
            
            foreach (var process in allClaudeProcesses)
            {
                try
                {
                    if (!process.HasExited)
                    {
                        // Check if this process is from a recent session
                        if (process.StartTime > DateTime.Now.AddMinutes(-5)) // Was started within last 5 minutes
                        {
                            // Check if this process belongs to our session
                            var processSessionId = GetProcessSessionId(process.Id);
                            // Only processes in this process's Windows session are killed. If the
                            // WMI lookup fails, GetProcessSessionId reports the current session,
                            // so the process stays a candidate.
                            if (processSessionId == Process.GetCurrentProcess().SessionId)
                            {
                                // Double check that we're not accidentally killing something important
                                // Only kill if it's not running in common development directories
                                if (!IsKnownDevelopmentProcess(process))
                                {
                                    _logger.LogInformation("Killing potential orphaned Claude process for chat {ChatId}: {ProcessName} (PID: {ProcessId})", 
                                        ChatId, process.ProcessName, process.Id);
                                    
                                    var killStartInfo = new ProcessStartInfo
                                    {
                                        FileName = "taskkill",
                                        Arguments = $"/F /PID {process.Id}",
                                        UseShellExecute = false,
                                        CreateNoWindow = true,
                                        RedirectStandardOutput = true,
                                        RedirectStandardError = true,
                                    };
                                    // These locale variables serve the same purpose as
                                    // ForceEnglishOutput above, for the orphan sweep's taskkill.
                                    killStartInfo.Environment["LANG"] = "en_US.UTF-8";
                                    killStartInfo.Environment["LC_ALL"] = "en_US.UTF-8";
                                    killStartInfo.Environment["LC_MESSAGES"] = "en_US.UTF-8";
                                    killStartInfo.Environment["LC_CTYPE"] = "en_US.UTF-8";
                                    
                                    var taskKillProcess = Process.Start(killStartInfo);
                                    if (taskKillProcess != null)
                                    {
                                        await taskKillProcess.WaitForExitAsync();
                                    }
                                    
                                    // Give it a moment between kills
                                    await Task.Delay(100);
                                }
                                else
                                {
                                    _logger.LogDebug("Skipping known development process: {ProcessName} (PID: {ProcessId}) for chat {ChatId}", 
                                        process.ProcessName, process.Id, ChatId);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Error checking orphaned process {ProcessId} for chat {ChatId}", process.Id, ChatId);
                }
                finally
                {
                    // Dispose of process object to prevent handle leaks
                    try { process.Dispose(); } catch { }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Error during orphaned process cleanup for chat {ChatId}", ChatId);
        }
    }

    private int GetProcessSessionId(int processId)
    {
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                $"SELECT SessionId FROM Win32_Process WHERE ProcessId = {processId}");
            
            foreach (var process in searcher.Get())
            {
                var managementObject = (System.Management.ManagementObject)process;
                // A PID matches at most one Win32_Process row, so the first result is the answer.
                return Convert.ToInt32(managementObject["SessionId"]);
            }
        }
        catch
        {
            // If WMI query fails, assume it's our session
            return Process.GetCurrentProcess().SessionId;
        }
        
        // If no row is found, for example because the process has just exited, the process is
        // treated as being in the current session.
        return Process.GetCurrentProcess().SessionId;
    }
    
    private List<Process> GetChildProcesses(int parentProcessId)
    {
        var childProcesses = new List<Process>();
        
        try
        {
            // Query for child processes using WMI
            using var searcher = new System.Management.ManagementObjectSearcher(
                $"SELECT * FROM Win32_Process WHERE ParentProcessId = {parentProcessId}");
            
            foreach (var process in searcher.Get())
            {
                var managementObject = (System.Management.ManagementObject)process;
                try
                {
                    int childProcessId = Convert.ToInt32(managementObject["ProcessId"]);
                    var childProcess = Process.GetProcessById(childProcessId);
                    childProcesses.Add(childProcess);
                    
                    _logger.LogDebug("Found child process: {ProcessName} (PID: {ProcessId})", 
                        childProcess.ProcessName, childProcessId);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Could not get child process {ProcessId}", managementObject["ProcessId"]);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogException(ex, "Error getting child processes for parent {ParentProcessId}", parentProcessId);
        }
        
        return childProcesses;
    }

    private bool IsKnownDevelopmentProcess(Process process)
    {
        try
        {
            // Avoid killing processes that might be running in development/build directories
            // Instead of heuristic-based detection, use explicit command line checks
            
            using var commandLineSearcher = new System.Management.ManagementObjectSearcher(
                $"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {process.Id}");
            
            foreach (var proc in commandLineSearcher.Get())
            {
                var managementObject = (System.Management.ManagementObject)proc;
                string commandLine = managementObject["CommandLine"]?.ToString() ?? "";
                
                // Check for explicit development server commands
                if (!string.IsNullOrEmpty(commandLine))
                {
                    // Check for npm run dev, yarn dev, etc.
                    if (commandLine.Contains("npm run dev") || 
                        commandLine.Contains("yarn dev") || 
                        commandLine.Contains("pnpm dev") ||
                        commandLine.Contains("npm start") ||
                        commandLine.Contains("yarn start") ||
                        commandLine.Contains("pnpm start"))
                        return true;
                        
                    // Check for specific vite dev server
                    if (commandLine.Contains("vite") && 
                        (commandLine.Contains("--dev") || 
                         commandLine.Contains("--host")))
                        return true;
                        
                    // Check for svelte-kit dev server
                    if (commandLine.Contains("svelte-kit") || 
                        commandLine.Contains("sveltekit") && 
                        (commandLine.Contains("dev") || 
                         commandLine.Contains("--host")))
                        return true;
                        
                    // Check for webpack dev server
                    if (commandLine.Contains("webpack") && 
                        commandLine.Contains("--watch"))
                        return true;
                        
                    // Check for common development tools
                    if (commandLine.Contains("node_modules") &&
                        (commandLine.Contains("serve") || 
                         commandLine.Contains("dev")))
                        return true;
                }
            }
            
            return false;
        }
        catch
        {
            // If we can't determine, be safe and don't kill
            return true;
        }
    }

    private (int inputTokens, int outputTokens, int cacheWriteTokens, int cacheReadTokens) ExtractTokenUsageFromRawJson(string rawJson)
    {
        try
        {
            var root = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(rawJson);
            // Root may contain usage info directly or subfield "message" for "assistant" messages
            if (root.TryGetProperty("message", out var messageElement))
            {
                if (messageElement.TryGetProperty("usage", out var usageElement))
                {
                    string usageJson = usageElement.GetRawText();
                    var usage = System.Text.Json.JsonSerializer.Deserialize<Agent.Data.UsageInfoContent>(usageJson);
                    return (usage?.InputTokens ?? 0, usage?.OutputTokens ?? 0, usage?.CacheWriteTokens ?? 0, usage?.CacheReadTokens ?? 0);
                }
            }
            else if (root.TryGetProperty("usage", out var usageDirectElement))
            {
                string usageJson = usageDirectElement.GetRawText();
                var usage = System.Text.Json.JsonSerializer.Deserialize<Agent.Data.UsageInfoContent>(usageJson);
                return (usage?.InputTokens ?? 0, usage?.OutputTokens ?? 0, usage?.CacheWriteTokens ?? 0, usage?.CacheReadTokens ?? 0);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to extract token usage from raw JSON: {RawJson}", rawJson);
        }
        // Zeros are the result for any event without usage and for unparsable JSON. Callers store
        // them so the token fields are never null.
        return (0, 0, 0, 0);
    }

    // Centralized backend install descriptor.
    public static readonly BackendInstallInfo Install = new()
    {
        BackendType = "claude-code",
        DisplayName = "Claude Code",
        NpmPackage = "@anthropic-ai/claude-code",
        Version = "2.1.217",
        VersionEnvVar = "CLAUDE_CODE_VERSION",
        ExecutableName = "claude",
        PathEnvOverride = "AGENT_CLAUDE_PATH",
        ManualHint = "Install Claude Code: npm install -g @anthropic-ai/claude-code"
    };
}
}
