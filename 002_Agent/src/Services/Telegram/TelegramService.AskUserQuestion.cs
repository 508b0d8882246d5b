/*
 * Holds the state of one set of questions sent to a Telegram chat and awaiting answers: the
 * identifiers tying it to a message and to both chat ids, the parsed questions and options, and
 * the option picks made so far.
 */
using Telegram.Bot.Types.ReplyMarkups;

namespace Agent.Services.Telegram;

internal class PendingAskUserQuestion
{
    public int MessageId { get; set; }
    public int TelegramMessageId { get; set; }
    public long TelegramChatId { get; set; }
    public int ChatId { get; set; }
    public List<ParsedQuestion> Questions { get; set; } = [];
    public QuestionSource Source { get; set; }
    /// <summary>
    /// Maps an int key to a set of picked ints; a HashSet means picking the same value twice
    /// records it once.
    /// </summary>
    public Dictionary<int, HashSet<int>> SelectedOptions { get; set; } = [];
}

internal class ParsedQuestion
{
    public string QuestionText { get; set; }
    public string Header { get; set; }
    public bool MultiSelect { get; set; }
    public List<ParsedOption> Options { get; set; } = [];
}

internal class ParsedOption
{
    public string Label { get; set; }
    public string Description { get; set; }
}
