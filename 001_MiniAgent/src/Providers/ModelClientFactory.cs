using MiniAgent.Types;
using System.Net.Http;
using System.Collections.Concurrent;

namespace MiniAgent.Providers;

/// <summary>
/// Resolves the wire-protocol client (<see cref="IModelClient"/>) for a model, dispatching on
/// <see cref="ModelDefinition.Api"/>. Clients are keyed per API surface and cached for the lifetime
/// of the factory.
/// </summary>
public class ModelClientFactory
{
    private readonly HttpMessageHandler? handler;
    private readonly Func<ModelDefinition, IModelClient>? clientOverride;
    private readonly string? userAgent;
    private readonly ConcurrentDictionary<string, IModelClient> clients = new();

    public ModelClientFactory(
        HttpMessageHandler? handler = null,
        Func<ModelDefinition, IModelClient>? clientOverride = null,
        string? userAgent = null)
    {
        this.handler = handler;
        this.clientOverride = clientOverride;
        this.userAgent = userAgent;
    }

    public IModelClient Create(ModelDefinition model)
    {
        // The override bypasses the cache and is called on every Create.
        if (clientOverride is not null)
        {
            return clientOverride(model);
        }
        // A null Api maps to the empty key, which falls to the unknown-API branch.
        var api = model.Api ?? string.Empty;
        // One client per API string is shared by every model using it. Under concurrency, GetOrAdd
        // may invoke CreateClient more than once but stores only one result.
        return clients.GetOrAdd(api, CreateClient);
    }

    /// <summary>
    /// An unrecognised API still yields a client instead of throwing here.
    /// </summary>
    private IModelClient CreateClient(string api) => api switch
    {
        "anthropic-messages" => new AnthropicMessagesClient(handler, userAgent),
        "openai-completions" => new OpenAICompletionsClient(handler, userAgent),
        _ => new UnknownApiModelClient(api),
    };
}
