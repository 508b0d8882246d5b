/*
 * Reads and writes the task configuration file whose path BrandService derives from the project
 * root. Load serves a cached parse while the file's last write time shows no change, and otherwise
 * reads and parses the file again. Update reads straight from disk under a separate file lock,
 * applies the caller's change, writes through a temporary file and clears the cache, so the next
 * Load parses the new content. Load turns a missing or unparsable file into an empty task map.
 */
using Agent.Models;
using Microsoft.Extensions.Logging;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Agent.Services.Tasks;

/// <summary>
/// Loads and writes tasks.yml in the brand config directory, the same way BotsSettingsService
/// handles bots.yml: a write-time guarded cache for reads, a locked read-modify-write for updates.
/// </summary>
public class TasksSettingsService
{
    private readonly ILogger<TasksSettingsService> _logger;
    private readonly string _tasksYmlPath;
    private readonly IDeserializer _yamlDeserializer;
    private readonly ISerializer _yamlSerializer;
    /// <summary>
    /// Last parsed object, or null after ClearCache; guarded by _cacheLock.
    /// </summary>
    private TasksYml? _cached;
    private readonly Lock _cacheLock = new();
    /// <summary>
    /// Serialises Update calls so that concurrent read-modify-write cycles cannot overwrite each
    /// other's changes; Load does not take it.
    /// </summary>
    private readonly Lock _fileLock = new();
    /// <summary>
    /// Wall-clock time when the cache was filled; ClearCache resets it to MinValue, which makes the
    /// cache check fail.
    /// </summary>
    private DateTime _lastCacheUpdate = DateTime.MinValue;
    /// <summary>
    /// Last write time of the file as of the last successful parse.
    /// </summary>
    private DateTime _lastFileReadTime = DateTime.MinValue;

    public TasksSettingsService(
        ILogger<TasksSettingsService> logger,
        ProjectSettingsService projectSettingsService)
    {
        _logger = logger;
        _tasksYmlPath = BrandService.GetConfigFilePath(projectSettingsService.GetProjectRoot(), "tasks.yml");

        _yamlDeserializer = new DeserializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .IgnoreUnmatchedProperties()
            .Build();

        _yamlSerializer = new SerializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .Build();
    }

    public string GetFilePath() => _tasksYmlPath;

    /// <summary>
    /// Served from memory while the file's write time is not newer than the one last parsed.
    /// A missing or unparsable file gives an empty task list.
    /// </summary>
    public TasksYml Load()
    {
        var fileInfo = new FileInfo(_tasksYmlPath);
        var now = DateTime.UtcNow;

        using (_cacheLock.EnterScope())
        {
            // The cache holds only while the file still exists, its write time is at most 100 ms
            // past the one last parsed, and the cache was filled after that parse. Example: parsed
            // at write time T, a later write time of T+50 ms still hits the cache, while T+1 s
            // forces a re-read.
            if (_cached != null &&
                fileInfo.Exists &&
                fileInfo.LastWriteTimeUtc <= _lastFileReadTime.AddMilliseconds(100) &&
                _lastCacheUpdate > _lastFileReadTime)
            {
                return _cached;
            }
        }

        TasksYml state;
        if (fileInfo.Exists)
        {
            try
            {
                // Read outside the cache lock, so concurrent callers may each parse the file; the
                // last to finish fills the cache.
                var content = File.ReadAllText(_tasksYmlPath);
                state = _yamlDeserializer.Deserialize<TasksYml>(content) ?? new TasksYml();
                _lastFileReadTime = fileInfo.LastWriteTimeUtc;
            }
            catch (Exception ex)
            {
                // _lastFileReadTime is not advanced here, so a file written after the last good
                // parse misses the cache and is parsed again on each call.
                _logger.LogError(ex, "Failed to parse tasks.yml, using empty state");
                state = new TasksYml();
            }
        }
        else
        {
            state = new TasksYml();
        }

        // A file without a tasks key deserialises with a null map; callers of Load then always get
        // a dictionary.
        state.Tasks ??= new Dictionary<string, TaskConfig>();

        using (_cacheLock.EnterScope())
        {
            _cached = state;
            _lastCacheUpdate = now;
        }

        return state;
    }

    /// <summary>
    /// Read, mutate and write under one lock; a null from mutate writes the loaded object back.
    /// </summary>
    public TasksYml Update(Func<TasksYml, TasksYml> mutate)
    {
        TasksYml newYml;
        Exception? parseError;

        using (_fileLock.EnterScope())
        {
            // Reads the file directly, bypassing the cache, so the change applies to what is on
            // disk now.
            var yml = LoadFromDisk(out parseError);
            // Example: a mutate that adds a task to yml and returns null still has its change
            // written, because that same object is written.
            newYml = mutate(yml) ?? yml;
            WriteToDisk(newYml);
        }

        // Logged after the lock is released; by now the write above has replaced the unparsable
        // file with the result built on an empty state.
        if (parseError != null)
            _logger.LogError(parseError, "Failed to parse tasks.yml during update, starting from empty state");

        // A mutate result with a null map counts as 0 tasks.
        _logger.LogInformation("Wrote tasks.yml with {Count} task(s)", newYml.Tasks?.Count ?? 0);

        return newYml;
    }

    private TasksYml LoadFromDisk(out Exception? error)
    {
        error = null;
        if (!File.Exists(_tasksYmlPath))
            return new TasksYml();

        try
        {
            var content = File.ReadAllText(_tasksYmlPath);
            var state = _yamlDeserializer.Deserialize<TasksYml>(content) ?? new TasksYml();
            state.Tasks ??= new Dictionary<string, TaskConfig>();
            return state;
        }
        catch (Exception ex)
        {
            error = ex;
            return new TasksYml();
        }
    }

    private void WriteToDisk(TasksYml yml)
    {
        var dir = Path.GetDirectoryName(_tasksYmlPath);
        // Creates the config directory on the first write.
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        var content = _yamlSerializer.Serialize(yml);

        // Written to a temporary file first, so a failed write never truncates tasks.yml.
        var tmp = _tasksYmlPath + ".tmp";
        File.WriteAllText(tmp, content, System.Text.Encoding.UTF8);
        if (File.Exists(_tasksYmlPath))
            File.Delete(_tasksYmlPath);
        // The old file is deleted first because File.Move without the overwrite flag throws when
        // the target exists.
        File.Move(tmp, _tasksYmlPath);

        // Makes the next Load parse the new file instead of returning the object from before the
        // write.
        ClearCache();
    }

    /// <summary>
    /// Public, so the next Load can be forced to read the file again.
    /// </summary>
    public void ClearCache()
    {
        using (_cacheLock.EnterScope())
        {
            _cached = null;
            _lastCacheUpdate = DateTime.MinValue;
        }
    }
}
