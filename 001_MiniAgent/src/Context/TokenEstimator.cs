/*
 * Estimates how many tokens a conversation occupies, preferring a provider-reported usage figure
 * and filling the gaps with a count of roughly four characters per token. EstimateContext finds
 * the last usable assistant usage report, takes its total as the context up to that message, and
 * adds estimates for every later message. With no usable report, it estimates every message plus
 * the system prompt and the tool JSON. Blocks that are not text are charged a flat image size.
 */
using System.Text.Json;
using MiniAgent.Types;

namespace MiniAgent.Context;

public static class TokenEstimator
{
    private const int CharsPerToken = 4;
    private const int EstimatedImageChars = 4800;
    private const string Unserializable = "[unserializable]";

    /// <summary>
    /// Total tokens a usage report stands for. A non-zero <c>total_tokens</c> is taken as the
    /// whole context size on its own. Only when no total is reported (0) are the individual
    /// components summed.
    /// </summary>
    public static long CalculateContextTokens(Usage? usage)
    {
        if (usage == null) return 0;
        return usage.TotalTokens == 0
            ? usage.Input + usage.Output + usage.CacheRead + usage.CacheWrite
            : usage.TotalTokens;
    }

    /// <summary>
    /// This is ceiling division: 9 characters give (9 + 3) / 4 = 3 tokens, and an empty string
    /// gives 0.
    /// </summary>
    public static long EstimateTextTokens(string? text) =>
        text == null ? 0 : (text.Length + CharsPerToken - 1) / CharsPerToken;

    public static long Estimate(AgentMessage message)
    {
        switch (message)
        {
            case UserMessage user:
                return EstimateTextAndImageTokens(user.Content);
            case ToolResultMessage result:
                return EstimateTextAndImageTokens(result.Content);
            case AssistantMessage assistant:
            {
                long chars = 0;
                foreach (var block in assistant.Content)
                {
                    // Any block that is not text, thinking or a tool call is charged 4800
                    // characters, which is 1200 tokens. A tool call counts its name plus its
                    // serialized arguments.
                    chars += block switch
                    {
                        TextContent text => text.Text?.Length ?? 0,
                        ThinkingContent thinking => thinking.Thinking?.Length ?? 0,
                        ToolCallContent call => (call.Name?.Length ?? 0) + SafeJsonLength(call.Arguments),
                        _ => EstimatedImageChars
                    };
                }

                return (chars + CharsPerToken - 1) / CharsPerToken;
            }
            default:
                return 0;
        }
    }

    public static ContextUsageEstimate EstimateContext(string? systemPrompt,
        IReadOnlyList<AgentMessage> messages, string? toolsJson = null)
    {
        var lastUsageIndex = LastApplicableUsageIndex(messages);
        if (lastUsageIndex >= 0 && messages[lastUsageIndex] is AssistantMessage lastUsageMessage)
        {
            // The last applicable usage report gives the context size up to that message;
            // messages after it are estimated.
            var usageTokens = CalculateContextTokens(lastUsageMessage.Usage);
            // The system prompt and tool JSON are not added in this branch; only the messages
            // after the report are estimated.
            long trailingTokens = 0;
            for (var i = lastUsageIndex + 1; i < messages.Count; i++)
                trailingTokens += Estimate(messages[i]);
            return new ContextUsageEstimate(
                usageTokens + trailingTokens,
                usageTokens,
                trailingTokens,
                lastUsageIndex);
        }

        long estimated = 0;
        foreach (var message in messages) estimated += Estimate(message);
        estimated += EstimateTextTokens(systemPrompt);
        estimated += EstimateTextTokens(toolsJson);
        return new ContextUsageEstimate(estimated, 0, estimated, null);
    }

    private static int LastApplicableUsageIndex(IReadOnlyList<AgentMessage> messages)
    {
        long latestTimestamp = long.MinValue;
        var lastUsageIndex = -1;
        for (var i = 0; i < messages.Count; i++)
        {
            // A reply counts only if it did not stop as aborted or error, reports non-zero tokens,
            // and is not older than any message before it. Because latestTimestamp is raised after
            // the check, with timestamps 10 (assistant), 20 (user) and 15 (assistant), the third
            // is rejected and index 0 is kept.
            if (messages[i] is AssistantMessage { StopReason: not StopReason.Aborted and not StopReason.Error } usageMessage &&
                usageMessage.Timestamp >= latestTimestamp &&
                CalculateContextTokens(usageMessage.Usage) > 0)
            {
                lastUsageIndex = i;
            }

            if (messages[i].Timestamp > latestTimestamp) latestTimestamp = messages[i].Timestamp;
        }

        return lastUsageIndex;
    }

    /// <summary>
    /// Content that is neither a string nor a block sequence counts as 0 tokens.
    /// </summary>
    private static long EstimateTextAndImageTokens(object? content) =>
        content switch
        {
            string text => EstimateTextTokens(text),
            IEnumerable<AgentContent> blocks => EstimateTextAndImageTokens(blocks),
            _ => 0
        };

    private static long EstimateTextAndImageTokens(IEnumerable<AgentContent> blocks)
    {
        long chars = 0;
        foreach (var block in blocks)
        {
            chars += block switch
            {
                TextContent text => text.Text?.Length ?? 0,
                _ => EstimatedImageChars
            };
        }

        return (chars + CharsPerToken - 1) / CharsPerToken;
    }

    private static int SafeJsonLength(object? value)
    {
        try
        {
            return JsonSerializer.Serialize(value, MiniAgentJson.Options).Length;
        }
        catch (Exception)
        {
            // An argument value that fails to serialize is charged the length of the placeholder
            // text, 16 characters, instead of throwing.
            return Unserializable.Length;
        }
    }
}
