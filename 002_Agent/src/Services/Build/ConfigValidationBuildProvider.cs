namespace Agent.Services.Build;

using System.Collections.Generic;
using System.IO;

/// <summary>
/// Definition of a validation build — maps a config file to a builtin validation build.
/// </summary>
public class ConfigValidationBuildDefinition
{
    /// <summary>Config file name that triggers this build (e.g. "build.yml").</summary>
    public string ConfigFileName { get; set; }

    /// <summary>Build name — config file name (e.g. "build.yml", "helper.parser").</summary>
    public string BuildName { get; set; }
}

/// <summary>
/// Provides builtin validation builds for YAML configuration files.
/// Each validator gets one builtin build named after its config file.
/// </summary>
public static class ConfigValidationBuildProvider
{
    /// <summary>
    /// BuildName equals ConfigFileName, so report files are named after the config file, e.g.
    /// "build.yml.errors.txt".
    /// </summary>
    private static readonly List<ConfigValidationBuildDefinition> _yamlDefinitions = new()
    {
        new() { ConfigFileName = "build.yml",      BuildName = "build.yml" },
        new() { ConfigFileName = "deploy.yml",      BuildName = "deploy.yml" },
        new() { ConfigFileName = "project.yml",     BuildName = "project.yml" },
        new() { ConfigFileName = "hooks.yml",       BuildName = "hooks.yml" },
        new() { ConfigFileName = "mcp.yml",         BuildName = "mcp.yml" },
        new() { ConfigFileName = "skills.yml",      BuildName = "skills.yml" },
        new() { ConfigFileName = "models.yml",      BuildName = "models.yml" },
        new() { ConfigFileName = "providers.yml",   BuildName = "providers.yml" },
        new() { ConfigFileName = "telegram.yml",    BuildName = "telegram.yml" },
        new() { ConfigFileName = "tasks.yml",       BuildName = "tasks.yml" },
        new() { ConfigFileName = "bots.yml",        BuildName = "bots.yml" },
        new() { ConfigFileName = "miniagent.yml",   BuildName = "miniagent.yml" },
    };

    public static List<ConfigValidationBuildDefinition> GetYamlDefinitions()
    {
        // Returns the shared static list itself, so a caller that changes it changes it for every
        // later caller.
        return _yamlDefinitions;
    }

    /// <summary>
    /// Parser builds are found by scanning the directory on each call, so a new .parser file shows
    /// up without a restart. A missing config directory yields an empty list.
    /// </summary>
    public static List<ConfigValidationBuildDefinition> GetParserDefinitions(string projectRoot)
    {
        var configDir = BrandService.GetConfigDirectory(projectRoot);
        var definitions = new List<ConfigValidationBuildDefinition>();

        if (Directory.Exists(configDir))
        {
            var parserFiles = Directory.GetFiles(configDir, "*.parser");
            foreach (var parserFile in parserFiles)
            {
                var fileName = Path.GetFileName(parserFile);
                definitions.Add(new ConfigValidationBuildDefinition
                {
                    ConfigFileName = fileName,
                    BuildName = fileName
                });
            }
        }

        return definitions;
    }

    public static List<ConfigValidationBuildDefinition> GetAllDefinitions(string projectRoot)
    {
        // The copy keeps AddRange from adding to the shared static YAML list.
        var all = new List<ConfigValidationBuildDefinition>(_yamlDefinitions);
        all.AddRange(GetParserDefinitions(projectRoot));
        return all;
    }
}
