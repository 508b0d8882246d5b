/*
 * Keeps an in-memory dictionary of user settings backed by the database Settings table. The
 * dictionary is built lazily under a lock from a fixed set of default keys, and it is thrown away
 * whenever a value is written. Reads go through EnsureCacheInitialized and then the cached
 * dictionary. GetAllSettings also overlays the project name and icon, read fresh from
 * ProjectSettingsService, and falls back to an environment variable for the icon. Writes go
 * through SetSettingAsync, which turns the value into a string plus a type tag, saves it in its
 * own service scope and then invalidates the cache, so the next read reloads the whole table.
 */
using System.Text.Json;
using Agent.Data;
using Agent.Data.NHibernate;
using NHibernate.Linq;

namespace Agent.Services;

public class SettingsService
{
    private readonly ILogger<SettingsService> _logger;
    private readonly ProjectSettingsService _projectSettingsService;
    private readonly IServiceScopeFactory _scopeFactory;

    /// <summary>
    /// Null before the first load and after every invalidation. It is only read or replaced while
    /// _cacheLock is held.
    /// </summary>
    private Dictionary<string, object?>? _cachedSettings;
    /// <summary>
    /// Set only after a full load has been assigned to _cachedSettings, and cleared together with
    /// it in InvalidateCache.
    /// </summary>
    private bool _cacheInitialized;
    /// <summary>
    /// Defines the complete key set. LoadSettingsFromDatabase looks up only these keys, so a
    /// database row with any other key never reaches the cache. The CLR type of each default is the
    /// cast target in ParseSettingValue.
    /// </summary>
    private static Dictionary<string, object?> CreateDefaultSettings()
    {
        // The brand locale picks the default language: "ru-RU" gives "ru", and any locale not
        // starting with "ru", such as "de-DE", gives "en".
        var locale = BrandService.Current.CurrentBrand.Locale;

        return new Dictionary<string, object?>
        {
            ["thinkingIntensity"] = "think",
            ["autoFixMode"] = false,
            ["autoClickMode"] = true,
            ["autocommitEnabled"] = false,
            ["autoclickDuringPeakHours"] = true,
            ["autoclickDelaySeconds"] = 15,
            ["showAutoFixButton"] = true,
            ["showAutoClickButton"] = false,
            ["messageFiltering"] = true,
            ["highlightJsTheme"] = "github",
            ["serverSideSounds"] = false,
            ["soundMuted"] = false,
            ["masterSoundVolume"] = 0.7,
            ["messageSoundVolume"] = 0.7,
            ["notificationSoundVolume"] = 0.7,
            ["completeSoundVolume"] = 0.7,
            ["errorSoundVolume"] = 0.7,
            ["commitSoundVolume"] = 0.7,
            ["showTodoList"] = true,
            ["showMessageSource"] = false,
            ["showMessageTokens"] = false,
            ["iconPath"] = "",
            ["projectName"] = "",
            ["whisperModel"] = "base",
            ["language"] = locale.StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? "ru" : "en",
            ["autoDetectLanguage"] = true,
            ["enableSpeechRecognition"] = true,
            ["speechRecognitionProvider"] = "browser",
            ["speechApiEndpoint"] = "",
            ["speechApiKey"] = "",
            ["speechApiModel"] = "",
            ["theme"] = "dark",
            ["hooksEnabled"] = true,
            ["enforceEnglishResponses"] = false,
            ["userPromptSuffix"] = "",
            ["selectedModel"] = "",
            ["selectedSkill"] = "",
            ["showEnabledSkillsOnly"] = false,
            ["doubleEnterSubmit"] = true,
            ["simplifiedUi"] = false,
            ["chatFontSize"] = "14",
            ["commitConfettiOn"] = true,
            ["maxChatTitleLength"] = 120,
            ["promptsItems"] = "[]",
            ["promptsAutoSend"] = false,
            ["promptsMaxActiveChats"] = 1,
            ["promptsPollSeconds"] = 20,
            ["promptsAutoRedirect"] = true,
            ["promptsIgnorePeakHours"] = true,
            ["promptsAutoCommit"] = false,
            ["promptsAutoFixDisabledUntilDone"] = true,
            ["promptsLastFinishedChatId"] = 0
        };
    }

