/*
 * Drives the server's git and file routes against the fixture's project folder. EnsureRepository
 * turns that folder into a repository on branch main, with a bare origin in the temp folder. Git
 * runs the real git executable, both to set things up and to check results without going through
 * the server. StatusAsync asks for a fresh status on every read, and Files flattens its entries
 * into tuples for Contains checks. Tests share one repository across the collection, so each calls
 * EnsureRepository first and removes the files, branches and remotes it adds. GitIgnoreParserTests
 * builds the parser directly on temp folders, without the server.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace Agent.Tests.Workspace;

/// <summary>
/// The project folder becomes a git repository whose origin is a local bare repository; files are
/// changed through the files routes and committed and pushed through the git routes.
/// </summary>
[Collection("server")]
public class GitAndFilesTests(ServerFixture server)
{
    /// <summary>
    /// Runs git with each argument added to ArgumentList, so no shell quoting is involved. It
    /// returns stdout followed by stderr, and fails the test with that combined text if git exits
    /// non-zero.
    /// </summary>
    internal static string Git(string dir, params string[] args)
    {
        var start = new ProcessStartInfo("git") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Both streams are read to their end before WaitForExit, so the returned text is complete.
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"git {string.Join(' ', args)}: {output}");
        return output;
    }

    /// <summary>
    /// Makes the project a repository with one commit pushed to a bare origin (once per run).
    /// </summary>
    internal static string EnsureRepository(ServerFixture server)
    {
        // The origin's name comes from the project folder's name. For example, a project folder
        // "p1" gives <temp>/agent-origin-p1.git, so each fixture project gets its own bare
        // repository.
        var origin = Path.Combine(Path.GetTempPath(), "agent-origin-" + Path.GetFileName(server.ProjectPath) + ".git");
        // An existing .git folder marks the setup as done. The setup therefore runs once, and the
        // origin path is returned either way.
        if (!Directory.Exists(Path.Combine(server.ProjectPath, ".git")))
        {
            Git(Path.GetTempPath(), "init", "-q", "--bare", origin);
            Git(server.ProjectPath, "init", "-q", "-b", "main");
            // A local identity lets commits succeed without any global git configuration.
            Git(server.ProjectPath, "config", "user.name", "Test");
            Git(server.ProjectPath, "config", "user.email", "test@localhost");
            Git(server.ProjectPath, "remote", "add", "origin", origin);
            // The initial commit holds only this .gitignore, so files matching *.db or *.db-* in
            // the project never show in status.
            File.WriteAllText(Path.Combine(server.ProjectPath, ".gitignore"), "*.db\n*.db-*\n");
            Git(server.ProjectPath, "add", ".gitignore");
            Git(server.ProjectPath, "commit", "-q", "-m", "init");
            // -u sets origin/main as the upstream, so the pushes and pulls below have a tracked
            // branch.
            Git(server.ProjectPath, "push", "-q", "-u", "origin", "main");
        }
        return origin;
    }

    private static async Task<JsonElement> StatusAsync(HttpClient client)
    {
        // The X-Invalidate-Cache header is sent on every call, so each status read reflects the
        // disk at that moment.
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/git/status");
        request.Headers.Add("X-Invalidate-Cache", "true");
        var response = await client.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Turns each status entry into a (Path, Status, Staged) tuple, so tests can assert an exact
    /// triple with Contains.
    /// </summary>
    private static IEnumerable<(string Path, string Status, bool Staged)> Files(JsonElement status) =>
        status.GetProperty("files").EnumerateArray().Select(f =>
            (f.GetProperty("path").GetString()!, f.GetProperty("status").GetString()!, f.GetProperty("staged").GetBoolean()));

    [Fact]
    public async Task A_saved_file_shows_in_status_and_is_committed_and_pushed_to_origin()
    {
        var origin = EnsureRepository(server);
        using var client = await server.CreateAuthorizedClientAsync();

        // Saving through the files route also returns a token count for the saved content.
        var save = await client.PostAsJsonAsync("/api/files/save", new { path = "docs/notes.md", content = "hello world\n" });
        save.EnsureSuccessStatusCode();
        Assert.True((await save.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("tokenCount").GetInt32() > 0);

        var status = await StatusAsync(client);
        // A newly saved file shows as untracked and not staged.
        Assert.Contains(("docs/notes.md", "untracked", false), Files(status));
        Assert.False(status.GetProperty("isClean").GetBoolean());

        // isUntracked=true makes the diff show the whole file as added lines.
        var diff = await client.GetFromJsonAsync<JsonElement>("/api/git/diff?path=docs/notes.md&isUntracked=true");
        Assert.Contains("+hello world", diff.GetProperty("diff").GetString());

        // No stage call comes first. The result shows that the commit route both commits and
        // pushes.
        var commit = await client.PostAsJsonAsync("/api/git/commit", new { message = "Add notes" });
        var result = await commit.Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(result.GetProperty("committed").GetBoolean(), result.ToString());
        Assert.True(result.GetProperty("pushed").GetBoolean(), result.ToString());

        // The push is checked directly in the bare origin with git log.
        Assert.Contains("Add notes", Git(origin, "log", "--oneline", "main"));
        var commits = await client.GetFromJsonAsync<JsonElement>("/api/git/commits?max=1");
        Assert.Equal("Add notes", commits[0].GetProperty("message").GetString());
        // After the commit, the file no longer appears in status.
        Assert.DoesNotContain(Files(await StatusAsync(client)), f => f.Path == "docs/notes.md");
    }

    [Fact]
    public async Task A_file_changed_on_disk_is_announced_with_the_new_status()
    {
        EnsureRepository(server);
        var connection = await server.ConnectHubAsync();
        var announced = new TaskCompletionSource<JsonElement>();
        // Only "fileChanged" announcements whose status includes watched.txt complete the task;
        // any other status event is ignored.
        connection.On<JsonElement>("gitStatusUpdated", e =>
        {
            if (e.GetProperty("action").GetString() == "fileChanged" && Files(e.GetProperty("status")).Any(f => f.Path == "watched.txt"))
                announced.TrySetResult(e);
        });

        // Written straight to disk rather than through the API, so only the server's watcher can
        // announce it.
        File.WriteAllText(Path.Combine(server.ProjectPath, "watched.txt"), "x");
        Assert.Same(announced.Task, await Task.WhenAny(announced.Task, Task.Delay(TimeSpan.FromSeconds(15))));
        await connection.DisposeAsync();
        File.Delete(Path.Combine(server.ProjectPath, "watched.txt"));
    }

    [Fact]
    public async Task Staging_unstaging_and_discarding_a_change_follow_the_index()
    {
        EnsureRepository(server);
        using var client = await server.CreateAuthorizedClientAsync();
        var path = Path.Combine(server.ProjectPath, "tracked.txt");
        File.WriteAllText(path, "one\n");
        // Committed with git directly and then changed, which gives a tracked, modified file.
        Git(server.ProjectPath, "add", "tracked.txt");
        Git(server.ProjectPath, "commit", "-q", "-m", "tracked");
        File.WriteAllText(path, "two\n");

        (await client.PostAsJsonAsync("/api/git/stage", new { path = "tracked.txt" })).EnsureSuccessStatusCode();
        // After staging, the same path shows as modified and staged; after unstaging, as modified
        // and not staged.
        Assert.Contains(("tracked.txt", "modified", true), Files(await StatusAsync(client)));
        (await client.PostAsJsonAsync("/api/git/unstage", new { path = "tracked.txt" })).EnsureSuccessStatusCode();
        Assert.Contains(("tracked.txt", "modified", false), Files(await StatusAsync(client)));

        var diff = await client.GetFromJsonAsync<JsonElement>("/api/git/diff?path=tracked.txt");
        // The unstaged diff shows the committed line "one" as removed.
        Assert.Contains("-one", diff.GetProperty("diff").GetString());
        (await client.PostAsJsonAsync("/api/git/undo-file", new { path = "tracked.txt", isUntracked = false })).EnsureSuccessStatusCode();
        // undo-file with isUntracked false puts back the committed content.
        Assert.Equal("one\n", File.ReadAllText(path));

        var missing = await client.PostAsJsonAsync("/api/git/stage", new { path = "" });
        // An empty path is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
    }

    [Fact]
    public async Task Branches_can_be_created_listed_merged_and_deleted()
    {
        EnsureRepository(server);
        using var client = await server.CreateAuthorizedClientAsync();
        (await client.PostAsJsonAsync("/api/git/create-branch", new { name = " feature " })).EnsureSuccessStatusCode();
        // The padded name " feature " is listed below as "feature" and as current, so
        // create-branch also switched to it, and this commit lands on feature.
        File.WriteAllText(Path.Combine(server.ProjectPath, "feature.txt"), "x\n");
        Git(server.ProjectPath, "add", "feature.txt");
        Git(server.ProjectPath, "commit", "-q", "-m", "feature work");

        var branches = await client.GetFromJsonAsync<JsonElement>("/api/git/branches");
        Assert.Contains(branches.EnumerateArray(), b => b.GetProperty("name").GetString() == "feature" && b.GetProperty("current").GetBoolean());

        (await client.PostAsJsonAsync("/api/git/checkout", new { target = "main" })).EnsureSuccessStatusCode();
        (await client.PostAsJsonAsync("/api/git/merge-branch", new { name = "feature" })).EnsureSuccessStatusCode();
        // After switching to main and merging, the feature branch's file is present in the working
        // copy.
        Assert.True(File.Exists(Path.Combine(server.ProjectPath, "feature.txt")));
        (await client.PostAsJsonAsync("/api/git/delete-branch", new { name = "feature" })).EnsureSuccessStatusCode();
        // Deleting the merged branch leaves the working copy on main.
        Assert.Equal("main", (await StatusAsync(client)).GetProperty("branch").GetString());

        // Deleting an unknown branch is a git failure, reported as 500 with git's message.
        var gone = await client.PostAsJsonAsync("/api/git/delete-branch", new { name = "feature" });
        Assert.Equal(HttpStatusCode.InternalServerError, gone.StatusCode);
    }

    [Fact]
    public async Task Pull_brings_in_a_commit_pushed_from_another_clone()
    {
        var origin = EnsureRepository(server);
        // Commits other tests left unpushed would make the histories diverge.
        Git(server.ProjectPath, "push", "-q", "origin", "main");
        // The clone goes into its own new temp subfolder.
        var other = Path.Combine(Directory.CreateTempSubdirectory("agent-clone-").FullName, "clone");
        Git(Path.GetTempPath(), "clone", "-q", "-b", "main", origin, other);
        File.WriteAllText(Path.Combine(other, "from-clone.txt"), "remote\n");
        Git(other, "add", "from-clone.txt");
        // The identity is passed with -c because the clone has no user configured.
        Git(other, "-c", "user.name=Other", "-c", "user.email=other@localhost", "commit", "-q", "-m", "from clone");
        Git(other, "push", "-q", "origin", "main");

        using var client = await server.CreateAuthorizedClientAsync();
        var pull = await client.PostAsJsonAsync("/api/git/pull", new { });
        // On failure the response body becomes the assertion message.
        Assert.True(pull.IsSuccessStatusCode, await pull.Content.ReadAsStringAsync());
        // The pull brought the clone's commit and its file into the project.
        Assert.Equal("remote\n", File.ReadAllText(Path.Combine(server.ProjectPath, "from-clone.txt")));
    }

    [Fact]
    public async Task A_push_the_remote_rejects_is_reported_as_failed()
    {
        EnsureRepository(server);
        // A second bare repository whose pre-receive hook always exits 1, so every push to it is
        // refused.
        var guarded = Path.Combine(Directory.CreateTempSubdirectory("agent-guarded-").FullName, "guarded.git");
        Git(Path.GetTempPath(), "init", "-q", "--bare", guarded);
        var hook = Path.Combine(guarded, "hooks", "pre-receive");
        File.WriteAllText(hook, "#!/bin/sh\necho closed for pushes\nexit 1\n");
        // git runs the hook only if it is executable, so the owner gets execute permission here.
        File.SetUnixFileMode(hook, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Added as an extra remote and removed in finally, so later tests see only origin.
        Git(server.ProjectPath, "remote", "add", "guarded", guarded);
        try
        {
            using var client = await server.CreateAuthorizedClientAsync();
            var push = await client.PostAsJsonAsync("/api/git/push", new { remote = "guarded", branch = "main" });
            var result = await push.Content.ReadFromJsonAsync<JsonElement>();
            // The refusal is reported in the body as success false; the status code is not
            // checked.
            Assert.False(result.GetProperty("success").GetBoolean(), result.ToString());
        }
        finally
        {
            Git(server.ProjectPath, "remote", "remove", "guarded");
        }
    }

    [Fact]
    public async Task Stash_keeps_a_change_until_it_is_popped()
    {
        EnsureRepository(server);
        using var client = await server.CreateAuthorizedClientAsync();
        // .gitignore is tracked from the initial commit, so appending to it gives the stash a
        // tracked change.
        var path = Path.Combine(server.ProjectPath, ".gitignore");
        var original = File.ReadAllText(path);
        File.AppendAllText(path, "*.tmp\n");

        (await client.PostAsJsonAsync("/api/git/stash", new { message = "wip" })).EnsureSuccessStatusCode();
        // Stashing puts the file back to its committed text.
        Assert.Equal(original, File.ReadAllText(path));
        var list = await client.GetFromJsonAsync<JsonElement>("/api/git/stash-list");
        // The first listed stash carries the "wip" message.
        Assert.Contains("wip", list.GetProperty("stashes")[0].GetProperty("message").GetString());

        (await client.PostAsync("/api/git/stash-pop", null)).EnsureSuccessStatusCode();
        // Popping brings the appended line back.
        Assert.EndsWith("*.tmp\n", File.ReadAllText(path));
        // Restores the original text so no change is left in the working copy.
        File.WriteAllText(path, original);
    }

    [Fact]
    public async Task Files_can_be_listed_read_renamed_copied_moved_downloaded_and_deleted()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        (await client.PostAsJsonAsync("/api/files/folder", new { parentPath = "", name = "box" })).EnsureSuccessStatusCode();
        (await client.PostAsJsonAsync("/api/files/save", new { path = "box/a.txt", content = "alpha" })).EnsureSuccessStatusCode();
        (await client.PutAsJsonAsync("/api/files/rename", new { oldPath = "box/a.txt", newName = "b.txt" })).EnsureSuccessStatusCode();
        (await client.PutAsJsonAsync("/api/files/copy", new { oldPath = "box/b.txt", newPath = "box/c.txt" })).EnsureSuccessStatusCode();
        (await client.PutAsJsonAsync("/api/files/move", new { oldPath = "box/c.txt", newPath = "box/sub/d.txt" })).EnsureSuccessStatusCode();

        var list = await client.GetFromJsonAsync<JsonElement>("/api/files?path=box");
        // The folder "sub" is listed before the file "b.txt".
        Assert.Equal(new[] { "sub", "b.txt" }, list.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("name").GetString()));
        // The copy that was moved to sub/d.txt still holds "alpha".
        Assert.Equal("alpha", await client.GetStringAsync("/api/files/content?path=box/sub/d.txt"));

        var download = await client.GetAsync("/api/files/download?path=box/b.txt");
        download.EnsureSuccessStatusCode();
        // The download carries a text/plain type and the file's own name as its attachment name.
        Assert.Equal("text/plain", download.Content.Headers.ContentType!.MediaType);
        Assert.Equal("b.txt", download.Content.Headers.ContentDisposition!.FileName);

        // Renaming a file to the name of an existing folder is refused with 400.
        var clash = await client.PutAsJsonAsync("/api/files/rename", new { oldPath = "box/b.txt", newName = "sub" });
        Assert.Equal(HttpStatusCode.BadRequest, clash.StatusCode);

        // The size is the bytes under the folder: "alpha" in b.txt and "alpha" in sub/d.txt give 5
        // + 5 = 10.
        Assert.Equal(10, (await client.GetFromJsonAsync<JsonElement>("/api/files/folder-size?path=box")).GetProperty("size").GetInt64());
        (await client.DeleteAsync("/api/files?path=box")).EnsureSuccessStatusCode();
        // Deleting the folder removes its subfolder as well.
        Assert.False(Directory.Exists(Path.Combine(server.ProjectPath, "box")));
    }

    [Fact]
    public async Task Paths_outside_the_project_are_refused()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        var save = await client.PostAsJsonAsync("/api/files/save", new { path = "../escape.txt", content = "x" });
        // A path leading outside the project is refused with 403 on save and on read, and nothing
        // is written next to the project.
        Assert.Equal(HttpStatusCode.Forbidden, save.StatusCode);
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(server.ProjectPath)!, "escape.txt")));
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/api/files/content?path=../../etc/passwd")).StatusCode);
        // Deleting ".." and moving to a path above the project answer 400 instead.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.DeleteAsync("/api/files?path=..")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsJsonAsync("/api/files/move", new { oldPath = "x", newPath = "../../y" })).StatusCode);
    }

    [Fact]
    public async Task The_tree_and_folder_token_count_skip_what_gitignore_excludes()
    {
        // The skills repo's ignore rules are read on its first use, so they are written first.
        var root = Path.Combine(server.ProjectPath, ".claude", "skills", "tok");
        Directory.CreateDirectory(Path.Combine(root, "cache"));
        File.WriteAllText(Path.Combine(root, ".gitignore"), "# local rules\n*.log\ncache/\n");
        File.WriteAllText(Path.Combine(root, "kept.txt"), "one two three");
        File.WriteAllText(Path.Combine(root, "noise.log"), "many many many many words here");
        File.WriteAllText(Path.Combine(root, "cache", "big.txt"), "many many many many words here");
        using var client = await server.CreateAuthorizedClientAsync();

        // repo=skills makes the path relative to the skills folder. Only .gitignore and kept.txt
        // remain in the tree.
        var tree = await client.GetFromJsonAsync<JsonElement>("/api/files/tree?path=tok&repo=skills");
        Assert.Equal(new[] { ".gitignore", "kept.txt" }, tree.GetProperty("children").EnumerateArray().Select(c => c.GetProperty("name").GetString()));

        async Task<int> Count(string route) => (await client.GetFromJsonAsync<JsonElement>(route)).GetProperty("tokenCount").GetInt32();
        var files = await Count("/api/files/token-count?path=tok/kept.txt&repo=skills") + await Count("/api/files/token-count?path=tok/.gitignore&repo=skills");
        // The folder's count equals the sum of its two visible files, so the ignored files add
        // nothing.
        Assert.Equal(files, await Count("/api/files/folder-token-count?path=tok&repo=skills"));
        Directory.Delete(root, true);
    }
}

/// <summary>
/// Checks GitIgnoreParser directly on throwaway folders, one per test, deleted at the end.
/// </summary>
public class GitIgnoreParserTests
{
    [Fact]
    public void Ignore_rules_apply_per_folder_with_anchors_and_re_includes()
    {
        var root = Directory.CreateTempSubdirectory("gitignore-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "sub"));
        // The root file holds a comment line, *.log matching at any depth, and /build anchored at
        // the root. The file in sub re-includes keep.log.
        File.WriteAllText(Path.Combine(root, ".gitignore"), "# comment\n*.log\n/build\n");
        File.WriteAllText(Path.Combine(root, "sub", ".gitignore"), "!keep.log\n");
        var parser = new Agent.Services.GitIgnoreParser(root, Microsoft.Extensions.Logging.Abstractions.NullLogger<Agent.Services.GitIgnoreParser>.Instance);

        Assert.True(parser.ShouldIgnoreFile("a.log"));
        Assert.True(parser.ShouldIgnoreFile("sub/other.log"));
        // The re-include in sub's own file beats the root's *.log for that folder.
        Assert.False(parser.ShouldIgnoreFile("sub/keep.log"));
        Assert.True(parser.ShouldIgnoreFile("build/out.txt"));
        // /build is anchored at the root, so a nested src/build is not ignored.
        Assert.False(parser.ShouldIgnoreFile("src/build/out.txt"));
        Assert.False(parser.ShouldIgnoreFile("notes.txt"));
        Directory.Delete(root, true);
    }

    [Fact]
    public void A_folder_gitignore_anchors_at_its_folder_and_a_re_include_beats_a_broader_ignore()
    {
        var root = Directory.CreateTempSubdirectory("gitignore-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "web"));
        // The root file ignores *.log and then re-includes keep.log, while web's /dist is anchored
        // at web.
        File.WriteAllText(Path.Combine(root, ".gitignore"), "*.log\n!keep.log\n");
        File.WriteAllText(Path.Combine(root, "web", ".gitignore"), "/dist\n");
        var parser = new Agent.Services.GitIgnoreParser(root, Microsoft.Extensions.Logging.Abstractions.NullLogger<Agent.Services.GitIgnoreParser>.Instance);

        // The later re-include wins over the broader *.log ignore above it.
        Assert.False(parser.ShouldIgnoreFile("keep.log"));
        // The anchored /dist in web's file matches web/dist.
        Assert.True(parser.ShouldIgnoreFile("web/dist/app.js"));
        Directory.Delete(root, true);
    }
}
