/*
 * Turns a button choice into a queued message, either in the source chat or in a new chat created
 * from it, and broadcasts the updated queue. ExecuteSendAsync first clears the source chat's auto
 * labels. For autoclick buttons with autocommit on, it commits before queueing, and it returns the
 * new chat id when one was created.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Agent.Data;
using Agent.Helpers;
using Agent.Models;
using Microsoft.Extensions.Logging;

namespace Agent.Services
{
    /// <summary>
    /// Runs a button choice as if the user had typed and sent it, for both target "new" (a brand-new
    /// chat carrying on from the source chat) and any other target (the source chat itself).
    /// Shared by the manual click endpoint and the server-side autoclick timer.
    /// </summary>
    public class AgentButtonExecutionService
    {
        private readonly ChatService _chatService;
        private readonly ChatAutoLabelService _chatAutoLabelService;
        private readonly MessageQueueProcessingService _messageQueueProcessingService;
        private readonly EventBroadcastService _eventBroadcastService;
        private readonly AgentButtonAutocommitService _autocommitService;
        private readonly SettingsService _settingsService;
        private readonly ILogger<AgentButtonExecutionService> _logger;

        public AgentButtonExecutionService(
            ChatService chatService,
            ChatAutoLabelService chatAutoLabelService,
            MessageQueueProcessingService messageQueueProcessingService,
            EventBroadcastService eventBroadcastService,
            AgentButtonAutocommitService autocommitService,
            SettingsService settingsService,
            ILogger<AgentButtonExecutionService> logger)
        {
            _chatService = chatService;
            _chatAutoLabelService = chatAutoLabelService;
            _messageQueueProcessingService = messageQueueProcessingService;
            _eventBroadcastService = eventBroadcastService;
            _autocommitService = autocommitService;
            _settingsService = settingsService;
            _logger = logger;
        }

        /// <summary>
        /// Returns Success false only when the source chat does not exist; otherwise Success is
        /// true and NewChatId is set only for target new.
        /// </summary>
        public async Task<AgentButtonActionResult> ExecuteSendAsync(int sourceChatId, AgentButton button)
        {
            var sourceChat = _chatService.GetChatById(sourceChatId);
            if (sourceChat == null)
            {
                return new AgentButtonActionResult { Success = false };
            }

            // Clearing the auto labels is started but not awaited.
            _ = _chatAutoLabelService.ClearAutoLabelsAsync(sourceChatId);

            // Autocommit needs both an autoclick button and the autocommitEnabled setting, which
            // defaults to off. The commit is awaited so it lands before the prompt is queued, and
            // its result does not stop the send.
            if (button.Autoclick && await _settingsService.GetBoolSettingAsync("autocommitEnabled", false))
            {
                // Commit the work of the source chat before the button's prompt is sent.
                await _autocommitService.CommitAsync(sourceChatId);
            }

            int? newChatId = null;
            if (button.Target == "new")
            {
                var maxTitleLength = await _settingsService.GetMaxChatTitleLengthAsync();
                // Long prompts are cut so the title, ellipsis included, fits the limit. With a
                // limit of 50 and an 80-character prompt, the title is the first 47 characters
                // plus ..., 50 in total.
                var title = button.Prompt.Length > maxTitleLength
                    ? button.Prompt.Substring(0, maxTitleLength - 3) + "..."
                    : button.Prompt;

                // The new chat inherits the source model. Its skill comes from the button when
                // given, else from the source chat, and goes through ChatSkills.Resolve.
                var chat = new Chat
                {
                    Title = title,
                    Model = sourceChat.Model,
                    Skill = ChatSkills.Resolve(string.IsNullOrEmpty(button.Skill) ? sourceChat.Skill : button.Skill),
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow,
                    Messages = new System.Collections.Generic.List<ChatMessage>()
                };
                newChatId = _chatService.CreateChat(chat);

                // The prompt is trimmed and formatted, then force-queued into the new chat.
                var formattedPrompt = SvelteHelpers.FormatMessageContent(button.Prompt.Trim());
                await _messageQueueProcessingService.EnqueueMessageForceQueueAsync(newChatId.Value, formattedPrompt, string.Empty);

                // The queue is read back and broadcast so that clients of the new chat see the
                // pending message.
                var queuedMessages = await _messageQueueProcessingService.GetQueuedMessagesAsync(newChatId.Value);
                await _eventBroadcastService.BroadcastQueuedMessagesUpdateAsync(newChatId.Value, queuedMessages);

                _logger.LogInformation("Agent button created new chat {NewChatId} from source chat {SourceChatId}", newChatId.Value, sourceChatId);
            }
            else
            {
                // In the same chat the skill changes only when the button names one, and it is
                // passed on without ChatSkills.Resolve.
                if (!string.IsNullOrEmpty(button.Skill))
                {
                    _chatService.UpdateChatSkill(sourceChatId, button.Skill);
                }

                var formattedPrompt = SvelteHelpers.FormatMessageContent(button.Prompt.Trim());
                await _messageQueueProcessingService.EnqueueMessageForceQueueAsync(sourceChatId, formattedPrompt, string.Empty);

                var queuedMessages = await _messageQueueProcessingService.GetQueuedMessagesAsync(sourceChatId);
                await _eventBroadcastService.BroadcastQueuedMessagesUpdateAsync(sourceChatId, queuedMessages);

                _logger.LogInformation("Agent button sent message to current chat {ChatId}", sourceChatId);
            }

            return new AgentButtonActionResult { Success = true, NewChatId = newChatId };
        }
    }
}
