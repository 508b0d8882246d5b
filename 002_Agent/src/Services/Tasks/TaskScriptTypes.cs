namespace Agent.Services.Tasks;

/// <summary>
/// Maps the textual script <c>type</c> of a task (<c>shell</c>, <c>python</c>) to <see cref="TaskScriptType"/>.
/// </summary>
public static class TaskScriptTypes
{
    /// <summary>
    /// Surrounding spaces are trimmed and case is ignored; anything else than shell or python fails.
    /// </summary>
    public static bool TryParse(string value, out TaskScriptType type)
    {
        switch (value?.Trim().ToLowerInvariant())
        {
            case "shell":
                type = TaskScriptType.Shell;
                return true;
            case "python":
                type = TaskScriptType.Python;
                return true;
            default:
                type = TaskScriptType.Shell;
                return false;
        }
    }
}
