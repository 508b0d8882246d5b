/*
 * Exercises the built-in tools by sending one prompt whose lines each ask for a tool call. It then
 * checks the tool results in order, the files left in the workspace and the recorded tool events.
 * Cases cover each tool's normal output, consecutive read-only calls running together, .gitignore
 * filtering, grep context, argument errors and truncation of long output.
 */
using MiniAgent.Events;
using MiniAgent.Types;
using Xunit;
using static MiniAgent.Tests.Workspace;

namespace MiniAgent.Tests;

/// <summary>The built-in tools as the model calls them, and the rules they rest on.</summary>
[Collection("model server")]
public sealed class ToolTests(ModelServerFixture server) : IDisposable
{
    private readonly Workspace ws = new(server);

    public void Dispose() => ws.Dispose();

    /// <summary>
    /// Each call becomes one "call: " line of a single prompt. The run must succeed, and the
    /// results come back in message order.
    /// </summary>
    private async Task<List<ToolResultMessage>> RunTools(params string[] calls)
    {
        var result = await ws.Prompt(string.Join("\n", calls.Select(call => "call: " + call)));
        Assert.True(result.Success, result.ErrorMessage);
        return result.Messages.OfType<ToolResultMessage>().ToList();
    }

    [Fact]
    public async Task Each_built_in_tool_runs()
    {
        // Writing "alpha\nbeta\n" reports 11 bytes (5 + 1 + 4 + 1). grep and ls print paths
        // relative to the path they were given, and bash sees the model as MINI_PROVIDER and
        // MINI_MODEL.
        var results = await RunTools(
            """write {"path":"notes/a.txt","content":"alpha\nbeta\n"}""",
            """edit {"path":"notes/a.txt","oldText":"beta","newText":"gamma"}""",
            """read {"path":"notes/a.txt"}""",
            """grep {"pattern":"gam+a","path":"notes"}""",
            """find {"pattern":"notes*"}""",
            """glob {"pattern":"**/*.txt"}""",
            """ls {"path":"notes"}""",
            """bash {"command":"echo $MINI_PROVIDER/$MINI_MODEL"}""",
            """parallel_bash {"commands":[{"command":"echo one"},{"command":"echo two"}]}""",
            """todo_write {"todos":[{"content":"check","status":"completed"},{"content":"ship","status":"pending"}]}""");

        // No result may be an error; if one is, its text becomes the failure message.
        Assert.All(results, result => Assert.False(result.IsError, Text(result)));
        Assert.Equal("alpha\ngamma\n", File.ReadAllText(Path.Combine(ws.WorkDir, "notes", "a.txt")));
        Assert.Equal(
            [
                "Successfully wrote 11 bytes to notes/a.txt", "Successfully replaced text in notes/a.txt.", "alpha\ngamma\n",
                "a.txt:2: gamma", "notes/", "notes/a.txt", "a.txt", "anth/m1", "[1] echo one\none\n\n[2] echo two\ntwo",
                "Todo list updated (1/2 completed):\n[x] check\n[ ] ship",
            ],
            results.Select(Text));
    }

    [Fact]
    public async Task Consecutive_read_only_calls_run_together_and_others_one_at_a_time()
    {
        File.WriteAllText(Path.Combine(ws.WorkDir, "a.txt"), "a");

        await RunTools("""ls {}""", """read {"path":"a.txt"}""", """bash {"command":"true"}""");

        // Keeps only tool start and end events, written as "start name" or "end name", in the
        // order they were recorded.
        var order = ws.Events
            .Select(evt => evt switch
            {
                ToolExecutionStartEvent start => "start " + start.ToolName,
                ToolExecutionEndEvent end => "end " + end.ToolName,
                _ => null,
            })
            .OfType<string>();
        // ls and read both start before either ends, and bash starts only after both have ended.
        Assert.Equal(["start ls", "start read", "end ls", "end read", "start bash", "end bash"], order);
    }

    [Fact]
    public async Task Search_tools_respect_gitignore()
    {
        // build/ and every .log file are ignored except keep.log, so build/out.cs and x.log must
        // not appear. .gitignore itself is listed.
        File.WriteAllText(Path.Combine(ws.WorkDir, ".gitignore"), "build/\n*.log\n!keep.log\n");
        foreach (var file in new[] { "src/a.cs", "build/out.cs", "x.log", "keep.log" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(ws.WorkDir, file))!);
            File.WriteAllText(Path.Combine(ws.WorkDir, file), "needle");
        }

        var results = await RunTools("""glob {"pattern":"**/*"}""", """grep {"pattern":"needle","literal":true}""");

        Assert.Equal(".gitignore\nkeep.log\nsrc/a.cs", Text(results[0]));
        Assert.Equal("keep.log:1: needle\nsrc/a.cs:1: needle", Text(results[1]));
    }

    [Fact]
    public async Task Grep_context_of_a_match_is_the_lines_right_before_it()
    {
        File.WriteAllText(Path.Combine(ws.WorkDir, "a.txt"), "one\ntwo\nhit A\nhit B");

        var results = await RunTools("""grep {"pattern":"hit","path":"a.txt","context":1}""");

        Assert.EndsWith("a.txt-3- hit A\na.txt:4: hit B", Text(results[0]));
    }

    [Fact]
    public async Task Bad_arguments_come_back_as_tool_errors_and_the_run_goes_on()
    {
        // A missing path, a zero timeout and an edit of a missing file each give an error result,
        // and the run still ends with a normal answer.
        var result = await ws.Prompt("call: read {}\ncall: bash {\"command\":\"true\",\"timeout\":0}\ncall: edit {\"path\":\"none.txt\",\"oldText\":\"a\",\"newText\":\"b\"}");

        var errors = result.Messages.OfType<ToolResultMessage>().ToList();
        Assert.All(errors, error => Assert.True(error.IsError));
        Assert.Equal("Invalid arguments for tool read: path is required", Text(errors[0]));
        Assert.StartsWith("timeout must be a positive number of seconds", Text(errors[1]));
        Assert.StartsWith("File not found: ", Text(errors[2]));
        Assert.Equal(StopReason.Stop, ((AssistantMessage)result.Messages[^1]).StopReason);
    }

    [Fact]
    public async Task Long_output_is_truncated_with_a_notice()
    {
        // WriteAllLines ends each of the 2500 lines with a newline, and the read total of 2501
        // counts the empty text after the last one.
        File.WriteAllLines(Path.Combine(ws.WorkDir, "big.txt"), Enumerable.Range(1, 2500).Select(i => "line " + i));

        // bash keeps the last 2000 of its 3000 lines and reports exit code 3 as an error. read
        // keeps the first 2000 lines and gives offset 2001 as the place to continue.
        var results = await RunTools("""bash {"command":"seq 1 3000; exit 3"}""", """read {"path":"big.txt"}""");

        Assert.True(results[0].IsError);
        Assert.StartsWith("1001\n", Text(results[0]));
        Assert.EndsWith("3000\n\n[Showing lines 1001-3000 of 3000. Output truncated to the last 2000 lines]\n\nCommand exited with code 3", Text(results[0]));
        Assert.StartsWith("line 1\n", Text(results[1]));
        Assert.EndsWith("line 2000\n\n[Showing lines 1-2000 of 2501. Use offset=2001 to continue]", Text(results[1]));
    }
}
