/*
 * A session entry for a thinking level change; SessionStore.Track copies its ThinkingLevel into
 * LastThinkingLevel, so the latest entry wins.
 */
using System.Text.Json.Serialization;

namespace MiniAgent.Sessions;

/// <summary>A thinking level change.</summary>
public sealed class ThinkingLevelChangeEntry : SessionEntry
{
    public ThinkingLevelChangeEntry()
        : base("thinking_level_change")
    {
    }

    [JsonPropertyName("thinkingLevel")]
    public string? ThinkingLevel { get; set; }
}
