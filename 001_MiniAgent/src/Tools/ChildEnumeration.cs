namespace MiniAgent.Tools;

/// <summary>
/// Reads one directory's immediate entries, dotfiles included, in no particular order.
/// </summary>
internal static class ChildEnumeration
{
    private static readonly EnumerationOptions Options = new()
    {
        // Dotfiles count as hidden on Unix; nothing is skipped.
        AttributesToSkip = 0,
        IgnoreInaccessible = true,
        RecurseSubdirectories = false,
    };

    /// <summary>
    /// Symbolic links to directories are reported as directories. Throws when the directory itself
    /// cannot be read.
    /// </summary>
    public static IReadOnlyList<(string Name, bool IsDirectory)> Enumerate(string dir)
    {
        var entries = new List<(string Name, bool IsDirectory)>();
        foreach (var info in new DirectoryInfo(dir).EnumerateFileSystemInfos("*", Options))
        {
            var isDirectory = info is DirectoryInfo
                || (info.LinkTarget is not null && Directory.Exists(info.FullName));
            entries.Add((info.Name, isDirectory));
        }

        return entries;
    }
}
