/*
 * Exposes ShellCommand as the bash tool. The arguments are read and checked, the command runs, and
 * its output is cut to the tail. A non-zero exit or a timeout comes back as an error result.
 */
using System.Text.Json;

namespace MiniAgent.Tools;

/// <summary>
/// Runs one shell command in the working directory and returns its combined output (the tail,
/// when long) plus the exit status when it failed.
/// </summary>
public sealed class BashTool : AgentToolBase
{
    public BashTool()
        : base(
            "bash",
            "Execute a bash command in the current working directory. Returns stdout and stderr. Output is truncated to last 2000 lines or 50KB (whichever is hit first). Optionally provide a timeout in seconds.",
            "Execute bash commands (ls, grep, find, etc.)",
            new[] { "You can inspect MINI_* environment variables for current model and session details." },
            ToolSchemas.Parse("""
                {"type":"object","properties":{"command":{"type":"string","description":"Bash command to execute"},"timeout":{"type":"number","description":"Timeout in seconds (optional, no default timeout)"}},"required":["command"]}
                """),
            false)
    {
    }

    protected override async Task<ToolExecutionResult> ExecuteCoreAsync(
        JsonElement args,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        var command = ToolArgumentReader.RequiredString(args, Name, "command");
        var timeout = ToolArgumentReader.OptionalInt(args, "timeout");
        // A timeout of zero or below is rejected before anything runs. With no timeout, the
        // command runs until it exits or is cancelled.
        if (timeout is { } seconds)
        {
            ShellCommand.ValidateTimeout(seconds);
        }

        // Cancellation surfaces as an exception from this call rather than as a result.
        var outcome = await ShellCommand.RunAsync(command, timeout, context, cancellationToken).ConfigureAwait(false);
        var text = ShellCommand.TruncateTailWithNotice(outcome.Text);
        // The status is appended after truncation, so a long output cannot push it out. For
        // example, a failing run ends with "Command exited with code 1".
        if (outcome.Status is not null)
        {
            text += "\n\n" + outcome.Status;
        }

        return outcome.IsError ? ToolExecutionResult.Error(text) : ToolExecutionResult.Text(text);
    }
}
