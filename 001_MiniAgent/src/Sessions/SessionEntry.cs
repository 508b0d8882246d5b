/*
 * Base for all session entries: a fixed type tag chosen by each subclass constructor, plus
 * optional id, parent id and timestamp strings that are set afterwards.
 */
namespace MiniAgent.Sessions;

public abstract class SessionEntry
{
    protected SessionEntry(string type)
    {
        Type = type;
    }

    public string Type { get; }

    public string? Id { get; set; }

    public string? ParentId { get; set; }

    public string? Timestamp { get; set; }
}
