/*
 * Exercises the claude and codex login endpoints over an authorized HTTP client against the stub
 * CLIs, and checks where the credentials end up: in the user profile and in a mirror under the
 * project's .cyririo folder. A login finishes in the background after start returns, so each test
 * polls the matching status route through ServerFixture.WaitUntilAsync. The test that edits PATH
 * restores it in finally.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Agent.Tests.Backends;

/// <summary>
/// The dashboard logins (claude auth login, codex login --device-auth) against the fake CLIs, and the
/// mirror of their credentials into the project's brand folder.
/// </summary>
[Collection("server")]
public class LoginTests(ServerFixture server)
{
    /// <summary>
    /// The process's user profile folder, where the .claude credentials are read and compared.
    /// </summary>
    private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    [Fact]
    public async Task Claude_login_completes_after_the_code_is_sent_and_mirrors_the_credentials()
    {
        StandIns.UseFakeClis();
        using var client = await server.CreateAuthorizedClientAsync();

        // Start returns the authorize URL with awaitingCode set to true, so the flow cannot finish
        // until a code is posted.
        var start = await Post(client, "/api/claude-auth/login/start");
        Assert.StartsWith("https://claude.ai/oauth/authorize", start.GetProperty("loginUrl").GetString());
        Assert.True(start.GetProperty("awaitingCode").GetBoolean());

        // The code is posted in code#state form; after that, completion shows only through the
        // status route.
        await client.PostAsJsonAsync("/api/claude-auth/login/code", new { code = "pasted-code#state" });
        JsonElement status = default;
        Assert.True(await ServerFixture.WaitUntilAsync(() =>
        {
            // The synchronous predicate blocks on .Result. status lives outside the lambda so the
            // last response can still be checked after the wait.
            status = client.GetFromJsonAsync<JsonElement>("/api/claude-auth/login/status").Result;
            return status.GetProperty("completed").GetBoolean();
        }, 10));
        // Once completed, no login may still be in flight.
        Assert.False(status.GetProperty("inFlight").GetBoolean());
        Assert.True((await client.GetFromJsonAsync<JsonElement>("/api/claude-auth/status")).GetProperty("available").GetBoolean());
        // The mirror under .cyririo/claude must hold exactly the same text as the home credentials
        // file.
        Assert.Equal(File.ReadAllText(Path.Combine(Home, ".claude", ".credentials.json")),
            File.ReadAllText(Path.Combine(server.ProjectPath, ".cyririo", "claude", ".credentials.json")));
    }

    [Fact]
    public async Task Claude_credentials_are_restored_from_the_mirror_and_read_as_missing_without_either()
    {
        // At first only the mirror exists: the status call must report available and copy the
        // mirror into the home folder. With both files gone, it must report unavailable.
        var homeFile = Path.Combine(Home, ".claude", ".credentials.json");
        var mirror = Path.Combine(server.ProjectPath, ".cyririo", "claude", ".credentials.json");
        Directory.CreateDirectory(Path.GetDirectoryName(mirror)!);
        File.WriteAllText(mirror, "{\"claudeAiOauth\":{\"accessToken\":\"from-mirror\"}}");
        if (File.Exists(homeFile)) File.Delete(homeFile);
        using var client = await server.CreateAuthorizedClientAsync();

        Assert.True((await client.GetFromJsonAsync<JsonElement>("/api/claude-auth/status")).GetProperty("available").GetBoolean());
        Assert.Contains("from-mirror", File.ReadAllText(homeFile));

        File.Delete(homeFile);
        File.Delete(mirror);
        Assert.False((await client.GetFromJsonAsync<JsonElement>("/api/claude-auth/status")).GetProperty("available").GetBoolean());
    }

    [Fact]
    public async Task Codex_device_login_shows_the_code_then_completes_when_the_cli_writes_auth_json()
    {
        StandIns.UseFakeClis();
        // Passed through the environment to the codex process that the login starts.
        Environment.SetEnvironmentVariable("CODEX_STUB_LOGIN_DELAY", "1");
        using var client = await server.CreateAuthorizedClientAsync();

        var start = await Post(client, "/api/codex-quota/login/start");
        // The device code is four uppercase letters or digits, a dash, then five more, and it
        // expires after 900 seconds.
        Assert.Matches("^[A-Z0-9]{4}-[A-Z0-9]{5}$", start.GetProperty("code").GetString());
        Assert.Equal("https://auth.openai.com/codex/device", start.GetProperty("deviceUrl").GetString());
        Assert.Equal(900, start.GetProperty("expiresInSec").GetInt32());

        Assert.True(await ServerFixture.WaitUntilAsync(() =>
            client.GetFromJsonAsync<JsonElement>("/api/codex-quota/login/status").Result.GetProperty("completed").GetBoolean(), 10));
        // Completion must also leave auth.json mirrored into the project's .cyririo/codex folder.
        Assert.True(File.Exists(Path.Combine(server.ProjectPath, ".cyririo", "codex", "auth.json")));
    }

    [Fact]
    public async Task Codex_login_without_the_cli_reports_the_error_and_leaves_no_login_in_flight()
    {
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        var codexDir = Path.Combine(StandIns.StubsDir, "codex");
        // Drops only the stubs/codex entry, the one UseFakeClis prepends, and keeps the other
        // entries in order, so no codex executable is found on PATH.
        Environment.SetEnvironmentVariable("PATH", string.Join(Path.PathSeparator, path.Split(Path.PathSeparator).Where(d => d != codexDir)));
        try
        {
            using var client = await server.CreateAuthorizedClientAsync();
            var start = await Post(client, "/api/codex-quota/login/start");
            // The error appears both in the start reply and later in status, where inFlight is
            // false, so a failed start leaves no login pending.
            Assert.Contains("Codex CLI not found", start.GetProperty("error").GetString());

            var status = await client.GetFromJsonAsync<JsonElement>("/api/codex-quota/login/status");
            Assert.False(status.GetProperty("inFlight").GetBoolean());
            Assert.Contains("Codex CLI not found", status.GetProperty("error").GetString());
        }
        finally
        {
            // Restores exactly the PATH value read at the start.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    /// <summary>
    /// Posts with no body and parses the reply as JSON whatever its status code.
    /// </summary>
    private static async Task<JsonElement> Post(HttpClient client, string url)
    {
        var response = await client.PostAsync(url, null);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }
}
