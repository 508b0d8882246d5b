/*
 * Defines the thinking-budget levels and the stop reasons of a reply, each serialized through a
 * snake-case enum converter.
 */
using System.Text.Json.Serialization;

namespace MiniAgent.Types;

/// <summary>Thinking budget for a turn.</summary>
[JsonConverter(typeof(SnakeCaseEnumConverter<ModelThinkingLevel>))]
public enum ModelThinkingLevel
{
    Off,
    Minimal,
    Low,
    Medium,
    High,
    Xhigh,
    Max
}

[JsonConverter(typeof(SnakeCaseEnumConverter<StopReason>))]
public enum StopReason
{
    Pending,
    Stop,
    Length,
    ToolUse,
    Error,
    Aborted
}
