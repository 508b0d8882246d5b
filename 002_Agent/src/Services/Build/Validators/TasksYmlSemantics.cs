/*
 * Checks each task in tasks.yml beyond its structure and appends messages to lists the caller
 * owns, so nothing is thrown for bad content. ValidateTask is the entry point for one task. It
 * calls ValidateScript, ValidateChat, ValidateDays and ValidateTimes, then checks the task's
 * references against the project: models.yml and bots.yml, found through
 * BrandService.GetConfigFilePath, and skill directories under .claude/skills. ValidateTaskKeys
 * runs on its own over the raw YAML text as untyped maps, so it can see keys that a typed model
 * would not hold. If a referenced file is missing or cannot be parsed, the lookup counts as "not
 * found" rather than failing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Agent.Models;
using Agent.Services.Tasks;
using YamlDotNet.Serialization;

namespace Agent.Services.Build.Validators;

/// <summary>
/// Semantic validation (on top of the schema) for tasks.yml: value types/constraints,
/// chat modes, script existence, cross references (.claude/skills, bots.yml), dangling
/// timezone/model references and duplicate detection. Findings are appended to the
/// given error and warning lists.
/// </summary>
public static class TasksYmlSemantics
{
    /// <summary>Allowed task block keys (configuration schema).</summary>
    public static readonly string[] TaskKeys = { "title", "enabled", "script", "chat", "chatTriggers", "passOutputPath", "logExecution", "model", "skill", "prompt", "schedule", "timezone", "bot" };

    /// <summary>
    /// One or more runs of lowercase letters or digits, joined by single dashes. "daily-standup"
    /// and "task2" match; "Daily", "-daily" and "daily--standup" do not.
    /// </summary>
    public static readonly Regex KebabCaseIdRegex = new(@"^[a-z0-9]+(-[a-z0-9]+)*$", RegexOptions.Compiled);

    public static void ValidateTaskId(string taskId, string fileName, string docsRef, List<string> errors)
    {
        // The blank check comes first so that Regex.IsMatch is never handed null, which it would
        // reject with an exception.
        if (string.IsNullOrWhiteSpace(taskId) || !KebabCaseIdRegex.IsMatch(taskId))
            errors.Add($"Error: {fileName} - Invalid task id '{taskId}': must be kebab-case (lowercase letters, digits, dashes, e.g. daily-standup) (see {docsRef})");
    }

    /// <summary>
    /// A null task gives one error and stops here. Otherwise every check runs and its findings add
    /// up, so one task can produce several errors and warnings.
    /// </summary>
    public static void ValidateTask(string taskId, TaskConfig? task, string fileName, string docsRef, string projectRoot, List<string> errors, List<string> warnings)
    {
        if (task == null)
        {
            errors.Add($"Error: {fileName} - Task '{taskId}' is empty (see {docsRef})");
            return;
        }

        var prefix = $"tasks.{taskId}";
        // The resolved mode decides whether model and prompt are required. ValidateChat reports a
        // chat value that cannot be parsed on its own.
        var chatMode = TaskChatModes.Resolve(task.Chat);

        ValidateScript(taskId, task.Script, prefix, fileName, docsRef, projectRoot, errors, warnings);
        ValidateChat(taskId, task, prefix, fileName, docsRef, errors, warnings);

        // A task with no script block whose chat mode resolves to Never would run nothing on its
        // schedule.
        if (chatMode == TaskChatMode.Never && task.Script == null)
            errors.Add($"Error: {fileName} - Task '{taskId}' has neither a script nor a chat: it would never do anything (see {docsRef})");

        // Model and prompt matter only when chat can happen. A missing model is an error, but a
        // model that models.yml does not list is only a warning. If models.yml cannot be read, the
        // name set is empty and every named model warns.
        if (chatMode != TaskChatMode.Never)
        {
            if (string.IsNullOrWhiteSpace(task.Model))
                errors.Add($"Error: {fileName} - '{prefix}.model' is required (see {docsRef})");
            else if (!ModelExists(projectRoot, task.Model))
                warnings.Add($"Warning: {fileName} - '{prefix}.model' value '{task.Model}' is not defined in models.yml (see {docsRef})");

            if (string.IsNullOrWhiteSpace(task.Prompt))
                errors.Add($"Error: {fileName} - '{prefix}.prompt' is required and must not be empty (see {docsRef})");
        }

        // A null schedule and an empty list are treated the same. Each entry is checked on its
        // own, with its index in the message path, e.g. tasks.daily-standup.schedule[1].days.
        if (task.Schedule == null || task.Schedule.Count == 0)
        {
            errors.Add($"Error: {fileName} - '{prefix}.schedule' must contain at least one entry (see {docsRef})");
        }
        else
        {
            for (int i = 0; i < task.Schedule.Count; i++)
            {
                TaskScheduleEntry? entry = task.Schedule[i];
                // A null entry (for example a bare "-" list item) is reported once, and its days
                // and times are skipped so they are never dereferenced.
                if (entry == null)
                {
                    errors.Add($"Error: {fileName} - '{prefix}.schedule[{i}]' is empty (see {docsRef})");
                    continue;
                }

                string entryPrefix = $"{prefix}.schedule[{i}]";

                if (entry.Days == null || entry.Days.Count == 0)
                    errors.Add($"Error: {fileName} - '{entryPrefix}.days' must contain at least one day (0=Mon..6=Sun) (see {docsRef})");
                else
                    ValidateDays(taskId, entryPrefix, entry.Days, fileName, docsRef, errors, warnings);

                if (entry.Times == null || entry.Times.Count == 0)
                    errors.Add($"Error: {fileName} - '{entryPrefix}.times' must contain at least one time (HH:mm) (see {docsRef})");
                else
                    ValidateTimes(taskId, entryPrefix, entry.Times, fileName, docsRef, errors, warnings);
            }
        }

        // An unknown timezone is a warning, not an error, since the runtime falls back to the
        // host's local timezone.
        if (!string.IsNullOrWhiteSpace(task.Timezone) && !TimezoneExists(task.Timezone))
            warnings.Add($"Warning: {fileName} - '{prefix}.timezone' value '{task.Timezone}' is not a known timezone id, the host's local timezone will be used at runtime (see {docsRef})");

        // A missing skill directory is only a warning, while a bot id that bots.yml lacks is an
        // error. The same is true when bots.yml is missing or unreadable.
        if (!string.IsNullOrWhiteSpace(task.Skill) && !SkillExists(projectRoot, task.Skill))
            warnings.Add($"Warning: {fileName} - '{prefix}.skill' value '{task.Skill}' is not present in .claude/skills (see {docsRef})");

        if (!string.IsNullOrWhiteSpace(task.Bot) && !BotExists(projectRoot, task.Bot))
            errors.Add($"Error: {fileName} - '{prefix}.bot' value '{task.Bot}' does not match any bot id in bots.yml (see {docsRef})");
    }

    /// <summary>
    /// The type, path and timeout checks do not depend on each other, so one script block can
    /// produce up to three errors.
    /// </summary>
    public static void ValidateScript(string taskId, TaskScriptConfig? script, string prefix, string fileName, string docsRef, string projectRoot, List<string> errors, List<string> warnings)
    {
        if (script == null)
            return; // chat-only task

        if (!TaskScriptTypes.TryParse(script.Type, out _))
            errors.Add($"Error: {fileName} - '{prefix}.script.type' value '{script.Type}' is invalid: must be shell or python (see {docsRef})");

        if (string.IsNullOrWhiteSpace(script.Path))
        {
            errors.Add($"Error: {fileName} - '{prefix}.script.path' is required when script is configured (see {docsRef})");
        }
        else
        {
            // A relative path is resolved against projectRoot. An absolute path stays absolute and
            // is only normalised.
            var resolved = Path.GetFullPath(script.Path, projectRoot);
            if (!File.Exists(resolved))
                errors.Add($"Error: {fileName} - '{prefix}.script.path' value '{script.Path}' does not exist (see {docsRef})");
        }

        // Both bounds are inclusive: 1 and 1440 (24 hours) pass, while 0 and 1441 give an error.
        if (script.TimeoutMinutes < 1 || script.TimeoutMinutes > 1440)
            errors.Add($"Error: {fileName} - '{prefix}.script.timeoutMinutes' value {script.TimeoutMinutes} is invalid: must be between 1 and 1440 minutes (see {docsRef})");
    }

    public static void ValidateChat(string taskId, TaskConfig task, string prefix, string fileName, string docsRef, List<string> errors, List<string> warnings)
    {
        var modeText = task.Chat;
        // Always is the default when chat is null or empty, so a missing chat value never triggers
        // the chatTriggers requirement below.
        TaskChatMode mode = TaskChatMode.Always;
        if (!string.IsNullOrEmpty(modeText) && !TaskChatModes.TryParse(modeText, out mode))
            errors.Add($"Error: {fileName} - '{prefix}.chat' value '{modeText}' is invalid: must be one of always, never, nonzero-exit, non-empty-output, contains, not-contains (see {docsRef})");

        // A missing chatTriggers list is treated as empty.
        var triggers = task.ChatTriggers ?? new List<string>();

        // Null items are skipped here, so only non-null phrases that are empty or whitespace, such
        // as "  ", cause the warning.
        if (triggers.Any(t => t != null && string.IsNullOrWhiteSpace(t)))
            warnings.Add($"Warning: {fileName} - '{prefix}.chatTriggers' contains blank phrases, they are ignored at runtime (see {docsRef})");

        // All() is true for an empty list, so both no triggers and only-blank triggers give an
        // error. For example, ["", " "] with chat contains gives the warning above and this error.
        if ((mode == TaskChatMode.Contains || mode == TaskChatMode.NotContains) && triggers.All(string.IsNullOrWhiteSpace))
            errors.Add($"Error: {fileName} - '{prefix}.chatTriggers' must contain at least one phrase when chat is contains/not-contains (see {docsRef})");
    }

    /// <summary>
    /// An out-of-range value is never added to seen, so it errors each time it appears and never
    /// counts as a duplicate. For example, [1, 1, 7] gives one duplicate warning for the second 1
    /// and one error for 7.
    /// </summary>
    public static void ValidateDays(string taskId, string entryPrefix, IEnumerable<int> days, string fileName, string docsRef, List<string> errors, List<string> warnings)
    {
        var seen = new HashSet<int>();
        foreach (var day in days)
        {
            if (day < 0 || day > 6)
                errors.Add($"Error: {fileName} - '{entryPrefix}.days' value {day} in task '{taskId}' is invalid: must be 0-6 (0=Mon..6=Sun) (see {docsRef})");
            else if (!seen.Add(day))
                warnings.Add($"Warning: {fileName} - '{entryPrefix}.days' contains duplicate value {day} in task '{taskId}' (see {docsRef})");
        }
    }

    public static void ValidateTimes(string taskId, string entryPrefix, IEnumerable<string> times, string fileName, string docsRef, List<string> errors, List<string> warnings)
    {
        // Duplicates are compared as raw text, and only after a value has parsed. Two entries of
        // "09:00" give a warning.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var time in times)
        {
            // The exact pattern hh\:mm with the invariant culture accepts only hours and minutes
            // separated by a colon, e.g. 09:00.
            if (!TimeSpan.TryParseExact(time, @"hh\:mm", CultureInfo.InvariantCulture, out _))
                errors.Add($"Error: {fileName} - '{entryPrefix}.times' value '{time}' in task '{taskId}' is invalid: must be HH:mm in 24h format, e.g. 09:00 (see {docsRef})");
            else if (!seen.Add(time))
                warnings.Add($"Warning: {fileName} - '{entryPrefix}.times' contains duplicate value '{time}' in task '{taskId}' (see {docsRef})");
        }
    }

    /// <summary>Unknown keys inside each task block (tasks.*.&lt;key&gt;).</summary>
    public static void ValidateTaskKeys(string yamlContent, string fileName, string docsRef, List<string> errors)
    {
        // Null when the document is empty. In that case, or when it has no "tasks" mapping,
        // nothing is reported.
        Dictionary<string, object>? root;
        try
        {
            // This untyped deserialization has no IgnoreUnmatchedProperties, so every key in each
            // task block stays visible.
            var deserialize = new DeserializerBuilder()
                .WithNamingConvention(YamlDotNet.Serialization.NamingConventions.CamelCaseNamingConvention.Instance)
                .Build();
            root = deserialize.Deserialize<Dictionary<string, object>?>(yamlContent);
        }
        catch
        {
            // Ignore - validator already reports parse failures.
            return;
        }

        if (root == null || !TryGetMap(root, "tasks", out var tasks))
            return;

        foreach (var kvp in tasks)
        {
            var taskId = kvp.Key.ToString() ?? "";
            // Nested YAML mappings come back from untyped deserialization as Dictionary<object,
            // object>. A task whose value is a scalar or a list is skipped.
            if (kvp.Value is not Dictionary<object, object> taskMap)
                continue; // non-map values are caught by schema/model validation

            // Key matching ignores case, so "Title" or "ENABLED" is accepted. The message lists
            // TaskKeys in their canonical spelling.
            var allowed = new HashSet<string>(TaskKeys, StringComparer.OrdinalIgnoreCase);
            foreach (var entry in taskMap)
            {
                var key = entry.Key.ToString() ?? "";
                if (!allowed.Contains(key))
                    errors.Add($"Error: {fileName} - Unknown key '{key}' in task '{taskId}': allowed keys are {string.Join(", ", TaskKeys)} (see {docsRef})");
            }
        }
    }

    /// <summary>
    /// Only a Dictionary&lt;object, object&gt; value counts. The out value is null whenever this
    /// returns false, so callers must check the return value first.
    /// </summary>
    public static bool TryGetMap(Dictionary<string, object> map, string key, out Dictionary<object, object> value)
    {
        value = null!;
        if (map != null && map.TryGetValue(key, out var raw) && raw is Dictionary<object, object> dict)
        {
            value = dict;
            return true;
        }
        return false;
    }

    /// <summary>
    /// True if the timezone id is known to the schedule calculator.
    /// </summary>
    public static bool TimezoneExists(string timezoneId)
    {
        return ScheduleCalculator.TimezoneExists(timezoneId);
    }

    /// <summary>Model names defined in models.yml (empty set if the file is missing/unreadable).</summary>
    public static HashSet<string> LoadModelNames(string projectRoot)
    {
        // Model names are matched ordinally, so a model value that differs only in case from a
        // models.yml key is not found.
        var names = new HashSet<string>(StringComparer.Ordinal);
        var path = BrandService.GetConfigFilePath(projectRoot, "models.yml");
        // A missing models.yml gives an empty set. Every named model then fails ModelExists and is
        // reported as a warning, not an error.
        if (!File.Exists(path))
            return names;

        try
        {
            var deserialize = new DeserializerBuilder()
                .WithNamingConvention(YamlDotNet.Serialization.NamingConventions.CamelCaseNamingConvention.Instance)
                .Build();
            var root = deserialize.Deserialize<Dictionary<string, object>?>(File.ReadAllText(path));
            if (root != null && TryGetMap(root, "models", out var models))
            {
                foreach (var kvp in models)
                    names.Add(kvp.Key.ToString() ?? "");
            }
        }
        catch
        {
            // Ignore - models semantics validated elsewhere.
        }
        return names;
    }

    /// <summary>
    /// Reads and parses models.yml again each time it is called.
    /// </summary>
    private static bool ModelExists(string projectRoot, string model) => LoadModelNames(projectRoot).Contains(model);

    private static bool SkillExists(string projectRoot, string skill)
    {
        try
        {
            // The skill only has to exist as a directory. Any exception from building or probing
            // the path, such as illegal path characters, counts as not found.
            var path = Path.Combine(projectRoot, ".claude", "skills", skill);
            return Directory.Exists(path);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>True if botId matches a bot id in bots.yml (false if the file is missing/unreadable or id unknown).</summary>
    private static bool BotExists(string projectRoot, string botId)
    {
        var path = BrandService.GetConfigFilePath(projectRoot, "bots.yml");
        // A missing bots.yml means no bot id can match, so any task with a bot value gets an
        // error.
        if (!File.Exists(path))
            return false;

        try
        {
            var deserialize = new DeserializerBuilder()
                .WithNamingConvention(YamlDotNet.Serialization.NamingConventions.CamelCaseNamingConvention.Instance)
                .Build();
            var root = deserialize.Deserialize<Dictionary<string, object>?>(File.ReadAllText(path));
            return root != null
                   && TryGetMap(root, "bots", out var bots)
                   && bots.ContainsKey(botId);
        }
        catch
        {
            return false;
        }
    }
}
