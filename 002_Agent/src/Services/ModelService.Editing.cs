using Agent.DTOs;
using Agent.Models;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Agent.Services;

/// <summary>
/// Listing and editing of models.yml for the models (and legacy environments) routes. Every write
/// replaces the whole file; comments in it are not kept.
/// </summary>
public partial class ModelService
{
    private static readonly ISerializer ModelsYmlSerializer = new SerializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance)
        .ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull)
        .Build();

    public List<ModelDto> GetAllModels() =>
        Load().Models.Select(m => ToDto(m.Key, m.Value)).ToList();

    public ModelDto? GetModel(string name) =>
        Load().Models.TryGetValue(name, out var model) ? ToDto(name, model) : null;

    /// <summary>
    /// The parser's message when models.yml exists but does not parse, else null.
    /// </summary>
    public string? GetParsingError()
    {
        if (!File.Exists(_modelsYmlPath))
        {
            return null;
        }
        try
        {
            _yamlDeserializer.Deserialize<ModelsYml>(File.ReadAllText(_modelsYmlPath));
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Adds or replaces the model's variables; a null colour keeps the one it has.
    /// </summary>
    public void CreateOrUpdateModel(string name, List<string> variables, string? color)
    {
        Update(yml =>
        {
            var existing = yml.Models.GetValueOrDefault(name);
            yml.Models[name] = new ModelConfig { Variables = variables, Color = color ?? existing?.Color };
        });
    }

    public void SetModelColor(string name, string color)
    {
        Update(yml =>
        {
            if (!yml.Models.TryGetValue(name, out var model) || model == null)
            {
                throw new KeyNotFoundException($"Model '{name}' not found");
            }
            model.Color = color;
        });
    }

    public void DeleteModel(string name)
    {
        Update(yml =>
        {
            if (!yml.Models.Remove(name))
            {
                throw new KeyNotFoundException($"Model '{name}' not found");
            }
        });
    }

    public void InvalidateCache()
    {
        using (_cacheLock.EnterScope())
        {
            _cached = null;
        }
    }

    private void Update(Action<ModelsYml> change)
    {
        var yml = Load();
        change(yml);
        Directory.CreateDirectory(Path.GetDirectoryName(_modelsYmlPath)!);
        File.WriteAllText(_modelsYmlPath, ModelsYmlSerializer.Serialize(yml));
        InvalidateCache();
        _logger.LogInformation("Saved models.yml with {Count} model(s)", yml.Models.Count);
    }

    private static ModelDto ToDto(string name, ModelConfig? model) => new()
    {
        Name = name,
        Variables = model?.Variables?.ToList() ?? new List<string>(),
        Color = model?.Color
    };
}
