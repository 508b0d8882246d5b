/*
 * Describes the accepted shape of skills.yml and passes it to the YamlConfigValidator base
 * constructor without adding checks. The root has a single skills key, which itself allows
 * version, settings and a nested skills key.
 */
using Agent.Services;

namespace Agent.Services.Build.Validators;

/// <summary>
/// Validator for skills.yml manifest files.
/// </summary>
public class SkillsYmlValidator : YamlConfigValidator
{
    /// <summary>
    /// Each entry under settings may carry only color. The inner skills key has no Properties node
    /// here, and all key sets compare case-insensitively.
    /// </summary>
    private static readonly YamlConfigSchema Schema = new()
    {
        ConfigFileName = "skills.yml",
        DocumentationAnchor = "skillsyml",
        Root = new SchemaNode
        {
            AllowedKeys = new(StringComparer.OrdinalIgnoreCase) { "skills" },
            Properties = new(StringComparer.OrdinalIgnoreCase)
            {
                ["skills"] = new SchemaNode
                {
                    AllowedKeys = new(StringComparer.OrdinalIgnoreCase) { "version", "settings", "skills" },
                    Properties = new(StringComparer.OrdinalIgnoreCase)
                    {
                        ["version"] = new SchemaNode(),
                        ["settings"] = new SchemaNode
                        {
                            Entries = new SchemaNode
                            {
                                AllowedKeys = new(StringComparer.OrdinalIgnoreCase) { "color" },
                            },
                        },
                    },
                },
            },
        },
    };

    public SkillsYmlValidator() : base(Schema) { }
}
