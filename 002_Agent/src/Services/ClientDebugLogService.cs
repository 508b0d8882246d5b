/*
 * Writes client-supplied debug lines and errors into one log file per domain, in a deploy folder
 * resolved from the project root. Each domain gets one cached ClientDebugLogger, created on first
 * use. The public methods fetch or create it and delegate to it, catching and logging every
 * exception so callers never see a failure. An hourly timer drops loggers idle for more than two
 * hours, and StopAsync disposes the timer and all remaining loggers.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Agent.Services;

public class ClientDebugLogService : IHostedService
{
    private readonly ILogger<ClientDebugLogService> _logger;
    /// <summary>
    /// Keyed by the raw domain string, while file names come from the sanitised domain, so two
    /// domains that sanitise alike get separate entries but write to the same file.
    /// </summary>
    private readonly ConcurrentDictionary<string, ClientDebugLogger> _loggers = new();
    private readonly string _outputDir;
    private readonly Timer _cleanupTimer;

    public ClientDebugLogService(
        ILogger<ClientDebugLogService> logger,
        ProjectSettingsService projectSettingsService)
    {
        _logger = logger;

        // Use deploy/ folder for debug logs
        var projectRoot = projectSettingsService.GetProjectRoot();
        _outputDir = BrandService.GetConfigFilePath(projectRoot, "deploy");
        // Created up front so that later writes and deletes find the folder already in place.
        Directory.CreateDirectory(_outputDir);

        // Cleanup stale loggers every hour
        _cleanupTimer = new Timer(CleanupStaleLoggers, null, TimeSpan.FromHours(1), TimeSpan.FromHours(1));
    }

    private ClientDebugLogger GetLogger(string domain)
    {
        // Under contention, GetOrAdd may run the factory more than once but stores only one
        // instance; the extra loggers hold no files.
        return _loggers.GetOrAdd(domain, d => new ClientDebugLogger(d, _outputDir, _logger, SanitizeDomain));
    }

    public async Task ClearLogAsync(string domain)
    {
        try
        {
            var logger = GetLogger(domain);
            await logger.ClearLogAsync();
            _logger.LogDebug("Cleared debug log for domain: {Domain}", domain);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to clear debug log for domain: {Domain}", domain);
        }
    }

    public async Task AppendLogAsync(string domain, string logLine, string logLevel = "info")
    {
        try
        {
            var logger = GetLogger(domain);
            await logger.AppendLogAsync(logLine, logLevel);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to append debug log for domain: {Domain}", domain);
        }
    }

    public async Task AppendErrorAsync(string domain, string errorMessage, string stackTrace)
    {
        try
        {
            var logger = GetLogger(domain);
            await logger.AppendErrorAsync(errorMessage, stackTrace);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to append error log for domain: {Domain}", domain);
        }
    }

    public string GetLogFilePath(string domain)
    {
        var domainHash = SanitizeDomain(domain);
        // Uses the same naming as the ClientDebugLogger constructor, so the path matches the file
        // that gets written, without creating a logger.
        return Path.Combine(_outputDir, $"{domainHash}.log");
    }

    private static string SanitizeDomain(string domain)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        // Splits on each character that is invalid in file names and rejoins with underscores. For
        // example, "a:b/c" becomes "a_b_c" on Windows, while on Linux only '/' and NUL are
        // invalid, giving "a:b_c".
        return string.Join("_", domain.Split(invalidChars));
    }

    /// <summary>
    /// Runs on a timer thread. ConcurrentDictionary allows removal during enumeration, and
    /// TryRemove lets only one caller dispose a given logger. The file is kept, and a later call
    /// recreates a logger for the same path.
    /// </summary>
    private void CleanupStaleLoggers(object? state)
    {
        var now = DateTime.UtcNow;
        var staleThreshold = TimeSpan.FromHours(2);

        foreach (var kvp in _loggers)
        {
            if (now - kvp.Value.LastActivity > staleThreshold)
            {
                if (_loggers.TryRemove(kvp.Key, out var logger))
                {
                    logger.Dispose();
                    _logger.LogDebug("Removed stale debug logger for domain: {Domain}", kvp.Key);
                }
            }
        }
    }

    /// <summary>
    /// Nothing is started here, because the cleanup timer already runs from construction.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Client Debug Log Service started");
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // The timer is disposed first so a cleanup pass does not start while loggers are being
        // cleared.
        _cleanupTimer?.Dispose();

        foreach (var kvp in _loggers)
        {
            kvp.Value.Dispose();
        }
        _loggers.Clear();

        _logger.LogInformation("Client Debug Log Service stopped");
        return Task.CompletedTask;
    }

    private class ClientDebugLogger : IDisposable
    {
        private readonly string _domain;
        private readonly string _logFilePath;
        private readonly ILogger _logger;
        /// <summary>
        /// Taken by the file delete in ClearLogAsync and by the truncate-and-rewrite in
        /// CheckLogSize.
        /// </summary>
        private readonly Lock _lock = new();
        /// <summary>
        /// That is 104,857,600 bytes.
        /// </summary>
        private const long MaxLogFileSize = 100 * 1024 * 1024; // 100MB

        // Thread-safe time tracking using Ticks
        private long _lastActivityTicks;
        /// <summary>
        /// Ticks are written and read with Interlocked so the cleanup timer thread sees a whole
        /// 64-bit value.
        /// </summary>
        public DateTime LastActivity => new DateTime(Interlocked.Read(in _lastActivityTicks), DateTimeKind.Utc);

        public ClientDebugLogger(string domain, string outputDir, ILogger logger, Func<string, string> sanitizeDomain)
        {
            _domain = domain;
            _logger = logger;
            var domainHash = sanitizeDomain(domain);
            _logFilePath = Path.Combine(outputDir, $"{domainHash}.log");
            Interlocked.Exchange(ref _lastActivityTicks, DateTime.UtcNow.Ticks);
        }

        public async Task ClearLogAsync()
        {
            try
            {
                _logger.LogInformation("ClearLogAsync called for domain: {Domain}, path: {LogPath}", _domain, _logFilePath);
                
                lock (_lock)
                {
                    // Remove the existing file
                    if (File.Exists(_logFilePath))
                    {
                        File.Delete(_logFilePath);
                    }
                }
                
                // The header's time uses local time of day only.
                var content = $"=== Client Debug Log: {_domain} ===\n" +
                              $"Time: {DateTime.Now:HH:mm:ss}\n" +
                              $"Status: Cleared and initialized\n" +
                              $"==============================\n";

                await File.WriteAllTextAsync(_logFilePath, content);
                _logger.LogInformation("Log file created successfully at: {LogPath}", _logFilePath);

                // Activity is refreshed only after a successful write, so repeated failures let
                // the logger go stale and be removed.
                UpdateActivity();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to clear log file: {LogPath}", _logFilePath);
            }
        }

        public async Task AppendLogAsync(string logLine, string logLevel)
        {
            try
            {
                // Check size before writing
                CheckLogSize();

                // For example, a level of "warn" produces a line like "[HH:mm:ss.fff] [WARN]
                // text", using local time.
                var timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
                var line = $"[{timestamp}] [{logLevel.ToUpper()}] {logLine}";

                await File.AppendAllTextAsync(_logFilePath, line + "\n");
                UpdateActivity();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to append log line to: {LogPath}", _logFilePath);
            }
        }

        public async Task AppendErrorAsync(string errorMessage, string stackTrace)
        {
            try
            {
                CheckLogSize();

                var timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
                var content = $"\nError at {timestamp}\n" +
                              $"Message: {errorMessage}\n" +
                              $"Stack:\n{stackTrace}\n" +
                              $"====================\n";

                await File.AppendAllTextAsync(_logFilePath, content);
                UpdateActivity();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to append error to: {LogPath}", _logFilePath);
            }
        }

        /// <summary>
        /// Called before every append; the limit can therefore be exceeded by one write before
        /// truncation. Failures are logged, and the append goes ahead anyway.
        /// </summary>
        private void CheckLogSize()
        {
            try
            {
                if (File.Exists(_logFilePath))
                {
                    var fileInfo = new FileInfo(_logFilePath);
                    if (fileInfo.Length > MaxLogFileSize)
                    {
                        lock (_lock)
                        {
                            // Truncate - keep last 100 lines
                            var lines = File.ReadAllLines(_logFilePath);
                            var keepCount = Math.Min(lines.Length, 100);
                            // Example: a 5000-line file skips 4900 lines and keeps the last 100,
                            // while a 40-line file gives keepCount 40, skips none and keeps every
                            // line.
                            var truncated = lines.Skip(lines.Length - keepCount);
                            var header = $"=== Log truncated at {DateTime.Now:HH:mm:ss} ===\n" +
                                         $"Previous size: {fileInfo.Length} bytes\n" +
                                         $"=============================\n\n";

                            // The rewritten file has no trailing newline, so the next appended
                            // line starts directly after the last kept one.
                            File.WriteAllText(_logFilePath, header + string.Join("\n", truncated));
                            _logger.LogWarning("Client debug log truncated for domain: {Domain}", _domain);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to check log size for: {LogPath}", _logFilePath);
            }
        }

        private void UpdateActivity()
        {
            Interlocked.Exchange(ref _lastActivityTicks, DateTime.UtcNow.Ticks);
        }

        public void Dispose()
        {
            // No resources to dispose, but implementing IDisposable for cleanup safety
        }
    }
}
