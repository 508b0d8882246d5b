using System.Globalization;
using MiniAgent.Core.Compaction;
using MiniAgent.Sessions;
using MiniAgent.Tools;

namespace MiniAgent;

/// <summary>
/// The configuration file's agent tuning settings, layered over a
/// <see cref="MiniAgentOptions"/> by <see cref="ApplyTo"/>. Null fields reset the
/// corresponding option to its default; every field may also be supplied through the matching
/// environment variable, which takes precedence (<see cref="ApplyEnvironmentOverrides"/>).
/// </summary>
public class MiniAgentProfile
{
    /// <summary>
    /// Environment variable names read by ApplyEnvironmentOverrides; each overrides the same-named
    /// profile field when set to a non-blank value.
    /// </summary>
    public const string LoadClaudeMdVariable = "MINI_PROFILE_LOAD_CLAUDE_MD";
    public const string LoadAgentsMdVariable = "MINI_PROFILE_LOAD_AGENTS_MD";
    public const string EnabledToolsVariable = "MINI_PROFILE_ENABLED_TOOLS";
    public const string DisabledToolsVariable = "MINI_PROFILE_DISABLED_TOOLS";
    public const string ToolCallTimeoutVariable = "MINI_PROFILE_TOOL_CALL_TIMEOUT";
    public const string MaxOutputTokensVariable = "MINI_PROFILE_MAX_OUTPUT_TOKENS";
    public const string ThinkingBudgetVariable = "MINI_PROFILE_THINKING_BUDGET";
    public const string ParallelBashThreadsVariable = "MINI_PROFILE_PARALLEL_BASH_THREADS";
    public const string SystemPromptVariable = "MINI_PROFILE_SYSTEM_PROMPT";
    public const string SessionHeaderVariable = "MINI_PROFILE_SESSION_HEADER";

    /// <summary>
    /// Whether to read CLAUDE.md as context. Null lets the environment or the discovery
    /// service's own default decide.
    /// </summary>
    public bool? LoadClaudeMd { get; set; }

    /// <summary>
    /// Whether to read AGENTS.md as context. Null lets the environment or the discovery
    /// service's own default decide.
    /// </summary>
    public bool? LoadAgentsMd { get; set; }

    /// <summary>
    /// Built-in tools to offer the model; the rest are hidden. Mutually exclusive with
    /// <see cref="DisabledTools"/>. Names that match no built-in are returned by <see cref="ApplyTo"/>.
    /// </summary>
    public List<string>? EnabledTools { get; set; }

    /// <summary>
    /// Built-in tools to hide from the model by name. Extra tools are never hidden by the
    /// profile. Mutually exclusive with <see cref="EnabledTools"/>.
    /// </summary>
    public List<string>? DisabledTools { get; set; }

    /// <summary>
    /// Per-attempt tool-execution timeout, in seconds. A tool call unfinished within the
    /// timeout is cancelled. Positive; null restores the default, which is no timeout.
    /// </summary>
    public int? ToolCallTimeout { get; set; }

    /// <summary>
    /// Default per-call limit on model-generated tokens. Positive; null leaves the model
    /// definition's limit alone.
    /// </summary>
    public int? MaxOutputTokens { get; set; }

    /// <summary>
    /// Thinking-token budget attached to every model request. Positive; null leaves it to
    /// the provider's own default.
    /// </summary>
    public int? ThinkingBudget { get; set; }

    /// <summary>
    /// How many extra parallel requests the bash tool may run concurrently. Positive;
    /// null leaves it to the default (5).
    /// </summary>
    public int? ParallelBashThreads { get; set; }

    /// <summary>
    /// Text substituted for the built-in system prompt; no context files or skills are
    /// appended. Missing (null or whitespace) leaves the built-in prompt in place.
    /// </summary>
    public string? SystemPrompt { get; set; }

    /// <summary>
    /// Header carrying the session identifier on OpenAI requests and the subscription
    /// websocket. Missing (null or whitespace) leaves the default header in place.
    /// </summary>
    public string? SessionHeader { get; set; }

