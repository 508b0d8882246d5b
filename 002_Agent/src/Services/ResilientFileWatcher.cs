/*
 * Watches a directory for file changes, first through a native FileSystemWatcher whose events are
 * re-raised with this object as sender. If building or enabling that watcher throws, or it later
 * raises Error, a background loop takes over: it snapshots the tree every PollIntervalMs and
 * raises Created, Changed and Deleted from the differences. The configuration properties are
 * copied to the native watcher only inside Start, so they must be set before EnableRaisingEvents
 * becomes true. Dispose cancels polling and waits up to two seconds for the loop to end.
 */
namespace Agent.Services
{
    /// <summary>
    /// Drop-in replacement for <see cref="FileSystemWatcher"/> that survives the native file watcher (inotify) running
    /// out of kernel resources. When the native watcher throws (e.g. inotify "allocation of an inotify instance" under
    /// thousands of agents), it is disposed and the watched directory is polled instead - otherwise every file change
    /// would go silently undetected for the rest of the process lifetime.
    /// </summary>
    public class ResilientFileWatcher : IDisposable
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Guards _disposed, _enableRaisingEvents, IsPolling, _watcher and the polling handles;
        /// scans and event handlers run outside it.
        /// </summary>
        private readonly Lock _sync = new();
        private bool _disposed;
        /// <summary>
        /// Set true by Start even when it falls back to polling, so it reflects the requested
        /// state, not which mechanism is active.
        /// </summary>
        private bool _enableRaisingEvents;

        /// <summary>
        /// Non-null only after a native watcher was built and enabled successfully; cleared by
        /// Stop, Dispose and the fallback.
        /// </summary>
        private FileSystemWatcher _watcher;
        /// <summary>
        /// A new source is created for each fallback; Stop and Dispose cancel it.
        /// </summary>
        private CancellationTokenSource _pollingCts;
        private Task _pollingTask;

        public ResilientFileWatcher(string path, ILogger logger)
        {
            Path = path;
            _logger = logger;
        }

        public string Path { get; }

        /// <summary> Configurable properties mirroring <see cref="FileSystemWatcher"/>. </summary>
        public string Filter { get; set; }
        public bool IncludeSubdirectories { get; set; }
        /// <summary>
        /// Applied only to the native watcher; polling compares last write time and length whatever
        /// this holds.
        /// </summary>
        public NotifyFilters NotifyFilter { get; set; } = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite;
        /// <summary>
        /// Zero or negative keeps the native watcher's default buffer size.
        /// </summary>
        public int InternalBufferSize { get; set; }

        /// <summary> Delay between polling scans in fallback mode. </summary>
        public int PollIntervalMs { get; set; } = 2000;

        /// <summary> Directory names skipped while polling. </summary>
        public string[] PollingExcludedDirectories { get; set; }

        public bool IsPolling { get; private set; }

        public bool EnableRaisingEvents
        {
            get => _enableRaisingEvents;
            set
            {
                // Setting true while enabled, or false while disabled, returns early in Start or
                // Stop and does nothing.
                if (value)
                    Start();
                else
                    Stop();
            }
        }

        public event FileSystemEventHandler Changed;
        public event FileSystemEventHandler Created;
        public event FileSystemEventHandler Deleted;
        public event RenamedEventHandler Renamed;

