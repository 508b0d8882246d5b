/*
 * Implements load_skill, which finds a skill in the context's list by case-insensitive name, reads
 * its file and returns the text with the skill's directory appended so that relative paths in it
 * can be resolved. An unknown name or a read failure is returned as an error result, not thrown.
 */
using System.Text.Json;
using MiniAgent.Context;

namespace MiniAgent.Tools;

public sealed class LoadSkillTool : AgentToolBase
{
    public LoadSkillTool()
        : base(
            "load_skill",
            "Load a skill by its exact name from the <available_skills> list in the system prompt, returning the skill's SKILL.md content. Use this instead of searching for or reading skill files.",
            "Load a skill by name from the available skills list",
            Array.Empty<string>(),
            ToolSchemas.Parse("""
                {"type":"object","properties":{"name":{"type":"string","description":"Exact skill name as listed in <available_skills>"}},"required":["name"]}
                """),
            true)
    {
    }

    protected override Task<ToolExecutionResult> ExecuteCoreAsync(
        JsonElement args,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        var name = ToolArgumentReader.RequiredString(args, Name, "name");
        // Matching ignores case, and if two names differ only in case the first in the list wins.
        var skill = context.Skills.FirstOrDefault(candidate => string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase));
        if (skill is null)
        {
            // The error lists every known name so the caller can retry with an exact name.
            var available = context.Skills.Count == 0 ? "no skills are available" : "available skills: " + string.Join(", ", context.Skills.Select(candidate => candidate.Name));
            return Task.FromResult(ToolExecutionResult.Error($"Skill not found: {name} ({available})"));
        }

        string text;
        try
        {
            // Any read failure becomes an error result that names the skill, not an exception.
            text = File.ReadAllText(skill.Location);
        }
        catch (Exception ex)
        {
            return Task.FromResult(ToolExecutionResult.Error("Could not read skill " + name + ": " + ex.Message));
        }

        // Backslashes are turned into '/' so the reported directory has one separator style.
        var directory = Path.GetDirectoryName(skill.Location)!.Replace('\\', '/');
        // A leading byte-order mark is stripped so the returned text starts with the real content.
        return Task.FromResult(ToolExecutionResult.Text(text.TrimStart('\uFEFF') + "\n\n(Skill directory: " + directory + " — resolve relative paths in the skill against it.)"));
    }
}
