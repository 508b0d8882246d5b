/*
 * Validates miniagent.yml in two passes. The first is the inherited schema check against a static
 * tree of allowed profile keys. The second runs only when the file exists and deserializes, and
 * applies the profile semantics in MiniAgentYmlSemantics. Both passes write into one
 * ConfigValidationResult, so schema findings come first and semantic errors and warnings follow.
 */
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using Agent.Models;
using Agent.Services;

namespace Agent.Services.Build.Validators;

/// <summary>
/// Validator for miniagent.yml configuration files. Schema validation (keyword/type checking) is
/// handled via <see cref="YamlConfigValidator"/> and <see cref="YamlSchemaChecker"/>; semantic
/// checking — tool names, tool allow/deny list mutual exclusion, positive-value checks for
/// <c>toolCallTimeout</c>/<c>maxOutputTokens</c>/<c>thinkingBudget</c> — is delegated to
/// <see cref="MiniAgentYmlSemantics"/>.
/// </summary>
public class MiniAgentYmlValidator : YamlConfigValidator, IConfigValidator
{
    /// <summary>
    /// Each profile under profiles allows ten keys: enabledTools and disabledTools get an Items
    /// node and the rest get empty nodes. Comparison is OrdinalIgnoreCase, so EnabledTools also
    /// matches.
    /// </summary>
    private static readonly YamlConfigSchema Schema = new()
    {
        ConfigFileName = "miniagent.yml",
        DocumentationAnchor = "miniagentyml",
        Root = new SchemaNode
        {
            AllowedKeys = new(StringComparer.OrdinalIgnoreCase) { "profiles" },
            Properties = new(StringComparer.OrdinalIgnoreCase)
            {
                ["profiles"] = new SchemaNode
                {
                    Entries = new SchemaNode
                    {
                        AllowedKeys = new(StringComparer.OrdinalIgnoreCase)
                        {
                            "loadClaudeMd",
                            "loadAgentsMd",
                            "enabledTools",
                            "disabledTools",
                            "toolCallTimeout",
                            "maxOutputTokens",
                            "thinkingBudget",
                            "parallelBashThreads",
                            "systemPrompt",
                            "sessionHeader",
                        },
                        Properties = new(StringComparer.OrdinalIgnoreCase)
                        {
                            ["loadClaudeMd"] = new SchemaNode(),
                            ["loadAgentsMd"] = new SchemaNode(),
                            ["enabledTools"] = new SchemaNode { Items = new SchemaNode() },
                            ["disabledTools"] = new SchemaNode { Items = new SchemaNode() },
                            ["toolCallTimeout"] = new SchemaNode(),
                            ["maxOutputTokens"] = new SchemaNode(),
                            ["thinkingBudget"] = new SchemaNode(),
                            ["parallelBashThreads"] = new SchemaNode(),
                            ["systemPrompt"] = new SchemaNode(),
                            ["sessionHeader"] = new SchemaNode(),
                        },
                    },
                },
            },
        },
    };

    public MiniAgentYmlValidator() : base(Schema) { }

    /// <summary>
    /// The public Validate below hides the base method with new rather than overriding it, so a
    /// call through a YamlConfigValidator reference still reaches only the base method. This
    /// explicit mapping makes calls through IConfigValidator run the semantic checks too.
    /// </summary>
    ConfigValidationResult IConfigValidator.Validate(string projectRoot, string filePath) => Validate(projectRoot, filePath);

    /// <summary>
    /// Schema-validates the document, then layers the semantic profile checks on top.
    /// </summary>
    public new ConfigValidationResult Validate(string projectRoot, string filePath)
    {
        var result = base.Validate(projectRoot, filePath);

        // A missing file returns the base result unchanged, and no semantic checks are attempted.
        if (!File.Exists(filePath))
        {
            return result;
        }

        var fileName = Schema.ConfigFileName;
        // The reference joins the brand folder, README.md and the schema anchor; for a folder
        // named X it gives X/README.md#miniagentyml.
        var docsRef = $"{BrandService.Current.CurrentBrand.FolderName}/README.md#{Schema.DocumentationAnchor}";

        MiniAgentYml yml;
        try
        {
            var yaml = File.ReadAllText(filePath);
            // CamelCase naming maps YAML keys such as toolCallTimeout onto properties like
            // ToolCallTimeout. Unmatched keys are ignored here because the allowed keys are
            // declared in the schema above.
            var deserializer = new DeserializerBuilder()
                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                .IgnoreUnmatchedProperties()
                .Build();

            // An empty document deserializes to null, so it is replaced by an empty MiniAgentYml
            // and the semantic pass always receives an object.
            yml = deserializer.Deserialize<MiniAgentYml>(yaml) ?? new MiniAgentYml();
        }
        catch (Exception ex)
        {
            // Any read or parse failure becomes one error and skips the semantic pass; the schema
            // findings already in result are kept.
            result.Errors.Add($"Error: {fileName} - Failed to read miniagent config: {ex.Message}");
            return result;
        }

        MiniAgentYmlSemantics.Validate(yml, fileName, docsRef, result.Errors, result.Warnings);

        return result;
    }
}