    /// <summary>
    /// Built once per instance, so the brand locale is read when the service is constructed, not on
    /// each load.
    /// </summary>
    private readonly Dictionary<string, object?> DefaultSettings = CreateDefaultSettings();

    /// <summary>
    /// Guards both cache fields. It is held for the whole database load, so concurrent readers wait
    /// until the load finishes.
    /// </summary>
    private readonly Lock _cacheLock = new();

    public SettingsService(
        ILogger<SettingsService> logger,
        IServiceScopeFactory scopeFactory,
        ProjectSettingsService projectSettingsService)
    {
        _logger = logger;
        _scopeFactory = scopeFactory;
        _projectSettingsService = projectSettingsService;
    }

    /// <summary>
    /// Checks the flag under the lock, so only one thread loads from the database until the next
    /// invalidation.
    /// </summary>
    private void EnsureCacheInitialized()
    {
        using (_cacheLock.EnterScope())
        {
            if (_cacheInitialized) return;

            _logger.LogDebug("Initializing settings cache");
            _cachedSettings = LoadSettingsFromDatabase();
            _cacheInitialized = true;
            _logger.LogDebug("Settings cache initialized with {Count} settings", _cachedSettings.Count);
        }
    }

    /// <summary>
    /// Clears both fields together. Any later read then reloads every key from the database.
    /// </summary>
    private void InvalidateCache()
    {
        using (_cacheLock.EnterScope())
        {
            _logger.LogDebug("Invalidating settings cache");
            _cacheInitialized = false;
            _cachedSettings = null;
        }
    }

    /// <summary>
    /// Reads the whole table once, then matches each default key against it. Keys with a row are
    /// parsed by their stored type tag. Keys without a row get the default value, and an insert is
    /// queued for them. With an empty table, for example, every default is inserted and the result
    /// equals the defaults.
    /// </summary>
    private Dictionary<string, object?> LoadSettingsFromDatabase()
    {
        var (context, scope) = CreateContext();
        using (scope)
        {
            var settings = new Dictionary<string, object?>();
            var dbSettings = context.Settings.ToList();

            // First, load existing settings from database
            foreach (var kvp in DefaultSettings)
            {
                // If several rows share a key, the first one returned is used.
                var setting = dbSettings.FirstOrDefault(s => s.Key == kvp.Key);
                if (setting != null)
                {
                    // The default is passed both as the type for the casts and as the value to
                    // return when parsing fails.
                    settings[kvp.Key] = ParseSettingValue(setting.Value, setting.ValueType, kvp.Value);
                }
                else
                {
                    // Use default value when setting is not found in database
                    settings[kvp.Key] = kvp.Value;
                    // Also create the setting in database for future use
                    CreateDefaultSetting(context, kvp.Key, kvp.Value);
                }
            }

            // Commits the inserts queued by CreateDefaultSetting. Without this call they would be
            // lost when the scope is disposed.
            context.SaveChanges();
            return settings;
        }
    }

