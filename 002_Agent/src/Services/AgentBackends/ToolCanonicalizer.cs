/*
 * Maps tool names and argument dictionaries that arrive in varying spellings onto one canonical
 * set of names and keys. Normalize is the entry point: NormalizeName resolves the alias, and the
 * input is copied into a fresh dictionary. A per-tool step then renames keys, fills defaults or
 * reshapes nested arrays. ReadArray and ReadObject let those steps accept either JsonElement
 * values or already built lists and dictionaries. The other public helpers answer display
 * questions about a canonical name.
 */
using System.Text.Json;

namespace Agent.Services.AgentBackends;

public static class ToolCanonicalizer
{
    /// <summary>
    /// Lookup uses the default case-sensitive comparer, so "Read" or "READ" is not a key and passes
    /// through NormalizeName unchanged.
    /// </summary>
    private static readonly Dictionary<string, string> NameAliases = new()
    {
        ["read"] = "Read",
        ["read_file"] = "Read",
        ["read_image"] = "Read",
        ["readmediafile"] = "Read",

        ["write"] = "Write",
        ["write_file"] = "Write",

        ["edit"] = "Edit",
        ["edit_file"] = "Edit",
        ["str_replace_editor"] = "Edit",

        ["multi_edit"] = "MultiEdit",

        ["bash"] = "Bash",
        ["shell"] = "Bash",
        ["shell_command"] = "Bash",

        ["glob"] = "Glob",
        ["find"] = "Glob",

        ["grep"] = "Grep",

        ["ls"] = "List",
        ["read_directory"] = "List",

        ["websearch"] = "WebSearch",
        ["web_search"] = "WebSearch",

        ["webfetch"] = "WebFetch",
        ["web_fetch"] = "WebFetch",
        ["fetchurl"] = "WebFetch",

        ["todowrite"] = "TodoWrite",
        ["todo_write"] = "TodoWrite",
        ["todolist"] = "TodoWrite",

        ["skill"] = "Skill",
        ["use_capability"] = "Skill",
        ["run_skill"] = "Skill",
        ["read_skill"] = "Skill",
        ["read_only_skill"] = "Skill",
        ["run_command"] = "Skill",
        ["load_skill"] = "Skill",

        ["task"] = "Agent",
        ["subagent"] = "Agent",
        ["subagent_fork"] = "Agent",
        ["read_only_task"] = "Agent",
        ["explore"] = "Agent",
        ["research"] = "Agent",
        ["review"] = "Agent",
        ["security_review"] = "Agent",
        ["fleet"] = "Agent",
        ["parallel_tasks"] = "Agent",
        ["agentswarm"] = "Agent",
        ["agent"] = "Agent",

        ["read_subagent_result"] = "TaskOutput",
        ["question"] = "AskUserQuestion",
        ["ask"] = "AskUserQuestion",
        ["ask_user_question"] = "AskUserQuestion"
    };

    /// <summary>
    /// An Agent call keeps its raw name as subagent_type only for these names, so "task",
    /// "subagent" or "agent" get none.
    /// </summary>
    private static readonly HashSet<string> DelegationSubagentTypes = new(StringComparer.Ordinal)
    {
        "research",
        "review",
        "explore",
        "security_review",
        "fleet",
        "parallel_tasks",
        "read_only_task"
    };

    private static readonly HashSet<string> HiddenOnSuccessTools = new(StringComparer.Ordinal)
    {
        "Read",
        "Edit",
        "MultiEdit",
        "TodoWrite",
        "TaskCreate",
        "TaskUpdate",
        "TaskList",
        "TaskGet"
    };

    private static readonly HashSet<string> NoArgumentTools = new(StringComparer.Ordinal)
    {
        "List",
        "TaskList",
        "TodoRead"
    };

    public static string NormalizeName(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return raw;
        return NameAliases.GetValueOrDefault(raw, raw);
    }

    /// <summary>
    /// True only for a listed tool with a non-empty result; a null or empty result is always shown.
    /// </summary>
    public static bool ShouldHideResultOnSuccess(string canonicalToolName, string resultContent)
    {
        if (string.IsNullOrEmpty(canonicalToolName)) return false;
        if (!HiddenOnSuccessTools.Contains(canonicalToolName)) return false;
        return !string.IsNullOrEmpty(resultContent);
    }

    public static bool AllowsEmptyInput(string canonicalToolName)
    {
        return !string.IsNullOrEmpty(canonicalToolName) && NoArgumentTools.Contains(canonicalToolName);
    }

    /// <summary>
    /// "mcp__server__tool" becomes "tool" and "mcp__a__b__c" becomes "b__c", while "mcp__x" is
    /// returned unchanged because it has fewer than three parts. Without the prefix, everything
    /// after the first slash is kept, so "server/tool" becomes "tool".
    /// </summary>
    public static string PrettyMcpName(string name)
    {
        if (string.IsNullOrEmpty(name)) return name;
        if (name.StartsWith("mcp__", StringComparison.Ordinal))
        {
            var parts = name.Split("__");
            if (parts.Length < 3) return name;
            return string.Join("__", parts.Skip(2));
        }
        var slash = name.IndexOf('/');
        return slash >= 0 ? name[(slash + 1)..] : name;
    }

