/*
 * Describes the accepted shape of providers.yml and passes it to the YamlConfigValidator base
 * constructor without adding checks. The schema is assembled from shared static nodes. Providers
 * and harnesses are lists whose items use ProviderNode and HarnessNode, and both of those reuse
 * FieldNode for their fields. OptionNode and ModelNode both reuse SetsNode, so one edit to a
 * shared node changes every place that references it.
 */
using Agent.Services;

namespace Agent.Services.Build.Validators;

/// <summary>
/// Validator for providers.yml configuration files.
/// </summary>
public class ProvidersYmlValidator : YamlConfigValidator
{
    /// <summary>
    /// Static fields initialize in declaration order, so each shared node must stay above every
    /// node that references it; moving SetsNode below OptionNode would leave the sets property
    /// holding null.
    /// </summary>
    private static readonly SchemaNode SetsNode = new()
    {
        Entries = new SchemaNode(),
    };

    private static readonly SchemaNode OptionNode = new()
    {
        AllowedKeys = new(StringComparer.OrdinalIgnoreCase) { "value", "label", "description", "sets" },
        Properties = new(StringComparer.OrdinalIgnoreCase)
        {
            ["sets"] = SetsNode,
        },
    };

    /// <summary>
    /// Used by both provider fields and harness fields; the items of its options list are
    /// OptionNode.
    /// </summary>
    private static readonly SchemaNode FieldNode = new()
    {
        AllowedKeys = new(StringComparer.OrdinalIgnoreCase)
        {
            "name",
            "label",
            "env",
            "type",
            "required",
            "default",
            "placeholder",
            "description",
            "options",
            "defaultFromModel",
        },
        Properties = new(StringComparer.OrdinalIgnoreCase)
        {
            ["options"] = new SchemaNode { Items = OptionNode },
        },
    };

    /// <summary>
    /// Has the same keys as OptionNode but is a separate object, so the two can diverge.
    /// </summary>
    private static readonly SchemaNode ModelNode = new()
    {
        AllowedKeys = new(StringComparer.OrdinalIgnoreCase) { "value", "label", "description", "sets" },
        Properties = new(StringComparer.OrdinalIgnoreCase)
        {
            ["sets"] = SetsNode,
        },
    };

    /// <summary>
    /// Entries under harnessOverrides allow variables and fieldDefaults, each a node with an
    /// Entries node and no key list of its own. The harnesses key here is a list node of its own,
    /// distinct from the root harnesses list of HarnessNode items.
    /// </summary>
    private static readonly SchemaNode ProviderNode = new()
    {
        AllowedKeys = new(StringComparer.OrdinalIgnoreCase)
        {
            "name",
            "displayName",
            "description",
            "icon",
            "color",
            "harnesses",
            "modelEnv",
            "variables",
            "models",
            "fields",
            "harnessOverrides",
        },
        Properties = new(StringComparer.OrdinalIgnoreCase)
        {
            ["harnesses"] = new SchemaNode { Items = new SchemaNode() },
            ["variables"] = new SchemaNode { Entries = new SchemaNode() },
            ["models"] = new SchemaNode { Items = ModelNode },
            ["fields"] = new SchemaNode { Items = FieldNode },
            ["harnessOverrides"] = new SchemaNode
            {
                Entries = new SchemaNode
                {
                    AllowedKeys = new(StringComparer.OrdinalIgnoreCase)
                    {
                        "variables",
                        "fieldDefaults",
                    },
                    Properties = new(StringComparer.OrdinalIgnoreCase)
                    {
                        ["variables"] = new SchemaNode { Entries = new SchemaNode() },
                        ["fieldDefaults"] = new SchemaNode { Entries = new SchemaNode() },
                    },
                },
            },
        },
    };

    private static readonly SchemaNode HarnessNode = new()
    {
        AllowedKeys = new(StringComparer.OrdinalIgnoreCase)
        {
            "name",
            "displayName",
            "description",
            "icon",
            "variables",
            "fields",
        },
        Properties = new(StringComparer.OrdinalIgnoreCase)
        {
            ["variables"] = new SchemaNode { Entries = new SchemaNode() },
            ["fields"] = new SchemaNode { Items = FieldNode },
        },
    };

    /// <summary>
    /// Declared last because it references ProviderNode and HarnessNode. The version key is allowed
    /// at the root but gets no nested node.
    /// </summary>
    private static readonly YamlConfigSchema Schema = new()
    {
        ConfigFileName = "providers.yml",
        DocumentationAnchor = "providersyml",
        Root = new SchemaNode
        {
            AllowedKeys = new(StringComparer.OrdinalIgnoreCase)
            {
                "version",
                "variableInfo",
                "providers",
                "harnesses",
            },
            Properties = new(StringComparer.OrdinalIgnoreCase)
            {
                ["variableInfo"] = new SchemaNode { Entries = new SchemaNode() },
                ["providers"] = new SchemaNode { Items = ProviderNode },
                ["harnesses"] = new SchemaNode { Items = HarnessNode },
            },
        },
    };

    public ProvidersYmlValidator() : base(Schema) { }
}
