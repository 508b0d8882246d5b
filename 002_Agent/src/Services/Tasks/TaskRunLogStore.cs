/*
 * Stores script task output files and a JSONL log of run records under the config directory, and
 * prunes both on a timer. The constructor first migrates a legacy output directory and rewrites
 * old paths in the log, then starts a timer. The timer deletes old output files on every tick and
 * compacts the log on every fourth. Appends and compaction share one lock so a rewrite cannot drop
 * a line written meanwhile, while reads take no lock. The read and write methods catch their own
 * errors, log them and return an empty value or null instead of throwing.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Agent.Services.Tasks;

/// <summary>
/// Script task logs on disk, under the config directory:
/// - tasks/{taskId}/{timestamp}-{runId}.log — combined script output of a run
/// - task-logs.jsonl — one JSON line per run record (every run, including failed starts)
///
/// Output files older than <see cref="OutputRetention"/> and log lines beyond <see cref="MaxRecords"/>
/// are removed by a periodic cleanup.
/// </summary>
public class TaskRunLogStore : IDisposable
{
    /// <summary>
    /// Output files last written longer ago than this are deleted by CleanupOldOutputs.
    /// </summary>
    private static readonly TimeSpan OutputRetention = TimeSpan.FromDays(7);

    /// <summary>
    /// Timer period; the first tick comes one minute after construction.
    /// </summary>
    private static readonly TimeSpan CleanupInterval = TimeSpan.FromHours(6);

    /// <summary>
    /// CompactLog trims the log to this many newest records, and only once it holds more.
    /// </summary>
    private const int MaxRecords = 500;

    private readonly ILogger<TaskRunLogStore> _logger;

    private readonly string _projectRoot;

    private readonly string _taskOutputsRoot;

    private readonly string _logFilePath;

    private readonly Timer _cleanupTimer;

    /// <summary>
    /// Counts timer ticks with Interlocked so compaction can run on every fourth one.
    /// </summary>
    private int _cleanupTickCount;

    // JSONL appends and whole-file rewrites (cleanup/compaction) must not interleave.
    private readonly Lock _appendLock = new();

    public TaskRunLogStore(ILogger<TaskRunLogStore> logger, ProjectSettingsService projectSettingsService)
    {
        _logger = logger;
        _projectRoot = projectSettingsService.GetProjectRoot();
        _taskOutputsRoot = Path.Combine(BrandService.GetConfigDirectory(_projectRoot), "tasks");
        _logFilePath = Path.Combine(BrandService.GetConfigDirectory(_projectRoot), "task-logs.jsonl");
        MigrateLegacyTaskOutputs();
        // The timer is created last, after migration, so no cleanup tick can run while legacy
        // files are moved or the log is rewritten.
        _cleanupTimer = new Timer(CleanupCallback, null, TimeSpan.FromMinutes(1), CleanupInterval);
    }

    /// <summary>
    /// Older builds stored outputs under the config directory's task-outputs. Moves whatever is there into
    /// the tasks tree.
    /// </summary>
    private void MigrateLegacyTaskOutputs()
    {
        try
        {
            var legacyRoot = Path.Combine(BrandService.GetConfigDirectory(_projectRoot), "task-outputs");
            // If the new tree doesn't exist, the whole directory is renamed in one move; otherwise
            // entries are merged one by one.
            if (Directory.Exists(legacyRoot))
            {
                if (!Directory.Exists(_taskOutputsRoot))
                {
                    Directory.Move(legacyRoot, _taskOutputsRoot);
                }
                else
                {
                    // Entries are listed up front with ToList so moving them doesn't disturb the
                    // enumeration.
                    foreach (var entry in new DirectoryInfo(legacyRoot).EnumerateFileSystemInfos().ToList())
                    {
                        var destination = Path.Combine(_taskOutputsRoot, entry.Name);
                        // Names already present in the new tree are skipped and stay in the legacy
                        // directory. That directory then remains, because it isn't empty.
                        if (File.Exists(destination) || Directory.Exists(destination))
                        {
                            continue;
                        }

                        if (entry is DirectoryInfo)
                        {
                            Directory.Move(entry.FullName, destination);
                        }
                        else
                        {
                            File.Move(entry.FullName, destination);
                        }
                    }

                    if (!Directory.EnumerateFileSystemEntries(legacyRoot).Any())
                    {
                        Directory.Delete(legacyRoot);
                    }
                }

                // Logged whenever the legacy directory existed, including when some entries were
                // skipped.
                _logger.LogInformation("Migrated legacy task output directory {LegacyPath} to {Path}", legacyRoot,
                    _taskOutputsRoot);
            }

            // Called even when no legacy directory exists, so old paths in the log are updated on
            // any startup.
            RewriteLegacyOutputPaths(legacyRoot);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to migrate the legacy task-outputs directory");
        }
    }

    /// <summary>
    /// Old run-log records carry outputPath values pointing at the legacy task-outputs tree; <see cref="ReadOutput"/>
    /// only serves files under the new tasks tree, so those paths would stop resolving even though the
    /// migrated files are fine.
    /// </summary>
    private void RewriteLegacyOutputPaths(string legacyRoot)
    {
        try
        {
            if (!File.Exists(_logFilePath))
            {
                return;
            }

            // Paths are compared in their JSON-escaped form with the surrounding quotes cut off,
            // so they match the text as stored in the JSONL file; for example, a backslash
            // separator appears doubled there.
            string oldPath = JsonSerializer.Serialize(Path.GetRelativePath(_projectRoot, legacyRoot))[1..^1];
            string newPath = JsonSerializer.Serialize(Path.GetRelativePath(_projectRoot, _taskOutputsRoot))[1..^1];
            var contents = File.ReadAllText(_logFilePath);
            // Exits early so the file is only rewritten when it contains the legacy path at least
            // once.
            if (!contents.Contains(oldPath, StringComparison.Ordinal))
            {
                return;
            }

            // The whole file is rewritten with every occurrence replaced, without the append lock,
            // since the timer doesn't exist yet.
            File.WriteAllText(_logFilePath, contents.Replace(oldPath, newPath));
            _logger.LogInformation("Rewrote legacy task output paths in {File} to {Path}", _logFilePath,
                _taskOutputsRoot);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to rewrite legacy task output paths in {File}", _logFilePath);
        }
    }

    /// <summary>
    /// Writes the combined script output for a run. Returns the path relative to the project root.
    /// </summary>
    public string SaveOutput(string taskId, string runId, string content)
    {
        try
        {
            // Whitespace-only output writes nothing and yields an empty path, which callers treat
            // as no output.
            if (string.IsNullOrWhiteSpace(content))
            {
                return string.Empty;
            }

            var taskDir = Path.Combine(_taskOutputsRoot, taskId);
            Directory.CreateDirectory(taskDir);
            // A null run id becomes empty, and longer ids are cut to their first 8 characters; a
            // GUID string keeps only its first hex group.
            var shortRunId = (runId ?? string.Empty);
            if (shortRunId.Length > 8)
            {
                shortRunId = shortRunId[..8];
            }

            // UTC timestamp to the second plus the short id, so two runs of a task in the same
            // second differ only by the id prefix.
            var fileName = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{shortRunId}.log";
            var fullPath = Path.Combine(taskDir, fileName);
            File.WriteAllText(fullPath, content, Encoding.UTF8);

            // Returned relative to the project root; ReadOutput and TaskExecutionService resolve
            // it against the same root.
            return Path.GetRelativePath(_projectRoot, fullPath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save task output for task {TaskId}", taskId);
            return string.Empty;
        }
    }

    /// <summary>
    /// Serializes outside the lock and holds it only for the write, so an append waits for a
    /// running compaction rather than interleaving with it.
    /// </summary>
    public void Append(TaskScriptRunRecord record)
    {
        try
        {
            var json = JsonSerializer.Serialize(record, TaskScriptRunRecord.JsonOptions);
            using (_appendLock.EnterScope())
            {
                File.AppendAllText(_logFilePath, json + Environment.NewLine);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to append task run record for task {TaskId}", record?.TaskId);
        }
    }

    /// <summary>
    /// Reads the whole file on each call without the lock, skipping blank and unparsable lines.
    /// Results are newest first by StartedAtUtc, and a limit of 0 or less still returns one record.
    /// </summary>
    public List<TaskScriptRunRecord> List(string? taskId = null, int limit = 200)
    {
        var records = new List<TaskScriptRunRecord>();

        try
        {
            if (!File.Exists(_logFilePath))
            {
                return records;
            }

            foreach (var line in File.ReadLines(_logFilePath))
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                try
                {
                    var record = JsonSerializer.Deserialize<TaskScriptRunRecord>(line, TaskScriptRunRecord.JsonOptions);
                    if (record != null)
                    {
                        records.Add(record);
                    }
                }
                catch (JsonException)
                {
                    // Skip corrupt lines
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read task run log");
        }

        // A null or empty task id means records of all tasks.
        var filtered = string.IsNullOrEmpty(taskId)
            ? records
            : records.Where(r => r.TaskId == taskId);

        return filtered
            .OrderByDescending(r => r.StartedAtUtc)
            .Take(Math.Max(1, limit))
            .ToList();
    }

    public TaskScriptRunRecord? Get(string recordId)
    {
        if (string.IsNullOrEmpty(recordId))
        {
            return null;
        }

        try
        {
            // Scans every record through List; with duplicate ids, the newest by start time wins.
            return List(null, int.MaxValue).FirstOrDefault(r => r.Id == recordId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to find task run record {RecordId}", recordId);
            return null;
        }
    }

    /// <summary>
    /// Reads the combined output of a run. The path is project-relative; paths outside the task outputs
    /// directory are refused.
    /// </summary>
    public string ReadOutput(TaskScriptRunRecord? record)
    {
        try
        {
            if (record == null || string.IsNullOrEmpty(record.OutputPath))
            {
                return string.Empty;
            }

            // Resolving against the project root also normalizes any ".." segments before the
            // prefix check.
            var fullPath = Path.GetFullPath(record.OutputPath, _projectRoot);
            // The trailing separator means only paths inside the tasks directory match, so the
            // directory itself or a sibling such as "tasks-old" is refused.
            var allowedRoot = _taskOutputsRoot + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(allowedRoot, StringComparison.Ordinal))
            {
                _logger.LogWarning("Refusing to read task output outside the tasks directory: {Path}",
                    record.OutputPath);
                return string.Empty;
            }

            // A record whose file was removed by cleanup yields an empty string.
            return File.Exists(fullPath) ? File.ReadAllText(fullPath) : string.Empty;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read task output {Path}", record?.OutputPath);
            return string.Empty;
        }
    }

    /// <summary>
    /// Runs on a thread-pool thread for each timer tick; exceptions are logged so they don't escape
    /// the callback.
    /// </summary>
    private void CleanupCallback(object? state)
    {
        try
        {
            CleanupOldOutputs();

            // Compact the JSONL log less often than output files (every ~4th tick = ~24h)
            var tick = Interlocked.Increment(ref _cleanupTickCount);
            // Ticks are counted from 1, so with the one-minute first tick, compaction first runs
            // about 18 hours after start and then every 24 hours.
            if (tick % 4 == 0)
            {
                CompactLog();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Task run log cleanup failed");
        }
    }

    private void CleanupOldOutputs()
    {
        try
        {
            if (!Directory.Exists(_taskOutputsRoot))
            {
                return;
            }

            // Age is judged by last write time: with 7-day retention, a file last written 8 days
            // ago is deleted.
            var cutoff = DateTime.UtcNow - OutputRetention;
            var deleted = 0;
            // Searches all subdirectories; a failure on one file is logged and the loop moves on.
            foreach (var file in Directory.EnumerateFiles(_taskOutputsRoot, "*", SearchOption.AllDirectories))
            {
                try
                {
                    if (File.GetLastWriteTimeUtc(file) < cutoff)
                    {
                        File.Delete(file);
                        deleted++;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to delete old task output {Path}", file);
                }
            }

            // Only directories directly under the tasks root are checked, after the file pass, so
            // per-task folders emptied by it are removed on the same tick.
            foreach (var dir in Directory.EnumerateDirectories(_taskOutputsRoot))
            {
                try
                {
                    if (!Directory.EnumerateFileSystemEntries(dir).Any())
                    {
                        Directory.Delete(dir);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to delete empty task output directory {Path}", dir);
                }
            }

            if (deleted > 0)
            {
                _logger.LogInformation("Deleted {Count} task output file(s) older than {Days} days", deleted,
                    OutputRetention.TotalDays);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Task output cleanup failed");
        }
    }

    private void CompactLog()
    {
        try
        {
            // The lock is held for the whole read and rewrite, so no append lands between reading
            // the file and replacing it.
            using (_appendLock.EnterScope())
            {
                if (!File.Exists(_logFilePath))
                {
                    return;
                }

                var records = new List<TaskScriptRunRecord>();
                foreach (var line in File.ReadLines(_logFilePath))
                {
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    try
                    {
                        var record = JsonSerializer.Deserialize<TaskScriptRunRecord>(line, TaskScriptRunRecord.JsonOptions);
                        if (record != null)
                        {
                            records.Add(record);
                        }
                    }
                    catch (JsonException)
                    {
                    }
                }

                // At or below the cap the file is left untouched, so unparsable lines survive
                // until a compaction actually rewrites it.
                if (records.Count <= MaxRecords)
                {
                    return;
                }

                // Keeps the newest records by start time, then reorders them oldest first so later
                // appends continue the chronological order; 620 records leave the newest 500.
                var kept = records
                    .OrderByDescending(r => r.StartedAtUtc)
                    .Take(MaxRecords)
                    .OrderBy(r => r.StartedAtUtc)
                    .ToList();

                // Writes to a temp file first, then deletes the log and moves the temp file into
                // its place; unparsable lines are not carried over.
                var tempPath = _logFilePath + ".tmp";
                var lines = string.Join(Environment.NewLine,
                    kept.Select(r => JsonSerializer.Serialize(r, TaskScriptRunRecord.JsonOptions)));
                File.WriteAllText(tempPath, lines + Environment.NewLine);
                File.Delete(_logFilePath);
                File.Move(tempPath, _logFilePath);
                // The logged count is the cap, which equals the number kept, since compaction only
                // rewrites above it.
                _logger.LogInformation("Compacted task run log to {Count} most recent records", MaxRecords);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Task run log compaction failed");
        }
    }

    /// <summary>
    /// Stops the cleanup timer; a callback that is already running may still finish.
    /// </summary>
    public void Dispose()
    {
        _cleanupTimer?.Dispose();
        GC.SuppressFinalize(this);
    }
}
