using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Agent.Services.Proxy.Models;
using Agent.Services.Proxy.Reasoning;

namespace Agent.Services.Proxy.DeepSeek;

/// <summary>
/// What a streamed reply has said so far: its text, reasoning and tool calls.
/// </summary>
public class StreamAccumulator
{
    public StringBuilder Content { get; } = new();
    public StringBuilder Reasoning { get; } = new();
    /// <summary>
    /// Keyed by the chunk's tool-call index, so calls come out in index order whatever order they
    /// arrive in.
    /// </summary>
    public SortedDictionary<int, ToolCall> ToolCalls { get; } = new();
}

/// <summary>
/// Reads DeepSeek replies on their way back: the model name is reported as the client asked for
/// it, and the reasoning of each reply is cached under the assistant message it belongs to.
/// </summary>
public class DeepSeekResponseProcessor
{
    private readonly ReasoningCache _cache;

    public DeepSeekResponseProcessor(ReasoningCache cache)
    {
        _cache = cache;
    }

    public byte[] ProcessStreamChunk(byte[] chunk, string model, StreamAccumulator accumulator, string scope)
    {
        // Each chunk must be one complete JSON object, or parsing throws.
        var root = JsonNode.Parse(chunk)!.AsObject();
        var delta = root["choices"]?[0]?["delta"];
        if (delta != null)
        {
            accumulator.Content.Append(delta["content"]?.GetValue<string>());
            accumulator.Reasoning.Append(delta["reasoning_content"]?.GetValue<string>());
            foreach (var call in delta["tool_calls"]?.AsArray() ?? new JsonArray())
            {
                // A call without an index is treated as index 0.
                var index = call!["index"]?.GetValue<int>() ?? 0;
                if (!accumulator.ToolCalls.TryGetValue(index, out var toolCall))
                    accumulator.ToolCalls[index] = toolCall = new ToolCall { Type = "function", Function = new FunctionCall() };
                // Id and name are taken from the first chunk that carries them. Argument fragments
                // are appended in arrival order.
                toolCall.Id ??= call["id"]?.GetValue<string>();
                toolCall.Function!.Name ??= call["function"]?["name"]?.GetValue<string>();
                toolCall.Function.Arguments += call["function"]?["arguments"]?.GetValue<string>();
            }
        }

        // An empty model leaves the upstream's model name in place.
        if (!string.IsNullOrEmpty(model))
            root["model"] = model;
        return Encoding.UTF8.GetBytes(root.ToJsonString());
    }

    public void OnStreamEnd(StreamAccumulator accumulator, string scope)
    {
        // Nothing is cached for a reply without reasoning.
        if (accumulator.Reasoning.Length == 0) return;
        var message = new ChatMessage
        {
            Role = "assistant",
            Content = accumulator.Content.ToString(),
            ToolCalls = accumulator.ToolCalls.Count > 0 ? accumulator.ToolCalls.Values.ToList() : null
        };
        _cache.Store(message, scope, accumulator.Reasoning.ToString());
    }

    public byte[] ProcessResponse(byte[] response, string model, List<ChatMessage>? messages, string cacheNamespace)
    {
        var root = JsonNode.Parse(response)!.AsObject();
        var reply = root["choices"]?[0]?["message"]?.Deserialize<ChatMessage>();
        // Without the request messages there is no conversation scope, so nothing is cached.
        if (reply != null && reply.HasReasoningContent() && messages != null)
            _cache.Store(reply, ReasoningCacheKeys.ConversationScope(messages, cacheNamespace), reply.ReasoningContent!);

        if (!string.IsNullOrEmpty(model))
            root["model"] = model;
        return Encoding.UTF8.GetBytes(root.ToJsonString());
    }
}
