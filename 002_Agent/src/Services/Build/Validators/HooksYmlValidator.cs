/*
 * Describes the accepted shape of hooks.yml, whose root may hold the PreToolUse and
 * UserPromptSubmit keys, and passes it to the YamlConfigValidator base constructor without adding
 * checks.
 */
using Agent.Services;

namespace Agent.Services.Build.Validators;

/// <summary>
/// Validator for hooks.yml configuration files.
/// </summary>
public class HooksYmlValidator : YamlConfigValidator
{
    /// <summary>
    /// The two event nodes are separate but identical trees. Each declares an Entries node whose
    /// Items node allows type, command, pattern, message and regex, so a change to one event's keys
    /// has to be copied to the other to keep them alike. Key lookups are case-insensitive.
    /// </summary>
    private static readonly YamlConfigSchema Schema = new()
    {
        ConfigFileName = "hooks.yml",
        DocumentationAnchor = "hooksyml",
        Root = new SchemaNode
        {
            AllowedKeys = new(StringComparer.OrdinalIgnoreCase) { "PreToolUse", "UserPromptSubmit" },
            Properties = new(StringComparer.OrdinalIgnoreCase)
            {
                ["PreToolUse"] = new SchemaNode
                {
                    Entries = new SchemaNode
                    {
                        Items = new SchemaNode
                        {
                            AllowedKeys = new(StringComparer.OrdinalIgnoreCase) { "type", "command", "pattern", "message", "regex" },
                        },
                    },
                },
                ["UserPromptSubmit"] = new SchemaNode
                {
                    Entries = new SchemaNode
                    {
                        Items = new SchemaNode
                        {
                            AllowedKeys = new(StringComparer.OrdinalIgnoreCase) { "type", "command", "pattern", "message", "regex" },
                        },
                    },
                },
            },
        },
    };

    public HooksYmlValidator() : base(Schema) { }
}
