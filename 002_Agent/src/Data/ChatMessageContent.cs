using System.Text.Json.Serialization;
using Agent.Models;

namespace Agent.Data;

/// <summary>
/// Base class for all message content types that implements IMessage interface
/// </summary>
[JsonDerivedType(typeof(UserInputMessageContent), "userInput")]
[JsonDerivedType(typeof(AssistantMessageContent), "assistant")]
[JsonDerivedType(typeof(ToolUseContent), "toolUse")]
[JsonDerivedType(typeof(ToolResultContent), "toolResult")]
[JsonDerivedType(typeof(UsageInfoContent), "usageInfo")]
[JsonDerivedType(typeof(SessionInfoContent), "sessionInfo")]
[JsonDerivedType(typeof(ErrorContent), "error")]
[JsonDerivedType(typeof(PermissionRequestContent), "permissionRequest")]
public abstract class MessageContent
{
}

/// <summary>
/// User prompt content type for serialization
/// </summary>
public class UserInputMessageContent : MessageContent
{
    /// <summary>
    /// The members of the subclasses carry no JsonPropertyName, so their names in the stored JSON
    /// come from the naming policy of the serializer in use; the getter reads with camelCase.
    /// </summary>
    public string Text { get; set; } = string.Empty;
}

/// <summary>
/// Assistant content type for serialization
/// </summary>
public class AssistantMessageContent : MessageContent
{
    /// <summary>
    /// Text of the assistant reply; defaults to empty, not null, so readers need no null check.
    /// </summary>
    public string Content { get; set; } = string.Empty;
    /// <summary>
    /// Tool calls nested inside the reply are held here as well as being possible as separate
    /// toolUse messages.
    /// </summary>
    public List<ToolUseContent> ToolUses { get; set; } = new();
    public string? Thinking { get; set; }
    /// <summary>
    /// Nested usage is typed as UsageInfoContent, so its token fields keep their snake_case names
    /// inside the assistant JSON too.
    /// </summary>
    public UsageInfoContent? Usage { get; set; }
    /// <summary>
    /// Collections start empty, so a payload that omits them deserializes with empty lists and
    /// dictionaries rather than null.
    /// </summary>
    public List<AgentButton> Buttons { get; set; } = new();
    public Dictionary<string, string> QuestionAnswers { get; set; } = new();
}

/// <summary>
/// Tool use content type for serialization
/// </summary>
public class ToolUseContent : MessageContent
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Values are typed object, so after System.Text.Json deserialization they arrive as
    /// JsonElement, not as strings or numbers.
    /// </summary>
    public Dictionary<string, object> Input { get; set; } = new();
    public string ToolUseId { get; set; } = string.Empty;
}

/// <summary>
/// Tool result content type for serialization
/// </summary>
public class ToolResultContent : MessageContent
{
    public string Content { get; set; } = string.Empty;
    public string ToolUseId { get; set; } = string.Empty;
    /// <summary>
    /// Marks a failed tool run; the failure text is still carried in Content.
    /// </summary>
    public bool IsError { get; set; }
    public string? ToolName { get; set; }
    /// <summary>
    /// Default false; a result shows unless this flag is set.
    /// </summary>
    public bool Hidden { get; set; }
}

/// <summary>
/// Usage info content type for serialization
/// </summary>
public class UsageInfoContent : MessageContent
{
    /// <summary>
    /// Snake_case names are fixed here, so they override the camelCase policy in the getter and
    /// stay as written.
    /// </summary>
    [JsonPropertyName("input_tokens")]
    public int? InputTokens { get; set; }

    /// <summary>
    /// Each count is nullable so a missing field stays distinct from a reported zero.
    /// </summary>
    [JsonPropertyName("output_tokens")]
    public int? OutputTokens { get; set; }

    [JsonPropertyName("cache_creation_input_tokens")]
    public int? CacheWriteTokens { get; set; }

    /// <summary>
    /// Cache read count, kept apart from input_tokens as a separate figure.
    /// </summary>
    [JsonPropertyName("cache_read_input_tokens")]
    public int? CacheReadTokens { get; set; }
}

/// <summary>
/// Session info content type for serialization (SystemMessage type="init")
/// </summary>
public class SessionInfoContent : MessageContent
{
    /// <summary>
    /// Carries the identifier that can fill Chat.SessionId.
    /// </summary>
    public string SessionId { get; set; } = string.Empty;
    public List<string> Tools { get; set; } = new();
}

/// <summary>
/// Error content type for serialization
/// </summary>
public class ErrorContent : MessageContent
{
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// Permission request content type for serialization
/// </summary>
public class PermissionRequestContent : MessageContent
{
    /// <summary>
    /// Identifier of this request within the permission flow; defaults to empty.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Tool { get; set; } = string.Empty;
    /// <summary>
    /// Typed object, so input read back from JSON comes as a JsonElement.
    /// </summary>
    public object Input { get; set; } = new();
    public string Command { get; set; } = string.Empty;
    public string? Pattern { get; set; }
    public string Prompt { get; set; } = string.Empty;
    /// <summary>
    /// Set to the UTC time at construction; a deserialized payload that includes the field replaces
    /// it with the stored value.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}
