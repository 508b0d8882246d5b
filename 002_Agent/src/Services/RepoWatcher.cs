namespace Agent.Services;

/// <summary>
/// Represents a watcher for a repository directory with git service support.
/// </summary>
public class RepoWatcher : IDisposable
{
    /// <summary>
    /// Gets or sets the repository name.
    /// </summary>
    public string RepoName { get; set; }

    /// <summary>
    /// Gets or sets the file watcher for the repository.
    /// </summary>
    public ResilientFileWatcher Watcher { get; set; }

    /// <summary>
    /// Gets or sets the root path being watched.
    /// </summary>
    public string RootPath { get; set; }

    /// <summary>
    /// Gets or sets the git service for this repository.
    /// </summary>
    public GitService GitService { get; set; }

    /// <summary>
    /// Disposes of the repository watcher and its file watcher.
    /// </summary>
    public void Dispose()
    {
        // Only the file watcher is released here; GitService is left alone. The null check lets
        // Dispose run on an instance whose Watcher was never assigned, and calling Dispose more
        // than once is harmless here.
        Watcher?.Dispose();
    }
}
