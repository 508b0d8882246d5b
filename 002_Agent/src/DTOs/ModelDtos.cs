namespace Agent.DTOs;

/// <summary>
/// One models.yml entry: its "KEY=VALUE" variables as written and its colour.
/// </summary>
public class ModelDto
{
    public string Name { get; set; } = string.Empty;
    public List<string> Variables { get; set; } = new();
    public string? Color { get; set; }
}

/// <summary>
/// ParsingError is set when models.yml exists but cannot be read; Models is then empty.
/// </summary>
public class ModelsListDto
{
    public List<ModelDto> Models { get; set; } = new();
    public string? ParsingError { get; set; }
}
