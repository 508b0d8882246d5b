/*
 * Carries one chat's row in the chat list as plain settable properties with no logic of its own.
 * String fields start empty rather than null, while Model, Messages, ParentChatId, AgentId and
 * AgentDescription may be null.
 */
using Agent.DTOs;

namespace Agent.Models;

/// <summary>
/// A chat's row in the chat list: the chat's totals and links without its messages.
/// </summary>
public class ChatListItem
{
    public int Id { get; set; }
    public string SessionId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Model { get; set; }
    public string Skill { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public double TotalCost { get; set; }
    public long TotalInputTokens { get; set; }
    public long TotalOutputTokens { get; set; }
    public long TotalCacheWriteTokens { get; set; }
    public long TotalCacheReadTokens { get; set; }
    public long TotalProcessingTimeMs { get; set; }
    public long Prompts { get; set; }
    public int MessageCount { get; set; }
    public int Commits { get; set; }
    /// <summary>
    /// Messages is nullable, so a row can be sent without any message list, and readers have to
    /// check for null before using it.
    /// </summary>
    public List<MessageDto>? Messages { get; set; }
    public int? ParentChatId { get; set; }
    public string? AgentId { get; set; }
    public string? AgentDescription { get; set; }
    public int SubAgentCount { get; set; }
    /// <summary>
    /// The Agentic fields have the same shape as AgenticStats (four token kinds, cost, processing
    /// time and message count). They are held apart from the Total fields.
    /// </summary>
    public long AgenticInputTokens { get; set; }
    public long AgenticOutputTokens { get; set; }
    public long AgenticCacheWriteTokens { get; set; }
    public long AgenticCacheReadTokens { get; set; }
    public double AgenticTotalCost { get; set; }
    public long AgenticTotalProcessingTimeMs { get; set; }
    public int AgenticMessageCount { get; set; }
}
