/*
 * Event tagged tool_execution_end that reports one tool call's text result blocks, by call ID and
 * tool name.
 */
using MiniAgent.Types;

namespace MiniAgent.Events;

public sealed class ToolExecutionEndEvent : MiniAgentEvent
{
    public ToolExecutionEndEvent(string toolCallId, string toolName, IReadOnlyList<TextContent> result, bool isError)
        : base("tool_execution_end")
    {
        ToolCallId = toolCallId;
        ToolName = toolName;
        Result = result;
        // Flags a failed call; Result still holds its text.
        IsError = isError;
    }

    public string ToolCallId { get; }
    public string ToolName { get; }
    public IReadOnlyList<TextContent> Result { get; }
    public bool IsError { get; }
}
