/*
 * Plain JSON contracts for build state: one build's status, timing, diagnostics, chat link and
 * per-build sound and display settings. A build is wrapped either in a status update with an event
 * type or in a list with total and running counts. The JsonPropertyName attributes fix the
 * camelCase wire names whatever naming policy the serializer uses.
 */
using System.Text.Json.Serialization;

namespace Agent.DTOs;

/// <summary>
/// Pairs one build snapshot with the kind of event that produced it. Build starts as a new
/// BuildDto, so a payload without "build" gives an empty build rather than null.
/// </summary>
public class BuildStatusUpdateDto
{
    [JsonPropertyName("build")]
    public BuildDto Build { get; set; } = new();

    [JsonPropertyName("eventType")]
    public string EventType { get; set; } = string.Empty;
}

public class BuildDto
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("isRunning")]
    public bool IsRunning { get; set; }

    [JsonPropertyName("isWaitingForDelay")]
    public bool IsWaitingForDelay { get; set; }

    /// <summary>
    /// LastTrigger is not nullable and becomes DateTime.MinValue when absent, while StartTime,
    /// EndTime and Duration below stay null for a build that has not reached those points.
    /// </summary>
    [JsonPropertyName("lastTrigger")]
    public DateTime LastTrigger { get; set; }

    [JsonPropertyName("startTime")]
    public DateTime? StartTime { get; set; }

    [JsonPropertyName("endTime")]
    public DateTime? EndTime { get; set; }

    [JsonPropertyName("duration")]
    public long? Duration { get; set; }

    [JsonPropertyName("errors")]
    public string Errors { get; set; } = string.Empty;

    [JsonPropertyName("warnings")]
    public string Warnings { get; set; } = string.Empty;

    [JsonPropertyName("errorCount")]
    public int ErrorCount { get; set; }

    [JsonPropertyName("warningCount")]
    public int WarningCount { get; set; }

    [JsonPropertyName("output")]
    public string Output { get; set; } = string.Empty;

    [JsonPropertyName("chatId")]
    public string? ChatId { get; set; }

    /// <summary>
    /// Display and Autofix default to "always" when the payload omits them, whereas the other
    /// string settings default to empty.
    /// </summary>
    [JsonPropertyName("display")]
    public string Display { get; set; } = "always";

    [JsonPropertyName("autofix")]
    public string Autofix { get; set; } = "always";

    [JsonPropertyName("startSound")]
    public string StartSound { get; set; } = string.Empty;

    [JsonPropertyName("endSound")]
    public string EndSound { get; set; } = string.Empty;

    [JsonPropertyName("errorSound")]
    public string ErrorSound { get; set; } = string.Empty;

    [JsonPropertyName("warningSound")]
    public string WarningSound { get; set; } = string.Empty;

    [JsonPropertyName("successSound")]
    public string SuccessSound { get; set; } = string.Empty;

    /// <summary>
    /// A payload without soundVolume gets full volume, 1.0.
    /// </summary>
    [JsonPropertyName("soundVolume")]
    public double SoundVolume { get; set; } = 1.0;
}

/// <summary>
/// TotalCount and RunningCount are separate fields and are not computed from Builds here.
/// </summary>
public class BuildListDto
{
    [JsonPropertyName("totalCount")]
    public int TotalCount { get; set; }

    [JsonPropertyName("runningCount")]
    public int RunningCount { get; set; }

    [JsonPropertyName("builds")]
    public List<BuildDto> Builds { get; set; } = [];
}
