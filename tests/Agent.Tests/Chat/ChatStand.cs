using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Agent.Services;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;

namespace Agent.Tests.Chats;

/// <summary>
/// What the chat tests run against: the model stand-in (stubs/ModelServer) on a free loopback port,
/// a models.yml model that sends its chats to the in-process mini backend there, and the remote
/// API key.
/// </summary>
public static class ChatStand
{
    public const string RemoteKey = "chat-remote-key";

    private static readonly Lazy<string> ModelServerUrl = new(() => StartModelServer());

    private static string StartModelServer([CallerFilePath] string source = "")
    {
        var script = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source)!, "..", "..", "..", "stubs", "ModelServer", "model_server.py"));
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var arg in new[] { script, "--port", "0" })
            start.ArgumentList.Add(arg);
        var process = Process.Start(start)!;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => process.Kill();
        return process.StandardOutput.ReadLine()!["listening ".Length..];
    }

    /// <summary>A model on the mini backend against the stand-in; the remote API is switched on.</summary>
    public static string MiniModel(ServerFixture server)
    {
        Environment.SetEnvironmentVariable("AGENT_API_KEY", ServerFixture.Sha256(RemoteKey));
        const string name = "chat-mini";
        server.Factory.Services.GetRequiredService<ModelService>().CreateOrUpdateModel(name, new List<string>
        {
            "AGENT_BACKEND=mini", "MINI_PROVIDER=stand-in", "MINI_API=anthropic-messages",
            "MINI_BASE_URL=" + ModelServerUrl.Value, "MINI_API_KEY=test-key",
        }, null);
        return name;
    }

    public static HttpClient Remote(ServerFixture server, string? key = RemoteKey)
    {
        var client = server.Factory.CreateClient();
        if (key != null) client.DefaultRequestHeaders.Add("X-API-Key", key);
        return client;
    }

    /// <summary>A chat made through the remote API, with its first prompt queued.</summary>
    public static async Task<int> RemoteChatAsync(ServerFixture server, string? prompt)
    {
        using var remote = Remote(server);
        var response = await remote.PostAsJsonAsync("/api/remote/chats", new { title = "chat test", model = MiniModel(server), prompt });
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("chatId").GetInt32();
    }

    public static async Task QueueAsync(ServerFixture server, int chatId, string prompt)
    {
        using var remote = Remote(server);
        (await remote.PostAsJsonAsync($"/api/remote/chats/{chatId}/queue", new { prompt })).EnsureSuccessStatusCode();
    }

    /// <summary>The chat's rows as GET api/chat/{id} gives them (messageType, content).</summary>
    public static async Task<List<(int Id, string Type, string Content)>> RowsAsync(HttpClient client, int chatId)
    {
        var chat = await client.GetFromJsonAsync<JsonElement>($"/api/chat/{chatId}");
        return chat.GetProperty("messages").EnumerateArray()
            .Select(m => (m.GetProperty("id").GetInt32(), m.GetProperty("messageType").GetString() ?? "", m.GetProperty("content").GetString() ?? ""))
            .ToList();
    }

    public static async Task<string> StatusAsync(ServerFixture server, int chatId)
    {
        using var remote = Remote(server);
        var status = await remote.GetFromJsonAsync<JsonElement>($"/api/remote/chats/{chatId}/status");
        return status.GetProperty("status").GetString()!;
    }

    /// <summary>A hub connection in the chat's group, collecting the messageUpdate rows.</summary>
    public static async Task<(HubConnection Connection, List<JsonElement> Rows)> JoinAsync(ServerFixture server, int chatId)
    {
        var connection = await server.ConnectHubAsync();
        var rows = new List<JsonElement>();
        connection.On<JsonElement>("messageUpdate", update =>
        {
            lock (rows) if (update.GetProperty("chatId").GetInt32() == chatId) rows.Add(update.GetProperty("message"));
        });
        await connection.InvokeAsync("JoinChat", chatId);
        return (connection, rows);
    }
}
