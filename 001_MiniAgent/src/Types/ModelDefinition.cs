using System.Collections.Generic;

namespace MiniAgent.Types;

/// <summary>
/// A model the agent can address: its catalog identity plus what a provider request
/// needs — the endpoint, optional per-model credentials, and billing data.
/// </summary>
public class ModelDefinition
{
    /// <summary>
    /// Declared default output budget (a budget, not a guarantee). Provider caps still
    /// apply; Codex and Anthropic are bounded to 128000. Edit a model definition to
    /// adjust. 131072 expressly passes the Anthropic SDK's non-streaming cutoff.
    /// </summary>
    public static readonly int DefaultMaxTokens = 131072;

    /// <summary>Provider model ID, e.g. <c>claude-sonnet-4-5</c> or <c>gpt-5.5</c>.</summary>
    public string Id { get; set; } = null!;

    /// <summary>Endpoint/configuration owner; requests use this model's BaseUrl and credentials even when the definition is in the catalog.</summary>
    public string Provider { get; set; } = null!;

    /// <summary>Provider base URL the request is sent to.</summary>
    public string? BaseUrl { get; set; }

    /// <summary>
    /// Per-model API key (an entry of the JSON models.json <c>providers</c> with both BaseUrl and ApiKey).
    /// </summary>
    public string? ApiKey { get; set; }

    /// <summary>
    /// When true, the provider streams thinking tokens and the loop keeps the thinking blocks.
    /// </summary>
    public bool Reasoning { get; set; }

    /// <summary>
    /// Reasoning-level identifiers this model accepts, written when the definition is
    /// authored in the non-builtin <c>models.json</c>. Entries must name known
    /// <see cref="ModelThinkingLevel"/> members, and lower-canonical levels at and below
    /// Medium that are absent from a non-empty map are unsupported rather than adjusted.
    /// Extra-high levels are offered only when explicitly present. Ignored for non-reasoning
    /// models.
    /// </summary>
    public Dictionary<ModelThinkingLevel, string>? ThinkingLevelMap { get; set; }

    /// <summary>
    /// Context window in tokens; the threshold automatic compaction is measured against.
    /// </summary>
    public int ContextWindow { get; set; } = 128000;

    /// <summary>
    /// Default maximum output tokens per call, as resolved by the loop. The same limit is
    /// sent on the wire per provider in each provider package.
    /// </summary>
    public int MaxTokens { get; set; } = DefaultMaxTokens;

    /// <summary>
    /// Per-million-token reference prices: Input, Output, CacheRead, CacheWrite.
    /// </summary>
    public ModelCost Cost { get; set; } = new();

    /// <summary>
    /// Display name; defaults to the model ID when authored without one.
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// Wire protocol: openai-responses, anthropic-messages, or openai-codex-responses. Defaults to the
    /// provider's native API.
    /// </summary>
    public string? Api { get; set; }

    /// <summary>
    /// Header values from the file's providers section, sent on every request to this model. Value
    /// literals may use $NAME environment variables and are ignored for Anthropic OAuth (which forbids
    /// them); the literal <c>![command]</c> form is never substituted on the key or header value of a
    /// providers (and machine search) entry, though it is honoured on known providers' models.json
    /// credentials.
    /// </summary>
    public Dictionary<string, string>? Headers { get; set; }
}
