using Agent.Services.Proxy.Models;

namespace Agent.Services.Proxy;

/// <summary>
/// Interface for proxy statistics service.
/// </summary>
public interface IProxyStatsService
{
    /// <summary>
    /// Records a proxy request log and updates aggregated statistics.
    /// </summary>
    Task RecordRequestStatsAsync(ProxyRequestLog log);
}
