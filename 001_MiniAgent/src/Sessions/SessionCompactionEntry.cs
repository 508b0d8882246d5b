/*
 * Session entry with type "compaction" that carries a Summary, a FirstKeptEntryId and a
 * TokensBefore count.
 */
namespace MiniAgent.Sessions;

public sealed class SessionCompactionEntry : SessionEntry
{
    public SessionCompactionEntry()
        : base("compaction")
    {
    }

    public string? Summary { get; set; }

    public string? FirstKeptEntryId { get; set; }

    public long TokensBefore { get; set; }
}
