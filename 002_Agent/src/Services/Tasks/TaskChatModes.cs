using Agent.Models;

namespace Agent.Services.Tasks;

/// <summary>
/// Maps the textual <c>chat</c> field of a task (the kebab-case wire form, e.g.,
/// <c>nonzero-exit</c>) to <see cref="TaskChatMode"/> and back.
/// </summary>
public static class TaskChatModes
{
    /// <summary>
    /// Returns true when <paramref name="value"/> is one of the recognised wire forms
    /// (<c>always</c>, <c>never</c>, <c>nonzero-exit</c>, <c>non-empty-output</c>,
    /// <c>contains</c>, <c>not-contains</c>) and sets <paramref name="mode"/> to it; otherwise
    /// returns false and sets <paramref name="mode"/> to <see cref="TaskChatMode.Always"/>.
    /// </summary>
    public static bool TryParse(string value, out TaskChatMode mode)
    {
        // Matching ignores case, so "Nonzero-Exit" parses, but surrounding spaces are not trimmed
        // here.
        switch (value?.ToLowerInvariant())
        {
            case "always":
                mode = TaskChatMode.Always;
                return true;
            case "never":
                mode = TaskChatMode.Never;
                return true;
            case "nonzero-exit":
                mode = TaskChatMode.NonzeroExit;
                return true;
            case "non-empty-output":
                mode = TaskChatMode.NonEmptyOutput;
                return true;
            case "contains":
                mode = TaskChatMode.Contains;
                return true;
            case "not-contains":
                mode = TaskChatMode.NotContains;
                return true;
            default:
                mode = TaskChatMode.Always;
                return false;
        }
    }

    /// <summary>Returns the parsed mode or <see cref="TaskChatMode.Always"/> when unrecognised.</summary>
    public static TaskChatMode Resolve(string value) =>
        TryParse(value, out var mode) ? mode : TaskChatMode.Always;

    /// <summary>Canonical wire form for the given mode.</summary>
    public static string ToValue(TaskChatMode mode) => mode switch
    {
        TaskChatMode.Always => "always",
        TaskChatMode.Never => "never",
        TaskChatMode.NonzeroExit => "nonzero-exit",
        TaskChatMode.NonEmptyOutput => "non-empty-output",
        TaskChatMode.Contains => "contains",
        TaskChatMode.NotContains => "not-contains",
        _ => "always",
    };
}
