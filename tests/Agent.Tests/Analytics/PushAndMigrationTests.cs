/*
 * Runs the ClickHouse push and the SQLite-to-PostgreSQL migration end to end. The push tests start
 * a Python HTTP server with StartStandIn and point a derived web host at its port through the
 * ClickHouse settings. They then query the pushed rows back with TextAsync. The migration test
 * copies the shared server's SQLite file and creates a fresh PostgreSQL database. It then launches
 * the application assembly as a separate dotnet process on that database and drives the migration
 * through that process's HTTP API. The external processes and the created database are removed in
 * finally blocks, so a failed assertion does not leave them behind.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Agent.Data;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Xunit;
using static Agent.Tests.Analytics.AnalyticsStand;

namespace Agent.Tests.Analytics;

/// <summary>
/// The ClickHouse push (stand-in stubs/ClickHouse) and the SQLite-to-PostgreSQL migration (a local
/// PostgreSQL, DSN in AGENT_TEST_POSTGRES; .ci/run starts one).
/// </summary>
[Collection("server")]
public class PushAndMigrationTests(ServerFixture server)
{
    /// <summary>
    /// The SQL goes as the raw POST body, with the database named in the query string. The
    /// ClickHouse HTTP interface answers in tab-separated text, which is why the rows are compared
    /// as tab-joined strings.
    /// </summary>
    private static async Task<string> TextAsync(string url, string sql)
    {
        using var http = new HttpClient();
        var response = await http.PostAsync(url + "/?database=agent_analytics", new StringContent(sql));
        return (await response.Content.ReadAsStringAsync()).Trim();
    }

    [Fact]
    public async Task A_push_lands_the_chats_in_ClickHouse_and_the_next_push_only_sends_newer_ones()
    {
        // StartStandIn returns the started process and its base URL. Only the port of that URL is
        // used in the connection strings.
        var (clickHouse, url) = StartStandIn("ClickHouse/clickhouse_standin.py");
        try
        {
            // WithWebHostBuilder makes a separate host with this setting overridden. The chats
            // added through server are expected in the push, so both hosts work on the same store.
            using var factory = server.Factory.WithWebHostBuilder(b => b.UseSetting("ClickHouse:ConnectionString",
                $"Host=127.0.0.1;Port={new Uri(url).Port};Database=agent_analytics;Username=default;Password="));
            using var client = factory.CreateClient();
            // The derived factory's client carries no credentials, so it borrows a token issued by
            // the shared server.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await server.GetTokenAsync());
            Assert.True((await client.GetJsonAsync("metadata")).GetProperty("isClickHouseConfigured").GetBoolean());
            // ClickHouse keeps whole seconds: the newest chat has no fraction, so no chat is newer than the pushed maximum.
            var now = DateTime.UtcNow;
            // Take now as 10:15:30.742. The ticks modulo one second drop the .742, and the added
            // second gives 10:15:31.000. That is later than every existing chat and has no
            // fraction to lose.
            var chat = NewChat(new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc).AddSeconds(1), 1.25, 400, 40, model: "m-ch");
            await AddAsync(server, chat);

            // Starts a push, polls its status until it stops running, requires a null error and
            // returns the final status for the caller's counts.
            async Task<JsonElement> PushAsync()
            {
                Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/analytics/push-to-clickhouse", null)).StatusCode);
                JsonElement status = default;
                await WaitForAsync(async () => !(status = await client.GetJsonAsync("push-to-clickhouse-status")).GetProperty("running").GetBoolean());
                Assert.Equal(JsonValueKind.Null, status.GetProperty("error").ValueKind);
                return status;
            }

            var first = await PushAsync();
            var total = Query(server, db => db.ChatsNoCache.Count());
            // The first push is expected to send every chat in the store, not just the one added
            // here.
            Assert.Equal(total, first.GetProperty("chatsPushed").GetInt32());
            Assert.Equal(total.ToString(), await TextAsync(url, "SELECT count() FROM chat_analytics"));
            // The title is unique to this chat, so exactly one row comes back. Its four columns
            // are joined by tabs.
            Assert.Equal($"{chat.Id}\tm-ch\t1.25\t400", await TextAsync(url, $"SELECT chat_id, model, total_cost, input_tokens FROM chat_analytics WHERE title = '{chat.Title}'"));

            // No chat is newer than the maximum pushed by the first run, so the second push sends
            // none.
            Assert.Equal(0, (await PushAsync()).GetProperty("chatsPushed").GetInt32());
        }
        finally
        {
            // Killing the process in finally stops the Python server even when an assertion above
            // failed.
            clickHouse.Kill();
        }
    }

    [Fact]
    public async Task The_Database_setting_holds_the_pushed_chats_when_the_connection_string_names_none()
    {
        var (clickHouse, url) = StartStandIn("ClickHouse/clickhouse_standin.py");
        try
        {
            // The connection string names no database, so ClickHouse:Database must supply
            // agent_analytics. That is the database TextAsync queries.
            using var factory = server.Factory.WithWebHostBuilder(b => b
                .UseSetting("ClickHouse:ConnectionString", $"Host=127.0.0.1;Port={new Uri(url).Port};Username=default;Password=")
                .UseSetting("ClickHouse:Database", "agent_analytics"));
            using var client = factory.CreateClient();
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await server.GetTokenAsync());
            await AddAsync(server, NewChat(new DateTime(2016, 2, 3, 4, 5, 6, DateTimeKind.Utc), 0.5, 10, 1));

            Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/analytics/push-to-clickhouse", null)).StatusCode);
            JsonElement status = default;
            await WaitForAsync(async () => !(status = await client.GetJsonAsync("push-to-clickhouse-status")).GetProperty("running").GetBoolean());
            Assert.Equal(JsonValueKind.Null, status.GetProperty("error").ValueKind);
            // Every chat in the store is expected in the table, which shows the rows went to the
            // database from the setting.
            Assert.Equal(Query(server, db => db.ChatsNoCache.Count()).ToString(), await TextAsync(url, "SELECT count() FROM chat_analytics"));
        }
        finally
        {
            clickHouse.Kill();
        }
    }

    [Fact]
    public async Task Migration_copies_a_SQLite_database_into_PostgreSQL()
    {
        // When AGENT_TEST_POSTGRES is unset, a local server on port 5432 with the postgres user is
        // assumed.
        var dsn = Environment.GetEnvironmentVariable("AGENT_TEST_POSTGRES") ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres";
        // Eight hex characters from a new Guid give each run its own database name.
        var database = "agent_migration_" + Guid.NewGuid().ToString("N")[..8];
        // CREATE DATABASE is issued while connected to the postgres database, since the new
        // database does not exist yet.
        await using (var admin = new NpgsqlConnection(dsn + ";Database=postgres"))
        {
            await admin.OpenAsync();
            await new NpgsqlCommand($"CREATE DATABASE {database}", admin).ExecuteNonQueryAsync();
        }

        // Source: a copy of the test server's SQLite database, holding one chat with a message of this test.
        var chat = NewChat(new DateTime(2020, 6, 1, 9, 0, 0, DateTimeKind.Utc), 0.5, 50, 5);
        await AddAsync(server, chat);
        await AddAsync(server, new ChatMessage { ChatId = chat.Id, Role = "user", MessageType = "userInput", Content = new UserInputMessageContent { Text = "hello" } });
        using var client = await server.CreateAuthorizedClientAsync();
        var root = Directory.CreateTempSubdirectory("agent-pg-").FullName;
        var source = Path.Combine(root, "source.db");
        // BackupDatabase copies the live database into source.db. The migration then reads a file
        // of its own rather than the one the test server keeps open.
        using (var from = new SqliteConnection("Data Source=" + (await client.GetJsonAsync("migrate-from-sqlite/info")).GetProperty("currentSqlitePath").GetString()))
        using (var to = new SqliteConnection("Data Source=" + source))
        {
            from.Open();
            from.BackupDatabase(to);
        }
        // Clearing the pools closes pooled connections to both files before another process opens
        // source.db.
        SqliteConnection.ClearAllPools();
        // The expected ids and message count are read right after the copy, for comparison with
        // the migration status and the target tables.
        var chatIds = Query(server, db => db.ChatsNoCache.Select(c => c.Id).ToList());
        var messageCount = Query(server, db => db.ChatMessagesNoCache.Count());

        // Target: the real server started as its own process on the PostgreSQL database.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The child runs from the same content root as the in-process host. Its output and error
        // streams are redirected.
        var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = server.Factory.Services.GetRequiredService<IWebHostEnvironment>().ContentRootPath };
        start.ArgumentList.Add(typeof(Program).Assembly.Location);
        start.ArgumentList.Add("--urls");
        start.ArgumentList.Add($"http://127.0.0.1:{port}");
        Directory.CreateDirectory(Path.Combine(root, "project"));
        // HOME and AGENT_PROJECT_PATH point into the temporary root, so the child works in
        // directories of its own. AGENT_DATABASE gives it the new PostgreSQL database, and the
        // check at the top of the try block confirms that.
        start.Environment["HOME"] = Directory.CreateDirectory(Path.Combine(root, "home")).FullName;
        start.Environment["AGENT_PROJECT_PATH"] = Path.Combine(root, "project");
        start.Environment["AGENT_DATABASE"] = dsn + ";Database=" + database;
        using var process = Process.Start(start)!;
        // Both streams are read asynchronously and discarded. Reading them keeps the pipe buffers
        // from filling up and stalling the child.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            using var pg = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
            HttpResponseMessage? login = null;
            // Until the child listens, the connection fails with HttpRequestException, which
            // counts as not ready yet. Polling stops at the first successful login.
            await WaitForAsync(async () =>
            {
                try { login = await pg.PostAsJsonAsync("/api/auth/login", new { login = ServerFixture.Login, password = ServerFixture.Password }); }
                catch (HttpRequestException) { return false; }
                return login.IsSuccessStatusCode;
            });
            // login holds the successful reply by the time the wait ends.
            var token = (await login!.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();
            pg.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            Assert.Equal("postgres", (await pg.GetJsonAsync("migrate-from-sqlite/info")).GetProperty("currentDbType").GetString());

            var started = await pg.PostAsJsonAsync("/api/analytics/migrate-from-sqlite", new { sqlitePath = source });
            Assert.Equal(HttpStatusCode.OK, started.StatusCode);
            JsonElement status = default;
            await WaitForAsync(async () => !(status = await pg.GetJsonAsync("migrate-from-sqlite-status")).GetProperty("running").GetBoolean());
            Assert.Equal(JsonValueKind.Null, status.GetProperty("error").ValueKind);
            // The chat and message counts in the status must equal the counts taken from the
            // source before the migration.
            Assert.Equal((chatIds.Count, messageCount), (status.GetProperty("chats").GetInt32(), status.GetProperty("chatMessages").GetInt32()));

            await using var target = new NpgsqlConnection(dsn + ";Database=" + database);
            await target.OpenAsync();
            // ANY with an array parameter counts how many of the source ids exist in the target. A
            // match needs every id to be there.
            var copied = new NpgsqlCommand("SELECT count(*) FROM chats WHERE id = ANY(@ids)", target) { Parameters = { new("ids", chatIds.ToArray()) } };
            Assert.Equal(chatIds.Count, Convert.ToInt32(await copied.ExecuteScalarAsync()));
            var title = new NpgsqlCommand("SELECT title FROM chats WHERE id = @id", target) { Parameters = { new("id", chat.Id) } };
            Assert.Equal(chat.Title, await title.ExecuteScalarAsync());
            // The id sequence was moved past the copied ids, so new chats get fresh ids.
            var next = new NpgsqlCommand("SELECT nextval('chats_id_seq')", target);
            // nextval also advances the sequence, which has no effect here because the database is
            // dropped in finally.
            Assert.True(Convert.ToInt32(await next.ExecuteScalarAsync()) > chatIds.Max());
        }
        finally
        {
            // Kill(true) ends the child together with its descendants. The wait makes sure its
            // database sessions are gone before the drop.
            process.Kill(true);
            await process.WaitForExitAsync();
            // Pooled test connections are cleared so they do not keep the database open. WITH
            // (FORCE) ends any sessions that remain.
            NpgsqlConnection.ClearAllPools();
            await using var admin = new NpgsqlConnection(dsn + ";Database=postgres");
            await admin.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE IF EXISTS {database} WITH (FORCE)", admin).ExecuteNonQueryAsync();
        }
    }
}
