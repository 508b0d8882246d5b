using System.Text;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;

namespace Agent.Services.Build.Validators;

/// <summary>
/// Validates a YAML config file against a <see cref="YamlConfigSchema"/>.
/// Walks the parsed event stream top-down along a stack of
/// <see cref="SchemaNode"/>s, so every error/warning carries the line number
/// of the offending key.
/// </summary>
public class YamlConfigValidator : IConfigValidator
{
    private readonly YamlConfigSchema _schema;

    public string ConfigFileName => _schema.ConfigFileName;

    public YamlConfigValidator(YamlConfigSchema schema)
    {
        _schema = schema;
    }

    public ConfigValidationResult Validate(string projectRoot, string filePath)
    {
        var result = new ConfigValidationResult();

        // A missing file is not an error: the result comes back empty, with no errors, no warnings
        // and no raw output.
        if (!File.Exists(filePath))
            return result;

        try
        {
            var content = File.ReadAllText(filePath);
            using var reader = new StringReader(content);
            var parser = new Parser(reader);
            ValidateTree(parser, result);
        }
        catch (SyntaxErrorException ex)
        {
            // Syntax errors carry the parser's start line, so the report points at the offending
            // spot even though the walk stopped partway through.
            result.Errors.Add($"Error: {_schema.ConfigFileName}:{ex.Start.Line} - YAML syntax error: {ex.Message} (see {BrandService.Current.CurrentBrand.FolderName}/README.md#{_schema.DocumentationAnchor})");
            // RawOutput holds only the first error here, so the fallback below never replaces it
            // with the full list.
            result.RawOutput = result.Errors[0];
        }
        catch (Exception ex)
        {
            result.Errors.Add($"Error: {_schema.ConfigFileName} - Failed to validate: {ex.Message}");
            result.RawOutput = result.Errors[0];
        }

        // When no raw output was set yet, fall back to all collected messages.
        var sb = new StringBuilder();
        foreach (var line in result.Errors)
            sb.AppendLine(line);
        foreach (var line in result.Warnings)
            sb.AppendLine(line);

        // The joined list is used only when something was reported and no single-line raw output
        // was set; a clean file leaves RawOutput empty.
        if (result.HasIssues && string.IsNullOrEmpty(result.RawOutput))
            result.RawOutput = sb.ToString();

        return result;
    }

