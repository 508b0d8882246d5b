// Stand-in for the GitignoreParserNet package (not served by the NuGet feed): only the member its
// callers use. Turns .gitignore text into regexes matched against "/" + path (directories with a
// trailing '/').
using System.Text;
using System.Text.RegularExpressions;

namespace GitignoreParserNet;

public static class GitignoreParser
{
    /// <summary>
    /// Parses .gitignore content. positives are the ignore patterns, negatives the '!' re-include
    /// patterns; each comes as one merged regex plus one regex per pattern. An empty list gives a
    /// regex that never matches.
    /// </summary>
    public static ((Regex Merged, Regex[] Individual) positives, (Regex Merged, Regex[] Individual) negatives) Parse(
        string content, bool compileRegex)
    {
        var options = RegexOptions.CultureInvariant | (compileRegex ? RegexOptions.Compiled : RegexOptions.None);
        var positives = new List<string>();
        var negatives = new List<string>();
        foreach (var raw in content.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            // Trailing spaces are dropped unless escaped with a backslash.
            var end = line.Length;
            while (end > 0 && line[end - 1] == ' ' && !(end > 1 && line[end - 2] == '\\'))
            {
                end--;
            }
            line = line[..end].TrimStart();
            if (line.Length == 0 || line[0] == '#')
            {
                continue;
            }

            var target = positives;
            if (line[0] == '!')
            {
                target = negatives;
                line = line[1..];
            }
            else if (line.StartsWith("\\!", StringComparison.Ordinal) || line.StartsWith("\\#", StringComparison.Ordinal))
            {
                line = line[1..];
            }

            if (line.Length > 0 && line != "/")
            {
                target.Add(ToRegex(line));
            }
        }

        return (Build(positives, options), Build(negatives, options));
    }

    private static (Regex Merged, Regex[] Individual) Build(List<string> patterns, RegexOptions options)
    {
        if (patterns.Count == 0)
        {
            return (new Regex("(?!)", options), []);
        }

        var merged = new Regex(string.Join("|", patterns.Select(p => "(?:" + p + ")")), options);
        return (merged, patterns.Select(p => new Regex(p, options)).ToArray());
    }

    private static string ToRegex(string pattern)
    {
        var directoryOnly = pattern.EndsWith('/');
        pattern = pattern.TrimEnd('/');
        // A '/' at the start or in the middle anchors the pattern at the .gitignore's directory.
        var anchored = pattern.Contains('/');
        pattern = pattern.TrimStart('/');

        var builder = new StringBuilder(anchored ? @"^\/" : @"\/");
        var i = 0;
        while (i < pattern.Length)
        {
            var ch = pattern[i];
            if (ch == '*' && i + 1 < pattern.Length && pattern[i + 1] == '*'
                && (i == 0 || pattern[i - 1] == '/'))
            {
                if (i + 2 == pattern.Length)
                {
                    // Trailing "**": everything inside.
                    builder.Append(".*");
                    i += 2;
                    continue;
                }
                if (pattern[i + 2] == '/')
                {
                    // "**/": zero or more directories.
                    builder.Append(@"(?:.*\/)?");
                    i += 3;
                    continue;
                }
            }

            switch (ch)
            {
                case '*':
                    builder.Append(@"[^\/]*");
                    break;
                case '?':
                    builder.Append(@"[^\/]");
                    break;
                case '[':
                    var close = i + 2 < pattern.Length ? pattern.IndexOf(']', i + 2) : -1;
                    if (close < 0)
                    {
                        builder.Append(@"\[");
                        break;
                    }
                    var set = pattern[(i + 1)..close];
                    if (set.StartsWith('!'))
                    {
                        set = "^" + set[1..];
                    }
                    builder.Append('[').Append(set.Replace(@"\", @"\\")).Append(']');
                    i = close;
                    break;
                case '\\' when i + 1 < pattern.Length:
                    builder.Append(Regex.Escape(pattern[i + 1].ToString()));
                    i++;
                    break;
                case '/':
                    builder.Append(@"\/");
                    break;
                default:
                    builder.Append(Regex.Escape(ch.ToString()));
                    break;
            }
            i++;
        }

        // A directory-only pattern needs the trailing '/' of a directory (or a path below it).
        builder.Append(directoryOnly ? @"\/" : @"(?:$|\/)");
        return builder.ToString();
    }
}
