/*
 * Rewrites chat messages in place into a consistent shape: thinking blocks are stripped from text,
 * the legacy "function" role and empty tool call fields are filled in, and assistant turns that
 * make tool calls or follow a tool result can get missing reasoning from a cache or a placeholder.
 * NormalizeMessages walks the list in order and gives each message the messages before it, which
 * decide whether reasoning is needed and scope the cache lookup. The returned list holds the same
 * message objects, not copies. Per-message flags let callers count how reasoning was handled.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Agent.Services.Proxy.Models;
using Agent.Services.Proxy.Reasoning;

namespace Agent.Services.Proxy.Converters;

public class MessageNormalizer
{
    /// <summary>
    /// Supplies previously stored reasoning text for assistant messages.
    /// </summary>
    private readonly ReasoningCache _cache;
    /// <summary>
    /// Non-greedy with Singleline, so each think pair is removed on its own even across newlines;
    /// an unclosed tag is left as is.
    /// </summary>
    private static readonly Regex ThinkingBlockRegex = new(
        @"<think\s*>.*?</think\s*>",
        RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly Regex ThinkingTagRegex = new(
        @"<thinking\s*>.*?</thinking\s*>",
        RegexOptions.Compiled | RegexOptions.Singleline);

    public MessageNormalizer(ReasoningCache cache)
    {
        _cache = cache;
    }

    /// <summary>
    /// Mutates the given message and returns it with at most one true flag; all three stay false
    /// when no repair was needed or reasoning was already present.
    /// </summary>
    public (ChatMessage message, bool reasoningWasCached, bool reasoningWasPlaceholder, bool reasoningWasMissing)
        NormalizeMessage(ChatMessage message, List<ChatMessage> priorMessages, string cacheNamespace, bool repairReasoning, string missingStrategy)
    {
        var reasoningWasCached = false;
        var reasoningWasPlaceholder = false;
        var reasoningWasMissing = false;

        NormalizeContent(message);

        // Renamed before FilterFields runs, so such messages get the tool field rules.
        if (message.Role == "function")
            message.Role = "tool";

        if (message.ToolCalls != null)
        {
            foreach (var toolCall in message.ToolCalls)
            {
                if (string.IsNullOrEmpty(toolCall.Type))
                    toolCall.Type = "function";
                if (toolCall.Function == null)
                    toolCall.Function = new FunctionCall();
            }
        }

        // Existing reasoning is never overwritten; only absent reasoning is filled.
        if (repairReasoning && message.Role == "assistant" && NeedsReasoning(message, priorMessages))
        {
            if (!message.HasReasoningContent())
            {
                var conversationScope = ReasoningCacheKeys.ConversationScope(priorMessages, cacheNamespace);
                // The lookup is scoped by the preceding messages and the namespace passed in.
                var cached = _cache.LookupForMessage(message, conversationScope);
                if (cached != null)
                {
                    message.ReasoningContent = cached;
                    reasoningWasCached = true;
                }
                else if (missingStrategy == "placeholder")
                {
                    message.ReasoningContent = "This is a placeholder for cached reasoning content.";
                    reasoningWasPlaceholder = true;
                }
                else
                {
                    // Any strategy other than "placeholder" leaves reasoning absent and only
                    // reports it.
                    reasoningWasMissing = true;
                }
            }
        }

        // Runs last so that fields set above are cleared again for roles that must not carry them.
        FilterFields(message);

        return (message, reasoningWasCached, reasoningWasPlaceholder, reasoningWasMissing);
    }

    public (List<ChatMessage> messages, int cached, int placeholder, int missing)
        NormalizeMessages(List<ChatMessage> messages, string cacheNamespace, bool repairReasoning, string missingStrategy)
    {
        var normalized = new List<ChatMessage>();
        var cachedCount = 0;
        var placeholderCount = 0;
        var missingCount = 0;

        for (int i = 0; i < messages.Count; i++)
        {
            // Message i sees a new list of messages 0..i-1, empty for i = 0; since earlier
            // messages were already normalized in place, a previous "function" message has already
            // become "tool" here.
            var priorMessages = messages.GetRange(0, i);
            var (normalized_msg, cached, placeholder, missing) =
                NormalizeMessage(messages[i], priorMessages, cacheNamespace, repairReasoning, missingStrategy);

            if (cached) cachedCount++;
            if (placeholder) placeholderCount++;
            if (missing) missingCount++;

            normalized.Add(normalized_msg);
        }

        return (normalized, cachedCount, placeholderCount, missingCount);
    }

    private static void NormalizeContent(ChatMessage message)
    {
        // Null content becomes an empty string rather than staying null.
        if (message.Content == null)
        {
            message.Content = "";
            return;
        }

        if (message.Content is string contentStr)
        {
            message.Content = ThinkingBlockRegex.Replace(contentStr, "");
            message.Content = ThinkingTagRegex.Replace(message.Content as string ?? "", "");
            message.Content = (message.Content as string)?.Trim() ?? "";
        }
        else if (message.Content is JsonElement jsonContent)
        {
            // Only parts with type "text" survive; image or other parts are dropped. Example:
            // parts ["Hi <think>x</think>", image, "  "] become "Hi ", as whitespace-only parts
            // are skipped and the joined result is not trimmed.
            if (jsonContent.ValueKind == JsonValueKind.Array)
            {
                var normalizedParts = new List<string>();
                foreach (var part in jsonContent.EnumerateArray())
                {
                    if (part.TryGetProperty("type", out var type) && type.GetString() == "text")
                    {
                        if (part.TryGetProperty("text", out var textElement))
                        {
                            var partText = textElement.GetString();
                            partText = ThinkingBlockRegex.Replace(partText ?? "", "");
                            partText = ThinkingTagRegex.Replace(partText, "");
                            if (!string.IsNullOrWhiteSpace(partText))
                                normalizedParts.Add(partText);
                        }
                    }
                }
                // Remaining parts are joined with newlines; content of other JSON kinds, such as
                // an object, is left unchanged.
                message.Content = normalizedParts.Count > 0
                    ? string.Join("\n", normalizedParts)
                    : "";
            }
            else if (jsonContent.ValueKind == JsonValueKind.String)
            {
                var text = jsonContent.GetString() ?? "";
                text = ThinkingBlockRegex.Replace(text, "");
                text = ThinkingTagRegex.Replace(text, "");
                message.Content = text.Trim();
            }
        }
    }

    private static bool NeedsReasoning(ChatMessage message, List<ChatMessage> priorMessages)
    {
        var toolCalls = message.ToolCalls;
        if (toolCalls != null && toolCalls.Count > 0)
            return true;

        // Only the immediately preceding message counts; a tool result two messages back does not.
        if (priorMessages.Count > 0 && priorMessages[^1].Role == "tool")
            return true;

        return false;
    }

    private static void FilterFields(ChatMessage message)
    {
        // Roles not listed here keep all their fields.
        switch (message.Role)
        {
            case "system":
            case "user":
                message.ToolCalls = null;
                message.ToolCallId = null;
                message.ReasoningContent = null;
                break;
            case "assistant":
                message.ToolCallId = null;
                break;
            case "tool":
                message.Name = null;
                message.ToolCalls = null;
                message.ReasoningContent = null;
                break;
        }
    }
}
