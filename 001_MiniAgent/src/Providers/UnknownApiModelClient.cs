using MiniAgent.Types;

namespace MiniAgent.Providers;

/// <summary>
/// The fallback client handed out for an Api identifier no registered request
/// route claims. It keeps an unrecognized Api value from leaking past
/// ApiProviderRegistry as an unhandled exception to the caller: instead it resolves to an
/// ordinary non-success AssistantMessage carrying an "Unknown api: ..." error message.
/// No events are streamed.
/// </summary>
internal class UnknownApiModelClient(string api) : IModelClient
{
    /// <summary>
    /// Never throws and never calls onEvent; all parameters except model are ignored.
    /// </summary>
    public Task<AssistantMessage> StreamAsync(
        ModelDefinition model,
        string systemPrompt,
        IReadOnlyList<AgentMessage> messages,
        IReadOnlyList<ToolDefinition> tools,
        ThinkingContext thinking,
        Func<AssistantMessageEvent, Task> onEvent,
        CancellationToken cancellationToken,
        bool cacheConversation = true,
        SessionIdentityHeader? sessionHeader = null)
    {
        // Api, Provider and Model echo the requested model so the error can be attributed; the
        // unknown value itself appears only in ErrorMessage.
        var message = new AssistantMessage
        {
            Api = model.Api,
            Provider = model.Provider,
            Model = model.Id,
            StopReason = StopReason.Error,
            ErrorMessage = "Unknown api: " + api,
            Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
        };
        return Task.FromResult(message);
    }
}
