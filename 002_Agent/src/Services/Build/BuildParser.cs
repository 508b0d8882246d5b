using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace Agent.Services.Build;

/// <summary>
/// Splits build output into error and warning lines by the rules of the brand's build.parser:
/// each line inside an <c>[ERROR]</c>…<c>[/ERROR]</c> or <c>[WARNING]</c>…<c>[/WARNING]</c> block is a
/// regex, written bare or as <c>{{regex}}</c>; <c>#</c> starts a comment. The file is re-read when it changes.
/// </summary>
public class BuildParser
{
    private readonly string _parserPath;
    private readonly ILogger<BuildParser> _logger;
    private readonly Lock _lock = new();
    private List<(Regex Regex, bool IsError)> _rules = new();
    private DateTime _loadedWriteTime = DateTime.MinValue;

    public BuildParser(ProjectSettingsService projectSettingsService, ILogger<BuildParser> logger)
    {
        _parserPath = BrandService.GetConfigFilePath(projectSettingsService.GetProjectRoot(), "build.parser");
        _logger = logger;
    }

    public int RuleCount => GetRules().Count;

    /// <summary>
    /// Applies the replacements to each line, then files the line as an error when an error rule
    /// matches, else as a warning when a warning rule matches. Lines are returned trimmed.
    /// </summary>
    public (List<string>, List<string>) ParseOutput(string output, List<BuildReplacement> replacements)
    {
        var errors = new List<string>();
        var warnings = new List<string>();
        var rules = GetRules();
        foreach (var rawLine in (output ?? string.Empty).Split('\n'))
        {
            var line = rawLine.TrimEnd('\r');
            foreach (var replacement in replacements ?? new List<BuildReplacement>())
            {
                if (!string.IsNullOrEmpty(replacement?.Pattern))
                {
                    line = Regex.Replace(line, replacement.Pattern, replacement.Replacement ?? string.Empty);
                }
            }

            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            if (rules.Any(r => r.IsError && r.Regex.IsMatch(line)))
            {
                errors.Add(line.Trim());
            }
            else if (rules.Any(r => !r.IsError && r.Regex.IsMatch(line)))
            {
                warnings.Add(line.Trim());
            }
        }

        return (errors, warnings);
    }

    private List<(Regex Regex, bool IsError)> GetRules()
    {
        using (_lock.EnterScope())
        {
            var writeTime = File.Exists(_parserPath) ? File.GetLastWriteTimeUtc(_parserPath) : DateTime.MinValue;
            if (writeTime != _loadedWriteTime)
            {
                _rules = LoadRules(_parserPath, _logger);
                _loadedWriteTime = writeTime;
            }

            return _rules;
        }
    }

    /// <summary>
    /// Reads the [ERROR]/[WARNING] rule blocks of a parser file; a missing file or an invalid
    /// regex contributes no rule (ParserValidator reports those).
    /// </summary>
    public static List<(Regex Regex, bool IsError)> LoadRules(string parserPath, ILogger logger)
    {
        var rules = new List<(Regex, bool)>();
        if (!File.Exists(parserPath))
        {
            return rules;
        }

        string? block = null;
        foreach (var rawLine in File.ReadAllLines(parserPath))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }

            if (line.Equals("[ERROR]", StringComparison.OrdinalIgnoreCase) || line.Equals("[WARNING]", StringComparison.OrdinalIgnoreCase))
            {
                block = line.Trim('[', ']').ToUpperInvariant();
                continue;
            }

            if (line.Equals("[/ERROR]", StringComparison.OrdinalIgnoreCase) || line.Equals("[/WARNING]", StringComparison.OrdinalIgnoreCase))
            {
                block = null;
                continue;
            }

            if (block == null)
            {
                continue;
            }

            var pattern = line.StartsWith("{{") && line.EndsWith("}}") ? line[2..^2] : line;
            if (string.IsNullOrWhiteSpace(pattern))
            {
                continue;
            }

            try
            {
                rules.Add((new Regex(pattern, RegexOptions.None, TimeSpan.FromSeconds(1)), block == "ERROR"));
            }
            catch (ArgumentException ex)
            {
                logger.LogWarning("Skipping invalid parser pattern '{Pattern}' in {File}: {Message}", pattern, parserPath, ex.Message);
            }
        }

        return rules;
    }
}
