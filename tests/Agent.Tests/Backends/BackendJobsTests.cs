/*
 * Runs whole chat turns through AgentBackendManager for each listed backend. It checks what the
 * chat ends up with, both in the rows ChatService stores and in the hub messages HubRows collects.
 * Each test creates a chat with Stand.NewChat, sends a prompt through the manager and waits with
 * ServerFixture.WaitUntilAsync, since turns finish in the background. Rows reads the stored
 * messages in id order, and Text pulls the readable text out of the content types these tests
 * inspect. Running processes are found by scanning /proc, so the stop and runtime tests need a
 * Linux host.
 */
using Agent.Data;
using Agent.Services;
using Agent.Services.AgentBackends;
using Agent.Services.AgentBackends.DeepSeekHarness;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Agent.Tests.Backends;

/// <summary>
/// Chat turns, stop and resume-from-message on the kimi-code, command-code, reasonix, pi, oh-my-pi and
/// deepseek-harness backends against the fake CLIs in stubs/.
/// </summary>
[Collection("server")]
public class BackendJobsTests(ServerFixture server)
{
    private AgentBackendManager Manager => server.Factory.Services.GetRequiredService<AgentBackendManager>();
    private ChatService Chats => server.Factory.Services.GetRequiredService<ChatService>();

    private List<ChatMessage> Rows(int chatId) => Chats.GetChatWithMessages(chatId)!.Messages.OrderBy(m => m.Id).ToList();

    /// <summary>
    /// Any other content type yields an empty string, so Contains and StartsWith checks on it fail
    /// instead of throwing.
    /// </summary>
    private static string Text(ChatMessage row) => row.Content switch
    {
        AssistantMessageContent a => a.Content,
        UserInputMessageContent u => u.Text,
        ErrorContent e => e.Message,
        _ => ""
    };

    [Theory]
    [InlineData("kimi-code")]
    [InlineData("command-code")]
    [InlineData("reasonix")]
    [InlineData("pi")]
    [InlineData("oh-my-pi")]
    [InlineData("deepseek-harness")]
    public async Task A_prompt_asking_for_a_command_gives_tool_use_result_and_answer_rows(string backend)
    {
        var chatId = Stand.NewChat(server, backend);
        await using var hub = await HubRows.JoinAsync(server, chatId);

        // The shell turns $((6*7)) into 42. So marker-42 appears only if a shell really ran the
        // command, while the tool-use data still shows echo marker-.
        await Manager.SendMessageAsync(chatId, "please run `echo marker-$((6*7))`");

        // All conditions must hold at once: the turn has ended, the hub saw both tool events, a
        // session id was stored, and an output row holds marker-42 with output tokens above zero.
        Assert.True(await ServerFixture.WaitUntilAsync(() => !Manager.IsProcessing(chatId) && hub.Of("toolUse").Count > 0 && hub.Of("toolResult").Count > 0
            && !string.IsNullOrEmpty(Chats.GetChatById(chatId)!.SessionId)
            && Rows(chatId).Any(m => m.MessageType == "output" && Text(m).Contains("marker-42") && m.OutputTokens > 0)));
        Assert.Contains("echo marker-", Assert.Single(hub.Of("toolUse")).GetProperty("toolData").GetRawText());
        Assert.Contains("marker-42", Assert.Single(hub.Of("toolResult")).GetProperty("toolResultData").GetProperty("content").GetString());

        var rows = Rows(chatId);
        // Filtering to these three types and requiring this exact sequence means there is one of
        // each, in this order.
        Assert.Equal(new[] { "userInput", "toolUse", "toolResult" },
            rows.Select(m => m.MessageType).Where(t => t is "userInput" or "toolUse" or "toolResult"));
        Assert.Contains("exited with 0: marker-42", Text(rows.Last(m => m.MessageType == "output")));
    }

