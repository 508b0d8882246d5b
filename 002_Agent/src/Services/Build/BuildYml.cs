/*
 * Holds build.yml's named build entries; adding under an existing name replaces it.
 */
namespace Agent.Services.Build;

public class BuildYml
{
    public Dictionary<string, BuildConfigurationYml> Build { get; set; } = new();

    public void AddBuildConfiguration(string name, BuildConfigurationYml config)
    {
        Build[name] = config;
    }
}
