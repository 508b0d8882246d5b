namespace Agent.Services.Proxy.Models;

/// <summary>
/// Provider types for protocol conversion.
/// </summary>
public enum ProviderType
{
    /// <summary>Anthropic API (native format)</summary>
    Anthropic,

    /// <summary>OpenAI API (OpenAI-compatible providers)</summary>
    OpenAi,

    /// <summary>DeepSeek API (OpenAI-compatible with reasoning support)</summary>
    DeepSeek,

    /// <summary>DeepSeek Anthropic-compatible API</summary>
    AnthropicDeepSeek
}
