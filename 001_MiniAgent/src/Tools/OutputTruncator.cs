using System.Globalization;
using System.Text;

namespace MiniAgent.Tools;

/// <summary>
/// Cuts tool output to a line count and a UTF-8 byte size, keeping whole lines: the head for
/// listings and files, the tail for command output (where the end matters most).
/// </summary>
internal static class OutputTruncator
{
    /// <summary>
    /// Keeps whole leading lines while both limits hold. A first line larger than maxBytes gives
    /// empty content with FirstLineExceedsLimit set.
    /// </summary>
    public static TruncationResult TruncateHead(string text, int maxLines, int maxBytes)
    {
        var lines = text.Split('\n');
        var totalBytes = Encoding.UTF8.GetByteCount(text);
        if (lines.Length <= maxLines && totalBytes <= maxBytes)
        {
            return new TruncationResult(text, false, TruncationLimit.None, lines.Length, totalBytes, lines.Length, totalBytes,
                false, false, maxLines, maxBytes);
        }

        if (Encoding.UTF8.GetByteCount(lines[0]) > maxBytes)
        {
            return new TruncationResult(string.Empty, true, TruncationLimit.Bytes, lines.Length, totalBytes, 0, 0,
                false, true, maxLines, maxBytes);
        }

        var kept = new StringBuilder();
        var bytes = 0;
        var count = 0;
        var limit = TruncationLimit.Lines;
        for (; count < lines.Length && count < maxLines; count++)
        {
            // The newline joining this line to the previous one counts too.
            var lineBytes = Encoding.UTF8.GetByteCount(lines[count]) + (count > 0 ? 1 : 0);
            if (bytes + lineBytes > maxBytes)
            {
                limit = TruncationLimit.Bytes;
                break;
            }

            if (count > 0)
            {
                kept.Append('\n');
            }
            kept.Append(lines[count]);
            bytes += lineBytes;
        }

        return new TruncationResult(kept.ToString(), true, limit, lines.Length, totalBytes, count, bytes,
            false, false, maxLines, maxBytes);
    }

    /// <summary>
    /// Keeps whole trailing lines while both limits hold. A last line larger than maxBytes keeps
    /// only its end, with LastLinePartial set.
    /// </summary>
    public static TruncationResult TruncateTail(string text, int maxLines, int maxBytes)
    {
        var lines = text.Split('\n');
        var totalBytes = Encoding.UTF8.GetByteCount(text);
        if (lines.Length <= maxLines && totalBytes <= maxBytes)
        {
            return new TruncationResult(text, false, TruncationLimit.None, lines.Length, totalBytes, lines.Length, totalBytes,
                false, false, maxLines, maxBytes);
        }

        var last = lines[^1];
        if (Encoding.UTF8.GetByteCount(last) > maxBytes)
        {
            var tail = last;
            while (Encoding.UTF8.GetByteCount(tail) > maxBytes)
            {
                tail = tail[Math.Max(1, tail.Length - maxBytes)..];
            }

            var tailBytes = Encoding.UTF8.GetByteCount(tail);
            return new TruncationResult(tail, true, TruncationLimit.Bytes, lines.Length, totalBytes, 1, tailBytes,
                true, false, maxLines, maxBytes);
        }

        var bytes = 0;
        var count = 0;
        var limit = TruncationLimit.Lines;
        for (; count < lines.Length && count < maxLines; count++)
        {
            var lineBytes = Encoding.UTF8.GetByteCount(lines[^(count + 1)]) + (count > 0 ? 1 : 0);
            if (bytes + lineBytes > maxBytes)
            {
                limit = TruncationLimit.Bytes;
                break;
            }
            bytes += lineBytes;
        }

        return new TruncationResult(string.Join('\n', lines[^count..]), true, limit, lines.Length, totalBytes, count, bytes,
            false, false, maxLines, maxBytes);
    }

    /// <summary>
    /// Cuts one line to maxChars characters, marking the cut.
    /// </summary>
    public static (string Text, bool Truncated) TruncateLine(string line, int maxChars) =>
        line.Length <= maxChars ? (line, false) : (line[..maxChars] + "... [truncated]", true);

    /// <summary>
    /// 51200 gives "50KB", 512 gives "512B", 1572864 gives "1.5MB".
    /// </summary>
    public static string FormatSize(long bytes) => bytes switch
    {
        < 1024 => bytes.ToString(CultureInfo.InvariantCulture) + "B",
        < 1024 * 1024 => (bytes / 1024.0).ToString("0.#", CultureInfo.InvariantCulture) + "KB",
        _ => (bytes / (1024.0 * 1024.0)).ToString("0.#", CultureInfo.InvariantCulture) + "MB",
    };
}
