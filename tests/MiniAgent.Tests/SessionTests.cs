/*
 * Runs each session feature end to end against the shared model server. The features are tool
 * calls, reaching a loopback server despite a proxy, usage and cost, abort, switching models
 * mid-run, reopening, dropping an unanswered tool call, forking, compaction, system prompt
 * content, retries, profiles and event mapping. Each test opens sessions through its own
 * Workspace. It reads results from the returned messages, the events and warnings that Workspace
 * recorded, and the JSON-lines session file.
 */
using System.Diagnostics;
using MiniAgent.Core;
using MiniAgent.Events;
using MiniAgent.Sessions;
using MiniAgent.Types;
using Xunit;
using static MiniAgent.Tests.Workspace;

namespace MiniAgent.Tests;

/// <summary>One test per session job, run against the model-server stand-in.</summary>
[Collection("model server")]
public sealed class SessionTests(ModelServerFixture server) : IDisposable
{
    private readonly Workspace ws = new(server);

    public void Dispose() => ws.Dispose();

    [Theory]
    [InlineData("anth/m1")]
    [InlineData("oai/m1")]
    public async Task Prompt_runs_the_requested_tool_and_answers_with_its_result(string model)
    {
        // The test expects the reply to call bash with the command after "run:" and then to answer
        // with that command's output.
        var result = await ws.Prompt("List it\nrun: echo hello-from-bash", model);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(["user", "assistant", "toolResult", "assistant"], result.Messages.Select(m => m.Role));
        Assert.Equal("bash", Assert.Single(((AssistantMessage)result.Messages[1]).Content.OfType<ToolCallContent>()).Name);
        Assert.Equal("hello-from-bash", Text(result.Messages[2]));
        var answer = (AssistantMessage)result.Messages[3];
        // The provider is the part of the model pattern before the slash, so "oai/m1" gives "oai".
        Assert.Equal((StopReason.Stop, model.Split('/')[0]), (answer.StopReason, answer.Provider));
        Assert.Contains("hello-from-bash", Text(answer));
        Assert.Contains(answer.Content, block => block is ThinkingContent);
        var types = ws.Events.Select(e => e.Type).ToList();
        // The events must open with agent_start then message_start, start the tool before ending
        // it, and close with agent_end then agent_settled.
        Assert.Equal(["agent_start", "message_start"], types.Take(2));
        Assert.True(types.IndexOf("tool_execution_start") < types.IndexOf("tool_execution_end"));
        Assert.Equal(["agent_end", "agent_settled"], types.TakeLast(2));
    }

    [Fact]
    public async Task Loopback_model_server_is_reached_directly_when_a_proxy_is_set()
    {
        var options = ws.Options();
        // A successful run with no retries is taken as proof that the request reached the loopback
        // server without going through this proxy address.
        options.Variables["HTTPS_PROXY"] = "http://127.0.0.1:9";
        using var session = ws.Open(options);

        var result = await session.PromptAsync("hello");

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Empty(ws.Retries);
    }

    [Fact]
    public async Task Usage_and_cost_are_counted_per_reply()
    {
        var usage = ((AssistantMessage)(await ws.Prompt("hello")).Messages[^1]).Usage;

        Assert.True(usage.Input > 0 && usage.Output > 0);
        Assert.Equal(usage.Input + usage.Output, usage.TotalTokens);
        // m1 costs 3 per million input tokens and 15 per million output tokens. For example, 100
        // input and 20 output tokens give (300 + 300) / 1e6 = 0.0006, compared to 9 decimal
        // places.
        Assert.Equal((usage.Input * 3 + usage.Output * 15) / 1e6, usage.Cost.Total, 9);
    }

