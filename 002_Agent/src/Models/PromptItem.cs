namespace Agent.Models;

/// <summary>
/// One row of the promptsItems setting (JSON array, camelCase).
/// </summary>
public class PromptItem
{
    public string Id { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public string? Model { get; set; }
    public string? Skill { get; set; }
}
