/*
 * Event tagged tool_execution_start that names a tool call by ID and tool name, with its
 * arguments.
 */
namespace MiniAgent.Events;

public sealed class ToolExecutionStartEvent : MiniAgentEvent
{
    public ToolExecutionStartEvent(string toolCallId, string toolName, IReadOnlyDictionary<string, object?> args)
        : base("tool_execution_start")
    {
        ToolCallId = toolCallId;
        ToolName = toolName;
        // Argument values may be null; the dictionary is stored as given.
        Args = args;
    }

    public string ToolCallId { get; }
    public string ToolName { get; }
    public IReadOnlyDictionary<string, object?> Args { get; }
}
