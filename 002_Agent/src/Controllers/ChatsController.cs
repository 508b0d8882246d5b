/*
 * Serves the chat list and chat lifecycle endpoints, reading and writing chats through ChatService
 * and asking AgentBackendManager whether each chat is processing. The list and incremental-update
 * endpoints project chats into the same shape, adding a processing flag and per-second rates, and
 * log the serialized payload size. Chat creation picks skill and model from the request, then from
 * a chat named by FromChatId, then from saved settings. With ReuseEmpty it may hand back an
 * existing empty chat instead of creating one, and it registers a launch with
 * PromptsDispatchService in either case. Every action turns an exception into a logged 500 with a
 * translated message.
 */
using System.Text.Json;
using Agent.Data;
using Agent.Services;
using Agent.Services.AgentBackends;
using Agent.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Agent.Controllers;

[ApiController]
[Route("api/chats")]
[Authorize]
public class ChatsController : ControllerBase
{
    private readonly ChatService _chatService;
    private readonly ILogger<ChatsController> _logger;
	private readonly SettingsService _settingsService;
	private readonly AgentBackendManager _instanceManager;
	private readonly PromptsDispatchService _promptsDispatchService;

	public ChatsController(
		ChatService chatService,
		ILogger<ChatsController> logger,
		SettingsService settingsService,
		AgentBackendManager instanceManager,
		PromptsDispatchService promptsDispatchService)
	{
		_chatService = chatService;
		_logger = logger;
		_settingsService = settingsService;
		_instanceManager = instanceManager;
		_promptsDispatchService = promptsDispatchService;
	}

	[HttpGet]
	public IActionResult GetChats([FromQuery] bool includeSubagents = false)
    {
        try
        {
			// includeSubagents is forwarded to the service; a blank title is replaced with the
			// translated "untitled" text, and a null label becomes an empty string.
			var chats = _chatService.GetChatList(includeSubagents)
				.Select(c => new
				{
					c.Id,
					title = !string.IsNullOrWhiteSpace(c.Title) ? c.Title : Extensions.Translate("untitled"),
					context = "",
					c.CreatedAt,
					c.UpdatedAt,
					indicator = _instanceManager.IsProcessing(c.Id),
					messageCount = c.MessageCount,
					totalProcessingTimeMs = c.TotalProcessingTimeMs,
					totalCost = c.TotalCost,
					totalInputTokens = c.TotalInputTokens,
					totalOutputTokens = c.TotalOutputTokens,
					totalCacheWriteTokens = c.TotalCacheWriteTokens,
					totalCacheReadTokens = c.TotalCacheReadTokens,
					model = c.Model,
					skill = ChatSkills.Resolve(c.Skill),
					label = c.Label ?? string.Empty,
					commits = c.Commits,
					prompts = c.Prompts,
					parentChatId = c.ParentChatId,
					agentId = c.AgentId,
					agentDescription = c.AgentDescription,
					subAgentCount = c.SubAgentCount,
					agenticInputTokens = c.AgenticInputTokens,
					agenticOutputTokens = c.AgenticOutputTokens,
					agenticCacheWriteTokens = c.AgenticCacheWriteTokens,
					agenticCacheReadTokens = c.AgenticCacheReadTokens,
					agenticTotalCost = c.AgenticTotalCost,
					agenticTotalProcessingTimeMs = c.AgenticTotalProcessingTimeMs,
					agenticMessageCount = c.AgenticMessageCount,
					msgPerSec = c.TotalProcessingTimeMs > 0 ? (c.MessageCount * 1000.0) / c.TotalProcessingTimeMs : 0.0,
					tokensPerSec = c.TotalProcessingTimeMs > 0 ? (c.TotalOutputTokens * 1000.0) / c.TotalProcessingTimeMs : 0.0
				})
				.ToList();

			var response = new { chats };
			// The response is serialized here only to measure its size for the log line below; the
			// framework serializes it again when writing the result.
			var payloadSize = JsonSerializer.SerializeToUtf8Bytes(response).Length;

			_logger.LogInformation(
				"GetChats: Returning {ChatCount} chats, JSON payload size: {JsonSize} bytes ({JsonSizeKB:F2} KB)",
				chats.Count,
				payloadSize,
				payloadSize / 1024.0);

			return Ok(response);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get chats list");
            return StatusCode(500, new { error = Extensions.Translate("Failed to load chats") });
        }
    }

