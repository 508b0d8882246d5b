/*
 * Starts one python3 model server for each test collection, and gives each test a temp workspace
 * whose models.json points four providers at that server. The fixture reads the server address
 * from its first stdout line. Workspace writes the config and hands out session options with
 * recording sinks and test variables. It opens sessions that log every event and deletes its
 * directory on Dispose.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using MiniAgent;
using MiniAgent.Core;
using MiniAgent.Events;
using MiniAgent.Types;
using Xunit;

namespace MiniAgent.Tests;

/// <summary>
/// Classes marked [Collection("model server")] share one fixture instance, and xUnit runs the tests
/// of one collection one after another.
/// </summary>
[CollectionDefinition("model server")]
public sealed class ModelServerCollection : ICollectionFixture<ModelServerFixture>;

/// <summary>Starts the model-server stand-in (stubs/ModelServer) on a free loopback port.</summary>
public sealed class ModelServerFixture : IDisposable
{
    private readonly Process process;

    /// <summary>
    /// Blocks until the server prints its first line, which must begin with "listening ". The text
    /// after those 10 characters becomes BaseUrl.
    /// </summary>
    public ModelServerFixture()
    {
        var script = Path.Combine(RepoRoot(), "stubs", "ModelServer", "model_server.py");
        // Output is redirected so that the first line can be read, and redirection requires
        // UseShellExecute to be false.
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var arg in new[] { script, "--port", "0" })
        {
            start.ArgumentList.Add(arg);
        }

        process = Process.Start(start)!;
        BaseUrl = process.StandardOutput.ReadLine()!["listening ".Length..];
    }

    public string BaseUrl { get; }

    public void Dispose()
    {
        process.Kill();
        process.Dispose();
    }

    /// <summary>
    /// CallerFilePath supplies this source file's build-time path, and two levels up from its
    /// folder is the repository root. The script is therefore found only where that source tree
    /// exists.
    /// </summary>
    private static string RepoRoot([CallerFilePath] string source = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source)!, "..", ".."));
}

/// <summary>
/// A temp MINI_AGENT_DIR holding models.json for the stand-in, plus a working directory; records
/// the events, warnings and retries of the sessions it opens.
/// </summary>
public sealed class Workspace : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("mini-test-").FullName;

    public Workspace(ModelServerFixture server)
    {
        Directory.CreateDirectory(AgentDir);
        Directory.CreateDirectory(WorkDir);
        // m1's costs of 3 for input and 15 for output back the cost test. small's 2000-token
        // window backs the compaction test, and plain, which has no reasoning flag, backs the
        // output-limit test.
        const string models = """[{"id":"m1","reasoning":true,"contextWindow":200000,"maxTokens":4096,"cost":{"input":3,"output":15}},{"id":"plain","maxTokens":4096},{"id":"small","contextWindow":2000,"maxTokens":4096}]""";
        // In a $$ raw string, {{...}} interpolates and single braces stay literal JSON. anth and
        // oai use $TEST_KEY, which matches the TEST_KEY variable set in Options.
        File.WriteAllText(Path.Combine(AgentDir, "models.json"), $$"""
            {"providers":{
              "anth":{"baseUrl":"{{server.BaseUrl}}","api":"anthropic-messages","apiKey":"$TEST_KEY","models":{{models}}},
              "oai":{"baseUrl":"{{server.BaseUrl}}/v1","api":"openai-completions","apiKey":"$TEST_KEY","models":{{models}}},
              "nokey":{"baseUrl":"{{server.BaseUrl}}","api":"anthropic-messages","models":[{"id":"m1"}]},
              "odd":{"baseUrl":"{{server.BaseUrl}}","api":"bogus","apiKey":"k","models":[{"id":"m1"}]}
            } }
            """);
    }

    public string AgentDir => Path.Combine(root, "agent");
    public string WorkDir => Path.Combine(root, "work");
    public List<MiniAgentEvent> Events { get; } = [];
    public List<string> Warnings { get; } = [];
    public List<string> Retries { get; } = [];

    /// <summary>
    /// A null model is passed through, because the ! only silences the warning. The reopen tests
    /// pass null and still see the model stored in the session file. The 1 ms retry base delay
    /// keeps runs that retry short.
    /// </summary>
    public MiniAgentOptions Options(string? model = "anth/m1") => new()
    {
        ModelPattern = model!,
        WorkingDirectory = WorkDir,
        Variables = new() { ["MINI_AGENT_DIR"] = AgentDir, ["TEST_KEY"] = "test-key" },
        WarningSink = warning => { lock (Warnings) Warnings.Add(warning); },
        RetrySink = retry => { lock (Retries) Retries.Add(retry); },
        RetryBaseDelay = TimeSpan.FromMilliseconds(1),
    };

    public MiniAgentSession Open(MiniAgentOptions options)
    {
        var session = new MiniAgentSession(options);
        session.EventReceived += evt =>
        {
            lock (Events) Events.Add(evt);
            return Task.CompletedTask;
        };
        return session;
    }

    /// <summary>
    /// ContinueWith runs whether PromptAsync succeeds or faults, so the session is disposed either
    /// way. task.Result then rethrows any fault wrapped in an AggregateException.
    /// </summary>
    public Task<PromptResult> Prompt(string prompt, string model = "anth/m1")
    {
        var session = Open(Options(model));
        return session.PromptAsync(prompt).ContinueWith(task => { session.Dispose(); return task.Result; });
    }

    /// <summary>
    /// Other message kinds, and user messages whose content is not a plain string, give an empty
    /// string.
    /// </summary>
    public static string Text(AgentMessage message) => message switch
    {
        AssistantMessage assistant => string.Concat(assistant.Content.OfType<TextContent>().Select(block => block.Text)),
        ToolResultMessage result => string.Concat(result.Content.OfType<TextContent>().Select(block => block.Text)),
        UserMessage { Content: string text } => text,
        _ => string.Empty,
    };

    /// <summary>The system prompt recorded in a session file.</summary>
    public static string SystemPrompt(string sessionFile) => File.ReadLines(sessionFile)
        .Select(line => System.Text.Json.JsonDocument.Parse(line).RootElement)
        .Single(entry => entry.GetProperty("type").GetString() == "system_prompt")
        .GetProperty("prompt").GetString()!;

    public void Dispose() => Directory.Delete(root, true);
}
