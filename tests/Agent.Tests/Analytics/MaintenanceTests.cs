/*
 * Drives the analytics maintenance operations of the shared test server and checks what they do to
 * the stored chats. Each long operation is started with a POST and then polled with WaitForAsync
 * on its status route until running turns false. After that the test reads the status error and
 * counts, and queries the database through Query with the no-cache sets. Rows are always seeded
 * with NewChat and AddAsync before the client is made. The last two tests call ChatService from
 * the server's service provider directly instead of going through a route.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Agent.Data;
using Agent.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static Agent.Tests.Analytics.AnalyticsStand;

namespace Agent.Tests.Analytics;

/// <summary>The maintenance operations of the analytics page, each polled through its status route.</summary>
[Collection("server")]
public class MaintenanceTests(ServerFixture server)
{
    [Fact]
    public async Task Recalculate_stats_rebuilds_totals_from_the_messages()
    {
        // The chat claims a cost of 9.0, 900 input tokens and 7 messages, but no message rows are
        // added for it. A rebuild from the messages must therefore bring all three totals to zero.
        var chat = NewChat(new DateTime(2020, 5, 1, 12, 0, 0, DateTimeKind.Utc), 9.0, 900, 90, messages: 7);
        await AddAsync(server, chat);
        using var client = await server.CreateAuthorizedClientAsync();

        var started = await client.PostAsync("/api/analytics/recalculate-stats", null);
        Assert.Equal(HttpStatusCode.OK, started.StatusCode);
        JsonElement status = default;
        // The lambda stores each polled reply in status, so the reply that showed running as false
        // is the one checked below.
        await WaitForAsync(async () => !(status = await client.GetJsonAsync("recalculate-stats-status")).GetProperty("running").GetBoolean());

        Assert.Equal(JsonValueKind.Null, status.GetProperty("error").ValueKind);
        // The check is at least one, not exactly one, because the shared server also holds chats
        // added by other tests, and those may be fixed too.
        Assert.True(status.GetProperty("chatsFixed").GetInt32() >= 1);
        var stored = Query(server, db => db.ChatsNoCache.Single(c => c.Id == chat.Id));
        Assert.Equal((0.0, 0L, 0), (stored.TotalCost, stored.TotalInputTokens, stored.MessageCount));
    }

    [Fact]
    public async Task Skill_backfill_attributes_a_chat_to_its_first_loaded_skill_and_commit_reassignment_starts()
    {
        // The skill is whitespace only, and the test expects the backfill to overwrite it, so a
        // blank skill counts as unset.
        var chat = NewChat(new DateTime(2020, 5, 2, 12, 0, 0, DateTimeKind.Utc), 1.0, 10, 1, skill: "  ");
        await AddAsync(server, chat);
        // This tool-use row, named Skill with the input skill set to reviewer, is the only source
        // from which the backfill can take the name asserted at the end.
        var load = new ChatMessage { ChatId = chat.Id, Role = "assistant", MessageType = "toolUse" };
        load.Content = new ToolUseContent { Name = "Skill", Input = new() { ["skill"] = "reviewer" }, ToolUseId = "t1" };
        await AddAsync(server, load);
        using var client = await server.CreateAuthorizedClientAsync();

        var skills = await (await client.PostAsync("/api/analytics/skills-backfill", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(skills.GetProperty("chatsProcessed").GetInt32() >= 1);
        Assert.True(skills.GetProperty("chatsUpdated").GetInt32() >= 1);
        Assert.Equal("reviewer", Query(server, db => db.ChatsNoCache.Where(c => c.Id == chat.Id).Select(c => c.Skill).Single()));

        // The git calls below commit in server.ProjectPath, so EnsureRepository runs before the
        // loop.
        Workspace.GitAndFilesTests.EnsureRepository(server);
        // Each route gets its own new chat and commit. That way a link made by the first route
        // cannot satisfy the check for the second.
        foreach (var route in new[] { "reassign-commits", "recalculate-commits?repo=project" })
        {
            // A commit whose message is a chat's title, made within a day of the chat, is linked to it.
            var titled = NewChat(DateTime.UtcNow, 0, 0, 0);
            // A 12-character suffix from a new Guid makes the title unique, so the commit message
            // matches only this chat.
            titled.Title = "maintenance " + Guid.NewGuid().ToString("N")[..12];
            await AddAsync(server, titled);
            // --allow-empty lets the commit be made without any changed file.
            Workspace.GitAndFilesTests.Git(server.ProjectPath, "commit", "-q", "--allow-empty", "-m", titled.Title);
            var hash = Workspace.GitAndFilesTests.Git(server.ProjectPath, "rev-parse", "HEAD").Trim();

            Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/analytics/" + route, null)).StatusCode);
            // The route answers OK before its work ends, so the test polls the chat's commit list
            // until the new hash shows up.
            await WaitForAsync(async () => (await client.GetFromJsonAsync<JsonElement>($"/api/commits/chat/{titled.Id}"))
                .GetProperty("commits").EnumerateArray().Any(c => c.GetProperty("hash").GetString() == hash));
        }
    }

    [Fact]
    public async Task Without_ClickHouse_the_push_is_not_found_and_metadata_says_so()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        // The shared server has no ClickHouse connection string, so metadata reports false and the
        // push route answers 404.
        Assert.False((await client.GetJsonAsync("metadata")).GetProperty("isClickHouseConfigured").GetBoolean());
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync("/api/analytics/push-to-clickhouse", null)).StatusCode);
    }

    /// <summary>
    /// The three bodies give no path, a path to a file that does not exist, and the server's own
    /// database path, which is substituted for SELF below.
    /// </summary>
    [Theory]
    [InlineData("{}")]
    [InlineData("{\"sqlitePath\":\"missing/none.db\"}")]
    [InlineData("{\"sqlitePath\":\"SELF\"}")]
    public async Task A_migration_without_a_usable_other_SQLite_file_is_refused(string body)
    {
        using var client = await server.CreateAuthorizedClientAsync();
        var info = await client.GetJsonAsync("migrate-from-sqlite/info");
        Assert.Equal("sqlite", info.GetProperty("currentDbType").GetString());
        // Replacing SELF with the reported path makes the third case ask to migrate the current
        // database into itself.
        body = body.Replace("SELF", info.GetProperty("currentSqlitePath").GetString());

        var response = await client.PostAsync("/api/analytics/migrate-from-sqlite", new StringContent(body, System.Text.Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        // The refusal has to come before any job starts, so the status route must still report
        // that nothing is running.
        Assert.False((await client.GetJsonAsync("migrate-from-sqlite-status")).GetProperty("running").GetBoolean());
    }

    [Fact]
    public async Task Recalculate_stats_keeps_the_tokens_of_a_message_whose_raw_holds_none()
    {
        var chat = NewChat(new DateTime(2020, 5, 3, 12, 0, 0, DateTimeKind.Utc), 0.5, 2131, 40, messages: 1);
        await AddAsync(server, chat);
        // The row's token and cost columns are set but no raw field is, so the expected totals of
        // 0.5, 2131 and 40 can only come from these columns of this one row.
        var output = new ChatMessage { ChatId = chat.Id, Role = "assistant", MessageType = "output", InputTokens = 2131, OutputTokens = 40, Cost = 0.5 };
        output.Content = new AssistantMessageContent { Content = "done" };
        await AddAsync(server, output);
        using var client = await server.CreateAuthorizedClientAsync();

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/analytics/recalculate-stats", null)).StatusCode);
        await WaitForAsync(async () => !(await client.GetJsonAsync("recalculate-stats-status")).GetProperty("running").GetBoolean());

        var stored = Query(server, db => db.ChatsNoCache.Single(c => c.Id == chat.Id));
        Assert.Equal((0.5, 2131L, 40L), (stored.TotalCost, stored.TotalInputTokens, stored.TotalOutputTokens));
    }

    [Fact]
    public async Task Rebuilding_the_totals_of_a_loaded_chat_keeps_its_commits()
    {
        // The chat starts with zero totals and three commits. Its one message row below supplies
        // the 100 input tokens that a rebuild should produce.
        var chat = NewChat(new DateTime(2020, 5, 4, 12, 0, 0, DateTimeKind.Utc), 0, 0, 0, messages: 1, commits: 3);
        await AddAsync(server, chat);
        var output = new ChatMessage { ChatId = chat.Id, Role = "assistant", MessageType = "output", InputTokens = 100, OutputTokens = 10, Cost = 0.01 };
        output.Content = new AssistantMessageContent { Content = "done" };
        await AddAsync(server, output);

        // The call is made only for its effect. The assert then expects loading the chat to have
        // rebuilt TotalInputTokens to 100 while leaving Commits at 3.
        server.Factory.Services.GetRequiredService<ChatService>().GetChatById(chat.Id);

        var stored = Query(server, db => db.ChatsNoCache.Single(c => c.Id == chat.Id));
        Assert.Equal((100L, 3), (stored.TotalInputTokens, stored.Commits));
    }

    [Fact]
    public async Task The_cost_backfill_keeps_the_total_of_a_chat_without_token_counts()
    {
        var chat = NewChat(new DateTime(2020, 5, 5, 12, 0, 0, DateTimeKind.Utc), 2.0, 0, 0);
        // Every cost part is zero and there are no token counts, and the test expects the backfill
        // to leave the total of 2.0 as it was.
        chat.TotalInputCost = chat.TotalOutputCost = chat.TotalCacheWriteCost = chat.TotalCacheReadCost = 0;
        await AddAsync(server, chat);

        await server.Factory.Services.GetRequiredService<ChatService>().BackfillCostBreakdownsAsync();

        Assert.Equal(2.0, Query(server, db => db.ChatsNoCache.Single(c => c.Id == chat.Id)).TotalCost);
    }
}
