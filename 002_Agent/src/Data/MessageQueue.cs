using System.Text.Json;
using System.Text.Json.Serialization;

namespace Agent.Data;

/// <summary>
/// A message waiting in a chat's queue until the chat is free to send it.
/// </summary>
public class MessageQueue
{
    private MessageContent? _cachedContent;

    public virtual int Id { get; set; }
    public virtual int ChatId { get; set; }
    public virtual string Role { get; set; } = string.Empty;
    public virtual string MessageType { get; set; } = string.Empty;
    public virtual string ContentJson { get; set; } = string.Empty;
    public virtual string ToolCalls { get; set; } = string.Empty;
    public virtual string Raw { get; set; } = string.Empty;
    public virtual DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public virtual DateTime? ProcessedAt { get; set; }
    public virtual int ProcessingOrder { get; set; }
    public virtual string? Model { get; set; }
    public virtual string? ErrorMessage { get; set; }
    public virtual bool IsPaused { get; set; }

    [JsonIgnore]
    public virtual Chat? Chat { get; set; }

    /// <summary>
    /// The content kept as JSON in ContentJson, in the same format as ChatMessage.Content.
    /// </summary>
    [JsonIgnore]
    public virtual MessageContent? Content
    {
        get
        {
            if (string.IsNullOrEmpty(ContentJson)) return null;
            return _cachedContent ??= JsonSerializer.Deserialize<MessageContent>(ContentJson, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            });
        }
        set
        {
            ContentJson = value == null ? string.Empty : Extensions.Serialize(value);
            _cachedContent = value;
        }
    }
}