    /// <summary>
    /// Returns a copy, so callers can modify the result without touching the cache. Project values
    /// are applied only to this copy and are never cached.
    /// </summary>
    public Dictionary<string, object?> GetAllSettings()
    {
        EnsureCacheInitialized();

        using (_cacheLock.EnterScope())
        {
            // Covers an invalidation that happens after EnsureCacheInitialized releases the lock
            // and before it is taken again here.
            if (_cachedSettings == null)
            {
                _logger.LogWarning("Settings cache is null, re-initializing");
                _cachedSettings = LoadSettingsFromDatabase();
                _cacheInitialized = true;
            }

            // Return a copy of cached settings
            var resultSettings = new Dictionary<string, object?>(_cachedSettings);

            // Always force refresh from Project.yml to get latest values (no caching for project settings)
            _projectSettingsService.ClearCache();
            // ClearCache comes before the read so that every call sees the current project file
            // contents.
            var projectSettings = _projectSettingsService.GetProjectSettings();

            // An empty project name leaves the stored projectName as it is.
            if (!string.IsNullOrEmpty(projectSettings.Name))
            {
                resultSettings["projectName"] = projectSettings.Name;
                _logger.LogInformation("Applied project name from project.yml: {ProjectName}", projectSettings.Name);
            }

            // Icon precedence is the project icon first, then a non-empty stored iconPath, then
            // the AGENT_ICON_PATH environment variable.
            if (!string.IsNullOrEmpty(projectSettings.Icon))
            {
                resultSettings["iconPath"] = projectSettings.Icon;
                _logger.LogInformation("Applied project icon from project.yml: {IconPath}", projectSettings.Icon);
            }
            else if (string.IsNullOrEmpty(resultSettings["iconPath"] as string))
            {
                // Try to get icon from environment variable as fallback
                var iconPath = Environment.GetEnvironmentVariable("AGENT_ICON_PATH");
                if (!string.IsNullOrEmpty(iconPath))
                {
                    resultSettings["iconPath"] = iconPath;
                    // The save runs on a thread-pool task that is not awaited, so this call
                    // returns without waiting for it. When the save completes it invalidates the
                    // cache.
                    _ = Task.Run(async () => await SetSettingAsync("iconPath", iconPath));
                    _logger.LogInformation("Loaded icon path from environment: {IconPath}", iconPath);
                }
            }
            else
            {
                _logger.LogInformation("Icon path already set in settings: {IconPath}", resultSettings["iconPath"]);
            }

            return resultSettings;
        }
    }

    /// <summary>
    /// Completes synchronously and only wraps the result in a Task. The cache holds every default
    /// key, so a key missing from it is also missing from the defaults and the method returns null.
    /// </summary>
    public Task<object?> GetSettingAsync(string key)
    {
        EnsureCacheInitialized();

        using (_cacheLock.EnterScope())
        {
            // Reloads if another thread invalidated the cache after EnsureCacheInitialized
            // returned.
            _cachedSettings ??= LoadSettingsFromDatabase();
            if (_cachedSettings.TryGetValue(key, out var value))
                return Task.FromResult(value);
        }

        // Return default if not found
        return Task.FromResult(DefaultSettings.GetValueOrDefault(key));
    }

    /// <summary>
    /// A cached bool prints as "True" or "False", and ParseBoolValue lower-cases that before
    /// matching.
    /// </summary>
    public async Task<bool> GetBoolSettingAsync(string key, bool defaultValue = false)
    {
        var value = await GetSettingAsync(key);
        return ParseBoolValue(value?.ToString(), defaultValue);
    }

    /// <summary>
    /// Works on a snapshot the caller already holds, such as the result of GetAllSettings. It takes
    /// no lock and does no database access.
    /// </summary>
    public bool GetBoolSetting(string key, Dictionary<string, object?> allSettings, bool defaultValue = false)
    {
        if (allSettings.TryGetValue(key, out var value))
        {
            return ParseBoolValue(value?.ToString(), defaultValue);
        }

        return defaultValue;
    }

    /// <summary>
    /// Writes one row in a separate scope and does not update the cache in place. The cache is only
    /// invalidated after the save.
    /// </summary>
    public async Task SetSettingAsync(string key, object value)
    {
        var (context, scope) = CreateContext();
        using (scope)
        {
            _logger.LogInformation("Setting {Key} = {Value} in database", key, MaskForLog(key, value));

            var setting = await context.Settings.FirstOrDefaultAsync(s => s.Key == key);

            // The type tag lets ParseSettingValue rebuild the value. A float is tagged "double",
            // and any other unlisted type is stored as "string".
            var valueType = value switch
            {
                string => "string",
                bool => "bool",
                int => "int",
                double => "double",
                float => "double",
                _ => "string"
            };

            // Doubles use the invariant culture, so 0.7 is always written as "0.7", matching the
            // invariant parse on load. bool.ToString gives "True" or "False".
            var stringValue = value switch
            {
                string s => s,
                bool b => b.ToString(),
                int i => i.ToString(),
                double d => d.ToString(System.Globalization.CultureInfo.InvariantCulture),
                float f => f.ToString(System.Globalization.CultureInfo.InvariantCulture),
                _ => value.ToString() ?? string.Empty
            };

            // Without an existing row this inserts one with CreatedAt set. Otherwise it overwrites
            // the value and type and sets UpdatedAt.
            if (setting == null)
            {
                setting = new DatabaseSetting
                {
                    Key = key,
                    Value = stringValue,
                    ValueType = valueType,
                    CreatedAt = DateTime.UtcNow
                };
                context.Add(setting);
                _logger.LogInformation("Created new database setting: {Key} = {Value} (Type: {ValueType})", key,
                    MaskForLog(key, stringValue), valueType);
            }
            else
            {
                var oldValue = setting.Value;
                setting.Value = stringValue;
                setting.ValueType = valueType;
                setting.UpdatedAt = DateTime.UtcNow;
                context.Update(setting);
                _logger.LogInformation(
                    "Updated existing database setting: {Key} = {OldValue} -> {NewValue} (Type: {ValueType})", key,
                    MaskForLog(key, oldValue), MaskForLog(key, stringValue), valueType);
            }

            // The cache is cleared only if this save succeeds. If it throws, the cached values
            // stay as they were.
            await context.SaveChangesAsync();
            _logger.LogInformation("Successfully saved setting to database: {Key} = {Value}", key, MaskForLog(key, value));

            // Invalidate cache after successful update
            InvalidateCache();
            _logger.LogDebug("Cache invalidated due to setting update: {Key}", key);
        }
    }

