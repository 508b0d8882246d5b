using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Agent.Data;
using Agent.Data.NHibernate;
using Microsoft.Extensions.DependencyInjection;

namespace Agent.Tests.Analytics;

/// <summary>
/// Arranges chats in the server's own database and starts the loopback stand-ins of stubs/.
/// Each test puts its chats in a past range of its own, so the figures it reads are its own.
/// </summary>
internal static class AnalyticsStand
{
    /// <summary>
    /// CallerFilePath fills source with this file's path at compile time, so going three folders up
    /// from tests/Agent.Tests/Analytics reaches the repository root wherever the tests run from.
    /// </summary>
    public static string RepoRoot([CallerFilePath] string source = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source)!, "..", "..", ".."));

    /// <summary>Starts a python stand-in on a free port; it prints "listening &lt;url&gt;".</summary>
    public static (Process Process, string Url) StartStandIn(string script, params string[] args)
    {
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(RepoRoot(), "stubs", script));
        // The script gets "0" as its first argument, ahead of the caller's own arguments; the URL
        // is taken from the first line it prints.
        start.ArgumentList.Add("0");
        foreach (var arg in args) start.ArgumentList.Add(arg);
        var process = Process.Start(start)!;
        // Standard error is read and thrown away so a script that writes a lot to it cannot fill
        // the pipe and stall.
        process.ErrorDataReceived += (_, _) => { };
        process.BeginErrorReadLine();
        // ReadLine blocks until the script prints its first line; if the script exits without
        // printing, ReadLine gives null and the slice throws.
        return (process, process.StandardOutput.ReadLine()!["listening ".Length..]);
    }

    /// <summary>
    /// The cost is split 40/50/5/5 over input, output, cache write and cache read, so the parts add
    /// back up to cost; for example, 2.0 gives 0.8, 1.0, 0.1 and 0.1.
    /// </summary>
    public static Chat NewChat(DateTime updatedAt, double cost, long input, long output, long cacheRead = 0, long cacheWrite = 0,
        long timeMs = 0, long prompts = 0, int messages = 0, int commits = 0, string? model = null, string? skill = null,
        string? agentId = null, string? sessionId = null) => new()
    {
        Title = "analytics " + updatedAt.ToString("u"),
        CreatedAt = updatedAt, UpdatedAt = updatedAt, SessionId = sessionId,
        TotalCost = cost, TotalInputCost = cost * 0.4, TotalOutputCost = cost * 0.5, TotalCacheWriteCost = cost * 0.05, TotalCacheReadCost = cost * 0.05,
        TotalInputTokens = input, TotalOutputTokens = output, TotalCacheReadTokens = cacheRead, TotalCacheWriteTokens = cacheWrite,
        TotalProcessingTimeMs = timeMs, Prompts = prompts, MessageCount = messages, Commits = commits,
        Model = model, Skill = skill, AgentId = agentId
    };

    public static async Task AddAsync(ServerFixture server, params object[] entities)
    {
        // Each call opens its own scope, so it gets its own CodeDbContext and no tracked entities
        // are carried from one call to the next.
        using var scope = server.Factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<CodeDbContext>();
        foreach (var entity in entities) db.Add(entity);
        await db.SaveChangesAsync();
    }

    public static T Query<T>(ServerFixture server, Func<CodeDbContext, T> read)
    {
        using var scope = server.Factory.Services.CreateScope();
        return read(scope.ServiceProvider.GetRequiredService<CodeDbContext>());
    }

    public static Task<JsonElement> GetJsonAsync(this HttpClient client, string url) =>
        client.GetFromJsonAsync<JsonElement>("/api/analytics/" + url);

    /// <summary>Polls until the condition holds (background jobs and watchers), at most 30 s.</summary>
    public static async Task WaitForAsync(Func<Task<bool>> condition, Func<Task>? eachTry = null)
    {
        // 60 tries with 500 ms between them make the 30 s limit; eachTry runs after a failed check
        // and before the wait.
        for (var i = 0; i < 60; i++)
        {
            if (await condition()) return;
            if (eachTry != null) await eachTry();
            await Task.Delay(500);
        }
        throw new TimeoutException("condition not reached in 30 s");
    }
}
