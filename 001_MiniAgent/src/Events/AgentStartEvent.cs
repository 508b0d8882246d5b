/*
 * Payload-free event tagged agent_start, identified solely by its type string.
 */
namespace MiniAgent.Events;

public sealed class AgentStartEvent : MiniAgentEvent
{
    public AgentStartEvent()
        : base("agent_start")
    {
    }
}