	[HttpGet("active")]
	public IActionResult GetActiveChats()
	{
		try
		{
			// Chat ids that have a backend are narrowed to those whose backend reports it is
			// processing right now.
			var activeChats = _instanceManager.GetActiveChatIds()
				.Where(id => _instanceManager.IsProcessing(id))
				.ToList();
			return Ok(new { activeChats });
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to get active chats");
			return StatusCode(500, new { error = Extensions.Translate("Failed to get active chats") });
		}
	}

	[HttpPost("create")]
    public Task<IActionResult> CreateChat([FromBody] CreateChatRequest? request = null)
    {
        try
        {
            // A null body is allowed, so every request read below uses ?. and falls back to
            // inherited or saved values.
            var inherited = _chatService.GetNewChatInheritance(request?.FromChatId);

			// Skill order is request, then the inherited chat, then the "selectedSkill" setting;
			// an inherited chat wins even if its skill is blank, while the model below needs a
			// non-blank inherited value.
			var skill = !string.IsNullOrWhiteSpace(request?.Skill)
				? ChatSkills.Resolve(request?.Skill)
				: inherited != null
					? inherited.Value.Skill
					: ChatSkills.Resolve(_settingsService.GetSettingAsync("selectedSkill").GetAwaiter().GetResult()?.ToString());

			var requestedModel = request?.Model;
			// A request model is trimmed; with no request model and a blank inherited one, the
			// "selectedModel" setting is read synchronously and may end up null.
			var model = !string.IsNullOrWhiteSpace(requestedModel)
				? requestedModel.Trim()
				: !string.IsNullOrWhiteSpace(inherited?.Model)
					? inherited.Value.Model
					: _settingsService.GetSettingAsync("selectedModel").GetAwaiter().GetResult()?.ToString();

            // This object is only stored if no empty chat is reused below.
            var newChat = new Chat
            {
                SessionId = null,
                Title = Extensions.Translate("untitled"),
                Model = model,
                Skill = skill,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow,
                Messages = new List<ChatMessage>()
            };

			if (request?.ReuseEmpty == true)
			{
				// Busy chats are excluded so that a chat already being used by the prompt
				// dispatcher is never handed out as an empty one.
				var busyChatIds = _promptsDispatchService.GetBusyChatIds();
				var reusedChatId = _chatService.TryReuseEmptyChat(model, skill, busyChatIds);
				if (reusedChatId.HasValue)
				{
					// The launch is registered for the reused chat too, so a reused chat and a new
					// one are tracked the same way when ReuseEmpty is set.
					_promptsDispatchService.RegisterLaunch(reusedChatId.Value);
					_logger.LogInformation(
						"Reusing fresh empty chat {ChatId} for manually sent prompt",
						reusedChatId.Value);
					return Task.FromResult<IActionResult>(Ok(new
					{
						success = true,
						chatId = reusedChatId.Value,
						skill,
						model,
						reused = true
					}));
				}
			}

			var chatId = _chatService.CreateChat(newChat);
			// RegisterLaunch runs only on the ReuseEmpty path; a plain create does not notify the
			// dispatcher.
			if (request?.ReuseEmpty == true)
			{
				_promptsDispatchService.RegisterLaunch(chatId);
			}
			return Task.FromResult<IActionResult>(Ok(new { success = true, chatId, skill, model, reused = false, message = Extensions.Translate("New chat created successfully") }));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create new chat");
            return Task.FromResult<IActionResult>(StatusCode(500, new { success = false, error = Extensions.Translate("Failed to create new chat") }));
        }
    }
	/// <summary>
	/// Body for the create action; FromChatId names the chat whose skill and model may be
	/// inherited.
	/// </summary>
	public class CreateChatRequest
	{
		public int? FromChatId { get; set; }
		public bool ReuseEmpty { get; set; }
		public string Skill { get; set; } = "";
		public string Model { get; set; } = "";
	}

