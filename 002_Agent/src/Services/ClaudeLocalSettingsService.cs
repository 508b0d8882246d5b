/*
 * Keeps the project's .claude/settings.local.json in step with hook and language choices. Each
 * update takes the one-slot write lock, reads the whole file as a JObject, sets or removes its own
 * key, and writes it back indented, so other keys survive. The lock serialises these
 * read-modify-write cycles so two updates can't overwrite each other's change.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Agent.Services;

public class ClaudeLocalSettingsService
{
    private readonly string _settingsPath;
    private readonly ILogger<ClaudeLocalSettingsService> _logger;
    /// <summary>
    /// A one-slot semaphore rather than a lock, because the guarded section awaits file I/O.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public ClaudeLocalSettingsService(
        ProjectSettingsService projectSettingsService,
        ILogger<ClaudeLocalSettingsService> logger)
    {
        _logger = logger;
        var projectRoot = projectSettingsService.GetProjectRoot();
        // The path is fixed at construction, so a later change of project root isn't picked up.
        _settingsPath = Path.Combine(projectRoot, ".claude", "settings.local.json");
    }

    public async Task<JObject> GetSettingsAsync()
    {
        if (File.Exists(_settingsPath))
        {
            var json = await File.ReadAllTextAsync(_settingsPath);
            // A file holding the JSON literal null yields an empty object; malformed JSON throws
            // instead.
            return JsonConvert.DeserializeObject<JObject>(json) ?? new JObject();
        }
        // A missing file reads as an empty object, so the first update creates the file.
        return [];
    }

    private async Task SaveSettingsAsync(JObject settings)
    {
        var dir = Path.GetDirectoryName(_settingsPath);
        if (dir is not null && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        var json = JsonConvert.SerializeObject(settings, Formatting.Indented);
        await File.WriteAllTextAsync(_settingsPath, json);
        _logger.LogInformation("Saved Claude local settings to: {Path}", _settingsPath);
    }

    public async Task UpdateHooksAsync(JObject? hooks)
    {
        await _writeLock.WaitAsync();
        try
        {
            var settings = await GetSettingsAsync();

            // An empty object such as {} counts as no hooks and removes the key.
            if (hooks is null || !hooks.HasValues)
                settings.Remove("hooks");
            else
                settings["hooks"] = hooks;

            await SaveSettingsAsync(settings);
        }
        finally
        {
            // Released in finally so a failed read or write doesn't leave later updates waiting.
            _writeLock.Release();
        }
    }

    public async Task UpdateLanguageAsync(string? language)
    {
        await _writeLock.WaitAsync();
        try
        {
            var settings = await GetSettingsAsync();

            if (string.IsNullOrEmpty(language))
                settings.Remove("language");
            else
                settings["language"] = language;

            await SaveSettingsAsync(settings);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Applies both changes in one read-write cycle, saving once instead of twice.
    /// </summary>
    public async Task UpdateHooksAndLanguageAsync(JObject? hooks, string? language)
    {
        await _writeLock.WaitAsync();
        try
        {
            var settings = await GetSettingsAsync();

            if (hooks is null || !hooks.HasValues)
                settings.Remove("hooks");
            else
                settings["hooks"] = hooks;

            if (string.IsNullOrEmpty(language))
                settings.Remove("language");
            else
                settings["language"] = language;

            await SaveSettingsAsync(settings);
        }
        finally
        {
            _writeLock.Release();
        }
    }
}
