using Agent.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Agent.Data;

/// <summary>
/// Represents a chat session with agent, containing messages and metadata
/// </summary>
public class Chat
{
    /// <summary>
    /// Unique identifier for the chat
    /// </summary>
    public virtual int Id { get; set; }

    /// <summary>
    /// Session ID provided by the agent during initialization
    /// </summary>
    [MaxLength(255)]
    public virtual string? SessionId { get; set; }

    /// <summary>
    /// Title of the conversation
    /// </summary>
    [Required]
    [MaxLength(255)]
    public virtual string Title { get; set; } = string.Empty;

    #region statistical data

    /// <summary>
    /// Total cost of chat session in USD
    /// </summary>
    public virtual double TotalCost { get; set; } = 0;

    /// <summary>
    /// Total input/prompt cost of chat session
    /// </summary>
    public virtual double TotalInputCost { get; set; } = 0;

    /// <summary>
    /// Total output/completion cost of chat session
    /// </summary>
    public virtual double TotalOutputCost { get; set; } = 0;

    /// <summary>
    /// Total cache write cost of chat session
    /// </summary>
    public virtual double TotalCacheWriteCost { get; set; } = 0;

    /// <summary>
    /// Total cache read cost of chat session
    /// </summary>
    public virtual double TotalCacheReadCost { get; set; } = 0;

    /// <summary>
    /// Total input tokens used in chat session
    /// </summary>
    public virtual long TotalInputTokens { get; set; } = 0;

    /// <summary>
    /// Total output tokens used in chat session
    /// </summary>
    public virtual long TotalOutputTokens { get; set; } = 0;

    /// <summary>
    /// Total cache write tokens used in chat session
    /// </summary>
    public virtual long TotalCacheWriteTokens { get; set; } = 0;

    /// <summary>
    /// Total cache read tokens used in chat session
    /// </summary>
    public virtual long TotalCacheReadTokens { get; set; } = 0;

    /// <summary>
    /// Total processing time in milliseconds
    /// </summary>
    public virtual long TotalProcessingTimeMs { get; set; } = 0;

    /// <summary>
    /// Number of human-initiated messages in chat session
    /// </summary>
    public virtual long Prompts { get; set; } = 0;

    /// <summary>
    /// Number of all messages in chat
    /// </summary>
    public virtual int MessageCount { get; set; } = 0;

    /// <summary>
    /// Number of commits authored by this chat session
    /// </summary>
    public virtual int Commits { get; set; } = 0;

    /// <summary>
    /// Input tokens spent on subagent invocations within this chat session
    /// </summary>
    public virtual long AgenticInputTokens { get; set; } = 0;

    /// <summary>
    /// Output tokens spent on subagent invocations within this chat session
    /// </summary>
    public virtual long AgenticOutputTokens { get; set; } = 0;

    /// <summary>
    /// Cache write tokens spent on subagent invocations within this chat session
    /// </summary>
    public virtual long AgenticCacheWriteTokens { get; set; } = 0;

    /// <summary>
    /// Cache read tokens spent on subagent invocations within this chat session
    /// </summary>
    public virtual long AgenticCacheReadTokens { get; set; } = 0;

    /// <summary>
    /// Total USD cost spent on subagent invocations within this chat session
    /// </summary>
    public virtual double AgenticTotalCost { get; set; } = 0;

    /// <summary>
    /// Input/prompt cost spent on subagent invocations within this chat session
    /// </summary>
    public virtual double AgenticTotalInputCost { get; set; } = 0;

    /// <summary>
    /// Output/completion cost spent on subagent invocations within this chat session
    /// </summary>
    public virtual double AgenticTotalOutputCost { get; set; } = 0;

    /// <summary>
    /// Cache-write cost spent on subagent invocations within this chat session
    /// </summary>
    public virtual double AgenticTotalCacheWriteCost { get; set; } = 0;

    /// <summary>
    /// Cache-read cost spent on subagent invocations within this chat session
    /// </summary>
    public virtual double AgenticTotalCacheReadCost { get; set; } = 0;

    /// <summary>
    /// Total processing time (ms) spent on subagent invocations within this chat session
    /// </summary>
    public virtual long AgenticTotalProcessingTimeMs { get; set; } = 0;

    /// <summary>
    /// Number of subagent messages within this chat session
    /// </summary>
    public virtual int AgenticMessageCount { get; set; } = 0;

    /// <summary>
    /// System prompt for this chat session
    /// </summary>
    public virtual string? SystemPrompt { get; set; }

    /// <summary>
    /// Agent model used in chat session
    /// </summary>
    [MaxLength(255)]
    public virtual string? Model { get; set; }

    /// <summary>
    /// Agent skill of chat session (powershell, csharp, chrome-browser etc.)
    /// </summary>
    [MaxLength(255)]
    public virtual string? Skill { get; set; }

    #endregion

    /// <summary>
    /// Human-readable label for the chat (e.g. subagent work!)
    /// </summary>
    [MaxLength(255)]
    public virtual string? Label { get; set; }

    /// <summary>
    /// Navigation property for parent chat
    /// </summary>
    public virtual Chat? ParentChat { get; set; }

    /// <summary>
    /// Foreign key to the parent chat (NULL means this is a parent/root chat)
    /// </summary>
    public virtual int? ParentChatId { get; set; }

    /// <summary>
    /// Identifies which agent created this chat.
    /// For the main agent, this is null.
    /// For subagents, this is the AgentId from their AICard.
    /// </summary>
    [MaxLength(50)]
    public virtual string? AgentId { get; set; }

