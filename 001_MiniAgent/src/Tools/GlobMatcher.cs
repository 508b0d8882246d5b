using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;

namespace MiniAgent.Tools;

/// <summary>
/// Glob pattern matcher backed by <see cref="Regex"/>, anchored and culture-invariant so it
/// needs no external dependency. Syntax: '*' and '?' match anything within one path segment,
/// '**' matches zero or more complete segments, anything else is a literal.
/// </summary>
internal static class GlobMatcher
{
    /// <summary>
    /// Compiled regexes are cached per pattern for the process lifetime, with no eviction.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Regex> Cache = new(StringComparer.Ordinal);

    /// <summary>
    /// A pattern without '/' matches the file name at any depth;
    /// a pattern with '/' matches the relative path. A leading '/' anchors at the search root,
    /// and a '/'-pattern not already starting with '**/' may match at any depth.
    /// </summary>
    public static bool Matches(string pattern, string relativePath)
    {
        var rooted = relativePath.Replace('\\', '/').TrimStart('/');
        // With no '/' LastIndexOf is -1, so the whole path is the basename.
        var basename = rooted[(rooted.LastIndexOf('/') + 1)..];

        if (pattern.IndexOf('/') < 0)
        {
            return Compile(pattern).IsMatch(basename);
        }

        var anchored = pattern.StartsWith('/');
        var compiled = anchored ? pattern.TrimStart('/') : pattern;
        if (!anchored && compiled != "**" && !compiled.StartsWith("**/", StringComparison.Ordinal))
        {
            compiled = "**/" + compiled;
        }

        return Compile(compiled).IsMatch(rooted);
    }

    private static Regex Compile(string pattern)
    {
        return Cache.GetOrAdd(pattern, compiled =>
        {
            // The '^' and final '$' anchor the whole path, so "*.ts" does not match "a.tsx".
            var builder = new StringBuilder(@"^");
            var segments = compiled.Split('/');
            for (var i = 0; i < segments.Length; i++)
            {
                var segment = segments[i];
                if (segment == "**")
                {
                    // Zero segments at the end ('dir/**'), or zero-or-more directories elsewhere; a
                    // lone '**' is a final segment and so falls under the first branch.
                    builder.Append(i == segments.Length - 1 ? ".*" : @"(?:.*/)?");
                    continue;
                }

                foreach (var ch in segment)
                {
                    switch (ch)
                    {
                        case '*':
                            builder.Append(@"[^/]*");
                            break;
                        case '?':
                            builder.Append(@"[^/]");
                            break;
                        default:
                            // Characters are escaped one at a time so regex metacharacters in file
                            // names stay literal.
                            builder.Append(Regex.Escape(ch.ToString()));
                            break;
                    }
                }

                // A '**' segment skips this separator via continue; its regex already includes
                // one.
                if (i < segments.Length - 1)
                {
                    builder.Append('/');
                }
            }

            builder.Append('$');
            return new Regex(builder.ToString(), RegexOptions.Compiled | RegexOptions.CultureInvariant);
        });
    }
}
