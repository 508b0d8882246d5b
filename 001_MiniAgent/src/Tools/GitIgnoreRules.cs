/*
 * Turns a .gitignore path into its parsed deny and accept rules, reusing the cached parse while
 * the file's write time and size are unchanged, and counts each lookup of an existing file as a
 * hit or a miss. A missing file drops its cache entry and yields null. A read or parse failure
 * also yields null without storing anything, so the next call tries to parse again.
 */
using GitignoreParserNet;
using System.Collections.Concurrent;

namespace MiniAgent.Tools;

/// <summary>
/// Process-lifetime cache of parsed .gitignore rule sets, keyed by full path and invalidated by
/// LastWriteTimeUtc+Length. Entries are bounded by the number of distinct .gitignore files
/// — no eviction is performed.
/// </summary>
internal static class GitIgnoreRules
{
    internal static class Statistics
    {
        private static long _hits;
        private static long _misses;

        public static long Hits => Interlocked.Read(ref _hits);
        public static long Misses => Interlocked.Read(ref _misses);

        /// <summary>
        /// Only the counters are zeroed; cached entries stay, so later lookups can still count as
        /// hits.
        /// </summary>
        public static void Reset()
        {
            Interlocked.Exchange(ref _hits, 0);
            Interlocked.Exchange(ref _misses, 0);
        }

        public static void RecordHit() => Interlocked.Increment(ref _hits);
        public static void RecordMiss() => Interlocked.Increment(ref _misses);
    }

    private sealed record CachedRules(long MtimeTicks, long Length, ParsedRules? Rules);

    private static readonly ConcurrentDictionary<string, CachedRules> Cache = new(StringComparer.Ordinal);

    public static ParsedRules? GetOrParse(string path)
    {
        var full = Path.GetFullPath(path);
        var info = new FileInfo(full);
        if (!info.Exists)
        {
            Cache.TryRemove(full, out _);
            return null;
        }

        // A hit needs both the stored write-time ticks and the stored byte length to equal the
        // current ones; a change to either forces a reparse.
        if (Cache.TryGetValue(full, out var cached) && cached.MtimeTicks == info.LastWriteTimeUtc.Ticks && cached.Length == info.Length)
        {
            Statistics.RecordHit();
            return cached.Rules;
        }

        Statistics.RecordMiss();
        try
        {
            // Each returned tuple holds a single regex in Item1 and an array of per-rule regexes
            // in Item2, which become Deny/DenyIndividual and Accept/AcceptIndividual.
            var (deny, accept) = GitignoreParser.Parse(File.ReadAllText(full), false);
            var rules = new ParsedRules(deny.Item1, deny.Item2, accept.Item1, accept.Item2);
            Cache[full] = new CachedRules(info.LastWriteTimeUtc.Ticks, info.Length, rules);
            return rules;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
