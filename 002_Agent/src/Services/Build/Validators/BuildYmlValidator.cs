/*
 * Describes the accepted shape of build.yml as a static schema tree and passes it to the
 * YamlConfigValidator base constructor; the class adds no checks of its own.
 */
using Agent.Services;

namespace Agent.Services.Build.Validators;

/// <summary>
/// Validator for build.yml configuration files.
/// </summary>
public class BuildYmlValidator : YamlConfigValidator
{
    /// <summary>
    /// Built once and shared by every instance. Key sets compare with OrdinalIgnoreCase, so
    /// "Command" and "command" name the same key, and the entries under build declare that one of
    /// command or prompt must be present.
    /// </summary>
    private static readonly YamlConfigSchema Schema = new()
    {
        ConfigFileName = "build.yml",
        DocumentationAnchor = "buildyml",
        Root = new SchemaNode
        {
            AllowedKeys = new(StringComparer.OrdinalIgnoreCase) { "build" },
            Properties = new(StringComparer.OrdinalIgnoreCase)
            {
                ["build"] = new SchemaNode
                {
                    Entries = new SchemaNode
                    {
                        AllowedKeys = new(StringComparer.OrdinalIgnoreCase) { "path", "command", "delay", "timeout", "watch", "errors", "warnings", "commandoutput", "ignore", "replacements", "stopstrings", "prompt", "chattitle", "outputfile", "display", "autofix", "startsound", "endsound", "errorsound", "warningsound", "successsound", "soundvolume" },
                        RequiresOneOf = new(StringComparer.OrdinalIgnoreCase) { "command", "prompt" },
                    },
                },
            },
        },
    };

    /// <summary>
    /// Each construction hands the base the same static schema object.
    /// </summary>
    public BuildYmlValidator() : base(Schema) { }
}
