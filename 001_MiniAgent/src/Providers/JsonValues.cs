/*
 * Null-tolerant readers for System.Text.Json elements. Each getter returns null unless the element
 * is an object holding the named property with the expected JSON kind. ParseObject turns a JSON
 * text into a loose dictionary and never throws for blank or malformed input.
 */
using System.Text.Json;
using MiniAgent.Types;

namespace MiniAgent.Providers;

internal static class JsonValues
{
    public static string? GetString(JsonElement element, string name)
    {
        return element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(name, out var property)
            && property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : null;
    }

    public static int? GetInt32(JsonElement element, string name)
    {
        return element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(name, out var property)
            && property.ValueKind == JsonValueKind.Number
            && property.TryGetInt32(out var value)
                ? value
                : null;
    }

    public static long? GetInt64(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var property) ||
            property.ValueKind != JsonValueKind.Number)
        {
            return null;
        }

        // A number that does not fit a long exactly, such as 12.7, is read as a double and cast,
        // truncating toward zero to 12.
        return property.TryGetInt64(out var value) ? value : (long?)property.GetDouble();
    }

    public static Dictionary<string, object?> ParseObject(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new Dictionary<string, object?>();
        }

        try
        {
            // A literal "null" document deserializes to null and is replaced by an empty
            // dictionary.
            return JsonSerializer.Deserialize<Dictionary<string, object?>>(json, MiniAgentJson.Options) ?? new Dictionary<string, object?>();
        }
        catch (JsonException)
        {
            // Malformed JSON also yields an empty dictionary, so callers cannot tell it apart from
            // "{}".
            return new Dictionary<string, object?>();
        }
    }
}
