/*
 * Drives chat turns through AgentBackendManager on the claude-code, codex and opencode backends,
 * with the CLIs that StandIns.UseFakeClis points the backends at. Each test makes a model and a
 * chat with StandIns.NewChat and joins the chat's hub before sending, so rows pushed during the
 * turn are collected. It then polls with ServerFixture.WaitUntilAsync until the expected rows
 * appear and IsProcessing turns false. Results are checked both as rows received by the hub,
 * looked up by type with Of, and as messages saved through ChatService. Tests that point a path
 * variable at a temporary script call UseFakeClis again in finally, because environment variables
 * are process-wide and later tests in the server collection read them.
 */
using Agent.Data;
using Agent.Services;
using Agent.Services.AgentBackends;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Agent.Tests.Backends;

/// <summary>
/// Chat turns on the claude-code, codex and opencode backends against the fake CLIs in stubs/.
/// </summary>
[Collection("server")]
public class ChatTurnTests(ServerFixture server)
{
    /// <summary>
    /// Resolved anew from the server fixture's service provider on each access rather than stored
    /// in a field.
    /// </summary>
    private AgentBackendManager Manager => server.Factory.Services.GetRequiredService<AgentBackendManager>();
    private ChatService Chats => server.Factory.Services.GetRequiredService<ChatService>();

    /// <summary>
    /// The same prompt and the same saved row sequence are expected from all three backends, so
    /// each one must map its CLI's events onto toolUse, toolResult and output rows.
    /// </summary>
    [Theory]
    [InlineData("claude-code")]
    [InlineData("codex")]
    [InlineData("opencode")]
    public async Task A_prompt_asking_for_a_command_gives_tool_use_result_and_answer_rows(string backend)
    {
        StandIns.UseFakeClis();
        // AGENT_BACKEND picks the backend; CODEX_AUTH and MODEL are set in every case, so one
        // variable list serves all three.
        var chatId = StandIns.NewChat(server, "AGENT_BACKEND=" + backend, "CODEX_AUTH=apikey", "MODEL=stub/echo");
        await using var hub = await HubRows.JoinAsync(server, chatId);

        // The shell arithmetic tells the request apart from its run: the toolUse data keeps the
        // literal echo marker- text, while the tool result must hold marker-42, the evaluated 6*7.
        await Manager.SendMessageAsync(chatId, "please run `echo marker-$((6*7))`");

        // Waiting until IsProcessing is false as well means the reads below see the whole turn,
        // including its last output row.
        Assert.True(await ServerFixture.WaitUntilAsync(() => hub.Of("output").Count > 0 && hub.Of("toolUse").Count > 0
            && hub.Of("toolResult").Count > 0 && !Manager.IsProcessing(chatId)));
        var toolUse = Assert.Single(hub.Of("toolUse"));
        Assert.Contains("echo marker-", toolUse.GetProperty("toolData").GetRawText());
        Assert.Contains("marker-42", Assert.Single(hub.Of("toolResult")).GetProperty("toolResultData").GetProperty("content").GetString());
        // The last output row reports the command's exit status, so a zero exit is checked from
        // the answer itself.
        Assert.Contains("exited with code 0", hub.Of("output").Last().GetProperty("content").GetString());

        // Read back from storage: the saved messages, ordered by Id, must be exactly these five
        // types, with no extra error or duplicate row, and a session id must have been stored on
        // the chat.
        var chat = Chats.GetChatWithMessages(chatId)!;
        Assert.False(string.IsNullOrEmpty(chat.SessionId));
        Assert.Equal(new[] { "userInput", "sessionInfo", "toolUse", "toolResult", "output" },
            chat.Messages.OrderBy(m => m.Id).Select(m => m.MessageType).ToArray());
    }

