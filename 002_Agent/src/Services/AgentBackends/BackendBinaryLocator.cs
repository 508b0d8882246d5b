/*
 * Finds an executable's full path by checking an optional override first and then each candidate
 * name in order, returning the first match. An override is accepted if it exists as a file,
 * whether relative or absolute, or if it is found in a PATH directory. A candidate is accepted
 * directly only when it is a rooted path to an existing file; otherwise it is looked up on PATH.
 */
namespace Agent.Services.AgentBackends;

/// <summary>
/// Resolves the real executable for a backend adapter. Windows cannot execute npm's extensionless
/// POSIX shim directly, so .cmd/.exe are preferred there.
/// </summary>
public static class BackendBinaryLocator
{
    public static string OsExecutableName(string baseName)
    {
        // Example: "tool" becomes "tool.exe" on Windows and stays "tool" elsewhere.
        return OperatingSystem.IsWindows() ? baseName + ".exe" : baseName;
    }

    public static bool TryFind(string? overrideValue, string candidateName, out string fullPath)
    {
        return TryFind(overrideValue, [candidateName], out fullPath);
    }

    public static bool TryFind(string? overrideValue, IEnumerable<string>? candidateNames, out string fullPath)
    {
        // On a false return this stays null, so callers must check the bool before using it.
        fullPath = null!;

        if (!string.IsNullOrWhiteSpace(overrideValue))
        {
            // A relative override is resolved against the process's current directory before PATH
            // is searched.
            if (File.Exists(overrideValue))
            {
                fullPath = overrideValue;
                return true;
            }

            var onPath = FindOnPath(overrideValue);
            if (onPath != null)
            {
                fullPath = onPath;
                return true;
            }
        }

        if (candidateNames != null)
        {
            foreach (var name in candidateNames)
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                // A relative candidate is never checked against the current directory; it is only
                // searched on PATH.
                if (Path.IsPathRooted(name) && File.Exists(name))
                {
                    fullPath = name;
                    return true;
                }

                var onPath = FindOnPath(name);
                if (onPath != null)
                {
                    fullPath = onPath;
                    return true;
                }
            }
        }

        return false;
    }

    private static string? FindOnPath(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;

        var pathVar = Environment.GetEnvironmentVariable("PATH") ?? "";
        var separator = Path.PathSeparator;
        // Directories are tried in PATH order and the first hit wins. Empty entries, such as from
        // a trailing separator, are skipped. No extension is appended, so Windows names must
        // include one.
        foreach (var dir in pathVar.Split(separator))
        {
            if (string.IsNullOrWhiteSpace(dir)) continue;
            var candidate = Path.Combine(dir, name);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }
}