    [Theory]
    [InlineData("kimi-code")]
    [InlineData("command-code")]
    [InlineData("reasonix")]
    [InlineData("pi")]
    [InlineData("oh-my-pi")]
    [InlineData("deepseek-harness")]
    public async Task Stop_ends_the_cli_with_its_children_and_says_so(string backend)
    {
        var chatId = Stand.NewChat(server, backend);
        // A fresh Guid as the marker makes sure only the processes of this test's command are
        // counted.
        var marker = Guid.NewGuid().ToString("N");
        await using var hub = await HubRows.JoinAsync(server, chatId);

        // The task is not awaited because the command sleeps 60 seconds. The test ends it with a
        // stop instead.
        _ = Manager.SendMessageAsync(chatId, $"please run `sleep 60; echo {marker}`");
        Assert.True(await ServerFixture.WaitUntilAsync(() => hub.Of("toolUse").Count > 0));
        Assert.True(ProcessesMentioning(marker) > 0);

        await Manager.StopInstanceAsync(chatId);

        // A count of zero shows that the stop also ended the shell running sleep, not only the
        // CLI.
        Assert.True(await ServerFixture.WaitUntilAsync(() => ProcessesMentioning(marker) == 0));
        Assert.False(Manager.IsProcessing(chatId));
        Assert.EndsWith("was manually stopped", Text(Rows(chatId).Last()));
    }

    [Theory]
    [InlineData("command-code")]
    [InlineData("deepseek-harness")]
    [InlineData("pi")]
    [InlineData("oh-my-pi")]
    public async Task Resume_from_a_prompt_deletes_the_later_rows_and_regenerates_it(string backend)
    {
        var chatId = Stand.NewChat(server, backend);
        await TurnAsync(chatId, "first");
        await TurnAsync(chatId, "second");
        var first = Rows(chatId).First(m => m.MessageType == "userInput");
        var before = Rows(chatId).Count;

        var deleted = await Manager.ResumeFromMessageAsync(chatId, first.Id);

        Assert.True(await ServerFixture.WaitUntilAsync(() => Rows(chatId).Any(m => Text(m).StartsWith("You said: first (0 earlier")) && !Manager.IsProcessing(chatId)));
        // The prompt and every row after it are counted as deleted, even though the prompt is
        // written again. If a chat has 6 rows and none is older than the prompt, 6 are expected.
        Assert.Equal(before - Rows(chatId).Count(m => m.Id < first.Id), deleted);
        var rows = Rows(chatId);
        Assert.Equal(new[] { "first" }, rows.Where(m => m.MessageType == "userInput").Select(Text));
        Assert.DoesNotContain(rows, m => Text(m).Contains("second"));
    }

    [Fact]
    public async Task The_deepseek_runtime_stays_up_after_a_turn_and_a_stop_shuts_it_down()
    {
        var chatId = Stand.NewChat(server, "deepseek-harness");
        // The runtime of this chat is the process started with the chat's session root.
        var root = "DSH_SESSION_ROOT=" + DshHome.SessionRootFor(chatId) + Path.DirectorySeparatorChar + "\0";
        await TurnAsync(chatId, "first");
        Assert.True(Manager.IsProcessActuallyRunning(chatId));
        // Exactly one process must carry this chat's session root.
        Assert.Equal(1, Processes("environ", root));

        await Manager.StopInstanceAsync(chatId);
        Assert.Equal(0, Processes("environ", root));

        // The next runtime starts fresh and gets the chat so far as a recap.
        await TurnAsync(chatId, "second");
        // The recap count of 1 shows that the first turn reached the new runtime.
        Assert.Contains(Rows(chatId), m => Text(m) == "You said: second (1 earlier user turns in the recap)");
    }

    /// <summary>
    /// Output rows are counted before sending, so the wait ends only when a row newer than those
    /// appears.
    /// </summary>
    private async Task TurnAsync(int chatId, string prompt)
    {
        var outputs = Rows(chatId).Count(m => m.MessageType == "output");
        await Manager.SendMessageAsync(chatId, prompt);
        Assert.True(await ServerFixture.WaitUntilAsync(() => !Manager.IsProcessing(chatId) && Rows(chatId).Count(m => m.MessageType == "output") > outputs));
    }

    private static int ProcessesMentioning(string marker) => Processes("cmdline", marker);

    /// <summary>
    /// Each /proc entry is read. Entries that are not processes, or processes that have already
    /// exited, throw and count as no match.
    /// </summary>
    private static int Processes(string procFile, string text) =>
        Directory.GetDirectories("/proc").Count(dir =>
        {
            try { return File.ReadAllText(Path.Combine(dir, procFile)).Contains(text); }
            catch { return false; }
        });
}