    /// <summary>
    /// Builds the key from the lower-cased name: "Message" becomes "messageSoundVolume", whose
    /// default is 0.7. .Result does not block because GetSettingAsync is already complete. A name
    /// with no matching key, or a non-double value, gives 0.5.
    /// </summary>
    public double GetSoundVolume(string soundName)
    {
        var key = soundName.ToLower() + "SoundVolume";
        var value = GetSettingAsync(key).Result;
        return value is double d ? d : 0.5;
    }


    /// <summary>
    /// Clears only this service's cache. GetAllSettings already re-reads the project file on every
    /// call.
    /// </summary>
    public void RefreshProjectSettings()
    {
        // Force refresh settings cache on next access
        InvalidateCache();
        _logger.LogDebug("Project settings refresh requested - cache invalidated");
    }

    public void RefreshCache()
    {
        InvalidateCache();
        _logger.LogInformation("Settings cache manually refreshed");
    }

    /// <summary>
    /// The range is inclusive, so 0 and 1 are accepted and 1.01 throws before anything is written.
    /// </summary>
    public async Task SetSoundVolume(string soundName, double volume)
    {
        if (volume < 0 || volume > 1)
            throw new ArgumentException("Volume must be between 0 and 1", nameof(volume));

        var key = soundName.ToLower() + "SoundVolume";
        await SetSettingAsync(key, volume);
    }

    /// <summary>
    /// Only queues the insert on the given context. The caller's SaveChanges commits it. Exceptions
    /// are logged and swallowed, so one failing key does not stop the rest of the load.
    /// </summary>
    private void CreateDefaultSetting(CodeDbContext context, string key, object value)
    {
        try
        {
            // Check if setting already exists to avoid conflicts
            var existingSetting = context.Settings.FirstOrDefault(s => s.Key == key);
            if (existingSetting != null)
            {
                _logger.LogDebug("Setting {Key} already exists in database", key);
                return;
            }

            var valueType = value switch
            {
                string => "string",
                bool => "bool",
                int => "int",
                double => "double",
                float => "double",
                _ => "string"
            };

            var stringValue = value switch
            {
                string s => s,
                bool b => b.ToString(),
                int i => i.ToString(),
                double d => d.ToString(System.Globalization.CultureInfo.InvariantCulture),
                float f => f.ToString(System.Globalization.CultureInfo.InvariantCulture),
                _ => value.ToString() ?? string.Empty
            };

            var setting = new DatabaseSetting
            {
                Key = key,
                Value = stringValue,
                ValueType = valueType,
                CreatedAt = DateTime.UtcNow
            };

            context.Add(setting);
            _logger.LogInformation("Successfully created default setting {Key} = {Value}", key, MaskForLog(key, stringValue));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to create default setting {Key}", key);
        }
    }

