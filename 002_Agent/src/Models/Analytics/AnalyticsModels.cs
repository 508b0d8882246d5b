/*
 * Data shapes for the analytics responses. They cover date-range metadata, overview totals and
 * percentiles with breakdown lists, and per-bucket time series. They also cover hour-of-day and
 * day-of-week aggregates, cost breakdown items, per-agent token totals, source-code line counts
 * and error envelopes. Only AnalyticsMetadata fixes its JSON names. The others follow whatever
 * naming the serializer is set up with. The only computed member is
 * HourlyTokenData.TokensPerSecond.
 */
using System.Text.Json.Serialization;

namespace Agent.Models.Analytics;

/// <summary>
/// The attributes keep these four names in camelCase even if the serializer's naming policy
/// differs.
/// </summary>
public class AnalyticsMetadata
{
    [JsonPropertyName("firstChatDate")]
    public DateTime FirstChatDate { get; set; }

    [JsonPropertyName("lastChatDate")]
    public DateTime LastChatDate { get; set; }

    [JsonPropertyName("today")]
    public DateTime Today { get; set; }

    [JsonPropertyName("isClickHouseConfigured")]
    public bool IsClickHouseConfigured { get; set; }
}

/// <summary>
/// Plain settable counters, costs, averages and percentiles. Nothing here is derived from other
/// members, so whoever fills it keeps them consistent.
/// </summary>
public class AnalyticsOverview
{
    public long TotalChats { get; set; }
    public long TotalMessages { get; set; }
    public long TotalTools { get; set; }
    public double TotalCost { get; set; }
    public double InputCost { get; set; }
    public double OutputCost { get; set; }
    public double CacheWriteCost { get; set; }
    public double CacheReadCost { get; set; }
    public long TotalInputTokens { get; set; }
    public long TotalOutputTokens { get; set; }
    public long TotalCacheReadTokens { get; set; }
    public long TotalCacheWriteTokens { get; set; }
    public long TotalProcessingTimeMs { get; set; }
    public long TotalPrompts { get; set; }
    public long TotalCommits { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public int DaysCount { get; set; }
    public int WeeksCount { get; set; }
    public int MonthsCount { get; set; }
    public double AveragePromptsOverall { get; set; }
    public double AverageCostOverall { get; set; }
    public double AveragePrompts { get; set; }
    public double AverageMessages { get; set; }
    public double AverageCostPerChat { get; set; }
    public double AverageMessagesPerChat { get; set; }
    public double AverageProcessingTimeMs { get; set; }
    public double AverageCostPerMessage { get; set; }
    public int CompletedChats { get; set; }
    public int CompactedChats { get; set; }
    public int FailedChats { get; set; }
    public double MedianCostPerChat { get; set; }
    public double P90CostPerChat { get; set; }
    public double MedianMessagesPerChat { get; set; }
    public double P90MessagesPerChat { get; set; }
    public double MedianProcessingTimeMsPerChat { get; set; }
    public double P90ProcessingTimeMsPerChat { get; set; }
    public double MedianTokensPerChat { get; set; }
    public double P90TokensPerChat { get; set; }
    /// <summary>
    /// The three breakdown lists start empty rather than null, so an overview left unfilled still
    /// serializes as empty arrays.
    /// </summary>
    public List<BreakdownItem> ProjectBreakdown { get; set; } = new();
    public List<BreakdownItem> SkillBreakdown { get; set; } = new();
    public List<BreakdownItem> ModelBreakdown { get; set; } = new();
}

/// <summary>
/// One group of the overview's project, skill and model breakdowns: totals of the range's chats in
/// that group.
/// </summary>
public class BreakdownItem
{
    public string Name { get; set; } = string.Empty;
    public long Chats { get; set; }
    public double Cost { get; set; }
    public long Prompts { get; set; }
    public long Messages { get; set; }
    public long Tokens { get; set; }
}

/// <summary>
/// Holds one bucket of a time series, with counts, cost, tokens and processing time summed over
/// that bucket.
/// </summary>
public class ActivityDataPoint
{
    /// <summary>
    /// Date is the start of the point's bucket (hour, day, week or month).
    /// </summary>
    public DateTime Date { get; set; }
    public long Chats { get; set; }
    public long Messages { get; set; }
    public long Tools { get; set; }
    public double Cost { get; set; }
    public long InputTokens { get; set; }
    public long OutputTokens { get; set; }
    public long CacheTokens { get; set; }
    public long Prompts { get; set; }
    public long Commits { get; set; }
    public long ProcessingTimeMs { get; set; }
}

public class DailyStats
{
    /// <summary>
    /// Date is a string, unlike the DateTime dates of the other series types, and it is empty until
    /// set.
    /// </summary>
    public string Date { get; set; } = string.Empty;
    public long ChatsCreated { get; set; }
    public long MessagesSent { get; set; }
    public long ToolsUsed { get; set; }
    public double Cost { get; set; }
    public long ProcessingTimeMs { get; set; }
    public long ActiveSessions { get; set; }
    public long Prompts { get; set; }
    public long Messages { get; set; }
    public double AveragePrompts { get; set; }
    public double AverageCost { get; set; }
}

public class HourlyTokenData
{
    public DateTime Hour { get; set; }
    public long TotalTokens { get; set; }
    public long TotalInputTokens { get; set; }
    public long TotalOutputTokens { get; set; }
    public long TotalProcessingTimeMs { get; set; }
    public long MessageCount { get; set; }
    /// <summary>
    /// Output tokens per second of processing time. Multiplying by 1000d makes the division
    /// floating point: 1500 output tokens over 3000 ms gives 1500 × 1000 / 3000 = 500. It returns 0
    /// when no time is recorded, which avoids dividing by zero. Being get-only, it is written out
    /// but never read back from JSON.
    /// </summary>
    public double TokensPerSecond => TotalProcessingTimeMs > 0 
        ? TotalOutputTokens * 1000d / TotalProcessingTimeMs
        : 0;
    public DateTime Date { get; set; }
    public double AverageTotalTokens { get; set; }
    public double AverageInputTokens { get; set; }
    public double AverageCachedInputTokens { get; set; }
    public double AverageOutputTokens { get; set; }
    public double AverageCacheWriteTokens { get; set; }
    public int ChatCount { get; set; }
}

public class HourlyCostData
{
    public DateTime Hour { get; set; }
    public double TotalCost { get; set; }
    public double InputCost { get; set; }
    public double OutputCost { get; set; }
    public double CacheWriteCost { get; set; }
    public double CacheReadCost { get; set; }
    public long MessageCount { get; set; }
}

public class HourlyPromptsData
{
    public DateTime Hour { get; set; }
    public long Prompts { get; set; }
    public long Messages { get; set; }
    public long Chats { get; set; }
}

public class HourlyCommitsData
{
    public DateTime Hour { get; set; }
    public long Commits { get; set; }
}

public class HourOfDayTokenData
{
    /// <summary>
    /// Hour here is an int, not the DateTime bucket start used by the hourly series types.
    /// </summary>
    public int Hour { get; set; }
    public double AverageTokensPerSecond { get; set; }
    public long TotalTokens { get; set; }
    public long TotalOutputTokens { get; set; }
    public long TotalMessages { get; set; }
    public long TotalProcessingTimeMs { get; set; }
    public long DataPoints { get; set; }
}

public class HourlyMessageData
{
    public DateTime Hour { get; set; }
    public long TotalMessages { get; set; }
    public long TotalProcessingTimeMs { get; set; }
    public long MessageCount { get; set; }
    public double MessagesPerSecond { get; set; }
    public long CacheTokens { get; set; }
    public long InputTokens { get; set; }
    public long OutputTokens { get; set; }
}

public class HourOfDayMessageData
{
    public int Hour { get; set; }
    public double AverageMessagesPerSecond { get; set; }
    public long TotalMessages { get; set; }
    public long TotalProcessingTimeMs { get; set; }
    public long DataPoints { get; set; }
}

public class DayOfWeekTokenData
{
    /// <summary>
    /// DayOfWeek is a plain int, not the System.DayOfWeek enum. Its numbering is set by whoever
    /// fills it.
    /// </summary>
    public int DayOfWeek { get; set; }
    public double AverageTokensPerSecond { get; set; }
    public long TotalTokens { get; set; }
    public long TotalMessages { get; set; }
    public long TotalProcessingTimeMs { get; set; }
    public long DataPoints { get; set; }
}

public class DayOfWeekMessageData
{
    public int DayOfWeek { get; set; }
    public double AverageMessagesPerSecond { get; set; }
    public long TotalMessages { get; set; }
    public long TotalProcessingTimeMs { get; set; }
    public long DataPoints { get; set; }
}

public class TotalTokensByGranularityData
{
    public DateTime Hour { get; set; }
    public long CacheTokens { get; set; }
    public long InputTokens { get; set; }
    public long OutputTokens { get; set; }
}

public class CostBreakdownItem
{
    public string Label { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public double Cost { get; set; }
    public double Percentage { get; set; }
    public string Color { get; set; } = string.Empty;
}

public class TopAgentsData
{
    public string Agent { get; set; } = string.Empty;
    public long CacheTokens { get; set; }
    public long InputTokens { get; set; }
    public long OutputTokens { get; set; }
}

public class SourceCodeLanguageStats
{
    /// <summary>
    /// Marked non-null with null! but given no value, so it stays null until assigned. The default
    /// Total of SourceCodeStats starts that way.
    /// </summary>
    public string Language { get; set; } = null!;
    public long Files { get; set; }
    public long Blank { get; set; }
    public long Comment { get; set; }
    public long Code { get; set; }
}

public class SourceCodeStats
{
    public List<SourceCodeLanguageStats> Languages { get; set; } = new();
    /// <summary>
    /// Starts as an empty entry, so Total is never null, although its Language is null until set.
    /// </summary>
    public SourceCodeLanguageStats Total { get; set; } = new();
    /// <summary>
    /// Null when no version was recorded.
    /// </summary>
    public string? ClocVersion { get; set; }
    public double DurationSeconds { get; set; }
    public DateTime GeneratedAt { get; set; }
}

/// <summary>
/// Error body of a rejected analytics request: { "error": "..." }, as the other routes answer.
/// </summary>
public class ErrorResponse
{
    public string Error { get; set; } = string.Empty;
}

/// <summary>
/// Response envelope built from an error message; Data stays empty.
/// </summary>
public class ApiResponse<T> : ErrorResponse
{
    public ApiResponse(string error)
    {
        Error = error;
    }

    /// <summary>
    /// Stays default(T) unless set after construction. For an unconstrained value-type T, T? is T
    /// itself, so Data is that type's default (for example 0 for int), not null.
    /// </summary>
    public T? Data { get; set; }
}
