/*
 * Plain holders for the schema that YamlConfigValidator walks: the file name, the documentation
 * anchor and a tree of SchemaNode rules.
 */
using System.Collections.Generic;

namespace Agent.Services.Build.Validators;

public class YamlConfigSchema
{
    public string ConfigFileName { get; set; }
    public string DocumentationAnchor { get; set; }
    public SchemaNode Root { get; set; }
}

public class SchemaNode
{
    public HashSet<string> AllowedKeys { get; set; }
    public HashSet<string>? RequiredKeys { get; set; }
    public HashSet<string>? RequiresOneOf { get; set; }
    public Dictionary<string, SchemaNode>? Properties { get; set; }
    /// <summary>
    /// Entries applies to the value of every key in a map whose keys are arbitrary. Items applies
    /// to each element of a list.
    /// </summary>
    public SchemaNode? Entries { get; set; }
    public SchemaNode? Items { get; set; }
}
