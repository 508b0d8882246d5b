namespace Agent.Services.AgentBackends.DeepSeekHarness;

/// <summary>
/// Thrown when the dsh runtime process closes. Carries the process exit code
/// and the tail of its stderr output.
/// </summary>
public class DshTransportClosedException : Exception
{
    public int ExitCode { get; }
    public string? StderrTail { get; }

    public DshTransportClosedException(int exitCode, string? stderrTail, Exception? innerException = null)
        : base(ComposeMessage(exitCode, stderrTail), innerException)
    {
        ExitCode = exitCode;
        StderrTail = stderrTail;
    }

    private static string ComposeMessage(int exitCode, string? stderrTail)
    {
        // For example, exit code 1 with tail "boom" gives "dsh runtime process closed (exit code
        // 1). stderr tail: boom".
        var message = $"dsh runtime process closed (exit code {exitCode})";
        if (!string.IsNullOrWhiteSpace(stderrTail))
        {
            message += ". stderr tail: " + stderrTail;
        }
        return message;
    }
}