    /// <summary>
    /// Matches case-insensitively on the key, so "speechApiKey" is logged as "***" while its value
    /// is still stored unchanged.
    /// </summary>
    private static object? MaskForLog(string key, object? value)
    {
        return key.Contains("apikey", StringComparison.OrdinalIgnoreCase) ? "***" : value;
    }

    /// <summary>
    /// The stored tag decides the result type. A cast fails, and the catch returns the default,
    /// when the tag and the default's type disagree: an "int" row for a key whose default is a
    /// bool, for example. An unknown tag also gives the default.
    /// </summary>
    private static object ParseSettingValue(string? value, string? valueType, object defaultValue)
    {
        try
        {
            return valueType switch
            {
                "string" => value!,
                "bool" => ParseBoolValue(value, (bool)defaultValue),
                "int" => int.TryParse(value, out var intVal) ? intVal : (int)defaultValue,
                "double" => double.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
                    out var doubleVal)
                    ? doubleVal
                    : (double)defaultValue,
                _ => defaultValue
            };
        }
        catch
        {
            return defaultValue;
        }
    }

    /// <summary>
    /// Accepts common spellings after trimming and lower-casing, so " Yes " gives true and "N"
    /// gives false. Anything else, such as "maybe", goes through bool.TryParse and, when that
    /// fails, ends at the default.
    /// </summary>
    private static bool ParseBoolValue(string? value, bool defaultValue)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return defaultValue;
        }

        var normalized = value.Trim().ToLowerInvariant();

        return normalized switch
        {
            "true" or "yes" or "1" or "t" or "y" => true,
            "false" or "no" or "0" or "f" or "n" => false,
            _ => bool.TryParse(value, out var boolVal) ? boolVal : defaultValue
        };
    }

    /// <summary>
    /// The context lives as long as the returned scope, so the caller must dispose the scope after
    /// its last use of the context.
    /// </summary>
    private (CodeDbContext Context, IServiceScope Scope) CreateContext()
    {
        var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<CodeDbContext>();
        return (context, scope);
    }

    /// <summary>
    /// A cached bool is returned directly. Any other value is parsed with true as the fallback.
    /// </summary>
    public async Task<bool> GetHooksEnabledAsync()
    {
        var value = await GetSettingAsync("hooksEnabled");
        return value is bool b ? b : ParseBoolValue(value?.ToString(), true);
    }

    public async Task SetHooksEnabledAsync(bool enabled)
    {
        await SetSettingAsync("hooksEnabled", enabled);
        _logger.LogInformation("Hooks {State} by user", enabled ? "enabled" : "disabled");
    }

    /// <summary>
    /// Uses true as the parse fallback, which applies only when the value is neither a bool nor a
    /// recognizable bool string.
    /// </summary>
    public async Task<bool> GetEnforceEnglishResponsesAsync()
    {
        var value = await GetSettingAsync("enforceEnglishResponses");
        return value is bool b
            ? b
            : ParseBoolValue(value?.ToString(), true);
    }

    public async Task SetEnforceEnglishResponsesAsync(bool enabled)
    {
        await SetSettingAsync("enforceEnglishResponses", enabled);
        _logger.LogInformation("Enforce English responses {State} by user", enabled ? "enabled" : "disabled");
    }

    /// <summary>
    /// Converts the cached value to a string and parses it, so it works whether the value is an int
    /// or a numeric string. An unparsable or missing value gives 120. A parsed value is clamped, so
    /// 5 becomes 20 and 1000 becomes 250.
    /// </summary>
    public int GetMaxChatTitleLength()
    {
        EnsureCacheInitialized();

        string? rawValue;
        using (_cacheLock.EnterScope())
        {
            _cachedSettings ??= LoadSettingsFromDatabase();
            rawValue = _cachedSettings.TryGetValue("maxChatTitleLength", out var cachedValue)
                ? cachedValue?.ToString()
                : null;
        }

        if (!int.TryParse(rawValue, out var parsed))
        {
            return 120;
        }

        return Math.Clamp(parsed, 20, 250);
    }

    /// <summary>
    /// Runs the synchronous lookup and returns an already-completed task.
    /// </summary>
    public Task<int> GetMaxChatTitleLengthAsync()
    {
        return Task.FromResult(GetMaxChatTitleLength());
    }
}
