using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Agent.Tests.Integrations;

/// <summary>
/// The disk queue rules, through the running server and the disk stand-in: root prompts in name
/// order with their number prefix stripped, blank ones thrown away, the queue held while a chat
/// is in its autofix grace period until a stop file ends it, and follow-up prompts dropped into
/// a chat's folder sent to that chat.
/// </summary>
[Collection("server")]
public class YandexDiskQueueTests(ServerFixture server)
{
    [Fact]
    public async Task Root_prompts_run_one_at_a_time_in_name_order_and_a_stop_file_releases_the_queue()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        await StandIns.UseStubModelAsync(server, client);
        await SettleAsync();
        var before = ChatFolders();

        File.WriteAllText(Path.Combine(StandIns.DiskFolder, "10-blank.txt"), "  \n");
        File.WriteAllText(Path.Combine(StandIns.DiskFolder, "11-first.txt"), "First prompt\nwith a body");
        File.WriteAllText(Path.Combine(StandIns.DiskFolder, "12-later.txt"), "Later prompt");

        var first = await StandIns.WaitForAsync(() => Task.FromResult(NewFolders(before).SingleOrDefault()), what: "the first chat");
        await StandIns.WaitForAsync(() => Task.FromResult(File.Exists(Path.Combine(first, "first.txt"))), what: "the prompt in its folder");
        await StandIns.WaitForAsync(() => Task.FromResult(Transcript(first, "first.md")), what: "the first transcript");
        Assert.False(File.Exists(Path.Combine(StandIns.DiskFolder, "10-blank.txt")));
        Assert.Contains(Directory.GetFiles(Path.Combine(StandIns.DiskRoot, ".trash")), f => f.EndsWith("-10-blank.txt"));

        // The finished chat waits for an autofix, and the queue with it.
        await Task.Delay(3000);
        Assert.True(File.Exists(Path.Combine(StandIns.DiskFolder, "12-later.txt")));
        File.WriteAllText(Path.Combine(first, "stop"), "");

        var later = await StandIns.WaitForAsync(() => Task.FromResult(NewFolders(before).SingleOrDefault(f => f != first)), what: "the second chat");
        await StandIns.WaitForAsync(() => Task.FromResult(File.Exists(Path.Combine(later, "later.txt"))), what: "the prompt in its folder");
        Assert.False(File.Exists(Path.Combine(first, "stop")));
        Assert.True(int.Parse(Path.GetFileName(later)) > int.Parse(Path.GetFileName(first)));
    }

    [Fact]
    public async Task A_follow_up_prompt_in_a_chat_folder_goes_to_that_chat()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        await StandIns.UseStubModelAsync(server, client);
        await SettleAsync();
        var before = ChatFolders();
        File.WriteAllText(Path.Combine(StandIns.DiskFolder, "opening.txt"), "Opening prompt");
        var folder = await StandIns.WaitForAsync(() => Task.FromResult(NewFolders(before).SingleOrDefault()), what: "the chat");
        await StandIns.WaitForAsync(() => Task.FromResult(Transcript(folder, "opening.md")), what: "the first transcript");
        await SettleAsync();

        File.WriteAllText(Path.Combine(folder, "more.txt"), "Follow-up prompt");

        var transcript = await StandIns.WaitForAsync(() => Task.FromResult(Transcript(folder, "more.md")), what: "the follow-up transcript");
        Assert.Contains("Follow-up prompt", transcript);
        Assert.Equal(before.Length + 1, ChatFolders().Length);
        var logs = await client.GetFromJsonAsync<JsonElement>("/api/proxy/logs?chatId=" + int.Parse(Path.GetFileName(folder)));
        Assert.Equal(2, logs.GetArrayLength());
    }

    [Fact]
    public async Task Two_follow_up_prompts_dropped_together_each_get_their_transcript()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        await StandIns.UseStubModelAsync(server, client);
        await SettleAsync();
        var before = ChatFolders();
        File.WriteAllText(Path.Combine(StandIns.DiskFolder, "pair.txt"), "Opening prompt");
        var folder = await StandIns.WaitForAsync(() => Task.FromResult(NewFolders(before).SingleOrDefault()), what: "the chat");
        await StandIns.WaitForAsync(() => Task.FromResult(Transcript(folder, "pair.md")), what: "the first transcript");
        await SettleAsync();

        File.WriteAllText(Path.Combine(folder, "one.txt"), "First follow-up\nslow: 4");
        File.WriteAllText(Path.Combine(folder, "two.txt"), "Second follow-up");

        Assert.Contains("First follow-up", await StandIns.WaitForAsync(() => Task.FromResult(Transcript(folder, "one.md")), what: "the first follow-up transcript"));
        Assert.Contains("Second follow-up", await StandIns.WaitForAsync(() => Task.FromResult(Transcript(folder, "two.md")), what: "the second follow-up transcript"));
    }

    public static string[] ChatFolders() =>
        Directory.Exists(StandIns.DiskFolder)
            ? Directory.GetDirectories(StandIns.DiskFolder).Where(d => int.TryParse(Path.GetFileName(d), out _)).Order().ToArray()
            : [];

    private static string[] NewFolders(string[] before) => ChatFolders().Except(before).ToArray();

    /// <summary>The .md once it holds the transcript rather than the prompt marker written first.</summary>
    public static string? Transcript(string folder, string name)
    {
        var md = Path.Combine(folder, name);
        var txt = Path.Combine(folder, Path.ChangeExtension(name, ".txt"));
        if (!File.Exists(md)) return null;
        var text = File.ReadAllText(md);
        return text != File.ReadAllText(txt) ? text : null;
    }

    /// <summary>
    /// Ends any autofix grace period left by an earlier test: a stop file in every chat folder,
    /// which the monitor takes away (an idle monitor throws stale ones away too).
    /// </summary>
    public static async Task SettleAsync()
    {
        await StandIns.WaitForAsync(() => Task.FromResult(Directory.Exists(StandIns.DiskFolder)), what: "the disk folder");
        var stops = ChatFolders().Select(f => Path.Combine(f, "stop")).ToList();
        foreach (var stop in stops) File.WriteAllText(stop, "");
        await StandIns.WaitForAsync(() => Task.FromResult(stops.All(s => !File.Exists(s))), what: "the stop files to be taken");
    }
}
