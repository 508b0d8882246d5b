namespace Agent.Models;

/// <summary>
/// A skill folder under .claude/skills: its SKILL.md front matter and every non-hidden file in it.
/// </summary>
public class Skill
{
    public string Name { get; set; } = string.Empty;
    public SkillMetadata Metadata { get; set; } = new();
    public List<SkillFile> Files { get; set; } = new();
}

/// <summary>
/// Front matter keys of SKILL.md: name, description, allowed-tools, model.
/// </summary>
public class SkillMetadata
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string AllowedTools { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
}

/// <summary>
/// Path is relative to the skill folder with '/' separators.
/// </summary>
public class SkillFile
{
    public string Path { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
}

public class SkillListItem
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public int FileCount { get; set; }
}

public class CreateSkillRequest
{
    public string Name { get; set; } = string.Empty;
    public List<SkillFile> Files { get; set; } = new();
}

public class UpdateSkillRequest
{
    public List<SkillFile> Files { get; set; } = new();
}

public class PasteSkillRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Color { get; set; }
    public List<SkillFile>? Files { get; set; }
}

/// <summary>
/// Portable form of a skill: file contents keyed by relative path.
/// </summary>
public class SkillExport
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public Dictionary<string, string> Files { get; set; } = new();
    public string ExportedAt { get; set; } = string.Empty;
}

/// <summary>
/// skills.yml: <c>skills: {version, settings: {&lt;skill&gt;: {color}}}</c>. A skill is activated
/// when it has an entry in settings.
/// </summary>
public class SkillsYml
{
    public SkillsSettings Skills { get; set; } = new();
}

public class SkillsSettings
{
    public string Version { get; set; } = "1.0";
    public Dictionary<string, SkillConfig> Settings { get; set; } = new();
}

public class SkillConfig
{
    public string Color { get; set; } = string.Empty;
}

/// <summary>
/// The settings with the MD5 of the file text they came from, for optimistic-lock writes.
/// </summary>
public class SkillsSettingsResponse
{
    public SkillsYml Settings { get; set; } = new();
    public string Md5 { get; set; } = string.Empty;
}
