using Microsoft.AspNetCore.SignalR;
using System.Linq;
using Agent.Data;
using Agent.Hubs;
using Agent.DTOs;
using Agent.Helpers;

namespace Agent.Services;

/// <summary>
/// Dedicated service for broadcasting events to SignalR clients
/// </summary>
public class EventBroadcastService : IDisposable
{
    /// <summary>
    /// Log calls in the catch blocks are the only error path: no broadcast method here rethrows a
    /// SignalR send failure, so callers cannot tell whether clients received an update.
    /// </summary>
    private readonly ILogger<EventBroadcastService> _logger;
    private readonly SettingsService _settingsService;

    // SignalR hub context
    private readonly IHubContext<SvelteChatHub> _svelteChatHub;
    
    // Deploy output buffering to reduce lag during rapid output
    private readonly Dictionary<string, DeployOutputBuffer> _deployOutputBuffers = new();
    /// <summary>
    /// Fires every 100 ms, starting 100 ms after construction, and flushes whatever deploy text has
    /// piled up since the last tick. A burst of many small lines therefore reaches clients as one
    /// message per deploy per tick, not one message per line.
    /// </summary>
    private readonly Timer _deployOutputTimer;
    /// <summary>
    /// Set only by Dispose, so the timer is disposed at most once.
    /// </summary>
    private bool _disposed;

    // Events for server-side features (like Telegram notifications)
    public event Action<int, Data.ChatMessage>? OnMessageUpdate;
    /// <summary>
    /// Raised only after the SignalR send has succeeded. If the send throws, the exception is
    /// logged and subscribers are not told.
    /// </summary>
    public event Action<int, bool>? OnProcessingStateChanged;
    public event Action<int, string>? OnChatUpdated;
    public event Action<int, bool>? OnTimerUpdated;
    /// <summary>
    /// Raised without any SignalR send. This event is the only way this service reports a natural
    /// turn completion.
    /// </summary>
    public event Action<int>? OnNaturalTurnCompleted;
    
    /// <summary>
    /// Event fired when a new chat is created for a YandexDisk recording
    /// </summary>
    public event Action<int, string>? OnYandexDiskChatCreated;
    
    /// <summary>
    /// Event fired when YandexDisk chat processing status changes.
    /// This allows VoiceService to immediately update the face when the chat becomes idle,
    /// without waiting for the polling interval.
    /// </summary>
    public event Func<int, bool, Task>? OnYandexDiskStatusChanged;

    // Track ffmpeg installation and model loading state
    private bool _ffmpegInstalling = false;
    /// <summary>
    /// Kept together with _ffmpegInstalling so every speechStatusUpdate reports both flags. A
    /// client then always gets the full state, not just the flag that changed.
    /// </summary>
    private bool _modelLoading = false;

    /// <summary>
    /// Singleton-style owner of the deploy buffer timer. Dispose must be called to stop the 100 ms
    /// callbacks.
    /// </summary>
    public EventBroadcastService(
        IHubContext<SvelteChatHub> svelteChatHub,
        SettingsService settingsService,
        ILogger<EventBroadcastService> logger)
    {
        // The hub context may be used from any thread; all deploy buffer state is guarded by
        // locking _deployOutputBuffers itself.
        _svelteChatHub = svelteChatHub;
        _settingsService = settingsService;
        _logger = logger;
        
        // Start timer to process deploy output buffers every 100ms to reduce UI lag
        _deployOutputTimer = new Timer(state => _ = ProcessDeployOutputBuffers(state), null, 
            TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(100));
    }

    // Helper to get group clients for a specific chatId
    private IClientProxy ChatClients(int chatId) => _svelteChatHub.Clients.Group(chatId.ToString());

