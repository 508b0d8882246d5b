using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Net.Http.Json;
using System.Text.Json;

namespace Agent.Tests.Telegram;

/// <summary>
/// Starts the Bot API stand-in (stubs/TelegramBotApi) and the model stand-in (stubs/ModelServer) on
/// free loopback ports, and points the server's Telegram clients at the first.
/// </summary>
public sealed class TelegramFixture : IDisposable
{
    private readonly List<Process> processes = [];
    private readonly HttpClient http = new();

    public TelegramFixture()
    {
        var stubs = Stubs();
        BotApiUrl = Start(Path.Combine(stubs, "TelegramBotApi", "telegram_bot_api.py"));
        ModelUrl = Start(Path.Combine(stubs, "ModelServer", "model_server.py"));
        Environment.SetEnvironmentVariable("AGENT_TELEGRAM_API_URL", BotApiUrl);
    }

    public string BotApiUrl { get; }
    public string ModelUrl { get; }

    private static string Stubs([CallerFilePath] string source = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source)!, "..", "..", "..", "stubs"));

    private string Start(string script)
    {
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var arg in new[] { script, "--port", "0" })
            start.ArgumentList.Add(arg);
        var process = Process.Start(start)!;
        processes.Add(process);
        return process.StandardOutput.ReadLine()!["listening ".Length..];
    }

    /// <summary>Posts a message, callback or failure to the stand-in's control endpoint.</summary>
    public async Task<JsonElement> Post(string token, string action, object body)
    {
        var response = await http.PostAsJsonAsync($"{BotApiUrl}/control/{token}/{action}", body);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>A private text message from a user to the bot.</summary>
    public Task<JsonElement> Say(string token, long userId, string text) => Post(token, "message", new { user_id = userId, text });

    public async Task<JsonElement[]> Sent(string token, int since = 0) =>
        (await http.GetFromJsonAsync<JsonElement>($"{BotApiUrl}/control/{token}/sent?since={since}")).GetProperty("calls").EnumerateArray().ToArray();

    public async Task<int> Next(string token) =>
        (await http.GetFromJsonAsync<JsonElement>($"{BotApiUrl}/control/{token}/sent?since=0")).GetProperty("next").GetInt32();

    /// <summary>
    /// Waits until the bot polls: updates posted before its first getUpdates are dropped, as the
    /// server starts polling with DropPendingUpdates.
    /// </summary>
    public async Task WaitPolling(string token)
    {
        for (var i = 0; i < 150 && (await http.GetFromJsonAsync<JsonElement>($"{BotApiUrl}/control/{token}/sent")).GetProperty("polls").GetInt32() < 2; i++)
            await Task.Delay(100);
    }

    /// <summary>Waits for a call the bot makes after <paramref name="since"/> that matches.</summary>
    public async Task<JsonElement> WaitFor(string token, int since, Func<JsonElement, bool> match, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            foreach (var call in await Sent(token, since))
                if (match(call))
                    return call;
            await Task.Delay(200);
        }

        throw new TimeoutException("no matching Bot API call: " + string.Join("\n", (await Sent(token, since)).Select(c => c.ToString())));
    }

    /// <summary>Waits for a sendMessage whose text contains <paramref name="text"/>.</summary>
    public Task<JsonElement> WaitForText(string token, int since, string text, int seconds = 30) =>
        WaitFor(token, since, c => Method(c) == "sendMessage" && Text(c).Contains(text), seconds);

    public static string Method(JsonElement call) => call.GetProperty("method").GetString()!;

    public static string Text(JsonElement call) =>
        call.GetProperty("params").TryGetProperty("text", out var text) ? text.GetString() ?? "" : "";

    public static int MessageId(JsonElement call) => call.GetProperty("result").GetProperty("message_id").GetInt32();

    public void Dispose()
    {
        foreach (var process in processes)
        {
            process.Kill();
            process.Dispose();
        }
        http.Dispose();
    }
}
