/*
 * Event tagged compaction_end in two shapes: a finished compaction with summary, first kept entry
 * ID, token counts and usage, or an aborted or failed one with a flag and error message; Reason is
 * set either way.
 */
using MiniAgent.Types;

namespace MiniAgent.Events;

public sealed class CompactionEndEvent : MiniAgentEvent
{
    public CompactionEndEvent(string reason, string summary, string firstKeptEntryId, long tokensBefore, long estimatedTokensAfter, Usage usage)
        : base("compaction_end")
    {
        Reason = reason;
        Summary = summary;
        FirstKeptEntryId = firstKeptEntryId;
        TokensBefore = tokensBefore;
        EstimatedTokensAfter = estimatedTokensAfter;
        Usage = usage;
    }

    /// <summary>
    /// This shape leaves Summary, FirstKeptEntryId and Usage null and both token counts zero.
    /// </summary>
    public CompactionEndEvent(string reason, bool aborted, string? errorMessage)
        : base("compaction_end")
    {
        Reason = reason;
        Aborted = aborted;
        ErrorMessage = errorMessage;
    }

    public string Reason { get; }
    public bool Aborted { get; }
    public string? ErrorMessage { get; }
    public string? Summary { get; }
    public string? FirstKeptEntryId { get; }
    public long TokensBefore { get; }
    public long EstimatedTokensAfter { get; }
    public Usage? Usage { get; }
}
