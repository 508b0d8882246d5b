/*
 * Payload-free event tagged agent_settled, identified solely by its type string.
 */
namespace MiniAgent.Events;

public sealed class AgentSettledEvent : MiniAgentEvent
{
    public AgentSettledEvent()
        : base("agent_settled")
    {
    }
}