        private void Start()
        {
            lock (_sync)
            {
                if (_disposed || _enableRaisingEvents)
                    return;

                _enableRaisingEvents = true;
                IsPolling = false;
            }

            // Declared outside the try so the catch can dispose a watcher that failed halfway
            // through configuration.
            FileSystemWatcher watcher = null;
            try
            {
                watcher = new FileSystemWatcher(Path);
                if (!string.IsNullOrEmpty(Filter))
                    watcher.Filter = Filter;
                watcher.IncludeSubdirectories = IncludeSubdirectories;
                watcher.NotifyFilter = NotifyFilter;
                if (InternalBufferSize > 0)
                    watcher.InternalBufferSize = InternalBufferSize;

                // Each lambda reads the event field when it fires, so handlers subscribed after
                // Start are still called.
                watcher.Changed += (_, e) => Changed?.Invoke(this, e);
                watcher.Created += (_, e) => Created?.Invoke(this, e);
                watcher.Deleted += (_, e) => Deleted?.Invoke(this, e);
                watcher.Renamed += (_, e) => Renamed?.Invoke(this, e);
                // Failures after startup, such as buffer overflow, also switch to polling.
                watcher.Error += OnWatcherError;

                // Enabling is where the native watch resources are acquired, so exhaustion throws
                // here and reaches the catch.
                watcher.EnableRaisingEvents = true;

                lock (_sync)
                {
                    // Dispose may have run while the watcher was built outside the lock; the new
                    // watcher is then disposed instead of stored.
                    if (_disposed)
                    {
                        watcher.Dispose();
                        return;
                    }

                    _watcher = watcher;
                }
            }
            catch (Exception ex)
            {
                // Any startup failure, including a constructor rejecting Path, ends in polling
                // rather than in an exception to the caller.
                watcher?.Dispose();
                DegradeToPolling(ex);
            }
        }

        private void Stop()
        {
            lock (_sync)
            {
                if (!_enableRaisingEvents)
                    return;

                _enableRaisingEvents = false;

                // The polling loop is only cancelled, not awaited; it exits at its next token
                // check.
                _watcher?.Dispose();

                _watcher = null;
                _pollingCts?.Cancel();
            }
        }

        private void OnWatcherError(object sender, ErrorEventArgs e)
        {
            DegradeToPolling(e.GetException());
        }

        private void DegradeToPolling(Exception cause)
        {
            CancellationToken token;
            lock (_sync)
            {
                // Prevents a second loop when the startup catch and the Error event both fire, and
                // keeps a disposed instance from starting one.
                if (_disposed || IsPolling)
                    return;

                _watcher?.Dispose();
                _watcher = null;

                IsPolling = true;
                _pollingCts = new CancellationTokenSource();
                // The token is captured in a local so the loop keeps observing its own source even
                // if the field is later replaced.
                token = _pollingCts.Token;
                _pollingTask = Task.Run(() => PollLoopAsync(token));
            }

            // Logged after releasing the lock so logging never blocks other callers.
            _logger.LogWarning(cause, "Native file watcher for {Path} failed, falling back to polling every {Interval} ms - file change notifications will be delayed",
                Path, PollIntervalMs);
        }

        private async Task PollLoopAsync(CancellationToken token)
        {
            // The first scan is only a baseline; files already present raise no Created events.
            var previous = Scan(token);

            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Cancellation makes the delay throw, which is turned into a normal loop exit.
                    await Task.Delay(PollIntervalMs, token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                var current = Scan(token);
                // A scan interrupted by cancellation may be partial, and comparing it would report
                // missing files as Deleted.
                if (token.IsCancellationRequested)
                    break;
                // Example: previous {a: (t1, 10)}, current {a: (t2, 10), b: (t3, 5)} raises
                // Changed for a and Created for b.
                ReportDifferences(previous, current);
                previous = current;
            }
        }

        private Dictionary<string, (DateTime LastWriteTimeUtc, long Length)> Scan(CancellationToken token)
        {
            // Ordinal keys: paths differing only by letter case are distinct entries.
            var files = new Dictionary<string, (DateTime, long)>(StringComparer.Ordinal);
            try
            {
                ScanDirectory(new DirectoryInfo(Path), files, token);
            }
            catch (Exception ex)
            {
                // The entries collected before the failure are still returned and compared.
                _logger.LogDebug(ex, "Polling scan failed for {Path}", Path);
            }
            return files;
        }

