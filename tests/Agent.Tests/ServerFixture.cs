using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Mvc.Testing;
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

    public void Dispose() => Factory.Dispose();
}

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture>;
