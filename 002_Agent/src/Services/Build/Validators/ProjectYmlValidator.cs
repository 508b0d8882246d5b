/*
 * Describes the accepted shape of project.yml and passes it to the YamlConfigValidator base
 * constructor without adding checks.
 */
using Agent.Services;

namespace Agent.Services.Build.Validators;

/// <summary>
/// Validator for project.yml configuration files.
/// </summary>
public class ProjectYmlValidator : YamlConfigValidator
{
    /// <summary>
    /// The project node declares name as required and allows only name, icon and code. Both sets
    /// compare case-insensitively, so Name counts as name.
    /// </summary>
    private static readonly YamlConfigSchema Schema = new()
    {
        ConfigFileName = "project.yml",
        DocumentationAnchor = "projectyml",
        Root = new SchemaNode
        {
            AllowedKeys = new(StringComparer.OrdinalIgnoreCase) { "project" },
            Properties = new(StringComparer.OrdinalIgnoreCase)
            {
                ["project"] = new SchemaNode
                {
                    RequiredKeys = new(StringComparer.OrdinalIgnoreCase) { "name" },
                    AllowedKeys = new(StringComparer.OrdinalIgnoreCase) { "name", "icon", "code" },
                },
            },
        },
    };

    public ProjectYmlValidator() : base(Schema) { }
}
