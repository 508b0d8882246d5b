/*
 * An immutable record of one truncation pass. It holds the kept content, whether the text was cut
 * and by which limit, line and byte counts before and after, flags for a partial last line and an
 * over-limit first line, and the line and byte limits that applied. Every value is supplied
 * through the constructor and exposed through read-only properties, so a result cannot change
 * after it is built.
 */
namespace MiniAgent.Tools;

internal sealed class TruncationResult
{
    public TruncationResult(
        string content,
        bool truncated,
        TruncationLimit truncatedBy,
        int totalLines,
        int totalBytes,
        int outputLines,
        int outputBytes,
        bool lastLinePartial,
        bool firstLineExceedsLimit,
        int maxLines,
        int maxBytes)
    {
        Content = content;
        Truncated = truncated;
        TruncatedBy = truncatedBy;
        TotalLines = totalLines;
        TotalBytes = totalBytes;
        OutputLines = outputLines;
        OutputBytes = outputBytes;
        LastLinePartial = lastLinePartial;
        FirstLineExceedsLimit = firstLineExceedsLimit;
        MaxLines = maxLines;
        MaxBytes = maxBytes;
    }

    public string Content { get; }

    public bool Truncated { get; }

    public TruncationLimit TruncatedBy { get; }

    public int TotalLines { get; }

    public int TotalBytes { get; }

    public int OutputLines { get; }

    public int OutputBytes { get; }

    public bool LastLinePartial { get; }

    public bool FirstLineExceedsLimit { get; }

    public int MaxLines { get; }

    public int MaxBytes { get; }
}
