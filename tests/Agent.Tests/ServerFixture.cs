using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace Agent.Tests;

/// <summary>
/// One server for the whole test run: the real Program over a fresh project folder and SQLite
/// database. The brand and the settings are process-wide, so every server test shares it.
/// </summary>
public class ServerFixture : IDisposable
{
    public const string Login = "admin";
    public const string Password = "secret-password";

    public string ProjectPath { get; }
    public WebApplicationFactory<Program> Factory { get; }

    public ServerFixture()
    {
        ProjectPath = Directory.CreateTempSubdirectory("agent-project-").FullName;
        var home = Directory.CreateTempSubdirectory("agent-home-").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("AGENT_PROJECT_PATH", ProjectPath);
        Environment.SetEnvironmentVariable("AGENT_LOGIN", Login);
        Environment.SetEnvironmentVariable("AGENT_PASSWORD", Sha256(Password));
        Environment.SetEnvironmentVariable("JWT_SECRET_KEY", "test-jwt-secret-key-of-at-least-32-characters");
        // The SQLite id generator is resolved through the entry assembly, which a test host is not.
        Assembly.SetEntryAssembly(typeof(Program).Assembly);
        Factory = new WebApplicationFactory<Program>();
        Factory.CreateClient().Dispose();
    }

    public static string Sha256(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    public async Task<string> GetTokenAsync()
    {
        using var client = Factory.CreateClient();
        var response = await client.PostAsJsonAsync("/api/auth/login", new { login = Login, password = Password });
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadFromJsonAsync<Dictionary<string, object>>();
        return body!["token"].ToString()!;
    }

    public async Task<HttpClient> CreateAuthorizedClientAsync()
    {
        var client = Factory.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await GetTokenAsync());
        return client;
    }

    /// <summary>A started connection to the server's hub, signed in with a token.</summary>
    public async Task<HubConnection> ConnectHubAsync()
    {
        var token = await GetTokenAsync();
        var connection = new HubConnectionBuilder()
            .WithUrl(new Uri(Factory.Server.BaseAddress, "/svelteChatHub"), options =>
            {
                options.HttpMessageHandlerFactory = _ => Factory.Server.CreateHandler();
                options.AccessTokenProvider = () => Task.FromResult<string?>(token);
            })
            .Build();
        await connection.StartAsync();
        return connection;
    }

    public static async Task<bool> WaitUntilAsync(Func<Task<bool>> condition, int seconds = 60)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            if (await condition()) return true;
            await Task.Delay(100);
        }
        return await condition();
    }

    public static Task<bool> WaitUntilAsync(Func<bool> condition, int seconds = 60) =>
        WaitUntilAsync(() => Task.FromResult(condition()), seconds);

    public void Dispose() => Factory.Dispose();
}

/// <summary>The rows a chat's hub group receives as messageUpdate events.</summary>
public sealed class HubRows : IAsyncDisposable
{
    private readonly HubConnection _connection;
    private readonly List<JsonElement> _rows = new();

    private HubRows(HubConnection connection) => _connection = connection;

    public static async Task<HubRows> JoinAsync(ServerFixture server, int chatId)
    {
        var rows = new HubRows(await server.ConnectHubAsync());
        rows._connection.On<JsonElement>("messageUpdate", update =>
        {
            lock (rows._rows) rows._rows.Add(update.GetProperty("message"));
        });
        await rows._connection.InvokeAsync("JoinChat", chatId);
        return rows;
    }

    /// <summary>The rows of one type, each in its latest form (a row is sent again when its usage arrives).</summary>
    public List<JsonElement> Of(string messageType)
    {
        lock (_rows)
            return _rows.Where(r => r.GetProperty("messageType").GetString() == messageType)
                .GroupBy(r => r.GetProperty("id").GetInt32()).Select(g => g.Last()).ToList();
    }

    public ValueTask DisposeAsync() => _connection.DisposeAsync();
}

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture>;
