/*
 * Exercises the server's configuration endpoints end to end through authorized HTTP clients from
 * the shared "server" fixture. It checks both the JSON responses and the YAML files written under
 * the project's config folder. The tests share one running server and one project folder through
 * the collection, so each test deletes what it creates. Tests that replace a config file restore
 * it in a finally block and move its write time forward, so the server's reload check picks up the
 * restored content. Hub tests subscribe to a SignalR event before they change a file on disk, then
 * wait up to 15 seconds for the event.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace Agent.Tests.Workspace;

/// <summary>
/// Skills, MCP servers, models and providers, icons, manifest and translations through the
/// running server, and the config files the start and the watcher handle.
/// </summary>
[Collection("server")]
public class ConfigTests(ServerFixture server)
{
    /// <summary>
    /// Builds the path of a file inside the project's ".cyririo" config folder. Tests use it to
    /// read back what the endpoints wrote and to swap files in place.
    /// </summary>
    private string ConfigPath(string name) => Path.Combine(server.ProjectPath, ".cyririo", name);

    [Fact]
    public async Task A_created_skill_is_listed_exported_imported_under_a_new_name_and_deleted()
    {
        // Each test gets its own authorized client, which is disposed when the test ends.
        using var client = await server.CreateAuthorizedClientAsync();
        // The front matter in SKILL.md supplies the "Says hello" description that the list
        // returns. The two entries give the fileCount of 2 asserted below.
        var files = new[]
        {
            new { path = "SKILL.md", content = "---\nname: greeter\ndescription: Says hello\n---\n# Greeter" },
            new { path = "scripts/run.sh", content = "echo hi" }
        };
        (await client.PostAsJsonAsync("/api/skills", new { name = "greeter", files })).EnsureSuccessStatusCode();
        // Posting the same name a second time is refused with 409, so a skill name can exist only
        // once.
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsJsonAsync("/api/skills", new { name = "greeter", files })).StatusCode);
        // A name with a parent-folder segment is rejected as 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/skills", new { name = "../up", files })).StatusCode);

        var list = await client.GetFromJsonAsync<JsonElement>("/api/skills");
        // Single both finds the entry and fails the test if "greeter" is listed twice.
        var item = list.EnumerateArray().Single(s => s.GetProperty("name").GetString() == "greeter");
        Assert.Equal("Says hello", item.GetProperty("description").GetString());
        Assert.Equal(2, item.GetProperty("fileCount").GetInt32());

        // The export holds a files object that maps each relative path to its content. The
        // script's text is read back from that map.
        var export = await client.GetFromJsonAsync<JsonElement>("/api/skills/greeter/export");
        Assert.Equal("echo hi", export.GetProperty("files").GetProperty("scripts/run.sh").GetString());
        // The export is posted back unchanged. The import gives the copy a new name beginning with
        // "greeter-", so the original skill stays in place.
        var imported = await (await client.PostAsJsonAsync("/api/skills/import", export)).Content.ReadFromJsonAsync<JsonElement>();
        var copyName = imported.GetProperty("name").GetString()!;
        Assert.StartsWith("greeter-", copyName);

        // Both the original and the imported copy are removed, so later tests in the shared
        // project do not see them.
        foreach (var name in new[] { "greeter", copyName })
        {
            (await client.DeleteAsync("/api/skills/" + name)).EnsureSuccessStatusCode();
        }
        // A second delete of the same name returns 404, which shows the first delete really
        // removed the skill.
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync("/api/skills/greeter")).StatusCode);
    }

    [Fact]
    public async Task A_skill_saved_back_unchanged_keeps_its_hidden_files()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        // The front matter gives the skill a name and a description.
        var files = new[] { new { path = "SKILL.md", content = "---\nname: keeper\ndescription: Keeps\n---\n# Keeper" } };
        (await client.PostAsJsonAsync("/api/skills", new { name = "keeper", files })).EnsureSuccessStatusCode();
        // Skills live on disk under .claude/skills/<name>. A virtual-env file is planted there
        // directly, bypassing the API.
        var venv = Path.Combine(server.ProjectPath, ".claude", "skills", "keeper", ".venv", "pyvenv.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(venv)!);
        File.WriteAllText(venv, "home = /usr/bin");

        // Reads the skill and writes its own file list straight back. The check below shows that
        // this PUT leaves the planted file on disk.
        var skill = await client.GetFromJsonAsync<JsonElement>("/api/skills/keeper");
        (await client.PutAsJsonAsync("/api/skills/keeper", new { files = skill.GetProperty("files") })).EnsureSuccessStatusCode();

        Assert.True(File.Exists(venv));
        (await client.DeleteAsync("/api/skills/keeper")).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task Skills_settings_writes_need_the_current_md5()
    {
        // A skill with no files still gives the settings a known key, "painter".
        using var client = await server.CreateAuthorizedClientAsync();
        (await client.PostAsJsonAsync("/api/skills", new { name = "painter", files = Array.Empty<object>() })).EnsureSuccessStatusCode();
        // md5 is the hash of the current settings. Each update must send it back as expectedMd5.
        var md5 = (await client.GetFromJsonAsync<JsonElement>("/api/skills-settings")).GetProperty("md5").GetString();

        // Sends an invalid colour for an existing skill, plus an entry for a skill that does not
        // exist.
        var update = await client.PostAsJsonAsync("/api/skills-settings/update", new
        {
            settings = new Dictionary<string, object> { ["painter"] = new { color = "nope" }, ["missing"] = new { color = "#fff" } },
            expectedMd5 = md5
        });
        update.EnsureSuccessStatusCode();
        var saved = await update.Content.ReadFromJsonAsync<JsonElement>();
        var settings = saved.GetProperty("settings").GetProperty("skills").GetProperty("settings");
        // The invalid "nope" is saved as the default "#888888"; the request as a whole is not
        // rejected.
        Assert.Equal("#888888", settings.GetProperty("painter").GetProperty("color").GetString());
        // The settings entry for the unknown skill "missing" is dropped.
        Assert.False(settings.TryGetProperty("missing", out _));
        // The settings are saved to skills.yml, keyed by skill name.
        Assert.Contains("painter:", File.ReadAllText(ConfigPath("skills.yml")));

        // The hash read before a write no longer matches once another write has landed.
        var current = saved.GetProperty("md5").GetString();
        (await client.PostAsJsonAsync("/api/skills-settings/update", new { settings = new Dictionary<string, object>(), expectedMd5 = current })).EnsureSuccessStatusCode();
        var stale = await client.PostAsJsonAsync("/api/skills-settings/update", new { settings = new Dictionary<string, object>(), expectedMd5 = current });
        Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
        (await client.DeleteAsync("/api/skills/painter")).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task An_enabled_mcp_server_is_added_to_the_claude_cli_and_listed()
    {
        // Puts the stubs folder's "claude" subfolder first on PATH, so the server's CLI calls run
        // the stub. The variable changes for the whole test process and is not restored.
        var stubs = FindStubs();
        Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "claude") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        using var client = await server.CreateAuthorizedClientAsync();
        // Two servers are saved: "files" is an enabled stdio command, and "search" is a disabled
        // http endpoint. Only the enabled one is expected in the available list.
        var config = new
        {
            version = "1.0",
            servers = new Dictionary<string, object>
            {
                ["files"] = new { enabled = true, type = "stdio", command = "npx", args = new[] { "-y", "files-server" }, env = new Dictionary<string, string> { ["ROOT"] = "$HOME" } },
                ["search"] = new { enabled = false, type = "http", url = "http://127.0.0.1:9/mcp" }
            }
        };
        (await client.PostAsJsonAsync("/api/mcp/config", config)).EnsureSuccessStatusCode();
        // The posted config is persisted as YAML in mcp.yml.
        Assert.Contains("servers:", File.ReadAllText(ConfigPath("mcp.yml")));

        var available = await client.GetFromJsonAsync<JsonElement>("/api/mcp/available");
        var files = available.EnumerateArray().Single(s => s.GetProperty("name").GetString() == "files");
        // The source "app" marks a server that comes from this saved config.
        Assert.Equal("app", files.GetProperty("source").GetString());
        // "search" was saved but is disabled, so it is left out of the available list.
        Assert.DoesNotContain(available.EnumerateArray(), s => s.GetProperty("name").GetString() == "search");

        // Reading the config back returns the stored command for "files".
        var saved = await client.GetFromJsonAsync<JsonElement>("/api/mcp/config");
        Assert.Equal("npx", saved.GetProperty("servers").GetProperty("files").GetProperty("command").GetString());
    }

    /// <summary>
    /// Walks from the test binaries' folder up toward the file-system root. It returns the first
    /// "stubs" folder that contains a "claude" subfolder, and throws if it reaches the root without
    /// finding one.
    /// </summary>
    private static string FindStubs()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            if (Directory.Exists(Path.Combine(dir.FullName, "stubs", "claude")))
                return Path.Combine(dir.FullName, "stubs");
        }
        throw new DirectoryNotFoundException("stubs");
    }

    [Fact]
    public async Task Models_are_created_resolved_recoloured_and_deleted()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        // Variables are KEY=VALUE strings, and MODEL_CONTEXT_LENGTH refers to CTX through ${CTX}.
        // Creating the model answers 201.
        var create = await client.PostAsJsonAsync("/api/models/local", new { variables = new[] { "AGENT_BACKEND=claude-code", "CTX=1000", "MODEL_CONTEXT_LENGTH=${CTX}" }, color = "#123456" });
        Assert.Equal(HttpStatusCode.Created, create.StatusCode);

        var list = await client.GetFromJsonAsync<JsonElement>("/api/models");
        Assert.Contains(list.GetProperty("models").EnumerateArray(), m => m.GetProperty("name").GetString() == "local");
        // The resolved route substitutes references, so ${CTX} comes back as "1000".
        var resolved = await client.GetFromJsonAsync<JsonElement>("/api/models/local/resolved");
        Assert.Equal("1000", resolved.GetProperty("MODEL_CONTEXT_LENGTH").GetString());

        // A colour name such as "red" gets 400, while the three-digit hex "#fff" below is
        // accepted.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsJsonAsync("/api/models/local/color", new { color = "red" })).StatusCode);
        var recoloured = await (await client.PutAsJsonAsync("/api/models/local/color", new { color = "#fff" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("#fff", recoloured.GetProperty("color").GetString());
        // Changing the colour keeps all three variables.
        Assert.Equal(3, recoloured.GetProperty("variables").GetArrayLength());

        // The first delete answers 204 with no body. Repeating it answers 404.
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync("/api/models/local")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync("/api/models/local")).StatusCode);
    }

    [Fact]
    public async Task A_provider_template_becomes_a_model_under_a_free_name()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        var providers = await client.GetFromJsonAsync<JsonElement>("/api/models/providers");
        // The providers file the server starts with validates without errors.
        Assert.Empty(providers.GetProperty("validationErrors").EnumerateArray());

        // Two posts with template index 0 create two models. The second gets "-2" appended because
        // the first already took the base name.
        var first = await (await client.PostAsJsonAsync("/api/environments/providers/anthropic/environments", new { envIndex = 0 })).Content.ReadFromJsonAsync<JsonElement>();
        var second = await (await client.PostAsJsonAsync("/api/environments/providers/anthropic/environments", new { envIndex = 0 })).Content.ReadFromJsonAsync<JsonElement>();
        var name = first.GetProperty("name").GetString()!;
        Assert.Equal(name + "-2", second.GetProperty("name").GetString());
        var model = await client.GetFromJsonAsync<JsonElement>("/api/environments/" + Uri.EscapeDataString(name));
        // The created model carries an ANTHROPIC_MODEL variable taken from the template.
        Assert.Contains(model.GetProperty("variables").EnumerateArray(), v => v.GetString()!.StartsWith("ANTHROPIC_MODEL="));

        // Template index 99 is out of range and gets 400; an unknown provider gets 404.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/environments/providers/anthropic/environments", new { envIndex = 99 })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsJsonAsync("/api/environments/providers/nobody/environments", new { envIndex = 0 })).StatusCode);
        foreach (var n in new[] { name, name + "-2" })
        {
            // Cleanup does not check the status.
            await client.DeleteAsync("/api/environments/" + Uri.EscapeDataString(n));
        }
    }

    [Fact]
    public async Task A_providers_file_with_broken_references_reports_validation_errors()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        var path = ConfigPath("providers.yml");
        // Keeps the current text so the finally block can put it back.
        var original = File.ReadAllText(path);
        try
        {
            // The written file has three problems, and each one maps to an error below: schema
            // version 1, a provider that names the unknown harness "ghost", and a field typed
            // "color".
            File.WriteAllText(path, "version: 1\nharnesses:\n  - name: mini\nproviders:\n  - name: p\n    harnesses: [ghost]\n    fields:\n      - name: key\n        type: color\n");
            var providers = await client.GetFromJsonAsync<JsonElement>("/api/models/providers");
            var errors = providers.GetProperty("validationErrors").EnumerateArray().Select(e => e.GetString()).ToList();
            Assert.Contains("Schema version must be 2 (got 1)", errors);
            Assert.Contains("Provider 'p' references unknown harness 'ghost'", errors);
            Assert.Contains("Field 'key' in provider 'p' has invalid type 'color'", errors);
        }
        finally
        {
            // The restored text is written first, then its write time is moved forward, as the
            // next comment explains.
            File.WriteAllText(path, original);
            // The service reloads only a file written after its last read; file times are coarser than its clock.
            File.SetLastWriteTime(path, DateTime.Now.AddSeconds(2));
        }
    }

    [Fact]
    public async Task A_provider_field_with_an_empty_type_is_reported_and_the_providers_still_load()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        var path = ConfigPath("providers.yml");
        var original = File.ReadAllText(path);
        try
        {
            // Version 2 with a valid harness reference, but the field's type is left empty. The
            // write time is then set 2 seconds ahead so the service sees a file newer than its
            // last read.
            File.WriteAllText(path, "version: 2\nharnesses:\n  - name: mini\nproviders:\n  - name: p\n    harnesses: [mini]\n    fields:\n      - name: key\n        type:\n");
            File.SetLastWriteTime(path, DateTime.Now.AddSeconds(2));
            var providers = await client.GetFromJsonAsync<JsonElement>("/api/models/providers");
            // parseError being null shows the YAML still parsed; only validation complains.
            Assert.Equal(JsonValueKind.Null, providers.GetProperty("parseError").ValueKind);
            Assert.Contains("Field 'key' in provider 'p' has invalid type ''", providers.GetProperty("validationErrors").EnumerateArray().Select(e => e.GetString()));
        }
        finally
        {
            File.WriteAllText(path, original);
            // Moved 4 seconds ahead, past the 2 seconds set above, so the restored file again
            // counts as newer.
            File.SetLastWriteTime(path, DateTime.Now.AddSeconds(4));
        }
    }

    [Fact]
    public async Task Icons_manifest_and_translations_answer()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        // The query is "arrow back", URL-encoded, with at most 3 results. A total above 1 shows
        // several icons match, and "arrow_back" ranks first.
        var icons = await client.GetFromJsonAsync<JsonElement>("/api/icons/search?q=arrow%20back&limit=3");
        Assert.True(icons.GetProperty("total").GetInt32() > 1);
        Assert.Equal("arrow_back", icons.GetProperty("icons")[0].GetProperty("name").GetString());

        // A client without authorization: the manifest and the translations are both served
        // without signing in.
        using var anonymous = server.Factory.CreateClient();
        var manifest = await anonymous.GetAsync("/manifest.json");
        Assert.Equal("application/manifest+json", manifest.Content.Headers.ContentType!.MediaType);
        // The manifest is served with the web-manifest media type and lists 11 icons.
        Assert.Equal(11, (await manifest.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("icons").GetArrayLength());
        var translations = await anonymous.GetFromJsonAsync<JsonElement>("/api/translations");
        // The brand's folder name matches the config folder that ConfigPath uses.
        Assert.Equal(".cyririo", translations.GetProperty("brand").GetProperty("folderName").GetString());
    }

    [Fact]
    public void The_start_puts_the_config_folder_defaults_in_place()
    {
        // These files are only read here; they depend on the fixture's server start having written
        // the defaults.
        Assert.Contains("build/*", File.ReadAllLines(ConfigPath(".gitignore")));
        Assert.Contains("worktrees/*", File.ReadAllText(Path.Combine(server.ProjectPath, ".claude", ".gitignore")));
        Assert.Contains("[ERROR]", File.ReadAllText(ConfigPath("build.parser")));
        Assert.True(File.Exists(ConfigPath("README.md")));
        Assert.Contains("version: 2", File.ReadAllText(ConfigPath("providers.yml")));
    }

    [Fact]
    public async Task A_changed_models_file_is_announced_on_the_hub()
    {
        // The handler is registered before the file is written, so the announcement cannot arrive
        // unheard.
        var connection = await server.ConnectHubAsync();
        var updated = new TaskCompletionSource();
        connection.On("modelUpdated", () => updated.TrySetResult());

        var path = ConfigPath("models.yml");
        // null records that no models.yml existed, so the cleanup deletes the file instead of
        // restoring it.
        var original = File.Exists(path) ? File.ReadAllText(path) : null;
        File.WriteAllText(path, "models:\n  watched:\n    variables: [\"A=1\"]\n");
        // WhenAny returns whichever task finished first. Assert.Same passes only if the event
        // arrived before the 15-second delay ran out.
        Assert.Same(updated.Task, await Task.WhenAny(updated.Task, Task.Delay(TimeSpan.FromSeconds(15))));
        await connection.DisposeAsync();
        if (original == null) File.Delete(path); else File.WriteAllText(path, original);
    }
}
