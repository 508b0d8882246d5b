/*
 * Serves the Svelte frontend's actions on a chat's message queue and its running agent. Editing
 * and removing a queued message both change the stored queue through
 * MessageQueueProcessingService, then reread the chat's queue and broadcast it so connected
 * clients redraw without polling. Removal also broadcasts the new queue count. Stopping a chat
 * ends its backend instance and then forces a processing-state event of false for that chat. Each
 * action catches all exceptions, logs them and returns 500 with a translated message, so the
 * frontend always gets a success flag.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Agent.Data;
using Agent.Services;
using Agent.Services.AgentBackends;

using Agent.Helpers;
namespace Agent.Controllers
{
    /// <summary>
    /// API controller specifically for the Svelte frontend
    /// Provides compatible endpoints for message queue operations
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class SvelteChatController : ControllerBase
    {
        private readonly MessageQueueProcessingService _messageQueueProcessingService;
        /// <summary>
        /// Holds an AgentBackendManager; this controller uses it only to stop a chat's instance.
        /// </summary>
        private readonly AgentBackendManager _claudeCodeInstanceManager;
        private readonly EventBroadcastService _eventBroadcastService;
        private readonly ILogger<SvelteChatController> _logger;

        public SvelteChatController(
            EventBroadcastService eventBroadcastService,
            MessageQueueProcessingService messageQueueProcessingService,
            AgentBackendManager claudeCodeInstanceManager,
            ILogger<SvelteChatController> logger)
        {
            _eventBroadcastService = eventBroadcastService;
            _messageQueueProcessingService = messageQueueProcessingService;
            _claudeCodeInstanceManager = claudeCodeInstanceManager;
            _logger = logger;
        }

        /// <summary>
        /// Update a queued message's content
        /// </summary>
        [HttpPut("queued-message/{queueId}")]
        public async Task<IActionResult> UpdateQueuedMessage(int queueId, [FromBody] SvelteUpdateQueuedMessageRequest request)
        {
            try
            {
                // Content goes through the same Svelte formatting helper before it is stored, so
                // edited text is saved in the formatted shape.
                var formattedContent = SvelteHelpers.FormatMessageContent(request.Content);

                await _messageQueueProcessingService.UpdateQueuedMessageContentAsync(queueId, formattedContent);

                // Read after the update only to learn which chat the item belongs to; if the id
                // does not resolve, the reply is 404 even though the update call has already run.
                var queueItem = await _messageQueueProcessingService.GetQueuedMessageByIdAsync(queueId);
                if (queueItem == null)
                {
                    return NotFound(new { success = false, error = "Queued message not found".Translate() });
                }

                var queuedMessages = await _messageQueueProcessingService.GetQueuedMessagesAsync(queueItem.ChatId);
                // The full remaining queue for that chat is broadcast, not just the edited item,
                // so clients replace their list wholesale.
                await _eventBroadcastService.BroadcastQueuedMessagesUpdateAsync(queueItem.ChatId, queuedMessages);

                return Ok(new { success = true, message = "Queued message updated successfully".Translate() });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to update queued message via Svelte API");
                return StatusCode(500, new { success = false, error = "Failed to update queued message".Translate() });
            }
        }

        /// <summary>
        /// Remove a queued message
        /// </summary>
        [HttpDelete("queued-message/{queueId}")]
        public async Task<IActionResult> RemoveQueuedMessage(int queueId)
        {
            try
            {
                // Looked up before removal because the ChatId is needed afterwards, when the item
                // no longer exists.
                var queueItem = await _messageQueueProcessingService.GetQueuedMessageByIdAsync(queueId);
                if (queueItem == null)
                {
                    return NotFound(new { success = false, error = "Queued message not found".Translate() });
                }

                await _messageQueueProcessingService.RemoveQueuedMessageAsync(queueId);

                var remainingMessages = await _messageQueueProcessingService.GetQueuedMessagesAsync(queueItem.ChatId);
                // Two broadcasts follow a removal: the refreshed list, then the new count with its
                // flag set to false.
                await _eventBroadcastService.BroadcastQueuedMessagesUpdateAsync(queueItem.ChatId, remainingMessages);

                var queueCount = await _messageQueueProcessingService.GetQueuedMessageCountAsync(queueItem.ChatId);
                await _eventBroadcastService.BroadcastQueueStatusUpdateAsync(queueItem.ChatId, queueCount, false);

                return Ok(new { success = true, message = "Queued message removed successfully".Translate() });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to remove queued message via Svelte API");
                return StatusCode(500, new { success = false, error = "Failed to remove queued message".Translate() });
            }
        }

        /// <summary>
        /// Stop processing for a chat
        /// </summary>
        [HttpPost("stop/{chatId}")]
        public async Task<IActionResult> StopProcessing(int chatId)
        {
            try
            {
                _logger.LogInformation("Stop processing requested for chat {ChatId}", chatId);

                // The instance is stopped first, and only then is the forced processing-state
                // update sent, so clients are told processing ended after the stop call returns.
                await _claudeCodeInstanceManager.StopInstanceAsync(chatId);
                await _eventBroadcastService.BroadcastProcessingStateForcedUpdateAsync(chatId, false);

                return Ok(new { success = true, message = "Claude Code instance stopped successfully".Translate() });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to stop processing for chat {ChatId}", chatId);
                return StatusCode(500, new { success = false, error = "Failed to stop processing".Translate() });
            }
        }
    }

    /// <summary>
    /// Request model for updating queued messages (Svelte-compatible)
    /// </summary>
    public class SvelteUpdateQueuedMessageRequest
    {
        /// <summary>
        /// Defaults to empty so a body without Content still binds to a non-null string for the
        /// formatter.
        /// </summary>
        public string Content { get; set; } = string.Empty;
    }
}