    /// <summary>
    /// The session id stored after the first turn is passed to the second send, and both output
    /// rows must carry that same id, which shows the second turn resumed the session instead of
    /// starting a new one.
    /// </summary>
    [Fact]
    public async Task The_next_claude_turn_resumes_the_session_captured_from_the_first()
    {
        StandIns.UseFakeClis();
        var chatId = StandIns.NewChat(server, "AGENT_BACKEND=claude-code");
        await using var hub = await HubRows.JoinAsync(server, chatId);

        // SessionId is read right after this await with no polling, so the first send must not
        // return before the session id is stored.
        await Manager.SendMessageAsync(chatId, "first");
        var sessionId = Chats.GetChatById(chatId)!.SessionId;
        await Manager.SendMessageAsync(chatId, "second", sessionId);

        Assert.False(string.IsNullOrEmpty(sessionId));
        // Exactly two output rows are expected, one for each turn.
        Assert.True(await ServerFixture.WaitUntilAsync(() => hub.Of("output").Count == 2));
        Assert.All(hub.Of("output"), row => Assert.Equal(sessionId, row.GetProperty("sessionId").GetString()));
    }

    /// <summary>
    /// The replacement claude script reads stdin to its end, waits 0.2 s, writes one line to stderr
    /// and exits with 1, and it never writes protocol output, so stderr is the only text the
    /// backend can report.
    /// </summary>
    [Fact]
    public async Task A_cli_that_fails_before_speaking_the_protocol_leaves_its_stderr_as_an_error_row()
    {
        var dir = Directory.CreateTempSubdirectory("be1-fail-").FullName;
        var failing = Path.Combine(dir, "claude");
        File.WriteAllText(failing, "#!/bin/sh\ncat >/dev/null\nsleep 0.2\necho 'Invalid API key · Please run /login' >&2\nexit 1\n");
        File.SetUnixFileMode(failing, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // UseFakeClis sets AGENT_CLAUDE_PATH itself, so the override has to come after it.
        StandIns.UseFakeClis();
        Environment.SetEnvironmentVariable("AGENT_CLAUDE_PATH", failing);
        try
        {
            var chatId = StandIns.NewChat(server, "AGENT_BACKEND=claude-code");
            await using var hub = await HubRows.JoinAsync(server, chatId);

            await Manager.SendMessageAsync(chatId, "hello");

            Assert.True(await ServerFixture.WaitUntilAsync(() => hub.Of("error-message").Count > 0));
            Assert.Contains("Invalid API key", hub.Of("error-message")[0].GetProperty("content").GetString());
            // A failed start must not also produce an answer row.
            Assert.Empty(hub.Of("output"));
        }
        finally
        {
            // Points AGENT_CLAUDE_PATH back at the stub before the directory holding the script is
            // deleted.
            StandIns.UseFakeClis();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task A_cli_that_exits_before_its_output_is_read_still_gets_its_last_reply_saved()
    {
        // Forty tool rows to save, then the reply, all printed at once: the exit comes long before
        // the reply line is read.
        var dir = Directory.CreateTempSubdirectory("be1-burst-").FullName;
        // The seq 20 loop prints twenty completed bash tool_use events, call_1 to call_20, under
        // one session id, each with an input command and an empty output; the text event follows,
        // and the script ends without reading its input.
        var burst = Path.Combine(dir, "opencode");
        File.WriteAllText(burst, "#!/bin/sh\nfor i in $(seq 20); do echo '{\"type\":\"tool_use\",\"sessionID\":\"ses_burst\",\"part\":{\"tool\":\"bash\",\"callID\":\"call_'$i'\",\"state\":{\"status\":\"completed\",\"input\":{\"command\":\"true\"},\"output\":\"\"}}}'; done\n"
            + "echo '{\"type\":\"text\",\"sessionID\":\"ses_burst\",\"part\":{\"id\":\"prt_1\",\"type\":\"text\",\"text\":\"burst done\"}}'\n");
        File.SetUnixFileMode(burst, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        StandIns.UseFakeClis();
        // Set after UseFakeClis, which would otherwise put OPENCODE_PATH back to the stub.
        Environment.SetEnvironmentVariable("OPENCODE_PATH", burst);
        try
        {
            var chatId = StandIns.NewChat(server, "AGENT_BACKEND=opencode", "MODEL=stub/echo");
            // No hub is joined: the check is on saved messages, since the point is that the reply
            // reaches storage after the process has exited.
            await Manager.SendMessageAsync(chatId, "hello");

            // Waits, with the limit of 15 passed here, for an assistant message whose content is
            // exactly burst done.
            Assert.True(await ServerFixture.WaitUntilAsync(() => Chats.GetChatWithMessages(chatId)!.Messages
                .Any(m => m.Content is AssistantMessageContent { Content: "burst done" }), 15));
        }
        finally
        {
            StandIns.UseFakeClis();
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// Only the claude-code and opencode backends are run here.
    /// </summary>
    [Theory]
    [InlineData("claude-code")]
    [InlineData("opencode")]
    public async Task An_AskUserQuestion_tool_stops_the_turn_without_an_error(string backend)
    {
        StandIns.UseFakeClis();
        var chatId = StandIns.NewChat(server, "AGENT_BACKEND=" + backend, "MODEL=stub/echo");
        await using var hub = await HubRows.JoinAsync(server, chatId);

        // The fake CLI waits a minute after asking; only the backend's stop ends the turn sooner.
        await Manager.SendMessageAsync(chatId, "Deploy now? ask me first");

        // The turn has to end within the limit of 15 passed here, far sooner than the CLI's
        // minute-long wait, which shows the backend ended it.
        Assert.True(await ServerFixture.WaitUntilAsync(() => hub.Of("toolUse").Count > 0 && !Manager.IsProcessing(chatId), 15));
        Assert.Contains("AskUserQuestion", hub.Of("toolUse")[0].GetProperty("toolData").GetRawText());
        // The half-second pause lets any late error or output row from the stopped process arrive
        // before asserting that there are none.
        await Task.Delay(500);
        Assert.Empty(hub.Of("error-message"));
        Assert.Empty(hub.Of("output"));
    }

    [Fact]
    public async Task Stop_kills_a_running_turn_and_says_so()
    {
        StandIns.UseFakeClis();
        var chatId = StandIns.NewChat(server, "AGENT_BACKEND=codex", "CODEX_AUTH=apikey");
        await using var hub = await HubRows.JoinAsync(server, chatId);

        // sleep 30 keeps the command running, and waiting for the toolUse row makes sure it has
        // started before the stop is sent.
        await Manager.SendMessageAsync(chatId, "run `sleep 30`");
        Assert.True(await ServerFixture.WaitUntilAsync(() => hub.Of("toolUse").Count > 0));
        await Manager.StopInstanceAsync(chatId);

        Assert.True(await ServerFixture.WaitUntilAsync(() => hub.Of("error-message").Count > 0, 5));
        // The error text names the backend and says the stop was manual; the manager must be idle
        // afterwards and no answer row may appear.
        Assert.Equal("Codex was manually stopped", hub.Of("error-message")[0].GetProperty("content").GetString());
        Assert.False(Manager.IsProcessing(chatId));
        Assert.Empty(hub.Of("output"));
    }

    [Fact]
    public async Task A_chinese_claude_answer_is_redone_in_english_when_english_is_enforced()
    {
        StandIns.UseFakeClis();
        var settings = server.Factory.Services.GetRequiredService<SettingsService>();
        // The setting is global, so finally turns it off again for the other tests in the
        // collection.
        await settings.SetSettingAsync("enforceEnglishResponses", true);
        try
        {
            var chatId = StandIns.NewChat(server, "AGENT_BACKEND=claude-code");
            await using var hub = await HubRows.JoinAsync(server, chatId);

            // The fake CLI quotes the prompt's first line, so its first answer is Chinese.
            await Manager.SendMessageAsync(chatId, "你好，世界");

            // At least two outputs are expected: the translation notice first, then the redone
            // answer.
            Assert.True(await ServerFixture.WaitUntilAsync(() => hub.Of("output").Count >= 2 && !Manager.IsProcessing(chatId)));
            var outputs = hub.Of("output").Select(r => r.GetProperty("content").GetString()).ToList();
            Assert.Equal("[Translating to English...]", outputs[0]);
            // The follow-up turn goes out as a new user prompt that holds only the English
            // instruction, and the CLI quotes that instruction back in the last answer.
            Assert.Contains("Please reason and respond in English only", outputs.Last());
            Assert.Equal("Please reason and respond in English only", hub.Of("user-input").Last().GetProperty("content").GetString());
        }
        finally
        {
            await settings.SetSettingAsync("enforceEnglishResponses", false);
        }
    }
}
