/*
 * Exposes an anonymous HTTP API under api/remote through which outside callers create chats, check
 * their progress, read their messages and list Telegram bots. Creating a chat stores it through
 * ChatService, can queue a first prompt with MessageQueueProcessingService, and can bind the chat
 * to a bot. A failed bind is reported in the response body, not as a failed request. The status
 * endpoint combines AgentBackendManager's processing flag with the queue length into one status
 * word. The message endpoint turns each stored message into plain text through ExtractContent and
 * can return only messages at or after a given timestamp.
 */
using Agent.DTOs.RemoteApi;
using Agent.Services;
using Agent.Services.AgentBackends;
using Agent.Data;
using Agent.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Agent.Controllers;

[ApiController]
[Route("api/remote")]
[AllowAnonymous]
public class RemoteApiController : ControllerBase
{
    private readonly ChatService _chatService;
    private readonly MessageQueueProcessingService _queueService;
    private readonly AgentBackendManager _instanceManager;
    private readonly BotsSettingsService _botsSettingsService;
    private readonly Agent.Services.TelegramBots.TelegramBotsService _telegramBotsService;
    private readonly ILogger<RemoteApiController> _logger;

    public RemoteApiController(
        ChatService chatService,
        MessageQueueProcessingService queueService,
        AgentBackendManager instanceManager,
        BotsSettingsService botsSettingsService,
        Agent.Services.TelegramBots.TelegramBotsService telegramBotsService,
        ILogger<RemoteApiController> logger)
    {
        _chatService = chatService;
        _queueService = queueService;
        _instanceManager = instanceManager;
        _botsSettingsService = botsSettingsService;
        _telegramBotsService = telegramBotsService;
        _logger = logger;
    }

    /// <summary>
    /// POST /api/remote/chats - Create a new chat and optionally queue an initial prompt.
    /// </summary>
    [HttpPost("chats")]
    [ProducesResponseType(typeof(CreateChatResponseDto), StatusCodes.Status201Created)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(StatusCodes.Status503ServiceUnavailable)]
    public async Task<ActionResult<CreateChatResponseDto>> CreateChat([FromBody] CreateChatRequestDto request)
    {
        // Whitespace-only prompts count as no prompt; this one flag decides both whether anything
        // is enqueued and whether Status reads "queued" or "created".
        bool hasPrompt = !string.IsNullOrWhiteSpace(request.Prompt);

        try
        {
            _logger.LogInformation("Creating new remote API chat with title: {Title}, model: {Model}, hasPrompt: {HasPrompt}", 
                request.Title ?? "Remote API Chat", 
                request.Model ?? "default",
                hasPrompt);

            // Create the chat with the provided model, skill, and system prompt
            var chat = new Chat
            {
                Title = request.Title ?? "Remote API Chat",
                Model = request.Model,
                Skill = Agent.Helpers.ChatSkills.Resolve(request.Skill),
                SystemPrompt = request.SystemPrompt,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };

            // The returned id is used for the queue entry, the bot binding and the response URL,
            // so those steps must run after this call.
            var chatId = _chatService.CreateChat(chat);

            // Enqueue the initial prompt only when one is provided.
            if (hasPrompt)
            {
                // The null-forgiving operator rests on the hasPrompt check above, which already
                // rejected null and blank prompts.
                await _queueService.EnqueueMessageAsync(chatId, request.Prompt!);
            }

            // Optional: link the new chat to a configured Telegram bot.
            Agent.Services.TelegramBots.BotBindResult? botBind = null;
            // The bind has its own try block, so a thrown exception becomes a BotBindResult with
            // reason Error and the exception text as its note, and the chat is still returned with
            // 201.
            if (!string.IsNullOrWhiteSpace(request.BotId))
            {
                try
                {
                    botBind = await _telegramBotsService.BindBotToChatAsync(request.BotId, chatId);
                }
                catch (Exception botEx)
                {
                    _logger.LogError(botEx, "Bot {BotId} link failed for remote chat {ChatId}", request.BotId, chatId);
                    botBind = new Agent.Services.TelegramBots.BotBindResult
                    {
                        Reason = Agent.Services.TelegramBots.BotBindReason.Error,
                        Note = botEx.Message,
                        Error = botEx,
                    };
                }
            }

            _logger.LogInformation("Successfully created chat {ChatId} with model {Model}", chatId, request.Model ?? "default");

            // Url is relative to the site root, for example chat 42 gives "/42". BotLinked and
            // BotLinkNote stay null when no BotId was sent.
            var response = new CreateChatResponseDto
            {
                ChatId = chatId,
                Url = $"/{chatId}",
                Status = hasPrompt ? "queued" : "created",
                CreatedAt = chat.CreatedAt,
                BotLinked = botBind?.Linked,
                BotLinkNote = botBind?.Note,
            };

            // The Location header is empty, so callers must read ChatId and Url from the body.
            return Created(string.Empty, response);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create chat");
            // Any exception outside the bot bind, including one from enqueueing after the chat was
            // created, becomes a 500 whose Details carry the raw exception message.
            return StatusCode(StatusCodes.Status500InternalServerError, new ErrorResponseDto
            {
                Error = "InternalServerError",
                Message = "Failed to create chat".Translate(),
                Details = ex.Message
            });
        }
    }

