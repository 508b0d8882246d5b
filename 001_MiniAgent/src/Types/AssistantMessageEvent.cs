namespace MiniAgent.Types;

/// <summary>
/// Everything seen while streaming a provider response. Lifecycle events bracket each
/// content block, so consumers can tell a text block apart from a tool call and tell the
/// end of one block from the start of the next even when text comes in repeated deltas:
/// start, then as many deltas as arrive, then end with the complete text.
/// </summary>
public abstract class AssistantMessageEvent(string type)
{
    /// <summary>
    /// Fixed per subclass, e.g. "text_start", so consumers can dispatch on the tag alone.
    /// </summary>
    public string Type { get; } = type;

    /// <summary>
    /// Index of the content block within the message being produced.
    /// </summary>
    public int ContentIndex { get; set; }
}

/// <summary>
/// A text content block begins.
/// </summary>
public class TextStartEvent() : AssistantMessageEvent("text_start")
{
}

/// <summary>
/// Some of the model's text.
/// </summary>
public class TextDeltaEvent() : AssistantMessageEvent("text_delta")
{
    /// <summary>
    /// One piece of text; the pieces in order between start and end make up the block.
    /// </summary>
    public string? Delta { get; set; }
}

/// <summary>
/// A text content block is finished; <see cref="Content"/> is its complete text.
/// </summary>
public class TextEndEvent() : AssistantMessageEvent("text_end")
{
    /// <summary>
    /// The full block text, for consumers that ignored the deltas.
    /// </summary>
    public string? Content { get; set; }
}
