/*
 * Snapshot of one bot's state: enabled, running, polling error, current chat and username.
 */
namespace Agent.Services.TelegramBots;

public class BotStatus
{
    public string Id { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    public bool Running { get; set; }
    public string? PollingError { get; set; }
    public long CurrentChatId { get; set; }
    public string? BotUsername { get; set; }
}
