/*
 * End-to-end test of the Claude session log handling, plus one parser check. It writes a session
 * log and a sub-agent log under HOME for the fixture's project. It then waits for the server's
 * watchers to copy token usage onto the stored messages and chats and to create the sub-agent
 * chat. Last, it runs the sub-agent import through the analytics API and checks that the sub-chat
 * is rebuilt. A second test calls SubagentImportService.ParseAgentMessages directly on a temporary
 * file.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Agent.Data;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static Agent.Tests.Analytics.AnalyticsStand;

namespace Agent.Tests.Analytics;

/// <summary>
/// The Claude session logs (~/.claude/projects/&lt;folder&gt;/&lt;session&gt;.jsonl and
/// &lt;session&gt;/subagents/agent-*.jsonl): the two watchers and the sub-agent import.
/// </summary>
[Collection("server")]
public class ClaudeLogsTests(ServerFixture server)
{
    /// <summary>
    /// Builds one JSONL record: the serialized object followed by a newline, so several calls
    /// concatenate into a log file.
    /// </summary>
    private static string Line(object value) => JsonSerializer.Serialize(value) + "\n";

    [Fact]
    public async Task Watchers_fill_tokens_and_import_subagents_and_the_import_rebuilds_them()
    {
        // A fresh session id keeps this test's log files and chats apart from those of any other
        // run or test.
        var sessionId = "sess-" + Guid.NewGuid().ToString("N");
        var parent = NewChat(DateTime.UtcNow, 0, 0, 0, sessionId: sessionId);
        await AddAsync(server, parent);
        // Raw holds uuid u-2, the same uuid as the assistant line written to the log below; that
        // shared uuid is what ties the stored message to its usage figures.
        var output = new ChatMessage { ChatId = parent.Id, Role = "assistant", MessageType = "output", Content = new AssistantMessageContent { Content = "hi" }, Raw = "{\"uuid\":\"u-2\"}" };
        await AddAsync(server, output);

        // The log folder name is the project path with '/' turned into '-' and the outer dashes
        // trimmed, so "/tmp/proj" gives "tmp-proj".
        var folder = Path.Combine(Environment.GetEnvironmentVariable("HOME")!, ".claude", "projects", server.ProjectPath.Replace("/", "-").Trim('-'));
        Directory.CreateDirectory(Path.Combine(folder, sessionId, "subagents"));
        File.WriteAllText(Path.Combine(folder, sessionId + ".jsonl"),
            Line(new { type = "user", sessionId, uuid = "u-1", message = new { role = "user", content = "go" } }) +
            Line(new { type = "assistant", sessionId, uuid = "u-2", message = new { id = "m1", role = "assistant", content = new object[] { new { type = "text", text = "hi" } },
                usage = new { input_tokens = 120, output_tokens = 30, cache_creation_input_tokens = 10, cache_read_input_tokens = 400 } } }));
        using var client = await server.CreateAuthorizedClientAsync();
        // The dry run reports the folder it scans; checking it here shows the server derives the
        // same folder as the line above.
        var dryRun = (await client.GetJsonAsync("import-subagent-chats?dryRun=true")).GetProperty("message").GetString()!;
        Assert.Contains("Project folder: " + folder, dryRun);

        // Chat log watcher: the stored output gets the usage of the log line with its uuid.
        await WaitForAsync(async () => Query(server, db => db.ChatMessagesNoCache.Single(m => m.Id == output.Id)).InputTokens == 120);
        // The expected values map the usage fields of the log line: output_tokens 30,
        // cache_creation_input_tokens 10 to CacheWriteTokens, and cache_read_input_tokens 400 to
        // CacheReadTokens.
        var stored = Query(server, db => db.ChatMessagesNoCache.Single(m => m.Id == output.Id));
        Assert.Equal((30, 10, 400), (stored.OutputTokens, stored.CacheWriteTokens, stored.CacheReadTokens));
        Assert.True(stored.Cost > 0);
        // The chat's total follows its one message, so it also reads 120 input tokens.
        Assert.Equal(120, Query(server, db => db.ChatsNoCache.Single(c => c.Id == parent.Id)).TotalInputTokens);

        // Sub-agent watcher: a new agent file becomes a sub-chat of the session's chat.
        var agentFile = Path.Combine(folder, sessionId, "subagents", "agent-a1.jsonl");
        // ChangeExtension turns agent-a1.jsonl into agent-a1.meta.json. Its description, "Explore
        // code", is expected to become the sub-chat's title.
        File.WriteAllText(Path.ChangeExtension(agentFile, ".meta.json"), "{\"agentType\":\"Explore\",\"description\":\"Explore code\",\"toolUseId\":\"tu1\"}");
        File.WriteAllText(agentFile,
            Line(new { type = "user", sessionId, agentId = "a1", timestamp = "2026-01-01T10:00:00Z", message = new { role = "user", content = "look" } }) +
            Line(new { type = "assistant", sessionId, agentId = "a1", timestamp = "2026-01-01T10:00:02Z", message = new { id = "a-m1", role = "assistant",
                content = new object[] { new { type = "tool_use", id = "tu2", name = "Read", input = new { file_path = "a.py" } } }, usage = new { input_tokens = 50, output_tokens = 5 } } }) +
            Line(new { type = "user", sessionId, agentId = "a1", timestamp = "2026-01-01T10:00:03Z", message = new { role = "user", content = new object[] { new { type = "tool_result", tool_use_id = "tu2", content = "print(1)" } } } }) +
            Line(new { type = "assistant", sessionId, agentId = "a1", timestamp = "2026-01-01T10:00:05Z", message = new { id = "a-m2", role = "assistant",
                content = new object[] { new { type = "text", text = "It prints 1." } }, usage = new { input_tokens = 70, output_tokens = 8 } } }));
        // The local function queries again on every call, so each poll sees the current database.
        Chat? SubChat() => Query(server, db => db.ChatsNoCache.FirstOrDefault(c => c.ParentChatId == parent.Id && c.AgentId == "a1"));
        // The watcher takes files it has not seen or that changed since its last scan.
        await WaitForAsync(() => Task.FromResult(SubChat() != null), () => { File.SetLastWriteTimeUtc(agentFile, DateTime.UtcNow); return Task.CompletedTask; });
        // The sub-chat can show up before all four log lines are counted, so the test waits for
        // the message count as well.
        await WaitForAsync(() => Task.FromResult(SubChat()!.MessageCount == 4));
        var sub = SubChat()!;
        // The totals add the two assistant lines: 50 + 70 = 120 input tokens and 5 + 8 = 13 output
        // tokens.
        Assert.Equal(("Explore code", 120L, 13L), (sub.Title, sub.TotalInputTokens, sub.TotalOutputTokens));
        Assert.Equal(4, Query(server, db => db.ChatMessagesNoCache.Count(m => m.ChatId == sub.Id)));
        // The parent chat's AgenticInputTokens is expected to reach the sub-agent's 120 input
        // tokens.
        await WaitForAsync(() => Task.FromResult(Query(server, db => db.ChatsNoCache.Single(c => c.Id == parent.Id)).AgenticInputTokens == 120));

        // The real import deletes the sub-agent chats and imports every agent file again.
        Assert.Contains("ALREADY EXISTS", (await client.GetJsonAsync("import-subagent-chats?dryRun=true")).GetProperty("message").GetString());
        // The real import runs in the background. The status is stored inside the condition, so
        // the last poll, taken once running is false, is the one asserted below.
        await client.GetJsonAsync("import-subagent-chats?dryRun=false");
        JsonElement status = default;
        await WaitForAsync(async () => !(status = await client.GetJsonAsync("import-subagent-chats-status")).GetProperty("running").GetBoolean());
        Assert.Equal(JsonValueKind.Null, status.GetProperty("error").ValueKind);
        Assert.True(status.GetProperty("created").GetInt32() >= 1);
        Assert.Equal(0, status.GetProperty("errors").GetInt32());
        var reimported = SubChat()!;
        // A different Id shows that the sub-chat was deleted and created again, not kept.
        Assert.NotEqual(sub.Id, reimported.Id);
        Assert.Equal((4, 120L), (reimported.MessageCount, reimported.TotalInputTokens));

        var backfill = await (await client.PostAsync("/api/analytics/subagent-backfill", null)).Content.ReadFromJsonAsync<JsonElement>();
        // Backfill should scan exactly the sub-chats, those with a parent, whose input tokens are
        // still zero.
        Assert.Equal(Query(server, db => db.ChatsNoCache.Count(c => c.ParentChatId != null && c.TotalInputTokens == 0)), backfill.GetProperty("totalScanned").GetInt32());
    }

    [Fact]
    public void A_sub_agent_tool_result_takes_the_time_of_its_own_line()
    {
        // The file goes in a fresh temporary folder and is parsed directly, so no watcher is
        // involved.
        var file = Path.Combine(Directory.CreateTempSubdirectory("agent-log-").FullName, "agent-a2.jsonl");
        File.WriteAllText(file,
            Line(new { type = "assistant", timestamp = "2026-01-01T10:00:02Z", message = new { id = "m1", role = "assistant",
                content = new object[] { new { type = "tool_use", id = "tu1", name = "Bash", input = new { command = "ls" } } } } }) +
            Line(new { type = "user", timestamp = "2026-01-01T10:00:03Z", message = new { role = "user", content = new object[] { new { type = "tool_result", tool_use_id = "tu1", content = "a.py" } } } }));
        // The tool result must get 10:00:03, the time of its own line, not the 10:00:02 of the
        // tool_use line or the date passed to the parser.
        var messages = server.Factory.Services.GetRequiredService<Agent.Services.SubagentImportService>()
            .ParseAgentMessages(file, 0, new DateTime(2026, 2, 1, 0, 0, 0, DateTimeKind.Utc));
        Assert.Equal(new DateTime(2026, 1, 1, 10, 0, 3, DateTimeKind.Utc), messages.Single(m => m.MessageType == "toolResult").CreatedAt);
    }
}
