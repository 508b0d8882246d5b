namespace Agent.Services.Proxy.Models;

public class TokenUsage
{
    public int PromptTokens { get; set; }
    public int CompletionTokens { get; set; }
    public int TotalTokens { get; set; }
    public int CacheReadTokens { get; set; }
    public int CacheWriteTokens { get; set; }
}

/// <summary>
/// One proxied request as the proxy database keeps it.
/// </summary>
public class ProxyRequestLog
{
    public long Id { get; set; }
    public string RequestId { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the UTC time the log object is created.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public int? ChatId { get; set; }
    public string ModelName { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string ProviderType { get; set; } = string.Empty;
    public int PromptTokens { get; set; }
    public int CompletionTokens { get; set; }
    public int TotalTokens { get; set; }
    public int CacheReadTokens { get; set; }
    public int CacheWriteTokens { get; set; }
    public int DurationMs { get; set; }
    public bool IsStreaming { get; set; }
    public bool IsError { get; set; }
    public int StatusCode { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    public string ErrorDetails { get; set; } = string.Empty;
    public int MessagesCount { get; set; }
    public string RequestHeaders { get; set; } = string.Empty;
    public string RequestBody { get; set; } = string.Empty;
    public string ResponseHeaders { get; set; } = string.Empty;
    public string ResponseBody { get; set; } = string.Empty;
    public string ConversionLog { get; set; } = string.Empty;
}

public class ProxyChatSummary
{
    public int ChatId { get; set; }
    public string ModelName { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public int RequestCount { get; set; }
    public DateTime FirstRequest { get; set; }
    public DateTime LastRequest { get; set; }
    public int TotalPromptTokens { get; set; }
    public int TotalCompletionTokens { get; set; }
    public int TotalCacheReadTokens { get; set; }
    public int TotalCacheWriteTokens { get; set; }
    public bool HasErrors { get; set; }
}

/// <summary>
/// The upstream a proxied request goes to.
/// </summary>
public class ProxyEndpoint
{
    public string BaseUrl { get; set; } = string.Empty;
    /// <summary>
    /// Defaults apply when settings leave these unset.
    /// </summary>
    public string ProviderType { get; set; } = "anthropic";
    public string Name { get; set; } = string.Empty;
    public string AuthType { get; set; } = "Bearer";
    public string ApiKey { get; set; } = string.Empty;
    public string? Settings { get; set; }
    /// <summary>Empty: each DeepSeek path takes its own default (chat/completions or v1/messages).</summary>
    public string ChatEndpoint { get; set; } = string.Empty;
}

public class ProxyResult
{
    public string ConversionLog { get; set; } = string.Empty;
    public int PromptTokens { get; set; }
    public int CompletionTokens { get; set; }
    public int TotalTokens { get; set; }
}

/// <summary>
/// A message of an OpenAI-format chat request, as the DeepSeek path normalizes it.
/// </summary>
public class ChatMessage
{
    [System.Text.Json.Serialization.JsonPropertyName("role")]
    public string Role { get; set; } = string.Empty;

    /// <summary>A string, or the JSON element of an array of parts.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("content")]
    public object? Content { get; set; }

    /// <summary>
    /// Omitted from the JSON when null, so a reply without tool calls carries no tool_calls key.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("tool_calls")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public List<ToolCall>? ToolCalls { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("tool_call_id")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? ToolCallId { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("name")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; set; }

    /// <summary>
    /// Omitted when null, so messages without reasoning serialize without the field.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("reasoning_content")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? ReasoningContent { get; set; }

    /// <summary>
    /// An empty string counts as no reasoning.
    /// </summary>
    public bool HasReasoningContent() => !string.IsNullOrEmpty(ReasoningContent);
}

public class ToolCall
{
    /// <summary>
    /// Every field is nullable because streamed chunks fill a call piece by piece.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public string? Id { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("type")]
    public string? Type { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("function")]
    public FunctionCall? Function { get; set; }
}

public class FunctionCall
{
    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public string? Name { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("arguments")]
    public string? Arguments { get; set; }
}