    /// <summary>
    /// Walks the YAML event stream once, keeping a stack of schema nodes that
    /// mirrors the document structure. Unknown keys warn. On each container
    /// close, missing required keys / the "at least one of" group raise
    /// errors attributed to that container's opening line.
    /// </summary>
    private void ValidateTree(Parser parser, ConfigValidationResult result)
    {
        var configFileName = _schema.ConfigFileName;
        var anchor = _schema.DocumentationAnchor;

        // A stack entry is the schema of the container currently being read.
        var stack = new Stack<SchemaNode>();
        // Parallel stack of the keys present in each mapping container.
        var presentKeys = new Stack<HashSet<string>>();
        // Opening line of each mapping so errors point at the right block.
        var openLines = new Stack<int>();
        // Display path made of entry keys.
        var pathParts = new Stack<string>();

        var expectingKey = true;
        // The schema for the next value/item, resolved when its key/seq event was seen.
        SchemaNode? pending = null;

        while (parser.MoveNext())
        {
            var evt = parser.Current;

            switch (evt)
            {
                case MappingStart:
                {
                    // A mapping with no resolved schema inherits its parent's schema only as a
                    // sequence item; a value under an unresolved key goes unchecked, and the
                    // top-level mapping falls back to the schema root.
                    var schema = pending ?? (stack.Count == 0 ? _schema.Root : expectingKey ? stack.Peek() : null);
                    stack.Push(schema!);
                    // Key matching is case-insensitive, so "Name" satisfies a required "name",
                    // although the unknown-key check in AllowedKeys keeps its own comparer.
                    presentKeys.Push(new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                    // YamlDotNet lines are 1-based longs; the cast assumes the config file never
                    // passes int range.
                    openLines.Push((int)evt.Start.Line);
                    pending = null;
                    expectingKey = true;
                    break;
                }
                case MappingEnd:
                {
                    var schema = stack.Count > 0 ? stack.Peek() : null;
                    var keys = presentKeys.Count > 0 ? presentKeys.Pop() : null;
                    // The line is popped even when the schema is missing, so openLines stays level
                    // with presentKeys.
                    var line = openLines.Count > 0 ? openLines.Pop() : 0;

                    if (schema != null && keys != null)
                    {
                        // A path is popped on every mapping close, yet only keys under an Entries
                        // parent push one, so the two stacks can fall out of step when mappings
                        // are nested under ordinary properties.
                        var path = pathParts.Count > 0 ? pathParts.Pop() : "";

                        // Entries containers are maps keyed by user-chosen names, so required-key
                        // and unknown-key checks apply only to fixed-shape containers.
                        if (schema.RequiredKeys != null && schema.Entries == null)
                        {
                            foreach (var required in schema.RequiredKeys)
                            {
                                if (!keys.Contains(required))
                                {
                                    var where = path.Length > 0 ? $"'{path}': " : "";
                                    result.Errors.Add($"Error: {configFileName}:{line} - {where}Missing required property '{required}' (see {BrandService.Current.CurrentBrand.FolderName}/README.md#{anchor})");
                                }
                            }
                        }

                        if (schema.RequiresOneOf != null && schema.Entries == null)
                        {
                            // The group is satisfied by any single member; for example,
                            // RequiresOneOf ["a","b"] with only "b" present raises no error.
                            var present = schema.RequiresOneOf.Any(keys.Contains);
                            if (!present)
                            {
                                var group = string.Join(" or ", schema.RequiresOneOf);
                                var where = path.Length > 0 ? $"'{path}': " : "";
                                result.Errors.Add($"Error: {configFileName}:{line} - {where}Missing required field '{group}' (see {BrandService.Current.CurrentBrand.FolderName}/README.md#{anchor})");
                            }
                        }
                    }

                    if (stack.Count > 0)
                        stack.Pop();
                    expectingKey = true;
                    break;
                }
                case SequenceStart:
                {
                    // Items of a sequence use the pending node's Items schema.
                    var itemSchema = pending?.Items;
                    // With no pending node, or no Items on it, null is pushed; later Peek calls
                    // then give a null parent and the items go unchecked.
                    stack.Push(itemSchema!);
                    pending = null;
                    expectingKey = true;
                    break;
                }
                case SequenceEnd:
                {
                    if (stack.Count > 0)
                        stack.Pop();
                    expectingKey = true;
                    break;
                }
                case AnchorAlias:
                {
                    // An alias fills a key or value slot just like a scalar.
                    pending = null;
                    expectingKey = !expectingKey;
                    break;
                }
                case Scalar scalar:
                {
                    var line = (int)scalar.Start.Line;
                    var parent = stack.Count > 0 ? stack.Peek() : null;

                    if (expectingKey)
                    {
                        var key = scalar.Value;

                        // Unknown keys only warn, so a typo never fails validation on its own.
                        if (parent?.AllowedKeys != null && parent.Entries == null && !parent.AllowedKeys.Contains(key))
                        {
                            result.Warnings.Add($"Warning: {configFileName}:{line} - Unknown key '{key}' (see {BrandService.Current.CurrentBrand.FolderName}/README.md#{anchor})");
                        }

                        // A key is recorded even when it is unknown, and duplicate keys collapse
                        // into the set.
                        if (presentKeys.Count > 0)
                            presentKeys.Peek().Add(key);

                        // Resolve the schema for this key's value, plus its display path.
                        if (parent?.Properties != null && parent.Properties.TryGetValue(key, out var child))
                        {
                            pending = child;
                        }
                        else if (parent?.Entries != null)
                        {
                            pending = parent.Entries;
                            // The display path is pushed only for Entries keys, so messages name
                            // the user-chosen entry rather than fixed property names.
                            pathParts.Push(key);
                        }
                        else
                        {
                            // A value under an unknown key gets no schema, so a mapping beneath it
                            // goes unchecked.
                            pending = null;
                        }

                        expectingKey = false;
                    }
                    else
                    {
                        // This scalar is the value of the key above; consume it.
                        expectingKey = true;
                    }
                    break;
                }
            }
        }
    }
}
