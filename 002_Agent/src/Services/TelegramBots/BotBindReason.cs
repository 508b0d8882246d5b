/*
 * Reports the outcome of binding a bot: Linked, or one of five other reasons.
 */
namespace Agent.Services.TelegramBots;

public enum BotBindReason
{
    Linked,
    NotFound,
    Disabled,
    NotRunning,
    NoConnection,
    Error
}
