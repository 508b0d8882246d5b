using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

using Agent.Models;

namespace Agent.Services;

/// <summary>
/// Reads usage for the signed-in account, caching per account id. A stale entry is returned at once
/// and refreshed in the background.
/// </summary>
public class CodexQuotaService
{
	private readonly ILogger<CodexQuotaService> _logger;
	private readonly CodexAuthStore _authStore;

	// The CodexCliVersion constant has to track a real OpenAI Codex CLI release —
	// it is sent in the User-Agent so the request looks like a current CLI install.
	private const string CodexCliVersion = "0.146.0";

	// chatgpt.com Codex usage endpoint.
	// The response is cached keyed off the account id.
	// AGENT_CHATGPT_BASE_URL points it at another host (a local stand-in); unset keeps chatgpt.com.
	private static string UsageEndpoint => (BrandService.GetEnv("CHATGPT_BASE_URL") is { Length: > 0 } setting ? setting.TrimEnd('/') : "https://chatgpt.com") + "/backend-api/wham/usage";

	private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(15) };
	/// <summary>
	/// Static, so every instance shares one cache. Entries are only ever replaced here, never
	/// removed.
	/// </summary>
	private static readonly ConcurrentDictionary<string, CodexQuotaCache> _cache = new();
	private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(5);
	private static readonly TimeSpan UrgentCacheDuration = TimeSpan.FromSeconds(15);
	private static readonly JsonSerializerOptions JsonOpt = new() { PropertyNameCaseInsensitive = true };

	// True when the most recent GetUsageAsync call found the stored OAuth session
	// expired or revoked.
	public bool NeedsLogin { get; private set; }

	private class CodexQuotaCache
	{
		public CodexQuotaUsageResponse Usage { get; init; }
		public DateTime LastFetchTime { get; init; }
	}

	public CodexQuotaService(ILogger<CodexQuotaService> logger, CodexAuthStore authStore)
	{
		_logger = logger;
		_authStore = authStore;
	}

	public bool IsAuthAvailable() => _authStore.IsAuthAvailable();

	public async System.Threading.Tasks.Task<CodexQuotaUsageResponse> GetUsageAsync()
	{
		var credentials = await _authStore.GetValidCredentialsAsync(false).ConfigureAwait(false);
		if (credentials == null)
		{
			// No stored credentials is not the same as an expired session, so the login flag is
			// cleared.
			NeedsLogin = false;
			return null;
		}

		if (credentials.NeedsLogin)
		{
			NeedsLogin = true;
			return null;
		}

		// Credentials without an account id all share the one "default" cache slot.
		var accountId = !string.IsNullOrEmpty(credentials.AccountId) ? credentials.AccountId : "default";

		// Cache hit → return cached value immediately (no blocking I/O on render thread).
		// If it's over TTL but still present, kick off a refresh in the background.
		var now = DateTime.UtcNow;
		if (_cache.TryGetValue(accountId, out var cached) && cached.Usage is not null)
		{
			// While a limit is used up and about to reset, the entry lives 15 seconds instead of 5
			// minutes, so the reset shows up quickly.
			var ttl = IsResetImminent(cached.Usage, cached.LastFetchTime) ? UrgentCacheDuration : CacheDuration;
			if (now - cached.LastFetchTime < ttl)
			{
				NeedsLogin = false;
				return cached.Usage;
			}

			// Not awaited. FetchFromWhamAsync catches its own exceptions, and the caller gets the
			// stale value. A login failure found here is not reported through NeedsLogin.
			_ = FetchAndCacheAsync(credentials.AccessToken, accountId);
			NeedsLogin = false;
			return cached.Usage;
		}

		// Cache miss → block once (allow one 401-refresh-retry) and cache the result.
		var result = await FetchFromWhamAsync(credentials.AccessToken, credentials.AccountId, allowRetry: true).ConfigureAwait(false);
		if (result.NeedsLogin)
		{
			NeedsLogin = true;
			return null;
		}

		NeedsLogin = false;
		if (result.Usage is null)
		{
			// Another call may have filled the cache while this fetch ran, so its value beats
			// returning nothing.
			if (_cache.TryGetValue(accountId, out var stale) && stale.Usage is not null)
				return stale.Usage;
			return null;
		}

		// The timestamp is taken before the request, so the TTL counts from when the fetch
		// started.
		_cache[accountId] = new CodexQuotaCache { Usage = result.Usage, LastFetchTime = now };
		return result.Usage;
	}

	private class CodexFetchResult
	{
		public CodexQuotaUsageResponse Usage { get; init; }
		public bool NeedsLogin { get; init; }
	}

	private async System.Threading.Tasks.Task FetchAndCacheAsync(string accessToken, string accountId)
	{
		var result = await FetchFromWhamAsync(accessToken, accountId == "default" ? null : accountId, allowRetry: true).ConfigureAwait(false);
		// On failure the old entry stays, so readers keep seeing the last good value.
		if (result.Usage is not null)
			_cache[accountId] = new CodexQuotaCache { Usage = result.Usage, LastFetchTime = DateTime.UtcNow };
	}

	private async System.Threading.Tasks.Task<CodexFetchResult> FetchFromWhamAsync(string accessToken, string accountId, bool allowRetry)
	{
		try
		{
			using var request = new HttpRequestMessage(HttpMethod.Get, UsageEndpoint);
			request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
			if (!string.IsNullOrEmpty(accountId))
				request.Headers.Add("ChatGPT-Account-Id", accountId);
			// Mirror Codex CLI's official UA format: <package>/<version> (<os>; <arch>).
			request.Headers.TryAddWithoutValidation("User-Agent", BuildUserAgent());
			request.Headers.Add("originator", "codex_cli_rs");
			request.Headers.AcceptLanguage.Add(new StringWithQualityHeaderValue("en-US"));
			request.Headers.AcceptLanguage.Add(new StringWithQualityHeaderValue("en", 0.9));

			using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);

			// Access token can be valid-by-expiry but server-side invalidated (revocation,
			// rotation). One forced refresh + retry recovers from that without hammering
			// the endpoint on persistent failure.
			if (response.StatusCode == HttpStatusCode.Unauthorized && allowRetry)
			{
				_logger.LogDebug("wham/usage returned 401; refreshing Codex token and retrying once");
				var refreshed = await _authStore.GetValidCredentialsAsync(forceRefresh: true).ConfigureAwait(false);
				if (refreshed is not null && !refreshed.NeedsLogin && !string.IsNullOrEmpty(refreshed.AccessToken))
				{
					// allowRetry is false, so one 401 costs at most one forced refresh and one
					// extra request.
					return await FetchFromWhamAsync(refreshed.AccessToken, refreshed.AccountId ?? accountId, allowRetry: false).ConfigureAwait(false);
				}
				// The refresh could not produce a token. It is reported as a login need only when
				// the store says so; otherwise it is a plain failure.
				return new CodexFetchResult { NeedsLogin = refreshed?.NeedsLogin ?? false };
			}

			if (!response.IsSuccessStatusCode)
			{
				_logger.LogWarning("wham/usage returned {StatusCode}", response.StatusCode);
				return new CodexFetchResult();
			}

			var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
			// A literal "null" body gives a null Usage, which callers treat as a failed fetch.
			var usage = JsonSerializer.Deserialize<CodexQuotaUsageResponse>(json, JsonOpt);
			return new CodexFetchResult { Usage = usage };
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Failed to fetch Codex quota from wham/usage");
			return new CodexFetchResult();
		}
	}

	private static bool IsResetImminent(CodexQuotaUsageResponse usage, DateTime fetchedAt)
	{
		// 2 minutes, that is 120,000 ms.
		const double thresholdMs = 2 * 60 * 1000;
		var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		var fetchedMs = new DateTimeOffset(fetchedAt.ToUniversalTime()).ToUnixTimeMilliseconds();

		return IsWindowImminent(usage?.RateLimit?.PrimaryWindow, nowMs, fetchedMs, thresholdMs)
			|| IsWindowImminent(usage?.RateLimit?.SecondaryWindow, nowMs, fetchedMs, thresholdMs);
	}

	private static bool IsWindowImminent(CodexQuotaWindow window, long nowMs, long fetchedMs, double thresholdMs)
	{
		// Only a window that is used up (100% or more) can make the cache urgent.
		if (window is not { UsedPercent: >= 100 })
			return false;

		// ResetAt is in epoch seconds. ResetAfterSeconds is measured from the fetch time: fetched
		// at F with 300 s gives F + 300,000 ms, so the window counts as imminent from F + 180,000
		// ms.
		var resetMs = window.ResetAt is { } resetAt
			? resetAt * 1000
			: window.ResetAfterSeconds is { } resetAfter
				? fetchedMs + resetAfter * 1000
				: 0L;

		// 0 means no reset time is known, which never counts as imminent.
		return resetMs > 0 && nowMs >= resetMs - thresholdMs;
	}

	private static string BuildUserAgent()
	{
		var os = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
			? "windows"
			: RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "macos" : "linux";
		// Any other architecture is reported as x86_64.
		var arch = RuntimeInformation.OSArchitecture switch
		{
			Architecture.X64 => "x86_64",
			Architecture.Arm64 => "aarch64",
			Architecture.Arm => "arm",
			_ => "x86_64"
		};
		return $"codex_cli_rs/{CodexCliVersion} ({os}; {arch})";
	}
}
