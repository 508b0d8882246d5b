/*
 * These are deserialization targets for a Codex usage reply. JsonPropertyName attributes map the
 * snake_case keys, and every nested object is nullable, so a missing plan, rate limit or window
 * reads as null.
 */
using System.Text.Json.Serialization;

namespace Agent.Models;

/// <summary>
/// ChatGPT's Codex usage answer (backend-api/wham/usage), snake_case as upstream sends it.
/// </summary>
public class CodexQuotaUsageResponse
{
    [JsonPropertyName("plan_type")]
    public string? PlanType { get; set; }

    [JsonPropertyName("rate_limit")]
    public CodexRateLimit? RateLimit { get; set; }
}

public class CodexRateLimit
{
    [JsonPropertyName("primary_window")]
    public CodexQuotaWindow? PrimaryWindow { get; set; }

    [JsonPropertyName("secondary_window")]
    public CodexQuotaWindow? SecondaryWindow { get; set; }
}

public class CodexQuotaWindow
{
    /// <summary>
    /// UsedPercent is not nullable, so a window without used_percent reads as 0.
    /// </summary>
    [JsonPropertyName("used_percent")]
    public double UsedPercent { get; set; }

    [JsonPropertyName("limit_window_seconds")]
    public long? LimitWindowSeconds { get; set; }

    /// <summary>Epoch seconds.</summary>
    [JsonPropertyName("reset_at")]
    public long? ResetAt { get; set; }

    /// <summary>
    /// This is a relative countdown in seconds, given beside the absolute ResetAt. Either one may
    /// be null.
    /// </summary>
    [JsonPropertyName("reset_after_seconds")]
    public long? ResetAfterSeconds { get; set; }
}
