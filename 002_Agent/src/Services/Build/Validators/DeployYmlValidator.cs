/*
 * Describes the accepted shape of deploy.yml as a static schema tree and passes it to the
 * YamlConfigValidator base constructor, adding no checks of its own. The schema has one root key,
 * deploy, whose entries share a single flat set of allowed keys, and three of those keys get
 * nested nodes of their own.
 */
using Agent.Services;

namespace Agent.Services.Build.Validators;

/// <summary>
/// Validator for deploy.yml configuration files.
/// </summary>
public class DeployYmlValidator : YamlConfigValidator
{
    /// <summary>
    /// The allowed set is one list for every deploy entry and is not split by method or os, so SSH,
    /// Docker, local and URL keys are all accepted together on any entry; the grouping comments
    /// only aid reading. Comparison is OrdinalIgnoreCase, so a mixed-case spelling such as
    /// ImageName matches. Only env, portmappings and volumemappings get Properties nodes, each an
    /// Entries node with no key list. The keys environment and environmentvariables are allowed but
    /// get no nested node here.
    /// </summary>
    private static readonly YamlConfigSchema Schema = new()
    {
        ConfigFileName = "deploy.yml",
        DocumentationAnchor = "deployyml",
        Root = new SchemaNode
        {
            AllowedKeys = new(StringComparer.OrdinalIgnoreCase) { "deploy" },
            Properties = new(StringComparer.OrdinalIgnoreCase)
            {
                ["deploy"] = new SchemaNode
                {
                    Entries = new SchemaNode
                    {
                        AllowedKeys = new(StringComparer.OrdinalIgnoreCase)
                        {
                            "os",
                            "method",
                            "path",
                            "command",
                            "delay",
                            "timeout",
                            "watch",
                            "shallowcopy",

                            // Environment variables
                            "env",
                            "environment",

                            // SSH
                            "host",
                            "username",
                            "password",
                            "sshkeypath",
                            "sshport",

                            // Docker
                            "imagename",
                            "containername",
                            "dockerfilepath",
                            "buildcontext",
                            "buildargs",
                            "environmentvariables",
                            "portmappings",
                            "volumemappings",
                            "networks",
                            "pulllatestimage",
                            "removeexistingcontainer",
                            "healthcheckpath",
                            "healthcheckinterval",
                            "healthcheckretries",

                            // Local
                            "localsourcepath",
                            "remoteworkdir",
                            "excludepaths",

                            // URL
                            "url",

                            // Generic outputs for validation/deployment
                            "errors",
                            "warnings",

                            // Sounds
                            "startsound",
                            "endsound",
                            "soundvolume",
                        },
                        Properties = new(StringComparer.OrdinalIgnoreCase)
                        {
                            ["env"] = new SchemaNode { Entries = new SchemaNode() },
                            ["portmappings"] = new SchemaNode { Entries = new SchemaNode() },
                            ["volumemappings"] = new SchemaNode { Entries = new SchemaNode() },
                        },
                    },
                },
            },
        },
    };

    /// <summary>
    /// Every instance hands the base the same static schema.
    /// </summary>
    public DeployYmlValidator() : base(Schema) { }
}
