/*
 * Two parallel sets of classes are defined here. The Definition classes are read from
 * providers.yml, and the DtoV2 classes are sent to the client. The DTOs mirror the definitions but
 * turn ModelEnv, Default, Placeholder and Description into non-null strings and add parse and
 * validation results. A provider names its harnesses in a list of strings and carries fixed
 * Variables, user-filled Fields and per-key overrides. ProviderEnvironment is a separate flat list
 * of name/value pairs.
 */
namespace Agent.Models;

/// <summary>
/// providers.yml, schema version 2 (camelCase keys): providers and the harnesses (agent backends)
/// they run on, plus descriptions of the variables they set.
/// </summary>
public class ProvidersYmlV2
{
    /// <summary>
    /// Version is an int, unlike the string "1.0" versions in the other yml models. It has no
    /// default, so a file without the key reads as 0.
    /// </summary>
    public int Version { get; set; }
    public Dictionary<string, string> VariableInfo { get; set; } = new();
    public List<ProviderDefinition> Providers { get; set; } = new();
    public List<HarnessDefinition> Harnesses { get; set; } = new();
}

public class ProviderDefinition
{
    public string Name { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Icon { get; set; } = string.Empty;
    public string Color { get; set; } = string.Empty;
    public List<string> Harnesses { get; set; } = new();
    /// <summary>The variable a chosen model value is written to.</summary>
    public string? ModelEnv { get; set; }
    public List<ModelOption> Models { get; set; } = new();
    /// <summary>
    /// Variables are fixed values. Fields are values the user fills in, and each field writes the
    /// variable named by its Env.
    /// </summary>
    public Dictionary<string, string> Variables { get; set; } = new();
    public List<FieldDefinition> Fields { get; set; } = new();
    /// <summary>
    /// Each override pairs a string key with extra Variables and FieldDefaults. FieldDefaults is
    /// itself a string-to-string map.
    /// </summary>
    public Dictionary<string, HarnessOverrideDefinition> HarnessOverrides { get; set; } = new();
}

public class HarnessOverrideDefinition
{
    public Dictionary<string, string> Variables { get; set; } = new();
    public Dictionary<string, string> FieldDefaults { get; set; } = new();
}

public class HarnessDefinition
{
    public string Name { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Icon { get; set; } = string.Empty;
    public Dictionary<string, string> Variables { get; set; } = new();
    public List<FieldDefinition> Fields { get; set; } = new();
}

/// <summary>
/// A choosable value; Sets are the extra variables choosing it writes.
/// </summary>
public class SelectOption
{
    public string Value { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Sets starts empty, so an option that writes nothing extra needs no key in the file.
    /// </summary>
    public Dictionary<string, string> Sets { get; set; } = new();
}

/// <summary>
/// ModelOption adds no members. As a distinct type it keeps Models typed apart from field Options
/// while both share one YAML shape.
/// </summary>
public class ModelOption : SelectOption
{
}

/// <summary>
/// A form field writing the variable Env; Type is secret, text, number, select or boolean.
/// </summary>
public class FieldDefinition
{
    public string Name { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Env { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public bool Required { get; set; }
    /// <summary>
    /// Default, Placeholder and Description are nullable here but non-null empty strings in
    /// FieldDtoV2, so mapping between them must turn null into an empty string.
    /// </summary>
    public string? Default { get; set; }
    public string? Placeholder { get; set; }
    public string? Description { get; set; }
    public List<SelectOption> Options { get; set; } = new();
    /// <summary>The field's default is the provider's chosen model value.</summary>
    public bool DefaultFromModel { get; set; }
}

/// <summary>
/// This is what the client gets: the same content, plus a nullable ParseError and separate lists of
/// validation errors and warnings.
/// </summary>
public class ProvidersConfigDtoV2
{
    public List<ProviderDtoV2> Providers { get; set; } = new();
    public List<HarnessDtoV2> Harnesses { get; set; } = new();
    public Dictionary<string, string> VariableInfo { get; set; } = new();
    public string? ParseError { get; set; }
    public List<string> ValidationErrors { get; set; } = new();
    public List<string> ValidationWarnings { get; set; } = new();
}

public class ProviderDtoV2
{
    public string Name { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Icon { get; set; } = string.Empty;
    public string Color { get; set; } = string.Empty;
    public List<string> Harnesses { get; set; } = new();
    /// <summary>
    /// ModelEnv is non-null here, unlike the nullable ProviderDefinition.ModelEnv.
    /// </summary>
    public string ModelEnv { get; set; } = string.Empty;
    public List<ModelOptionDtoV2> Models { get; set; } = new();
    public Dictionary<string, string> Variables { get; set; } = new();
    public List<FieldDtoV2> Fields { get; set; } = new();
    public Dictionary<string, HarnessOverrideDtoV2> HarnessOverrides { get; set; } = new();
}

public class HarnessOverrideDtoV2
{
    public Dictionary<string, string> Variables { get; set; } = new();
    public Dictionary<string, string> FieldDefaults { get; set; } = new();
}

public class HarnessDtoV2
{
    public string Name { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Icon { get; set; } = string.Empty;
    public Dictionary<string, string> Variables { get; set; } = new();
    public List<FieldDtoV2> Fields { get; set; } = new();
}

public class SelectOptionDtoV2
{
    public string Value { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public Dictionary<string, string> Sets { get; set; } = new();
}

/// <summary>
/// As with ModelOption, ModelOptionDtoV2 adds nothing and only separates model choices from field
/// options.
/// </summary>
public class ModelOptionDtoV2 : SelectOptionDtoV2
{
}

public class FieldDtoV2
{
    public string Name { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Env { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public bool Required { get; set; }
    public string Default { get; set; } = string.Empty;
    public string Placeholder { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public List<SelectOptionDtoV2> Options { get; set; } = new();
    public bool DefaultFromModel { get; set; }
}

/// <summary>
/// A ready-made model entry built from a provider (the pre-v2 "environment" template).
/// </summary>
public class ProviderEnvironment
{
    /// <summary>
    /// The variables are a List rather than a Dictionary, so they keep their order and may repeat a
    /// name.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public List<ProviderVariable> Variables { get; set; } = new();
}

public class ProviderVariable
{
    public string Name { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
}
