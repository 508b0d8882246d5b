/*
 * Drives chats end to end through the running server from the shared "server" fixture. Chats are
 * created and prompts queued through the remote API with ChatStand's helpers, turns run on the
 * mini backend against the stub model server, and each test polls with WaitUntilAsync for rows,
 * statuses or hub updates before it asserts. MiniModel sets AGENT_API_KEY to the hash of the
 * remote key, which every remote call depends on, so the test that clears that variable restores
 * it in a finally block. Further tests cover labels, kanban boards and chat deletion, some of them
 * reading the project database directly.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Xunit;
using static Agent.Tests.Chats.ChatStand;
using static Agent.Tests.ServerFixture;

namespace Agent.Tests.Chats;

/// <summary>
/// Chats on the mini backend against the model stand-in: turns come in through the remote API and
/// the queue (send-message stops at the licence check, as there is no licence here).
/// </summary>
[Collection("server")]
public class ChatTests(ServerFixture server)
{
    [Fact]
    public async Task A_remote_chat_runs_its_first_prompt_and_streams_the_turn_over_the_hub()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        var chatId = await RemoteChatAsync(server, "run: echo first-turn");
        // Polls the chat's rows until one holds the text the model writes after the tool result,
        // so the five-row order check below sees a finished turn rather than one part-way through.
        Assert.True(await WaitUntilAsync(async () => (await RowsAsync(client, chatId)).Any(r => r.Content.Contains("The bash tool returned"))));
        var rows = await RowsAsync(client, chatId);
        // One turn with a tool call yields five rows in this order: the prompt, the model output,
        // the tool call, its result and the closing output. rows[3] is therefore the tool result,
        // which must carry the echoed text.
        Assert.Equal(new[] { "user-input", "output", "toolUse", "toolResult", "output" }, rows.Select(r => r.Type));
        Assert.Contains("first-turn", rows[3].Content);

        // The hub is joined before the second prompt is queued because JoinAsync only collects
        // messageUpdate events that arrive after it subscribes. Joined later, the assistant update
        // could already have gone by.
        var (hub, hubRows) = await JoinAsync(server, chatId);
        await QueueAsync(server, chatId, "second prompt");
        // ToList copies the shared list before it is read, since the hub handler adds to it under
        // a lock on another thread. The check looks for an assistant message that mentions the
        // second prompt.
        Assert.True(await WaitUntilAsync(() => Task.FromResult(hubRows.ToList().Any(r => r.GetProperty("content").GetString()!.Contains("second prompt") && r.GetProperty("role").GetString() == "assistant"))));
        await hub.DisposeAsync();

        using var remote = Remote(server);
        var messages = await remote.GetFromJsonAsync<JsonElement>($"/api/remote/chats/{chatId}/messages");
        // 7 is the first turn's five rows plus two for the second prompt and its reply.
        Assert.Equal(7, messages.GetProperty("messages").GetArrayLength());
        Assert.Equal("completed", await StatusAsync(server, chatId));
    }

    [Fact]
    public async Task A_prompt_queued_while_busy_runs_after_the_turn_and_a_paused_one_waits()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        // The "slow: 3" prompt keeps the turn busy, and the test waits for "processing" so that
        // both queued prompts land behind a running turn.
        var chatId = await RemoteChatAsync(server, "slow: 3\nbusy");
        Assert.True(await WaitUntilAsync(async () => await StatusAsync(server, chatId) == "processing"));
        await QueueAsync(server, chatId, "paused one");
        await QueueAsync(server, chatId, "after busy");
        var queue = await client.GetFromJsonAsync<JsonElement>($"/api/MessageQueue/queued/{chatId}");
        // The queue lists prompts in the order they were queued, so entry 0 is "paused one". It is
        // paused before the busy turn ends.
        var pausedId = queue.GetProperty("messages")[0].GetProperty("id").GetInt32();
        (await client.PutAsync($"/api/MessageQueue/pause/{pausedId}", null)).EnsureSuccessStatusCode();

        // Two output rows means the busy turn and the "after busy" prompt have both run.
        Assert.True(await WaitUntilAsync(async () => (await RowsAsync(client, chatId)).Count(r => r.Type == "output") == 2));
        // The extra 1.5 s gives a wrongly released paused prompt time to run, so the prompt list
        // below would catch it.
        await Task.Delay(1500);
        var prompts = (await RowsAsync(client, chatId)).Where(r => r.Type == "user-input").Select(r => r.Content).ToList();
        // Only the first prompt and "after busy" may appear as user input. The paused prompt must
        // have been passed over even though it was queued first.
        Assert.Equal(new[] { "slow: 3\nbusy", "after busy" }, prompts);
        using (var remote = Remote(server))
        {
            var waiting = (await remote.GetFromJsonAsync<JsonElement>($"/api/remote/chats/{chatId}/queue")).GetProperty("prompts");
            // The remote queue view must still hold exactly one prompt, and it must be flagged
            // isPaused.
            Assert.True(waiting.EnumerateArray().Single().GetProperty("isPaused").GetBoolean());
        }

        (await client.PutAsync($"/api/MessageQueue/unpause/{pausedId}", null)).EnsureSuccessStatusCode();
        // After unpause, the held prompt runs and produces an output row that mentions it.
        Assert.True(await WaitUntilAsync(async () => (await RowsAsync(client, chatId)).Any(r => r.Type == "output" && r.Content.Contains("paused one"))));
    }

    [Fact]
    public async Task Stop_ends_a_running_turn_with_an_error_row()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        // A 20-second slow turn is still running when the stop request arrives.
        var chatId = await RemoteChatAsync(server, "slow: 20\nlong turn");
        Assert.True(await WaitUntilAsync(async () => await StatusAsync(server, chatId) == "processing"));
        (await client.PostAsync($"/api/chat/{chatId}/stop", null)).EnsureSuccessStatusCode();

        // A stopped turn must end with an error-message row as the chat's last row. While the chat
        // has no rows, LastOrDefault gives a default tuple whose Type is null, so the wait simply
        // keeps polling.
        Assert.True(await WaitUntilAsync(async () => (await RowsAsync(client, chatId)).LastOrDefault().Type == "error-message", 10));
        var status = await client.GetFromJsonAsync<JsonElement>($"/api/chat/{chatId}/status");
        // isActive false shows that no turn is left running after the stop.
        Assert.False(status.GetProperty("isActive").GetBoolean());
        // The error row gives the chat the "error" label (labels.yml), cleared again by the next turn.
        Assert.True(await WaitUntilAsync(async () => (await client.GetFromJsonAsync<JsonElement>($"/api/chat/{chatId}")).GetProperty("label").GetString() == "error", 10));
    }

    [Fact]
    public async Task An_empty_message_is_refused_and_a_real_one_meets_the_licence_check()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        // A null prompt creates the chat without a first turn, so it starts with no rows.
        var chatId = await RemoteChatAsync(server, null);
        var empty = await client.PostAsJsonAsync("/api/chat/send-message", new { chatId, message = "  " });
        // send-message refuses a whitespace-only message with 400, and the remote queue refuses an
        // empty prompt the same way.
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
        using var remote = Remote(server);
        Assert.Equal(HttpStatusCode.BadRequest, (await remote.PostAsJsonAsync($"/api/remote/chats/{chatId}/queue", new { prompt = "" })).StatusCode);

        var sent = await client.PostAsJsonAsync("/api/chat/send-message", new { chatId, message = "hello" });
        // With no licence loaded, a real message comes back flagged licenseInvalid and adds no
        // rows to the chat.
        Assert.True((await sent.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("licenseInvalid").GetBoolean());
        Assert.Empty(await RowsAsync(client, chatId));
    }

    [Fact]
    public async Task The_remote_api_refuses_a_missing_or_wrong_key_and_is_off_without_one()
    {
        // MiniModel is called here only for its side effect: it sets AGENT_API_KEY to the hash of
        // the remote key, which the requests below are checked against.
        MiniModel(server);
        // Both a missing header and a key whose hash differs get 401.
        using (var none = Remote(server, null))
            Assert.Equal(HttpStatusCode.Unauthorized, (await none.GetAsync("/api/remote/bots")).StatusCode);
        using (var wrong = Remote(server, "wrong-key"))
            Assert.Equal(HttpStatusCode.Unauthorized, (await wrong.GetAsync("/api/remote/bots")).StatusCode);
        using var remote = Remote(server);
        Assert.Equal(HttpStatusCode.OK, (await remote.GetAsync("/api/remote/bots")).StatusCode);

        // With AGENT_API_KEY cleared the remote API is off, so even the right key now gets 503.
        Environment.SetEnvironmentVariable("AGENT_API_KEY", null);
        try
        {
            Assert.Equal(HttpStatusCode.ServiceUnavailable, (await remote.GetAsync("/api/remote/bots")).StatusCode);
        }
        finally
        {
            // MiniModel sets AGENT_API_KEY again inside finally. Later tests that use the remote
            // API therefore find it set even when the assertion above fails.
            MiniModel(server);
        }
    }

    [Fact]
    public async Task Labels_round_trip_under_the_md5_lock_and_follow_on_chats()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        var chatId = await RemoteChatAsync(server, null);
        // Md5 reads the current md5 of the label set. Label edits that pass expectedMd5 must match
        // this value.
        async Task<string> Md5() => (await client.GetFromJsonAsync<JsonElement>("/api/chat-labels")).GetProperty("md5").GetString()!;

        // This md5 is taken before "urgent" is added, so it goes stale once the label is created;
        // the 409 below relies on that.
        var stale = await Md5();
        (await client.PostAsJsonAsync("/api/chat-labels", new { name = "urgent", icon = "star", color = "#FF0000" })).EnsureSuccessStatusCode();
        (await client.PutAsJsonAsync($"/api/chat/{chatId}/label", new { label = "urgent" })).EnsureSuccessStatusCode();
        // Setting a label name that does not exist is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsJsonAsync($"/api/chat/{chatId}/label", new { label = "no-such-label" })).StatusCode);

        var refused = await client.PutAsJsonAsync("/api/chat-labels/urgent", new { newName = "hot", icon = "star", color = "#ff0000", expectedMd5 = stale });
        // Renaming with the stale md5 is refused with 409 Conflict, while the same rename with the
        // fresh md5 succeeds.
        Assert.Equal(HttpStatusCode.Conflict, refused.StatusCode);
        var renamed = await client.PutAsJsonAsync("/api/chat-labels/urgent", new { newName = "hot", icon = "star", color = "#ff0000", expectedMd5 = await Md5() });
        renamed.EnsureSuccessStatusCode();
        // The rename carries over to the chats that had the old name, so this chat's label now
        // reads "hot".
        Assert.Equal("hot", (await client.GetFromJsonAsync<JsonElement>($"/api/chat/{chatId}")).GetProperty("label").GetString());

        var deleted = await client.DeleteAsync($"/api/chat-labels/hot?expectedMd5={await Md5()}");
        // Deleting the label unlabels the one chat that had it and removes the name from
        // labels.yml in the project's .cyririo folder.
        Assert.Equal(1, (await deleted.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("chatsUnlabeled").GetInt32());
        Assert.DoesNotContain("hot", await File.ReadAllTextAsync(Path.Combine(server.ProjectPath, ".cyririo", "labels.yml")));
    }

    [Fact]
    public async Task Kanban_boards_columns_and_cards_round_trip()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        var board = await (await client.PostAsJsonAsync("/api/Kanban/boards", new { name = "Chat board" })).Content.ReadFromJsonAsync<JsonElement>();
        var boardId = board.GetProperty("id").GetInt32();
        await client.PostAsJsonAsync($"/api/Kanban/boards/{boardId}/columns", new { name = "Todo" });
        board = await (await client.PostAsJsonAsync($"/api/Kanban/boards/{boardId}/columns", new { name = "Done" })).Content.ReadFromJsonAsync<JsonElement>();
        var columns = board.GetProperty("columns").EnumerateArray().Select(c => c.GetProperty("id").GetInt32()).ToList();
        board = await (await client.PostAsJsonAsync($"/api/Kanban/columns/{columns[0]}/cards", new { description = "write docs", tags = "bug,mine" })).Content.ReadFromJsonAsync<JsonElement>();
        var cardId = board.GetProperty("columns")[0].GetProperty("cards")[0].GetProperty("id").GetInt32();

        (await client.PutAsJsonAsync($"/api/Kanban/cards/{cardId}/move", new { columnId = columns[1], position = 0 })).EnsureSuccessStatusCode();
        board = await client.GetFromJsonAsync<JsonElement>($"/api/Kanban/boards/{boardId}");
        var done = board.GetProperty("columns").EnumerateArray().Single(c => c.GetProperty("name").GetString() == "Done");
        var card = done.GetProperty("cards").EnumerateArray().Single();
        Assert.Equal("write docs", card.GetProperty("description").GetString());
        // The two tags in "bug,mine" come back as separate cardTags with their own background
        // colours, in the order they were given.
        Assert.Equal(new[] { "#fca5a5", "#e0e0e0" }, card.GetProperty("cardTags").EnumerateArray().Select(t => t.GetProperty("backgroundColor").GetString()));

        Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsJsonAsync($"/api/Kanban/columns/{columns[0]}/cards/reorder", new[] { new { id = cardId, position = 1 } })).StatusCode);
    }

    [Fact]
    public async Task Deleting_a_chat_removes_its_sub_chats_messages_and_queue_and_frees_its_commits()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        var parentId = await RemoteChatAsync(server, "hello");
        // The parent runs one turn so that it has message rows for the delete to remove.
        Assert.True(await WaitUntilAsync(async () => (await RowsAsync(client, parentId)).Any(r => r.Type == "output")));
        // The second chat is made through the normal create route and then tied to the parent by
        // the SQL below.
        var created = await client.PostAsJsonAsync("/api/chats/create", new { model = "chat-mini" });
        var childId = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("chatId").GetInt32();
        // Direct SQL makes the second chat a sub-chat of the parent and adds a paused queue row
        // and a commit, both pointing at the parent.
        using (var db = new SqliteConnection("Data Source=" + Path.Combine(server.ProjectPath, ".cyririo", "project.db")))
        {
            db.Open();
            using var insert = db.CreateCommand();
            insert.CommandText = """
                UPDATE chats SET parentchatid = @parent WHERE id = @child;
                INSERT INTO messagequeues (id, chatid, role, messagetype, contentjson, createdat, processingorder, ispaused)
                    VALUES (@row, @parent, 'user', 'userInput', '{"$type":"userInput","text":"q"}', '2026-01-01 00:00:00', 0, 1);
                INSERT INTO commits (id, hash, message, repo, chatid, date, createdat)
                    VALUES (@row, 'abc' || @row, 'm', 'project', @parent, '2026-01-01 00:00:00', '2026-01-01 00:00:00');
                """;
            insert.Parameters.AddWithValue("@parent", parentId);
            insert.Parameters.AddWithValue("@child", childId);
            // Row ids are 900000 plus the parent id, which keeps them apart from rows made by
            // other tests in the shared database. For example, parent 12 gives row 900012 and
            // commit hash abc900012.
            insert.Parameters.AddWithValue("@row", 900000 + parentId);
            insert.ExecuteNonQuery();
        }
        // A single subagent confirms that the parent link is in place before the delete.
        Assert.Single((await client.GetFromJsonAsync<JsonElement>($"/api/chats/{parentId}/subagents")).GetProperty("subagents").EnumerateArray());

        (await client.DeleteAsync($"/api/chats/{parentId}")).EnsureSuccessStatusCode();

        using var check = new SqliteConnection("Data Source=" + Path.Combine(server.ProjectPath, ".cyririo", "project.db"));
        check.Open();
        // Count runs a COUNT query with the same three parameter values as the insert and casts
        // the scalar to long, the type SQLite integers come back as.
        long Count(string sql)
        {
            using var command = check.CreateCommand();
            command.CommandText = sql;
            command.Parameters.AddWithValue("@parent", parentId);
            command.Parameters.AddWithValue("@child", childId);
            command.Parameters.AddWithValue("@row", 900000 + parentId);
            return (long)command.ExecuteScalar()!;
        }
        // Both chats, the parent's messages and its queued row must all be gone.
        Assert.Equal(0, Count("SELECT COUNT(*) FROM chats WHERE id IN (@parent, @child)"));
        Assert.Equal(0, Count("SELECT COUNT(*) FROM chatmessages WHERE chatid = @parent"));
        Assert.Equal(0, Count("SELECT COUNT(*) FROM messagequeues WHERE chatid = @parent"));
        // The commit survives the delete, with its chatid set to NULL rather than the row being
        // removed.
        Assert.Equal(1, Count("SELECT COUNT(*) FROM commits WHERE id = @row AND chatid IS NULL"));
    }
}
