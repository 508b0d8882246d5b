using System.Text.Json;
using MiniAgent.Types;

namespace MiniAgent.Providers;

/// <summary>
/// A parsed <c>[provider/]model[:thinking]</c> pattern.
/// </summary>
public class ModelPattern
{
    /// <summary>
    /// The match is exact and case-sensitive, so "HIGH" is not treated as a thinking suffix.
    /// </summary>
    private static readonly HashSet<string> ThinkingSuffixes = new()
    {
        "off", "minimal", "low", "medium", "high", "xhigh", "max",
    };

    public ModelPattern(string provider, string modelId, ModelThinkingLevel thinking)
    {
        Provider = provider;
        ModelId = modelId;
        Thinking = thinking;
    }

    public string Provider { get; }

    public string ModelId { get; }

    public ModelThinkingLevel Thinking { get; }

    /// <summary>True when the pattern's last colon-separated segment names a thinking level.</summary>
    public static bool HasThinkingSuffix(string? pattern)
    {
        var text = pattern ?? string.Empty;
        var colon = text.LastIndexOf(':');
        // For example, "p/m:high" is true and "p/m:v1" is false.
        return colon >= 0 && ThinkingSuffixes.Contains(text[(colon + 1)..]);
    }

    /// <summary>
    /// Parses a <c>[provider/]model[:thinking]</c> pattern. The last colon-separated segment is taken
    /// as a thinking level when it names one; the part before the first slash (when present) is the
    /// provider, otherwise <paramref name="providerFallback"/> is used, defaulting to <c>deepseek</c>.
    /// </summary>
    public static ModelPattern Parse(string? pattern, string? providerFallback = null)
    {
        var text = pattern ?? string.Empty;
        // Medium is used when no thinking suffix is given.
        var thinking = ModelThinkingLevel.Medium;

        var colon = text.LastIndexOf(':');
        // Only the last colon is considered. "p/m:v1" keeps model "m:v1", while "p/m:v1:low" gives
        // model "m:v1" with Low.
        if (colon >= 0 && TryParseThinking(text[(colon + 1)..], out var level))
        {
            thinking = level;
            text = text[..colon];
        }

        string provider;
        string modelId;
        // The first slash splits, so "a/b/c" gives provider "a" and model "b/c". An empty pattern
        // gives the fallback provider with an empty model id.
        var slash = text.IndexOf('/');
        if (slash >= 0)
        {
            provider = text[..slash];
            modelId = text[(slash + 1)..];
        }
        else
        {
            provider = string.IsNullOrEmpty(providerFallback) ? "deepseek" : providerFallback;
            modelId = text;
        }
        return new ModelPattern(provider, modelId, thinking);
    }

    /// <summary>Builds a display pattern from parts, omitting the thinking suffix when not supplied.</summary>
    public static string Compose(string provider, string modelId, ModelThinkingLevel? thinking = null)
    {
        var pattern = provider + "/" + modelId;
        if (thinking is not null)
        {
            // The level is camel-cased, e.g. Medium becomes "medium", which Parse reads back.
            pattern += ":" + JsonNamingPolicy.CamelCase.ConvertName(thinking.Value.ToString());
        }
        return pattern;
    }

    private static bool TryParseThinking(string candidate, out ModelThinkingLevel level)
    {
        level = ModelThinkingLevel.Medium;
        if (!ThinkingSuffixes.Contains(candidate))
        {
            return false;
        }
        // Every ThinkingSuffixes entry must name a ModelThinkingLevel member, or Enum.Parse throws
        // here. ignoreCase maps the lowercase suffix onto the member name.
        level = Enum.Parse<ModelThinkingLevel>(candidate, ignoreCase: true);
        return true;
    }
}
