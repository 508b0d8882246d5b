/*
 * Implements the glob tool. It resolves the search directory against the working directory and
 * walks it through DirectorySearch, using a .gitignore filter built for that root. It keeps the
 * files whose relative path matches the pattern under GlobMatcher rules and stops collecting at
 * the result limit. The joined list is then cut to 51200 bytes, and any limits hit are appended as
 * one bracketed notice.
 */
using System.Text.Json;

namespace MiniAgent.Tools;

public sealed class GlobTool : AgentToolBase
{
    private const int DefaultLimit = 1000;

    private static readonly JsonElement Schema = ToolSchemas.Parse("""
    {
        "type": "object",
        "properties": {
            "pattern": { "type": "string", "description": "Glob pattern to match files, e.g. '*.ts', '**/*.json', or 'src/**/*.spec.ts'" },
            "path": { "type": "string", "description": "Directory to search in (default: current directory)" },
            "limit": { "type": "number", "description": "Maximum number of results (default: 1000)" }
        },
        "required": ["pattern"]
    }
    """);

    public GlobTool()
        : base("glob", "Fast file pattern matching tool that returns matching file paths relative to the search directory. Supports glob patterns like '*.ts', '**/*.json', 'src/**/*.spec.ts'. Respects .gitignore. Output is truncated to 1000 results or 50KB (whichever is hit first).", "Find files by glob pattern (respects .gitignore)", Array.Empty<string>(), Schema, isReadOnly: true)
    {
    }

    protected override Task<ToolExecutionResult> ExecuteCoreAsync(JsonElement args, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        var pattern = ToolArgumentReader.RequiredString(args, Name, "pattern");
        var rawPath = ToolArgumentReader.OptionalString(args, "path");
        // A zero or negative limit is not rejected; the check runs after each add, so the first
        // match is still kept and the limit notice appears.
        var limit = ToolArgumentReader.OptionalInt(args, "limit") ?? DefaultLimit;

        var searchPath = ToolPaths.Resolve(string.IsNullOrEmpty(rawPath) ? "." : rawPath!, context.WorkingDirectory);
        // A file path is rejected before the existence check, so it gets the more specific "Not a
        // directory" message.
        if (File.Exists(searchPath))
        {
            throw new ToolArgumentException($"Not a directory: {searchPath}");
        }
        if (!Directory.Exists(searchPath))
        {
            throw new ToolArgumentException($"Path not found: {searchPath}");
        }

        var filter = GitIgnoreFilter.ForSearchRoot(searchPath);
        var results = new List<string>();
        var limitReached = false;
        foreach (var (relativeFile, isDirectory) in DirectorySearch.Enumerate(searchPath, filter, cancellationToken, context.SearchCache))
        {
            // Directory entries are never reported; a pattern without '/' is tested against the
            // file name only, one with '/' against the whole relative path.
            if (isDirectory || !GlobMatcher.Matches(pattern, relativeFile))
            {
                continue;
            }

            results.Add(relativeFile);
            if (results.Count >= limit)
            {
                limitReached = true;
                break;
            }
        }

        if (results.Count == 0)
        {
            return Task.FromResult(ToolExecutionResult.Text("No files found matching pattern"));
        }

        // Byte truncation runs after the result limit, so both notices can appear together.
        var byteTruncated = OutputTruncator.TruncateHead(string.Join('\n', results), int.MaxValue, 51200);
        var output = byteTruncated.Content;
        var notices = new List<string>();
        if (limitReached)
        {
            // Example: with limit 1000 the notice suggests limit=2000.
            notices.Add($"{limit} results limit reached. Use limit={limit * 2} for more, or refine pattern");
        }
        if (byteTruncated.Truncated)
        {
            notices.Add($"{OutputTruncator.FormatSize(51200L)} limit reached");
        }

        if (notices.Count > 0)
        {
            output += "\n\n[" + string.Join(". ", notices) + "]";
        }

        return Task.FromResult(ToolExecutionResult.Text(output));
    }
}
