namespace MiniAgent.Types;

/// <summary>
/// A thinking content block begins.
/// </summary>
public class ThinkingStartEvent() : AssistantMessageEvent("thinking_start")
{
}

/// <summary>
/// A thinking content block is finished; <see cref="Content"/> is its complete text.
/// </summary>
public class ThinkingEndEvent() : AssistantMessageEvent("thinking_end")
{
    public string? Content { get; set; }
}
