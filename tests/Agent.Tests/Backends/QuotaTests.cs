/*
 * Checks the quota endpoints of several providers against the node quota server started by the
 * QuotaServer class fixture, whose URL it writes into the base-URL variables the quota services
 * read. Each test registers a model with StandIns.NewModel whose variables pick the provider and
 * carry its key, then queries the endpoint by that model name through an authorized client. Keys,
 * refresh tokens and account ids are made unique per test, because the quota server's counts grow
 * with the calls it receives and a reused key would carry counts left by another test. The codex
 * tests write the home .codex/auth.json directly and delete the project mirror first.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Agent.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Agent.Tests.Backends;

/// <summary>
/// The quota views against stubs/quota-server, whose usage grows with the calls it receives.
/// </summary>
[Collection("server")]
public class QuotaTests(ServerFixture server, QuotaServer quotaServer) : IClassFixture<QuotaServer>
{
    private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    /// <summary>
    /// The prefix followed by the first ten hex digits of a new Guid, for example acct_ plus ten
    /// digits.
    /// </summary>
    private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..10];

    /// <summary>
    /// Builds an unsigned three-part token: a header with alg none, a payload holding only exp in
    /// Unix seconds, and the literal signature sig. Padding is trimmed from both parts; only the
    /// payload gets the URL-safe replacement of + and /, since the fixed header encodes to neither.
    /// Only exp matters here: an hour ahead reads as valid, five minutes back as expired.
    /// </summary>
    private static string Jwt(long exp) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"alg\":\"none\"}")).TrimEnd('=') + "." +
        Convert.ToBase64String(Encoding.UTF8.GetBytes($"{{\"exp\":{exp}}}")).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";

    /// <summary>
    /// Writes only the tokens object (access token, refresh token, account id) and then deletes the
    /// project mirror, so the home file is the only codex credential present when the endpoint is
    /// called.
    /// </summary>
    private void WriteCodexAuth(string accessToken, string refreshToken, string accountId)
    {
        Directory.CreateDirectory(Path.Combine(Home, ".codex"));
        File.WriteAllText(Path.Combine(Home, ".codex", "auth.json"), JsonSerializer.Serialize(new
        {
            tokens = new { access_token = accessToken, refresh_token = refreshToken, account_id = accountId }
        }));
        var mirror = Path.Combine(server.ProjectPath, ".cyririo", "codex", "auth.json");
        if (File.Exists(mirror)) File.Delete(mirror);
    }

    private async Task<JsonElement> Get(string url)
    {
        // Each call uses a new authorized client, which is disposed once the body is parsed.
        using var client = await server.CreateAuthorizedClientAsync();
        return await client.GetFromJsonAsync<JsonElement>(url);
    }

    [Fact]
    public async Task Codex_usage_shows_the_windows_of_the_stored_chatgpt_login()
    {
        var model = StandIns.NewModel(server, "AGENT_BACKEND=codex");
        // The access token stays valid for another hour, so no refresh is needed before the usage
        // call.
        WriteCodexAuth(Jwt(DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds()), "rt-a", Unique("acct_"));

        var usage = await Get("/api/codex-quota/usage?modelName=" + model);

        var primary = usage.GetProperty("data").GetProperty("rate_limit").GetProperty("primary_window");
        // The primary window reads 7 percent used over 18000 seconds, which is five hours.
        Assert.Equal(7, primary.GetProperty("used_percent").GetDouble());
        Assert.Equal(18000, primary.GetProperty("limit_window_seconds").GetInt64());
    }

    [Fact]
    public async Task An_expired_codex_token_is_refreshed_and_written_back_before_the_usage_call()
    {
        var model = StandIns.NewModel(server, "AGENT_BACKEND=codex");
        // The token expired five minutes ago, so the service must refresh it before it asks for
        // usage.
        WriteCodexAuth(Jwt(DateTimeOffset.UtcNow.AddMinutes(-5).ToUnixTimeSeconds()), Unique("rt-"), Unique("acct_"));

        var usage = await Get("/api/codex-quota/usage?modelName=" + model);

        Assert.True(usage.TryGetProperty("data", out _));
        // The refreshed tokens must be written back into the home auth.json, with a new refresh
        // token starting rt_ and expires_in of 3600, and the mirror that WriteCodexAuth deleted
        // must exist again.
        var tokens = JsonDocument.Parse(File.ReadAllText(Path.Combine(Home, ".codex", "auth.json"))).RootElement.GetProperty("tokens");
        Assert.StartsWith("rt_", tokens.GetProperty("refresh_token").GetString());
        Assert.Equal(3600, tokens.GetProperty("expires_in").GetInt32());
        Assert.True(File.Exists(Path.Combine(server.ProjectPath, ".cyririo", "codex", "auth.json")));
    }

    [Fact]
    public async Task A_refused_refresh_asks_for_a_new_login_and_no_credentials_reads_as_not_logged_in()
    {
        var model = StandIns.NewModel(server, "AGENT_BACKEND=codex");
        // With the refresh token revoked-rt the refresh must fail, and usage then reports
        // needsLogin instead of data.
        WriteCodexAuth(Jwt(DateTimeOffset.UtcNow.AddMinutes(-5).ToUnixTimeSeconds()), "revoked-rt", Unique("acct_"));

        var usage = await Get("/api/codex-quota/usage?modelName=" + model);
        Assert.True(usage.GetProperty("needsLogin").GetBoolean());

        // With the home file deleted and the mirror already removed, no codex credentials are
        // left.
        File.Delete(Path.Combine(Home, ".codex", "auth.json"));
        var missing = await Get("/api/codex-quota/usage?modelName=" + model);
        Assert.False(missing.GetProperty("authAvailable").GetBoolean());
        Assert.False(missing.TryGetProperty("data", out _));
    }

    [Fact]
    public async Task OpenCode_go_limits_give_the_three_windows_and_a_model_without_key_says_so()
    {
        // The opencode-go prefix in MODEL plus an OPENCODE_API_KEY select this provider; the reply
        // holds rolling, weekly and monthly windows.
        var model = StandIns.NewModel(server, "MODEL=opencode-go/kimi-k2", "OPENCODE_API_KEY=" + Unique("key-"));
        var limits = await Get("/api/opencode-go-quota/limits?modelName=" + model);

        var usage = limits.GetProperty("data").GetProperty("usage");
        Assert.Equal(5, usage.GetProperty("rolling").GetProperty("percent").GetDouble());
        Assert.Equal(1, usage.GetProperty("monthly").GetProperty("percent").GetDouble());
        // Only the weekly reset is checked, as a Unix millisecond time that is still in the
        // future.
        Assert.True(usage.GetProperty("weekly").GetProperty("resetsAt").GetInt64() > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

        // A model with the opencode-go base URL but no key variable gets the error in place of
        // limits.
        var keyless = StandIns.NewModel(server, "REASONIX_BASE_URL=https://opencode.ai/zen/go/v1");
        Assert.Equal("No API token found in model", (await Get("/api/opencode-go-quota/limits?modelName=" + keyless)).GetProperty("error").GetString());
    }

    [Fact]
    public async Task Command_code_limits_build_the_snapshot_and_a_rejected_key_is_reported()
    {
        // The provider is recognised by its base URL, and ANTHROPIC_AUTH_TOKEN carries the key;
        // the unique key makes this the key's first request.
        var model = StandIns.NewModel(server, "ANTHROPIC_BASE_URL=https://api.commandcode.ai/provider/anthropic", "ANTHROPIC_AUTH_TOKEN=" + Unique("cc-"));
        var snapshot = (await Get("/api/commandcode-quota/limits?modelName=" + model)).GetProperty("data");

        // One quota check billed half a credit: the Pro plan's 30 plus 5 purchased, 34.5 left.
        Assert.Equal("Pro", snapshot.GetProperty("planName").GetString());
        Assert.Equal(1, snapshot.GetProperty("requests").GetInt32());
        Assert.Equal(35m, snapshot.GetProperty("totalPool").GetDecimal());
        Assert.Equal(34.5m, snapshot.GetProperty("totalRemaining").GetDecimal());
        // The five-hour window reads 2 percent.
        Assert.Equal(2, snapshot.GetProperty("fiveHour").GetProperty("percentage").GetDouble());

        // A key starting revoked- must come back as a rejection, with status 401 in the error
        // text.
        var rejected = StandIns.NewModel(server, "ANTHROPIC_BASE_URL=https://api.commandcode.ai/x", "ANTHROPIC_AUTH_TOKEN=" + Unique("revoked-"));
        Assert.Equal("Command Code API rejected the key (401)", (await Get("/api/commandcode-quota/limits?modelName=" + rejected)).GetProperty("error").GetString());
    }

    [Fact]
    public async Task Zai_limits_come_from_the_monitor_and_a_zai_model_without_token_says_so()
    {
        // The controller only reaches api.z.ai / open.bigmodel.cn (host check), so the service is
        // called with the stand-in's base URL directly.
        var service = server.Factory.Services.GetRequiredService<ZaiQuotaService>();
        // Called with a unique key and the quota server's URL; the TOKENS_LIMIT entry must read 4
        // percent with its reset still ahead, and the extra data must include level.
        var quota = await service.GetQuotaLimitsAsync(Unique("zai-"), quotaServer.BaseUrl);
        var tokens = quota!.Data!.Limits!.Single(l => l.Type == "TOKENS_LIMIT");
        Assert.Equal(4, tokens.Percentage);
        Assert.True(tokens.NextResetTime > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        Assert.True(quota.Data.Extra!.ContainsKey("level"));

        // A z.ai base URL with no token still counts as supported, but the reply reports the
        // missing token.
        var model = StandIns.NewModel(server, "ANTHROPIC_BASE_URL=https://api.z.ai/api/anthropic");
        var limits = await Get("/api/zai-quota/limits?modelName=" + model);
        Assert.True(limits.GetProperty("isSupported").GetBoolean());
        Assert.Equal("No API token found in model", limits.GetProperty("error").GetString());
    }

    [Fact]
    public async Task A_model_of_a_providers_yml_quota_provider_is_matched_with_its_secret()
    {
        // The current text is saved first and put back in finally, because providers.yml belongs
        // to the whole project.
        var providersYml = Path.Combine(server.ProjectPath, ".cyririo", "providers.yml");
        var before = File.Exists(providersYml) ? File.ReadAllText(providersYml) : null;
        File.WriteAllText(providersYml, """
            version: 2
            providers:
              - name: opencode-go
                displayName: OpenCode Go
                harnessOverrides:
                  reasonix:
                    variables:
                      REASONIX_BASE_URL: https://opencode.ai/zen/go/v1
                fields:
                  - name: key
                    label: API key
                    env: REASONIX_API_KEY
                    type: secret
            """);
        try
        {
            var resolver = server.Factory.Services.GetRequiredService<ModelQuotaResolver>();
            var key = Unique("go-");
            var model = StandIns.NewModel(server, "REASONIX_BASE_URL=https://opencode.ai/zen/go/v1", "REASONIX_API_KEY=" + key);
            // Resolve returns isSupported, the key and the provider name. The model matches
            // opencode-go through the override's REASONIX_BASE_URL and takes its key from the
            // secret field's env variable REASONIX_API_KEY; a list holding only commandcode gives
            // no match.
            Assert.Equal((true, key, "opencode-go"), resolver.Resolve(model, ["zai", "opencode-go"]));
            Assert.False(resolver.Resolve(model, ["commandcode"]).isSupported);
        }
        finally
        {
            // The file is deleted if it did not exist before; otherwise its old text is written
            // back.
            if (before == null) File.Delete(providersYml);
            else
            {
                File.WriteAllText(providersYml, before);
                // The providers cache reloads only a file written after its last read; file times are coarser than its clock.
                File.SetLastWriteTime(providersYml, DateTime.Now.AddSeconds(2));
            }
        }
    }
}
