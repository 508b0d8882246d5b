/*
 * Discovers skills to advertise to the model. Load builds an ordered list of skill roots: the
 * agent root's skills, the user home's .claude/skills, then .claude/skills for each directory from
 * RepositoryWalk.Upward, working directory first. LoadFromRoot scans each root's non-hidden
 * subdirectories in ordinal order and takes a SKILL.md found either directly inside or one level
 * deeper. AddSkill parses the frontmatter, validates the name and description, and inserts into
 * one dictionary shared across all roots, so a root earlier in the list wins any name collision.
 * Unreadable files and rejected skills are reported through the warning callback; unreadable
 * directories are skipped without a warning.
 */
using System.Text.RegularExpressions;
using MiniAgent.Providers;

namespace MiniAgent.Context;

/// <summary>A skill advertised to the model.</summary>
public class Skill
{
    /// <summary>location is the absolute path of the SKILL.md the skill was loaded from.</summary>
    public Skill(string name, string description, string location)
    {
        Name = name;
        Description = description;
        Location = location;
    }

    public string Name
    {
        get;
    }

    public string Description
    {
        get;
    }

    public string Location
    {
        get;
    }
}

/// <summary>
/// Agent Skills loader. A skill is SKILL.md with YAML frontmatter (name, description), either
/// directly in a skill directory or one level deeper (skills/&lt;category&gt;/&lt;name&gt;/SKILL.md).
/// A missing name falls back to the directory name. Name collisions keep the first skill and warn.
/// </summary>
public static class SkillLoader
{
    /// <summary>
    /// Accepts lowercase letters, digits and hyphens in segments joined by single dots. For
    /// example, "pdf-fill" and "tools.v2" match, while "My_Skill", "a..b" and "a." do not.
    /// </summary>
    private static readonly Regex NamePattern = new("^[a-z0-9-]+(\\.[a-z0-9-]+)*$", RegexOptions.Compiled);

    /// <summary>Loads skills from agentRoot/skills, ~/.claude/skills and the .claude/skills of every
    /// directory of the repository walk, nearest first. agentRoot/userHome null resolve from the
    /// environment; every failure path warns and skips.</summary>
    public static IReadOnlyList<Skill> Load(
        string workingDirectory,
        string? agentRoot = null,
        string? userHome = null,
        bool disabled = false,
        Action<string>? warning = null)
    {
        // Returns before any path is resolved or any file is touched.
        if (disabled)
        {
            return Array.Empty<Skill>();
        }

        string agentDirectory = string.IsNullOrEmpty(agentRoot)
            ? MiniAgentConfig.ResolveRoot(null)
            : Path.GetFullPath(agentRoot);
        string home = string.IsNullOrEmpty(userHome)
            ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            : Path.GetFullPath(userHome);

        // The order of this list is the precedence order, because AddSkill keeps the first skill
        // registered under a name.
        var ordered = new List<string> { Path.Combine(agentDirectory, "skills"), Path.Combine(home, ".claude", "skills") };
        // Ancestor .claude/skills directories are part of the shared repository walk.
        foreach (string repoDirectory in RepositoryWalk.Upward(workingDirectory))
        {
            // Upward returns nothing for a null or empty working directory, which leaves only the
            // two fixed roots.
            ordered.Add(Path.Combine(repoDirectory, ".claude", "skills"));
        }

        var skills = new Dictionary<string, Skill>();
        foreach (string root in ordered)
        {
            LoadFromRoot(root, skills, warning);
        }

        return skills.Values.ToList();
    }

    /// <summary>No skill directories is normal; never throws.</summary>
    private static void LoadFromRoot(string skillRoot, Dictionary<string, Skill> skills, Action<string>? warning)
    {
        foreach (string categoryDirectory in SortedDirectories(skillRoot))
        {
            string skillFile = Path.Combine(categoryDirectory, "SKILL.md");
            if (File.Exists(skillFile))
            {
                AddSkill(skillFile, skills, warning);
                // A directory with its own SKILL.md is treated as a skill and is not searched
                // further, so any skills nested under it are ignored.
                continue;
            }

            foreach (string entry in SortedDirectories(categoryDirectory))
            {
                skillFile = Path.Combine(entry, "SKILL.md");
                if (File.Exists(skillFile))
                {
                    AddSkill(skillFile, skills, warning);
                }
            }
        }
    }

