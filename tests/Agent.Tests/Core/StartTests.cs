/*
 * Checks what the server offers right after startup, against the shared "server" fixture. The
 * tests cover login and token checks, the licence routes with no licence loaded, the SignalR hub,
 * a typed setting, the tables in the project database and the front-end page served at the root.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Agent.Tests.Core;

[Collection("server")]
public class StartTests(ServerFixture server)
{
    [Fact]
    public async Task Login_gives_a_token_and_refuses_a_wrong_password()
    {
        using var client = server.Factory.CreateClient();
        // GetTokenAsync logs in with the fixture's credentials, while the same login with a wrong
        // password gets 401.
        Assert.False(string.IsNullOrEmpty(await server.GetTokenAsync()));
        var wrong = await client.PostAsJsonAsync("/api/auth/login", new { login = ServerFixture.Login, password = "wrong" });
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
    }

    [Fact]
    public async Task Protected_routes_need_a_token_and_report_no_licence_loaded()
    {
        using var anonymous = server.Factory.CreateClient();
        // Without a bearer token, the licence route answers 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/license/status")).StatusCode);

        using var client = await server.CreateAuthorizedClientAsync();
        var status = await client.GetFromJsonAsync<JsonElement>("/api/license/status");
        // With no licence loaded, the status is not valid and license is JSON null.
        Assert.False(status.GetProperty("isValid").GetBoolean());
        Assert.Equal(JsonValueKind.Null, status.GetProperty("license").ValueKind);
    }

    [Fact]
    public async Task A_licence_update_with_a_forged_signature_is_refused()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        // The payload is valid base64 JSON, but the part after the dot is a made-up signature.
        // Verification must fail with 400, and no license.txt may be written.
        var payload = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new { licenseType = "Company", licensedTo = "x", startDate = "2026-01-01" }));
        var response = await client.PostAsJsonAsync("/api/license/update", new { licenseData = payload + "." + Convert.ToBase64String(new byte[256]) });
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.False(File.Exists(Path.Combine(server.ProjectPath, ".cyririo", "license.txt")));
    }

    [Fact]
    public async Task The_hub_accepts_a_client_with_a_token()
    {
        var connection = await server.ConnectHubAsync();
        // JoinChat is invoked for chat id 1. The test only checks that the connection is still
        // connected afterwards.
        await connection.InvokeAsync("JoinChat", 1);
        Assert.Equal(HubConnectionState.Connected, connection.State);
        await connection.DisposeAsync();
    }

    [Fact]
    public async Task A_setting_changed_through_the_api_is_stored_typed()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        // The body is the bare JSON number 0.25. Reading it back with GetDouble proves it was
        // stored as a number, since GetDouble throws on a string.
        Assert.True((await client.PutAsJsonAsync("/api/settings/commitSoundVolume", 0.25)).IsSuccessStatusCode);
        var settings = await client.GetFromJsonAsync<JsonElement>("/api/settings");
        Assert.Equal(0.25, settings.GetProperty("commitSoundVolume").GetDouble());
    }

    [Fact]
    public void The_database_is_created_with_its_tables()
    {
        using var connection = new SqliteConnection("Data Source=" + Path.Combine(server.ProjectPath, ".cyririo", "project.db"));
        connection.Open();
        using var command = connection.CreateCommand();
        // sqlite_master lists every table in the file. The loop only requires that the named
        // tables are present, so extra tables do not fail the test.
        command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table'";
        var tables = new List<string>();
        using (var reader = command.ExecuteReader())
            while (reader.Read()) tables.Add(reader.GetString(0));
        foreach (var table in new[] { "chats", "chatmessages", "commits", "messagequeues", "permissions", "databasesettings", "chats_id_seq_table" })
            Assert.Contains(table, tables);
    }

    [Fact]
    public async Task The_root_serves_the_front_end_page()
    {
        using var client = server.Factory.CreateClient();
        var response = await client.GetAsync("/");
        Assert.Equal("text/html", response.Content.Headers.ContentType?.MediaType);
        // The __sveltekit marker shows that the built front end is served, not just any text/html
        // response.
        Assert.Contains("__sveltekit", await response.Content.ReadAsStringAsync());
    }
}
