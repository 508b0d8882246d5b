using Agent.Models;

namespace Agent.Services.Tasks;

/// <summary>
/// Evaluates a task's chat condition: whether the conversation should start, or be skipped,
/// given the task's chat mode and its script's result.
/// </summary>
public static class TaskChatCondition
{
    /// <summary>
    /// Decides whether the conversation should start, given the task's <c>chat</c> mode and the
    /// script's result. <see cref="TaskChatMode.Always"/> always starts; <c>contains</c> /
    /// <c>not-contains</c> treat a null/failed script result as an empty combined output.
    /// </summary>
    public static bool ShouldStartChat(TaskConfig task, TaskScriptResult scriptResult)
    {
        // An unrecognised or null chat value resolves to Always, so a bad mode still starts the
        // conversation.
        var chatMode = TaskChatModes.Resolve(task.Chat);
        var output = scriptResult?.CombinedOutput ?? string.Empty;
        switch (chatMode)
        {
            case TaskChatMode.Always:
                return true;
            case TaskChatMode.Never:
                return false;
            case TaskChatMode.NonzeroExit:
                // A null script result, meaning no script or a failed run, never counts as a
                // nonzero exit.
                return scriptResult != null && scriptResult.ExitCode != 0;
            case TaskChatMode.NonEmptyOutput:
                return !string.IsNullOrWhiteSpace(output);
            case TaskChatMode.Contains:
                return MatchesAnyTrigger(task, output);
            case TaskChatMode.NotContains:
                // With empty output no trigger matches, so NotContains starts the chat.
                return !MatchesAnyTrigger(task, output);
            default:
                return true;
        }
    }

    private static bool MatchesAnyTrigger(TaskConfig task, string output)
    {
        if (string.IsNullOrWhiteSpace(output))
        {
            return false;
        }

        var triggers = task.ChatTriggers ?? [];
        foreach (var t in triggers)
        {
            // Triggers are trimmed and compared case-insensitively as substrings; blank triggers
            // are ignored.
            if (!string.IsNullOrWhiteSpace(t) && output.Contains(t.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