    private static IEnumerable<string> SortedDirectories(string directory)
    {
        if (!Directory.Exists(directory))
        {
            return Array.Empty<string>();
        }

        try
        {
            // The list is materialized inside the try, so enumeration errors are caught here.
            // Names starting with "." and node_modules are skipped, and ordinal sorting puts "B"
            // before "a".
            return Directory.EnumerateDirectories(directory)
                .Where(path => !Path.GetFileName(path).StartsWith('.') && Path.GetFileName(path) != "node_modules")
                .OrderBy(path => path, StringComparer.Ordinal)
                .ToList();
        }
        catch (Exception)
        {
            return Array.Empty<string>();
        }
    }

    private static void AddSkill(string skillFile, Dictionary<string, Skill> skills, Action<string>? warning)
    {
        string content;
        try
        {
            content = File.ReadAllText(skillFile);
        }
        catch (Exception ex)
        {
            Warn(warning, $"Could not read skill file {skillFile}: {ex.Message}");
            return;
        }

        Dictionary<string, string> frontmatter = ParseFrontmatter(content);
        frontmatter.TryGetValue("name", out string? frontmatterName);
        // The fallback name is the directory holding SKILL.md. For example,
        // skills/tools/pdf-fill/SKILL.md with no name key becomes "pdf-fill".
        string directoryName = Path.GetFileName(Path.GetDirectoryName(skillFile)!);
        string name = string.IsNullOrWhiteSpace(frontmatterName) ? directoryName : frontmatterName.Trim();

        if (string.IsNullOrEmpty(name) || !NamePattern.IsMatch(name))
        {
            Warn(warning, $"Skipping skill {skillFile}: invalid name \"{name}\" (must match ^[a-z0-9-]+(\\.[a-z0-9-]+)*$)");
            return;
        }

        frontmatter.TryGetValue("description", out string? description);
        if (string.IsNullOrWhiteSpace(description))
        {
            Warn(warning, $"Skipping skill {skillFile}: description is required");
            return;
        }

        // The existing skill came from an earlier root, or from an earlier directory in ordinal
        // order within the same root.
        if (skills.TryGetValue(name, out Skill? existing))
        {
            Warn(warning, $"Skill name \"{name}\" collision: {skillFile} loses to {existing.Location}");
            return;
        }

        skills.Add(name, new Skill(name, description.Trim(), Path.GetFullPath(skillFile)));
    }

    /// <summary>Minimal YAML: flat "key: value" frontmatter lines, values trimmed and stripped of
    /// one layer of matching surrounding quotes.</summary>
    private static Dictionary<string, string> ParseFrontmatter(string content)
    {
        var result = new Dictionary<string, string>();
        // Stripping the BOM and converting CRLF and lone CR line endings to "\n" lets the fence
        // checks below look only for "\n".
        string text = content.TrimStart('\uFEFF').Replace("\r\n", "\n").Replace("\r", "\n");
        if (!text.StartsWith("---"))
        {
            return result;
        }

        // For "---\nname: x\n---", the search finds "\n---" at index 11, and Substring(4, 7)
        // yields "name: x". An end of 3 means an empty block ("---\n---"), and -1 means there is
        // no closing fence; both give no keys.
        int end = text.IndexOf("\n---", 3, StringComparison.Ordinal);
        if (end < 4)
        {
            return result;
        }

        foreach (string line in text.Substring(4, end - 4).Split('\n'))
        {
            // Only the first colon splits the line, so "description: Use when: x" yields the value
            // "Use when: x".
            int colon = line.IndexOf(':');
            if (colon <= 0)
            {
                continue;
            }

            string key = line.Substring(0, colon).Trim();
            // A key starting with '#' is treated as a comment line. A key that appears again later
            // overwrites the earlier value.
            if (key.Length == 0 || key.StartsWith('#'))
            {
                continue;
            }

            result[key] = Unquote(line.Substring(colon + 1).Trim());
        }

        return result;
    }

    private static string Unquote(string value)
    {
        // Only matching outer quotes are removed: "'abc'" becomes abc, while "\"abc'" and a lone
        // quote character are returned unchanged.
        if (value.Length >= 2 && (value[0] == '"' || value[0] == '\'') && value[value.Length - 1] == value[0])
        {
            return value.Substring(1, value.Length - 2);
        }

        return value;
    }

    private static void Warn(Action<string>? warning, string message)
    {
        warning?.Invoke(message);
    }
}
