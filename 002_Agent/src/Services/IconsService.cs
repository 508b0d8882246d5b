using System.Text.RegularExpressions;
using Agent.Models.Icons;

namespace Agent.Services;

/// <summary>
/// Provides the searchable index of the bundled Material Symbols set
/// (<c>libs/material-symbols/icons.json</c>).
/// The index is loaded once on construction; searching ranks icon names first (prefix over
/// whole-word match), then tags, weighted by popularity.
/// </summary>
public partial class IconsService
{
    // Weights for the relevance ranking of a single query token
    private const int NamePrefixPoints = 4;
    /// <summary>
    /// Whole-name prefix beats a word prefix, which beats tags; tag points per token are capped at
    /// 2, so a name hit always outranks tag hits alone.
    /// </summary>
    private const int NameWordPoints = 3;
    private const int TagWordPoints = 1;
    private const int TagPointsCap = 2;

    private readonly ILogger<IconsService> _logger;

    private bool _indexLoaded;

    // The index is kept as parallel arrays rather than a list of objects, so a scan
    // only walks compact arrays of primitives.
    private string[] _names = Array.Empty<string>();
    private string[] _normalizedNames = Array.Empty<string>();
    private string[][] _nameWords = Array.Empty<string[]>();
    private string[] _categories = Array.Empty<string>();
    private string[][] _tagWords = Array.Empty<string[]>();
    private int[] _popularity = Array.Empty<int>();
    private HashSet<string> _nameSet = new(StringComparer.Ordinal);

    public IconsService(IWebHostEnvironment environment, ILogger<IconsService> logger)
    {
        _logger = logger;
        Load(environment.WebRootPath);
    }

    /// <summary>
    /// Searches the index and returns the total match count plus the paged result window.
    /// A blank query returns all icons in their natural (index) order.
    /// Multiple tokens are combined with AND, ranked by a per-token relevance score.
    /// </summary>
    public (int Total, List<IconResponse> Items) Search(string query, int limit, int offset)
    {
        // Clamps the page to 1–200 and negative offsets to 0.
        limit = Math.Clamp(limit, 1, 200);
        offset = Math.Max(offset, 0);

        var tokens = Tokenize(query);
        if (tokens.Length == 0)
        {
            return (_names.Length, Slice(Enumerable.Range(0, _names.Length), limit, offset));
        }

        var matches = new List<(int Index, int Score)>();
        // A token scoring 0 excludes the icon, giving AND semantics; e.g. "arrow back" needs both
        // tokens to hit the name or tags.
        for (var i = 0; i < _names.Length; i++)
        {
            var score = 0;
            var matchesAll = true;

            foreach (var token in tokens)
            {
                var tokenScore = ScoreToken(i, token);
                if (tokenScore == 0)
                {
                    matchesAll = false;
                    break;
                }
                score += tokenScore;
            }

            if (matchesAll)
            {
                matches.Add((i, score));
            }
        }

        // Ties break by popularity, then ordinal name, so paging is stable across calls.
        var ranked = matches
            .OrderByDescending(m => m.Score)
            .ThenByDescending(m => _popularity[m.Index])
            .ThenBy(m => _names[m.Index], StringComparer.Ordinal)
            .Select(m => m.Index)
            .ToList();

        return (ranked.Count, Slice(ranked, limit, offset));
    }

    /// <summary>
    /// Whether <paramref name="name"/> is the name of an icon in the index. Before the index has
    /// loaded, only the name shape is checked, so a valid user value is never rejected just because
    /// the index isn't ready.
    /// </summary>
    public bool IsValid(string name)
    {
        if (!IconRegex().IsMatch(name ?? string.Empty))
        {
            return false;
        }

        // Shape is always enforced; membership is checked only when the index loaded successfully.
        return !_indexLoaded || _nameSet.Contains(name);
    }

