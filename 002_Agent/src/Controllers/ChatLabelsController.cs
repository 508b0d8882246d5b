/*
 * Serves the REST endpoints that list, create, rename and delete chat labels, with
 * ChatLabelsService holding the label file and reporting an MD5 hash of it. Each successful write
 * goes through the service and then sends a chatLabelsChanged SignalR message with the new hash to
 * every connected client. Update and delete pass a client-supplied expected hash to the service.
 * When the service throws InvalidOperationException, the endpoint answers 409 with should_reload
 * set. Renames and deletes also rewrite the label stored on chats through ChatService, and a
 * rename announces each affected chat through EventBroadcastService.
 */
using Agent.Services;
using Agent.Hubs;
using Agent.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;

namespace Agent.Controllers;

[ApiController]
[Route("api/chat-labels")]
[Authorize]
public class ChatLabelsController : ControllerBase
{
	private readonly ILogger<ChatLabelsController> _logger;
	private readonly ChatLabelsService _chatLabelsService;
	private readonly ChatService _chatService;
	private readonly EventBroadcastService _eventBroadcastService;
	private readonly IHubContext<SvelteChatHub> _hubContext;

	public ChatLabelsController(
		ILogger<ChatLabelsController> logger,
		ChatLabelsService chatLabelsService,
		ChatService chatService,
		EventBroadcastService eventBroadcastService,
		IHubContext<SvelteChatHub> hubContext)
	{
		_logger = logger;
		_chatLabelsService = chatLabelsService;
		_chatService = chatService;
		_eventBroadcastService = eventBroadcastService;
		_hubContext = hubContext;
	}

	[HttpGet]
	public async Task<ActionResult> GetLabels()
	{
		try
		{
			// The hash returned here is the value that update and delete accept as their expected
			// hash, and exists is passed through unchanged so the client can tell a missing file
			// from an empty one.
			var (labelsFile, md5, exists) = await _chatLabelsService.GetAsync();
			return Ok(new { labels = labelsFile.Labels.Items, md5, exists });
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to get labels");
			return StatusCode(500, new { error = Extensions.Translate("Failed to load labels") });
		}
	}

	[HttpPost]
	public async Task<ActionResult> CreateLabel([FromBody] CreateLabelRequest request)
	{
		try
		{
			var (labelsFile, _, _) = await _chatLabelsService.GetAsync();
			// The current names are passed so the new name can be checked against them; a non-null
			// result is a message key that is translated and returned as a 400.
			var validation = _chatLabelsService.ValidateLabel(
				request.Name,
				request.Icon,
				request.Color,
				labelsFile.Labels.Items.Select(i => i.Name));
			if (validation != null)
			{
				return BadRequest(new { error = Extensions.Translate(validation) });
			}

			var (file, md5, _) = await _chatLabelsService.CreateLabelAsync(request.Name, request.Icon, request.Color);

			// The broadcast happens only after the service call has returned, so the hash sent to
			// clients is the one for the saved file.
			await BroadcastLabelsChangedAsync(md5);

			_logger.LogInformation("Created label {LabelName}", request.Name);
			return StatusCode(201, new { labels = file.Labels.Items, md5 });
		}
		catch (InvalidOperationException ex)
		{
			// Only InvalidOperationException is mapped to 409 with should_reload; every other
			// failure falls through to the logged 500 below.
			return Conflict(new { error = ex.Message, should_reload = true });
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to create label");
			return StatusCode(500, new { error = Extensions.Translate("Failed to create label") });
		}
	}

