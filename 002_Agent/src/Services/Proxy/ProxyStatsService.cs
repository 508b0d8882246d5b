using Agent.Services.Proxy.Models;

namespace Agent.Services.Proxy;

/// <summary>
/// Proxy statistics: each request's row is already in the proxy database, which the logs and
/// chats routes aggregate; this records the request in the server log.
/// </summary>
public class ProxyStatsService : IProxyStatsService
{
    private readonly ILogger<ProxyStatsService> _logger;

    public ProxyStatsService(ILogger<ProxyStatsService> logger)
    {
        _logger = logger;
    }

    public Task RecordRequestStatsAsync(ProxyRequestLog log)
    {
        _logger.LogInformation(
            "Proxy request {RequestId} for chat {ChatId} on {Model}: {PromptTokens} in, {CompletionTokens} out, {DurationMs} ms",
            log.RequestId, log.ChatId, log.Model, log.PromptTokens, log.CompletionTokens, log.DurationMs);
        return Task.CompletedTask;
    }
}
