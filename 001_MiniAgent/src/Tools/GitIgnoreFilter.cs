using GitignoreParserNet;
using System.Text.RegularExpressions;
using MiniAgent.Context;

namespace MiniAgent.Tools;

/// <summary>
/// Evaluates .gitignore rules for a search operation: one rule set per .gitignore file, from the
/// enclosing directories of the search root downward, parsed by GitignoreParserNet. Parsed files
/// are cached by GitIgnoreRules.
/// </summary>
internal sealed class GitIgnoreFilter
{
    /// <summary>
    /// Rules of one .gitignore plus how to translate a search-root-relative path into the path that
    /// file's rules expect.
    /// </summary>
    private sealed class RuleSet
    {
        public RuleSet(string prefix, bool belowSearchRoot, Regex deny, Regex[] denyIndividual,
            Regex accept, Regex[] acceptIndividual)
        {
            Prefix = prefix;
            BelowSearchRoot = belowSearchRoot;
            Deny = deny;
            DenyIndividual = denyIndividual;
            Accept = accept;
            AcceptIndividual = acceptIndividual;
        }

        private string Prefix { get; }
        private bool BelowSearchRoot { get; }
        public Regex Deny { get; }
        public Regex[] DenyIndividual { get; }
        public Regex Accept { get; }
        public Regex[] AcceptIndividual { get; }

        /// <summary>
        /// Ancestor files get the search root's offset prepended (prefix "src", candidate "a.cs"
        /// gives "src/a.cs"); nested files strip their own directory and return null for paths
        /// outside it.
        /// </summary>
        public string? Scope(string candidate)
        {
            // An empty prefix means the .gitignore sits at the search root, so paths already line
            // up.
            if (Prefix.Length == 0)
            {
                return candidate;
            }

            if (!BelowSearchRoot)
            {
                return Prefix + "/" + candidate;
            }

            // Comparing against Prefix + "/" keeps "srcx/a" from being treated as inside "src".
            return candidate.StartsWith(Prefix + "/", StringComparison.Ordinal)
                ? candidate[(Prefix.Length + 1)..]
                : null;
        }
    }

    private readonly List<RuleSet> _rules;
    private readonly string _root;

    private GitIgnoreFilter(List<RuleSet> rules, string root)
    {
        _rules = rules;
        _root = root;
    }

    /// <summary>
    /// Collects the rule sets of the search root and its enclosing directories; rules nested below
    /// the search root are added during traversal.
    /// </summary>
    public static GitIgnoreFilter ForSearchRoot(string searchRoot)
    {
        var root = Path.GetFullPath(searchRoot);
        var rules = new List<RuleSet>();
        var ancestors = RepositoryWalk.Upward(root);

        // Walks from the outermost ancestor inward so deeper files come later in the list and win
        // in IsIgnored.
        for (var i = ancestors.Count - 1; i >= 0; i--)
        {
            // The file lives at ancestors[i]; its own rules match descendants below that directory.
            var depth = i;
            // For ancestor "/repo" and root "/repo/src/lib" the prefix is "src/lib"; backslashes
            // become '/' to match gitignore syntax.
            var prefix = depth == 0 ? string.Empty : Path.GetRelativePath(ancestors[depth], root).Replace('\\', '/');
            AddRuleSet(rules, Path.Combine(ancestors[depth], ".gitignore"), prefix, belowSearchRoot: false);
        }

        return new GitIgnoreFilter(rules, root);
    }

    /// <summary>
    /// relativePath is relative to the search root; directories get a trailing slash. The last rule
    /// set that matches the path decides: the path is ignored when a deny rule matches and either no
    /// accept rule matches or the longest deny match is longer than the longest accept match.
    /// </summary>
    public bool IsIgnored(string relativePath, bool isDirectory)
    {
        // An empty path is the search root itself, which is never ignored.
        var rooted = relativePath.Replace('\\', '/').TrimStart('/');
        if (rooted.Length == 0)
        {
            return false;
        }

        // The trailing slash lets directory-only rules such as "build/" match.
        if (isDirectory && !rooted.EndsWith("/", StringComparison.Ordinal))
        {
            rooted += "/";
        }

        var ignored = false;
        // Each set that has an opinion overwrites the previous verdict, so a nested file can
        // re-include what an outer file denied.
        foreach (var set in _rules)
        {
            var candidate = set.Scope(rooted);
            if (candidate is null)
            {
                continue;
            }

            // The parsed regexes are matched against paths with a leading '/'.
            var path = "/" + candidate;
            var deny = set.Deny.IsMatch(path);
            var accept = set.Accept.IsMatch(path);

            if (deny || accept)
            {
                // Ties in match length go to accept, so the path is kept.
                ignored = deny && (!accept || LongestMatchLength(set.DenyIndividual, path) > LongestMatchLength(set.AcceptIndividual, path));
            }
        }

        return ignored;
    }

    /// <summary>
    /// Returns this filter if the child directory has no .gitignore, otherwise a copy with that
    /// directory's rules appended (scoped descendant to it).
    /// </summary>
    public GitIgnoreFilter Extend(string relativeDirectoryName)
    {
        var rooted = relativeDirectoryName.Replace('\\', '/');
        var gitignore = Path.Combine(_root, rooted.Replace('/', Path.DirectorySeparatorChar), ".gitignore");
        // With no .gitignore the same instance is shared, avoiding a list copy per directory.
        if (!File.Exists(gitignore))
        {
            return this;
        }

        // Copies the list so sibling directories never see each other's rules.
        var rules = new List<RuleSet>(_rules);
        AddRuleSet(rules, gitignore, rooted, belowSearchRoot: true);
        return new GitIgnoreFilter(rules, _root);
    }

    /// <summary>
    /// Returns 0 when nothing matches, which makes any positive deny match win.
    /// </summary>
    private static int LongestMatchLength(Regex[] individual, string rootedPath)
    {
        var best = 0;
        foreach (var rule in individual)
        {
            var match = rule.Match(rootedPath);
            if (match.Success && match.Value.Length > best)
            {
                best = match.Value.Length;
            }
        }

        return best;
    }

    private static void AddRuleSet(List<RuleSet> rules, string gitignore, string prefix, bool belowSearchRoot)
    {
        // A missing or unparsable file contributes no rule set.
        var parsed = GitIgnoreRules.GetOrParse(gitignore);
        if (parsed is null)
        {
            return;
        }

        rules.Add(new RuleSet(prefix, belowSearchRoot,
            parsed.Deny, parsed.DenyIndividual, parsed.Accept, parsed.AcceptIndividual));
    }
}
