/*
 * Implements the read tool. The file is read whole, a leading BOM is dropped and CRLF is
 * normalised to LF. The requested slice of lines is then capped by OutputTruncator.TruncateHead.
 * Any note appended at the end gives the offset to continue from, whether the cap or the caller's
 * limit stopped the read.
 */
using System.Text.Json;

namespace MiniAgent.Tools;

/// <summary>
/// Returns a text file's lines, from an optional 1-based offset and up to a line limit, capped at
/// 2000 lines or 50KB with a notice saying how to read on.
/// </summary>
public sealed class ReadTool : AgentToolBase
{
    private const int MaxLines = 2000;
    private const int MaxBytes = 51200;

    public ReadTool()
        : base(
            "read",
            "Read the contents of a file. Output is truncated to 2000 lines or 50KB (whichever is hit first). Use offset/limit for large files; when you need the full file, continue with offset until complete.",
            "Read file contents",
            new[] { "Use read to examine files instead of cat or sed." },
            ToolSchemas.Parse("""
                {"type":"object","properties":{"path":{"type":"string","description":"Path to the file to read (relative or absolute)"},"offset":{"type":"number","description":"Line number to start reading from (1-indexed)"},"limit":{"type":"number","description":"Maximum number of lines to read"}},"required":["path"]}
                """),
            true)
    {
    }

    protected override async Task<ToolExecutionResult> ExecuteCoreAsync(
        JsonElement args,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        var path = ToolArgumentReader.RequiredString(args, Name, "path");
        var offset = ToolArgumentReader.OptionalInt(args, "offset");
        var limit = ToolArgumentReader.OptionalInt(args, "limit");
        var filePath = ToolPaths.Resolve(path, context.WorkingDirectory);
        if (Directory.Exists(filePath))
        {
            throw new ToolArgumentException("Is a directory: " + filePath);
        }
        if (!File.Exists(filePath))
        {
            throw new ToolArgumentException("File not found: " + filePath);
        }

        var text = await File.ReadAllTextAsync(filePath, cancellationToken).ConfigureAwait(false);
        // A trailing newline leaves an empty last element, so "a\nb\n" counts as 3 lines.
        var lines = text.TrimStart('\uFEFF').Replace("\r\n", "\n").Split('\n');
        // Offsets below 1 are treated as 1.
        var startLine = Math.Max(1, offset ?? 1);
        if (startLine > lines.Length)
        {
            throw new ToolArgumentException($"Offset {startLine} is beyond end of file ({lines.Length} lines total)");
        }

        // A missing, zero or negative limit reads to the end of the file.
        var count = limit is > 0 ? Math.Min(limit.Value, lines.Length - startLine + 1) : lines.Length - startLine + 1;
        var selected = string.Join('\n', lines, startLine - 1, count);
        var truncation = OutputTruncator.TruncateHead(selected, MaxLines, MaxBytes);
        // A single line over 50KB yields no content. A hint to read that line with sed and head is
        // returned instead, as a normal result.
        if (truncation.FirstLineExceedsLimit)
        {
            return ToolExecutionResult.Text(
                $"[Line {startLine} is {OutputTruncator.FormatSize(System.Text.Encoding.UTF8.GetByteCount(lines[startLine - 1]))}, over the {OutputTruncator.FormatSize(MaxBytes)} limit. Use bash: sed -n '{startLine}p' {path} | head -c {MaxBytes}]");
        }

        var endLine = startLine + truncation.OutputLines - 1;
        var output = truncation.Content;
        if (truncation.Truncated)
        {
            output += $"\n\n[Showing lines {startLine}-{endLine} of {lines.Length}. Use offset={endLine + 1} to continue]";
        }
        else if (startLine + count - 1 < lines.Length)
        {
            output += $"\n\n[{lines.Length - (startLine + count - 1)} more lines in file. Use offset={startLine + count} to continue]";
        }

        return ToolExecutionResult.Text(output);
    }
}
