using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace MiniAgent.Tools;

/// <summary>
/// Runs one command with <c>bash -c</c> in the session's working directory, for the bash and
/// parallel_bash tools. Standard output and error are combined in arrival order. The child sees
/// MINI_SESSION_ID, MINI_SESSION_FILE, MINI_PROVIDER and MINI_MODEL.
/// </summary>
internal static class ShellCommand
{
    private const int MaxLines = 2000;
    private const int MaxBytes = 51200;

    /// <summary>
    /// Time left for the output pipes to drain after the process exits; a background job that
    /// keeps them open does not hold the call.
    /// </summary>
    private static readonly TimeSpan DrainTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// A non-zero exit or a timeout gives an error outcome with its status line. Cancellation kills
    /// the process tree and throws OperationCanceledException.
    /// </summary>
    public static async Task<CommandOutcome> RunAsync(string command, int? timeoutSeconds, ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo("bash")
        {
            WorkingDirectory = string.IsNullOrEmpty(context.WorkingDirectory) ? Directory.GetCurrentDirectory() : context.WorkingDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        startInfo.ArgumentList.Add("-c");
        startInfo.ArgumentList.Add(command);
        startInfo.Environment["MINI_SESSION_ID"] = context.SessionId ?? string.Empty;
        startInfo.Environment["MINI_SESSION_FILE"] = context.SessionFile ?? string.Empty;
        startInfo.Environment["MINI_PROVIDER"] = context.Provider ?? string.Empty;
        startInfo.Environment["MINI_MODEL"] = context.ModelId ?? string.Empty;

        using var process = new Process { StartInfo = startInfo };
        var output = new StringBuilder();
        process.Start();
        process.StandardInput.Close();
        var readers = Task.WhenAll(
            PumpAsync(process.StandardOutput, output),
            PumpAsync(process.StandardError, output));

        using var timeout = timeoutSeconds is > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds.Value)) : null;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout?.Token ?? CancellationToken.None);
        string? status = null;
        try
        {
            await process.WaitForExitAsync(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            Kill(process);
            cancellationToken.ThrowIfCancellationRequested();
            status = $"Command timed out after {timeoutSeconds!.Value.ToString(CultureInfo.InvariantCulture)} seconds";
        }

        await Task.WhenAny(readers, Task.Delay(DrainTimeout, CancellationToken.None)).ConfigureAwait(false);
        string text;
        lock (output)
        {
            text = output.ToString().TrimEnd('\n');
        }

        if (status is null && process.HasExited && process.ExitCode != 0)
        {
            status = $"Command exited with code {process.ExitCode.ToString(CultureInfo.InvariantCulture)}";
        }

        return new CommandOutcome(text.Length == 0 ? "(no output)" : text, status, IsError: status is not null);
    }

    /// <summary>
    /// Keeps the last 2000 lines or 50KB of command output (whichever is hit first), noting the cut.
    /// </summary>
    public static string TruncateTailWithNotice(string text)
    {
        var result = OutputTruncator.TruncateTail(text, MaxLines, MaxBytes);
        if (!result.Truncated)
        {
            return text;
        }

        var notice = result.LastLinePartial
            ? $"[Showing the last {OutputTruncator.FormatSize(result.OutputBytes)} of line {result.TotalLines}. Output truncated to the last {OutputTruncator.FormatSize(MaxBytes)}]"
            : $"[Showing lines {result.TotalLines - result.OutputLines + 1}-{result.TotalLines} of {result.TotalLines}. Output truncated to the last {(result.TruncatedBy == TruncationLimit.Lines ? MaxLines + " lines" : OutputTruncator.FormatSize(MaxBytes))}]";
        return result.Content + "\n\n" + notice;
    }

    public static void ValidateTimeout(int seconds)
    {
        if (seconds <= 0)
        {
            throw new ToolArgumentException($"timeout must be a positive number of seconds, got {seconds.ToString(CultureInfo.InvariantCulture)}");
        }
    }

    private static async Task PumpAsync(StreamReader reader, StringBuilder output)
    {
        var buffer = new char[4096];
        int read;
        while ((read = await reader.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
        {
            lock (output)
            {
                output.Append(buffer, 0, read);
            }
        }
    }

    private static void Kill(Process process)
    {
        try
        {
            process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // Already exited.
        }
    }
}
