namespace Agent.Models;

/// <summary>
/// models.yml (camelCase): models: { &lt;name&gt;: { color, variables: ["KEY=VALUE", ...] } }.
/// </summary>
public class ModelsYml
{
    public Dictionary<string, ModelConfig> Models { get; set; } = new();
}

public class ModelConfig
{
    public string? Color { get; set; }
    public List<string> Variables { get; set; } = new();
}
