namespace Agent.Models;

/// <summary>
/// An image attached to a prompt; backends reference it by name.
/// </summary>
public class ImageData
{
    public string Name { get; set; } = string.Empty;
}
