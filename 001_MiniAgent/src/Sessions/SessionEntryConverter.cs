/*
 * Converts SessionEntry objects to and from flat JSON objects, choosing the subclass from the
 * "type" string. Reading buffers one JSON value, requires an object with a string type, builds the
 * matching subclass from its own fields, and then fills the shared id, parentId and timestamp.
 * Writing emits the shared fields first and then the subclass fields. The payload of a message
 * entry is handed to the serializer as an AgentMessage with the same options in both directions.
 * Missing or wrongly typed scalar fields read as null or 0 instead of failing.
 */
namespace MiniAgent.Sessions;

using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using MiniAgent.Types;

public class SessionEntryConverter : JsonConverter<SessionEntry>
{
    public override SessionEntry Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // ParseValue consumes exactly one JSON value from the reader, so the reader ends up past
        // this entry; the document is disposed at the end of Read, after every field has been read
        // out.
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        // The type must be a JSON string; an entry such as {"type": 3} fails here, just as a
        // missing type does.
        if (root.ValueKind != JsonValueKind.Object || !TryGetString(root, "type", out var type))
        {
            throw new JsonException("Session entry must be a JSON object with a type field.");
        }

        // Each known tag maps to one subclass, and anything else throws; for example
        // {"type":"custom"} throws with "Unsupported session entry type: custom".
        SessionEntry entry = type switch
        {
            "message" => ReadMessageEntry(root, options),
            "model_change" => new ModelChangeEntry
            {
                Provider = GetString(root, "provider"),
                ModelId = GetString(root, "modelId"),
            },
            "thinking_level_change" => new ThinkingLevelChangeEntry
            {
                ThinkingLevel = GetString(root, "thinkingLevel"),
            },
            "compaction" => new SessionCompactionEntry
            {
                Summary = GetString(root, "summary"),
                FirstKeptEntryId = GetString(root, "firstKeptEntryId"),
                TokensBefore = GetLong(root, "tokensBefore"),
            },
            "system_prompt" => new SystemPromptEntry
            {
                Prompt = GetString(root, "prompt"),
            },
            _ => throw new JsonException($"Unsupported session entry type: {type}"),
        };

        // The shared fields are set after the switch because subclass constructors fix only Type;
        // an absent or non-string id, parentId or timestamp becomes null.
        entry.Id = GetString(root, "id");
        entry.ParentId = GetString(root, "parentId");
        entry.Timestamp = GetString(root, "timestamp");
        return entry;
    }

    public override void Write(Utf8JsonWriter writer, SessionEntry value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("type", value.Type);
        writer.WriteString("id", value.Id);

        // parentId is always present in the output and is written as an explicit JSON null when it
        // is unset.
        if (value.ParentId is null)
        {
            writer.WriteNull("parentId");
        }
        else
        {
            writer.WriteString("parentId", value.ParentId);
        }

        writer.WriteString("timestamp", value.Timestamp);

        // Subclass fields follow the shared ones. A subclass that is not listed here throws, so a
        // new entry type needs a case here as well as one in Read.
        switch (value)
        {
            case SessionMessageEntry messageEntry:
                writer.WritePropertyName("message");
                // Serializing with the declared type AgentMessage matches the Deserialize call in
                // ReadMessageEntry, so both directions go through the same handling in options.
                JsonSerializer.Serialize(writer, messageEntry.Message, typeof(AgentMessage), options);
                break;
            case ModelChangeEntry model:
                writer.WriteString("provider", model.Provider);
                writer.WriteString("modelId", model.ModelId);
                break;
            case ThinkingLevelChangeEntry thinking:
                writer.WriteString("thinkingLevel", thinking.ThinkingLevel);
                break;
            case SessionCompactionEntry compaction:
                writer.WriteString("summary", compaction.Summary);
                writer.WriteString("firstKeptEntryId", compaction.FirstKeptEntryId);
                // TokensBefore is written as a JSON number, which is the only form GetLong accepts
                // when the entry is read back.
                writer.WriteNumber("tokensBefore", compaction.TokensBefore);
                break;
            case SystemPromptEntry systemPrompt:
                writer.WriteString("prompt", systemPrompt.Prompt);
                break;
            default:
                throw new JsonException($"Unknown session entry type: {value.GetType().Name}");
        }

        writer.WriteEndObject();
    }

    /// <summary>
    /// A message entry with no "message" property, or one whose value is not an object (null
    /// included), is rejected instead of producing an entry with a null Message.
    /// </summary>
    private static SessionMessageEntry ReadMessageEntry(JsonElement root, JsonSerializerOptions options)
    {
        if (!root.TryGetProperty("message", out var messageElement) || messageElement.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException("Message session entry must contain a message object.");
        }

        return new SessionMessageEntry
        {
            Message = (AgentMessage?)JsonSerializer.Deserialize(messageElement, typeof(AgentMessage), options),
        };
    }

    /// <summary>
    /// Returns null for a non-object root, a missing property or a non-string value; for example
    /// "provider": 5 reads as null.
    /// </summary>
    private static string? GetString(JsonElement root, string name)
        => root.ValueKind == JsonValueKind.Object &&
           root.TryGetProperty(name, out var value) &&
           value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Falls back to 0 unless the value is an integer that fits in a long; for example
    /// "tokensBefore": 12.5 or "12" both give 0.
    /// </summary>
    private static long GetLong(JsonElement root, string name)
        => root.ValueKind == JsonValueKind.Object &&
           root.TryGetProperty(name, out var value) &&
           value.ValueKind == JsonValueKind.Number &&
           value.TryGetInt64(out var number)
            ? number
            : 0;

    /// <summary>
    /// When this returns false, value holds null despite its non-nullable type, so callers must use
    /// it only on true.
    /// </summary>
    private static bool TryGetString(JsonElement root, string name, out string value)
    {
        value = GetString(root, name)!;
        return value is not null;
    }
}
