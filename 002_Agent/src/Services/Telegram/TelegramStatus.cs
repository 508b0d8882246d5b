namespace Agent.Services.Telegram;

/// <summary>
/// State of the single bot as shown by api/telegram/status; Error is set only when the bot is
/// enabled but not connected.
/// </summary>
public class TelegramStatus
{
    public bool Enabled { get; set; }
    public bool Connected { get; set; }
    public string? BotUsername { get; set; }
    public string? Error { get; set; }
}