    [Fact]
    public async Task Abort_stops_the_streaming_reply()
    {
        using var session = ws.Open(ws.Options());
        // This handler is added after Workspace's own and aborts on the first text delta, while
        // the reply is still streaming.
        session.EventReceived += evt =>
        {
            if (evt is MessageUpdateEvent { Event: TextDeltaEvent })
            {
                session.Abort();
            }
            return Task.CompletedTask;
        };

        var watch = Stopwatch.StartNew();
        var result = await session.PromptAsync("slow: 6\nwrite a long answer with a good many words in it");

        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(4));
        Assert.Equal(StopReason.Aborted, ((AssistantMessage)result.Messages[^1]).StopReason);
        Assert.False(session.IsStreaming);
    }

    [Fact]
    public async Task Model_and_thinking_switch_while_streaming_applies_at_the_next_model_call()
    {
        using var session = ws.Open(ws.Options());
        // The switch happens at the first tool start. So the first reply (message 1) still comes
        // from anth, and the answer after the tool result (message 3) comes from oai.
        session.EventReceived += evt =>
        {
            if (evt is ToolExecutionStartEvent)
            {
                session.SetModel("oai", "m1");
                session.SetThinkingLevel(ModelThinkingLevel.High);
            }
            return Task.CompletedTask;
        };

        var result = await session.PromptAsync("run: true");

        Assert.Equal("anth", ((AssistantMessage)result.Messages[1]).Provider);
        Assert.Equal("oai", ((AssistantMessage)result.Messages[3]).Provider);
        // The state pattern joins provider, model and thinking level as provider/model:level.
        Assert.Equal("oai/m1:high", session.GetState().ModelPattern);
        var lines = File.ReadAllLines(session.SessionFile!);
        // The switch is also written to the session file, as a model_change entry and a
        // thinkingLevel value.
        Assert.Contains(lines, line => line.Contains("\"model_change\"") && line.Contains("\"oai\""));
        Assert.Contains(lines, line => line.Contains("\"thinkingLevel\":\"high\""));
    }

    [Fact]
    public async Task Session_reopens_by_id_and_continues_the_conversation()
    {
        string id;
        // The :low suffix sets the thinking level, which the reopened session must report back.
        using (var first = ws.Open(ws.Options("anth/m1:low")))
        {
            await first.PromptAsync("first question");
            id = first.SessionId!;
        }

        // No model is given here, so the reopened session takes it from the stored session.
        // SessionFile holds the session id rather than a path.
        var options = ws.Options(null);
        options.SessionFile = id;
        using var reopened = ws.Open(options);

        // The two messages are the first prompt and its answer; the second prompt adds two more.
        Assert.Equal(2, reopened.GetMessages().Count);
        Assert.Equal("anth/m1:low", reopened.GetState().ModelPattern);
        var result = await reopened.PromptAsync("second question");
        Assert.Contains("after 2 earlier messages", Text(result.Messages[^1]));
        Assert.Equal(id, reopened.SessionId);
        Assert.Equal(4, reopened.GetMessages().Count);
    }

    [Fact]
    public async Task Reopened_session_drops_a_tool_call_left_without_result()
    {
        string file;
        using (var session = ws.Open(ws.Options()))
        {
            await session.PromptAsync("run: echo x");
            file = session.SessionFile!;
        }
        // A crash after the tool call: the tool result and the answer never reached the file.
        var lines = File.ReadAllLines(file);
        File.WriteAllLines(file, lines[..^2]);

        var options = ws.Options();
        options.SessionFile = file;
        using var reopened = ws.Open(options);

        var messages = reopened.GetMessages();
        // After reopening, the assistant message keeps no tool call, a warning reports the
        // removal, and the session can still take a new prompt.
        Assert.Equal(["user", "assistant"], messages.Select(m => m.Role));
        Assert.DoesNotContain(((AssistantMessage)messages[1]).Content, block => block is ToolCallContent);
        Assert.Contains(ws.Warnings, warning => warning.Contains("removed 1 unanswered tool call"));
        Assert.True((await reopened.PromptAsync("go on")).Success);
    }

    [Fact]
    public async Task Fork_copies_the_session_up_to_a_user_turn()
    {
        string file;
        using (var session = ws.Open(ws.Options()))
        {
            await session.PromptAsync("one");
            await session.PromptAsync("two");
            file = session.SessionFile!;
        }

        // With keepTargetTurn false, the fork stops before the user turn "two", so it holds only
        // turn "one". The fork gets its own file and session id. The original file keeps four
        // message lines: a user line and an assistant line for each prompt.
        var fork = SessionFork.Fork(file, "two", 0, keepTargetTurn: false);

        var options = ws.Options(null);
        options.SessionFile = fork.ForkedFile;
        using var forked = ws.Open(options);
        Assert.NotEqual(file, fork.ForkedFile);
        Assert.Equal(fork.SessionId, forked.SessionId);
        Assert.Equal(["one"], forked.GetMessages().OfType<UserMessage>().Select(m => m.Content));
        Assert.Equal(4, File.ReadAllLines(file).Count(line => line.Contains("\"type\":\"message\"")));
    }

    [Fact]
    public async Task Context_over_the_window_is_compacted_into_a_summary()
    {
        var options = ws.Options("anth/small");
        // With a 2000-token window, 1000 tokens reserved and only 10 recent tokens kept, the test
        // expects a single prompt to trigger exactly one compaction.
        options.Compaction = new() { ReserveTokens = 1000, KeepRecentTokens = 10 };
        using var session = ws.Open(options);

        await session.PromptAsync("hello there");

        Assert.Single(ws.Events.OfType<CompactionStartEvent>());
        var end = Assert.Single(ws.Events.OfType<CompactionEndEvent>());
        Assert.False(string.IsNullOrEmpty(end.Summary));
        // The summary must appear in the first message of the compacted context, and as a
        // compaction entry in the session file.
        Assert.Contains(end.Summary!, Text(session.GetMessages()[0]));
        Assert.Contains(File.ReadAllLines(session.SessionFile!), line => line.Contains("\"type\":\"compaction\""));
    }

    [Fact]
    public async Task System_prompt_carries_context_files_and_skills_and_load_skill_reads_one()
    {
        // AGENTS.md in the working directory and a skill with name and description front matter
        // under the agent directory both feed the system prompt.
        File.WriteAllText(Path.Combine(ws.WorkDir, "AGENTS.md"), "Project rule: answer briefly.");
        var skillDir = Directory.CreateDirectory(Path.Combine(ws.AgentDir, "skills", "demo")).FullName;
        File.WriteAllText(Path.Combine(skillDir, "SKILL.md"), "---\nname: demo\ndescription: Demo skill\n---\nSkill body text.");

        using var session = ws.Open(ws.Options());
        var result = await session.PromptAsync("call: load_skill {\"name\":\"demo\"}");

        // The load_skill result (message 2) returns the whole SKILL.md with its front matter, and
        // the answer (message 3) carries the skill body.
        Assert.StartsWith("---\nname: demo", Text(result.Messages[2]));
        Assert.Contains("Skill body text.", Text(result.Messages[3]));
        var prompt = SystemPrompt(session.SessionFile!);
        Assert.Contains("Project rule: answer briefly.", prompt);
        Assert.Contains("<available_skills>", prompt);
        Assert.Contains("demo", prompt);
    }

    [Fact]
    public async Task Transient_errors_are_retried()
    {
        // The test expects two retries, each reported to RetrySink, and then a normal reply. The
        // first retry text names overloaded_error.
        var result = await ws.Prompt($"fail: 529 2\n{Guid.NewGuid()}");

        Assert.Equal(StopReason.Stop, ((AssistantMessage)result.Messages[^1]).StopReason);
        Assert.Equal(2, ws.Retries.Count);
        Assert.Contains("overloaded_error", ws.Retries[0]);
    }

    [Fact]
    public async Task Profile_selects_tools_and_prompt()
    {
        var profile = new MiniAgentProfile { EnabledTools = ["read", "nope"], SystemPrompt = "Custom base prompt." };
        // The lookup returns "30" only for the tool-call timeout variable, which sets
        // ToolCallTimeout to 30 seconds.
        profile.ApplyEnvironmentOverrides(name => name == MiniAgentProfile.ToolCallTimeoutVariable ? "30" : null);
        var options = ws.Options();

        // ApplyTo returns the enabled tool names that match no tool, here "nope".
        Assert.Equal(["nope"], profile.ApplyTo(options));
        Assert.Equal(TimeSpan.FromSeconds(30), options.ToolCallTimeout);
        using var session = ws.Open(options);
        var result = await session.PromptAsync("run: echo hi");

        // bash is not among the enabled tools, so its call comes back as a not-found result. The
        // custom prompt opens the system prompt.
        Assert.Equal("Tool bash not found", Text(result.Messages[2]));
        Assert.StartsWith("Custom base prompt.", SystemPrompt(session.SessionFile!));
    }

    [Fact]
    public async Task Event_mapper_turns_a_run_into_chat_rows()
    {
        using var session = ws.Open(ws.Options());
        var sink = new RecordingSink();
        // The lambda reads SessionFile each time the mapper asks for it, so the mapper sees the
        // value current at that moment.
        var mapper = new MiniAgentEventMapper(sink, () => session.SessionFile!);
        session.EventReceived += evt =>
        {
            mapper.Handle(evt);
            return Task.CompletedTask;
        };
        mapper.BeginTurn();

        await session.PromptAsync("run: echo mapped");

        var rows = sink.Saved;
        // One tool run maps to four rows: the output that requests the tool (which carries usage),
        // the tool use, its result, and the final output.
        Assert.Equal(
            [MiniAgentMappedMessageType.Output, MiniAgentMappedMessageType.ToolUse, MiniAgentMappedMessageType.ToolResult, MiniAgentMappedMessageType.Output],
            rows.Select(row => row.Type));
        Assert.True(rows[0].Usage!.InputTokens > 0);
        Assert.Equal(("bash", "mapped"), (rows[1].ToolName, rows[2].Text));
        Assert.Contains("mapped", rows[3].Text);
        Assert.Equal(session.SessionFile, sink.SessionFile);
        Assert.True(sink.Settled);
    }

    /// <summary>
    /// Keeps the saved rows, the last reported session file and whether the turn settled; updates
    /// are ignored.
    /// </summary>
    private sealed class RecordingSink : IMiniAgentMapperSink
    {
        public List<MiniAgentMappedMessage> Saved { get; } = [];
        public string? SessionFile { get; private set; }
        public bool Settled { get; private set; }

        public void Save(MiniAgentMappedMessage message, MiniAgentEvent source) => Saved.Add(message);
        public void Update(MiniAgentMappedMessage message) { }
        public void UpdateTokens(MiniAgentMappedMessage message) { }
        public void RaiseSessionId(string sessionFile) => SessionFile = sessionFile;
        public void TurnSettled() => Settled = true;
    }
}
