/*
 * Lets the client inspect and edit the queue of pending messages for each chat. Status, list and
 * clear take a chat id; update, remove, pause and unpause take the id of a single queue entry.
 * Status combines the queue service's count and last queued time with the backend manager's flag
 * for whether that chat is currently processing. Each endpoint catches every exception, logs it
 * and returns 500 with success false and the exception message.
 */
using Agent.Helpers;
using Agent.Services;
using Agent.Services.AgentBackends;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Agent.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class MessageQueueController(
    MessageQueueProcessingService messageQueueProcessingService,
    AgentBackendManager claudeCodeInstanceManager,
    ILogger<MessageQueueController> logger
) : ControllerBase
{
    private readonly AgentBackendManager _claudeCodeInstanceManager = claudeCodeInstanceManager;
    private readonly ILogger<MessageQueueController> _logger = logger;
    private readonly MessageQueueProcessingService _messageQueueProcessingService = messageQueueProcessingService;

    [HttpGet("status/{chatId}")]
    public async Task<IActionResult> GetQueueStatus(int chatId)
    {
        try
        {
            // The three values come from three separate calls, so together they describe the queue
            // as seen across those calls, not at one single moment.
            var queuedCount = await _messageQueueProcessingService.GetQueuedMessageCountAsync(chatId);
            var isProcessing = _claudeCodeInstanceManager.IsProcessing(chatId);
            var lastQueuedMessageTime = await _messageQueueProcessingService.GetLastQueuedMessageTimeAsync(chatId);

            return Ok(new
            {
                success = true,
                queuedCount,
                isProcessing,
                lastQueuedMessageTime
            });
        }
        catch (Exception ex)
        {
            _logger.LogException(ex, "Failed to get queue status");
            return StatusCode(500, new { success = false, error = ex.Message });
        }
    }

    [HttpGet("queued/{chatId}")]
    public async Task<IActionResult> GetQueuedMessages(int chatId)
    {
        try
        {
            var messages = await _messageQueueProcessingService.GetQueuedMessagesAsync(chatId);

            return Ok(new
            {
                success = true,
                messages
            });
        }
        catch (Exception ex)
        {
            _logger.LogException(ex, "Failed to get queued messages");
            return StatusCode(500, new { success = false, error = ex.Message });
        }
    }

    [HttpDelete("clear/{chatId}")]
    public async Task<IActionResult> ClearQueue(int chatId)
    {
        try
        {
            await _messageQueueProcessingService.ClearChatQueueAsync(chatId);

            return Ok(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogException(ex, "Failed to clear queue");
            return StatusCode(500, new { success = false, error = ex.Message });
        }
    }

    [HttpPut("update/{queueId}")]
    public async Task<IActionResult> UpdateQueuedMessage(int queueId, [FromBody] UpdateQueuedMessageRequest request)
    {
        try
        {
            // The content is formatted before it goes to the queue. The formatted text is returned
            // so the client can show what was stored instead of what it sent.
            var formattedContent = SvelteHelpers.FormatMessageContent(request.Content);
            await _messageQueueProcessingService.UpdateQueuedMessageContentAsync(queueId, formattedContent);

            return Ok(new { success = true, formattedContent });
        }
        catch (Exception ex)
        {
            _logger.LogException(ex, "Failed to update queued message");
            return StatusCode(500, new { success = false, error = ex.Message });
        }
    }

    [HttpDelete("remove/{queueId}")]
    public async Task<IActionResult> RemoveQueuedMessage(int queueId)
    {
        try
        {
            await _messageQueueProcessingService.RemoveQueuedMessageAsync(queueId);

            return Ok(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogException(ex, "Failed to remove queued message");
            return StatusCode(500, new { success = false, error = ex.Message });
        }
    }

    [HttpPut("pause/{queueId}")]
    public async Task<IActionResult> PauseQueuedMessage(int queueId)
    {
        try
        {
            // Pause and unpause use the same service call and differ only in this flag.
            await _messageQueueProcessingService.ToggleMessagePauseAsync(queueId, true);
            return Ok(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogException(ex, "Failed to pause queued message");
            return StatusCode(500, new { success = false, error = ex.Message });
        }
    }

    [HttpPut("unpause/{queueId}")]
    public async Task<IActionResult> UnpauseQueuedMessage(int queueId)
    {
        try
        {
            await _messageQueueProcessingService.ToggleMessagePauseAsync(queueId, false);
            return Ok(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogException(ex, "Failed to unpause queued message");
            return StatusCode(500, new { success = false, error = ex.Message });
        }
    }
}

public class UpdateQueuedMessageRequest
{
    /// <summary>
    /// Defaults to an empty string, so a body without Content reaches the formatter as "" rather
    /// than null.
    /// </summary>
    public string Content { get; set; } = string.Empty;
}
