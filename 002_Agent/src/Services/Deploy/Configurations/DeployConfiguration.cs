namespace Agent.Services.Deploy.Configurations;

/// <summary>
/// Flat view of a deploy entry, the same for every method (see DeploySettingsService).
/// </summary>
public class DeployConfiguration
{
    public string Path { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
    public int Delay { get; set; }
    public int Timeout { get; set; }
    public string Watch { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public List<string> Errors { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    public string StartSound { get; set; } = string.Empty;
    public string EndSound { get; set; } = string.Empty;
    public double SoundVolume { get; set; } = 1.0;
}
