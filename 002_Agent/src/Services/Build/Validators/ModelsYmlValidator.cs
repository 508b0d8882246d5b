using Agent.Services;

namespace Agent.Services.Build.Validators;

/// <summary>
/// Validator for models.yml configuration files.
/// </summary>
public class ModelsYmlValidator : YamlConfigValidator
{
    private static readonly YamlConfigSchema Schema = new()
    {
        ConfigFileName = "models.yml",
        DocumentationAnchor = "modelsyml",
        Root = new SchemaNode
        {
            AllowedKeys = new(StringComparer.OrdinalIgnoreCase) { "models" },
            Properties = new(StringComparer.OrdinalIgnoreCase)
            {
                ["models"] = new SchemaNode
                {
                    Entries = new SchemaNode
                    {
                        AllowedKeys = new(StringComparer.OrdinalIgnoreCase) { "color", "variables" },
                    },
                },
            },
        },
    };

    public ModelsYmlValidator() : base(Schema) { }
}
