using System.Text.Json.Serialization;

namespace MiniAgent.Sessions;

/// <summary>
/// Records the system prompt in effect for a session; the last entry in a file wins.
/// </summary>
public class SystemPromptEntry : SessionEntry
{
    /// <summary>
    /// The base type string is the value stored in the JSON "type" field for this kind of entry.
    /// </summary>
    public SystemPromptEntry()
        : base("system_prompt")
    {
    }

    [JsonPropertyName("prompt")]
    public string? Prompt { get; set; }
}
