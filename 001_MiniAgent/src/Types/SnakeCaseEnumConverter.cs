using System.Text.Json;
using System.Text.Json.Serialization;

namespace MiniAgent.Types;

/// <summary>
/// Writes and reads enum members as snake_case strings (ToolUse as "tool_use"). Options that
/// register their own enum converter, such as <see cref="MiniAgentJson.Options"/>, take precedence.
/// </summary>
public sealed class SnakeCaseEnumConverter<T>() : JsonStringEnumConverter<T>(JsonNamingPolicy.SnakeCaseLower)
    where T : struct, Enum;