    public static (string name, Dictionary<string, object> input) Normalize(string name, Dictionary<string, object> input, string? workingDirectory = null)
    {
        // An empty name returns the caller's own dictionary, not a copy.
        if (string.IsNullOrEmpty(name)) return (name, input ?? new Dictionary<string, object>());
        var canonical = NormalizeName(name);
        // The copy is shallow. Top-level renames leave the caller's dictionary alone, but nested
        // entries that are already Dictionary<string, object> are renamed in place.
        var d = input == null ? new Dictionary<string, object>() : new Dictionary<string, object>(input);

        switch (canonical)
        {
            case "Read":
            case "Write":
                RenameFilePath(d);
                break;
            case "Edit":
                // NormalizeEdit returns a value only when it promotes the call to MultiEdit. Null
                // means the call stays an Edit.
                if (NormalizeEdit(d) is { } editResult) return editResult;
                break;
            case "MultiEdit":
                RenameFilePath(d);
                LiftCodexChangePath(d);
                NormalizeEditEntries(d);
                break;
            case "TodoWrite":
                NormalizeTodoWrite(d);
                break;
            case "List":
                DefaultListPath(d, workingDirectory);
                break;
            case "Skill":
                // Renaming capability before name means capability wins when both are present, and
                // name is then left in place.
                RenameKey(d, "capability", "skill");
                RenameKey(d, "name", "skill");
                if (!d.ContainsKey("skill") && d.TryGetValue("capability_id", out var capId))
                {
                    var capStr = capId is JsonElement e1 && e1.ValueKind == JsonValueKind.String ? e1.GetString() : capId as string;
                    // Only a "skill:" prefix is unwrapped: "skill:foo" gives skill "foo", and any
                    // other capability_id stays as it is.
                    string maybeSkill = capStr != null && capStr.StartsWith("skill:", StringComparison.Ordinal) ? capStr["skill:".Length..] : null;
                    if (!string.IsNullOrEmpty(maybeSkill))
                    {
                        d["skill"] = maybeSkill;
                        d.Remove("capability_id");
                    }
                }
                break;
            case "Agent":
                // The raw name is passed, not the canonical one, because DelegationSubagentTypes
                // holds raw names.
                SynthesizeSubagentType(d, name);
                break;
        }

        return (canonical, d);
    }

    private static (string, Dictionary<string, object>)? NormalizeEdit(Dictionary<string, object> d)
    {
        RenameFilePath(d);
        LiftCodexChangePath(d);
        if (d.TryGetValue("edits", out var editsValue) && ReadArray(editsValue) is { } editsArr)
        {
            // With more than one entry the call becomes MultiEdit, and any non-object entry is
            // replaced by an empty dictionary.
            if (editsArr.Count > 1)
            {
                d["edits"] = editsArr.Select(e => (object)NormalizeEditEntry(ReadObject(e) ?? new Dictionary<string, object>())).ToList();
                return ("MultiEdit", d);
            }
            // A single entry is flattened to the top level and edits is removed even if that entry
            // is not an object. An empty array is left untouched.
            if (editsArr.Count == 1)
            {
                if (ReadObject(editsArr[0]) is { } singleEdit)
                {
                    var s = NormalizeEditEntry(singleEdit);
                    FlattenEditEntry(d, s);
                }
                d.Remove("edits");
            }
        }

        // These renames run after flattening and never overwrite, so flattened snake_case keys win
        // over camelCase top-level keys.
        RenameKey(d, "oldString", "old_string");
        RenameKey(d, "oldText", "old_string");
        RenameKey(d, "newString", "new_string");
        RenameKey(d, "newText", "new_string");
        RenameKey(d, "replaceAll", "replace_all");
        return null;
    }

    private static void NormalizeEditEntries(Dictionary<string, object> d)
    {
        if (!d.TryGetValue("edits", out var editsValue)) return;
        if (ReadArray(editsValue) is not { } editsArr) return;
        d["edits"] = editsArr.Select(e => (object)NormalizeEditEntry(ReadObject(e) ?? new Dictionary<string, object>())).ToList();
    }

    private static Dictionary<string, object> NormalizeEditEntry(Dictionary<string, object> e)
    {
        RenameKey(e, "oldString", "old_string");
        RenameKey(e, "oldText", "old_string");
        RenameKey(e, "newString", "new_string");
        RenameKey(e, "newText", "new_string");
        RenameKey(e, "replaceAll", "replace_all");
        return e;
    }

    private static void FlattenEditEntry(Dictionary<string, object> target, Dictionary<string, object> entry)
    {
        // TryAdd keeps existing top-level values. If old_string is already set, the entry's value
        // is dropped.
        if (entry.TryGetValue("old_string", out var oldStr)) target.TryAdd("old_string", oldStr);
        if (entry.TryGetValue("new_string", out var newStr)) target.TryAdd("new_string", newStr);
        if (entry.TryGetValue("replace_all", out var replAll)) target.TryAdd("replace_all", replAll);
    }

