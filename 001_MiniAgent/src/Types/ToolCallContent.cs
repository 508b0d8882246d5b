using System.Collections.Generic;

namespace MiniAgent.Types;

/// <summary>
/// A content block in which the assistant asks for a tool to be run: the call id the result must
/// answer, the tool name and the parsed arguments.
/// </summary>
public class ToolCallContent : AgentContent
{
    public ToolCallContent(string id, string name) : base("toolCall")
    {
        Id = id;
        Name = name;
    }

    /// <summary>
    /// Provider-assigned call id; the tool result message carries it back as ToolCallId.
    /// </summary>
    public string Id { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// Arguments keyed by name; empty until the streamed JSON has been parsed.
    /// </summary>
    public Dictionary<string, object?> Arguments { get; set; } = new();
}
