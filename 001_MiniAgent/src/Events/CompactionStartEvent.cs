/*
 * Event tagged compaction_start whose Reason is always threshold.
 */
namespace MiniAgent.Events;

public sealed class CompactionStartEvent : MiniAgentEvent
{
    public CompactionStartEvent()
        : base("compaction_start")
    {
    }

    public string Reason => "threshold";
}
