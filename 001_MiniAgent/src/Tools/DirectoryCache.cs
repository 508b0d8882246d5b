using System.Collections.Concurrent;

namespace MiniAgent.Tools;

/// <summary>
/// Session-wide cache of directory listings for the search tools. A listing is reused while the
/// directory's last-write time is unchanged (creating, deleting or renaming an entry changes it),
/// so edits made by tools or commands are seen on the next search. Once the cached entries exceed
/// maxEntries the cache starts over.
/// </summary>
internal sealed class DirectoryCache
{
    private sealed record Listing(DateTime LastWriteUtc, IReadOnlyList<(string Name, bool IsDirectory)> Children);

    private readonly bool disabled;
    private readonly int maxEntries;
    private readonly ConcurrentDictionary<string, Listing> listings = new(StringComparer.Ordinal);
    private int entryCount;

    public DirectoryCache(bool disabled, int maxEntries)
    {
        this.disabled = disabled;
        this.maxEntries = maxEntries;
    }

    /// <summary>
    /// Returns null when the cache is disabled, so callers read the directory themselves.
    /// </summary>
    public IReadOnlyList<(string Name, bool IsDirectory)>? GetChildren(string absoluteDir)
    {
        if (disabled)
        {
            return null;
        }

        var lastWrite = Directory.GetLastWriteTimeUtc(absoluteDir);
        if (listings.TryGetValue(absoluteDir, out var cached) && cached.LastWriteUtc == lastWrite)
        {
            return cached.Children;
        }

        var children = ChildEnumeration.Enumerate(absoluteDir);
        if (Interlocked.Add(ref entryCount, children.Count) > maxEntries)
        {
            listings.Clear();
            Interlocked.Exchange(ref entryCount, children.Count);
        }

        listings[absoluteDir] = new Listing(lastWrite, children);
        return children;
    }
}