	[HttpPut("{name}")]
	public async Task<ActionResult> UpdateLabel(string name, [FromBody] UpdateLabelRequest request)
	{
		try
		{
			var (labelsFile, _, _) = await _chatLabelsService.GetAsync();
			// The route name is matched ignoring case, so a request for "work" finds a label
			// stored as "Work".
			var existing = labelsFile.Labels.Items.FirstOrDefault(
				i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
			if (existing == null)
			{
				return NotFound(new { error = Extensions.Translate("Label not found") });
			}

			// The matched label's stored spelling, not the raw route value, is passed as the last
			// argument alongside all current names.
			var validation = _chatLabelsService.ValidateLabel(
				request.NewName,
				request.Icon,
				request.Color,
				labelsFile.Labels.Items.Select(i => i.Name),
				existing.Name);
			if (validation != null)
			{
				return BadRequest(new { error = Extensions.Translate(validation) });
			}

			// The name as read before the update is kept, because chats must be looked up by the
			// label they still carry.
			var oldName = existing.Name;
			var result = await _chatLabelsService.UpdateLabelAsync(name, request.NewName, request.Icon, request.Color, request.ExpectedMd5);
			if (result == null)
			{
				return NotFound(new { error = Extensions.Translate("Label not found") });
			}

			// Ordinal comparison after trimming means "Work " over "Work" changes no chats, while
			// "work" over "Work" renames every chat's label.
			var newName = request.NewName.Trim();
			if (!string.Equals(oldName, newName, StringComparison.Ordinal))
			{
				// RenameChatLabels returns the ids of the chats it changed, and each one gets its
				// own label-changed event with the new name.
				var chatIds = _chatService.RenameChatLabels(oldName, newName);
				foreach (var chatId in chatIds)
				{
					await _eventBroadcastService.BroadcastChatLabelChangedAsync(chatId, newName);
				}

				_logger.LogInformation(
					"Renamed label {OldName} to {NewName} for {ChatCount} chats",
					oldName, newName, chatIds.Count);
			}

			await BroadcastLabelsChangedAsync(result.Value.Md5);

			_logger.LogInformation("Updated label {LabelName}", name);
			return Ok(new { labels = result.Value.Labels.Labels.Items, md5 = result.Value.Md5 });
		}
		catch (InvalidOperationException ex)
		{
			// The refused edit was made on the service's cached copy; dropping it makes the reload
			// read the file as it stands.
			_chatLabelsService.ClearCache();
			return Conflict(new { error = ex.Message, should_reload = true });
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to update label");
			return StatusCode(500, new { error = Extensions.Translate("Failed to update label") });
		}
	}

	[HttpDelete("{name}")]
	public async Task<ActionResult> DeleteLabel(string name, [FromQuery] string expectedMd5)
	{
		try
		{
			// A null result means the service found no such label and becomes a 404 before any
			// chat is touched.
			var result = await _chatLabelsService.DeleteLabelAsync(name, expectedMd5);
			if (result == null)
			{
				return NotFound(new { error = Extensions.Translate("Label not found") });
			}

			// Unassign any chats that still referenced this label.
			var chatsUnlabeled = _chatService.ClearChatLabels(name);

			await BroadcastLabelsChangedAsync(result.Value.Md5);

			_logger.LogInformation("Deleted label {LabelName}, unlabeled {ChatCount} chats", name, chatsUnlabeled);
			// chatsUnlabeled is the count ClearChatLabels returned, so the client learns how many
			// chats lost the label.
			return Ok(new { labels = result.Value.Labels.Labels.Items, md5 = result.Value.Md5, chatsUnlabeled });
		}
		catch (InvalidOperationException ex)
		{
			// The refused edit was made on the service's cached copy; dropping it makes the reload
			// read the file as it stands.
			_chatLabelsService.ClearCache();
			return Conflict(new { error = ex.Message, should_reload = true });
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to delete label");
			return StatusCode(500, new { error = Extensions.Translate("Failed to delete label") });
		}
	}

	/// <summary>
	/// Broadcast failures are logged and swallowed, so a change that is already saved still returns
	/// success even if SignalR delivery fails.
	/// </summary>
	private async Task BroadcastLabelsChangedAsync(string md5)
	{
		try
		{
			await _hubContext.Clients.All.SendAsync("chatLabelsChanged", new
			{
				md5,
				timestamp = DateTime.UtcNow
			});
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to broadcast chatLabelsChanged");
		}
	}
}

public class CreateLabelRequest
{
	public string Name { get; set; } = string.Empty;
	public string Icon { get; set; } = string.Empty;
	public string Color { get; set; } = string.Empty;
}

public class UpdateLabelRequest
{
	public string NewName { get; set; } = string.Empty;
	public string Icon { get; set; } = string.Empty;
	public string Color { get; set; } = string.Empty;
	public string ExpectedMd5 { get; set; } = string.Empty;
}
