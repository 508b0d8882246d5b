namespace MiniAgent.Types;

/// <summary>
/// Some of the model's thinking.
/// </summary>
public class ThinkingDeltaEvent() : AssistantMessageEvent("thinking_delta")
{
    /// <summary>
    /// A piece of thinking text, matched to its block by ContentIndex.
    /// </summary>
    public string? Delta { get; set; }
}