        private void ScanDirectory(DirectoryInfo directory, Dictionary<string, (DateTime, long)> files, CancellationToken token)
        {
            IEnumerable<FileSystemInfo> entries;
            try
            {
                entries = directory.EnumerateFileSystemInfos();
            }
            catch (Exception ex) when (ex is DirectoryNotFoundException or UnauthorizedAccessException or IOException)
            {
                // A directory that vanished or cannot be read contributes no entries instead of
                // failing the whole scan.
                return;
            }

            foreach (var entry in entries)
            {
                if (token.IsCancellationRequested)
                    return;

                // Recursion goes into every subdirectory not excluded by name.
                if (entry is DirectoryInfo subdirectory)
                {
                    if (!IsExcluded(subdirectory.Name))
                        ScanDirectory(subdirectory, files, token);
                }
                else if (MatchesFilter(entry.Name))
                {
                    var file = (FileInfo)entry;
                    try
                    {
                        // A file that disappears or cannot be read between enumeration and this
                        // read is left out, so it counts as absent.
                        files[file.FullName] = (file.LastWriteTimeUtc, file.Length);
                    }
                    catch (Exception ex) when (ex is FileNotFoundException or IOException)
                    {
                    }
                }
            }
        }

        private bool MatchesFilter(string fileName)
        {
            // Mirrors FileSystemWatcher.Filter: empty filter and wildcard-only filters watch everything ("*.*" does not
            // filter extension-less files, unlike DOS wildcard semantics).
            if (string.IsNullOrEmpty(Filter) || Filter == "*" || Filter == "*.*")
                return true;
            // Matches case-insensitively by default, e.g. "*.json" matches "a.JSON".
            return System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(Filter, fileName);
        }

        private bool IsExcluded(string directoryName)
        {
            if (PollingExcludedDirectories is null)
                return false;

            foreach (var name in PollingExcludedDirectories)
            {
                // Ordinal and case-sensitive, matched at any depth: "bin" skips every directory
                // named exactly bin.
                if (string.Equals(name, directoryName, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        private void ReportDifferences(Dictionary<string, (DateTime, long)> previous, Dictionary<string, (DateTime, long)> current)
        {
            // A file counts as changed when its last write time or its length differs.
            foreach (var (path, state) in current)
            {
                if (!previous.TryGetValue(path, out var previousState))
                    RaiseEvent(WatcherChangeTypes.Created, path);
                else if (previousState != state)
                    RaiseEvent(WatcherChangeTypes.Changed, path);
            }

            // A rename appears as Created for the new path, then Deleted for the old one; Renamed
            // is never raised while polling.
            foreach (var path in previous.Keys)
            {
                if (!current.ContainsKey(path))
                    RaiseEvent(WatcherChangeTypes.Deleted, path);
            }
        }

        private void RaiseEvent(WatcherChangeTypes changeType, string fullPath)
        {
            try
            {
                // The event's Name holds only the file name, and its directory is the file's own
                // folder.
                var args = new FileSystemEventArgs(changeType, System.IO.Path.GetDirectoryName(fullPath) ?? string.Empty, System.IO.Path.GetFileName(fullPath));
                switch (changeType)
                {
                    case WatcherChangeTypes.Created:
                        Created?.Invoke(this, args);
                        break;
                    case WatcherChangeTypes.Changed:
                        Changed?.Invoke(this, args);
                        break;
                    case WatcherChangeTypes.Deleted:
                        Deleted?.Invoke(this, args);
                        break;
                }
            }
            catch (Exception ex)
            {
                // A throwing handler is logged so the remaining events and the polling loop
                // continue.
                _logger.LogError(ex, "Error in file watcher handler for {ChangeType} {Path}", changeType, fullPath);
            }
        }

        public void Dispose()
        {
            Task pollingTask;
            lock (_sync)
            {
                if (_disposed)
                    return;
                // Only the first call tears down; later calls return at once.
                _disposed = true;
                _enableRaisingEvents = false;

                _watcher?.Dispose();
                _watcher = null;

                _pollingCts?.Cancel();
                pollingTask = _pollingTask;
            }

            try
            {
                // Waits outside the lock; if the loop takes longer than two seconds, Dispose
                // returns anyway, and wait exceptions are ignored.
                pollingTask?.Wait(TimeSpan.FromSeconds(2));
            }
            catch
            {
            }
        }
    }
}
