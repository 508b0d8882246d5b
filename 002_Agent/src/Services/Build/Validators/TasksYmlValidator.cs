/*
 * Validates tasks.yml in three stages that all write into one result. First the base schema walk
 * catches structure problems and unknown top-level keys. Then TasksYmlSemantics.ValidateTaskKeys
 * reads the raw text to report unknown keys inside task blocks as errors. Last, a lenient typed
 * deserialization feeds each task into ValidateTaskId and ValidateTask. If the file cannot be read
 * or deserialized, the process stops after one error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Agent.Models;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Agent.Services.Build.Validators;

/// <summary>
/// Validator for tasks.yml (scheduled tasks).
/// Structural validation via YamlConfigValidator schema; semantic validation in
/// <see cref="TasksYmlSemantics"/> (chat triggers, script handling, dangling references,
/// skill/model/timezone/bot cross references, keys, duplicates).
/// </summary>
public class TasksYmlValidator : YamlConfigValidator, IConfigValidator
{
    /// <summary>
    /// Task ids sit under Entries, so any key below "tasks" is accepted as a task. The entry node
    /// has no AllowedKeys, so the base walker never warns about keys inside a task.
    /// ValidateTaskKeys reports those as errors instead.
    /// </summary>
    private static readonly YamlConfigSchema Schema = new()
    {
        ConfigFileName = "tasks.yml",
        DocumentationAnchor = "tasksyml",
        Root = new SchemaNode
        {
            AllowedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "tasks" },
            Properties = new Dictionary<string, SchemaNode>(StringComparer.OrdinalIgnoreCase)
            {
                ["tasks"] = new SchemaNode
                {
                    Entries = new SchemaNode
                    {
                        Properties = new Dictionary<string, SchemaNode>(StringComparer.OrdinalIgnoreCase)
                        {
                            ["script"] = new SchemaNode
                            {
                                Properties = new Dictionary<string, SchemaNode>(StringComparer.OrdinalIgnoreCase)
                                {
                                    ["type"] = new SchemaNode(),
                                    ["path"] = new SchemaNode(),
                                    ["timeoutMinutes"] = new SchemaNode()
                                }
                            },
                            ["chat"] = new SchemaNode(),
                            ["chatTriggers"] = new SchemaNode { Items = new SchemaNode() },
                            ["passOutputPath"] = new SchemaNode(),
                            ["logExecution"] = new SchemaNode(),
                            ["schedule"] = new SchemaNode
                            {
                                Items = new SchemaNode
                                {
                                    Properties = new Dictionary<string, SchemaNode>(StringComparer.OrdinalIgnoreCase)
                                    {
                                        ["days"] = new SchemaNode { Items = new SchemaNode() },
                                        ["times"] = new SchemaNode { Items = new SchemaNode() }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    };

    public TasksYmlValidator() : base(Schema)
    {
    }

    /// <summary>
    /// Calls made through IConfigValidator are routed to the hiding Validate below, so they get the
    /// task checks. A call through a YamlConfigValidator-typed reference would run only the schema
    /// walk.
    /// </summary>
    ConfigValidationResult IConfigValidator.Validate(string projectRoot, string filePath)
    {
        return Validate(projectRoot, filePath);
    }

    public new ConfigValidationResult Validate(string projectRoot, string filePath)
    {
        var result = base.Validate(projectRoot, filePath);
        // The base returns an empty result for a missing file, and the semantic stages are skipped
        // as well.
        if (!File.Exists(filePath))
            return result;

        var fileName = Schema.ConfigFileName;
        var docsRef = $"{BrandService.Current.CurrentBrand.FolderName}/README.md#{Schema.DocumentationAnchor}";

        //- Key-level semantics and unknown keys
        try
        {
            // Any exception here is swallowed. A file that cannot be read is then reported by the
            // deserialization stage below.
            TasksYmlSemantics.ValidateTaskKeys(File.ReadAllText(filePath), fileName, docsRef, result.Errors);
        }
        catch
        {
            // Ignore - read failures are reported below.
        }

        //- Deserialize for semantic validation (lenient, unknown keys ignored)
        TasksYml config;
        try
        {
            var content = File.ReadAllText(filePath);
            var deserializer = new DeserializerBuilder()
                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                .IgnoreUnmatchedProperties()
                .Build();
            // An empty document deserializes to null and becomes an empty TasksYml, which produces
            // no task errors.
            config = deserializer.Deserialize<TasksYml>(content) ?? new TasksYml();
        }
        catch (Exception ex)
        {
            // Returns at once, so no per-task checks run on a file that failed to deserialize.
            result.Errors.Add($"Error: {fileName} - Failed to read tasks config: {ex.Message}");
            return result;
        }

        // A "tasks:" key with no value leaves Tasks null. It becomes an empty map, so no tasks are
        // checked.
        config.Tasks ??= new Dictionary<string, TaskConfig>();

        foreach (var task in config.Tasks)
        {
            // The id check and the task check both run, so a badly named task is still fully
            // validated.
            TasksYmlSemantics.ValidateTaskId(task.Key, fileName, docsRef, result.Errors);
            TasksYmlSemantics.ValidateTask(task.Key, task.Value, fileName, docsRef, projectRoot, result.Errors, result.Warnings);
        }

        return result;
    }
}
