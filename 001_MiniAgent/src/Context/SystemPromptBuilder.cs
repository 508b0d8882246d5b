/*
 * Assembles the system prompt by appending sections in order: the base text or an override,
 * optional appended text, a project_context block of loaded context files, an available_skills
 * list, an optional instruction to load a chosen skill, and the working directory. Context files
 * and skills are both loaded against the root resolved from the options' variables. The candidate
 * context file names depend on the two per-file load switches. An optional note callback gets a
 * summary of the prompt length, the context file paths and the skill count.
 */
using MiniAgent.Providers;

namespace MiniAgent.Context;

public static class SystemPromptBuilder
{
    public static string Build(
        MiniAgentOptions options,
        IReadOnlyList<PromptTool>? tools = null,
        Action<string>? warning = null,
        Action<string>? note = null)
    {
        // A non-empty override replaces the generated base prompt entirely, but the appended
        // prompt, context files, skills and working directory are still added after it.
        var prompt = string.IsNullOrEmpty(options.SystemPromptOverride) ?
            MiniAgentPrompts.BuildBasePrompt(tools) : options.SystemPromptOverride;
        if (!string.IsNullOrEmpty(options.AppendSystemPrompt))
            prompt = prompt + "\n\n" + options.AppendSystemPrompt;

        var configRoot = MiniAgentConfig.ResolveRoot(options.Variables);
        var candidates = ContextCandidates(options);
        var contextFiles =
            ContextFileLoader.Load(options.WorkingDirectory, configRoot, options.DisableContextFiles, warning,
                candidates);
        if (contextFiles.Count > 0)
        {
            prompt += "\n\n<project_context>\n\n";
            prompt +=
                "Project-specific instructions and guidelines from the project's context files (CLAUDE.md and AGENTS.md), loaded in full below; the path attribute of each block names the file it came from. These files are already part of your context — never read them again with tools, even when other instructions tell you to read CLAUDE.md (that guidance assumes the file was not loaded yet); apply their instructions directly and cite them by path.\n\n";
            foreach (var file in contextFiles) prompt += $"<project_instructions path=\"{file.Path}\">\n{file.Content}\n</project_instructions>\n\n";
            prompt += "</project_context>\n";
        }

        var skills = SkillLoader.Load(options.WorkingDirectory, configRoot, null, options.DisableSkills, warning);
        if (skills.Count > 0) prompt += FormatSkills(skills);

        // The load instruction is added only when skills are enabled, the load_skill tool is
        // offered (or no tool list was given), and the skill name is neither blank nor "none". The
        // IsRealSkill check is what makes the null-forgiving Trim on Skill hold.
        if (!options.DisableSkills && HasLoadSkillTool(tools) && IsRealSkill(options.Skill))
            prompt += "\n\nStart by loading the \"" + options.Skill!.Trim() +
                      "\" skill with the load_skill tool before doing anything else, then follow its instructions for the rest of the session.";

        // A null directory becomes empty, and backslashes become forward slashes, so C:\work\app
        // is shown as C:/work/app.
        var workingDirectory = (options.WorkingDirectory ?? string.Empty).Replace('\\', '/');
        prompt = prompt + "\nCurrent working directory: " + workingDirectory;

        if (note != null)
            note($"system prompt assembled: {prompt.Length} chars, " +
                 $"context files: {ContextFilesNote(contextFiles, candidates, options)}, " +
                 $"skills: {skills.Count}");

        return prompt;
    }

    private static IReadOnlyCollection<string>? ContextCandidates(MiniAgentOptions options)
    {
        // A nullable switch left null counts as on, so only an explicit false removes a name pair,
        // and when neither switch is false, null is returned instead of a list. For example,
        // LoadClaudeMd=false with LoadAgentsMd=null gives [AGENTS.md, AGENTS.MD], while both false
        // gives an empty list.
        if (options.LoadClaudeMd != false && options.LoadAgentsMd != false)
            return null;
        var candidates = new List<string>();
        if (options.LoadClaudeMd != false) candidates.AddRange(["CLAUDE.md", "CLAUDE.MD"]);
        if (options.LoadAgentsMd != false) candidates.AddRange(["AGENTS.md", "AGENTS.MD"]);
        return candidates;
    }

    private static string ContextFilesNote(IReadOnlyList<ContextFile> contextFiles,
        IReadOnlyCollection<string>? candidates, MiniAgentOptions options)
    {
        if (contextFiles.Count > 0)
            return string.Join(", ", contextFiles.Select(file => file.Path));
        // An empty, non-null candidate list arises only when both switches are false, and that is
        // the one case given the longer explanation.
        if (options.DisableContextFiles || candidates == null || candidates.Count > 0)
            return "(none)";
        return "(none; both context file loaders disabled)";
    }

    private static bool HasLoadSkillTool(IReadOnlyList<PromptTool>? tools) =>
        tools == null || tools.Any(tool => tool.Name == "load_skill");

    private static bool IsRealSkill(string? skill) =>
        !string.IsNullOrWhiteSpace(skill) &&
        !string.Equals(skill.Trim(), "none", StringComparison.OrdinalIgnoreCase);

    private static string FormatSkills(IReadOnlyList<Skill> skills)
    {
        var lines = new List<string>
        {
            "\n\nThe following skills provide specialized instructions for specific tasks.",
            "Use the load_skill tool to load a skill by its exact name when the task matches its description.",
            "When a skill file references a relative path, resolve it against the skill directory (parent of SKILL.md / dirname of the path) and use that absolute path in tool commands.",
            "",
            "<available_skills>"
        };
        foreach (var skill in skills)
        {
            lines.Add("  <skill>");
            lines.Add("    <name>" + EscapeXml(skill.Name) + "</name>");
            lines.Add("    <description>" + EscapeXml(skill.Description) + "</description>");
            lines.Add("    <location>" + EscapeXml(skill.Location) + "</location>");
            lines.Add("  </skill>");
        }

        lines.Add("</available_skills>");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Ampersands are replaced first so that the &amp; in entities added by the later replacements
    /// is not escaped a second time.
    /// </summary>
    private static string EscapeXml(string value) =>
        value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;")
            .Replace("'", "&apos;");
}
