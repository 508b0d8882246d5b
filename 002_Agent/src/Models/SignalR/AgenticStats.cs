namespace Agent.Models.SignalR;

/// <summary>
/// Totals of a chat's sub-agent runs, sent with subagentStatsUpdate.
/// </summary>
public class AgenticStats
{
    public long TotalInputTokens { get; set; }
    public long TotalOutputTokens { get; set; }
    public long TotalCacheWriteTokens { get; set; }
    public long TotalCacheReadTokens { get; set; }
    public double TotalCost { get; set; }
    public long TotalProcessingTimeMs { get; set; }
    public int TotalMessageCount { get; set; }
}
