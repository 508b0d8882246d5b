using Agent.Models;

namespace Agent.Services;

using System;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Collections.Concurrent;
using System.Text.Json;

/// <summary>
/// Service for tracking OpenCode Go API usage quota and limits
/// </summary>
public class OpenCodeGoQuotaService
{
    private readonly Microsoft.Extensions.Logging.ILogger<OpenCodeGoQuotaService> _logger;

    private class OpenCodeGoQuotaCache
    {
        public OpenCodeUsagePlanResponse? UsagePlan { get; init; }
        public DateTime LastFetchTime { get; init; }
    }

    /// <summary>
    /// Shared by all instances. The 15-second timeout surfaces as an exception that
    /// FetchAndCacheAsync catches, so a slow endpoint yields the last cached plan or null.
    /// </summary>
    private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Keyed by the raw token, so each token keeps its own plan and fetch time. Being static,
    /// entries outlive any single service instance.
    /// </summary>
    private static readonly ConcurrentDictionary<string, OpenCodeGoQuotaCache> _quotaCache = new();
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Used instead of CacheDuration while IsResetImminent holds. A full window is then re-read
    /// every 15 seconds near its reset rather than every five minutes.
    /// </summary>
    private static readonly TimeSpan UrgentCacheDuration = TimeSpan.FromSeconds(15);
    // AGENT_OPENCODE_GO_BASE_URL points it at another host (a local stand-in); unset keeps opencode.ai.
    private static string UsageUrl => (BrandService.GetEnv("OPENCODE_GO_BASE_URL") is { Length: > 0 } setting ? setting.TrimEnd('/') : "https://opencode.ai") + "/zen/go/v1/usage";

    public OpenCodeGoQuotaService(Microsoft.Extensions.Logging.ILogger<OpenCodeGoQuotaService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Gets the current usage and limit information for OpenCode Go.
    /// Returns cached data when available, refreshing it in the background once it is stale.
    /// If no cached data exists, fetches and waits for the result.
    /// </summary>
    public async Task<OpenCodeUsagePlanResponse?> GetUsagePlanAsync(string apiToken)
    {
        if (string.IsNullOrEmpty(apiToken))
            return null;

        // An entry whose UsagePlan is null counts as absent, so it is fetched and awaited on every
        // call.
        var now = DateTime.UtcNow;

        // Check cache - return cached data immediately if fresh enough
        if (_quotaCache.TryGetValue(apiToken, out var cachedResult) && cachedResult.UsagePlan != null)
        {
            // Use shorter cache duration if any window is at 100% and about to reset
            var cacheDuration = IsResetImminent(cachedResult.UsagePlan)
                ? UrgentCacheDuration
                : CacheDuration;

            if (now - cachedResult.LastFetchTime < cacheDuration)
            {
                return cachedResult.UsagePlan;
            }

            // Cache is expired but we have data - trigger background refresh, return stale data
            _ = FetchAndCacheAsync(apiToken);
            // FetchAndCacheAsync catches its own exceptions, so the discarded task does not fault.
            // The refreshed plan reaches callers only on a later call.
            return cachedResult.UsagePlan;
        }

        // No cached data - fetch on demand (first call after startup)
        return await FetchAndCacheAsync(apiToken);
    }

    private async Task<OpenCodeUsagePlanResponse?> FetchAndCacheAsync(string apiToken)
    {
        try
        {
            var content = await FetchFromOpenCodeAsync(apiToken, UsageUrl);
            // A failed or non-success fetch keeps the old entry and its LastFetchTime. The next
            // call still sees it as stale and tries again.
            if (content == null)
                return CachedOrNull(apiToken);

            var plan = JsonSerializer.Deserialize<OpenCodeUsagePlanResponse>(content,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // A body of JSON null stores a null plan, which later calls treat as a miss.
            _quotaCache[apiToken] = new OpenCodeGoQuotaCache
            {
                UsagePlan = plan,
                LastFetchTime = DateTime.UtcNow
            };

            return plan;
        }
        catch (Exception ex)
        {
            // Only the last four characters reach the log. Tokens of four characters or fewer are
            // logged as ****.
            _logger.LogWarning(ex, "Failed to fetch OpenCode Go usage plan for token ending in ...{end}",
                apiToken.Length > 4 ? apiToken[^4..] : "****");
            return CachedOrNull(apiToken);
        }
    }

    private static OpenCodeUsagePlanResponse? CachedOrNull(string apiToken)
    {
        return _quotaCache.TryGetValue(apiToken, out var cached) ? cached.UsagePlan : null;
    }

    /// <summary>
    /// Returns true if any window has 100% usage and its reset time is less than 2 minutes away.
    /// This means the rolling window will flush soon — user should see the new reset time ASAP.
    /// </summary>
    public static bool IsResetImminent(OpenCodeUsagePlanResponse? plan)
    {
        if (plan?.Usage == null)
            return false;

        return IsWindowResetImminent(plan.Usage.Rolling) ||
               IsWindowResetImminent(plan.Usage.Weekly) ||
               IsWindowResetImminent(plan.Usage.Monthly);
    }

    private static bool IsWindowResetImminent(OpenCodeUsageWindow? window)
    {
        if (window == null || window.Percent < 100 || string.IsNullOrEmpty(window.ResetsAt))
            return false;

        // Strings without an offset are read as UTC. Unparsable values count as not imminent.
        if (!DateTimeOffset.TryParse(window.ResetsAt, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal |
                System.Globalization.DateTimeStyles.AssumeUniversal, out var resetTime))
            return false;

        // A reset time already past gives a negative span and also counts, which keeps the
        // 15-second refresh until a fetch returns the new reset time. Example: 100% used, resets
        // in 90 s, gives true.
        return (resetTime - DateTimeOffset.UtcNow).TotalSeconds < 120;
    }

    private async Task<string?> FetchFromOpenCodeAsync(string apiToken, string url)
    {
        using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiToken);
        request.Headers.AcceptLanguage.Add(new System.Net.Http.Headers.StringWithQualityHeaderValue("en-US"));
        request.Headers.AcceptLanguage.Add(new System.Net.Http.Headers.StringWithQualityHeaderValue("en", 0.9));

        using var response = await _httpClient.SendAsync(request);
        // A non-success status is logged and returned as null rather than thrown, so the caller
        // falls back to the cached plan.
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning("OpenCode Go API returned {StatusCode} for {Url}", response.StatusCode, url);
            return null;
        }

        return await response.Content.ReadAsStringAsync();
    }
}
