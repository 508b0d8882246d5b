using MiniAgent.Providers;

namespace MiniAgent.Context;

/// <summary>A custom-instructions file injected into every system prompt.</summary>
public class ContextFile
{
    /// <summary>path is the absolute path the content was read from.</summary>
    public ContextFile(string path, string content)
    {
        Path = path;
        Content = content;
    }

    public string Path
    {
        get;
    }

    /// <summary>File content verbatim, never rewritten.</summary>
    public string Content
    {
        get;
    }
}

/// <summary>
/// Loads AGENTS.md / CLAUDE.md context files into the system prompt (pi-mono convention).
/// In each candidate directory the names are checked in this order: CLAUDE.md, CLAUDE.MD, AGENTS.md, AGENTS.MD.
/// Directories are scanned in order: the agent root first, then the repository walk, root-most first.
/// Duplicate paths (e.g. the same file reached twice) are loaded once.
/// </summary>
public static class ContextFileLoader
{
    /// <summary>
    /// Order matters: within a directory the CLAUDE names are loaded before the AGENTS names.
    /// </summary>
    private static readonly string[] CandidateNames = { "CLAUDE.md", "CLAUDE.MD", "AGENTS.md", "AGENTS.MD" };

    /// <summary>Loads context files for a working directory. agentRoot null resolves via
    /// MiniAgentConfig.ResolveRoot; an unreadable file is skipped and reported through warning.</summary>
    public static IReadOnlyList<ContextFile> Load(
        string workingDirectory,
        string? agentRoot = null,
        bool disabled = false,
        Action<string>? warning = null,
        IReadOnlyCollection<string>? candidateNames = null)
    {
        if (disabled)
        {
            return Array.Empty<ContextFile>();
        }

        // An explicit agent root is normalized so the duplicate check compares absolute paths.
        string agentDirectory = string.IsNullOrEmpty(agentRoot)
            ? MiniAgentConfig.ResolveRoot(null)
            : Path.GetFullPath(agentRoot);
        // Null keeps every candidate; an empty list reads no context file.
        IReadOnlyList<string> candidates = FilterCandidates(candidateNames);
        var files = new List<ContextFile>();
        // Case-insensitive so CLAUDE.md and CLAUDE.MD resolving to the same file on a
        // case-insensitive filesystem load once; on a case-sensitive one two such files would
        // still count as one.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The agent root itself first.
        AddDirectoryFile(agentDirectory, files, seen, candidates, warning);

        // Then the repository walk, ancestors emitted root-most first.
        IReadOnlyList<string> walk = RepositoryWalk.Upward(workingDirectory);
        // Upward returns the working directory first, so iterating backwards yields the repository
        // root first and the working directory last.
        for (int i = walk.Count - 1; i >= 0; i--)
        {
            AddDirectoryFile(walk[i], files, seen, candidates, warning);
        }

        return files;
    }

    /// <summary>The candidates that survive the filter: null keeps the default four in default
    /// order, otherwise only the given names among those four, the default order preserved.</summary>
    private static IReadOnlyList<string> FilterCandidates(IReadOnlyCollection<string>? candidateNames)
    {
        if (candidateNames is null)
        {
            return CandidateNames;
        }

        var wanted = new HashSet<string>(candidateNames, StringComparer.OrdinalIgnoreCase);
        // Names outside the four defaults are ignored; the output keeps the default order, not the
        // caller's.
        return CandidateNames.Where(wanted.Contains).ToArray();
    }

    private static void AddDirectoryFile(string directory, List<ContextFile> files, HashSet<string> seen, IReadOnlyList<string> names, Action<string>? warning)
    {
        if (string.IsNullOrEmpty(directory))
        {
            return;
        }

        foreach (string name in names)
        {
            string candidate = Path.Combine(directory, name);
            if (File.Exists(candidate))
            {
                string full = Path.GetFullPath(candidate);
                // Only the first path reaching a file is read; later hits, such as the agent root
                // inside the walk, are skipped.
                if (seen.Add(full))
                {
                    try
                    {
                        // A leading byte-order mark is stripped so it does not reach the prompt
                        // text.
                        files.Add(new ContextFile(full, File.ReadAllText(full).TrimStart('\uFEFF')));
                    }
                    catch (Exception ex)
                    {
                        // A read failure drops that file only; the rest still load.
                        Warn(warning, $"Could not read context file {full}: {ex.Message}");
                    }
                }
            }
        }
    }

    private static void Warn(Action<string>? warning, string message)
    {
        warning?.Invoke(message);
    }
}
