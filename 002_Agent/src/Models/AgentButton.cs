using System.Text.Json.Serialization;

namespace Agent.Models;

/// <summary>
/// Button the chat panel renders under an assistant message. The host
/// responds to a click based on <see cref="Action"/>.
/// </summary>
public class AgentButton
{
    /// <summary>
    /// With these defaults, a bare button is a primary "Continue" that sends "continue" to the
    /// current chat.
    /// </summary>
    [JsonPropertyName("caption")]
    public string Caption { get; set; } = "Continue";

    [JsonPropertyName("style")]
    public string Style { get; set; } = "primary";

    [JsonPropertyName("action")]
    public string Action { get; set; } = "send";

    [JsonPropertyName("target")]
    public string Target { get; set; } = "current";

    [JsonPropertyName("prompt")]
    public string Prompt { get; set; } = "continue";

    [JsonPropertyName("redirect")]
    public bool Redirect { get; set; } = true;

    /// <summary>
    /// Skill to attach to the message this button sends. When empty/whitespace
    /// the button ships a plain user message.
    /// </summary>
    [JsonPropertyName("skill")]
    public string Skill { get; set; }

    /// <summary>
    /// When true, the button is clicked automatically after
    /// <see cref="AutoclickDelay"/> seconds.
    /// </summary>
    [JsonPropertyName("autoclick")]
    public bool Autoclick { get; set; }

    /// <summary>
    /// Seconds before the auto-click happens when <see cref="Autoclick"/> is true.
    /// Null means "use the panel default".
    /// </summary>
    [JsonPropertyName("autoclickDelay")]
    public int? AutoclickDelay { get; set; }
}
