/*
 * Result of linking a bot, carrying the outcome, reason, note and any polling error or exception.
 */
namespace Agent.Services.TelegramBots;

public class BotBindResult
{
    public bool Linked { get; set; }
    public BotBindReason Reason { get; set; }
    public string Note { get; set; } = string.Empty;
    public string? PollingError { get; set; }
    public Exception? Error { get; set; }
}
