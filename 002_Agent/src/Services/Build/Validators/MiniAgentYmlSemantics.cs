using System.Text.RegularExpressions;
using Agent.Models;
using MiniAgent;
using Agent.Services;

namespace Agent.Services.Build.Validators;

/// <summary>
/// Static helpers implementing the semantic validation of <c>miniagent.yml</c> profiles:
/// tool name checking, positive-value checks on <c>toolCallTimeout</c>, <c>maxOutputTokens</c>
/// and <c>thinkingBudget</c>, and the <c>enabledTools</c>/<c>disabledTools</c> mutual exclusion.
/// </summary>
public static class MiniAgentYmlSemantics
{
    /// <summary>
    /// Profile names must be lowercase and start with a letter or number.
    /// </summary>
    public static readonly Regex ProfileNameRegex = new(@"^[a-z0-9][a-z0-9_-]*$", RegexOptions.Compiled);

    /// <summary>
    /// Validates a single profile name (the key used to select it with <c>--profile</c>).
    /// </summary>
    public static void ValidateProfileName(string name, string fileName, string docsRef, List<string> errors)
    {
        // Whitespace-only names are rejected before the regex runs, and uppercase fails the
        // pattern, so "Safe" and "1st" differ: the first fails, the second passes.
        if (string.IsNullOrWhiteSpace(name) || !ProfileNameRegex.IsMatch(name))
        {
            errors.Add($"Error: {fileName} - Invalid profile name '{name}': must start with a lowercase letter or digit and contain only lowercase letters, digits, dashes, and underscores (e.g. safe, no-write) (see {docsRef})");
        }
    }

    /// <summary>
    /// Validates the semantics of a single deserialized profile: tool names, mutual exclusion of
    /// <c>enabledTools</c>/<c>disabledTools</c>, empty allow lists, and positive numeric tunings.
    /// </summary>
    public static void ValidateProfile(string name, MiniAgentProfile? profile, string fileName, string docsRef, List<string> errors, List<string> warnings)
    {
        // A null profile means the YAML key had no value; further checks would dereference it, so
        // this returns after one error.
        if (profile == null)
        {
            errors.Add($"Error: {fileName} - Profile '{name}' is empty (see {docsRef})");
            return;
        }

        // Gives dotted paths in messages, e.g. "profiles.safe.enabledTools".
        var prefix = $"profiles.{name}";

        // An allow list and a deny list on the same profile are ambiguous.
        if (profile.EnabledTools != null && profile.DisabledTools != null)
        {
            errors.Add($"Error: {fileName} - '{prefix}.enabledTools' and '{prefix}.disabledTools' are mutually exclusive, but both are set (see {docsRef})");
        }

        // An empty allow list is an error while an empty deny list is only a warning, because the
        // first disables everything and the second changes nothing.
        if (profile.EnabledTools != null && profile.EnabledTools.Count == 0)
        {
            errors.Add($"Error: {fileName} - '{prefix}.enabledTools' must not be empty: it would leave the profile with no tools (see {docsRef})");
        }

        if (profile.DisabledTools != null && profile.DisabledTools.Count == 0)
        {
            warnings.Add($"Warning: {fileName} - '{prefix}.disabledTools' is empty and has no effect: remove it to enable all tools (see {docsRef})");
        }

        // Both lists are checked even when both are set, so a file with both can report the
        // exclusion error plus unknown-tool errors.
        ValidateToolList($"{prefix}.enabledTools", profile.EnabledTools, fileName, docsRef, errors);
        ValidateToolList($"{prefix}.disabledTools", profile.DisabledTools, fileName, docsRef, errors);

        // Zero counts as invalid along with negatives; unset (null) values are skipped.
        if (profile.ToolCallTimeout.HasValue && profile.ToolCallTimeout.Value <= 0)
        {
            errors.Add($"Error: {fileName} - '{prefix}.toolCallTimeout' value {profile.ToolCallTimeout} is invalid: must be a positive number of seconds (see {docsRef})");
        }

        if (profile.MaxOutputTokens.HasValue && profile.MaxOutputTokens.Value <= 0)
        {
            errors.Add($"Error: {fileName} - '{prefix}.maxOutputTokens' value {profile.MaxOutputTokens} is invalid: must be a positive number of tokens (see {docsRef})");
        }

        if (profile.ThinkingBudget.HasValue && profile.ThinkingBudget.Value <= 0)
        {
            errors.Add($"Error: {fileName} - '{prefix}.thinkingBudget' value {profile.ThinkingBudget} is invalid: must be a positive number of tokens (see {docsRef})");
        }

        if (profile.ParallelBashThreads.HasValue && profile.ParallelBashThreads.Value <= 0)
        {
            errors.Add($"Error: {fileName} - '{prefix}.parallelBashThreads' value {profile.ParallelBashThreads} is invalid: must be a positive number of threads (see {docsRef})");
        }
    }

    /// <summary>
    /// Validates the semantics of an already-deserialized <c>miniagent.yml</c> document: profile
    /// names plus each profile's tool lists and tuning values.
    /// </summary>
    public static void Validate(MiniAgentYml? yml, string fileName, string docsRef, List<string> errors, List<string> warnings)
    {
        // A document with no "profiles" key yields no semantic errors at all.
        if (yml?.Profiles == null)
        {
            return;
        }

        // Each profile gets a name check and a content check; an invalid name does not stop
        // content checks.
        foreach (var (name, profile) in yml.Profiles)
        {
            ValidateProfileName(name, fileName, docsRef, errors);
            ValidateProfile(name, profile, fileName, docsRef, errors, warnings);
        }
    }

    /// <summary>
    /// A null list means the key was absent and is not an error.
    /// </summary>
    private static void ValidateToolList(string prefix, List<string>? tools, string fileName, string docsRef, List<string> errors)
    {
        if (tools == null)
        {
            return;
        }

        foreach (var tool in tools)
        {
            if (string.IsNullOrWhiteSpace(tool))
            {
                errors.Add($"Error: {fileName} - '{prefix}' contains a blank tool name (see {docsRef})");
            }
            else if (!MiniAgentProfile.BuiltInToolNames.Contains(tool))
            {
                // The name lookup goes through BuiltInToolNames.Contains, so case sensitivity
                // depends on that collection.
                errors.Add($"Error: {fileName} - '{prefix}' contains unknown tool '{tool}': valid tools are {string.Join(", ", MiniAgentProfile.BuiltInToolNames)} (see {docsRef})");
            }
        }
    }
}
