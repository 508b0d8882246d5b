using Agent.Models;

namespace Agent.DTOs;

/// <summary>
/// One chat row as the web client renders it (GET api/chat/{id} and the messageUpdate event).
/// </summary>
public class MessageDto
{
    public int Id { get; set; }
    public string? Content { get; set; }
    public string? Thinking { get; set; }
    public string Role { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    public bool IsProcessing { get; set; }
    public bool HasError { get; set; }
    public string? SessionId { get; set; }
    public ToolDataDto? ToolData { get; set; }
    public ToolResultDataDto? ToolResultData { get; set; }
    public List<AgentButton>? Buttons { get; set; }
    public List<AgentQuestion>? Questions { get; set; }
    public List<AgentMessageDto>? AgentMessages { get; set; }
    public int ProcessingTimeMs { get; set; }
    public double Cost { get; set; }
    public int InputTokens { get; set; }
    public int OutputTokens { get; set; }
    public int CacheWriteTokens { get; set; }
    public int CacheReadTokens { get; set; }
    public string? MessageType { get; set; }
}

/// <summary>
/// A tool call carried by a message. ToolUseId is the field it shares with ToolResultDataDto.
/// </summary>
public class ToolDataDto
{
    public string Name { get; set; } = string.Empty;
    public Dictionary<string, object> Input { get; set; } = new();
    public string? ToolUseId { get; set; }
}

public class ToolResultDataDto
{
    public string Content { get; set; } = string.Empty;
    public bool IsError { get; set; }
    public string ToolName { get; set; } = string.Empty;
    public string? ToolUseId { get; set; }
}

/// <summary>
/// Type is "queued" unless the sender sets it.
/// </summary>
public class QueuedMessageDto
{
    public int Id { get; set; }
    public string Content { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string Type { get; set; } = "queued";
    public DateTime Timestamp { get; set; }
    public bool IsPaused { get; set; }
}

/// <summary>
/// Totals are long while each message's counts are int, so sums over many messages do not overflow.
/// </summary>
public class ChatTotalsDto
{
    public long TotalProcessingTimeMs { get; set; }
    public double TotalCost { get; set; }
    public long TotalInputTokens { get; set; }
    public long TotalOutputTokens { get; set; }
    public long TotalCacheWriteTokens { get; set; }
    public long TotalCacheReadTokens { get; set; }
}

public class AgenticStatsDto
{
    public long TotalInputTokens { get; set; }
    public long TotalOutputTokens { get; set; }
    public long TotalCacheWriteTokens { get; set; }
    public long TotalCacheReadTokens { get; set; }
    public double TotalCost { get; set; }
    public long TotalProcessingTimeMs { get; set; }
    public int TotalMessageCount { get; set; }
}

public class ChatResponseDto
{
    public int ChatId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Model { get; set; }
    public string Skill { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public List<MessageDto> Messages { get; set; } = new();
    public List<QueuedMessageDto> QueuedMessages { get; set; } = new();
    public long TotalProcessingTimeMs { get; set; }
    public double TotalCost { get; set; }
    public long TotalInputTokens { get; set; }
    public long TotalOutputTokens { get; set; }
    public long TotalCacheWriteTokens { get; set; }
    public long TotalCacheReadTokens { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public int PromptsCount { get; set; }
    public int MessageCount { get; set; }
    /// <summary>
    /// Every total here is a long, like ChatTotalsDto, while MessageDto holds ints per row.
    /// </summary>
    public bool SupportsResumeFromMessage { get; set; }
    public int? ParentChatId { get; set; }
    public string? AgentId { get; set; }
    public string? AgentDescription { get; set; }
    public int SubAgentCount { get; set; }
    public AgenticStatsDto? AgenticStats { get; set; }
}

/// <summary>
/// TotalCost is a decimal here but a double in the other DTOs, so converting between them can
/// change the last digits.
/// </summary>
public class StatsPeriodDto
{
    public long PromptsCount { get; set; }
    public long MessagesCount { get; set; }
    public long TotalInputTokens { get; set; }
    public long TotalOutputTokens { get; set; }
    public long TotalCacheReadTokens { get; set; }
    public long TotalCacheWriteTokens { get; set; }
    public decimal TotalCost { get; set; }
    public long TotalProcessingTimeMs { get; set; }
}

public class StatsBreakdownDto
{
    /// <summary>
    /// Today may be null, while the other periods start as empty periods. A client must handle a
    /// missing Today but never a missing rolling window.
    /// </summary>
    public StatsPeriodDto? Today { get; set; }
    public StatsPeriodDto Last5Hours { get; set; } = new();
    public StatsPeriodDto Last24Hours { get; set; } = new();
    public StatsPeriodDto Last7Days { get; set; } = new();
    public StatsPeriodDto Last30Days { get; set; } = new();
}
