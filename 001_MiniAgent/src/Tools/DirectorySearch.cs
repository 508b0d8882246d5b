namespace MiniAgent.Tools;

/// <summary>
/// Walks a directory tree for the search tools, directory by directory in ordinal name order, skipping what
/// .gitignore rules exclude (an ignored directory is not entered) and the .git directory.
/// </summary>
internal static class DirectorySearch
{
    /// <summary>
    /// Yields '/'-separated paths relative to root, directories before their contents. Directories
    /// that cannot be read, and symbolic links to directories, are not entered.
    /// </summary>
    public static IEnumerable<(string RelativePath, bool IsDirectory)> Enumerate(string root, GitIgnoreFilter filter,
        CancellationToken cancellationToken, DirectoryCache? cache)
    {
        var pending = new Stack<(string RelativeDir, GitIgnoreFilter Filter)>();
        pending.Push((string.Empty, filter));
        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (relativeDir, dirFilter) = pending.Pop();
            var absoluteDir = relativeDir.Length == 0 ? root : Path.Combine(root, relativeDir.Replace('/', Path.DirectorySeparatorChar));

            IReadOnlyList<(string Name, bool IsDirectory)> children;
            try
            {
                children = cache?.GetChildren(absoluteDir) ?? ChildEnumeration.Enumerate(absoluteDir);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            var sorted = children.OrderBy(child => child.Name, StringComparer.Ordinal).ToList();
            var subdirectories = new List<string>();
            foreach (var (name, isDirectory) in sorted)
            {
                if (isDirectory && name == ".git")
                {
                    continue;
                }

                var relative = relativeDir.Length == 0 ? name : relativeDir + "/" + name;
                if (dirFilter.IsIgnored(relative, isDirectory))
                {
                    continue;
                }

                yield return (relative, isDirectory);
                if (isDirectory && new FileInfo(Path.Combine(absoluteDir, name)).LinkTarget is null)
                {
                    subdirectories.Add(relative);
                }
            }

            // Pushed in reverse so the first subdirectory is walked first.
            for (var i = subdirectories.Count - 1; i >= 0; i--)
            {
                pending.Push((subdirectories[i], dirFilter.Extend(subdirectories[i])));
            }
        }
    }
}
