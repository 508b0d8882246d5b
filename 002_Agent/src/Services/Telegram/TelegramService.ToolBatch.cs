/*
 * Holds the tool calls collected for one chat, the id of the message that may be edited to show
 * them, and whether the batch is finalized.
 */
using Telegram.Bot.Exceptions;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;

namespace Agent.Services.Telegram;

internal class ChatToolBatch
{
    public List<ToolCallEntry> Entries { get; set; } = [];
    public int? EditMessageId { get; set; }
    public bool Finalized { get; set; }
}

internal class ToolCallEntry
{
    public string ToolName { get; set; }
    public string Description { get; set; }
    public string ToolUseId { get; set; }
    /// <summary>
    /// Each new entry starts as "running" until code elsewhere changes it.
    /// </summary>
    public string Status { get; set; } = "running";
}
