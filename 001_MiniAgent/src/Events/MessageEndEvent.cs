/*
 * Event tagged message_end that wraps the assistant message it reports.
 */
using MiniAgent.Types;

namespace MiniAgent.Events;

public sealed class MessageEndEvent : MiniAgentEvent
{
    public MessageEndEvent(AssistantMessage message)
        : base("message_end")
    {
        Message = message;
    }

    public AssistantMessage Message { get; }
}