    /// <summary>
    /// GET /api/remote/bots - list configured Telegram bots with runtime status.
    /// </summary>
    [HttpGet("bots")]
    [ProducesResponseType(typeof(BotsResponseDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status401Unauthorized)]
    public ActionResult<BotsResponseDto> GetBots()
    {
        // Configuration is loaded only to look up titles by bot id.
        var configs = _botsSettingsService.Load().Bots;
        // The list follows the runtime statuses, not the configuration; a status whose id has no
        // entry in the configuration gets an empty Title.
        var bots = _telegramBotsService.GetStatus()
            .Select(status => new RemoteBotDto
            {
                Id = status.Id,
                Title = configs.TryGetValue(status.Id, out var cfg) ? cfg.Title : string.Empty,
                Enabled = status.Enabled,
                Running = status.Running,
                PollingError = status.PollingError,
            })
            .ToList();

        return Ok(new BotsResponseDto { Bots = bots });
    }

    /// <summary>
    /// GET /api/remote/chats/{chatId}/status - Get the current processing status of a chat and queue.
    /// </summary>
    [HttpGet("chats/{chatId}/status")]
    [ProducesResponseType(typeof(ChatStatusResponseDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesResponseType(StatusCodes.Status401Unauthorized)]
    public ActionResult<ChatStatusResponseDto> GetChatStatus(int chatId)
    {
        // The chat is loaded with its messages because the response reports their count.
        var chat = _chatService.GetChatWithMessages(chatId);
        if (chat == null)
        {
            _logger.LogWarning("Chat {ChatId} not found", chatId);
            return NotFound(new ErrorResponseDto
            {
                Error = "NotFound",
                Message = "Chat {chatId} not found".Translate(null, new Dictionary<string, string> { ["chatId"] = chatId.ToString() })
            });
        }

        // Check if instance is currently processing
        var isProcessing = _instanceManager.IsProcessing(chatId);
        
        // Get queue status
        var status = isProcessing ? "processing" : "completed";
        // The status is chosen in this order: an active backend gives "processing", then a
        // non-empty queue gives "queued", otherwise "completed". For example, a chat that is not
        // processing with 2 queued messages reports "queued". Reading .Result blocks this request
        // thread until the count arrives.
        var hasQueuedMessages = _queueService.GetQueuedMessageCountAsync(chatId).Result > 0;
        if (hasQueuedMessages && !isProcessing)
        {
            status = "queued";
        }

        // A chat whose Messages collection is null reports MessageCount 0.
        var response = new ChatStatusResponseDto
        {
            ChatId = chat.Id,
            Status = status,
            Title = chat.Title,
            CreatedAt = chat.CreatedAt,
            UpdatedAt = chat.UpdatedAt,
            MessageCount = chat.Messages?.Count ?? 0,
            TotalCost = chat.TotalCost
        };

        return Ok(response);
    }

    /// <summary>
    /// GET /api/remote/chats/{chatId}/messages - Retrieve messages from a chat, optionally filtered by timestamp.
    /// </summary>
    [HttpGet("chats/{chatId}/messages")]
    [ProducesResponseType(typeof(MessagesResponseDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesResponseType(StatusCodes.Status401Unauthorized)]
    public ActionResult<MessagesResponseDto> GetMessages(int chatId, [FromQuery] string? since)
    {
        var chat = _chatService.GetChatWithMessages(chatId);
        if (chat == null)
        {
            _logger.LogWarning("Chat {ChatId} not found", chatId);
            return NotFound(new ErrorResponseDto
            {
                Error = "NotFound",
                Message = "Chat {chatId} not found".Translate(null, new Dictionary<string, string> { ["chatId"] = chatId.ToString() })
            });
        }

        // Parse the since parameter if provided
        DateTimeOffset? sinceTimestamp = null;
        // An empty or unparseable since value is ignored and all messages are returned. A parsed
        // value is converted to UTC and compared with >=, so a timestamp of "+02:00 10:00" matches
        // messages created at 08:00 UTC or later, including one created exactly at that moment.
        if (!string.IsNullOrEmpty(since) && DateTimeOffset.TryParse(since, out var parsedDate))
        {
            sinceTimestamp = parsedDate;
        }

        // Filter messages based on the since parameter
        var filteredMessages = chat.Messages
            ?.Where(m => !sinceTimestamp.HasValue || m.CreatedAt >= sinceTimestamp.Value.UtcDateTime)
            .OrderBy(m => m.CreatedAt)
            .Select(m => new RemoteApiMessageDto
            {
                Id = m.Id,
                Role = m.Role,
                Content = ExtractContent(m),
                CreatedAt = m.CreatedAt,
                Tokens = new TokenCountDto
                {
                    Input = m.InputTokens,
                    Output = m.OutputTokens
                },
                Cost = m.Cost
            })
            .ToList() ?? new List<RemoteApiMessageDto>();

        // Since echoes the raw query string, even when it could not be parsed and no filter was
        // applied.
        var response = new MessagesResponseDto
        {
            ChatId = chat.Id,
            Messages = filteredMessages,
            Since = since
        };

        return Ok(response);
    }

    /// <summary>
    /// Extract plain-text content from a ChatMessage.
    /// </summary>
    private string ExtractContent(ChatMessage message)
    {
        // Assistant text has its tags removed by AgentButtonParser.StripTags. A tool call is shown
        // only as "Tool: " plus its name. Any other content type falls back to the Raw string, or
        // to an empty string when Raw is null.
        return message.Content switch
        {
            UserInputMessageContent u => u.Text,
            AssistantMessageContent a => Agent.Services.AgentButtonParser.StripTags(a.Content),
            ErrorContent e => e.Message,
            ToolUseContent t => $"Tool: {t.Name}",
            ToolResultContent r => r.Content,
            _ => message.Raw ?? string.Empty
        };
    }

    /// <summary>
    /// Common error response builder.
    /// </summary>
    protected ActionResult<ErrorResponseDto> ErrorResponse(int statusCode, string error, string message, string details = "")
    {
        // The body is an ErrorResponseDto with the given status code, and Details defaults to an
        // empty string when not supplied.
        return StatusCode(statusCode, new ErrorResponseDto
        {
            Error = error,
            Message = message,
            Details = details
        });
    }
}
