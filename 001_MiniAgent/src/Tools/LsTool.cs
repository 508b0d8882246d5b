/*
 * Implements the ls tool, which lists a directory's immediate children sorted case-insensitively,
 * marks directories with a trailing '/', and stops at an entry limit. Children come from the
 * context's search cache when one is present, otherwise from a direct enumeration. The joined text
 * is capped at 51200, and bracketed notices report which limits were hit.
 */
using System.IO;
using System.Text.Json;

namespace MiniAgent.Tools;

public sealed class LsTool : AgentToolBase
{
    private const int DefaultLimit = 500;

    public LsTool()
        : base(
            "ls",
            "List directory contents. Returns entries sorted alphabetically, with '/' suffix for directories. Includes dotfiles. Output is truncated to 500 entries or 50KB (whichever is hit first).",
            "List directory contents",
            Array.Empty<string>(),
            ToolSchemas.Parse("""
                {"type":"object","properties":{"path":{"type":"string","description":"Directory to list (default: current directory)"},"limit":{"type":"number","description":"Maximum number of entries to return (default: 500)"}}}
                """),
            true)
    {
    }

    protected override Task<ToolExecutionResult> ExecuteCoreAsync(
        JsonElement args,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        var path = ToolArgumentReader.OptionalString(args, "path");
        // The limit is taken as given, with no lower clamp.
        var limit = ToolArgumentReader.OptionalInt(args, "limit") ?? DefaultLimit;
        var inputPath = string.IsNullOrEmpty(path) ? "." : path!;
        var dirPath = ToolPaths.Resolve(inputPath, context.WorkingDirectory);

        // Separates the "is a file" case from the "does not exist" case in the error message.
        if (!Directory.Exists(dirPath))
        {
            throw new ToolArgumentException(File.Exists(dirPath)
                ? "Not a directory: " + dirPath
                : "Path not found: " + dirPath);
        }

        cancellationToken.ThrowIfCancellationRequested();

        IReadOnlyList<(string Name, bool IsDirectory)> names;
        try
        {
            // Falls back to direct enumeration when there is no cache or the cache returns null.
            names = context.SearchCache?.GetChildren(dirPath) ?? ChildEnumeration.Enumerate(dirPath);
        }
        catch (Exception ex)
        {
            // Enumeration errors such as denied access are reported as argument errors that carry
            // the original message.
            throw new ToolArgumentException("Cannot read directory: " + ex.Message);
        }

        var sorted = new List<(string Name, bool IsDirectory)>(names);
        // Sorting ignores case, so "b.txt" sorts between "A.txt" and "C.txt".
        sorted.Sort((left, right) => string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase));

        var results = new List<string>();
        var hasMore = false;
        foreach (var (name, isDirectory) in sorted)
        {
            // With limit 500 and 501 entries, 500 are listed and the entries-limit notice is
            // added.
            if (results.Count >= limit)
            {
                hasMore = true;
                break;
            }
            results.Add(name + (isDirectory ? "/" : string.Empty));
        }

        if (results.Count == 0)
        {
            return Task.FromResult(ToolExecutionResult.Text("(empty directory)"));
        }

        // The size cap can cut entries even when the count limit was not reached; each cap adds
        // its own notice.
        var output = OutputTruncator.TruncateHead(string.Join('\n', results), int.MaxValue, 51200);
        var text = output.Content;

        var notices = new List<string>();
        if (hasMore)
        {
            notices.Add($"{limit} entries limit reached. Use limit={limit * 2} for more");
        }

        if (output.Truncated)
        {
            notices.Add($"{OutputTruncator.FormatSize(51200L)} limit reached");
        }

        if (notices.Count > 0)
        {
            text += "\n\n[" + string.Join(". ", notices) + "]";
        }

        return Task.FromResult(ToolExecutionResult.Text(text));
    }
}
