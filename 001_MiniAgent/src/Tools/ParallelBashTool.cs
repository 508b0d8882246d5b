/*
 * Implements parallel_bash, which validates an array of command objects, runs each through
 * ShellCommand with a semaphore bounding how many run at once, and returns one numbered section
 * per command in input order. Each command's failure or cancellation is captured in its own
 * outcome, except argument errors, which fail the whole call. The combined text is tail-truncated,
 * and the result is marked as an error if any command failed.
 */
using System.Text.Json;

namespace MiniAgent.Tools;

public sealed class ParallelBashTool : AgentToolBase
{
    public ParallelBashTool()
        : base(
            "parallel_bash",
            "Run multiple bash commands in parallel in the current working directory. All commands start at once (bounded by the configured thread count); the call waits for all of them and returns the combined output, one section per command in order. Use only for commands that do not depend on each other. Prefer this tool over separate sequential calls whenever the work can be parallelized.",
            "Execute several bash commands in parallel and get the combined, ordered output",
            new[]
            {
                "Batch independent commands into one parallel_bash call — commands in one call run at the same time, so they must not depend on each other's effects",
                "You can inspect MINI_* environment variables for current model and session details.",
            },
            ToolSchemas.Parse("""
                {"type":"object","properties":{"commands":{"type":"array","description":"Commands to execute in parallel","items":{"type":"object","properties":{"command":{"type":"string","description":"Shell command to execute"},"timeout":{"type":"number","description":"Timeout in seconds (optional, no default timeout)"}},"required":["command"]},"minItems":1}},"required":["commands"]}
                """),
            false)
    {
    }

    /// <summary>Resolves the per-call thread count: configured positive value, default 5 (logical cores not probed).</summary>
    internal static int ResolveThreads(int? configured) => Math.Max(1, configured ?? 5);

    protected override async Task<ToolExecutionResult> ExecuteCoreAsync(
        JsonElement args,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // The arguments must be a JSON object that has a commands array; any other shape is
        // rejected before anything runs.
        if (args.ValueKind != JsonValueKind.Object
            || !args.TryGetProperty("commands", out var commandsElement)
            || commandsElement.ValueKind != JsonValueKind.Array)
        {
            throw new ToolArgumentException("parallel_bash requires a commands array");
        }

        if (commandsElement.GetArrayLength() == 0)
        {
            throw new ToolArgumentException("commands must not be empty");
        }

        var commands = new List<(string Command, int? Timeout)>();
        var itemIndex = 0;
        foreach (var item in commandsElement.EnumerateArray())
        {
            // Positions are 1-based in every error message, so the first item is reported as
            // commands[1].
            itemIndex++;
            if (item.ValueKind != JsonValueKind.Object)
            {
                throw new ToolArgumentException($"Invalid arguments for tool {Name}: commands[{itemIndex}] must be an object");
            }

            if (!item.TryGetProperty("command", out var commandElement) || commandElement.ValueKind != JsonValueKind.String)
            {
                throw new ToolArgumentException($"Invalid arguments for tool {Name}: commands[{itemIndex}].command is required");
            }

            // Non-null is guaranteed here because the value kind was checked as String above.
            var command = commandElement.GetString()!;
            if (string.IsNullOrWhiteSpace(command))
            {
                throw new ToolArgumentException($"Invalid arguments for tool {Name}: commands[{itemIndex}].command must not be blank");
            }

            // Timeouts are validated during parsing, so one bad timeout rejects the whole call
            // before any command starts.
            commands.Add((command, ReadTimeout(item, itemIndex)));
        }

        // The semaphore caps concurrent shell runs at ParallelBashThreads (at least 1); the using
        // statement disposes it only after every task has been awaited below.
        using var semaphore = new SemaphoreSlim(Math.Max(1, context.ParallelBashThreads));
        // Every task is started immediately and then waits on the semaphore, so commands beyond
        // the thread count queue in no guaranteed order.
        var tasks = commands.Select(command => Task.Run(() => RunOneAsync(command, semaphore, context, cancellationToken))).ToArray();
        var outcomes = new CommandOutcome[commands.Count];
        for (var i = 0; i < tasks.Length; i++)
        {
            // Awaiting in input order keeps outcomes aligned with commands; a
            // ToolArgumentException rethrown by RunOneAsync surfaces here and fails the call.
            outcomes[i] = await tasks[i].ConfigureAwait(false);
        }

        var sections = new string[commands.Count];
        for (var i = 0; i < commands.Count; i++)
        {
            // Each section header is the 1-based position followed by the command text, and the
            // status is added after a blank line when present.
            var section = $"[{i + 1}] {commands[i].Command}\n{outcomes[i].Text}";
            if (outcomes[i].Status is not null)
            {
                section += "\n\n" + outcomes[i].Status;
            }

            sections[i] = section;
        }

        var combined = ShellCommand.TruncateTailWithNotice(string.Join("\n\n", sections));
        // One failed command marks the whole result as an error, but the output still contains
        // every section.
        return outcomes.Any(outcome => outcome.IsError)
            ? ToolExecutionResult.Error(combined)
            : ToolExecutionResult.Text(combined);
    }

    /// <summary>
    /// Wraps one command run with semaphore acquisition and maps exceptions to outcomes, so one
    /// command's failure does not affect the others.
    /// </summary>
    private static async Task<CommandOutcome> RunOneAsync(
        (string Command, int? Timeout) command,
        SemaphoreSlim semaphore,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        try
        {
            // The wait happens before the inner try, so a cancellation while waiting never
            // releases a slot it did not acquire.
            await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return await ShellCommand.RunAsync(command.Command, command.Timeout, context, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                semaphore.Release();
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation of the caller's token counts as aborted; any other
            // OperationCanceledException falls through to the general catch below.
            return new CommandOutcome(string.Empty, "Command aborted", IsError: true);
        }
        catch (ToolArgumentException)
        {
            // Argument errors are rethrown so they reject the whole call rather than a single
            // section.
            throw;
        }
        catch (Exception ex)
        {
            // Backstop for anything escaping per command — one bad command fails only its own section.
            return new CommandOutcome(ex.Message, null, IsError: true);
        }
    }

    /// <summary>
    /// Returns null when timeout is absent or JSON null. A non-integer number such as 2.5 fails
    /// TryGetInt32 and is rejected, and range errors from ValidateTimeout are prefixed with the
    /// 1-based item index.
    /// </summary>
    private static int? ReadTimeout(JsonElement item, int index)
    {
        if (!item.TryGetProperty("timeout", out var element) || element.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        if (element.ValueKind != JsonValueKind.Number || !element.TryGetInt32(out var timeout))
        {
            throw new ToolArgumentException($"Invalid arguments for tool parallel_bash: commands[{index}].timeout must be a number");
        }

        try
        {
            ShellCommand.ValidateTimeout(timeout);
        }
        catch (ToolArgumentException ex)
        {
            throw new ToolArgumentException($"commands[{index}]: {ex.Message}");
        }

        return timeout;
    }
}
