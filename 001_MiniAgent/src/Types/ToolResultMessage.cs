using System.Collections.Generic;

namespace MiniAgent.Types;

/// <summary>
/// The output of one tool call, answering the assistant's call with the same id.
/// </summary>
public class ToolResultMessage : AgentMessage
{
    public ToolResultMessage(string toolCallId, string toolName) : base("toolResult")
    {
        ToolCallId = toolCallId;
        ToolName = toolName;
    }

    public string ToolCallId { get; }

    public string ToolName { get; }

    public List<AgentContent> Content { get; set; } = [];

    /// <summary>True when Content reports a failure rather than normal output.</summary>
    public bool IsError { get; set; }
}
