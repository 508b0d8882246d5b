/*
 * Event carrying a single message string, though its type tag is extension_error.
 */
namespace MiniAgent.Events;

public sealed class ErrorEvent : MiniAgentEvent
{
    public ErrorEvent(string message)
        : base("extension_error")
    {
        Message = message;
    }

    public string Message { get; }
}
