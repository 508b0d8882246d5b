/*
 * Describes the hook setup: HooksConfig and HookDefinition map hooks.yml through YamlDotNet
 * aliases, HookRequest maps the snake_case JSON a hook command posts through Newtonsoft.Json, and
 * HookLogEntry records how one request was handled.
 */
using Newtonsoft.Json;
using YamlDotNet.Serialization;

namespace Agent.Models;

/// <summary>
/// hooks.yml: section (PreToolUse, UserPromptSubmit) → matcher (tool name or "*") → rules.
/// </summary>
public class HooksConfig
{
    /// <summary>
    /// Both sections start empty, so a file that omits a section leaves an empty dictionary rather
    /// than null.
    /// </summary>
    public Dictionary<string, List<HookDefinition>> PreToolUse { get; set; } = new();
    public Dictionary<string, List<HookDefinition>> UserPromptSubmit { get; set; } = new();
}

/// <summary>
/// One rule: "deny" (Pattern, Regex, Message) or "execute" (Command).
/// </summary>
public class HookDefinition
{
    [YamlMember(Alias = "type")]
    public string Type { get; set; } = string.Empty;

    [YamlMember(Alias = "pattern")]
    public string? Pattern { get; set; }

    [YamlMember(Alias = "regex")]
    public bool Regex { get; set; }

    [YamlMember(Alias = "message")]
    public string? Message { get; set; }

    [YamlMember(Alias = "command")]
    public string? Command { get; set; }
}

/// <summary>
/// The payload a hook command posts to api/hooks/execute.
/// </summary>
public class HookRequest
{
    [JsonProperty("session_id")]
    public string? SessionId { get; set; }

    [JsonProperty("hook_event_name")]
    public string? HookEventName { get; set; }

    [JsonProperty("tool_name")]
    public string? ToolName { get; set; }

    /// <summary>
    /// Because the values are typed object, Newtonsoft.Json fills them with scalars or with JToken
    /// objects for nested input.
    /// </summary>
    [JsonProperty("tool_input")]
    public Dictionary<string, object>? ToolInput { get; set; }
}

public class HookLogEntry
{
    public string? SessionId { get; set; }
    public string? HookEventName { get; set; }
    public string? ToolName { get; set; }
    public bool Success { get; set; }
    public string? Details { get; set; }
    public string? ErrorMessage { get; set; }
    public TimeSpan ProcessingTime { get; set; }
    /// <summary>
    /// Unless it is set, the timestamp is the UTC time at which the entry object was created.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}
