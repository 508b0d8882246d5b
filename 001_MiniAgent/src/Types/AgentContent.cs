/*
 * Reads and writes content blocks as JSON objects whose string "type" field picks the subclass:
 * text, thinking, toolCall or image. Reading buffers the whole object and then looks fields up by
 * name, so property order in the file does not matter. Writing emits "type" first, then the
 * subclass fields, and leaves out optional thinking fields that are null. Both directions throw
 * JsonException for an unrecognised block.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace MiniAgent.Types;

/// <summary>
/// The content union of the JSONL session format: a discriminated union written as a
/// type-tagged JSON object (<c>"type": "text"</c> and so on), matching the session format.
/// </summary>
public abstract class AgentContent(string type)
{
    public string Type { get; } = type;
}

public class AgentContentConverter : JsonConverter<AgentContent>
{
    public override AgentContent Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Utf8JsonReader only moves forward, so the object is parsed into a document first. That
        // lets "type" be found even when it comes after the other fields.
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        // A "type" that is missing, null or not a string counts as absent, because GetString
        // returns null for any non-string value.
        if (root.ValueKind != JsonValueKind.Object || !TryGetString(root, "type", out var type))
        {
            throw new JsonException("Content block must be a JSON object with a type field.");
        }

        switch (type)
        {
            case "text":
                return new TextContent(GetString(root, "text")!);
            case "thinking":
                return new ThinkingContent(GetString(root, "thinking")!) {
                    ThinkingSignature = GetString(root, "thinkingSignature"),
                    Redacted = GetBoolean(root, "redacted"),
                };
            case "toolCall":
                var toolCall = new ToolCallContent(GetString(root, "id")!, GetString(root, "name")!);
                // Arguments are read only when they are a JSON object, and a null result from
                // deserializing falls back to an empty dictionary.
                if (root.TryGetProperty("arguments", out var arguments) && arguments.ValueKind == JsonValueKind.Object)
                {
                    toolCall.Arguments = arguments.Deserialize<Dictionary<string, object?>>(options) ?? [];
                }
                return toolCall;
            case "image":
                return new ImageContent(GetString(root, "data")!, GetString(root, "mimeType")!);
            default:
                throw new JsonException($"Unknown content block type: {type}");
        }
    }

    public override void Write(Utf8JsonWriter writer, AgentContent value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("type", value.Type);
        switch (value)
        {
            case TextContent text:
                writer.WriteString("text", text.Text);
                break;
            case ThinkingContent thinking:
                writer.WriteString("thinking", thinking.Thinking);
                // Optional fields are skipped when null, so a block read without them is written
                // back without them rather than with JSON nulls.
                if (thinking.ThinkingSignature is not null)
                    writer.WriteString("thinkingSignature", thinking.ThinkingSignature);
                if (thinking.Redacted is not null)
                    writer.WriteBoolean("redacted", thinking.Redacted.Value);
                break;
            case ToolCallContent toolCall:
                writer.WriteString("id", toolCall.Id);
                writer.WriteString("name", toolCall.Name);
                writer.WritePropertyName("arguments");
                JsonSerializer.Serialize(writer, toolCall.Arguments, options);
                break;
            case ImageContent image:
                writer.WriteString("data", image.Data);
                writer.WriteString("mimeType", image.MimeType);
                break;
            default:
                throw new JsonException($"Unknown content block type: {value.GetType().Name}");
        }
        writer.WriteEndObject();
    }

    private static string? GetString(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;

    /// <summary>
    /// Only the JSON literals true and false count. A string such as "true" or a number gives null,
    /// which leaves Redacted unset.
    /// </summary>
    private static bool? GetBoolean(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty(name, out var value)
            && value.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? value.GetBoolean()
                : null;

    /// <summary>
    /// Returns false when the property is missing or not a string, and value is then null despite
    /// the non-nullable out type.
    /// </summary>
    private static bool TryGetString(JsonElement root, string name, out string value)
    {
        value = GetString(root, name)!;
        return value is not null;
    }
}
