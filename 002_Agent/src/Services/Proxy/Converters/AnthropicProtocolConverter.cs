using System.Text.Json;
using Agent.Services.Proxy.Models;

namespace Agent.Services.Proxy.Converters;

/// <summary>
/// Converter for Anthropic Messages API providers, the default path: bodies pass through, and
/// usage is gathered from message_start and message_delta events. One instance serves one
/// request, since the usage accumulates across its stream.
/// </summary>
public class AnthropicProtocolConverter : IProtocolConverter
{
    private static readonly HashSet<string> HeadersToForward = new(StringComparer.OrdinalIgnoreCase)
    {
        "content-type", "x-api-key", "authorization", "anthropic-version", "anthropic-beta"
    };

    private readonly TokenUsage _usage = new();

    public ProviderType ProviderType => ProviderType.Anthropic;

    public (string body, string conversionLog) ConvertRequest(string requestBody, string model)
    {
        return (requestBody, "Anthropic passthrough");
    }

    public (string chunk, TokenUsage? usage) ProcessStreamChunk(string chunk, string model)
    {
        if (string.IsNullOrEmpty(chunk) || !chunk.StartsWith("data: "))
            return (chunk, null);

        try
        {
            using var doc = JsonDocument.Parse(chunk.Substring(6));
            var root = doc.RootElement;
            // message_start carries the usage inside the message; message_delta at the top level.
            if (root.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.Object &&
                message.TryGetProperty("usage", out var startUsage))
                return (chunk, Accumulate(startUsage));
            if (root.TryGetProperty("usage", out var deltaUsage) && deltaUsage.ValueKind == JsonValueKind.Object)
                return (chunk, Accumulate(deltaUsage));
        }
        catch (JsonException) { }

        return (chunk, null);
    }

    public TokenUsage? ExtractUsage(string responseBody)
    {
        if (string.IsNullOrEmpty(responseBody))
            return null;

        try
        {
            using var doc = JsonDocument.Parse(responseBody);
            if (doc.RootElement.TryGetProperty("usage", out var usage))
                return Accumulate(usage);
        }
        catch (JsonException) { }

        return null;
    }

    public string BuildUpstreamUrl(string baseUrl, string requestPath)
    {
        return baseUrl.TrimEnd('/') + "/v1/messages";
    }

    public HashSet<string> GetHeadersToForward()
    {
        return HeadersToForward;
    }

    /// <summary>
    /// A field present in the event replaces the one seen before (message_delta repeats the
    /// running output count), absent fields keep their earlier value.
    /// </summary>
    private TokenUsage Accumulate(JsonElement usage)
    {
        if (usage.TryGetProperty("input_tokens", out var input) && input.ValueKind == JsonValueKind.Number)
            _usage.PromptTokens = input.GetInt32();
        if (usage.TryGetProperty("output_tokens", out var output) && output.ValueKind == JsonValueKind.Number)
            _usage.CompletionTokens = output.GetInt32();
        if (usage.TryGetProperty("cache_read_input_tokens", out var cacheRead) && cacheRead.ValueKind == JsonValueKind.Number)
            _usage.CacheReadTokens = cacheRead.GetInt32();
        if (usage.TryGetProperty("cache_creation_input_tokens", out var cacheWrite) && cacheWrite.ValueKind == JsonValueKind.Number)
            _usage.CacheWriteTokens = cacheWrite.GetInt32();
        _usage.TotalTokens = _usage.PromptTokens + _usage.CompletionTokens;
        return new TokenUsage
        {
            PromptTokens = _usage.PromptTokens,
            CompletionTokens = _usage.CompletionTokens,
            TotalTokens = _usage.TotalTokens,
            CacheReadTokens = _usage.CacheReadTokens,
            CacheWriteTokens = _usage.CacheWriteTokens
        };
    }
}
