/*
 * Declares one call that takes a model definition, system prompt, history, tools and thinking
 * settings, hands each stream event to onEvent, and returns an AssistantMessage.
 */
using MiniAgent.Types;

namespace MiniAgent.Providers;

public interface IModelClient
{
    Task<AssistantMessage> StreamAsync(
        ModelDefinition model,
        string systemPrompt,
        IReadOnlyList<AgentMessage> messages,
        IReadOnlyList<ToolDefinition> tools,
        ThinkingContext thinking,
        Func<AssistantMessageEvent, Task> onEvent,
        CancellationToken cancellationToken,
        bool cacheConversation = true,
        SessionIdentityHeader? sessionHeader = null);
}
