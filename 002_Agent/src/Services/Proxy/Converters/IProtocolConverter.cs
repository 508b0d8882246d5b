using Agent.Services.Proxy.Models;

namespace Agent.Services.Proxy.Converters;

/// <summary>
/// Interface for protocol converters that normalize requests/responses
/// and extract token usage from different API providers.
/// </summary>
public interface IProtocolConverter
{
    /// <summary>
    /// The provider type this converter handles.
    /// </summary>
    ProviderType ProviderType { get; }

    /// <summary>
    /// Convert a normalized request body to provider-specific format.
    /// </summary>
    /// <param name="requestBody">JSON request body in normalized format</param>
    /// <param name="model">Model name</param>
    /// <returns>Tuple of (converted request body, conversion log)</returns>
    (string body, string conversionLog) ConvertRequest(string requestBody, string model);

    /// <summary>
    /// Process a streaming response chunk, accumulating token usage.
    /// </summary>
    /// <param name="chunk">Raw SSE chunk string</param>
    /// <param name="model">Model name for token calculation fallback</param>
    /// <returns>Tuple of (processed chunk, accumulated token usage)</returns>
    (string chunk, TokenUsage? usage) ProcessStreamChunk(string chunk, string model);

    /// <summary>
    /// Extract token usage from a complete non-streaming response body.
    /// </summary>
    /// <param name="responseBody">JSON response body</param>
    /// <returns>Extracted token usage</returns>
    TokenUsage? ExtractUsage(string responseBody);

    /// <summary>
    /// Build the upstream URL for this provider's API.
    /// </summary>
    /// <param name="baseUrl">Provider base URL</param>
    /// <param name="requestPath">Original request path</param>
    /// <returns>Full upstream URL</returns>
    string BuildUpstreamUrl(string baseUrl, string requestPath);

    /// <summary>
    /// Headers to forward from the original request to upstream.
    /// </summary>
    HashSet<string> GetHeadersToForward();
}
