/*
 * Tests single rules that the backend jobs depend on. Some tests use the classes directly and some
 * go through AgentBackendManager on the shared server. The RPC test runs the Runtime Python script
 * under DshJsonRpcClient, and the renderer test feeds DshSessionRenderer hand-built events and
 * reads the rows it writes through ChatService. The other tests send turns, resumes or install
 * requests for chats made by Stand.NewChat and wait on the stored rows. The install test changes
 * DSH_RUNTIME_DIR and calls Stand.UseFakeClis in finally so that later tests are set up again.
 */
using System.Text.Json;
using Agent.Data;
using Agent.Services;
using Agent.Services.AgentBackends;
using Agent.Services.AgentBackends.DeepSeekHarness;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Agent.Tests.Backends;

/// <summary>The rules the backend jobs rest on: RPC matching, resume forks, tool error flags, rendering, install.</summary>
[Collection("server")]
public class BackendRulesTests(ServerFixture server)
{
    private AgentBackendManager Manager => server.Factory.Services.GetRequiredService<AgentBackendManager>();
    private ChatService Chats => server.Factory.Services.GetRequiredService<ChatService>();

    private List<ChatMessage> Rows(int chatId) => Chats.GetChatWithMessages(chatId)!.Messages.OrderBy(m => m.Id).ToList();

    // A runtime that answers a prompt first under a foreign id, rejects "bad" sessions and exits on "die".
    private const string Runtime = """
import json, sys
for line in sys.stdin:
    f = json.loads(line); p = f.get("params") or {}
    if f["method"] == "initialize":
        print(json.dumps({"jsonrpc": "2.0", "id": f["id"], "result": {"serverInfo": {"name": "t", "version": "1"}}}), flush=True)
    elif p.get("sessionId") == "bad":
        print(json.dumps({"jsonrpc": "2.0", "id": f["id"], "error": {"code": -32602, "message": "unknown session"}}), flush=True)
    elif p.get("sessionId") == "die":
        print("runtime gave up", file=sys.stderr, flush=True); sys.exit(3)
    else:
        print(json.dumps({"jsonrpc": "2.0", "id": f["id"] + 100, "result": {"messageId": "stale"}}), flush=True)
        print(json.dumps({"jsonrpc": "2.0", "id": f["id"], "result": {"messageId": "m-" + p["sessionId"]}}), flush=True)
""";

    [Fact]
    public async Task The_rpc_client_matches_replies_by_id_and_fails_pending_requests_when_the_runtime_exits()
    {
        // The script is written into a new temporary directory so parallel or repeated runs do not
        // share it.
        var script = Path.Combine(Directory.CreateTempSubdirectory("be2-rpc-").FullName, "runtime.py");
        File.WriteAllText(script, Runtime);
        using var client = new DshJsonRpcClient(NullLogger.Instance);
        // These startup fields make the client run the Runtime script under python3, as the
        // asserts below require.
        await client.StartAsync(new DshRuntimeStartup
        {
            BinPath = "/usr/bin/python3", ConfigPath = script, WorkingDirectory = Path.GetTempPath(), Provider = "p", Model = "m"
        });

        Assert.Equal("t", client.ServerInfo!.Name);
        // The script first replies with id plus 100 and the value stale. Getting m-s1 back shows
        // the client skipped the reply whose id matched no request.
        Assert.Equal("m-s1", await client.PromptAsync("s1", "hello"));
        // For session bad the script returns a JSON-RPC error, which surfaces as DshRpcException
        // carrying the script's code.
        Assert.Equal(-32602, (await Assert.ThrowsAsync<DshRpcException>(() => client.PromptAsync("bad", "x"))).Code);
        // For session die the script writes to stderr and exits with 3. The pending request fails
        // with that exit code and the stderr text, and the client then reports that it is not
        // running.
        var closed = await Assert.ThrowsAsync<DshTransportClosedException>(() => client.PromptAsync("die", "x"));
        Assert.Equal(3, closed.ExitCode);
        Assert.Contains("runtime gave up", closed.Message);
        Assert.False(client.IsRunning);
    }

    [Fact]
    public async Task Resume_from_an_answer_keeps_its_turn_and_continues_on_a_fork_of_the_pi_session()
    {
        var chatId = Stand.NewChat(server, "pi");
        await TurnAsync(chatId, "first");
        // The session file is captured after the first turn and before the second, so the later
        // checks can compare it with the fork.
        var sessionFile = Chats.GetChatById(chatId)!.SessionId!;
        await TurnAsync(chatId, "second");
        var answer = Rows(chatId).First(m => m.MessageType == "output");

        // Resuming from the first answer keeps the first prompt and its answer, drops the second
        // turn and continues with ResumeFromPlanner.ContinuationPrompt.
        await Manager.ResumeFromMessageAsync(chatId, answer.Id);

        Assert.True(await ServerFixture.WaitUntilAsync(() => !Manager.IsProcessing(chatId) && Rows(chatId).Any(m =>
            m.Content is AssistantMessageContent a && a.Content.StartsWith("You said: Continue the conversation from this point. (1 earlier"))));
        Assert.Equal(new[] { "first", ResumeFromPlanner.ContinuationPrompt },
            Rows(chatId).Where(m => m.MessageType == "userInput").Select(m => ((UserInputMessageContent)m.Content!).Text));
        var fork = Chats.GetChatById(chatId)!.SessionId!;
        // The fork is a new session file. The original still holds the second prompt, and the fork
        // does not.
        Assert.NotEqual(sessionFile, fork);
        Assert.Contains("\"second\"", File.ReadAllText(sessionFile));
        Assert.DoesNotContain("\"second\"", File.ReadAllText(fork));
    }

