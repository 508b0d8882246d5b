/*
 * Event tagged message_start that wraps the assistant message it reports.
 */
using MiniAgent.Types;

namespace MiniAgent.Events;

public sealed class MessageStartEvent : MiniAgentEvent
{
    public MessageStartEvent(AssistantMessage message)
        : base("message_start")
    {
        Message = message;
    }

    public AssistantMessage Message { get; }
}
