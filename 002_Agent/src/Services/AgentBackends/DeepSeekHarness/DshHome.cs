namespace Agent.Services.AgentBackends.DeepSeekHarness;

/// <summary>
/// Resolves dsh home directories. `DSH_HOME` / `DSH_RUNTIME_DIR` (from the process environment,
/// or via BrandService) relocate them.
/// </summary>
public static class DshHome
{
    /// <summary>Base home shared by dsh.</summary>
    public static string BaseHome
    {
        get
        {
            // A blank DSH_HOME falls back to ~/.dsh; a relative value resolves against the current
            // working directory.
            var home = ReadEnv("DSH_HOME");
            return string.IsNullOrWhiteSpace(home)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dsh")
                : Path.GetFullPath(home.Trim());
        }
    }

    /// <summary>The managed runtime install directory.</summary>
    public static string RuntimeDir
    {
        get
        {
            // Unless set on its own, RuntimeDir follows a relocated BaseHome.
            var dir = ReadEnv("DSH_RUNTIME_DIR");
            return string.IsNullOrWhiteSpace(dir)
                ? Path.Combine(BaseHome, "agent-runtime")
                : Path.GetFullPath(dir.Trim());
        }
    }

    /// <summary>Interactive session root for one chat.</summary>
    public static string SessionRootFor(int chatId) =>
        Path.Combine(BaseHome, "agent-sessions", $"chat-{chatId}");

    internal static string ReadEnv(string suffix)
    {
        // The process environment wins; BrandService is consulted only when the variable is unset
        // or whitespace.
        var value = Environment.GetEnvironmentVariable(suffix);
        return string.IsNullOrWhiteSpace(value) ? BrandService.GetEnv(suffix) : value;
    }
}
