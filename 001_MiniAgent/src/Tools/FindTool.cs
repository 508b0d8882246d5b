/*
 * Implements the find tool. DirectorySearch walks the search directory in name order, skipping
 * entries that .gitignore excludes and reusing the session's directory cache. Each relative path
 * is tested against the glob, and matches are collected up to the limit. The joined list is then
 * capped at 50KB, and a bracketed note at the end tells the model which cap was hit.
 */
using System.Text.Json;

namespace MiniAgent.Tools;

/// <summary>
/// Finds files and directories whose path matches a glob pattern (directories listed with a
/// trailing '/'), respecting .gitignore.
/// </summary>
public sealed class FindTool : AgentToolBase
{
    private const int DefaultLimit = 1000;

    public FindTool()
        : base(
            "find",
            "Search for files and directories by glob pattern. Returns matching paths relative to the search directory, directories with a trailing '/'. Respects .gitignore. Output is truncated to 1000 results or 50KB (whichever is hit first).",
            "Find files by glob pattern (respects .gitignore)",
            Array.Empty<string>(),
            ToolSchemas.Parse("""
                {"type":"object","properties":{"pattern":{"type":"string","description":"Glob pattern to match, e.g. '*.ts', '**/*.json', or 'src/**/*.spec.ts'"},"path":{"type":"string","description":"Directory to search in (default: current directory)"},"limit":{"type":"number","description":"Maximum number of results (default: 1000)"}},"required":["pattern"]}
                """),
            true)
    {
    }

    protected override Task<ToolExecutionResult> ExecuteCoreAsync(
        JsonElement args,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        var pattern = ToolArgumentReader.RequiredString(args, Name, "pattern");
        var rawPath = ToolArgumentReader.OptionalString(args, "path");
        // A zero or negative limit becomes 1, so at least one result is always allowed.
        var limit = Math.Max(1, ToolArgumentReader.OptionalInt(args, "limit") ?? DefaultLimit);
        // A missing or empty path searches the working directory.
        var searchPath = ToolPaths.Resolve(string.IsNullOrEmpty(rawPath) ? "." : rawPath!, context.WorkingDirectory);
        if (!Directory.Exists(searchPath))
        {
            throw new ToolArgumentException((File.Exists(searchPath) ? "Not a directory: " : "Path not found: ") + searchPath);
        }

        var results = new List<string>();
        var limitReached = false;
        // Paths arrive '/'-separated and relative to searchPath, and the glob is matched against
        // that form. The trailing '/' for directories is added only to the output.
        foreach (var (relativePath, isDirectory) in DirectorySearch.Enumerate(searchPath, GitIgnoreFilter.ForSearchRoot(searchPath), cancellationToken, context.SearchCache))
        {
            if (!GlobMatcher.Matches(pattern, relativePath))
            {
                continue;
            }

            // The walk stops at the first match beyond the limit. So the notice appears only when
            // at least limit + 1 matches exist; exactly limit matches give no notice.
            if (results.Count >= limit)
            {
                limitReached = true;
                break;
            }

            results.Add(relativePath + (isDirectory ? "/" : string.Empty));
        }

        if (results.Count == 0)
        {
            return Task.FromResult(ToolExecutionResult.Text("No files found matching pattern"));
        }

        // Passing int.MaxValue lines leaves only the 51200-byte cap in force.
        var output = OutputTruncator.TruncateHead(string.Join('\n', results), int.MaxValue, 51200);
        var notices = new List<string>();
        if (limitReached)
        {
            // With the default limit this reads "1000 results limit reached. Use limit=2000 for
            // more, or refine pattern".
            notices.Add($"{limit} results limit reached. Use limit={limit * 2} for more, or refine pattern");
        }
        if (output.Truncated)
        {
            notices.Add($"{OutputTruncator.FormatSize(51200L)} limit reached");
        }

        var text = output.Content + (notices.Count > 0 ? "\n\n[" + string.Join(". ", notices) + "]" : string.Empty);
        return Task.FromResult(ToolExecutionResult.Text(text));
    }
}
