namespace Agent.Models;

/// <summary>
/// labels.yml (underscored naming): labels: { version, items: [{name, icon, color}] }.
/// </summary>
public class LabelsYml
{
    public LabelsSettings Labels { get; set; } = new();
}

public class LabelsSettings
{
    public string Version { get; set; } = "1.0";
    public List<LabelItem> Items { get; set; } = new();
}

public class LabelItem
{
    public string Name { get; set; } = string.Empty;
    public string Icon { get; set; } = string.Empty;
    public string Color { get; set; } = string.Empty;
}