    /// <summary>
    /// Layers same-named environment variables over the file settings. A variable's value
    /// replaces the file setting outright; null fields with no override stay as they are. A
    /// malformed value makes construction fail instead of being silently ignored.
    /// </summary>
    public void ApplyEnvironmentOverrides(Func<string, string?> lookup)
    {
        // All variables are read up front so the exclusivity check below sees both tool lists
        // before anything is parsed or assigned.
        var loadClaudeMdText = Lookup(lookup, LoadClaudeMdVariable);
        var loadAgentsMdText = Lookup(lookup, LoadAgentsMdVariable);
        var enabledToolsText = Lookup(lookup, EnabledToolsVariable);
        var disabledToolsText = Lookup(lookup, DisabledToolsVariable);
        var toolCallTimeoutText = Lookup(lookup, ToolCallTimeoutVariable);
        var maxOutputTokensText = Lookup(lookup, MaxOutputTokensVariable);
        var thinkingBudgetText = Lookup(lookup, ThinkingBudgetVariable);
        var parallelBashThreadsText = Lookup(lookup, ParallelBashThreadsVariable);
        var systemPromptText = Lookup(lookup, SystemPromptVariable);
        var sessionHeaderText = Lookup(lookup, SessionHeaderVariable);

        // Checked on the raw variables only; a file-level EnabledTools combined with an
        // environment DisabledTools passes here and is rejected later by ApplyTo.
        if (enabledToolsText is not null && disabledToolsText is not null)
        {
            throw new MiniAgentProfileException(
                $"{EnabledToolsVariable} and {DisabledToolsVariable} are mutually exclusive, but both are set.");
        }

        // A blank or missing variable keeps the file value; only a present value is parsed, so a
        // malformed one throws instead of falling back.
        var loadClaudeMd = loadClaudeMdText is null ? LoadClaudeMd : ParseBoolean(LoadClaudeMdVariable, loadClaudeMdText);
        var loadAgentsMd = loadAgentsMdText is null ? LoadAgentsMd : ParseBoolean(LoadAgentsMdVariable, loadAgentsMdText);

        // A variable replaces the file list outright rather than merging with it, so "bash" in the
        // variable drops every file entry.
        var enabledTools = enabledToolsText is null ? EnabledTools : ParseToolList(enabledToolsText);
        var disabledTools = disabledToolsText is null ? DisabledTools : ParseToolList(disabledToolsText);

        // Parsing rejects zero and negatives here, so an override can never carry a non-positive
        // value into ApplyTo.
        var toolCallTimeout = toolCallTimeoutText is null
            ? ToolCallTimeout
            : ParsePositiveInt(ToolCallTimeoutVariable, toolCallTimeoutText, "second");
        var maxOutputTokens = maxOutputTokensText is null
            ? MaxOutputTokens
            : ParsePositiveInt(MaxOutputTokensVariable, maxOutputTokensText, "token");
        var thinkingBudget = thinkingBudgetText is null
            ? ThinkingBudget
            : ParsePositiveInt(ThinkingBudgetVariable, thinkingBudgetText, "token");
        var parallelBashThreads = parallelBashThreadsText is null
            ? ParallelBashThreads
            : ParsePositiveInt(ParallelBashThreadsVariable, parallelBashThreadsText, "thread");

        // Whitespace-only variables were already turned into null by Lookup, so they cannot blank
        // out a file prompt.
        systemPromptText ??= SystemPrompt;
        var sessionHeader = sessionHeaderText ?? SessionHeader;

        // Fields are assigned only after every parse succeeded, so a throw leaves the profile
        // exactly as it was.
        LoadClaudeMd = loadClaudeMd;
        LoadAgentsMd = loadAgentsMd;
        EnabledTools = enabledTools;
        DisabledTools = disabledTools;
        ToolCallTimeout = toolCallTimeout;
        MaxOutputTokens = maxOutputTokens;
        ThinkingBudget = thinkingBudget;
        ParallelBashThreads = parallelBashThreads;
        SystemPrompt = systemPromptText;
        SessionHeader = sessionHeader;
    }

