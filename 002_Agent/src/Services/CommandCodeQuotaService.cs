/*
 * Fetches Command Code account quota for a raw API key and turns it into a
 * CommandCodeQuotaSnapshot. GetQuotaAsync serves a cached snapshot keyed by the SHA-256 of the
 * key. Once that snapshot is past its TTL, it is still returned while FetchAndCacheAsync refreshes
 * it in the background, so only a cache miss waits on the network. A fetch resolves the org
 * through whoami, or reuses the org cached earlier, reads credits and subscriptions together, then
 * the usage summary, and ProjectSnapshot merges them. The cache is static, so every instance
 * shares it, and a failed fetch leaves any older entry in place.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

using Agent.Models;

namespace Agent.Services;

public static class CommandCodeQuotaDomains
{
	// AGENT_COMMANDCODE_API_ORIGIN points it at another host (a local stand-in); unset keeps api.commandcode.ai.
	public static string ApiOrigin => (BrandService.GetEnv("COMMANDCODE_API_ORIGIN") is { Length: > 0 } setting ? setting.TrimEnd('/') : "https://api.commandcode.ai");
	/// <summary>
	/// Sent as the x-command-code-version header on each request built by GetJsonAsync.
	/// </summary>
	public const string CliVersion = "1.39.2";

	// True when the base URL points at Command Code's API.
	public static bool IsCommandCodeBaseUrl(string baseUrl)
	{
		// Only this exact host counts, compared case-insensitively; path, port and scheme do not
		// affect the result, and the ApiOrigin setting is not consulted.
		if (string.IsNullOrWhiteSpace(baseUrl)) return false;
		if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri)) return false;
		return string.Equals(uri.Host, "api.commandcode.ai", StringComparison.OrdinalIgnoreCase);
	}
}

public class CommandCodeQuotaService
{
	private readonly ILogger<CommandCodeQuotaService> _logger;

	private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(15) };
	/// <summary>
	/// Static, so all service instances share one entry per hashed key; an entry also keeps the org
	/// id and login so later fetches can skip whoami.
	/// </summary>
	private static readonly ConcurrentDictionary<string, CommandCodeQuotaCache> _quotaCache = new();
	private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(5);
	private static readonly TimeSpan UrgentCacheDuration = TimeSpan.FromSeconds(15);
	/// <summary>
	/// A full window whose reset is this close, or already past, shortens the cache TTL to
	/// UrgentCacheDuration.
	/// </summary>
	private static readonly TimeSpan UrgentResetThreshold = TimeSpan.FromMinutes(2);
	private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

	// Subscription plan ids sometimes carry a suffix, so lookup is prefix-based
	// on the normalized id (longest prefix first), e.g. "individual_go-v2"
	// matches "individual-go".
	private static readonly (string PlanId, string PlanName, decimal MonthlyCredits)[] PlanTable = new (string PlanId, string PlanName, decimal MonthlyCredits)[]
	{
		("individual-go", "Go", 10m),
		("individual-goat", "GOAT", 70m),
		("individual-pro", "Pro", 30m),
		("individual-pro-v1", "Pro", 80m),
		("individual-provider", "Provider", 15m),
		("individual-max", "Max", 150m),
		("individual-ultra", "Ultra", 300m),
		("teams-pro", "Teams Pro", 40m),
	}.OrderByDescending(entry => entry.PlanId.Length).ToArray();

	private class CommandCodeQuotaCache
	{
		public CommandCodeQuotaSnapshot Snapshot { get; init; }
		public string OrgId { get; init; }
		public string Login { get; init; }
		public DateTime LastFetchTime { get; init; }
	}

	public CommandCodeQuotaService(ILogger<CommandCodeQuotaService> logger)
	{
		_logger = logger;
	}

	/// <summary>
	/// Returns the current Command Code quota snapshot for the given raw API key,
	/// with a short per-key cache so repeated calls stay cheap.
	/// </summary>
	public async Task<(CommandCodeQuotaSnapshot Snapshot, string Error)> GetQuotaAsync(string apiKey)
	{
		if (string.IsNullOrEmpty(apiKey))
			return (null, "No API key");

		var now = DateTime.UtcNow;
		var cacheKey = CacheKey(apiKey);

		if (_quotaCache.TryGetValue(cacheKey, out var cache) && cache.Snapshot != null)
		{
			// Example: Weekly at 100% with ResetAt 90 seconds away gives the 15 second TTL, so the
			// snapshot is refetched soon after the window reopens; otherwise it lives five
			// minutes.
			var ttl = IsResetImminent(cache.Snapshot) ? UrgentCacheDuration : CacheDuration;
			if (now - cache.LastFetchTime < ttl)
				return (cache.Snapshot, null);

			// The refresh runs unawaited and the caller gets the old snapshot now; nothing stops
			// concurrent callers from each starting a refresh, and whichever finishes last writes
			// the cache slot.
			_ = FetchAndCacheAsync(apiKey);
			return (cache.Snapshot, null);
		}

		return await FetchAndCacheAsync(apiKey);
	}

	private async Task<(CommandCodeQuotaSnapshot Snapshot, string Error)> FetchAndCacheAsync(string apiKey)
	{
		try
		{
			// One session id is shared by every request made during this fetch.
			var sessionId = Guid.NewGuid().ToString();
			var cacheKey = CacheKey(apiKey);

			string orgId;
			string login;
			// OrgId is cached as an empty string, not null, when whoami returned no org, so this
			// branch also skips whoami for such accounts.
			if (_quotaCache.TryGetValue(cacheKey, out var cache) && cache.OrgId != null)
			{
				orgId = cache.OrgId;
				login = cache.Login;
			}
			else
			{
				var whoami = await GetJsonAsync<CommandCodeWhoami>(apiKey, "/alpha/whoami", "", sessionId);
				if (whoami.Error != null)
					return Fail(whoami.Error);
				orgId = whoami.Value.Org?.Id ?? "";
				// Login prefers the org login and falls back to the username; it only feeds
				// BuildUsageUrl.
				login = whoami.Value.Org?.Login ?? whoami.Value.User?.UserName ?? "";
			}

			var query = string.IsNullOrEmpty(orgId) ? "" : "?orgId=" + Uri.EscapeDataString(orgId);

			// Billing calls are independent — fire concurrently.
			var creditsCall = GetJsonAsync<CommandCodeCreditsResponse>(apiKey, "/alpha/billing/credits", query, sessionId);
			var subscriptionsCall = GetJsonAsync<CommandCodeSubscriptionsResponse>(apiKey, "/alpha/billing/subscriptions", query, sessionId);
			// Both tasks are awaited before either error is checked, so a failing credits call
			// still lets the subscriptions call finish.
			var credits = await creditsCall;
			var subscriptions = await subscriptionsCall;
			if (credits.Error != null)
				return Fail(credits.Error);
			if (subscriptions.Error != null)
				return Fail(subscriptions.Error);

			// Usage summary is best-effort.
			CommandCodeSummary summary = null;
			// Passing the subscription period start as since limits the summary to the current
			// cycle; if this call fails, the snapshot is built with zero spend and zero requests.
			var summaryResult = await GetJsonAsync<CommandCodeSummary>(apiKey, "/alpha/usage/summary",
				BuildSummaryQuery(orgId, subscriptions.Value.Data?.CurrentPeriodStart), sessionId);
			if (summaryResult.Error != null)
				_logger.LogWarning("Command Code usage summary unavailable: {Error}", summaryResult.Error);
			else
				summary = summaryResult.Value;

			var snapshot = ProjectSnapshot(credits.Value, subscriptions.Value, summary, login);
			// Only a fully successful fetch writes the cache; every failure path returns before
			// this line.
			_quotaCache[cacheKey] = new CommandCodeQuotaCache
			{
				Snapshot = snapshot,
				OrgId = orgId,
				Login = login,
				LastFetchTime = DateTime.UtcNow
			};
			return (snapshot, null);
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Failed to fetch Command Code quota");
			// HTTP timeouts, network errors and JSON that fails to deserialize all end here with
			// one generic message.
			return (null, "Failed to reach Command Code API");
		}
	}

	private static CommandCodeQuotaSnapshot ProjectSnapshot(
		CommandCodeCreditsResponse creditsResponse,
		CommandCodeSubscriptionsResponse subscriptionsResponse,
		CommandCodeSummary summary,
		string login)
	{
		var credits = creditsResponse.Credits;
		// Missing credit fields count as zero, so a response without credits gives zero remaining.
		var monthlyRemaining = credits?.MonthlyCredits ?? 0;
		var purchasedRemaining = credits?.PurchasedCredits ?? 0;
		var freeRemaining = credits?.FreeCredits ?? 0;
		var totalRemaining = monthlyRemaining + purchasedRemaining + freeRemaining;

		var subscription = subscriptionsResponse.Data;
		var status = subscription?.Status;
		var planId = subscription?.PlanId ?? credits?.PlanId;
		var (planName, planMonthly) = LookupPlan(planId);

		// Without an active subscription, the pool is spend plus remaining: spent 8 and remaining
		// 2 give a pool of 10 and 80% used.
		var totalSpent = summary?.TotalCost ?? 0m;
		decimal totalPool;
		// Example: an active Pro plan (30) with a monthly wallet of 12, purchased 5 and free 0
		// gives remaining 17, pool max(30,12)+5 = 35, and usage (35-17)/35, about 51%. The max
		// keeps the pool from falling below a monthly wallet larger than the plan amount.
		if (string.Equals(status, "active", StringComparison.OrdinalIgnoreCase))
		{
			// Larger of the plan's monthly credits and the monthly wallet,
			// plus purchased and free credits.
			totalPool = Math.Max(planMonthly ?? 0, monthlyRemaining) + purchasedRemaining + freeRemaining;
		}
		else
		{
			// What has been spent in the billing period plus what remains.
			totalPool = totalSpent + totalRemaining;
		}

		// UsagePercent is 0 when the pool is zero and is otherwise clamped to 0..100; cycle bounds
		// become Unix milliseconds, or null if absent or unparseable.
		return new CommandCodeQuotaSnapshot
		{
			PlanId = planId,
			PlanName = planName,
			PlanMonthlyCredits = planMonthly,
			Status = status,
			CycleStart = ParseEpochMs(subscription?.CurrentPeriodStart),
			CycleEnd = ParseEpochMs(subscription?.CurrentPeriodEnd),
			MonthlyRemaining = monthlyRemaining,
			PurchasedRemaining = purchasedRemaining,
			FreeRemaining = freeRemaining,
			TotalRemaining = totalRemaining,
			TotalPool = totalPool,
			UsagePercent = totalPool > 0 ? Clamp((double)(totalPool - totalRemaining) / (double)totalPool * 100) : 0,
			TotalSpent = totalSpent,
			Requests = summary?.TotalCount ?? 0,
			FiveHour = ToWindowView(creditsResponse.WindowLimits?.FiveHour),
			Weekly = ToWindowView(creditsResponse.WindowLimits?.Weekly),
			UsageUrl = BuildUsageUrl(login),
			FetchedAt = DateTime.UtcNow
		};
	}

	private static CommandCodeWindowView ToWindowView(CommandCodeWindow window)
	{
		if (window == null) return null;
		// Example: Used 3 of Cap 4 gives 75; a zero cap gives 0 instead of dividing by zero.
		return new CommandCodeWindowView
		{
			Used = window.Used,
			Cap = window.Cap,
			Percentage = window.Cap > 0 ? Clamp((double)window.Used / (double)window.Cap * 100) : 0,
			ResetAt = window.ResetAt
		};
	}

	private static (string PlanName, decimal? MonthlyCredits) LookupPlan(string planId)
	{
		if (!string.IsNullOrEmpty(planId))
		{
			// Example: "Individual_Pro_v1" normalises to "individual-pro-v1" and matches Pro at 80
			// before the shorter individual-pro, because PlanTable is sorted longest id first; in
			// the same way individual-goat is tried before individual-go.
			var normalized = planId.ToLowerInvariant().Replace('_', '-');
			foreach (var entry in PlanTable)
			{
				if (normalized.StartsWith(entry.PlanId, StringComparison.Ordinal))
					return (entry.PlanName, entry.MonthlyCredits);
			}
		}
		// Unknown or missing ids give no name and no monthly credits, which ProjectSnapshot treats
		// as 0 for the active pool.
		return (null, null);
	}

	private static string BuildUsageUrl(string login)
	{
		// An empty login drops the user path segment from the URL.
		var user = string.IsNullOrEmpty(login) ? "" : login + "/";
		return $"https://commandcode.ai/{user}settings/usage";
	}

	private static string BuildSummaryQuery(string orgId, string since)
	{
		var parts = new List<string>();
		if (!string.IsNullOrEmpty(orgId)) parts.Add("orgId=" + Uri.EscapeDataString(orgId));
		if (!string.IsNullOrEmpty(since)) parts.Add("since=" + Uri.EscapeDataString(since));
		// Example: orgId "a b" with no since gives "?orgId=a%20b"; with neither value the result
		// is an empty string.
		return parts.Count > 0 ? "?" + string.Join("&", parts) : "";
	}

	private static long? ParseEpochMs(string iso)
	{
		if (string.IsNullOrEmpty(iso)) return null;
		// Times without an offset are read as UTC; unparseable text gives null instead of
		// throwing.
		if (DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dto))
			return dto.ToUnixTimeMilliseconds();
		return null;
	}

	private static double Clamp(double value) => Math.Min(Math.Max(value, 0), 100);

	private static bool IsResetImminent(CommandCodeQuotaSnapshot snapshot)
	{
		var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		var thresholdMs = UrgentResetThreshold.TotalMilliseconds;
		return IsWindowResetImminent(snapshot?.FiveHour, nowMs, thresholdMs)
			|| IsWindowResetImminent(snapshot?.Weekly, nowMs, thresholdMs);
	}

	private static bool IsWindowResetImminent(CommandCodeWindowView window, double nowMs, double thresholdMs)
	{
		// Only a full window with a known ResetAt counts, compared against now in Unix
		// milliseconds. The result stays true from two minutes before the reset onward, even after
		// it has passed, until a fetch replaces the snapshot.
		if (window is { Percentage: >= 100 } && window.ResetAt is { } resetAt)
			return nowMs >= resetAt - thresholdMs;
		return false;
	}

	private async Task<(T Value, string Error)> GetJsonAsync<T>(string apiKey, string path, string query, string sessionId) where T : class
	{
		var url = CommandCodeQuotaDomains.ApiOrigin + path + query;
		using var request = new HttpRequestMessage(HttpMethod.Get, url);
		request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
		request.Headers.Add("x-cli-environment", "production");
		request.Headers.Add("x-command-code-version", CommandCodeQuotaDomains.CliVersion);
		request.Headers.Add("x-session-id", sessionId);

		using var response = await _httpClient.SendAsync(request);
		var code = (int)response.StatusCode;
		// Rejected keys get their own message, separate from other non-success statuses.
		if (code == 401 || code == 403)
			return (null, $"Command Code API rejected the key ({code})");
		if (!response.IsSuccessStatusCode)
			return (null, $"Command Code API returned {code} for {path}");

		var body = await response.Content.ReadAsStringAsync();
		var value = JsonSerializer.Deserialize<T>(body, JsonOptions);
		// A body of JSON null deserialises to null and is reported as invalid; malformed JSON
		// throws to the catch in FetchAndCacheAsync.
		return value != null ? (value, null) : (null, "Invalid response from Command Code API for " + path);
	}

	private (CommandCodeQuotaSnapshot Snapshot, string Error) Fail(string error)
	{
		_logger.LogWarning("Failed to fetch Command Code quota: {Error}", error);
		return (null, error);
	}

	private static string CacheKey(string apiKey)
	{
		// The dictionary holds this uppercase hex SHA-256 of the key rather than the key itself;
		// the same key always maps to the same entry.
		var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(apiKey));
		return Convert.ToHexString(bytes);
	}
}
