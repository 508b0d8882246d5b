/*
 * Background hosted service that samples the process working set and managed heap every 30 seconds
 * and logs them. While the working set is at or above 85% of the memory the GC reports available,
 * it logs a warning at most once a minute. Otherwise it logs an information line at most every ten
 * minutes.
 */
namespace Agent.Services;

using Microsoft.Extensions.Hosting;

/// <summary>
/// Periodically logs memory usage so that out-of-memory kills leave evidence in the log.
/// Logs a warning once the working set crosses a high-water mark and a line every <see cref="Heartbeat"/>.
/// </summary>
public class ServerMemoryMonitor : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan Heartbeat = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan WarnRateLimit = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Example: with 4096 MB available, the warning threshold is 3481.6 MB, compared in bytes after
    /// the cast to long.
    /// </summary>
    private const double HighUsageRatio = 0.85;

    private readonly ILogger<ServerMemoryMonitor> _logger;
    /// <summary>
    /// MinValue lets the first tick pass the rate checks and log immediately.
    /// </summary>
    private DateTime _lastWarnAt = DateTime.MinValue;
    private DateTime _lastHeartbeatAt = DateTime.MinValue;

    public ServerMemoryMonitor(ILogger<ServerMemoryMonitor> logger)
    {
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var gcInfo = System.GC.GetGCMemoryInfo();
        // Read once at startup, so later limit changes are not seen; zero disables warnings and is
        // labelled unknown.
        var limit = gcInfo.TotalAvailableMemoryBytes;

        _logger.LogInformation("Memory monitor started: available memory {AvailableMb:F0} MB ({LimitKind}), {Gc} GC, {ProcessorCount} processor(s)",
            limit / 1048576.0,
            limit == 0 ? "unknown" : "container limit or physical memory",
            System.Runtime.GCSettings.IsServerGC ? "server" : "workstation",
            Environment.ProcessorCount);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var workingSet = Environment.WorkingSet;
                var managedHeap = System.GC.GetTotalMemory(forceFullCollection: false);
                var now = DateTime.UtcNow;

                // The limit > 0 guard also keeps the percentage from dividing by zero; while usage
                // stays high, heartbeats are skipped.
                if (limit > 0 && workingSet >= (long)(limit * HighUsageRatio))
                {
                    if (now - _lastWarnAt >= WarnRateLimit)
                    {
                        _lastWarnAt = now;
                        _logger.LogWarning("Memory usage is high: working set {WorkingSetMb:F0} MB of {AvailableMb:F0} MB available ({UsagePercent:F0}%), managed heap {ManagedMb:F0} MB",
                            workingSet / 1048576.0, limit / 1048576.0, 100.0 * workingSet / limit, managedHeap / 1048576.0);
                    }
                }
                else if (now - _lastHeartbeatAt >= Heartbeat)
                {
                    _lastHeartbeatAt = now;
                    _logger.LogInformation("Memory usage: working set {WorkingSetMb:F0} MB of {AvailableMb:F0} MB available, managed heap {ManagedMb:F0} MB",
                        workingSet / 1048576.0, limit / 1048576.0, managedHeap / 1048576.0);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Memory monitor tick failed");
            }

            // On shutdown the delay throws OperationCanceledException, which ends the service; it
            // sits outside the try so it is not logged as a failed tick.
            await Task.Delay(Interval, stoppingToken);
        }
    }
}