    private static void NormalizeTodoWrite(Dictionary<string, object> d)
    {
        RenameKey(d, "stage_title", "stageTitle");
        if (!d.ContainsKey("todos") && d.TryGetValue("items", out var items))
        {
            d["todos"] = items;
            d.Remove("items");
        }
        if (!d.TryGetValue("todos", out var todosValue)) return;
        if (ReadArray(todosValue) is not { } arr) return;
        // Non-object entries are kept as they are.
        d["todos"] = arr.Select(t => ReadObject(t) is { } todoObj ? NormalizeTodoEntry(todoObj) : (object)t).ToList();
    }

    private static Dictionary<string, object> NormalizeTodoEntry(Dictionary<string, object> e)
    {
        // Content precedence is text, then subject, then title, because each later step skips a
        // key that is already set.
        if (!e.ContainsKey("content"))
        {
            if (e.TryGetValue("text", out var t1)) e["content"] = t1;
            else if (e.TryGetValue("subject", out var t2)) e["content"] = t2;
        }
        RenameKey(e, "title", "content");
        // Applies only when status is missing. ReadBool treats anything other than a bool true or
        // JSON true as false, so the string "true" becomes "pending".
        if (!e.ContainsKey("status") && e.TryGetValue("completed", out var done))
            e["status"] = ReadBool(done) ? "completed" : "pending";
        if (e.TryGetValue("status", out var statusVal))
        {
            var s = statusVal is JsonElement j && j.ValueKind == JsonValueKind.String ? j.GetString() : statusVal as string;
            // Only "done" is remapped; any other status value is kept.
            if (s == "done") e["status"] = "completed";
        }
        return e;
    }

    private static void SynthesizeSubagentType(Dictionary<string, object> d, string rawName)
    {
        if (d.ContainsKey("subagent_type") || string.IsNullOrEmpty(rawName)) return;
        if (DelegationSubagentTypes.Contains(rawName))
            d["subagent_type"] = rawName;
    }

    private static void DefaultListPath(Dictionary<string, object> d, string? workingDirectory)
    {
        if (string.IsNullOrEmpty(workingDirectory)) return;
        // directory or dir also count as an explicit path, so the working directory is not added
        // beside them.
        if (d.ContainsKey("path") || d.ContainsKey("directory") || d.ContainsKey("dir")) return;
        d["path"] = workingDirectory;
    }

    private static void RenameFilePath(Dictionary<string, object> d)
    {
        if (d.ContainsKey("file_path")) return;
        // path beats filePath. When both exist, filePath stays as an extra key.
        if (d.TryGetValue("path", out var p)) { d["file_path"] = p; d.Remove("path"); return; }
        if (d.TryGetValue("filePath", out var fp)) { d["file_path"] = fp; d.Remove("filePath"); }
    }

    private static void LiftCodexChangePath(Dictionary<string, object> d)
    {
        if (d.ContainsKey("file_path")) return;
        if (!d.TryGetValue("changes", out var changesValue)) return;
        // Only the first change's path is lifted, and "changes" itself stays in the dictionary.
        if (ReadArray(changesValue) is not { Count: > 0 } changes) return;
        if (ReadObject(changes[0]) is { } first && first.TryGetValue("path", out var cp))
            d["file_path"] = cp;
    }

    private static void RenameKey(Dictionary<string, object> d, string from, string to)
    {
        // Never overwrites: if the target key exists, the source key is left in place as well.
        if (d.ContainsKey(to)) return;
        if (d.TryGetValue(from, out var v)) { d[to] = v; d.Remove(from); }
    }

    private static List<object>? ReadArray(object value)
    {
        // The elements stay JsonElements, and ReadObject converts them one at a time.
        if (value is JsonElement j && j.ValueKind == JsonValueKind.Array)
            return j.EnumerateArray().Select(x => (object)x).ToList();
        // Returns the same list instance, so replacing d["edits"] later assigns a new list rather
        // than editing this one.
        if (value is List<object> list) return list;
        if (value is System.Collections.IList nonGeneric)
        {
            var result = new List<object>(nonGeneric.Count);
            foreach (var item in nonGeneric) result.Add(item);
            return result;
        }
        return null;
    }

    private static Dictionary<string, object>? ReadObject(object value)
    {
        if (value is JsonElement j && j.ValueKind == JsonValueKind.Object)
            return JsonSerializer.Deserialize<Dictionary<string, object>>(j.GetRawText());
        if (value is Dictionary<string, object> dict) return dict;
        return null;
    }

    private static bool ReadBool(object value)
    {
        if (value is bool b) return b;
        // Only a bool or a JSON true counts; strings and numbers read as false.
        if (value is JsonElement j && j.ValueKind == JsonValueKind.True) return true;
        return false;
    }
}
