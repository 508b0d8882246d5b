using System.Text.Json.Serialization;

namespace Agent.Models;

/// <summary>
/// Single option within an <see cref="AgentQuestion"/>:
/// <c>{ label, description, preview }</c>.
/// </summary>
public class AgentQuestionOption
{
    [JsonPropertyName("label")]
    public string Label { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// May be null when the option has no preview.
    /// </summary>
    [JsonPropertyName("preview")]
    public string Preview { get; set; }
}
