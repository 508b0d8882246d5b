/*
 * Event tagged agent_end that carries a read-only list of agent messages.
 */
using MiniAgent.Types;

namespace MiniAgent.Events;

public sealed class AgentEndEvent : MiniAgentEvent
{
    public AgentEndEvent(IReadOnlyList<AgentMessage> messages)
        : base("agent_end")
    {
        Messages = messages;
    }

    public IReadOnlyList<AgentMessage> Messages { get; }

    /// <summary>
    /// Hard-coded to false; no constructor sets it.
    /// </summary>
    public bool WillRetry => false;
}
