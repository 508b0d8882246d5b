namespace MiniAgent.Types;

/// <summary>
/// A content block holding a model's thinking: the visible reasoning text, plus an
/// opaque signature when the provider (Anthropic) requires it be sent back on the next turn.
/// </summary>
public class ThinkingContent : AgentContent
{
    public ThinkingContent() : base("thinking") { }
    /// <summary>
    /// Signature and Redacted stay null unless set, and null values are left out when written.
    /// </summary>
    public ThinkingContent(string thinking) : base("thinking")
    {
        Thinking = thinking;
    }

    /// <summary>
    /// The visible reasoning text. For OpenAI, this is the concatenated reasoning_text
    /// content; for Anthropic, this is the thinking block's summary text.
    /// </summary>
    public string Thinking { get; set; } = null!;

    /// <summary>
    /// Opaque signature provided by Anthropic. Store it opaquely and preserve byte-for-byte;
    /// never rehydrate cross-model.
    /// </summary>
    public string? ThinkingSignature { get; set; }

    /// <summary>
    /// When true, the thinking content is safety-filtered and Thinking has no useful
    /// content. The signature is a lossless round-trip blob only for structural
    /// continuity with Anthropic.
    /// </summary>
    public bool? Redacted { get; set; }
}
