/*
 * Fetches account quota limits and per-model or per-tool usage from a monitor HTTP API,
 * authenticating each request with a caller-supplied API token. Quota limits are cached per token
 * in a static dictionary shared by every instance: a fresh entry is returned directly, an expired
 * one is returned at once while a refresh runs in the background, and only a missing entry makes
 * the caller wait for the network. The cache lifetime drops from five minutes to fifteen seconds
 * while an exhausted limit is within two minutes of resetting. Usage queries are never cached.
 * Every public method returns null instead of throwing when the request fails.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using Agent.Models;

namespace Agent.Services;

public class ZaiQuotaService
{
    private static readonly HttpClient _httpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    /// <summary>
    /// Keyed by the raw API token, so each token keeps its own quota snapshot.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ZaiQuotaCache> _quotaCache = new();
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan UrgentCacheDuration = TimeSpan.FromSeconds(15);

    private readonly ILogger<ZaiQuotaService> _logger;

    public ZaiQuotaService(ILogger<ZaiQuotaService> logger)
    {
        _logger = logger;
    }

    public async Task<ZaiQuotaLimitResponse?> GetQuotaLimitsAsync(string apiToken, string monitorBaseUrl)
    {
        if (string.IsNullOrEmpty(apiToken))
            return null;

        var now = DateTime.UtcNow;

        // An entry whose QuotaLimit is null (for example when the JSON deserialized to null)
        // counts as no cache, so the caller awaits a new fetch.
        if (_quotaCache.TryGetValue(apiToken, out var cached) && cached.QuotaLimit is not null)
        {
            var cacheDuration = IsResetImminent(cached.QuotaLimit) ? UrgentCacheDuration : CacheDuration;

            if (now - cached.LastFetchTime < cacheDuration)
                return cached.QuotaLimit;

            // Cache expired — start background refresh, return stale data immediately
            _ = FetchAndCacheAsync(apiToken, monitorBaseUrl);
            return cached.QuotaLimit;
        }

        // No cache — await first fetch
        return await FetchAndCacheAsync(apiToken, monitorBaseUrl);
    }

    /// <summary>
    /// On a non-success status or an exception, the previous cached value is returned and
    /// LastFetchTime is left unchanged, so the next call finds the entry still expired and tries
    /// again.
    /// </summary>
    private async Task<ZaiQuotaLimitResponse?> FetchAndCacheAsync(string apiToken, string monitorBaseUrl)
    {
        try
        {
            var url = $"{monitorBaseUrl}/api/monitor/usage/quota/limit";
            var json = await FetchFromZaiAsync(apiToken, url);
            if (json is null)
                return CachedOrNull(apiToken);

            var quota = JsonSerializer.Deserialize<ZaiQuotaLimitResponse>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            _quotaCache[apiToken] = new ZaiQuotaCache
            {
                QuotaLimit = quota,
                LastFetchTime = DateTime.UtcNow
            };

            return quota;
        }
        catch (Exception ex)
        {
            // Only the last four characters of the token are logged, or "****" when the token has
            // four characters or fewer.
            _logger.LogWarning(ex, "Failed to fetch z.ai quota limits for token ending in ...{end}",
                apiToken.Length > 4 ? apiToken[^4..] : "****");
            return CachedOrNull(apiToken);
        }
    }

    private static ZaiQuotaLimitResponse? CachedOrNull(string apiToken)
        => _quotaCache.TryGetValue(apiToken, out var cached) ? cached.QuotaLimit : null;

    public async Task<string?> GetModelUsageAsync(string apiToken, string monitorBaseUrl, DateTime startTime, DateTime endTime)
    {
        if (string.IsNullOrEmpty(apiToken))
            return null;

        try
        {
            // Times are formatted with the invariant culture and then escaped, so 2024-05-01
            // 09:30:00 is sent as 2024-05-01%2009%3A30%3A00.
            var start = startTime.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            var end = endTime.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            var url = $"{monitorBaseUrl}/api/monitor/usage/model-usage?startTime={Uri.EscapeDataString(start)}&endTime={Uri.EscapeDataString(end)}";

            // Returns the raw response body so the caller parses it; null means a non-success
            // status.
            return await FetchFromZaiAsync(apiToken, url);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to fetch z.ai model usage for token ending in ...{end}",
                apiToken.Length > 4 ? apiToken[^4..] : "****");
            return null;
        }
    }

    public async Task<string?> GetToolUsageAsync(string apiToken, string monitorBaseUrl, DateTime startTime, DateTime endTime)
    {
        if (string.IsNullOrEmpty(apiToken))
            return null;

        try
        {
            var start = startTime.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            var end = endTime.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            var url = $"{monitorBaseUrl}/api/monitor/usage/tool-usage?startTime={Uri.EscapeDataString(start)}&endTime={Uri.EscapeDataString(end)}";

            return await FetchFromZaiAsync(apiToken, url);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to fetch z.ai tool usage for token ending in ...{end}",
                apiToken.Length > 4 ? apiToken[^4..] : "****");
            return null;
        }
    }

    /// <summary>
    /// Example: a TOKENS_LIMIT at 100 percent whose NextResetTime is T counts as imminent from T
    /// minus 120000 ms onward, including after T has passed, until a refresh reports a lower
    /// percentage. Limits of other types, or below 100 percent, or with no reset time, never
    /// shorten the cache.
    /// </summary>
    private static bool IsResetImminent(ZaiQuotaLimitResponse? quota)
    {
        if (quota?.Data?.Limits is null) return false;

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var window = TimeSpan.FromMinutes(2).TotalMilliseconds;

        foreach (var limit in quota.Data.Limits.Where(l => l.Type == "TOKENS_LIMIT" || l.Type == "CREDIT_LIMIT"))
        {
            if (limit.Percentage >= 100 && limit.NextResetTime > 0)
            {
                if (now >= limit.NextResetTime - window)
                    return true;
            }
        }

        return false;
    }

    private async Task<string?> FetchFromZaiAsync(string apiToken, string url)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // With only a scheme argument, the header value is the bare token with no "Bearer" prefix.
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(apiToken);
        request.Headers.AcceptLanguage.Add(new System.Net.Http.Headers.StringWithQualityHeaderValue("en-US"));
        request.Headers.AcceptLanguage.Add(new System.Net.Http.Headers.StringWithQualityHeaderValue("en", 0.9));

        using var response = await _httpClient.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning("z.ai API returned {StatusCode} for {Url}", response.StatusCode, url);
            return null;
        }

        return await response.Content.ReadAsStringAsync();
    }

    private sealed class ZaiQuotaCache
    {
        public ZaiQuotaLimitResponse? QuotaLimit { get; init; }
        public DateTime LastFetchTime { get; init; }
    }
}
