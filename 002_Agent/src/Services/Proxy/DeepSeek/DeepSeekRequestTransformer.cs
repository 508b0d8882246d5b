using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Agent.Services.Proxy.Converters;
using Agent.Services.Proxy.Models;

namespace Agent.Services.Proxy.DeepSeek;

public class DeepSeekProviderSettings
{
    /// <summary>"reject" refuses a request whose assistant tool turns lack reasoning that the cache
    /// can't restore; "placeholder" fills it with a placeholder text.</summary>
    public string MissingReasoningStrategy { get; set; } = "placeholder";

    public static DeepSeekProviderSettings FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new DeepSeekProviderSettings();
        return JsonSerializer.Deserialize<DeepSeekProviderSettings>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
               ?? new DeepSeekProviderSettings();
    }
}

public class DeepSeekPreparedRequest
{
    public int PatchedReasoningMessages { get; set; }
    public int MissingReasoningMessages { get; set; }
    public string PayloadJson { get; set; } = string.Empty;
    public List<ChatMessage>? NormalizedMessages { get; set; }
    public string CacheNamespace { get; set; } = string.Empty;
    public string OriginalModel { get; set; } = string.Empty;
}

/// <summary>
/// Turns an OpenAI-format request into the payload sent to DeepSeek: messages normalized and
/// the reasoning of earlier assistant tool turns restored from the cache.
/// </summary>
public class DeepSeekRequestTransformer
{
    private readonly MessageNormalizer _normalizer;

    public DeepSeekRequestTransformer(MessageNormalizer normalizer)
    {
        _normalizer = normalizer;
    }

    public DeepSeekPreparedRequest PrepareRequest(string body, ProxyEndpoint endpoint, string authHeader, string upstreamModel)
    {
        var root = JsonNode.Parse(body)!.AsObject();
        var settings = DeepSeekProviderSettings.FromJson(endpoint.Settings);
        // Each upstream and key has its own cache namespace, so reasoning never crosses accounts.
        var cacheNamespace = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(endpoint.BaseUrl + "\n" + authHeader)))[..16];
        var messages = root["messages"]?.Deserialize<List<ChatMessage>>() ?? new List<ChatMessage>();
        var (normalized, cached, placeholder, missing) =
            _normalizer.NormalizeMessages(messages, cacheNamespace, true, settings.MissingReasoningStrategy);

        var originalModel = root["model"]?.GetValue<string>() ?? upstreamModel;
        root["messages"] = JsonSerializer.SerializeToNode(normalized);
        if (!string.IsNullOrEmpty(upstreamModel))
            root["model"] = upstreamModel;

        return new DeepSeekPreparedRequest
        {
            PatchedReasoningMessages = cached + placeholder,
            MissingReasoningMessages = missing,
            PayloadJson = root.ToJsonString(),
            NormalizedMessages = normalized,
            CacheNamespace = cacheNamespace,
            OriginalModel = originalModel
        };
    }
}