    /// <summary>
    /// Description of the agent operating this chat.
    /// </summary>
    [MaxLength(500)]
    public virtual string? AgentDescription { get; set; }

    /// <summary>
    /// Timestamp when the chat session was created
    /// </summary>
    public virtual DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Timestamp when the chat session was last updated
    /// </summary>
    public virtual DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Navigation property for all messages in this chat
    /// </summary>
    public virtual IList<ChatMessage> Messages { get; set; } = new List<ChatMessage>();

    /// <summary>
    /// Navigation property for commits authored by this chat
    /// </summary>
    public virtual IList<Commit> CommitsList { get; set; } = new List<Commit>();
}

/// <summary>
/// Individual message within a chat session
/// </summary>
public class ChatMessage
{
    /// <summary>
    /// Holds the object last read or written through Content, so repeated reads skip
    /// deserialization. It is cleared only by the Content setter; assigning ContentJson directly
    /// leaves this cache in place, and Content keeps returning the earlier object until Content is
    /// set again.
    /// </summary>
    private MessageContent? _cachedContent;

    /// <summary>
    /// Unique identifier for the message
    /// </summary>
    public virtual int Id { get; set; }

    /// <summary>
    /// Foreign key to the parent chat
    /// </summary>
    [Required]
    public virtual int ChatId { get; set; }

    /// <summary>
    /// Session ID for compact usage info identification (from compactMetadata)
    /// </summary>
    [MaxLength(255)]
    public virtual string? SessionId { get; set; }

    /// <summary>
    /// Role of the message sender: 'user', 'assistant', 'system', 'tool'
    /// </summary>
    [Required]
    [MaxLength(50)]
    public virtual string Role { get; set; } = string.Empty;

    /// <summary>
    /// Type of message content: 'userInput', 'assistant', 'toolUse', 'toolResult', 'usageInfo', 'error', 'permissionRequest'
    /// </summary>
    [Required]
    [MaxLength(50)]
    public virtual string MessageType { get; set; } = string.Empty;

    /// <summary>
    /// Cost of this message in USD
    /// </summary>
    public virtual double Cost { get; set; }


    /// <summary>
    /// Input tokens used for this message
    /// </summary>
    public virtual int InputTokens { get; set; }

    /// <summary>
    /// Output tokens used for this message
    /// </summary>
    public virtual int OutputTokens { get; set; }

    /// <summary>
    /// Cache write tokens used for this message
    /// </summary>
    public virtual int CacheWriteTokens { get; set; }

    /// <summary>
    /// Cache read tokens used for this message
    /// </summary>
    public virtual int CacheReadTokens { get; set; }

    /// <summary>
    /// Duration of message in milliseconds
    /// </summary>
    public virtual int ProcessingTimeMs { get; set; }

    /// <summary>
    /// JSON-serialized content data
    /// </summary>
    [Required]
    public virtual string ContentJson { get; set; } = string.Empty;

    /// <summary>
    /// List of tools used in this message
    /// </summary>
    [MaxLength(4000)]
    public virtual string ToolCalls { get; set; } = string.Empty;

    /// <summary>
    /// Raw message, e.g. Claude message JSON
    /// </summary>
    public virtual string Raw { get; set; } = string.Empty;

    /// <summary>
    /// Timestamp when the message was created
    /// </summary>
    public virtual DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Navigation property for the parent chat
    /// </summary>
    [JsonIgnore]
    [ForeignKey(nameof(ChatId))]
    public virtual Chat? Chat { get; set; }

    /// <summary>
    /// Deserializes ContentJson to MessageContent object
    /// </summary>
    [NotMapped]
    public virtual MessageContent? Content
    {
        // Reading order matters: the empty check runs before the cache check, so an empty
        // ContentJson yields null even when a cached object is still held.
        get
        {
            // Null and empty string both count as no content; no deserialization is attempted for
            // either.
            if (string.IsNullOrEmpty(ContentJson))
            {
                // Callers must handle a null Content for messages stored without content JSON.
                return null;
            }

            // Return cached content if available
            if (_cachedContent != null)
            {
                // The cached instance is shared, not copied, so changes made to it by a caller are
                // seen by every later read until Content is reassigned.
                return _cachedContent;
            }

            // Deserialize content JSON string manually
            var options = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = false,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            };

            // A fresh options object is built for each cache miss. The type of the result is
            // chosen from the discriminator written through the JsonDerivedType attributes on
            // MessageContent; a payload whose discriminator matches none of them, or malformed
            // JSON, makes Deserialize throw, and the exception escapes the getter. A JSON literal
            // null gives null, and since the cache stays null it will be parsed again on the next
            // read.
            _cachedContent = JsonSerializer.Deserialize<MessageContent>(ContentJson, options);

            // Returned object is the same reference now kept in the cache.
            return _cachedContent;
        }
        // Writing through this property keeps ContentJson and the cache in step; it is the only
        // path that updates both together.
        set
        {
            // Null clears both the stored JSON and the cache, so a later read returns null through
            // the empty check.
            if (value == null)
            {
                // ContentJson is declared non-nullable and marked Required, so a row cleared this
                // way carries null into a required column when it is saved.
                ContentJson = null;
                _cachedContent = null;

                // Returning here skips serialization, which has nothing to serialize for a null
                // value.
                return;
            }

            // Serialize to JSON string for storage
            ContentJson = Extensions.Serialize(value);
            // The assigned object itself is cached rather than a round-tripped copy, so a read
            // right after a write returns the caller's instance even if the JSON would deserialize
            // differently.
            _cachedContent = value;
        }
    }
}