    /// <summary>
    /// Applies the settings to <paramref name="options"/>. The returned list names unknown
    /// tools the caller may warn about.
    /// </summary>
    public IReadOnlyList<string> ApplyTo(MiniAgentOptions options)
    {
        // Repeats the exclusivity check because file settings can set both lists without passing
        // through ApplyEnvironmentOverrides.
        if (EnabledTools is not null && DisabledTools is not null)
        {
            throw new MiniAgentProfileException(
                "enabledTools and disabledTools are mutually exclusive, but both are set on the same profile.");
        }

        // The property pattern matches only a non-null value of zero or less; null falls through
        // as "use the default".
        if (ToolCallTimeout is <= 0)
        {
            throw new MiniAgentProfileException(
                $"toolCallTimeout must be a positive number of seconds, got {ToolCallTimeout}.");
        }

        if (MaxOutputTokens is <= 0)
        {
            throw new MiniAgentProfileException(
                $"maxOutputTokens must be a positive number of tokens, got {MaxOutputTokens}.");
        }

        if (ThinkingBudget is <= 0)
        {
            throw new MiniAgentProfileException(
                $"thinkingBudget must be a positive number of tokens, got {ThinkingBudget}.");
        }

        if (ParallelBashThreads is <= 0)
        {
            throw new MiniAgentProfileException($"parallelBashThreads must be a positive number of threads, got {ParallelBashThreads}.");
        }

        // Null fields are copied as null, which resets any value the options already held instead
        // of keeping it.
        options.LoadClaudeMd = LoadClaudeMd;
        options.LoadAgentsMd = LoadAgentsMd;
        // Seconds become a TimeSpan, e.g. 90 becomes 00:01:30; null restores the infinite default.
        options.ToolCallTimeout = ToolCallTimeout is null
            ? MiniAgentOptions.DefaultToolCallTimeout
            : TimeSpan.FromSeconds(ToolCallTimeout.Value);
        options.MaxOutputTokens = MaxOutputTokens;
        options.ThinkingBudgetTokens = ThinkingBudget;
        options.ParallelBashThreads = ParallelBashThreads;
        // Blank text is normalised to null so it means "built-in prompt" rather than an empty
        // override.
        options.SystemPromptOverride = string.IsNullOrWhiteSpace(SystemPrompt) ? null : SystemPrompt;
        options.SessionHeaderName = string.IsNullOrWhiteSpace(SessionHeader) ? null : SessionHeader;

        var unknown = new List<string>();
        List<string>? disabled;
        if (EnabledTools is not null)
        {
            // Case-insensitive so "Bash" in the list keeps the built-in "bash" enabled.
            var enabled = new HashSet<string>(EnabledTools, StringComparer.OrdinalIgnoreCase);
            CollectUnknown(EnabledTools, unknown);
            // An allow-list becomes the complement deny-list over built-ins only, so extra tools
            // are never hidden this way.
            disabled = [.. BuiltInToolNames.Where(name => !enabled.Contains(name))];
        }
        else if (DisabledTools is not null)
        {
            CollectUnknown(DisabledTools, unknown);
            // Unknown names are reported but dropped here, because options.DisabledTools fails
            // construction on names that match nothing.
            disabled = [.. DisabledTools.Where(IsBuiltIn)];
        }
        else
        {
            disabled = null;
        }

        // An empty list collapses to null so options see "nothing disabled" in one form.
        options.DisabledTools = disabled is { Count: > 0 } ? disabled : null;

        // Empty when neither list is set or every name was a built-in.
        return unknown;
    }

    /// <summary>
    /// The built-in tool names, derived from <see cref="ToolRegistry.BuiltInNames"/> so the
    /// profile always tracks the registry's built-ins.
    /// </summary>
    public static IReadOnlyList<string> BuiltInToolNames { get; } = ToolRegistry.BuiltInNames();

    private static string? Lookup(Func<string, string?> lookup, string name)
    {
        var raw = lookup(name);
        // Treats unset, empty and whitespace-only variables alike as absent.
        return string.IsNullOrWhiteSpace(raw) ? null : raw;
    }

    private static bool? ParseBoolean(string name, string value)
    {
        // Accepts only "true" or "false" in any case; values such as "1" or "yes" throw.
        if (!bool.TryParse(value.Trim(), out var parsed))
        {
            throw new MiniAgentProfileException($"{name} must be true or false, got '{value}'.");
        }

        return parsed;
    }

    private static int ParsePositiveInt(string name, string value, string unit)
    {
        // Invariant culture with NumberStyles.Integer, so group separators like "1,000" are
        // rejected, and values beyond int range fail the parse and throw.
        if (!int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            || parsed <= 0)
        {
            throw new MiniAgentProfileException(
                $"{name} must be a positive number of {unit}s, got '{value}'.");
        }

        return parsed;
    }

    /// <summary>
    /// Splits on commas and drops empty entries, e.g. " bash, ,read " gives [bash, read]; a list of
    /// only commas gives an empty list.
    /// </summary>
    private static List<string> ParseToolList(string value) =>
        [.. value.Split(',')
            .Select(entry => entry.Trim())
            .Where(entry => entry.Length > 0)];

    private static bool IsBuiltIn(string name) =>
        BuiltInToolNames.Contains(name, StringComparer.OrdinalIgnoreCase);

    private static void CollectUnknown(IEnumerable<string> names, List<string> unknown)
    {
        foreach (var name in names)
        {
            // Duplicates are reported once, matched without regard to case; the first spelling
            // seen is kept.
            if (!IsBuiltIn(name) && !unknown.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                unknown.Add(name);
            }
        }
    }
}

/// <summary>
/// Thrown when the profile's settings are invalid or contradictory.
/// </summary>
public sealed class MiniAgentProfileException : Exception
{
    public MiniAgentProfileException(string message) : base(message)
    {
    }
}
