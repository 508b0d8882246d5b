using System.Text.RegularExpressions;
using Agent.Models;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Agent.Services;

/// <summary>
/// The models defined in models.yml and the variables each one hands to the agent backends.
/// </summary>
public partial class ModelService
{
    private static readonly Regex Placeholder = new(@"\$\{([A-Za-z_][A-Za-z0-9_]*)\}", RegexOptions.Compiled);

    private readonly ILogger<ModelService> _logger;
    private readonly string _modelsYmlPath;
    private readonly IDeserializer _yamlDeserializer;
    private readonly Lock _cacheLock = new();
    private ModelsYml? _cached;
    private DateTime _cachedWriteTime;

    public ModelService(ILogger<ModelService> logger, ProjectSettingsService projectSettingsService)
    {
        _logger = logger;
        _modelsYmlPath = BrandService.GetConfigFilePath(projectSettingsService.GetProjectRoot(), "models.yml");
        _yamlDeserializer = new DeserializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .IgnoreUnmatchedProperties()
            .Build();
    }

    public bool HasModels() => Load().Models.Count > 0;

    /// <summary>
    /// The model's "KEY=VALUE" variables as a dictionary. "${KEY}" placeholders in values are
    /// replaced by the model's own variables, then by environment variables; unknown ones stay as
    /// written. An unknown model gives an empty dictionary.
    /// </summary>
    public Dictionary<string, string> ResolveVariables(string? modelName)
    {
        var result = new Dictionary<string, string>();
        if (string.IsNullOrEmpty(modelName) || !Load().Models.TryGetValue(modelName, out var model) || model?.Variables == null)
        {
            return result;
        }

        foreach (var line in model.Variables)
        {
            var separator = line?.IndexOf('=') ?? -1;
            if (separator <= 0)
            {
                continue;
            }
            result[line![..separator].Trim()] = line[(separator + 1)..].Trim();
        }

        foreach (var key in result.Keys.ToList())
        {
            result[key] = Placeholder.Replace(result[key], m =>
                result.TryGetValue(m.Groups[1].Value, out var value) ? value
                : Environment.GetEnvironmentVariable(m.Groups[1].Value) ?? m.Value);
        }

        return result;
    }

    /// <summary>
    /// The parsed file, read again when its write time changes. A missing or unreadable file gives
    /// no models.
    /// </summary>
    private ModelsYml Load()
    {
        var writeTime = File.Exists(_modelsYmlPath) ? File.GetLastWriteTimeUtc(_modelsYmlPath) : DateTime.MinValue;
        using (_cacheLock.EnterScope())
        {
            if (_cached != null && _cachedWriteTime == writeTime)
            {
                return _cached;
            }

            var yml = new ModelsYml();
            if (writeTime != DateTime.MinValue)
            {
                try
                {
                    yml = _yamlDeserializer.Deserialize<ModelsYml>(File.ReadAllText(_modelsYmlPath)) ?? new ModelsYml();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to parse models.yml at {Path}", _modelsYmlPath);
                }
            }
            yml.Models ??= new();

            _cached = yml;
            _cachedWriteTime = writeTime;
            return yml;
        }
    }
}
