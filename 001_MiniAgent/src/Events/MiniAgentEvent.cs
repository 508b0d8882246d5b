/*
 * Abstract base whose only state is the type tag subclasses pass in.
 */
namespace MiniAgent.Events;

public abstract class MiniAgentEvent
{
    protected MiniAgentEvent(string type)
    {
        Type = type;
    }

    public string Type { get; }
}
