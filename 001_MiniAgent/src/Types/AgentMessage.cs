/*
 * Reads and writes conversation messages as JSON objects whose string "role" field picks user,
 * assistant or toolResult. Reading buffers each object into a document and dispatches on role to a
 * per-role reader. That reader fills fields leniently: optional fields that are missing or of the
 * wrong kind fall back to null, false, 0 or the type's default instead of failing. Content blocks
 * go through the options' AgentContent converter in both directions, so the options passed in must
 * register it, as MiniAgentJson.Options does. Writing puts role first and timestamp last for every
 * role.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace MiniAgent.Types;

/// <summary>
/// The conversation message union: user, assistant and tool-result messages, tagged by
/// <c>role</c> in the JSONL session format.
/// </summary>
public abstract class AgentMessage(string role)
{
    public string Role { get; } = role;

    /// <summary>Unix epoch milliseconds; 0 when unknown (reader normalises).</summary>
    public long Timestamp { get; set; }
}

public class AgentMessageConverter : JsonConverter<AgentMessage>
{
    public override AgentMessage Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        // As with content blocks, a role that is absent or not a string fails here. An unknown
        // role string fails in the switch below.
        if (root.ValueKind != JsonValueKind.Object || !TryGetString(root, "role", out var role))
        {
            throw new JsonException("Message must be a JSON object with a role field.");
        }

        return role switch
        {
            "user" => ReadUserMessage(root, options),
            "assistant" => ReadAssistantMessage(root, options),
            "toolResult" => ReadToolResultMessage(root, options),
            _ => throw new JsonException($"Unknown message role: {role}"),
        };
    }

    public override void Write(Utf8JsonWriter writer, AgentMessage value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("role", value.Role);
        switch (value)
        {
            case UserMessage user:
                WriteUserContent(writer, user.Content, options);
                break;
            case AssistantMessage assistant:
                WriteBlocks(writer, "content", assistant.Content, options);
                // Api, Provider and Model are written even when null, as JSON null, which
                // GetString reads back as null.
                writer.WriteString("api", assistant.Api);
                writer.WriteString("provider", assistant.Provider);
                writer.WriteString("model", assistant.Model);
                writer.WritePropertyName("usage");
                // stopReason goes through the serializer so that the options' enum converter names
                // it. With MiniAgentJson.Options that name is the camelCase member name, which the
                // case-insensitive parse in ReadAssistantMessage accepts.
                JsonSerializer.Serialize(writer, assistant.Usage, options);
                writer.WritePropertyName("stopReason");
                JsonSerializer.Serialize(writer, assistant.StopReason, options);
                if (assistant.ErrorMessage is not null)
                    writer.WriteString("errorMessage", assistant.ErrorMessage);
                if (assistant.ResponseId is not null)
                    writer.WriteString("responseId", assistant.ResponseId);
                if (assistant.RawStopReason is not null)
                    writer.WriteString("rawStopReason", assistant.RawStopReason);
                if (assistant.ThinkingLevel is { } thinkingLevel)
                {
                    writer.WritePropertyName("thinkingLevel");
                    JsonSerializer.Serialize(writer, thinkingLevel, options);
                }
                break;
            case ToolResultMessage toolResult:
                writer.WriteString("toolCallId", toolResult.ToolCallId);
                writer.WriteString("toolName", toolResult.ToolName);
                WriteBlocks(writer, "content", toolResult.Content, options);
                writer.WriteBoolean("isError", toolResult.IsError);
                break;
            default:
                throw new JsonException($"Unknown message role: {value.GetType().Name}");
        }
        // Timestamp is written for every role after the role-specific fields, including 0 for an
        // unknown time.
        writer.WriteNumber("timestamp", value.Timestamp);
        writer.WriteEndObject();
    }

    private static UserMessage ReadUserMessage(JsonElement root, JsonSerializerOptions options)
    {
        var message = new UserMessage();
        // When content is absent, the message keeps the Content its constructor set. A JSON null
        // or any kind other than string or array throws.
        if (root.TryGetProperty("content", out var content))
        {
            message.Content = content.ValueKind switch
            {
                JsonValueKind.String => content.GetString(),
                JsonValueKind.Array => ReadBlocks(content, options),
                _ => throw new JsonException("User message content must be a string or an array of blocks."),
            };
        }
        message.Timestamp = GetTimestamp(root);
        return message;
    }

    private static AssistantMessage ReadAssistantMessage(JsonElement root, JsonSerializerOptions options)
    {
        var message = new AssistantMessage {
            Api = GetString(root, "api"),
            Provider = GetString(root, "provider"),
            Model = GetString(root, "model"),
            ResponseId = GetString(root, "responseId"),
            ErrorMessage = GetString(root, "errorMessage"),
            RawStopReason = GetString(root, "rawStopReason"),
        };
        // Content is replaced only when it is an array; otherwise the message keeps its initial
        // empty list.
        if (root.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Array)
        {
            message.Content = ReadBlocks(content, options);
        }
        // A usage of JSON null deserializes to null and is replaced by an empty Usage, so the
        // property does not end up null.
        if (root.TryGetProperty("usage", out var usage))
        {
            message.Usage = usage.Deserialize<Usage>(options) ?? new Usage();
        }
        // An unrecognised or non-string stopReason is ignored, which leaves StopReason at its
        // default value instead of failing the whole read. thinkingLevel below is treated the same
        // way.
        if (root.TryGetProperty("stopReason", out var stopReason) && stopReason.ValueKind == JsonValueKind.String
            && Enum.TryParse<StopReason>(stopReason.GetString(), ignoreCase: true, out var parsed))
        {
            message.StopReason = parsed;
        }
        if (root.TryGetProperty("thinkingLevel", out var thinkingLevel)
            && thinkingLevel.ValueKind == JsonValueKind.String
            && Enum.TryParse<ModelThinkingLevel>(thinkingLevel.GetString(), ignoreCase: true, out var parsedLevel))
        {
            message.ThinkingLevel = parsedLevel;
        }
        message.Timestamp = GetTimestamp(root);
        return message;
    }

    private static ToolResultMessage ReadToolResultMessage(JsonElement root, JsonSerializerOptions options)
    {
        // isError defaults to false when it is missing or not a JSON boolean.
        var message = new ToolResultMessage(GetString(root, "toolCallId")!, GetString(root, "toolName")!) {
            IsError = GetBoolean(root, "isError") ?? false,
        };
        if (root.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Array)
        {
            message.Content = ReadBlocks(content, options);
        }
        message.Timestamp = GetTimestamp(root);
        return message;
    }

    /// <summary>
    /// Each element goes through the registered AgentContent converter. Elements that come back
    /// null, such as JSON null entries, are dropped instead of being kept as null blocks.
    /// </summary>
    private static List<AgentContent> ReadBlocks(JsonElement array, JsonSerializerOptions options)
    {
        var blocks = new List<AgentContent>();
        foreach (var element in array.EnumerateArray())
        {
            var block = element.Deserialize<AgentContent>(options);
            if (block is not null)
                blocks.Add(block);
        }
        return blocks;
    }

    /// <summary>
    /// A user message's content serializes as the plain JSON string when plain and as a
    /// block list otherwise.
    /// </summary>
    private static void WriteUserContent(Utf8JsonWriter writer, object? content, JsonSerializerOptions options)
    {
        // A List<AgentContent> matches the block case. A null or any other object throws, so a
        // user message must have content before it is written.
        switch (content)
        {
            case string text:
                writer.WriteString("content", text);
                break;
            case IEnumerable<AgentContent> blocks:
                WriteBlocks(writer, "content", blocks, options);
                break;
            default:
                throw new JsonException(
                    $"User message content must be a string or a block list, got {content?.GetType().Name ?? "null"}.");
        }
    }

    private static void WriteBlocks(Utf8JsonWriter writer, string name, IEnumerable<AgentContent> blocks, JsonSerializerOptions options)
    {
        writer.WritePropertyName(name);
        writer.WriteStartArray();
        foreach (var block in blocks)
        {
            // Passing typeof(AgentContent) rather than the runtime subclass makes the serializer
            // pick the AgentContent converter, which by default claims only that exact type. That
            // converter writes the type tag and the per-type fields.
            JsonSerializer.Serialize(writer, block, typeof(AgentContent), options);
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Yields 0 when timestamp is missing, is not a number, or is not a whole number that fits in a
    /// long, for example 1.5 or 1e30.
    /// </summary>
    private static long GetTimestamp(JsonElement root) =>
        root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("timestamp", out var value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt64(out var timestamp)
                ? timestamp
                : 0;

    private static string? GetString(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;

    private static bool? GetBoolean(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty(name, out var value)
            && value.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? value.GetBoolean()
                : null;

    /// <summary>
    /// Returns false when the field is missing or not a string, leaving value null.
    /// </summary>
    private static bool TryGetString(JsonElement root, string name, out string value)
    {
        value = GetString(root, name)!;
        return value is not null;
    }
}
