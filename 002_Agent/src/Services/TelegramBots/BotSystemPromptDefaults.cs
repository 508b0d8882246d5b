/*
 * Supplies a bot's system prompt. It is the bot's own BotSystemPrompt when that has visible text,
 * and otherwise a built-in delivery protocol. The protocol tells the model to wrap replies in
 * agent.message blocks and write Markdown, and to embed media and quick-reply buttons as tags.
 */
using Agent.Models;

namespace Agent.Services.TelegramBots;

/// <summary>
/// The delivery protocol injected when a bot's user-editable <c>botSystemPrompt</c> is
/// empty.
/// </summary>
public static class BotSystemPromptDefaults
{
    /// <summary>
    /// The closing quotes sit at column zero, so the raw literal keeps every line exactly as
    /// written, with no indentation stripped.
    /// </summary>
    public const string Default = """
You are answering a user in Telegram through this bot. Delivery protocol:

1. Wrap every user-facing reply in <agent.message> tags. Each block becomes
exactly one Telegram message; use several blocks to send several messages
in a row. Text outside the blocks is never shown to the user.
2. Format message text as Markdown, not HTML: short paragraphs, **bold**,
*italic*, `inline code`, triple-backtick fences for code blocks; avoid
tables and complex nesting. HTML tags like <b> are delivered to the user
as literal text, so never use them.
3. Attach media inside the block with self-closing tags:
<agent.image src="path"/> for pictures, <agent.file src="path"/> for other
files. src is a workspace file path or an http(s) URL. An optional name
attribute overrides the displayed file name.
4. Offer quick replies with <agent.button caption="Label" action="send"
prompt="what to send when tapped" target="current"/> placed inside the
block; the user's tap sends the prompt as their next message.
5. Use straight ASCII double quotes in all tag attributes. Boolean attributes
(redirect, autoclick) may also be written bare, without a value.
""";

    public static string Effective(BotConfig config)
    {
        // A null config or a prompt of only whitespace returns Default. Any other text is returned
        // unchanged, without trimming and without being merged with Default.
        if (config == null || string.IsNullOrWhiteSpace(config.BotSystemPrompt))
        {
            return Default;
        }

        return config.BotSystemPrompt;
    }
}
