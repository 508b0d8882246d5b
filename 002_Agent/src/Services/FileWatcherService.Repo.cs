using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;

namespace Agent.Services;

/// <summary>
/// Repository half of the watcher: a change anywhere in the working tree (outside .git and paths
/// the repo's .gitignore files exclude) drops the git status cache and, 500 ms after the last
/// change of a burst, broadcasts the fresh status as "gitStatusUpdated".
/// </summary>
public partial class FileWatcherService
{
    private readonly Dictionary<string, GitIgnoreParser> _gitIgnoreParsers = new();
    private readonly Dictionary<string, CancellationTokenSource> _repoBroadcastDelays = new();
    private readonly Lock _repoBroadcastLock = new();
    private ILogger<GitIgnoreParser>? _gitIgnoreLogger;

    private void OnRepoFileChanged(RepoWatcher repoWatcher, FileSystemEventArgs e)
    {
        HandleRepoFileChange(repoWatcher, e.FullPath);
    }

    private void OnRepoFileRenamed(RepoWatcher repoWatcher, RenamedEventArgs e)
    {
        // Either name may be the one git tracks, so the change counts if either is not ignored.
        if (!IsIgnoredRepoPath(repoWatcher, e.OldFullPath))
        {
            HandleRepoFileChange(repoWatcher, e.OldFullPath);
            return;
        }
        HandleRepoFileChange(repoWatcher, e.FullPath);
    }

    private void HandleRepoFileChange(RepoWatcher repoWatcher, string fullPath)
    {
        try
        {
            if (IsIgnoredRepoPath(repoWatcher, fullPath))
            {
                return;
            }

            var relativePath = Path.GetRelativePath(repoWatcher.RootPath, fullPath).Replace('\\', '/');
            _ = repoWatcher.GitService.InvalidateCacheForDirectoryAsync(repoWatcher.RootPath);
            BroadcastRepoStatus(repoWatcher, relativePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling repo file change for {Path}", fullPath);
        }
    }

    private bool IsIgnoredRepoPath(RepoWatcher repoWatcher, string fullPath)
    {
        var relativePath = Path.GetRelativePath(repoWatcher.RootPath, fullPath).Replace('\\', '/');
        // Git's own files change on every status read; reacting to them would loop.
        if (relativePath == ".git" || relativePath.StartsWith(".git/") || relativePath.StartsWith(".."))
        {
            return true;
        }

        GitIgnoreParser parser;
        lock (_gitIgnoreParsers)
        {
            if (!_gitIgnoreParsers.TryGetValue(repoWatcher.RepoName, out parser!))
            {
                parser = new GitIgnoreParser(repoWatcher.RootPath, _gitIgnoreLogger!);
                _gitIgnoreParsers[repoWatcher.RepoName] = parser;
            }
            return parser.ShouldIgnoreFile(relativePath);
        }
    }

    private void BroadcastRepoStatus(RepoWatcher repoWatcher, string relativePath)
    {
        CancellationToken delay;
        lock (_repoBroadcastLock)
        {
            // Same debounce as the skills broadcast: each change supersedes the pending send.
            if (_repoBroadcastDelays.TryGetValue(repoWatcher.RepoName, out var previous))
            {
                previous.Cancel();
                previous.Dispose();
            }
            var source = new CancellationTokenSource();
            _repoBroadcastDelays[repoWatcher.RepoName] = source;
            // Taken under the lock: a later change may dispose the source before the task runs.
            delay = source.Token;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(500, delay);
                await repoWatcher.GitService.InvalidateCacheForDirectoryAsync(repoWatcher.RootPath);
                var status = await repoWatcher.GitService.GetStatusForDirectoryAsync(repoWatcher.RootPath);
                await _hubContext.Clients.All.SendAsync("gitStatusUpdated", new
                {
                    type = "gitStatusUpdated",
                    repo = repoWatcher.RepoName,
                    timestamp = DateTime.UtcNow,
                    action = "fileChanged",
                    filePath = relativePath,
                    status
                });
            }
            catch (TaskCanceledException)
            {
                // Debounce: superseded by newer change
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to broadcast git status for repo {Repo}", repoWatcher.RepoName);
            }
        });
    }
}
