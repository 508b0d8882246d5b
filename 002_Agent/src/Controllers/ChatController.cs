/*
 * Serves the chat HTTP API under api/chat to authorized clients. It loads a chat with its visible
 * messages and totals, sends or queues a user message, stops or resumes an agent run, and changes
 * a chat's model, skill or label. It also reports usage stats and runs the buttons that the agent
 * embeds in assistant replies. Chat and message records come from ChatService. The backend manager
 * says whether a chat is busy and carries messages to the running agent; input for a busy chat
 * goes to the message queue service instead. Queue, label and autoclick changes are pushed to
 * connected clients by the broadcast service, and each action catches its own exceptions, logs
 * them and answers 500.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Agent.DTOs;
using Agent.Services;
using Agent.Services.AgentBackends;
using Agent.Helpers;

namespace Agent.Controllers;

/// <summary>
/// Every route needs an authorized caller. ApiController turns on automatic 400 replies for invalid
/// models and lets simple parameters such as todayFrom bind from the query string.
/// </summary>
[ApiController]
[Route("api/chat")]
[Authorize]
public class ChatController : ControllerBase
{
    /// <summary>
    /// Source of chats, messages, labels, model and skill updates, and the period statistics used
    /// by the stats endpoints.
    /// </summary>
    private readonly ChatService _chatService;
    /// <summary>
    /// Agent backend manager, despite the field name. It answers whether a chat is processing and
    /// whether it can resume from a message, and it sends, stops and resumes runs.
    /// </summary>
    private readonly AgentBackendManager _claudeCodeInstanceManager;
    /// <summary>
    /// Pushes queue, label and autoclick changes to connected clients so views other than the
    /// caller's stay in step.
    /// </summary>
    private readonly EventBroadcastService _eventBroadcastService;
    private readonly ILogger<ChatController> _logger;
    /// <summary>
    /// Holds user messages that arrive while a chat is busy; GetMessages and ResumeFromMessage also
    /// read this queue.
    /// </summary>
    private readonly MessageQueueProcessingService _messageQueueProcessingService;
    private readonly ProjectSettingsService _projectSettingsService;
    private readonly SettingsService _settingsService;
    /// <summary>
    /// Per-chat processing time. Its persisted values must be loaded for a chat before GetTotalTime
    /// is read, which GetMessages does.
    /// </summary>
    private readonly ITotalTimeTracker _totalTimeTracker;
    private readonly WorkspaceService _workspaceService;
    private readonly SkillsService _skillsService;
    private readonly Services.License.LicenseService _licenseService;
    /// <summary>
    /// Records which autoclick of an agent button has been claimed, cancelled or completed, so that
    /// one click yields only one execution.
    /// </summary>
    private readonly AgentButtonAutoclickService _autoclickService;
    /// <summary>
    /// Carries out the send action of an agent button. Both the manual and the autoclick endpoints
    /// call it.
    /// </summary>
    private readonly AgentButtonExecutionService _agentButtonExecutionService;

    /// <summary>
    /// All collaborators come from dependency injection, and the controller keeps no state of its
    /// own between requests.
    /// </summary>
    public ChatController(ChatService chatService, ILogger<ChatController> logger, MessageQueueProcessingService messageQueueProcessingService, SettingsService settingsService, WorkspaceService workspaceService, AgentBackendManager claudeCodeInstanceManager, ITotalTimeTracker totalTimeTracker, EventBroadcastService eventBroadcastService, ProjectSettingsService projectSettingsService, SkillsService skillsService, Services.License.LicenseService licenseService, AgentButtonAutoclickService autoclickService, AgentButtonExecutionService agentButtonExecutionService)
    {
        _chatService = chatService;
        _logger = logger;
        _messageQueueProcessingService = messageQueueProcessingService;
        _settingsService = settingsService;
        _workspaceService = workspaceService;
        _claudeCodeInstanceManager = claudeCodeInstanceManager;
        _totalTimeTracker = totalTimeTracker;
        _eventBroadcastService = eventBroadcastService;
        _autoclickService = autoclickService;
        _projectSettingsService = projectSettingsService;
        _skillsService = skillsService;
        _licenseService = licenseService;
        _agentButtonExecutionService = agentButtonExecutionService;
    }

    /// <summary>
    /// Returns the project name, paths and optional icon and code URLs that the client uses to
    /// label the workspace.
    /// </summary>
    [HttpGet("workspace-info")]
    public IActionResult GetWorkspaceInfo()
    {
        try
        {
            var projectName = _projectSettingsService.GetProjectName();
            var codeUrl = _projectSettingsService.GetProjectCodeUrl();
            var settings = _settingsService.GetAllSettings();
            // The iconPath setting is stored as an object, so a missing key and a null value both
            // end up as a null path.
            string? iconPath = settings.TryGetValue("iconPath", out var iconPathValue) ? iconPathValue?.ToString() : null;
            // DEV_BASE_PATH is an optional route prefix. When it is unset, the empty string leaves
            // the icon URL at its root form.
            var devBasePath = Environment.GetEnvironmentVariable("DEV_BASE_PATH") ?? "";
            // An icon URL is produced only when an icon path is configured. For example, with
            // DEV_BASE_PATH set to "/dev" the URL is "/dev/icon", and with the variable unset it
            // is "/icon".
            var iconUrl = string.IsNullOrEmpty(iconPath) ? null :
                (string.IsNullOrEmpty(devBasePath) ? "/icon" : devBasePath + "/icon");

            // An empty code URL is sent as null, so the client can test for absence with a single
            // null check.
            return Ok(new
            {
                projectName,
                workspacePath = _workspaceService.GetWorkspacePath(),
                skillsPath = _skillsService.GetSkillsPath(),
                projectPath = _workspaceService.GetCurrentDirectory(),
                iconUrl,
                projectCodeUrl = string.IsNullOrEmpty(codeUrl) ? (string?)null : codeUrl
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get workspace info");
            return StatusCode(500, new { error = "Failed to get workspace info".Translate() });
        }
    }

    /// <summary>
    /// Builds the full view of one chat: the messages that should be rendered, the messages still
    /// queued, running totals and sub-agent statistics.
    /// </summary>
    [HttpGet("{chatId}")]
    public async Task<IActionResult> GetMessages(int chatId)
    {
        try
        {
            
            // Loads the chat together with its messages, so the filtering below works on this one
            // snapshot.
            var chat = _chatService.GetChatWithMessages(chatId);
            if (chat == null)
            {
                return NotFound(new { error = "Chat not found".Translate() });
            }

            // Load persistent processing times for this chat
            _totalTimeTracker.LoadChatProcessingTimes(chatId);

            // A null Messages collection is treated as an empty chat rather than an error.
            var allMessages = chat.Messages?.ToList() ?? new List<Data.ChatMessage>();
            _logger.LogInformation("GetMessages: Chat {ChatId} has {TotalCount} total messages", chatId, allMessages.Count);

            // ShouldNotRenderMessage, which depends on current settings, decides which stored
            // messages stay hidden. Each hidden one is logged at debug level with its type to help
            // trace why a message is missing.
            var messages = allMessages
                .Where(m =>
                {
                    var shouldFilter = MessageHelpers.ShouldNotRenderMessage(m, _settingsService);
                    if (shouldFilter)
                    {
                        _logger.LogDebug("GetMessages: Filtered out message {MessageId} with type {MessageType}", m.Id, m.MessageType);
                    }
                    return !shouldFilter;
                })
                .ToList();

            _logger.LogInformation("GetMessages: Chat {ChatId} returning {FilteredCount} messages after filtering", chatId, messages.Count);

            // Stored messages are mapped to the client's DTO shape only after filtering, so hidden
            // messages are never serialized.
            var messageDtos = messages.Select(SvelteHelpers.ToMessageDto).ToList();

            // Get queued messages for this chat
            var queuedMessages = await _messageQueueProcessingService.GetQueuedMessagesAsync(chatId);
            // Queued entries are marked with type "queued" and keep their paused flag, so the
            // client can show them apart from delivered messages.
            var queuedMessageDtos = queuedMessages.Select(q => new QueuedMessageDto
            {
                Id = q.Id,
                Content = SvelteHelpers.FormatMessageContent(q.Content),
                Type = "queued",
                Timestamp = q.CreatedAt,
                IsPaused = q.IsPaused
            }).ToList();

            // The processing time comes from the time tracker loaded above and not from the stored
            // chat column, which GetChatStatus uses instead. The token and cost totals come from
            // the chat row.
            var totals = new ChatTotalsDto
            {
                TotalProcessingTimeMs = (long)_totalTimeTracker.GetTotalTime(chatId).TotalMilliseconds,
                TotalCost = chat.TotalCost,
                TotalInputTokens = chat.TotalInputTokens,
                TotalOutputTokens = chat.TotalOutputTokens,
                TotalCacheWriteTokens = chat.TotalCacheWriteTokens,
                TotalCacheReadTokens = chat.TotalCacheReadTokens
            };

            // The totals are copied field by field into the flat response. An empty or whitespace
            // title becomes the translated "untitled", and a null label becomes an empty string.
            return Ok(new ChatResponseDto
            {
                ChatId = chat.Id,
                Title = !string.IsNullOrWhiteSpace(chat.Title) ? chat.Title : "untitled".Translate(),
                Model = chat.Model,
                Skill = ChatSkills.Resolve(chat.Skill),
                Label = chat.Label ?? string.Empty,
                Messages = messageDtos,
                QueuedMessages = queuedMessageDtos,
                TotalProcessingTimeMs = totals.TotalProcessingTimeMs,
                TotalCost = totals.TotalCost,
                TotalInputTokens = totals.TotalInputTokens,
                TotalOutputTokens = totals.TotalOutputTokens,
                TotalCacheWriteTokens = totals.TotalCacheWriteTokens,
                TotalCacheReadTokens = totals.TotalCacheReadTokens,
                StartTime = chat.CreatedAt,
                EndTime = chat.UpdatedAt,
                PromptsCount = _chatService.GetPromptsCountLast5Hours(),
                MessageCount = chat.MessageCount,
                SupportsResumeFromMessage = _claudeCodeInstanceManager.SupportsResumeFromMessage(chatId),
                ParentChatId = chat.ParentChatId,
                AgentId = chat.AgentId,
                AgentDescription = chat.AgentDescription,
                SubAgentCount = _chatService.GetSubagentCount(chat.Id),
                AgenticStats = chat.AgenticMessageCount > 0 ? new AgenticStatsDto
                {
                    TotalInputTokens = chat.AgenticInputTokens,
                    TotalOutputTokens = chat.AgenticOutputTokens,
                    TotalCacheWriteTokens = chat.AgenticCacheWriteTokens,
                    TotalCacheReadTokens = chat.AgenticCacheReadTokens,
                    TotalCost = chat.AgenticTotalCost,
                    TotalProcessingTimeMs = chat.AgenticTotalProcessingTimeMs,
                    TotalMessageCount = chat.AgenticMessageCount
                } : null
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get chat {ChatId}", chatId);
            return StatusCode(500, new { error = "Failed to load chat".Translate() });
        }
    }

    /// <summary>
    /// Takes a user message for an existing chat. It delivers the message straight to the backend
    /// when the chat is idle, or queues it when the chat is busy.
    /// </summary>
    [HttpPost("send-message")]
    [Consumes("application/json")]
    public async Task<IActionResult> SendMessage([FromBody] SendMessageRequest request)
    {
        try
        {
            // The whole message text is written to the information log.
            _logger.LogInformation("SendMessage request received: ChatId={ChatId}, Message='{Message}'", request.ChatId, request.Message);

            // Empty or whitespace messages are rejected before the license check or any
            // formatting.
            if (string.IsNullOrWhiteSpace(request.Message))
            {
                return BadRequest(new { error = "Message cannot be empty".Translate() });
            }

            // Validate chatId if provided
            if (request.ChatId.HasValue && request.ChatId.Value <= 0)
            {
                return BadRequest(new { error = "Chat ID must be greater than 0".Translate() });
            }

            // Check if the license key is valid before allowing message sending.
            if (!_licenseService.IsValid())
            {
                var licenseStatus = _licenseService.GetLicenseStatus();
                var message = FormatLicenseExpiredMessage(licenseStatus);

                return Ok(new
                {
                    success = true,
                    licenseInvalid = true,
                    licenseMessage = message
                });
            }

            // Format the message first (pre-process content)
            var formattedMessage = ChatMessagePreparer.Prepare(request.Message, request.ChatId, _chatService, _settingsService);

            // Require valid chatId
            if (!request.ChatId.HasValue || request.ChatId.Value <= 0)
            {
                return BadRequest(new { error = "Valid Chat ID is required".Translate() });
            }

            // Get the existing chat from database
            var chat = _chatService.GetChatById(request.ChatId.Value);
            if (chat == null)
            {
                return NotFound(new { error = "Chat not found".Translate() });
            }

            // Check if Claude Code is processing
            var isActive = _claudeCodeInstanceManager.IsProcessing(request.ChatId.Value);

            if (isActive)
            {
                // Claude Code is active - enqueue message for later processing (human-in-the-loop input)
                _logger.LogInformation("Claude Code is active for chat {ChatId}, enqueuing message: '{Message}'", chat.Id, formattedMessage.Substring(0, Math.Min(100, formattedMessage.Length)));
                // The requested model travels with the queued message, so the model choice
                // survives until the queue is processed.
                await _messageQueueProcessingService.EnqueueMessageAsync(chat.Id, formattedMessage, request.Model);

                // Broadcast updated queued messages to all connected clients
                var queuedMessages = await _messageQueueProcessingService.GetQueuedMessagesAsync(chat.Id);
                await _eventBroadcastService.BroadcastQueuedMessagesUpdateAsync(chat.Id, queuedMessages);

                _logger.LogInformation("Message enqueued for active Claude Code chat {ChatId}. Queued messages count: {Count}", chat.Id, queuedMessages.Count);
            }
            else
            {
                // Claude Code is not active - send message normally

                var chatSessionId = chat.SessionId;

                // Send message directly
                _ = _claudeCodeInstanceManager.SendMessageAsync(chat.Id, formattedMessage, chatSessionId, string.IsNullOrEmpty(request.Model) ? null : request.Model);

                _logger.LogInformation("Message sent directly to inactive Claude Code chat {ChatId}", chat.Id);
            }

            // Both paths return the formatted text, which is what was actually sent or queued, so
            // the client can show it in place of the raw input.
            return Ok(new
            {
                success = true,
                chatId = chat.Id,
                message = formattedMessage
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send message");
            return StatusCode(500, new { error = "Failed to send message".Translate() });
        }
    }

    /// <summary>
    /// Asks the backend manager to stop the chat's running instance and reports success once that
    /// call completes.
    /// </summary>
    [HttpPost("{chatId}/stop")]
    public async Task<IActionResult> StopChat(int chatId)
    {
        try
        {
            _logger.LogInformation("Stopping chat {ChatId}", chatId);
            await _claudeCodeInstanceManager.StopInstanceAsync(chatId);
            return Ok(new { success = true, message = "Chat stopped successfully".Translate() });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to stop chat {ChatId}", chatId);
            return StatusCode(500, new { error = "Failed to stop chat".Translate() });
        }
    }

    /// <summary>
    /// Rolls a chat back to a given message and continues from there. The backend manager returns
    /// the id that the client should follow next.
    /// </summary>
    [HttpPost("{chatId}/resume-from/{messageId}")]
    public async Task<IActionResult> ResumeFromMessage(int chatId, int messageId)
    {
        try
        {
            _logger.LogInformation("[Chat {ChatId}] Resume from message {MessageId} requested", chatId, messageId);

            var chat = _chatService.GetChatById(chatId);
            if (chat == null)
            {
                return NotFound(new { error = "Chat not found".Translate() });
            }

            var message = _chatService.GetMessageById(messageId);
            // A message is accepted only if it exists and belongs to this chat, so an id from
            // another chat gets 404.
            if (message == null || message.ChatId != chatId)
            {
                return NotFound(new { error = "Message not found in this chat".Translate() });
            }

            var queuedMessages = await _messageQueueProcessingService.GetQueuedMessagesAsync(chatId);
            // Resuming is refused with 409 while queued messages exist, because those messages
            // would otherwise be processed against the rewound history. The queuedMessagesPresent
            // flag lets the client offer to clear them.
            if (queuedMessages.Count > 0)
            {
                _logger.LogInformation("[Chat {ChatId}] Resume from message rejected: {Count} queued message(s)", chatId, queuedMessages.Count);
                return Conflict(new
                {
                    error = "This chat has queued messages — clear them before resuming from a message".Translate(),
                    queuedMessagesPresent = true
                });
            }

            try
            {
                // The manager reports refusals as InvalidOperationException with a short code in
                // Message. The filters below map "busy" to 409 and "unsupported" to 400, and any
                // other message is passed back as a 400 error.
                var newMessageId = await _claudeCodeInstanceManager.ResumeFromMessageAsync(chatId, messageId);
                return Ok(new { success = true, messageId = newMessageId });
            }
            catch (InvalidOperationException ex) when (ex.Message == "busy")
            {
                _logger.LogInformation("[Chat {ChatId}] Resume from message rejected: chat is busy", chatId);
                return Conflict(new
                {
                    error = "This chat is still processing — stop it or wait before resuming from a message".Translate(),
                    chatBusy = true
                });
            }
            catch (InvalidOperationException ex) when (ex.Message == "unsupported")
            {
                _logger.LogInformation("[Chat {ChatId}] Resume from message rejected: backend {Backend} is not supported",
                    chatId, _claudeCodeInstanceManager.GetBackendType(chatId));
                return BadRequest(new
                {
                    error = "This backend does not support resuming from a message".Translate(),
                    unsupportedBackend = true
                });
            }
            catch (InvalidOperationException ex)
            {
                _logger.LogInformation("[Chat {ChatId}] Resume from message {MessageId} failed: {Error}", chatId, messageId, ex.Message);
                // The manager's own exception message is returned untranslated.
                return BadRequest(new { error = ex.Message });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to resume chat {ChatId} from message {MessageId}", chatId, messageId);
            return StatusCode(500, new { error = "Failed to resume from message".Translate() });
        }
    }

    /// <summary>
    /// Stores a new model for the chat after confirming it exists. The value is written as given,
    /// without checking it here.
    /// </summary>
    [HttpPut("{chatId}/model")]
    public IActionResult UpdateChatModel(int chatId, [FromBody] UpdateChatModelRequest request)
    {
        try
        {
            var chat = _chatService.GetChatById(chatId);
            if (chat == null)
            {
                return NotFound(new { error = "Chat not found".Translate() });
            }

            _chatService.UpdateChatModel(chatId, request.Model);
            _logger.LogInformation("Updated model for chat {ChatId} to '{Model}'", chatId, request.Model);

            return Ok(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update model for chat {ChatId}", chatId);
            return StatusCode(500, new { error = "Failed to update chat model".Translate() });
        }
    }

    /// <summary>
    /// Stores a new skill for the chat after confirming it exists. GetMessages later reads it
    /// through ChatSkills.Resolve.
    /// </summary>
    [HttpPut("{chatId}/skill")]
    public IActionResult UpdateChatSkill(int chatId, [FromBody] UpdateChatSkillRequest request)
    {
        try
        {
            var chat = _chatService.GetChatById(chatId);
            if (chat == null)
            {
                return NotFound(new { error = "Chat not found".Translate() });
            }

            _chatService.UpdateChatSkill(chatId, request.Skill);
            _logger.LogInformation("Updated skill for chat {ChatId} to '{Skill}'", chatId, request.Skill);

            return Ok(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update skill for chat {ChatId}", chatId);
            return StatusCode(500, new { error = "Failed to update chat skill".Translate() });
        }
    }

    /// <summary>
    /// Sets or clears a chat's label, then broadcasts the change so other clients update their
    /// lists.
    /// </summary>
    [HttpPut("{chatId}/label")]
    public async Task<IActionResult> UpdateChatLabel(int chatId, [FromBody] UpdateChatLabelRequest request)
    {
        try
        {
            var chat = _chatService.GetChatById(chatId);
            if (chat == null)
            {
                return NotFound(new { error = "Chat not found".Translate() });
            }

            // A null request or a blank label clears the label: null is stored and broadcast.
            var label = string.IsNullOrWhiteSpace(request?.Label) ? null : request!.Label;
            var updated = await _chatService.SetChatLabelAsync(chatId, label);
            // A false result from SetChatLabelAsync is also reported as chat not found, which
            // covers a chat removed between the lookup above and the update.
            if (!updated)
            {
                return NotFound(new { error = "Chat not found".Translate() });
            }

            _eventBroadcastService.BroadcastChatLabelChangedAsync(chatId, label);
            _logger.LogInformation("Updated label for chat {ChatId} to '{Label}'", chatId, label ?? "(none)");

            return Ok(new { success = true });
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new { error = ex.Message.Translate() });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update label for chat {ChatId}", chatId);
            return StatusCode(500, new { error = "Failed to update chat label".Translate() });
        }
    }

    /// <summary>
    /// Light status poll that does not load messages. It returns whether the backend is processing,
    /// the session id and the totals stored on the chat row.
    /// </summary>
    [HttpGet("{chatId}/status")]
    public IActionResult GetChatStatus(int chatId)
    {
        try
        {
            var chat = _chatService.GetChatById(chatId);
            if (chat == null)
            {
                return NotFound(new { error = "Chat not found".Translate() });
            }

            var totals = new ChatTotalsDto
            {
                TotalProcessingTimeMs = chat.TotalProcessingTimeMs,
                TotalCost = chat.TotalCost,
                TotalInputTokens = chat.TotalInputTokens,
                TotalOutputTokens = chat.TotalOutputTokens,
                TotalCacheWriteTokens = chat.TotalCacheWriteTokens,
                TotalCacheReadTokens = chat.TotalCacheReadTokens
            };

            return Ok(new
            {
                chatId = chat.Id,
                isActive = _claudeCodeInstanceManager.IsProcessing(chatId), // Check if Claude Code is running (processing)
                sessionId = chat.SessionId,
                totals
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get chat status {ChatId}", chatId);
            return StatusCode(500, new { error = "Failed to get chat status".Translate() });
        }
    }

    /// <summary>
    /// Copies the backend session id of an earlier message onto a chat, so later sends to that chat
    /// continue that session. No awaits are needed, so every outcome is wrapped in Task.FromResult.
    /// </summary>
    [HttpPost("continue-conversation")]
    public Task<IActionResult> ContinueConversation([FromBody] ContinueConversationRequest request)
    {
        try
        {
            // Validate message ID
            if (request.MessageId <= 0)
            {
                return Task.FromResult<IActionResult>(BadRequest(new { error = "Message ID must be greater than 0".Translate() }));
            }

            _logger.LogInformation("Continue conversation requested for message {MessageId}", request.MessageId);

            // Get the message to find its session ID
            var message = _chatService.GetMessageById(request.MessageId);
            if (message == null)
            {
                return Task.FromResult<IActionResult>(NotFound(new { error = "Message not found".Translate() }));
            }

            // Validate message structure
            if (message.Id <= 0)
            {
                _logger.LogWarning("Message {MessageId} has invalid ID", request.MessageId);
                return Task.FromResult<IActionResult>(BadRequest(new { error = "Invalid message: message must have a valid ID".Translate() }));
            }

            // A default CreatedAt marks a message that was never properly stored.
            if (message.CreatedAt == default(DateTime))
            {
                _logger.LogWarning("Message {MessageId} has invalid creation date", request.MessageId);
                return Task.FromResult<IActionResult>(BadRequest(new { error = "Invalid message: message must have a valid creation date".Translate() }));
            }


            // Check if the message has a session ID from Claude Code
            var sessionId = message.SessionId;

            if (string.IsNullOrWhiteSpace(sessionId))
            {
                _logger.LogWarning("Message {MessageId} does not have a session ID from Claude Code", request.MessageId);
                return Task.FromResult<IActionResult>(BadRequest(new { error = "This message does not have a session ID. Only messages from Claude Code sessions can be continued.".Translate() }));
            }

            // Additional filtering for artificial/invalid session IDs
            if (sessionId.Trim().Length < 3 || 
                sessionId.Equals("null", StringComparison.OrdinalIgnoreCase) ||
                sessionId.Equals("undefined", StringComparison.OrdinalIgnoreCase) ||
                sessionId.StartsWith("session_"))
            {
                _logger.LogWarning("Message {MessageId} has invalid session ID format: {SessionId}", 
                    request.MessageId, sessionId);
                return Task.FromResult<IActionResult>(BadRequest(new { error = "Invalid session ID: This message does not contain a valid Claude Code session.".Translate() }));
            }

            // Validate session ID format (basic UUID-like validation for Claude Code session IDs)
            if (!sessionId.Contains('-') || sessionId.Length < 10)
            {
                _logger.LogWarning("Message {MessageId} has session ID that doesn't look like a Claude Code session: {SessionId}", 
                    request.MessageId, sessionId);
                return Task.FromResult<IActionResult>(BadRequest(new { error = "Invalid session ID: This message does not contain a valid Claude Code session.".Translate() }));
            }

            // Get the current chat
            var currentChat = _chatService.GetChatById(request.ChatId);
            if (currentChat == null)
            {
                return Task.FromResult<IActionResult>(NotFound(new { error = "Current chat not found".Translate() }));
            }

            // Additional validation before applying session ID
            if (string.IsNullOrEmpty(sessionId) || sessionId == "null" || sessionId == "undefined" || sessionId.Trim().Length < 3)
            {
                _logger.LogWarning("Rejecting invalid or artificial session ID in ChatController: {SessionId}", sessionId);
                return Task.FromResult<IActionResult>(BadRequest(new { error = "Invalid session ID: Session ID is not valid.".Translate() }));
            }

            // Update the current chat with the session ID from the message
            currentChat.SessionId = sessionId;
            currentChat.UpdatedAt = DateTime.UtcNow;
            _chatService.UpdateChat(currentChat);

            _logger.LogInformation("Session ID {SessionId} from Claude Code message {MessageId} applied to chat {ChatId}", 
                sessionId, request.MessageId, request.ChatId);

            // Return success with session context information
            return Task.FromResult<IActionResult>(Ok(new
            {
                success = true,
                sessionId = sessionId,
                chatId = request.ChatId,
                message = "Successfully continued conversation from Claude Code session".Translate()
            }));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to continue conversation for message {MessageId}", request.MessageId);
            return Task.FromResult<IActionResult>(StatusCode(500, new { error = "Failed to continue conversation".Translate() }));
        }
    }

    /// <summary>
    /// Returns the stored Raw field of one message, but only when the message belongs to the given
    /// chat; otherwise it answers 404.
    /// </summary>
    [HttpGet("{chatId}/message/{messageId}/raw")]
    public IActionResult GetMessageRawContent(int chatId, int messageId)
    {
        try
        {
            _logger.LogInformation("Getting raw content for message {MessageId} in chat {ChatId}", messageId, chatId);
            
            var message = _chatService.GetMessageById(messageId);
            if (message == null || message.ChatId != chatId)
            {
                _logger.LogWarning("Message not found with ID {MessageId} in chat {ChatId}", messageId, chatId);
                return NotFound(new { error = "Message not found".Translate() });
            }
            return Ok(new
            {
                success = true,
                raw = message.Raw,
                messageId = message.Id,
                chatId = message.ChatId
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get raw content for message {MessageId} in chat {ChatId}", messageId, chatId);
            return StatusCode(500, new { error = "Failed to get raw message content".Translate() });
        }
    }

    /// <summary>
    /// Aggregates usage since the from time. A missing or non-past value falls back to 00:00 UTC of
    /// the current day, so at 15:30 UTC with no from the window covers the last 15.5 hours.
    /// </summary>
    [HttpGet("stats")]
    public IActionResult GetStats([FromQuery] DateTime? from = null)
    {
        try
        {
            var now = DateTime.UtcNow;
            // A from that is not earlier than now would give an empty or negative window, so it is
            // replaced by the start of the UTC day.
            var effectiveFrom = from.HasValue && from.Value < now
                ? from.Value
                : new DateTime(now.Year, now.Month, now.Day, 0, 0, 0, DateTimeKind.Utc);
            var stats = _chatService.GetStatsForPeriod(effectiveFrom);

            return Ok(new StatsPeriodDto
            {
                PromptsCount = stats.PromptsCount,
                MessagesCount = stats.MessagesCount,
                TotalInputTokens = stats.TotalInputTokens,
                TotalOutputTokens = stats.TotalOutputTokens,
                TotalCacheReadTokens = stats.TotalCacheReadTokens,
                TotalCacheWriteTokens = stats.TotalCacheWriteTokens,
                TotalCost = stats.TotalCost,
                TotalProcessingTimeMs = stats.TotalProcessingTimeMs
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get stats for period");
            return StatusCode(500, new { error = "Failed to get stats".Translate() });
        }
    }

    /// <summary>
    /// Returns rolling windows of 5 hours, 24 hours, 7 days and 30 days, all measured back from a
    /// single now, plus an optional today window that begins at the client-supplied todayFrom.
    /// </summary>
    [HttpGet("stats-breakdown")]
    public IActionResult GetStatsBreakdown(DateTime? todayFrom = null)
    {
        try
        {
            var now = DateTime.UtcNow;
            // All windows are derived from the same now, so each shorter window lies inside each
            // longer one.
            var since5Hours = now.AddHours(-5);
            var since24Hours = now.AddHours(-24);
            var since7Days = now.AddDays(-7);
            var since30Days = now.AddDays(-30);

            var last5Hours = _chatService.GetStatsForPeriod(since5Hours);
            var last24Hours = _chatService.GetStatsForPeriod(since24Hours);
            var last7Days = _chatService.GetStatsForPeriod(since7Days);
            var last30Days = _chatService.GetStatsForPeriod(since30Days);

            var dto = new StatsBreakdownDto();

            // Today is filled only for a todayFrom in the past. This lets the client send its
            // local midnight, and when the value is missing or lies ahead, Today is not set by
            // this method.
            if (todayFrom.HasValue && todayFrom.Value < now)
            {
                var today = _chatService.GetStatsForPeriod(todayFrom.Value);
                dto.Today = new StatsPeriodDto
                {
                    PromptsCount = today.PromptsCount,
                    MessagesCount = today.MessagesCount,
                    TotalInputTokens = today.TotalInputTokens,
                    TotalOutputTokens = today.TotalOutputTokens,
                    TotalCacheReadTokens = today.TotalCacheReadTokens,
                    TotalCacheWriteTokens = today.TotalCacheWriteTokens,
                    TotalCost = today.TotalCost,
                    TotalProcessingTimeMs = today.TotalProcessingTimeMs
                };
            }

            dto.Last5Hours = new StatsPeriodDto
            {
                PromptsCount = last5Hours.PromptsCount,
                MessagesCount = last5Hours.MessagesCount,
                TotalInputTokens = last5Hours.TotalInputTokens,
                TotalOutputTokens = last5Hours.TotalOutputTokens,
                TotalCacheReadTokens = last5Hours.TotalCacheReadTokens,
                TotalCacheWriteTokens = last5Hours.TotalCacheWriteTokens,
                TotalCost = last5Hours.TotalCost,
                TotalProcessingTimeMs = last5Hours.TotalProcessingTimeMs
            };
            dto.Last24Hours = new StatsPeriodDto
            {
                PromptsCount = last24Hours.PromptsCount,
                MessagesCount = last24Hours.MessagesCount,
                TotalInputTokens = last24Hours.TotalInputTokens,
                TotalOutputTokens = last24Hours.TotalOutputTokens,
                TotalCacheReadTokens = last24Hours.TotalCacheReadTokens,
                TotalCacheWriteTokens = last24Hours.TotalCacheWriteTokens,
                TotalCost = last24Hours.TotalCost,
                TotalProcessingTimeMs = last24Hours.TotalProcessingTimeMs
            };
            dto.Last7Days = new StatsPeriodDto
            {
                PromptsCount = last7Days.PromptsCount,
                MessagesCount = last7Days.MessagesCount,
                TotalInputTokens = last7Days.TotalInputTokens,
                TotalOutputTokens = last7Days.TotalOutputTokens,
                TotalCacheReadTokens = last7Days.TotalCacheReadTokens,
                TotalCacheWriteTokens = last7Days.TotalCacheWriteTokens,
                TotalCost = last7Days.TotalCost,
                TotalProcessingTimeMs = last7Days.TotalProcessingTimeMs
            };
            dto.Last30Days = new StatsPeriodDto
            {
                PromptsCount = last30Days.PromptsCount,
                MessagesCount = last30Days.MessagesCount,
                TotalInputTokens = last30Days.TotalInputTokens,
                TotalOutputTokens = last30Days.TotalOutputTokens,
                TotalCacheReadTokens = last30Days.TotalCacheReadTokens,
                TotalCacheWriteTokens = last30Days.TotalCacheWriteTokens,
                TotalCost = last30Days.TotalCost,
                TotalProcessingTimeMs = last30Days.TotalProcessingTimeMs
            };

            return Ok(dto);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get stats breakdown");
            return StatusCode(500, new { error = "Failed to get stats breakdown".Translate() });
        }
    }

    /// <summary>
    /// Builds the translated markdown notice that SendMessage returns for an invalid license. It
    /// uses the expired wording when an expired license exists and the activation wording
    /// otherwise.
    /// </summary>
    private string FormatLicenseExpiredMessage(Models.LicenseStatus status)
    {
        if (status.IsExpired && status.License != null)
        {
            // DaysRemaining is taken as its absolute value, since an expired license counts below
            // zero. For example, -3 gives "3 days ago" and 0 gives "today".
            var daysSinceExpiry = Math.Abs(status.DaysRemaining);
            var daysText = daysSinceExpiry == 0
                ? "today"
                : "{days} days ago".Translate(new Dictionary<string, string> { ["days"] = daysSinceExpiry.ToString() });

            // Product name and license URL come from the current brand, so the notice follows the
            // active branding.
            var brand = Services.BrandService.Current.CurrentBrand;

            return "{productName} license expired {daysText}, please [click here](license://open) to update your license or visit [{url}]({url}) to upgrade."
                .Translate(new Dictionary<string, string>
                {
                    ["productName"] = brand.ProductName,
                    ["daysText"] = daysText,
                    ["url"] = brand.GetUrl("code/license")
                });
        }

        return "No valid {productName} license found, please [click here](license://open) to activate your license or visit [{url}]({url}) to purchase."
            .Translate(new Dictionary<string, string>
            {
                ["productName"] = Services.BrandService.Current.CurrentBrand.ProductName,
                ["url"] = Services.BrandService.Current.GetUrl("code/license")
            });
    }

    /// <summary>
    /// Runs one button from an assistant message when the user clicks it. The button is chosen by
    /// its index in the list that AgentButtonParser extracts.
    /// </summary>
    [HttpPost("agent-button-action")]
    public async Task<IActionResult> AgentButtonAction([FromBody] AgentButtonActionRequest request)
    {
        try
        {
            // Ids must be positive and the index must not be negative. The upper bound of the
            // index can only be checked after the buttons are parsed.
            if (request.ChatId <= 0 || request.MessageId <= 0 || request.ButtonIndex < 0)
            {
                return BadRequest(new { error = "Invalid request parameters".Translate() });
            }

            _logger.LogInformation("Agent button action requested: chat {ChatId}, message {MessageId}, button {ButtonIndex}",
                request.ChatId, request.MessageId, request.ButtonIndex);

            var message = _chatService.GetMessageById(request.MessageId);

            // The message must belong to the chat in the request, so a button cannot be triggered
            // through another chat's id.
            if (message == null || message.ChatId != request.ChatId)
            {
                return NotFound(new { error = "Message not found".Translate() });
            }

            if (message.Content is not Data.AssistantMessageContent)
            {
                return BadRequest(new { error = "Message is not an assistant message".Translate() });
            }

            // Buttons are parsed again from the stored message on each call, so the index is
            // resolved against what the server holds, not against what the client shows.
            var (_, buttons) = AgentButtonParser.Extract(message);

            if (request.ButtonIndex >= buttons.Count)
            {
                return BadRequest(new { error = "Button index out of range".Translate() });
            }

            var button = buttons[request.ButtonIndex];

            // "send" is the only action handled. Any other action gets 200 with success false and
            // an untranslated error naming the action.
            if (button.Action == "send")
            {
                var sendResult = await _agentButtonExecutionService.ExecuteSendAsync(request.ChatId, button);
                return Ok(new { success = sendResult.Success, newChatId = sendResult.NewChatId });
            }

            return Ok(new { success = false, error = "Unknown action: " + button.Action });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to execute agent button action for chat {ChatId}", request.ChatId);
            return StatusCode(500, new { error = "Failed to execute button action".Translate() });
        }
    }

    /// <summary>
    /// Runs an agent button automatically at most once per chat, message and button. Clients race
    /// to claim it, and only the winner executes the button and broadcasts the outcome.
    /// </summary>
    [HttpPost("agent-button-autoclick")]
    public async Task<IActionResult> AgentButtonAutoclick([FromBody] AgentButtonAutoclickRequest request)
    {
        try
        {
            if (request.ChatId <= 0 || request.MessageId <= 0 || request.ButtonIndex < 0)
            {
                return BadRequest(new { error = "Invalid request parameters".Translate() });
            }

            _logger.LogInformation("Agent button autoclick claim: chat {ChatId}, message {MessageId}, button {ButtonIndex}",
                request.ChatId, request.MessageId, request.ButtonIndex);

            // TryClaim decides the race. A loser whose existing entry has a non-default ClaimedAt
            // gets alreadyClaimed with the stored result, which may be null while the winner is
            // still working. A failed claim whose ClaimedAt is still default does not stop
            // execution.
            var claimed = _autoclickService.TryClaim(request.ChatId, request.MessageId, request.ButtonIndex, out var existing);
            if (!claimed && existing.ClaimedAt != default)
            {
                return Ok(new
                {
                    claimed = false,
                    alreadyClaimed = true,
                    result = existing.Result != null ? new { success = existing.Result.Success, newChatId = existing.Result.NewChatId } : null
                });
            }

            var message = _chatService.GetMessageById(request.MessageId);
            // The pattern test also covers a missing message, because a null Content does not
            // match. That makes the null-forgiving use below hold.
            if (message?.Content is not Data.AssistantMessageContent)
            {
                return BadRequest(new { error = "Message not found or not an assistant message".Translate() });
            }

            var (_, buttons) = AgentButtonParser.Extract(message!);
            if (request.ButtonIndex >= buttons.Count)
            {
                return BadRequest(new { error = "Button index out of range".Translate() });
            }

            var button = buttons[request.ButtonIndex];
            // newChatId stays null when the action is not "send" or the send fails.
            int? newChatId = null;
            if (button.Action == "send")
            {
                var sendResult = await _agentButtonExecutionService.ExecuteSendAsync(request.ChatId, button);
                if (sendResult.Success) newChatId = sendResult.NewChatId;
            }

            // The result is recorded before broadcasting, so a client that claims later reads it
            // from the autoclick service.
            _autoclickService.SetResult(request.ChatId, request.MessageId, request.ButtonIndex, newChatId);
            await _eventBroadcastService.BroadcastAgentButtonAutoclickAsync(request.ChatId, request.MessageId, request.ButtonIndex, newChatId);

            // The reply reports success true whenever execution ran to this point. Whether a new
            // chat was opened shows only in newChatId.
            return Ok(new
            {
                claimed = true,
                alreadyClaimed = false,
                result = new { success = true, newChatId }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to execute agent button autoclick for chat {ChatId}", request.ChatId);
            return StatusCode(500, new { error = "Failed to execute button autoclick".Translate() });
        }
    }

    /// <summary>
    /// Withdraws a pending autoclick. The cancellation is broadcast only when TryCancel reports
    /// one, and the reply is 200 with the cancelled flag either way.
    /// </summary>
    [HttpPost("agent-button-autoclick-cancel")]
    public async Task<IActionResult> AgentButtonAutoclickCancel([FromBody] AgentButtonAutoclickRequest request)
    {
        try
        {
            if (request.ChatId <= 0 || request.MessageId <= 0 || request.ButtonIndex < 0)
            {
                return BadRequest(new { error = "Invalid request parameters".Translate() });
            }

            var cancelled = _autoclickService.TryCancel(request.ChatId, request.MessageId, request.ButtonIndex);

            if (cancelled)
            {
                _logger.LogInformation("Agent button autoclick cancelled: chat {ChatId}, message {MessageId}, button {ButtonIndex}",
                    request.ChatId, request.MessageId, request.ButtonIndex);
                await _eventBroadcastService.BroadcastAgentButtonAutoclickCancelledAsync(request.ChatId, request.MessageId, request.ButtonIndex);
            }

            return Ok(new { cancelled });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to cancel agent button autoclick for chat {ChatId}", request.ChatId);
            return StatusCode(500, new { error = "Failed to cancel button autoclick".Translate() });
        }
    }

}
