/*
 * Implements the grep tool, which searches one file or a directory tree for lines matching a regex
 * or a literal string and returns them in file order. A directory is walked with .gitignore
 * filtering and an optional glob, and the files are batched into chunks of up to 64. Each chunk is
 * scanned either sequentially or in parallel, depending on the context's parallelism setting.
 * Results are always consumed in enumeration order through one local Consume function, which owns
 * the match count and stops at the limit. The joined output is then capped at 51200 and followed
 * by bracketed notices for every limit that was hit.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MiniAgent.Tools;

public sealed class GrepTool : AgentToolBase
{
    /// <summary>
    /// Used when the caller passes no limit; the same number appears in the tool description text.
    /// </summary>
    private const int DefaultLimit = 100;
    /// <summary>
    /// Number of files buffered before each scan batch; it bounds how much work a parallel batch
    /// does before results are consumed and the match cap is checked.
    /// </summary>
    private const int ChunkSize = 64;

    /// <summary>
    /// Passes the tool name, the long and short descriptions, an empty guideline list, the JSON
    /// schema in which only pattern is required, and a true flag to the base class.
    /// </summary>
    public GrepTool()
        : base(
            "grep",
            "Search file contents for a pattern. Returns matching lines with file paths and line numbers. Respects .gitignore. Output is truncated to 100 matches or 50KB (whichever is hit first). Long lines are truncated to 500 chars.",
            "Search file contents for patterns (respects .gitignore)",
            Array.Empty<string>(),
            ToolSchemas.Parse("""
                {"type":"object","properties":{"pattern":{"type":"string","description":"Search pattern (regex or literal string)"},"path":{"type":"string","description":"Directory or file to search (default: current directory)"},"glob":{"type":"string","description":"Filter files by glob pattern, e.g. '*.ts' or '**/*.spec.ts'"},"ignoreCase":{"type":"boolean","description":"Case-insensitive search (default: false)"},"literal":{"type":"boolean","description":"Treat pattern as literal string instead of regex (default: false)"},"context":{"type":"number","description":"Number of lines to show before and after each match (default: 0)"},"limit":{"type":"number","description":"Maximum number of matches to return (default: 100)"}},"required":["pattern"]}
                """),
            true)
    {
    }

    /// <summary>
    /// Test hook: invoked with the absolute path of each file as its search begins. Lets a test observe
    /// whether a search finished before its call returned (it must not be used to influence behavior).
    /// </summary>
    internal Action<string>? FileScanStartedHook { get; set; }

    /// <summary>
    /// Resolves the per-call parallelism. A configured positive value is used as given; null defaults to half the
    /// logical cores clamped to 2..8 — concurrency pays little beyond that and the search is largely I/O-bound.
    /// </summary>
    internal static int ResolveMaxParallelism(int? configured) =>
        configured is { } parallelism ? Math.Max(1, parallelism) : Math.Clamp(Environment.ProcessorCount / 2, 2, 8);

    /// <summary>
    /// Parses the arguments, builds a per-line matcher, scans either a single file or a chunked
    /// directory walk, and formats the collected lines with notices; a missing path or an invalid
    /// regex raises ToolArgumentException.
    /// </summary>
    protected override async Task<ToolExecutionResult> ExecuteCoreAsync(
        JsonElement args,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        var pattern = ToolArgumentReader.RequiredString(args, Name, "pattern");
        var path = ToolArgumentReader.OptionalString(args, "path");
        var glob = ToolArgumentReader.OptionalString(args, "glob");
        var ignoreCase = ToolArgumentReader.OptionalBool(args, "ignoreCase") ?? false;
        var literal = ToolArgumentReader.OptionalBool(args, "literal") ?? false;
        // Context lines are clamped to zero or more: a missing, zero or negative value such as -3
        // all yield 0.
        var contextLines = ToolArgumentReader.OptionalInt(args, "context") is { } c && c > 0 ? c : 0;
        // The limit is at least 1, so limit=0 or limit=-5 becomes 1 and the scan can still stop
        // early.
        var effectiveLimit = Math.Max(1, ToolArgumentReader.OptionalInt(args, "limit") ?? DefaultLimit);

        GrepLineMatcher matcher;
        if (literal)
        {
            var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // Literal mode does a plain ordinal substring test, so regex metacharacters in the
            // pattern have no special meaning here.
            matcher = line => line.IndexOf(pattern, comparison) >= 0;
        }
        else
        {
            // Validate the pattern once; the timeout bounds catastrophic backtracking.
            Regex regex;
            try
            {
                regex = new Regex(
                    pattern,
                    (ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None)
                        | RegexOptions.CultureInvariant
                        | RegexOptions.Compiled,
                    TimeSpan.FromSeconds(5));
            }
            catch (ArgumentException ex)
            {
                // A malformed regex is reported as an argument error before any file I/O starts.
                throw new ToolArgumentException(ex.Message);
            }

            // The compiled regex's IsMatch serves as the matcher, so every file shares one Regex
            // instance.
            matcher = regex.IsMatch;
        }

        // A null or empty path searches the working directory.
        var inputPath = string.IsNullOrEmpty(path) ? "." : path!;
        var searchPath = ToolPaths.Resolve(inputPath, context.WorkingDirectory);
        // A value of 1 selects the sequential branch in ConsumeAndContinueAsync; any other value
        // is passed as MaxDegreeOfParallelism.
        var dop = context.SearchMaxParallelism;
        // The scanner also receives the effective limit, but the overall cap across files is
        // enforced by Consume.
        var scanner = new GrepFileScanner(matcher, contextLines, effectiveLimit);

        var outputLines = new List<string>();
        var linesTruncated = false;
        var matchCount = 0;
        var matchLimitReached = false;

        // Each group counts as one match, together with its lines. Example with limit 3: file A
        // returns 2 groups and file B returns 2 groups. After A the count is 2, B's first group
        // makes it 3 and sets the flag, and B's second group is dropped.
        void Consume(List<GrepMatchGroup>? fileMatches)
        {
            // Stop once the match cap is reached.
            if (fileMatches is null || matchLimitReached)
            {
                return;
            }

            foreach (var fileMatch in fileMatches)
            {
                matchCount++;
                foreach (var (line, wasTruncated) in fileMatch.Lines)
                {
                    // The flag is sticky, so a single truncated line anywhere adds the
                    // line-truncation notice.
                    if (wasTruncated)
                    {
                        linesTruncated = true;
                    }

                    outputLines.Add(line);
                }

                if (matchCount >= effectiveLimit)
                {
                    matchLimitReached = true;
                    return; // groups are appended in file order, so everything not emitted so far sorts later anyway
                }
            }
        }

        // Single-file search: no parallelism, but still observable via the hook before the search runs.
        if (File.Exists(searchPath))
        {
            var fileName = Path.GetFileName(searchPath);
            // For a single file the glob is tested against the bare file name, not a relative
            // path.
            if (glob is not null && !GlobMatcher.Matches(glob, fileName))
            {
                return ToolExecutionResult.Text("No matches found");
            }

            FileScanStartedHook?.Invoke(searchPath);
            // The file name stands in for the relative path in the scanner's output for this case.
            Consume(scanner.Scan(searchPath, fileName, cancellationToken));
        }
        else if (Directory.Exists(searchPath))
        {
            // Ignore rules are rooted at the search directory itself.
            var ignoreFilter = GitIgnoreFilter.ForSearchRoot(searchPath);
            var chunk = new List<(string AbsolutePath, string RelativePath)>(ChunkSize);
            var cancelled = false;

            // DOP == 1 degenerates to a plain sequential loop, so single-core settings pay no
            // Parallel.ForEachAsync overhead.
            foreach (var (relativePath, isDirectory) in DirectorySearch.Enumerate(searchPath, ignoreFilter, cancellationToken, context.SearchCache))
            {
                if (isDirectory)
                {
                    continue;
                }

                if (glob is not null && !GlobMatcher.Matches(glob, relativePath))
                {
                    continue;
                }

                // The absolute path uses the OS separator for I/O, while the relative path keeps
                // '/' for glob matching and display.
                chunk.Add((Path.Combine(searchPath, relativePath.Replace('/', Path.DirectorySeparatorChar)), relativePath));
                if (chunk.Count < ChunkSize)
                {
                    continue;
                }

                // A false result means the match cap was hit, so enumeration stops and no further
                // files are listed or scanned.
                if (!await ConsumeAndContinueAsync(chunk).ConfigureAwait(false))
                {
                    cancelled = true;
                    break;
                }

                // The list is reused for the next batch only after its results have been fully
                // consumed.
                chunk.Clear();
            }

            // Flushes the partial last batch; for example, 150 files produce two full chunks of 64
            // followed by a tail of 22.
            if (!cancelled && chunk.Count > 0)
            {
                await ConsumeAndContinueAsync(chunk).ConfigureAwait(false);
            }

            // Scans the chunk and consumes its results in chunk order; returns false once the match cap is reached.
            async Task<bool> ConsumeAndContinueAsync(List<(string AbsolutePath, string RelativePath)> chunk)
            {
                if (dop == 1)
                {
                    for (var i = 0; i < chunk.Count; i++)
                    {
                        // In sequential mode cancellation is checked before each file, not only
                        // inside the scan.
                        cancellationToken.ThrowIfCancellationRequested();
                        var chunkEntry = chunk[i];
                        FileScanStartedHook?.Invoke(chunkEntry.AbsolutePath);
                        Consume(scanner.Scan(chunkEntry.AbsolutePath, chunkEntry.RelativePath, cancellationToken));

                        // Stop scanning (and so doing I/O on) the rest of the chunk once the match cap is reached. Those
                        // files sort after this one, so their matches would never be emitted.
                        if (matchLimitReached)
                        {
                            return false;
                        }
                    }

                    return true;
                }

                // Results are stored by chunk index so they can be consumed in enumeration order
                // whatever the order in which the parallel scans finish.
                var results = new List<GrepMatchGroup>?[chunk.Count];
                // The whole chunk is scanned even if an early file already reaches the cap; the
                // cap is only checked afterwards, during ordered consumption. Cancellation
                // surfaces as OperationCanceledException from this await.
                await Parallel.ForEachAsync(
                    Enumerable.Range(0, chunk.Count),
                    new ParallelOptions { MaxDegreeOfParallelism = dop, CancellationToken = cancellationToken },
                    (index, token) =>
                    {
                        var chunkEntry = chunk[index];
                        FileScanStartedHook?.Invoke(chunkEntry.AbsolutePath);
                        results[index] = scanner.Scan(chunkEntry.AbsolutePath, chunkEntry.RelativePath, token);
                        // The scan itself is synchronous, so each body returns an
                        // already-completed task.
                        return ValueTask.CompletedTask;
                    }).ConfigureAwait(false);

                foreach (var group in results)
                {
                    Consume(group);
                    if (matchLimitReached)
                    {
                        return false;
                    }
                }

                return true;
            }
        }
        else
        {
            // Raised only when the resolved path is neither an existing file nor an existing
            // directory.
            throw new ToolArgumentException("Path not found: " + searchPath);
        }

        // Zero matches yields the fixed message and no notices, even if files were skipped.
        if (matchCount == 0)
        {
            return ToolExecutionResult.Text("No matches found");
        }

        // The line cap is effectively disabled with int.MaxValue, leaving 51200 as the only size
        // bound on the joined text.
        var output = OutputTruncator.TruncateHead(string.Join('\n', outputLines), int.MaxValue, 51200);
        var text = output.Content;

        var notices = new List<string>();
        if (matchLimitReached)
        {
            // Suggests doubling the limit, for example limit=100 leads to the hint limit=200.
            notices.Add($"{effectiveLimit} matches limit reached. Use limit={effectiveLimit * 2} for more, or refine pattern");
        }

        if (output.Truncated)
        {
            notices.Add($"{OutputTruncator.FormatSize(51200L)} limit reached");
        }

        if (linesTruncated)
        {
            notices.Add($"Some lines truncated to {500} chars. Use read tool to see full lines");
        }

        if (notices.Count > 0)
        {
            // Notices are joined with ". " inside one bracketed block after a blank line.
            text += "\n\n[" + string.Join(". ", notices) + "]";
        }

        return ToolExecutionResult.Text(text);
    }
}
