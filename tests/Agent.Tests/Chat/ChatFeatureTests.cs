/*
 * Covers the chat features around a turn through the HTTP API, using helpers imported statically
 * from ChatStand and ServerFixture: RemoteChatAsync returns a chat id for a prompt, RowsAsync
 * reads the chat's rows by type, content and id, and WaitUntilAsync polls, because turns finish in
 * the background. Several tests write project state directly (the project database, hooks.yml,
 * bots.yml, settings) and then check that the API reflects it, or change it through the API and
 * check the file.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Agent.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static Agent.Tests.Chats.ChatStand;
using static Agent.Tests.ServerFixture;

namespace Agent.Tests.Chats;

/// <summary>
/// The chat features around a turn: agent buttons, resume, commits, hooks, bots and MiniAgent settings.
/// </summary>
[Collection("server")]
public class ChatFeatureTests(ServerFixture server)
{
    [Fact]
    public async Task An_agent_button_in_an_answer_sends_its_prompt_to_the_chat()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        // The answer text holds an agent.button tag; the saved answer must expose it as a button
        // captioned Go, and clicking index 0 must run its prompt as a new turn whose output
        // contains button pressed.
        var chatId = await RemoteChatAsync(server, "<agent.button caption=\"Go\" prompt=\"button pressed\">");
        // The test waits for the first output before it reads the chat, so the last message is the
        // answer that carries the buttons.
        Assert.True(await WaitUntilAsync(async () => (await RowsAsync(client, chatId)).Any(r => r.Type == "output")));
        var chat = await client.GetFromJsonAsync<JsonElement>($"/api/chat/{chatId}");
        var answer = chat.GetProperty("messages").EnumerateArray().Last();
        Assert.Equal("Go", answer.GetProperty("buttons")[0].GetProperty("caption").GetString());

        var click = await client.PostAsJsonAsync("/api/chat/agent-button-action", new { chatId, messageId = answer.GetProperty("id").GetInt32(), buttonIndex = 0 });
        click.EnsureSuccessStatusCode();
        Assert.True(await WaitUntilAsync(async () => (await RowsAsync(client, chatId)).Any(r => r.Type == "output" && r.Content.Contains("button pressed"))));
    }

    [Fact]
    public async Task Resuming_from_a_prompt_replaces_its_turn()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        var chatId = await RemoteChatAsync(server, "first");
        Assert.True(await WaitUntilAsync(async () => (await RowsAsync(client, chatId)).Count(r => r.Type == "output") == 1));
        // The second prompt is queued only after the first answer is in, so the two outputs arrive
        // in order.
        await QueueAsync(server, chatId, "second");
        Assert.True(await WaitUntilAsync(async () => (await RowsAsync(client, chatId)).Count(r => r.Type == "output") == 2));
        var second = (await RowsAsync(client, chatId)).Single(r => r.Content == "second");

        (await client.PostAsync($"/api/chat/{chatId}/resume-from/{second.Id}", null)).EnsureSuccessStatusCode();
        // Resuming from the second prompt replaces that turn instead of adding one, so the output
        // count goes back to 2 rather than 3.
        Assert.True(await WaitUntilAsync(async () => (await RowsAsync(client, chatId)).Count(r => r.Type == "output") == 2));
        var rows = await RowsAsync(client, chatId);
        Assert.Equal(new[] { "first", "second" }, rows.Where(r => r.Type == "user-input").Select(r => r.Content));
        // The replayed prompt has a higher Id than the original, which shows it was written as a
        // new row.
        Assert.True(rows.Single(r => r.Content == "second").Id > second.Id);
    }

    [Fact]
    public async Task Commits_are_listed_by_page_and_assigned_to_a_chat()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        var chatId = await RemoteChatAsync(server, null);
        // Three commits for chat-repo are inserted straight into the project database, with ids
        // taken from the chat id so each test run uses its own: chatId 5 gives 800050, 800051 and
        // 800052.
        using (var db = new SqliteConnection("Data Source=" + Path.Combine(server.ProjectPath, ".cyririo", "project.db")))
        {
            db.Open();
            using var insert = db.CreateCommand();
            insert.CommandText = "INSERT INTO commits (id, hash, message, repo, date, createdat) VALUES (@id, 'c' || @id, 'chat commit', 'chat-repo', '2026-01-01 00:00:00', '2026-01-01 00:00:00')";
            for (var i = 0; i < 3; i++)
            {
                // Parameters are cleared on each pass because the same command object is reused.
                insert.Parameters.Clear();
                insert.Parameters.AddWithValue("@id", 800000 + chatId * 10 + i);
                insert.ExecuteNonQuery();
            }
        }

        var page = await client.GetFromJsonAsync<JsonElement>("/api/Commits/chat-repo?page=1&pageSize=2");
        // Three commits at a page size of 2 make two pages.
        Assert.Equal(3, page.GetProperty("pagination").GetProperty("total").GetInt32());
        Assert.Equal(2, page.GetProperty("pagination").GetProperty("maxPage").GetInt32());

        // The first commit on page 1 is assigned to the chat and must then be the chat's only
        // commit.
        var commitId = page.GetProperty("commits")[0].GetProperty("id").GetInt32();
        (await client.PostAsJsonAsync($"/api/Commits/{commitId}/assign", new { chatId })).EnsureSuccessStatusCode();
        var ofChat = await client.GetFromJsonAsync<JsonElement>($"/api/Commits/chat/{chatId}");
        Assert.Equal(commitId, ofChat.GetProperty("commits").EnumerateArray().Single().GetProperty("id").GetInt32());
    }

    [Fact]
    public async Task A_hooks_yml_deny_rule_blocks_the_matching_tool_call()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        // A deny rule on Bash for commands matching rm -rf, with a message; saving it must write a
        // deny entry to hooks.yml.
        var config = new { preToolUse = new Dictionary<string, object[]> { ["Bash"] = [new { type = "deny", pattern = "rm -rf", message = "not here" }] } };
        (await client.PostAsJsonAsync("/api/hooks/config", config)).EnsureSuccessStatusCode();
        Assert.Contains("type: deny", await File.ReadAllTextAsync(Path.Combine(server.ProjectPath, ".cyririo", "hooks.yml")));

        // The execute route is called with a client that has no authorization, so the route has to
        // answer without a login.
        using var anonymous = server.Factory.CreateClient();
        async Task<string> Execute(string command) => await (await anonymous.PostAsync("/api/hooks/execute", new StringContent(
            JsonSerializer.Serialize(new { session_id = "s", hook_event_name = "PreToolUse", tool_name = "Bash", tool_input = new { command } }),
            Encoding.UTF8, "application/json"))).Content.ReadAsStringAsync();
        // A matching command gets the rule's message back as the decision reason; a command that
        // does not match gets an empty body.
        Assert.Contains("\"permissionDecisionReason\":\"not here\"", await Execute("rm -rf /tmp/x"));
        Assert.Equal("", await Execute("ls"));
    }

    [Fact]
    public async Task A_bot_written_to_bots_yml_is_listed_by_the_remote_api()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        // The bot is saved with enabled set to false, so the remote listing must show it as not
        // running.
        var saved = await client.PutAsJsonAsync("/api/bots/chat-test-bot", new { title = "Chat test bot", enabled = false, botToken = "$NO_TOKEN", model = "chat-mini" });
        saved.EnsureSuccessStatusCode();
        using var remote = Remote(server);
        MiniModel(server);
        var bots = await remote.GetFromJsonAsync<JsonElement>("/api/remote/bots");
        var bot = bots.GetProperty("bots").EnumerateArray().Single(b => b.GetProperty("id").GetString() == "chat-test-bot");
        Assert.Equal("Chat test bot", bot.GetProperty("title").GetString());
        Assert.False(bot.GetProperty("running").GetBoolean());

        (await client.DeleteAsync("/api/bots/chat-test-bot")).EnsureSuccessStatusCode();
        // Deleting it through the API must remove its id from bots.yml.
        Assert.DoesNotContain("chat-test-bot", await File.ReadAllTextAsync(Path.Combine(server.ProjectPath, ".cyririo", "bots.yml")));
    }

    [Fact]
    public async Task MiniAgent_profiles_are_saved_under_an_md5_lock()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        // Each update carries the last md5 read as expectedMd5; a matching value saves the
        // profiles and returns the new md5, which the next read must report.
        var current = (await client.GetFromJsonAsync<JsonElement>("/api/miniagent-settings")).GetProperty("md5").GetString();
        var saved = await client.PostAsJsonAsync("/api/miniagent-settings/update", new { profiles = new { safe = new { disabledTools = new[] { "bash" } } }, expectedMd5 = current });
        var md5 = (await saved.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("md5").GetString();

        var settings = await client.GetFromJsonAsync<JsonElement>("/api/miniagent-settings");
        Assert.Equal(md5, settings.GetProperty("md5").GetString());
        Assert.Equal("bash", settings.GetProperty("profiles").GetProperty("safe").GetProperty("disabledTools")[0].GetString());

        // An md5 that matches nothing is refused with 409 Conflict.
        var stale = await client.PostAsJsonAsync("/api/miniagent-settings/update", new { profiles = new { safe = new { } }, expectedMd5 = "stale" });
        Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
    }

    [Fact]
    public async Task The_prompts_list_is_sent_to_a_chat_and_auto_send_stops_when_it_is_drained()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        var settings = server.Factory.Services.GetRequiredService<SettingsService>();
        // One prompt is queued on the model that MiniModel returns; turning auto-send on
        // afterwards starts the dispatch.
        await settings.SetSettingAsync("promptsItems", JsonSerializer.Serialize(new[] { new { id = "p1", text = "dispatched prompt", model = MiniModel(server) } }));
        await settings.SetSettingAsync("promptsAutoSend", true);

        // Auto-send switching itself off shows the list was drained; the default of true applies
        // only if the setting cannot be read.
        Assert.True(await WaitUntilAsync(async () => !await settings.GetBoolSettingAsync("promptsAutoSend", true)));
        var chats = (await client.GetFromJsonAsync<JsonElement>("/api/chats")).GetProperty("chats").EnumerateArray().Select(c => c.GetProperty("id").GetInt32()).ToList();
        // The test does not know which chat received the prompt, so every chat listed earlier is
        // searched for an output that contains it.
        Assert.True(await WaitUntilAsync(async () =>
        {
            foreach (var id in chats)
                if ((await RowsAsync(client, id)).Any(r => r.Type == "output" && r.Content.Contains("dispatched prompt"))) return true;
            return false;
        }));
        // The drained list is stored back as an empty JSON array.
        Assert.Equal("[]", (await settings.GetSettingAsync("promptsItems"))?.ToString());
    }
}
