/*
 * Loads build.yml from the project's configuration directory into a BuildYml and keeps the last
 * parsed copy. It re-reads the file only when its last write time is later than the one recorded
 * at the previous successful read. Callers go through GetBuildSettings, either directly or through
 * helpers that turn each YAML entry into a BuildConfiguration with empty-string, empty-list or
 * "always" defaults. The key order of the Build dictionary also serves as the display order of
 * builds. A missing or unparseable file yields an empty BuildYml rather than an exception.
 */
using Microsoft.Extensions.Logging;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using System.Text;

namespace Agent.Services.Build;

public class BuildSettingsService
{
    private readonly string _buildYmlPath;
    private readonly ILogger<BuildSettingsService> _logger;
    /// <summary>
    /// Null means nothing is cached. _lastReadTime holds the LastWriteTime of the file that
    /// produced _cachedSettings, or MinValue when there is none.
    /// </summary>
    private BuildYml _cachedSettings = new();
    private DateTime _lastReadTime = DateTime.MinValue;
    
    public BuildSettingsService(ILogger<BuildSettingsService> logger, ProjectSettingsService projectSettingsService)
    {
        _logger = logger;
        _buildYmlPath = BrandService.GetConfigFilePath(projectSettingsService.GetProjectRoot(), "build.yml");
    }
    
    public BuildYml GetBuildSettings()
    {
        if (!File.Exists(_buildYmlPath))
        {
            _logger.LogDebug("Build.yml file not found at {Path}", _buildYmlPath);
            // A deleted file drops the cache, so a file recreated later is parsed afresh even if
            // its timestamp is older than the last one read.
            if (_cachedSettings != null)
            {
                _cachedSettings = null!;
                _lastReadTime = DateTime.MinValue;
                _logger.LogDebug("Cleared cached build settings because build.yml file was deleted");
            }
            return new BuildYml();
        }
        
        var fileInfo = new FileInfo(_buildYmlPath);
        // The cached instance is returned only while the file is not newer than the copy that was
        // parsed; every such call returns the same object.
        if (_cachedSettings != null && fileInfo.LastWriteTime <= _lastReadTime)
        {
            return _cachedSettings;
        }
        
        try
        {
            var yamlContent = File.ReadAllText(_buildYmlPath, Encoding.UTF8);
            // YAML keys are matched in camelCase, and unknown keys are skipped instead of failing
            // the whole file.
            var deserializer = new DeserializerBuilder()
                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                .IgnoreUnmatchedProperties()
                .Build();
            
            var settings = deserializer.Deserialize<BuildYml>(yamlContent);
            
            // An empty document deserializes to null, which is stored as an empty BuildYml so the
            // timestamp check still caches it.
            _cachedSettings = settings ?? new BuildYml();
            _lastReadTime = fileInfo.LastWriteTime;
            
            _logger.LogInformation("Loaded build settings from {Path}: {BuildCount} build configurations", 
                _buildYmlPath, _cachedSettings.Build.Count);
            
            return _cachedSettings;
        }
        catch (Exception ex)
        {
            // On failure the cache and timestamp are left unchanged, so the next call sees the
            // file as newer again and retries the parse.
            _logger.LogError(ex, "Failed to parse build.yml file at {Path}", _buildYmlPath);
            return new BuildYml();
        }
    }
    
    /// <summary>
    /// Each call rebuilds the dictionary from GetBuildSettings with new BuildConfiguration objects,
    /// so property changes made on returned objects are not kept between calls.
    /// </summary>
    public Dictionary<string, BuildConfiguration> GetBuildConfigurations()
    {
        var settings = GetBuildSettings();
        var result = new Dictionary<string, BuildConfiguration>();
        
        foreach (var kvp in settings.Build)
        {
            result[kvp.Key] = new BuildConfiguration
            {
                Path = kvp.Value.Path,
                Command = kvp.Value.Command,
                Delay = kvp.Value.Delay,
                Timeout = kvp.Value.Timeout,
                Watch = kvp.Value.Watch,
                Errors = kvp.Value.Errors ?? new List<string>(),
                Warnings = kvp.Value.Warnings ?? new List<string>(),
                CommandOutput = kvp.Value.CommandOutput ?? "",
                Ignore = kvp.Value.Ignore ?? new List<string>(),
                Replacements = kvp.Value.Replacements ?? new List<BuildReplacement>(),
                StopStrings = kvp.Value.StopStrings ?? new List<string>(),
                Prompt = kvp.Value.Prompt ?? "",
                ChatTitle = kvp.Value.ChatTitle ?? "",
                OutputFile = kvp.Value.OutputFile ?? "",
                Display = kvp.Value.Display ?? "always",
                Autofix = kvp.Value.Autofix ?? "always",
                StartSound = kvp.Value.StartSound ?? "",
                EndSound = kvp.Value.EndSound ?? "",
                ErrorSound = kvp.Value.ErrorSound ?? "",
                WarningSound = kvp.Value.WarningSound ?? "",
                SuccessSound = kvp.Value.SuccessSound ?? "",
                SoundVolume = kvp.Value.SoundVolume
            };
        }
        
        return result;
    }
    
    /// <summary>
    /// Forces the next GetBuildSettings call to read and parse the file regardless of its
    /// timestamp.
    /// </summary>
    public void ClearCache()
    {
        _cachedSettings = null!;
        _lastReadTime = DateTime.MinValue;
        _logger.LogDebug("Cleared build settings cache");
    }
    
    public bool HasBuildConfigurations()
    {
        var settings = GetBuildSettings();
        return settings.Build.Count > 0;
    }
    
    /// <summary>
    /// An unknown name yields a default-constructed BuildConfiguration instead of null, so the
    /// return value alone does not show whether the build exists.
    /// </summary>
    public BuildConfiguration GetBuildConfiguration(string name)
    {
        var configs = GetBuildConfigurations();
        return configs.TryGetValue(name, out var config) ? config : new BuildConfiguration();
    }
    
    /// <summary>
    /// Keys come back in the order the Build dictionary enumerates them; BroadcastBuildListAsync
    /// uses this list to order and filter the builds it sends.
    /// </summary>
    public List<string> GetBuildOrder()
    {
        var settings = GetBuildSettings();
        return settings.Build.Keys.ToList();
    }
}
