namespace Agent.Services.Deploy;

/// <summary>
/// Reports whether the process runs in a container; the checks run once and never re-evaluate.
/// </summary>
public static class ContainerDetector
{
    /// <summary>
    /// Returns whether the current process is running inside a Docker/container environment.
    /// Cached for the lifetime of the process.
    /// </summary>
    public static bool IsRunningInContainer => _isRunningInContainer.Value;

    /// <summary>
    /// Detects whether the current process is running inside a Docker/container environment.
    /// Uses a multi-level detection strategy:
    ///   1. <c>DOTNET_RUNNING_IN_CONTAINER</c> env var (reliable; .NET SDK containers set this,
    ///      but may not describe other runtime images)
    ///   2. <c>/.dockerenv</c> marker file (standard Docker container marker; reliable fallback)
    /// Result is computed once and cached for the process lifetime.
    /// </summary>
    private static bool DetectContainer()
    {
        // Level 1: specific container env var (.NET SDK Docker images always set this)
        try
        {
            // Only the exact value "true", in any case, counts; other values fall through to the
            // file check.
            var dotnetContainer = Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER");
            if (string.Equals(dotnetContainer, "true", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        catch { }

        // Level 2: /.dockerenv marker file (standard Docker container marker)
        try
        {
            // Any error while probing counts as not being in a container.
            if (File.Exists("/.dockerenv"))
            {
                return true;
            }
        }
        catch { }

        return false;
    }

    /// <summary>
    /// Lazy's default mode is thread-safe, so detection runs at most once even with concurrent
    /// first access.
    /// </summary>
    private static readonly Lazy<bool> _isRunningInContainer = new(DetectContainer);
}
