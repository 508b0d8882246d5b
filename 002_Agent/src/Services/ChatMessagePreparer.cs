/*
 * Builds the prompt from user text: "[chat.md]" becomes the chat's markdown path when a chat id is
 * given, and a non-blank userPromptSuffix setting is appended after a blank line.
 */
using Agent.Helpers;

namespace Agent.Services;

public static class ChatMessagePreparer
{
    public static string Prepare(
        string message,
        int? chatId,
        ChatService chatService,
        SettingsService settingsService)
    {
        if (message.Contains("[chat.md]") && chatId.HasValue)
        {
            var chatMdPath = chatService.GetChatMarkdownPath(chatId.Value);
            message = message.Replace("[chat.md]", chatMdPath);
        }

        var settings = settingsService.GetAllSettings();
        if (settings.TryGetValue("userPromptSuffix", out var suffixObj))
        {
            var suffix = suffixObj?.ToString();
            if (!string.IsNullOrWhiteSpace(suffix))
            {
                message = message + "\n\n" + suffix;
            }
        }

        // Formatting runs last, so the appended suffix is formatted too.
        message = SvelteHelpers.FormatMessageContent(message);
        return message;
    }
}
