using System.Collections.Generic;

namespace MiniAgent.Types;

/// <summary>
/// An assistant message returned by a provider. MiniAgent does not retain cross-model
/// reasoning metadata in history; thinking blocks carry only visible thinking text.
/// </summary>
public class AssistantMessage : AgentMessage
{
    /// <summary>
    /// The role is fixed by the constructor, so the converter's role switch always matches this
    /// class.
    /// </summary>
    public AssistantMessage() : base("assistant") { }

    public List<AgentContent> Content { get; set; } = [];

    /// <summary>Identifies the API path that produced this message (OpenAI Responses or Anthropic Messages).</summary>
    public string? Api { get; set; }

    /// <summary>The provider name from the model definition.</summary>
    public string? Provider { get; set; }

    /// <summary>The provider model identifier that actually produced the response.</summary>
    public string? Model { get; set; }

    /// <summary>Provider-assigned response identifier, when available.</summary>
    public string? ResponseId { get; set; }

    /// <summary>
    /// Initialised so a message built in code always serializes a usage object.
    /// </summary>
    public Usage Usage { get; set; } = new();

    /// <summary>
    /// Defaults to the enum's first member, which is also what the reader leaves when stopReason is
    /// absent or unrecognised.
    /// </summary>
    public StopReason StopReason { get; set; }

    /// <summary>When StopReason is <see cref="StopReason.Error"/>, the provider-level error string.</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>The raw provider finish reason before mapping, when safe to persist (content omitted).</summary>
    public string? RawStopReason { get; set; }

    /// <summary>
    /// The reasoning level the model reports actually using for this message, when the
    /// provider echoes it; a session can be used on another model afterwards.
    /// </summary>
    public ModelThinkingLevel? ThinkingLevel { get; set; }
}
