using System.Text.Json.Serialization;

namespace Agent.DTOs.RemoteApi
{
    /// <summary>
    /// Body of POST api/remote/chats; the prompt, when given, is queued as the chat's first message.
    /// </summary>
    public class CreateChatRequestDto
    {
        /// <summary>
        /// Every field is optional and left null when absent from the body.
        /// </summary>
        [JsonPropertyName("title")]
        public string? Title { get; set; }

        [JsonPropertyName("model")]
        public string? Model { get; set; }

        [JsonPropertyName("skill")]
        public string? Skill { get; set; }

        [JsonPropertyName("systemPrompt")]
        public string? SystemPrompt { get; set; }

        [JsonPropertyName("prompt")]
        public string? Prompt { get; set; }

        [JsonPropertyName("botId")]
        public string? BotId { get; set; }
    }

    public class CreateChatResponseDto
    {
        [JsonPropertyName("chatId")]
        public int ChatId { get; set; }

        [JsonPropertyName("url")]
        public string Url { get; set; } = string.Empty;

        [JsonPropertyName("status")]
        public string Status { get; set; } = string.Empty;

        [JsonPropertyName("createdAt")]
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// BotLinked and BotLinkNote are nullable. With System.Text.Json defaults they are written
        /// as null, not left out.
        /// </summary>
        [JsonPropertyName("botLinked")]
        public bool? BotLinked { get; set; }

        [JsonPropertyName("botLinkNote")]
        public string? BotLinkNote { get; set; }
    }

    public class ErrorResponseDto
    {
        [JsonPropertyName("error")]
        public string Error { get; set; } = string.Empty;

        [JsonPropertyName("message")]
        public string Message { get; set; } = string.Empty;

        [JsonPropertyName("details")]
        public string? Details { get; set; }
    }

    public class BotsResponseDto
    {
        [JsonPropertyName("bots")]
        public List<RemoteBotDto> Bots { get; set; } = new();
    }

    public class RemoteBotDto
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("title")]
        public string Title { get; set; } = string.Empty;

        [JsonPropertyName("enabled")]
        public bool Enabled { get; set; }

        [JsonPropertyName("running")]
        public bool Running { get; set; }

        [JsonPropertyName("pollingError")]
        public string? PollingError { get; set; }
    }

    public class ChatStatusResponseDto
    {
        [JsonPropertyName("chatId")]
        public int ChatId { get; set; }

        /// <summary>
        /// "processing", "queued" or "completed".
        /// </summary>
        [JsonPropertyName("status")]
        public string Status { get; set; } = string.Empty;

        [JsonPropertyName("title")]
        public string Title { get; set; } = string.Empty;

        [JsonPropertyName("createdAt")]
        public DateTime CreatedAt { get; set; }

        [JsonPropertyName("updatedAt")]
        public DateTime UpdatedAt { get; set; }

        [JsonPropertyName("messageCount")]
        public int MessageCount { get; set; }

        [JsonPropertyName("totalCost")]
        public double TotalCost { get; set; }
    }

    public class MessagesResponseDto
    {
        [JsonPropertyName("chatId")]
        public int ChatId { get; set; }

        [JsonPropertyName("messages")]
        public List<RemoteApiMessageDto> Messages { get; set; } = new();

        [JsonPropertyName("since")]
        public string? Since { get; set; }
    }

    public class RemoteApiMessageDto
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("role")]
        public string Role { get; set; } = string.Empty;

        [JsonPropertyName("content")]
        public string Content { get; set; } = string.Empty;

        [JsonPropertyName("createdAt")]
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Tokens starts as an empty TokenCountDto, so it is never null in a new DTO. It holds only
        /// input and output counts, without the cache counts that MessageDto carries.
        /// </summary>
        [JsonPropertyName("tokens")]
        public TokenCountDto Tokens { get; set; } = new();

        /// <summary>
        /// Cost is a double, as in MessageDto.
        /// </summary>
        [JsonPropertyName("cost")]
        public double Cost { get; set; }
    }

    public class TokenCountDto
    {
        [JsonPropertyName("input")]
        public int Input { get; set; }

        [JsonPropertyName("output")]
        public int Output { get; set; }
    }

    public class QueuedPromptDto
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("prompt")]
        public string Prompt { get; set; } = string.Empty;

        /// <summary>
        /// Here IsPaused is a plain bool, while the replace request takes a bool? so that null can
        /// mean "keep".
        /// </summary>
        [JsonPropertyName("isPaused")]
        public bool IsPaused { get; set; }

        [JsonPropertyName("model")]
        public string? Model { get; set; }

        [JsonPropertyName("createdAt")]
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// Wraps one prompt, while QueuedPromptsResponseDto wraps the whole list.
    /// </summary>
    public class QueuedPromptResponseDto
    {
        [JsonPropertyName("chatId")]
        public int ChatId { get; set; }

        [JsonPropertyName("prompt")]
        public QueuedPromptDto Prompt { get; set; } = new();
    }

    public class QueuedPromptsResponseDto
    {
        [JsonPropertyName("chatId")]
        public int ChatId { get; set; }

        [JsonPropertyName("prompts")]
        public List<QueuedPromptDto> Prompts { get; set; } = new();
    }

    public class AddQueuedPromptRequestDto
    {
        [JsonPropertyName("prompt")]
        public string Prompt { get; set; } = string.Empty;

        [JsonPropertyName("model")]
        public string? Model { get; set; }
    }

    /// <summary>
    /// The chat's whole new queue, in order. Id 0 adds a prompt; a known id keeps that row; a null
    /// IsPaused keeps the row's pause state.
    /// </summary>
    public class ReplaceQueuedPromptsRequestDto
    {
        [JsonPropertyName("prompts")]
        public List<ReplaceQueuedPromptItemDto> Prompts { get; set; } = new();
    }

    public class ReplaceQueuedPromptItemDto
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("prompt")]
        public string Prompt { get; set; } = string.Empty;

        [JsonPropertyName("isPaused")]
        public bool? IsPaused { get; set; }
    }
}
