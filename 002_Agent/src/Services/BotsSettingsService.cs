/*
 * Reads and writes bots.yml in the brand config folder under the project root. Load serves reads
 * from a cache checked against the file's write time. Update and Save write under a file lock and
 * then clear that cache, so the next Load reads the disk again. Update applies a caller's change
 * between a fresh disk read and the write, and SetBotChatIdAsync is built on it. A missing or
 * unparsable file gives an empty BotsYml.
 */
using Agent.Models;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Agent.Services;

public class BotsSettingsService
{
    private readonly ILogger<BotsSettingsService> _logger;
    private readonly string _botsYmlPath;
    private readonly IDeserializer _yamlDeserializer;
    private readonly ISerializer _yamlSerializer;
    /// <summary>
    /// Last parsed state. ClearCache sets it to null and resets _lastCacheUpdate to MinValue, so
    /// the freshness check in Load fails.
    /// </summary>
    private BotsYml? _cached;
    private readonly Lock _cacheLock = new();
    private readonly Lock _fileLock = new();
    private DateTime _lastCacheUpdate = DateTime.MinValue;
    /// <summary>
    /// Holds the file's LastWriteTimeUtc from the last successful parse, not the clock time of the
    /// read.
    /// </summary>
    private DateTime _lastFileReadTime = DateTime.MinValue;

    public BotsSettingsService(
        ILogger<BotsSettingsService> logger,
        ProjectSettingsService projectSettingsService)
    {
        _logger = logger;
        _botsYmlPath = BrandService.GetConfigFilePath(projectSettingsService.GetProjectRoot(), "bots.yml");

        _yamlDeserializer = new DeserializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .IgnoreUnmatchedProperties()
            .Build();

        _yamlSerializer = new SerializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .Build();
    }

    public string GetFilePath() => _botsYmlPath;

    public BotsYml Load()
    {
        var fileInfo = new FileInfo(_botsYmlPath);
        var now = DateTime.UtcNow;

        using (_cacheLock.EnterScope())
        {
            // The cache is used only when all of these hold: the file exists, it was last written
            // no more than 100 ms after the recorded write time, and the cache was filled after
            // that time. With no file, every call builds a new empty state.
            if (_cached != null &&
                fileInfo.Exists &&
                fileInfo.LastWriteTimeUtc <= _lastFileReadTime.AddMilliseconds(100) &&
                _lastCacheUpdate > _lastFileReadTime)
            {
                return _cached;
            }
        }

        BotsYml state;
        if (fileInfo.Exists)
        {
            try
            {
                var content = File.ReadAllText(_botsYmlPath);
                state = _yamlDeserializer.Deserialize<BotsYml>(content) ?? new BotsYml();
                _lastFileReadTime = fileInfo.LastWriteTimeUtc;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to parse bots.yml, using empty state");
                state = new BotsYml();
            }
        }
        else
        {
            state = new BotsYml();
        }

        // A file that parses but has no bots key would leave Bots null, and callers index it
        // directly.
        state.Bots ??= new Dictionary<string, BotConfig>();

        using (_cacheLock.EnterScope())
        {
            _cached = state;
            _lastCacheUpdate = now;
        }

        return state;
    }

    public BotsYml Update(Func<BotsYml, BotsYml> mutate)
    {
        BotsYml newYml;
        Exception? parseError;

        // The lock covers the read, the change and the write together, so two concurrent Updates
        // cannot both start from the same file contents.
        using (_fileLock.EnterScope())
        {
            var yml = LoadFromDisk(out parseError);
            // If the change returns null, the loaded object is kept, along with any edits made to
            // it in place.
            newYml = mutate(yml) ?? yml;
            WriteToDisk(newYml);
        }

        // This is logged after the write, so by then the file holds the change applied to an empty
        // state.
        if (parseError != null)
            _logger.LogError(parseError, "Failed to parse bots.yml during update, starting from empty state");

        _logger.LogInformation("Wrote bots.yml with {Count} bot(s)", newYml.Bots?.Count ?? 0);

        return newYml;
    }

    public Task SetBotChatIdAsync(string botId, long chatId)
    {
        Update(yml =>
        {
            // An unknown botId leaves the state unchanged, but the file is still rewritten.
            if (yml.Bots.TryGetValue(botId, out var bot))
                bot.ChatId = chatId;
            return yml;
        });
        return Task.CompletedTask;
    }

    public void Save(BotsYml yml)
    {
        using (_fileLock.EnterScope())
        {
            WriteToDisk(yml);
        }

        _logger.LogInformation("Wrote bots.yml with {Count} bot(s)", yml.Bots?.Count ?? 0);
    }

    public static string? ResolveToken(string? value)
    {
        // A value of the form $NAME names an environment variable. "$BOT_TOKEN" returns that
        // variable's value, or "$BOT_TOKEN" itself when it is unset. Any other value is returned
        // as given.
        if (string.IsNullOrEmpty(value) || !value.StartsWith("$"))
            return value;

        var envVarName = value[1..];
        return Environment.GetEnvironmentVariable(envVarName) ?? value;
    }

    private BotsYml LoadFromDisk(out Exception? error)
    {
        error = null;
        if (!File.Exists(_botsYmlPath)) return new BotsYml();

        try
        {
            var content = File.ReadAllText(_botsYmlPath);
            var state = _yamlDeserializer.Deserialize<BotsYml>(content) ?? new BotsYml();
            state.Bots ??= new Dictionary<string, BotConfig>();
            return state;
        }
        catch (Exception ex)
        {
            error = ex;
            return new BotsYml();
        }
    }

    private void WriteToDisk(BotsYml yml)
    {
        var dir = Path.GetDirectoryName(_botsYmlPath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        var content = _yamlSerializer.Serialize(yml);

        // The full text goes to a sibling .tmp file first, and only then is the original deleted
        // and replaced by it.
        var tmp = _botsYmlPath + ".tmp";
        File.WriteAllText(tmp, content, System.Text.Encoding.UTF8);
        if (File.Exists(_botsYmlPath))
            File.Delete(_botsYmlPath);
        File.Move(tmp, _botsYmlPath);

        // The next Load then parses the new file instead of returning the old cached state.
        ClearCache();
    }

    public void ClearCache()
    {
        using (_cacheLock.EnterScope())
        {
            _cached = null;
            _lastCacheUpdate = DateTime.MinValue;
        }
    }
}
