/*
 * Records whether a question came from a tool or from markup.
 */
namespace Agent.Services.Telegram;

internal enum QuestionSource
{
    Tool,
    Markup
}
