/*
 * Normalises skill names: a blank name becomes "none", others are trimmed, and IsRealSkill accepts
 * only non-blank names that are not "none" in any case.
 */
namespace Agent.Helpers;

public static class ChatSkills {
    public const string None = "none";

    public static string Resolve(string? skill) {
        if (!string.IsNullOrWhiteSpace(skill)) {
            return skill.Trim();
        }

        return None;
    }

    public static bool IsRealSkill(string? skill) {
        return !string.IsNullOrWhiteSpace(skill) && !string.Equals(skill.Trim(), None, StringComparison.OrdinalIgnoreCase);
    }
}
