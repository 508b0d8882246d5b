using System.Text.Json;
using Agent.Services.Proxy.Models;

namespace Agent.Services.Proxy.Converters;

/// <summary>
/// Protocol converter for OpenAI chat/completions API.
/// Handles OpenAI's request format (OpenAI Chat API) and SSE streaming
/// with stream_options.include_usage for token tracking.
/// </summary>
public class OpenAiProtocolConverter : IProtocolConverter
{
    private static readonly HashSet<string> HeadersToForward = new(StringComparer.OrdinalIgnoreCase)
    {
        "authorization",
        "content-type",
        "openai-organization",
        "openai-project"
    };

    /// <summary>
    /// Selects this converter for OpenAI-type providers.
    /// </summary>
    public ProviderType ProviderType => ProviderType.OpenAi;

    public (string body, string conversionLog) ConvertRequest(string requestBody, string model)
    {
        // Inject stream_options.include_usage when streaming is requested.
        // OpenAI requires this for token usage data in SSE streams.
        if (requestBody.Contains("\"stream\":true") || requestBody.Contains("\"stream\": true"))
        {
            // A body that fails to parse is sent on unchanged, as passthrough.
            try
            {
                using var doc = JsonDocument.Parse(requestBody);
                var root = doc.RootElement;

                // Only inject if stream_options is not already present
                if (!root.TryGetProperty("stream_options", out _))
                {
                    var modified = InjectStreamOptions(requestBody);
                    return (modified, "Injected stream_options for usage tracking");
                }
            }
            catch { }
        }

        return (requestBody, "OpenAI passthrough");
    }

    public (string chunk, TokenUsage? usage) ProcessStreamChunk(string chunk, string model)
    {
        // Only SSE data lines carry JSON; empty lines, comments and the [DONE] terminator pass
        // through untouched.
        if (string.IsNullOrEmpty(chunk) || !chunk.StartsWith("data: ") || chunk == "data: [DONE]")
        {
            return (chunk, null);
        }

        // Six is the length of "data: ".
        var json = chunk.Substring(6);
        TokenUsage? tokenUsage = null;

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Streamed chunks carry usage null until the final usage chunk, so null is skipped
            // here.
            if (root.TryGetProperty("usage", out var usage) && usage.ValueKind != JsonValueKind.Null)
            {
                if (usage.TryGetProperty("prompt_tokens", out _))
                {
                    tokenUsage = ExtractOpenAiUsage(usage);
                }
            }
        }
        catch { }

        return (chunk, tokenUsage);
    }

    public TokenUsage? ExtractUsage(string responseBody)
    {
        if (string.IsNullOrEmpty(responseBody))
            return null;

        try
        {
            using var doc = JsonDocument.Parse(responseBody);
            if (doc.RootElement.TryGetProperty("usage", out var usage))
            {
                return ExtractOpenAiUsage(usage);
            }
        }
        catch { }

        return null;
    }

    public string BuildUpstreamUrl(string baseUrl, string requestPath)
    {
        // OpenAI uses /v1/chat/completions, no path conversion needed
        // but strip Anthropic-specific paths if someone accidentally sends them
        var path = requestPath;
        if (path.EndsWith("/v1/messages"))
        {
            // This shouldn't happen with OpenAI client, but normalize to chat/completions
            path = path.Replace("/v1/messages", "/v1/chat/completions");
        }

        return baseUrl.TrimEnd('/') + path;
    }

    public HashSet<string> GetHeadersToForward()
    {
        return HeadersToForward;
    }

    private static TokenUsage ExtractOpenAiUsage(JsonElement usageElement)
    {
        var usage = new TokenUsage();

        if (usageElement.TryGetProperty("prompt_tokens", out var pt))
            usage.PromptTokens = pt.GetInt32();
        if (usageElement.TryGetProperty("completion_tokens", out var ct))
            usage.CompletionTokens = ct.GetInt32();
        // When total_tokens is absent it is summed, e.g. 120 prompt plus 30 completion gives 150.
        if (usageElement.TryGetProperty("total_tokens", out var tt))
            usage.TotalTokens = tt.GetInt32();
        else
            usage.TotalTokens = usage.PromptTokens + usage.CompletionTokens;

        // Cached tokens in prompt_tokens_details
        if (usageElement.TryGetProperty("prompt_tokens_details", out var details) &&
            details.TryGetProperty("cached_tokens", out var cached))
        {
            usage.CacheReadTokens = cached.GetInt32();
        }

        return usage;
    }

    /// <summary>
    /// Inject stream_options.include_usage=true into request body.
    /// Uses simple JSON manipulation to avoid re-serializing the whole request.
    /// </summary>
    private static string InjectStreamOptions(string body)
    {
        // Find "stream":true and insert stream_options after it
        var streamIndex = body.IndexOf("\"stream\":true", StringComparison.Ordinal);
        if (streamIndex < 0)
            streamIndex = body.IndexOf("\"stream\": true", StringComparison.Ordinal);

        if (streamIndex < 0)
            return body;

        // Find the end of the "stream": true value
        var afterStream = streamIndex + (body[streamIndex + 9] == ' ' ? 14 : 13);

        // Find the comma following the value, then insert after the comma
        var commerIndex = body.IndexOf(',', afterStream);
        // With no comma after the flag (it is the last property) stream_options is appended
        // directly after the value.
        if (commerIndex < 0)
            return body.Insert(afterStream, ",\"stream_options\":{\"include_usage\":true}");

        // Insert stream_options after the comma with a newline for readability
        return body.Insert(commerIndex + 1,
            "\n\"stream_options\":{\"include_usage\":true},");
    }
}