	[HttpDelete("{id}")]
    public IActionResult DeleteChat(int id)
    {
        try
        {
            // Any failure inside DeleteChat is reported as a 500; no separate not-found response
            // exists here.
            _chatService.DeleteChat(id);
            return Ok(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete chat {ChatId}", id);
            return StatusCode(500, new { error = Extensions.Translate("Failed to delete chat") });
        }
    }

    [HttpGet("prompts-last-5-hours")]
    public IActionResult GetPromptsCountLast5Hours()
    {
        try
        {
            var count = _chatService.GetPromptsCountLast5Hours();
            return Ok(new { count });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get prompts count for last 5 hours");
            return StatusCode(500, new { error = Extensions.Translate("Failed to get prompts count") });
        }
    }

    [HttpGet("daily-stats")]
    public IActionResult GetDailyStats()
    {
        try
        {
            // The service returns seven values; the second is discarded and the rest are renamed
            // with a "today" prefix for the client.
            var (promptCount, _, inputTokens, outputTokens, cacheReadTokens, cacheWriteTokens, totalCost) = _chatService.GetDailyStats();
            return Ok(new { 
                todayInputTokens = inputTokens,
                todayOutputTokens = outputTokens,
                todayCacheReadTokens = cacheReadTokens,
                todayCacheWriteTokens = cacheWriteTokens,
                todayPromptCount = promptCount,
                todayCosts = totalCost
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get daily stats");
            return StatusCode(500, new { error = Extensions.Translate("Failed to get daily stats") });
        }
    }

	[HttpGet("updates")]
	public IActionResult GetChatUpdates([FromQuery] DateTime since)
	{
		try
		{
			// Ensure the DateTime is treated as UTC
			if (since.Kind == DateTimeKind.Unspecified)
			{
				// Only Unspecified is reinterpreted; a value already marked Local or Utc is passed
				// on unchanged.
				since = DateTime.SpecifyKind(since, DateTimeKind.Utc);
			}

			var (updatedChats, deletedChatIds) = _chatService.GetChatUpdates(since);

			// Transform updatedChats to match GetChats() format with calculated fields
			var formattedChats = updatedChats.Select(c => new
			{
				c.Id,
				title = !string.IsNullOrWhiteSpace(c.Title) ? c.Title : Extensions.Translate("untitled"),
				context = "",
				c.CreatedAt,
				c.UpdatedAt,
				indicator = _instanceManager.IsProcessing(c.Id),
				messageCount = c.MessageCount,
				totalProcessingTimeMs = c.TotalProcessingTimeMs,
				totalCost = c.TotalCost,
				totalInputTokens = c.TotalInputTokens,
				totalOutputTokens = c.TotalOutputTokens,
				totalCacheWriteTokens = c.TotalCacheWriteTokens,
				totalCacheReadTokens = c.TotalCacheReadTokens,
				model = c.Model,
				skill = ChatSkills.Resolve(c.Skill),
				label = c.Label ?? string.Empty,
				commits = c.Commits,
				prompts = c.Prompts,
				parentChatId = c.ParentChatId,
				agentId = c.AgentId,
				agentDescription = c.AgentDescription,
				subAgentCount = c.SubAgentCount,
				agenticInputTokens = c.AgenticInputTokens,
				agenticOutputTokens = c.AgenticOutputTokens,
				agenticCacheWriteTokens = c.AgenticCacheWriteTokens,
				agenticCacheReadTokens = c.AgenticCacheReadTokens,
				agenticTotalCost = c.AgenticTotalCost,
				agenticTotalProcessingTimeMs = c.AgenticTotalProcessingTimeMs,
				agenticMessageCount = c.AgenticMessageCount,
				msgPerSec = c.TotalProcessingTimeMs > 0 ? (c.MessageCount * 1000.0) / c.TotalProcessingTimeMs : 0.0,
				tokensPerSec = c.TotalProcessingTimeMs > 0 ? (c.TotalOutputTokens * 1000.0) / c.TotalProcessingTimeMs : 0.0
			});

			// formattedChats is a deferred query, so IsProcessing runs for each chat every time it
			// is enumerated, once for the size measurement and again when the response is written.
			var response = new
			{
				updatedChats = formattedChats,
				deletedChatIds
			};
			var payloadSize = JsonSerializer.SerializeToUtf8Bytes(response).Length;

			_logger.LogInformation(
				"GetChatUpdates: Since {Since}, returning {UpdatedCount} updated chats, {DeletedCount} deleted chats, JSON payload size: {JsonSize} bytes ({JsonSizeKB:F2} KB)",
				since,
				updatedChats.Count,
				deletedChatIds.Count,
				payloadSize,
				payloadSize / 1024.0);

			return Ok(response);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to get chat updates since {Since}", since);
			return StatusCode(500, new { error = Extensions.Translate("Failed to get chat updates") });
		}
	}

	[HttpGet("{chatId}/subagents")]
	public IActionResult GetSubagentChats(int chatId)
	{
		try
		{
			// The subagent list for the given parent is returned as the service provides it,
			// without the projection used by the list endpoints.
			var subagentChats = _chatService.GetSubagentChats(chatId);
			return Ok(new { subagents = subagentChats });
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to get subagent chats for chat {ChatId}", chatId);
			return StatusCode(500, new { error = Extensions.Translate("Failed to get subagent chats") });
		}
	}
}
