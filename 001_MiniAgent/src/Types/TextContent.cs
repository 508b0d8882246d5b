namespace MiniAgent.Types;

/// <summary>
/// A content block holding plain text — shared by user, assistant and tool-result messages.
/// </summary>
public class TextContent : AgentContent
{
    public TextContent() : base("text") { }
    /// <summary>
    /// The parameterless constructor leaves Text null until it is set.
    /// </summary>
    public TextContent(string text) : base("text")
    {
        Text = text;
    }

    public string Text { get; set; } = null!;
}
