/*
 * Describes the accepted shape of mcp.yml, with root keys version and servers, and passes it to
 * the YamlConfigValidator base constructor without adding checks.
 */
using Agent.Services;

namespace Agent.Services.Build.Validators;

/// <summary>
/// Validator for mcp.yml configuration files.
/// </summary>
public class McpYmlValidator : YamlConfigValidator
{
    /// <summary>
    /// Each entry under servers draws on one allowed-key set that holds enabled, type, command,
    /// args, env, url and headers together; the schema does not tie any of them to the value of
    /// type. The env and headers keys each carry an Entries node with no key list, version is an
    /// empty node, and all keys compare case-insensitively.
    /// </summary>
    private static readonly YamlConfigSchema Schema = new()
    {
        ConfigFileName = "mcp.yml",
        DocumentationAnchor = "mcpyml",
        Root = new SchemaNode
        {
            AllowedKeys = new(StringComparer.OrdinalIgnoreCase) { "version", "servers" },
            Properties = new(StringComparer.OrdinalIgnoreCase)
            {
                ["version"] = new SchemaNode(),
                ["servers"] = new SchemaNode
                {
                    Entries = new SchemaNode
                    {
                        AllowedKeys = new(StringComparer.OrdinalIgnoreCase)
                        {
                            "enabled",
                            "type",
                            "command",
                            "args",
                            "env",
                            "url",
                            "headers",
                        },
                        Properties = new(StringComparer.OrdinalIgnoreCase)
                        {
                            ["env"] = new SchemaNode { Entries = new SchemaNode() },
                            ["headers"] = new SchemaNode { Entries = new SchemaNode() },
                        },
                    },
                },
            },
        },
    };

    public McpYmlValidator() : base(Schema) { }
}