    /// <summary>
    /// Broadcast queued messages update to the chat's SignalR clients
    /// </summary>
    public async Task BroadcastQueuedMessagesUpdateAsync(int chatId, IEnumerable<MessageQueue> queuedMessages)
    {
        try
        {
            // Content and Message carry the same formatted text, so clients reading either field
            // see identical output. ToList runs the projection once, before sending.
            var queuedMessagesDto = queuedMessages.Select(qm => new Agent.DTOs.QueuedMessageDto
            {
                Id = qm.Id,
                Content = SvelteHelpers.FormatMessageContent(qm.Content),
                Message = SvelteHelpers.FormatMessageContent(qm.Content),
                Type = "queued",
                Timestamp = qm.CreatedAt,
                IsPaused = qm.IsPaused
            }).ToList();

            // An empty queue still produces an event with an empty list, which lets clients clear
            // their display.
            var payload = new Agent.Hubs.QueuedMessagesEvent(
                "queuedMessagesUpdate",
                chatId,
                queuedMessagesDto);

            // Svelte only
            await ChatClients(chatId).SendAsync("queuedMessagesUpdate", payload);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast queued messages update for chat {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Broadcast message update to the chat's SignalR clients
    /// </summary>
    public async Task BroadcastMessageUpdateAsync(int chatId, ChatMessage message)
    {
        // Filtered messages return before both the client send and OnMessageUpdate, so server-side
        // listeners never see them either.
        try
        {
            // Skip broadcasting if this is a filtered message that shouldn't be rendered
            if (MessageHelpers.ShouldNotRenderMessage(message, _settingsService))
            {
                _logger.LogDebug("Skipping filtered message {MessageId} in EventBroadcastService", message.Id);
                return;
            }

            // Pass raw markdown content to frontend - let frontend handle formatting
            var messageDto = SvelteHelpers.ToMessageDto(message);

            // Update Svelte clients only
            await ChatClients(chatId).SendAsync("messageUpdate", new
            {
                chatId = chatId,
                message = messageDto
            });

            // Notify server-side features (Telegram) directly
            OnMessageUpdate?.Invoke(chatId, message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast message update for chat {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Broadcast processing state update
    /// </summary>
    public async Task BroadcastProcessingStateUpdateAsync(int chatId, bool isProcessing)
    {
        // Sent to every connection rather than the chat group, so views outside the chat, such as
        // chat lists, can show the processing state too.
        try
        {
            // Broadcast to all connected clients
            await _svelteChatHub.Clients.All.SendAsync("processingStateUpdate", new
            {
                chatId = chatId,
                isProcessing = isProcessing
            });

            // Notify server-side features
            OnProcessingStateChanged?.Invoke(chatId, isProcessing);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast processing state update for chat {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Synchronous despite the Task return. Handler exceptions are logged and swallowed, and the
    /// returned task is always already completed.
    /// </summary>
    public Task BroadcastNaturalTurnCompletedAsync(int chatId)
    {
        try
        {
            // Every handler runs inline on the caller's thread before this method returns.
            OnNaturalTurnCompleted?.Invoke(chatId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to raise natural turn completion for chat {ChatId}", chatId);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Force broadcast processing state even if unchanged (for synchronization)
    /// </summary>
    public async Task BroadcastProcessingStateForcedUpdateAsync(int chatId, bool isProcessing)
    {
        // Sends the same payload as BroadcastProcessingStateUpdateAsync, so clients cannot tell a
        // forced resync from a normal update.
        try
        {
            // Force processingStateUpdate through directly
            await _svelteChatHub.Clients.All.SendAsync("processingStateUpdate", new
            {
                chatId = chatId,
                isProcessing = isProcessing
            });

            // Notify server-side features
            OnProcessingStateChanged?.Invoke(chatId, isProcessing);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast processing state forced update for chat {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Broadcast ffmpeg installation status
    /// </summary>
    public async Task BroadcastFfmpegInstallingAsync(bool installing)
    {
        // The flag is stored before the send, so a failed send still leaves the new state for the
        // next speech status broadcast.
        _ffmpegInstalling = installing;
        await BroadcastSpeechStatusAsync();
    }

    /// <summary>
    /// Broadcast whisper model loading status
    /// </summary>
    public async Task BroadcastModelLoadingAsync(bool loading)
    {
        _modelLoading = loading;
        await BroadcastSpeechStatusAsync();
    }

    /// <summary>
    /// Broadcast combined speech status (ffmpeg + model loading)
    /// </summary>
    private async Task BroadcastSpeechStatusAsync()
    {
        try
        {
            // Sent to all connections, because speech setup is server-wide rather than tied to a
            // chat.
            await _svelteChatHub.Clients.All.SendAsync("speechStatusUpdate", new
            {
                ffmpegInstalling = _ffmpegInstalling,
                modelLoading = _modelLoading
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast speech status update");
        }
    }

    /// <summary>
    /// chatId is a long here, unlike the int used elsewhere, and goes to every connection rather
    /// than a chat group.
    /// </summary>
    public async Task BroadcastTaskUpdateAsync(
        string taskId,
        long chatId,
        DateTime startedAtUtc,
        string trigger,
        bool enabled,
        DateTime? nextRunAtUtc,
        int? scriptExitCode = null,
        bool scriptTimedOut = false,
        bool chatStarted = true)
    {
        try
        {
            await _svelteChatHub.Clients.All.SendAsync("taskUpdate", new
            {
                taskId,
                chatId,
                startedAtUtc,
                trigger,
                enabled,
                nextRunAtUtc,
                scriptExitCode,
                scriptTimedOut,
                chatStarted
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast task update for task {TaskId}", taskId);
        }
    }

    /// <summary>
    /// Broadcast queue status update
    /// </summary>
    public async Task BroadcastQueueStatusUpdateAsync(int chatId, int remainingCount, bool hasError)
    {
        try
        {
            // Only clients in this chat's group receive the remaining count.
            await ChatClients(chatId).SendAsync("queueStatusUpdate", new
            {
                chatId,
                remainingCount,
                hasError
            });
            
            _logger.LogInformation("Broadcasted queue status update for chat {ChatId}: {RemainingCount}, {HasError}", 
                chatId, remainingCount, hasError);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast queue status update for chat {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Broadcast error update
    /// </summary>
    public async Task BroadcastErrorUpdateAsync(int chatId, string errorMessage)
    {
        try
        {
            await ChatClients(chatId).SendAsync("errorUpdate", new { chatId, errorMessage });
            _logger.LogError("Broadcasted error update for chat {ChatId}: {ErrorMessage}", chatId, errorMessage);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast error update for chat {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Broadcast error update with detailed information
    /// Includes details field for advanced scenarios (exceptions, retry info, token counts)
    /// </summary>
    public async Task BroadcastErrorUpdateAsync(int chatId, string errorMessage, string details)
    {
        try
        {
            await ChatClients(chatId).SendAsync("ErrorUpdate", new { chatId, errorMessage, details });
            _logger.LogError("Broadcasted error update for chat {ChatId}: {ErrorMessage}", chatId, errorMessage);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast error update for chat {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Broadcast setting change to all connected clients
    /// Used when dangerous mode or other critical settings change
    /// Frontend should reload settings/UI when receiving this event
    /// </summary>
    public async Task BroadcastSettingChangedAsync(string key, object? value)
    {
        try
        {
            // Key and value travel as two separate hub arguments, not a single object, so client
            // handlers take two parameters. A null value is sent as-is.
            await _svelteChatHub.Clients.All.SendAsync("notifySettingChanged", key, value);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast setting changed event for key {Key}", key);
        }
    }

    /// <summary>
    /// Broadcast chat creation event to all clients
    /// </summary>
    public async Task BroadcastChatCreatedAsync(int chatId, string title, DateTime createdAt, int? parentChatId = null, string? model = null, string? skill = null)
    {
        try
        {
            await _svelteChatHub.Clients.All.SendAsync("chatCreated", new
            {
                chatId,
                title,
                createdAt,
                parentChatId,
                model,
                skill
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast chat created event for chat {ChatId}", chatId);
        }
    }

    public async Task BroadcastPromptRedirectAsync(int chatId, string title)
    {
        try
        {
            await _svelteChatHub.Clients.All.SendAsync("promptRedirect", new { chatId, title });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast prompt redirect event for chat {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Broadcast chat deletion event to all clients
    /// </summary>
    public async Task BroadcastChatDeletedAsync(int chatId)
    {
        try
        {
            await _svelteChatHub.Clients.All.SendAsync("chatDeleted", new
            {
                chatId
            });

            _logger.LogInformation("Broadcasted chat deleted event for chat {ChatId}", chatId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast chat deleted event for chat {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Broadcast session update to all clients
    /// </summary>
    public async Task BroadcastSessionUpdateAsync(string sessionId)
    {
        try
        {
            await _svelteChatHub.Clients.All.SendAsync("sessionUpdate", new
            {
                sessionId
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast session update for session {SessionId}", sessionId);
        }
    }

    /// <summary>
    /// Broadcast agent button autoclick initiation
    /// </summary>
    public async Task BroadcastAgentButtonAutoclickAsync(int chatId, int messageId, int buttonIndex, int? newChatId)
    {
        try
        {
            // autoclickInfo.enabled is always true for this event. Cancellation uses a separate
            // event name instead of enabled = false.
            await _svelteChatHub.Clients.All.SendAsync("agentButtonAutoclick", new
            {
                type = "agentButtonAutoclick",
                chatId,
                messageId,
                buttonIndex,
                autoclickInfo = new
                {
                    enabled = true,
                    newChatId
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast agent button autoclick for chat {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Broadcast agent button autoclick cancellation
    /// </summary>
    public async Task BroadcastAgentButtonAutoclickCancelledAsync(int chatId, int messageId, int buttonIndex)
    {
        try
        {
            await _svelteChatHub.Clients.All.SendAsync("agentButtonAutoclickCancelled", new
            {
                type = "agentButtonAutoclickCancelled",
                chatId,
                messageId,
                buttonIndex
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast agent button autoclick cancellation for chat {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Broadcast agent button autoclick countdown update
    /// </summary>
    public async Task BroadcastAgentButtonAutoclickCountdownAsync(int chatId, int messageId, int buttonIndex, int delaySeconds)
    {
        try
        {
            await _svelteChatHub.Clients.All.SendAsync("agentButtonAutoclickCountdown", new
            {
                type = "agentButtonAutoclickCountdown",
                chatId,
                messageId,
                buttonIndex,
                delaySeconds
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast agent button autoclick countdown for chat {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Broadcast cumulative totals update for processing time, cost, and token usage
    /// </summary>
    public async Task BroadcastTotalsUpdateAsync(
        int chatId,
        long totalProcessingTimeMs,
        double totalCost,
        long totalInputTokens,
        long totalOutputTokens,
        long totalCacheWriteTokens,
        long totalCacheReadTokens)
    {
        try
        {
            // The timestamp is taken when the payload is built, in UTC. The totals are cumulative,
            // so a client can replace its values instead of adding to them.
            var payload = new
            {
                type = "totalsUpdate",
                timestamp = DateTime.UtcNow,
                chatId = chatId,
                data = new
                {
                    totalProcessingTimeMs,
                    totalCost,
                    totalInputTokens,
                    totalOutputTokens,
                    totalCacheWriteTokens,
                    totalCacheReadTokens
                }
            };

            await ChatClients(chatId).SendAsync("totalsUpdate", payload);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast totals update for chat {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Broadcast timer update for processing duration
    /// </summary>
    public async Task BroadcastTimerUpdateAsync(int chatId, string formattedTime, long totalMilliseconds, bool isProcessing)
    {
        try
        {
            var payload = new
            {
                chatId = chatId,
                formattedTime = formattedTime,
                totalMilliseconds = totalMilliseconds,
                isProcessing = isProcessing
            };

            // The client send comes before OnTimerUpdated, so listeners fire only if the send
            // succeeded.
            await ChatClients(chatId).SendAsync("timerUpdate", payload);

            // Notify server-side listeners
            OnTimerUpdated?.Invoke(chatId, isProcessing);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast timer update for chat {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Broadcast prompts count update (desired vs actual agent count mismatch)
    /// </summary>
    public async Task BroadcastPromptsCountUpdateAsync(int promptsCount)
    {
        try
        {
            var payload = new
            {
                promptsCount = promptsCount
            };

            // A server-wide count, sent to every connection with no chat id.
            await _svelteChatHub.Clients.All.SendAsync("promptsCountUpdate", payload);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast prompts count update");
        }
    }

    /// <summary>
    /// Broadcast commits update (number of commits made during processing)
    /// </summary>
    public async Task BroadcastCommitsUpdateAsync(int chatId, int commits)
    {
        try
        {
            var payload = new
            {
                chatId = chatId,
                commits = commits
            };

            await _svelteChatHub.Clients.All.SendAsync("commitsUpdate", payload);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast commits update for chat {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Broadcast recent stats update (commits count for different time periods)
    /// </summary>
    public async Task BroadcastRecentStatsUpdateAsync(StatsPeriodDto stats)
    {
        try
        {
            var payload = new
            {
                stats = stats
            };

            await _svelteChatHub.Clients.All.SendAsync("recentStatsUpdate", payload);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast recent stats update");
        }
    }

    /// <summary>
    /// Broadcast settings update for a specific chat
    /// </summary>
    public async Task BroadcastSettingsUpdateAsync(int chatId, object settings)
    {
        try
        {
            await ChatClients(chatId).SendAsync("settingsUpdate", new { chatId = chatId, settings = settings });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast settings update for chat {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Broadcast chat updated event (used when chat title is generated)
    /// </summary>
    public async Task BroadcastChatUpdatedAsync(int chatId, string title)
    {
        try
        {
            _logger.LogInformation("BroadcastChatUpdatedAsync called for chat {ChatId} with title: '{Title}'", chatId, title);
            // The title is logged before the send, so the log records the attempt even when the
            // send later fails.
            await _svelteChatHub.Clients.All.SendAsync("chatUpdated", new
            {
                chatId,
                title
            });

            // Notify server-side listeners
            OnChatUpdated?.Invoke(chatId, title);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast chat updated event for chat {ChatId} with title: '{Title}'", chatId, title);
        }
    }

    /// <summary>
    /// Broadcast chat label change (used when chat label is changed)
    /// </summary>
    public async Task BroadcastChatLabelChangedAsync(int chatId, string? label)
    {
        try
        {
            await _svelteChatHub.Clients.All.SendAsync("chatLabelChanged", new
            {
                chatId,
                label
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast chat label change for chat {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Broadcast command output streaming
    /// </summary>
    public async Task BroadcastCommandOutputAsync(int chatId, string command, string output, bool isComplete, string? error = null)
    {
        try
        {
            await ChatClients(chatId).SendAsync("commandOutput", new
            {
                chatId,
                command,
                output,
                isComplete,
                error,
                timestamp = DateTime.UtcNow
            });
            
            _logger.LogInformation("Broadcasted command output for chat {ChatId}, command: {Command}, complete: {IsComplete}", 
                chatId, command, isComplete);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast command output for chat {ChatId}, command: {Command}", 
                chatId, command);
        }
    }

    /// <summary>
    /// Broadcast deploy output streaming
    /// </summary>
    public async Task BroadcastDeployOutputAsync(string deployName, string output, bool isComplete, string? error = null)
    {
        // Completion and error messages skip buffering. Plain output lines are only queued here
        // and reach clients on the next timer tick.
        try
        {
            // For completion or error messages, send immediately without buffering but maintain chronological order
            if (isComplete || !string.IsNullOrEmpty(error))
            {
                // Flush any buffered output first to preserve chronological order
                DeployOutputBuffer? buffer;
                // Taking the buffer out under the lock means the timer cannot flush the same text
                // again after this method sends it.
                lock (_deployOutputBuffers)
                {
                    _deployOutputBuffers.TryGetValue(deployName, out buffer);
                    if (buffer != null)
                    {
                        _deployOutputBuffers.Remove(deployName);
                    }
                }
                
                // Send any buffered content first
                if (buffer != null)
                {
                    // Buffered lines go first, then the completion or error message, so clients
                    // see output in the order it was produced.
                    await SendBufferedDeployOutput(deployName, buffer);
                }
                
                // Then send the completion/error message
                await _svelteChatHub.Clients.All.SendAsync("deployOutput", new
                {
                    deployName,
                    output,
                    isComplete,
                    error,
                    timestamp = DateTime.UtcNow
                });
            }
            else
            {
                // Buffer the output for streaming updates
                lock (_deployOutputBuffers)
                {
                    // Each deploy name gets its own buffer, created on the first line. Output from
                    // parallel deploys is never mixed.
                    if (!_deployOutputBuffers.TryGetValue(deployName, out var buffer))
                    {
                        buffer = new DeployOutputBuffer();
                        _deployOutputBuffers[deployName] = buffer;
                    }
                    
                    // Only the append happens under the lock. The network send happens later,
                    // outside it, on the timer.
                    buffer.AppendLine(output);
                    buffer.LastUpdate = DateTime.UtcNow;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast deploy output for deploy: {DeployName}", deployName);
        }
    }

    /// <summary>
    /// Broadcast deploy issues (errors/warnings/generic issues detected in logs)
    /// </summary>
    public async Task BroadcastDeployIssuesAsync(string deployName, DeployIssuesDto issues)
    {
        try
        {
            await _svelteChatHub.Clients.All.SendAsync("deployIssuesUpdate", new
            {
                deployName,
                issues,
                timestamp = DateTime.UtcNow
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast deploy issues for deploy: {DeployName}", deployName);
        }
    }

    /// <summary>
    /// Broadcast Claude hook event notification
    /// </summary>
    public async Task BroadcastHookEventAsync(Models.HookLogEntry hookEntry)
    {
        try
        {
            await _svelteChatHub.Clients.All.SendAsync("hookEvent", new
            {
                type = "hookEvent",
                sessionId = hookEntry.SessionId,
                hookEventName = hookEntry.HookEventName,
                toolName = hookEntry.ToolName,
                success = hookEntry.Success,
                details = hookEntry.Details,
                errorMessage = hookEntry.ErrorMessage,
                processingTimeMs = hookEntry.ProcessingTime.TotalMilliseconds,
                timestamp = hookEntry.Timestamp
            });
            
            _logger.LogDebug("Broadcasted hook event: {HookEventName} for session {SessionId}", 
                hookEntry.HookEventName, hookEntry.SessionId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast hook event: {HookEventName} for session {SessionId}", 
                hookEntry.HookEventName, hookEntry.SessionId);
        }
    }

    /// <summary>
    /// Process buffered deploy output and send updates (called by timer)
    /// </summary>
    private async Task ProcessDeployOutputBuffers(object? state)
    {
        // Works in two phases. First it takes a snapshot of the non-empty buffers under the lock;
        // then it sends each one without holding the lock, so the awaited sends never block
        // writers.
        List<KeyValuePair<string, DeployOutputBuffer>> buffersToProcess;
        
        lock (_deployOutputBuffers)
        {
            // Buffers with no text are skipped, so an idle deploy causes no traffic.
            buffersToProcess = _deployOutputBuffers
                .Where(kvp => !string.IsNullOrEmpty(kvp.Value.GetBufferedOutput()))
                .ToList();
        }
        
        foreach (var kvp in buffersToProcess)
        {
            DeployOutputBuffer? buffer;
            lock (_deployOutputBuffers)
            {
                // A completion may have removed this buffer since the snapshot. In that case the
                // completion path has already sent its text, so the buffer is skipped.
                if (!_deployOutputBuffers.Remove(kvp.Key, out buffer))
                    continue;
            }
            
            // The buffer is out of the dictionary during the send, so new lines for this deploy go
            // into a fresh buffer in the meantime.
            await SendBufferedDeployOutput(kvp.Key, buffer);
            
            // Clear the buffer after sending
            buffer.Clear();
            
            // Put the buffer back for future use
            lock (_deployOutputBuffers)
            {
                // After clearing, the buffer object is stored again under the same name unless a
                // fresh buffer was created during the send, which is then kept.
                _deployOutputBuffers.TryAdd(kvp.Key, buffer);
            }
        }
    }
    
    /// <summary>
    /// Send buffered deploy output to clients
    /// </summary>
    private async Task SendBufferedDeployOutput(string deployName, DeployOutputBuffer buffer)
    {
        // Called both by the timer and by the completion path. Send failures are logged here, so
        // neither caller sees them.
        try
        {
            var bufferedOutput = buffer.GetBufferedOutput();
            // An empty buffer produces no message. This lets a completion with nothing buffered
            // send only the completion event.
            if (!string.IsNullOrEmpty(bufferedOutput))
            {
                await _svelteChatHub.Clients.All.SendAsync("deployOutput", new
                {
                    deployName,
                    output = bufferedOutput,
                    isComplete = false,
                    error = (string?)null,
                    timestamp = DateTime.UtcNow
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send buffered deploy output for deploy: {DeployName}", deployName);
        }
    }

    /// <summary>
    /// Broadcast YandexDisk chat creation event
    /// </summary>
    public async Task BroadcastYandexDiskChatCreatedAsync(int chatId, string folderPath)
    {
        // Notify server-side listeners
        OnYandexDiskChatCreated?.Invoke(chatId, folderPath);
        
        // OnYandexDiskChatCreated is raised above, outside this try. Handlers run even if the send
        // later fails, and a handler exception propagates to the caller before anything is sent.
        try
        {
            await _svelteChatHub.Clients.All.SendAsync("yandexDiskChatCreated", new
            {
                chatId,
                folderPath
            });
        }
        catch (Exception ex)
        {
            // Send failures for this event are logged only at Debug level.
            _logger.LogDebug(ex, "Failed to broadcast yandexDiskChatCreated event");
        }
    }
    
    /// <summary>
    /// Broadcast YandexDisk chat status change (IsProcessing)
    /// This allows VoiceService to immediately update the face when the chat becomes idle,
    /// without waiting for the polling interval in WatcherService.
    /// </summary>
    public async Task BroadcastYandexDiskStatusChangedAsync(int chatId, bool isProcessing)
    {
        // Notify server-side listeners first (VoiceService subscribes here)
        if (OnYandexDiskStatusChanged != null)
        {
            // The awaited handler runs before the client send. If it throws, the exception reaches
            // the caller and no yandexDiskStatusChanged message is sent. The delegate invocation
            // awaits only the task from the last subscribed handler.
            await OnYandexDiskStatusChanged(chatId, isProcessing);
        }
        
        // Also broadcast to SignalR clients for UI updates
        try
        {
            await _svelteChatHub.Clients.All.SendAsync("yandexDiskStatusChanged", new
            {
                chatId,
                isProcessing
            });
        }
        catch (Exception ex)
        {
            // As with chat creation, failures here are logged only at Debug level.
            _logger.LogDebug(ex, "Failed to broadcast yandexDiskStatusChanged event");
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing after the first.
        if (!_disposed)
        {
            // Stops further ticks. Any text still buffered is not sent by Dispose.
            _deployOutputTimer?.Dispose();
            _disposed = true;
        }
    }

    /// <summary>
    /// Broadcast stats recalculation completion event
    /// </summary>
    public async Task BroadcastStatsRecalculatedAsync(int chatsFixed, int tokensRemoved, string? error = null)
    {
        try
        {
            await _svelteChatHub.Clients.All.SendAsync("statsRecalculated", new
            {
                type = "statsRecalculated",
                timestamp = DateTime.UtcNow,
                chatsFixed = chatsFixed,
                tokensRemoved = tokensRemoved,
                error = error
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast stats recalculated event");
        }
    }

    /// <summary>
    /// Broadcast commits recalculation completion event
    /// </summary>
    public async Task BroadcastCommitsReassignedAsync(int chatsUpdated, int newCommits, int reassigned, string? error = null)
    {
        try
        {
            // Emit the same payload. Newer clients listen for
            // "commitsReassigned"; older/mixed clients listen for "commitsRecalculated".
            var data = new
            {
                type = "commitsReassigned",
                timestamp = DateTime.UtcNow,
                chatsUpdated = chatsUpdated,
                newCommits = newCommits,
                reassigned = reassigned,
                error = error
            };

            // The same data object is sent under both names, one after the other. If the first
            // send throws, the second is not attempted.
            await _svelteChatHub.Clients.All.SendAsync("commitsReassigned", data);
            // Its type field still says "commitsReassigned", because the payload is shared with
            // the event above.
            await _svelteChatHub.Clients.All.SendAsync("commitsRecalculated", data);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast commits reassigned event");
        }
    }

    /// <summary>
    /// Broadcast commits recalculation completion event (kept for compatibility)
    /// </summary>
    public async Task BroadcastCommitsRecalculatedAsync(int chatsUpdated, int totalCommits, string? error = null)
    {
        // Delegate to BroadcastCommitsReassignedAsync with compatible parameters
        await BroadcastCommitsReassignedAsync(chatsUpdated, 0, 0, error);
    }

    /// <summary>
    /// Broadcast ClickHouse push completion event
    /// </summary>
    public async Task BroadcastClickHousePushCompletedAsync(int chatsPushed, string? error = null)
    {
        try
        {
            await _svelteChatHub.Clients.All.SendAsync("clickHousePushCompleted", new
            {
                type = "clickHousePushCompleted",
                timestamp = DateTime.UtcNow,
                chatsPushed = chatsPushed,
                error = error
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to broadcast ClickHouse push completion");
        }
    }

    /// <summary>
    /// Broadcast subagent import completion event
    /// </summary>
    public async Task BroadcastSubagentImportCompletedAsync(
        int created,
        int alreadyExists,
        int parentNotFound,
        int errors,
        long totalMessagesImported,
        bool limitedByMax,
        string? error = null)
    {
        try
        {
            // The event name is hyphenated, unlike the camelCase names used elsewhere, so client
            // handlers must subscribe with exactly this string.
            await _svelteChatHub.Clients.All.SendAsync("subagent-import-completed", new
            {
                type = "subagent-import-completed",
                timestamp = DateTime.UtcNow,
                created,
                alreadyExists,
                parentNotFound,
                errors,
                totalMessagesImported,
                limitedByMax,
                error
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to broadcast subagent import completion");
        }
    }

    /// <summary>
    /// Broadcast agentic stats update for a chat
    /// </summary>
    public async Task BroadcastSubagentStatsUpdateAsync(int chatId, Models.SignalR.AgenticStats agenticStats, int subAgentCount)
    {
        try
        {
            var payload = new
            {
                type = "subagentStatsUpdate",
                timestamp = DateTime.UtcNow,
                chatId,
                agenticStats,
                subAgentCount
            };

            // Sent only to this chat's group, even though the payload also carries the chat id.
            await ChatClients(chatId).SendAsync("subagentStatsUpdate", payload);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast subagent stats update for chat {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Broadcast proxy request log entry to SignalR clients.
    /// Used by the proxy passthrough feature to notify UI of real-time request logging.
    /// </summary>
    public async Task BroadcastProxyRequestLogged(int chatId, Services.Proxy.Models.ProxyRequestLog log)
    {
        try
        {
            // Copies individual fields instead of sending the log object, so clients receive only
            // these properties.
            var payload = new
            {
                type = "proxyRequestLogged",
                timestamp = DateTime.UtcNow,
                chatId,
                requestId = log.RequestId,
                model = log.Model,
                providerType = log.ProviderType,
                promptTokens = log.PromptTokens,
                completionTokens = log.CompletionTokens,
                totalTokens = log.TotalTokens,
                cacheReadTokens = log.CacheReadTokens,
                cacheWriteTokens = log.CacheWriteTokens,
                durationMs = log.DurationMs,
                isError = log.IsError,
                statusCode = log.StatusCode,
                messagesCount = log.MessagesCount
            };

            // Goes to every connection, not the chat group, even though a chat id is included.
            await _svelteChatHub.Clients.All.SendAsync("proxyRequestLogged", payload);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to broadcast proxy request log for chat {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Broadcast a new kanban card
    /// </summary>
    public async Task BroadcastKanbanCardCreatedAsync(int cardId, int columnId, string columnName, int boardId)
    {
        try
        {
            await _svelteChatHub.Clients.All.SendAsync("kanbanCardCreated", new { cardId, columnId, columnName, boardId });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast kanban card {CardId} created", cardId);
        }
    }

    /// <summary>
    /// Broadcast a kanban card change (its chat link)
    /// </summary>
    public async Task BroadcastKanbanCardUpdatedAsync(int cardId, int columnId, string columnName, int boardId, int? chatId)
    {
        try
        {
            await _svelteChatHub.Clients.All.SendAsync("kanbanCardUpdated", new { cardId, columnId, columnName, boardId, chatId });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast kanban card {CardId} updated", cardId);
        }
    }

    /// <summary>
    /// Broadcast a kanban card moved to another column
    /// </summary>
    public async Task BroadcastKanbanCardMovedAsync(int cardId, int oldColumnId, string oldColumnName, int newColumnId, string newColumnName, int boardId)
    {
        try
        {
            await _svelteChatHub.Clients.All.SendAsync("kanbanCardMoved", new { cardId, oldColumnId, oldColumnName, newColumnId, newColumnName, boardId });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast kanban card {CardId} moved", cardId);
        }
    }
}