    private int ScoreToken(int index, string token)
    {
        var score = 0;

        // Name match: a prefix of the whole name ("arr" -> "arrow_forward") outranks a prefix
        // of one of its words ("news" -> "breaking_news_alt_1").
        if (_normalizedNames[index].StartsWith(token, StringComparison.Ordinal))
        {
            score += NamePrefixPoints;
        }
        else
        {
            foreach (var word in _nameWords[index])
            {
                if (word.StartsWith(token, StringComparison.Ordinal))
                {
                    score += NameWordPoints;
                    break;
                }
            }
        }

        // Tag matches add a small, capped bonus.
        var tagHits = 0;
        foreach (var tag in _tagWords[index])
        {
            if (!tag.StartsWith(token, StringComparison.Ordinal))
            {
                continue;
            }

            score += TagWordPoints;
            // Stops after two matching tags, e.g. three matching tags still add only 2 points.
            if (++tagHits >= TagPointsCap)
            {
                break;
            }
        }

        return score;
    }

    private List<IconResponse> Slice(IEnumerable<int> indexes, int limit, int offset) =>
        indexes
            .Skip(offset)
            .Take(limit)
            .Select(i => new IconResponse { Name = _names[i], Category = _categories[i] })
            .ToList();

    private static string[] Tokenize(string query)
    {
        // Underscores become separators, so "arrow_back" searches as the two tokens "arrow" and
        // "back".
        var normalized = (query ?? string.Empty).Trim().ToLowerInvariant().Replace('_', ' ');
        return normalized.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private void Load(string webRootPath)
    {
        try
        {
            var filePath = Path.Combine(webRootPath ?? string.Empty, "libs", "material-symbols", "icons.json");

            using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(filePath));
            var icons = document.RootElement.GetProperty("icons");
            var count = icons.GetArrayLength();

            _names = new string[count];
            _normalizedNames = new string[count];
            _nameWords = new string[count][];
            _categories = new string[count];
            _tagWords = new string[count][];
            _popularity = new int[count];
            // All arrays are sized to the icon count and filled by the same slot, keeping index i
            // aligned across them.
            _nameSet = new HashSet<string>(count, StringComparer.Ordinal);

            var slot = 0;
            foreach (var icon in icons.EnumerateArray())
            {
                var name = icon.GetProperty("n").GetString() ?? string.Empty;
                var normalized = name.Replace('_', ' ').ToLowerInvariant();

                _names[slot] = name;
                _normalizedNames[slot] = normalized;
                _nameWords[slot] = normalized.Split(' ');
                _categories[slot] = icon.TryGetProperty("c", out var category) ? category.GetString() ?? string.Empty : string.Empty;
                _tagWords[slot] = BuildTagWords(icon);
                _popularity[slot] = icon.TryGetProperty("p", out var popularity) ? popularity.GetInt32() : 0;
                _nameSet.Add(name);
                slot++;
            }

            _indexLoaded = true;
            _logger.LogInformation("Loaded {Count} icons from {Path}", count, filePath);
        }
        catch (Exception ex)
        {
            // A missing/corrupt index degrades to empty search results rather than breaking startup.
            _logger.LogError(ex, "Failed to load the icon index from {File}", "libs/material-symbols/icons.json");
            _names = Array.Empty<string>();
            _normalizedNames = Array.Empty<string>();
            _nameWords = Array.Empty<string[]>();
            _categories = Array.Empty<string>();
            _tagWords = Array.Empty<string[]>();
            _popularity = Array.Empty<int>();
            _nameSet = new HashSet<string>(StringComparer.Ordinal);
            // Reset together so a partial load never leaves arrays of different lengths, and
            // IsValid falls back to shape-only checks.
            _indexLoaded = false;
        }
    }

    private static string[] BuildTagWords(System.Text.Json.JsonElement icon)
    {
        if (!icon.TryGetProperty("t", out var tags))
        {
            return Array.Empty<string>();
        }

        // Tags can be multi-word ("log in"); index every word so "in" also finds log_in.
        var words = new HashSet<string>(StringComparer.Ordinal);
        foreach (var tag in tags.EnumerateArray())
        {
            var normalized = (tag.GetString() ?? string.Empty).ToLowerInvariant();
            foreach (var word in normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                words.Add(word);
            }
        }
        return words.ToArray();
    }

    // Icon names are snake_case identifiers.
    [GeneratedRegex(@"^[a-z0-9_]{1,64}$")]
    private static partial Regex IconRegex();
}
