/*
 * Event tagged message_update that wraps one assistant message stream event.
 */
using MiniAgent.Types;

namespace MiniAgent.Events;

public sealed class MessageUpdateEvent : MiniAgentEvent
{
    public MessageUpdateEvent(AssistantMessageEvent @event)
        : base("message_update")
    {
        Event = @event;
    }

    public AssistantMessageEvent Event { get; }
}
