namespace MiniAgent.Context;

/// <summary>
/// The nearest-repository-first walk shared by context files and skill discovery.
/// </summary>
internal static class RepositoryWalk
{
    /// <summary>
    /// The working directory, then every ancestor up to and including the nearest repository root
    /// (a directory holding .git - either a .git directory or a .git file, the linked-worktree and
    /// separate-.git-directory case), working directory first. Outside any repository it walks the
    /// given directory alone - the no-Git-root edge. Absolute normalized paths throughout; nothing
    /// is deduplicated.
    /// </summary>
    public static IReadOnlyList<string> Upward(string workingDirectory)
    {
        // Null or empty walks nothing.
        if (string.IsNullOrEmpty(workingDirectory))
        {
            // An empty walk means context and skill loaders scan only their fixed roots.
            return Array.Empty<string>();
        }

        // Relative paths resolve against the process current directory.
        string start = Path.GetFullPath(workingDirectory);

        // Collected child-first; that is the returned order.
        var collected = new List<string> { start };
        string directory = start;
        // Stops at the first directory with a .git entry, which is then the last element of the
        // list.
        while (!IsRepositoryRoot(directory))
        {
            string? parent = Path.GetDirectoryName(directory);
            if (string.IsNullOrEmpty(parent))
            {
                // Ran off the filesystem root with no repository marker met: the working directory
                // alone, per the no-Git-root edge.
                return new[] { start };
            }

            directory = parent;
            collected.Add(directory);
        }

        return collected;
    }

    /// <summary>
    /// Whether a directory is a repository root: it holds a .git entry, either kind - a .git
    /// directory or a .git file (the linked-worktree and separate .git-directory case).
    /// </summary>
    public static bool IsRepositoryRoot(string directory)
    {
        // A .git of either kind counts; the file form still marks a root without reading what it
        // points to.
        return Directory.Exists(Path.Combine(directory, ".git")) || File.Exists(Path.Combine(directory, ".git"));
    }
}
