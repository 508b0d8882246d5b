namespace MiniAgent.Types;

/// <summary>
/// A tool call block begins; its id and tool name are known, its arguments are not yet.
/// </summary>
public class ToolCallStartEvent() : AssistantMessageEvent("toolcall_start")
{
    public string Id { get; set; } = string.Empty;

    public string ToolName { get; set; } = string.Empty;
}

/// <summary>
/// A fragment of a tool call's JSON arguments; the fragments are not valid JSON on their own.
/// </summary>
public class ToolCallDeltaEvent() : AssistantMessageEvent("toolcall_delta")
{
    public string? Delta { get; set; }
}

/// <summary>
/// A tool call block is finished; <see cref="ToolCall"/> holds the parsed arguments.
/// </summary>
public class ToolCallEndEvent() : AssistantMessageEvent("toolcall_end")
{
    public ToolCallContent ToolCall { get; set; } = null!;
}
