using System.Text.Json;
using System.Text.Json.Serialization;
using MiniAgent.Sessions;

namespace MiniAgent.Types;

/// <summary>
/// JSON options for interchange and the session log: camelCase member names, nulls
/// omitted when writing, enums as their member names, and <see cref="AgentContent"/> and
/// <see cref="AgentMessage"/> as discriminated unions (<c>type</c>/<c>role</c> fields).
/// </summary>
public static class MiniAgentJson
{
    /// <summary>
    /// Built once and shared; the converters registered here must stay in this instance for the
    /// discriminated unions to round-trip.
    /// </summary>
    public static readonly JsonSerializerOptions Options = CreateOptions();

    private static JsonSerializerOptions CreateOptions()
    {
        // Enums are written in camelCase; readers that parse enums with ignoreCase accept either
        // casing.
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters =
            {
                new JsonStringEnumConverter(JsonNamingPolicy.CamelCase),
                new AgentContentConverter(),
                new AgentMessageConverter(),
                new SessionEntryConverter(),
            },
        };
        return options;
    }
}
