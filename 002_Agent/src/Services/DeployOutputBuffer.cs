namespace Agent.Services;

/// <summary>
/// Buffer for deployment output with timestamp tracking.
/// Buffers output until explicitly cleared, so the complete history can be read.
/// </summary>
internal class DeployOutputBuffer
{
    private readonly System.Text.StringBuilder _outputBuffer = new();
    /// <summary>
    /// Set at construction or by callers only; AppendLine and Clear leave it unchanged.
    /// </summary>
    public DateTime LastUpdate { get; set; } = DateTime.UtcNow;

    public void AppendLine(string line)
    {
        _outputBuffer.AppendLine(line);
    }

    public string GetBufferedOutput()
    {
        // Returns everything appended since the last Clear, so repeated reads return the same
        // text.
        return _outputBuffer.ToString();
    }

    public void Clear()
    {
        _outputBuffer.Clear();
    }
}
