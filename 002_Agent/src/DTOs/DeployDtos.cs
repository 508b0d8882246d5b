using System.Text.Json.Serialization;
using Agent.Services.Deploy.Issues;

namespace Agent.DTOs;

/// <summary>
/// Hub message "deployStatusUpdate".
/// </summary>
public class DeployStatusUpdateDto
{
    /// <summary>
    /// The wire names are fixed by JsonPropertyName, so renaming a C# property does not change the
    /// payload, whatever naming policy the serializer uses.
    /// </summary>
    [JsonPropertyName("deploy")]
    public DeployDto Deploy { get; set; } = new();

    [JsonPropertyName("eventType")]
    public string EventType { get; set; } = string.Empty;
}

public class DeployDto
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("isRunning")]
    public bool IsRunning { get; set; }

    /// <summary>
    /// LastTrigger is never null and reads as DateTime.MinValue when unset. StartTime, EndTime and
    /// Duration may be null.
    /// </summary>
    [JsonPropertyName("lastTrigger")]
    public DateTime LastTrigger { get; set; }

    [JsonPropertyName("startTime")]
    public DateTime? StartTime { get; set; }

    [JsonPropertyName("endTime")]
    public DateTime? EndTime { get; set; }

    [JsonPropertyName("duration")]
    public long? Duration { get; set; }

    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;

    [JsonPropertyName("os")]
    public string Os { get; set; } = string.Empty;

    [JsonPropertyName("url")]
    public string Url { get; set; } = string.Empty;

    [JsonPropertyName("output")]
    public string Output { get; set; } = string.Empty;

    [JsonPropertyName("issues")]
    public DeployIssuesDto? Issues { get; set; }

    [JsonPropertyName("startSound")]
    public string StartSound { get; set; } = string.Empty;

    [JsonPropertyName("endSound")]
    public string EndSound { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to 1.0, so a deploy built without a volume plays at that level rather than silent.
    /// </summary>
    [JsonPropertyName("soundVolume")]
    public double SoundVolume { get; set; } = 1.0;
}

public class DeployListDto
{
    [JsonPropertyName("deploys")]
    public List<DeployDto> Deploys { get; set; } = [];

    [JsonPropertyName("totalCount")]
    public int TotalCount { get; set; }

    [JsonPropertyName("runningCount")]
    public int RunningCount { get; set; }

    [JsonPropertyName("parsingError")]
    public string? ParsingError { get; set; }

    [JsonPropertyName("parsingErrorTime")]
    public DateTime? ParsingErrorTime { get; set; }
}

/// <summary>
/// Errors and warnings seen in a deploy's output (hub message "deployIssuesUpdate" and deploy status).
/// </summary>
public class DeployIssuesDto
{
    [JsonPropertyName("errorCount")]
    public int ErrorCount { get; set; }

    [JsonPropertyName("warningCount")]
    public int WarningCount { get; set; }

    [JsonPropertyName("overflowErrorCount")]
    public int OverflowErrorCount { get; set; }

    [JsonPropertyName("overflowWarningCount")]
    public int OverflowWarningCount { get; set; }

    [JsonPropertyName("updatedAtUtc")]
    public DateTime UpdatedAtUtc { get; set; }

    [JsonPropertyName("issues")]
    public List<DeployIssueDto> Issues { get; set; } = [];

    /// <summary>
    /// The issue list is built anew with ToList, so later changes to the snapshot's list do not
    /// reach this DTO.
    /// </summary>
    public static DeployIssuesDto FromSnapshot(DeployIssuesSnapshot snapshot) => new()
    {
        ErrorCount = snapshot.ErrorCount,
        WarningCount = snapshot.WarningCount,
        OverflowErrorCount = snapshot.OverflowErrorCount,
        OverflowWarningCount = snapshot.OverflowWarningCount,
        UpdatedAtUtc = snapshot.UpdatedAtUtc,
        Issues = snapshot.Issues.Select(i => new DeployIssueDto
        {
            Type = i.Type,
            Message = i.Message,
            Count = i.Count,
            FirstSeenUtc = i.FirstSeenUtc,
            LastSeenUtc = i.LastSeenUtc
        }).ToList()
    };
}

public class DeployIssueDto
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonPropertyName("count")]
    public int Count { get; set; }

    [JsonPropertyName("firstSeenUtc")]
    public DateTime FirstSeenUtc { get; set; }

    [JsonPropertyName("lastSeenUtc")]
    public DateTime LastSeenUtc { get; set; }
}