    [Fact]
    public async Task A_failing_command_is_flagged_as_an_error_from_the_kimi_wire_log()
    {
        var chatId = Stand.NewChat(server, "kimi-code");
        // SingleOrDefault gives null until a result row exists and throws if more than one is
        // written.
        ToolResultContent? Result() => Rows(chatId).SingleOrDefault(m => m.MessageType == "toolResult")?.Content as ToolResultContent;

        await Manager.SendMessageAsync(chatId, "please run `ls /no-such-dir`");

        Assert.True(await ServerFixture.WaitUntilAsync(() => Result()?.IsError == true));
        Assert.Contains("No such file", Result()!.Content);
    }

    [Fact]
    public void The_dsh_renderer_flags_tool_errors_and_the_final_message_replaces_the_streamed_text()
    {
        // CreateChat returns the new id directly, and no backend process is involved. The renderer
        // works from the events passed in alone.
        var chatId = Chats.CreateChat(new Chat { Title = "be2-renderer" });
        var renderer = new DshSessionRenderer(chatId, Chats, NullLogger.Instance);
        renderer.BeginTurn();
        // Every event is wrapped in the params shape with session s, sequence 1 and time 0, then
        // parsed with FromParams.
        void Event(string type, object data) => renderer.HandleEvent(DshSessionEvent.FromParams(JsonSerializer.SerializeToElement(
            new { sessionId = "s", @event = new { seq = 1, time = 0, type, data } }))!);

        Event("tool/call", new { name = "bash", callId = "c1", arguments = "{\"command\":\"false\"}" });
        // The error object attached to the result is what the asserts below expect to set IsError.
        Event("tool/result", new { message = new { content = new[] { new { type = "tool-result", toolCallId = "c1", content = new[] { new { type = "text", text = "boom" } } } } },
            error = new { name = "ExitError", code = "1" } });
        // The streamed draft is followed by the complete message. The test expects only final to
        // remain, and no separate row for the draft.
        Event("assistant/chunk", new { chunk = new { type = "text-delta", text = "draft" } });
        Event("assistant/message", new { message = new { content = new[] { new { type = "text", text = "final" } } },
            usage = new { inputTokens = 7, outputTokens = 3, cacheReadTokens = 0, cacheWriteTokens = 0 } });

        var rows = Rows(chatId);
        Assert.Equal(new[] { "toolUse", "toolResult", "output" }, rows.Select(m => m.MessageType));
        var result = Assert.IsType<ToolResultContent>(rows[1].Content);
        Assert.True(result.IsError);
        Assert.Equal("final", ((AssistantMessageContent)rows[2].Content!).Content);
        // The 3 output tokens come from the usage attached to the final message.
        Assert.Equal(3, rows[2].OutputTokens);
        Assert.Equal("final", renderer.FinalAssistantText);
    }

    [Fact]
    public async Task A_runtime_directory_without_the_install_marker_is_provisioned_and_a_failure_leaves_an_error_row()
    {
        var chatId = Stand.NewChat(server, "deepseek-harness");
        // The new empty directory has no install marker, so provisioning is attempted there, and
        // it is expected to fail and return false.
        Environment.SetEnvironmentVariable("DSH_RUNTIME_DIR", Directory.CreateTempSubdirectory("be2-dsh-").FullName);
        try
        {
            Assert.False(await Manager.EnsureBackendInstalledAsync(chatId));
        }
        finally
        {
            // Restoring the CLI setup in finally keeps the changed directory from leaking into
            // later tests.
            Stand.UseFakeClis();
        }

        // The failed install leaves an error row on the chat, and the test reads the last one.
        var error = Assert.IsType<ErrorContent>(Rows(chatId).Last(m => m.MessageType == "error").Content);
        Assert.StartsWith("Failed to install the DeepSeek Harness backend", error.Message);
    }

    /// <summary>
    /// Counting the output rows first means the wait ends only on an output row written by this
    /// turn.
    /// </summary>
    private async Task TurnAsync(int chatId, string prompt)
    {
        var outputs = Rows(chatId).Count(m => m.MessageType == "output");
        await Manager.SendMessageAsync(chatId, prompt);
        Assert.True(await ServerFixture.WaitUntilAsync(() => !Manager.IsProcessing(chatId) && Rows(chatId).Count(m => m.MessageType == "output") > outputs));
    }
}
