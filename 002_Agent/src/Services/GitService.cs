/*
 * Runs the git command line as a child process in a given directory and turns its text output into
 * the result classes above or into anonymous objects. Public methods build an argument list and
 * hand it to RunGitAsync or RunGitCheckedAsync. RunGitCheckedAsync throws
 * InvalidOperationException on a non-zero exit, while RunGitAsync returns the exit code so that
 * expected failures can be handled as results. Status reads are cached for five seconds under the
 * normalized directory path, and the methods that change the index, working tree, refs or stash
 * remove that entry when they succeed. Output is requested with NUL, \x1e or \x1f separators, so
 * paths and messages containing spaces or commas split cleanly.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json.Serialization;

namespace Agent.Services;

#region Results

/// <summary>
/// JSON property names come from the attributes, not from the C# names. Summary.Total always equals
/// Files.Count, and IsClean is true only when Files is empty.
/// </summary>
public class GitStatus
{
    [JsonPropertyName("branch")]
    public string Branch { get; set; } = string.Empty;
    [JsonPropertyName("ahead")]
    public int Ahead { get; set; }
    [JsonPropertyName("behind")]
    public int Behind { get; set; }
    [JsonPropertyName("files")]
    public List<GitFileStatus> Files { get; set; } = new();
    [JsonPropertyName("summary")]
    public GitSummary Summary { get; set; } = new();
    [JsonPropertyName("repositoryPath")]
    public string RepositoryPath { get; set; } = string.Empty;
    [JsonPropertyName("isClean")]
    public bool IsClean { get; set; }
}

/// <summary>
/// Status holds "untracked", "conflicted", a word from StatusName, or the raw porcelain letter when
/// StatusName does not know it.
/// </summary>
public class GitFileStatus
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = string.Empty;
    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;
    [JsonPropertyName("staged")]
    public bool Staged { get; set; }
    [JsonPropertyName("changes")]
    public GitChanges Changes { get; set; } = new();
}

/// <summary>
/// Counts come from diff --numstat. They are zero for binary files and for paths without a numstat
/// line. For an untracked file, Additions holds its line count.
/// </summary>
public class GitChanges
{
    [JsonPropertyName("additions")]
    public int Additions { get; set; }
    [JsonPropertyName("deletions")]
    public int Deletions { get; set; }
}

/// <summary>
/// Conflicted files are counted under Unstaged. The totals count entries, not distinct paths.
/// </summary>
public class GitSummary
{
    [JsonPropertyName("total")]
    public int Total { get; set; }
    [JsonPropertyName("staged")]
    public int Staged { get; set; }
    [JsonPropertyName("unstaged")]
    public int Unstaged { get; set; }
    [JsonPropertyName("untracked")]
    public int Untracked { get; set; }
}

/// <summary>
/// Filled by GetLogAsync. Files, Insertions and Deletions stay zero when git prints no shortstat
/// for the commit, and BranchName is set only for --source queries.
/// </summary>
public class GitCommit
{
    public string Hash { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string Author { get; set; } = string.Empty;
    public DateTime Date { get; set; }
    public int Files { get; set; }
    public int Insertions { get; set; }
    public int Deletions { get; set; }
    public string? BranchName { get; set; }
}

/// <summary>
/// Status is the first letter of the name-status code, so "R100" becomes "R".
/// </summary>
public class CommitChangedFile
{
    public string Status { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
}

/// <summary>
/// An empty Hash means git reported nothing to commit.
/// </summary>
public class GitCommitResult
{
    public string Hash { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

#endregion

/// <summary>
/// Runs the git CLI in a repository directory. RepositoryPath is the "RepositoryPath" setting when
/// given, else the project root. The status cache is shared by every instance (keyed by
/// directory), so the repo watcher's own instance invalidates what the controllers read.
/// </summary>
public class GitService
{
    /// <summary>
    /// Each entry pairs a status with the UTC time it was read. A stale entry is not removed; it is
    /// ignored and then overwritten by the next fresh read.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (GitStatus Status, DateTime ReadAt)> StatusCache = new();
    private static readonly TimeSpan StatusCacheLifetime = TimeSpan.FromSeconds(5);

    private readonly ILogger<GitService> _logger;

    public string RepositoryPath { get; }

    public GitService(ILogger<GitService> logger, WorkspaceService workspaceService, IConfiguration configuration, ProjectSettingsService projectSettingsService, BrandService brandService)
    {
        _logger = logger;
        var configured = configuration["RepositoryPath"];
        // An empty or missing setting falls back to the project root. The path is not checked
        // here, so a wrong directory only shows up when git runs.
        RepositoryPath = !string.IsNullOrEmpty(configured) ? configured : projectSettingsService.GetProjectRoot();
    }

    #region Cache

    public Task InvalidateCacheForDirectoryAsync(string directoryPath)
    {
        // Goes through CacheKey so that "repo", "repo/" and a relative path to the same directory
        // all remove the same entry.
        StatusCache.TryRemove(CacheKey(directoryPath), out _);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Drops the cached status for all directories, not just RepositoryPath.
    /// </summary>
    public void InvalidateCache() => StatusCache.Clear();

    /// <summary>
    /// Relative paths resolve against the process working directory, and trailing separators are
    /// cut, so "/work/repo/" becomes "/work/repo".
    /// </summary>
    private static string CacheKey(string directoryPath) => Path.GetFullPath(directoryPath).TrimEnd('/', '\\');

    #endregion

    #region Status

    public Task<GitStatus> GetStatusAsync() => GetStatusForDirectoryAsync(RepositoryPath);

    public async Task<GitStatus> GetStatusForDirectoryAsync(string directoryPath)
    {
        var key = CacheKey(directoryPath);
        // Within the five-second window, every caller receives the same GitStatus instance.
        if (StatusCache.TryGetValue(key, out var cached) && DateTime.UtcNow - cached.ReadAt < StatusCacheLifetime)
        {
            return cached.Status;
        }

        // -z separates entries with NUL and leaves paths unquoted. -b adds the "## " branch
        // header, and -uall lists each untracked file instead of collapsing whole directories.
        var output = await RunGitCheckedAsync(directoryPath, "status", "--porcelain=v1", "-b", "-z", "-uall");
        var status = new GitStatus { RepositoryPath = directoryPath };
        // --no-renames makes each numstat line carry a single path, so it can be looked up by the
        // path taken from the status entry.
        var unstagedStats = ParseNumstat(await RunGitCheckedAsync(directoryPath, "diff", "--numstat", "--no-renames"));
        // This call does not throw on failure. Its output is parsed as it is, and an empty output
        // leaves every staged count at zero.
        var stagedStats = ParseNumstat((await RunGitAsync(directoryPath, "diff", "--cached", "--numstat", "--no-renames")).Output);

        // The trailing NUL yields an empty last element, which the length check below skips.
        var entries = output.Split('\0');
        for (var i = 0; i < entries.Length; i++)
        {
            var entry = entries[i];
            if (entry.Length == 0) continue;
            if (entry.StartsWith("## "))
            {
                ParseBranchHeader(entry[3..], status);
                continue;
            }
            // A file entry needs at least "XY", a space and one path character.
            if (entry.Length < 4) continue;

            var x = entry[0];
            var y = entry[1];
            // For "M  src/a.cs", x is 'M', y is ' ' and path is "src/a.cs". X is the index column
            // and Y is the working-tree column.
            var path = entry[3..];
            // A rename or copy is followed by the original path as its own entry.
            if (x == 'R' || x == 'C') i++;

            // "??" marks an untracked file. It has no numstat line, so its line count on disk
            // stands in as additions.
            if (x == '?' && y == '?')
            {
                status.Files.Add(new GitFileStatus { Path = path, Status = "untracked", Changes = new GitChanges { Additions = CountLines(directoryPath, path) } });
                status.Summary.Untracked++;
                continue;
            }
            // Any U, or both sides A or both sides D, marks an unmerged path. It is listed once as
            // conflicted and counted as unstaged.
            if (x == 'U' || y == 'U' || (x == 'A' && y == 'A') || (x == 'D' && y == 'D'))
            {
                status.Files.Add(new GitFileStatus { Path = path, Status = "conflicted", Changes = unstagedStats.GetValueOrDefault(path) ?? new GitChanges() });
                status.Summary.Unstaged++;
                continue;
            }
            // For "MM a.cs", both this branch and the next one run, giving a staged entry with
            // cached counts and an unstaged entry with working-tree counts.
            if (x != ' ')
            {
                status.Files.Add(new GitFileStatus { Path = path, Status = StatusName(x), Staged = true, Changes = stagedStats.GetValueOrDefault(path) ?? new GitChanges() });
                status.Summary.Staged++;
            }
            if (y != ' ')
            {
                status.Files.Add(new GitFileStatus { Path = path, Status = StatusName(y), Changes = unstagedStats.GetValueOrDefault(path) ?? new GitChanges() });
                status.Summary.Unstaged++;
            }
        }

        status.Summary.Total = status.Files.Count;
        status.IsClean = status.Files.Count == 0;
        // The timestamp is taken after all three git runs have finished.
        StatusCache[key] = (status, DateTime.UtcNow);
        return status;
    }

    /// <summary>
    /// Trace for "main...origin/main [ahead 1, behind 2]": tracking is "ahead 1, behind 2", names
    /// is "main...origin/main", Branch is "main", Ahead is 1 and Behind is 2. Without a bracket,
    /// Ahead and Behind stay 0, and "HEAD (no branch)" is kept whole as the branch name.
    /// </summary>
    private static void ParseBranchHeader(string header, GitStatus status)
    {
        // Forms: "main...origin/main [ahead 1, behind 2]", "main", "No commits yet on main",
        // "HEAD (no branch)".
        if (header.StartsWith("No commits yet on ")) header = header["No commits yet on ".Length..];
        // Ordinal search, so the match does not depend on the current culture.
        var bracket = header.IndexOf(" [", StringComparison.Ordinal);
        var tracking = bracket >= 0 ? header[(bracket + 2)..].TrimEnd(']') : "";
        var names = bracket >= 0 ? header[..bracket] : header;
        var dots = names.IndexOf("...", StringComparison.Ordinal);
        status.Branch = dots >= 0 ? names[..dots] : names;
        foreach (var part in tracking.Split(", ", StringSplitOptions.RemoveEmptyEntries))
        {
            if (part.StartsWith("ahead ") && int.TryParse(part[6..], out var ahead)) status.Ahead = ahead;
            if (part.StartsWith("behind ") && int.TryParse(part[7..], out var behind)) status.Behind = behind;
        }
    }

    /// <summary>
    /// Maps a porcelain letter to a word. Letters not listed fall back to the letter itself.
    /// </summary>
    private static string StatusName(char code) => code switch
    {
        'M' => "modified",
        'A' => "added",
        'D' => "deleted",
        'R' => "renamed",
        'C' => "copied",
        'T' => "typechange",
        _ => code.ToString()
    };

    /// <summary>
    /// Each line reads "additions\tdeletions\tpath". Splitting into at most three parts keeps any
    /// tab inside the path. If a path appears twice, the later line wins.
    /// </summary>
    private static Dictionary<string, GitChanges> ParseNumstat(string output)
    {
        var result = new Dictionary<string, GitChanges>();
        foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = line.Split('\t', 3);
            if (parts.Length < 3) continue;
            // Binary files show "-" for both counts.
            int.TryParse(parts[0], out var additions);
            int.TryParse(parts[1], out var deletions);
            result[parts[2]] = new GitChanges { Additions = additions, Deletions = deletions };
        }
        return result;
    }

    /// <summary>
    /// Returns 0 when the path is missing, is a directory, or cannot be read. Any exception is
    /// swallowed.
    /// </summary>
    private static int CountLines(string directoryPath, string path)
    {
        try
        {
            var fullPath = Path.Combine(directoryPath, path);
            return File.Exists(fullPath) ? File.ReadLines(fullPath).Count() : 0;
        }
        catch
        {
            return 0;
        }
    }

    #endregion

    #region Commits

    /// <summary>
    /// Lists the newest max commits reachable from HEAD in the directory.
    /// </summary>
    public Task<List<GitCommit>> GetRecentCommitsInDirectoryAsync(string directoryPath, int max) =>
        GetLogAsync(directoryPath, "-n", max.ToString());

    /// <summary>
    /// Every commit reachable from a local branch, each with the branch it was reached through.
    /// </summary>
    public Task<List<GitCommit>> GetAllCommitsAsync(string repoPath) =>
        GetLogAsync(repoPath, "--branches", "--source");

    /// <summary>
    /// Each commit starts with \x1e. The fields are separated by \x1f in this order: hash, author
    /// name, ISO author date, source ref, subject. The shortstat text follows on later lines of the
    /// same record.
    /// </summary>
    private async Task<List<GitCommit>> GetLogAsync(string directoryPath, params string[] selection)
    {
        var args = new List<string> { "log", "--shortstat", "--format=%x1e%H%x1f%an%x1f%aI%x1f%S%x1f%s" };
        args.AddRange(selection);
        var result = await RunGitAsync(directoryPath, args.ToArray());
        // Any other failure is thrown with git's stderr as the message.
        if (result.ExitCode != 0)
        {
            // A branch with no commits yet has no log.
            if (result.Error.Contains("does not have any commits")) return new List<GitCommit>();
            throw new InvalidOperationException(result.Error.Trim());
        }

        var commits = new List<GitCommit>();
        foreach (var record in result.Output.Split('\x1e', StringSplitOptions.RemoveEmptyEntries))
        {
            // The first line holds the fields, and the remainder, if present, holds the shortstat.
            var lines = record.Split('\n', 2);
            var fields = lines[0].Split('\x1f');
            // A record with fewer than five fields is dropped instead of failing the whole list.
            if (fields.Length < 5) continue;
            var commit = new GitCommit
            {
                Hash = fields[0],
                Author = fields[1],
                Date = DateTimeOffset.TryParse(fields[2], out var date) ? date.UtcDateTime : default,
                // %S names the ref a commit was reached through only when --source is given.
                BranchName = !selection.Contains("--source") || string.IsNullOrEmpty(fields[3]) ? null : fields[3].Replace("refs/heads/", ""),
                Message = fields[4]
            };
            // Commits without a stat line keep zero counts.
            if (lines.Length > 1) ParseShortStat(lines[1], commit);
            commits.Add(commit);
        }
        return commits;
    }

    /// <summary>
    /// The sample above gives Files 2, Insertions 5 and Deletions 1. Trim removes the blank line
    /// that comes before the stat, and any part missing from the text leaves its count at zero.
    /// </summary>
    private static void ParseShortStat(string text, GitCommit commit)
    {
        // " 2 files changed, 5 insertions(+), 1 deletion(-)"
        foreach (var part in text.Trim().Split(", ", StringSplitOptions.RemoveEmptyEntries))
        {
            var space = part.IndexOf(' ');
            // Parts that do not begin with a number are ignored.
            if (space <= 0 || !int.TryParse(part[..space], out var n)) continue;
            if (part.Contains("file")) commit.Files = n;
            else if (part.Contains("insertion")) commit.Insertions = n;
            else if (part.Contains("deletion")) commit.Deletions = n;
        }
    }

    /// <summary>
    /// %(HEAD) prints "*" before the current branch and a space before the others. The method
    /// returns null when git fails or when no branch contains the commit.
    /// </summary>
    public async Task<string?> GetBranchNameForCommitAsync(string hash, string? repoPath)
    {
        var result = await RunGitAsync(repoPath ?? RepositoryPath, "branch", "--contains", hash, "--format=%(HEAD)%(refname:short)");
        if (result.ExitCode != 0) return null;
        var branches = result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // The current branch wins when it holds the commit.
        var current = branches.FirstOrDefault(b => b.StartsWith('*'));
        // Otherwise the first branch in git's listing order is used.
        var chosen = current ?? branches.FirstOrDefault();
        // Removes the marker and the padding space, so "* main" becomes "main".
        return chosen?.TrimStart('*', ' ');
    }

    /// <summary>
    /// Changed file paths per commit hash; hashes git does not know are left out.
    /// </summary>
    public async Task<Dictionary<string, IEnumerable<string>>> GetCommitFilesMapAsync(string repoPath, List<string> hashes)
    {
        // An empty hash list returns an empty map without running git.
        var map = new Dictionary<string, IEnumerable<string>>();
        if (hashes.Count == 0) return map;

        // cat-file --batch-check prints "<hash> <type> <size>" for each object it finds. Only
        // commits are kept, so tree, blob and unknown inputs drop out. The hashes kept are the
        // full ones git prints, so map keys are full hashes even when the input was abbreviated.
        var check = await RunGitWithInputAsync(repoPath, string.Join("\n", hashes) + "\n", "cat-file", "--batch-check");
        var known = check.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Split(' '))
            .Where(p => p.Length >= 2 && p[1] == "commit")
            .Select(p => p[0])
            .ToList();
        if (known.Count == 0) return map;

        // --no-walk=unsorted shows exactly the commits read from stdin, in input order, without
        // walking to their parents. Each record is \x1e, the hash, then one changed path per line.
        var log = await RunGitWithInputAsync(repoPath, string.Join("\n", known) + "\n", "log", "--no-walk=unsorted", "--stdin", "--name-only", "--format=%x1e%H");
        foreach (var record in log.Output.Split('\x1e', StringSplitOptions.RemoveEmptyEntries))
        {
            var lines = record.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0) continue;
            // A commit with no listed paths maps to an empty list.
            map[lines[0]] = lines.Skip(1).ToList();
        }
        return map;
    }

    /// <summary>
    /// Always reads from RepositoryPath. --format= suppresses the commit header, leaving only the
    /// name-status lines.
    /// </summary>
    public async Task<List<CommitChangedFile>> GetCommitChangedFilesAsync(string hash)
    {
        var output = await RunGitCheckedAsync(RepositoryPath, "show", "--name-status", "--format=", hash);
        var files = new List<CommitChangedFile>();
        foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = line.Split('\t');
            if (parts.Length < 2) continue;
            // A rename or copy ("R100\told\tnew") is listed under its new path.
            files.Add(new CommitChangedFile { Status = parts[0][..1], Path = parts[^1] });
        }
        return files;
    }

    /// <summary>
    /// -a adds remote-tracking branches. The full refname, separated by %09 (a tab), tells remotes
    /// apart from local branches.
    /// </summary>
    public async Task<List<object>> GetBranchesInDirectoryAsync(string directoryPath)
    {
        var output = await RunGitCheckedAsync(directoryPath, "branch", "-a", "--format=%(HEAD)%09%(refname)%09%(refname:short)");
        var branches = new List<object>();
        foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = line.Split('\t');
            // Skips symbolic entries such as refs/remotes/origin/HEAD.
            if (parts.Length < 3 || parts[1].EndsWith("/HEAD")) continue;
            // Property names are lower-case because these anonymous objects are serialized as they
            // are.
            branches.Add(new { name = parts[2], current = parts[0] == "*", remote = parts[1].StartsWith("refs/remotes/") });
        }
        return branches;
    }

    #endregion

    #region Staging and commit

    /// <summary>
    /// The "--" makes git treat path as a path even if it begins with "-" or matches a branch name.
    /// </summary>
    public async Task StageFileInDirectoryAsync(string directoryPath, string path)
    {
        await RunGitCheckedAsync(directoryPath, "add", "--", path);
        await InvalidateCacheForDirectoryAsync(directoryPath);
    }

    public async Task UnstageFileInDirectoryAsync(string directoryPath, string path)
    {
        // A repository without commits has no HEAD to reset to. In that case the path is taken out
        // of the index with rm --cached, and the file on disk is kept.
        if (await HasHeadAsync(directoryPath))
            await RunGitCheckedAsync(directoryPath, "reset", "-q", "HEAD", "--", path);
        else
            await RunGitCheckedAsync(directoryPath, "rm", "--cached", "-q", "--", path);
        await InvalidateCacheForDirectoryAsync(directoryPath);
    }

    /// <summary>
    /// Stages everything; the verbose output lists what was staged and is empty when nothing was.
    /// </summary>
    public async Task<string> StageAllInDirectoryAsyncWithOutput(string directoryPath)
    {
        // -A stages modifications, deletions and untracked files. With --verbose, git prints one
        // "add '<path>'" line per staged file.
        var output = await RunGitCheckedAsync(directoryPath, "add", "-A", "--verbose");
        await InvalidateCacheForDirectoryAsync(directoryPath);
        return output;
    }

    /// <summary>
    /// Commits the index. Nothing to commit gives an empty hash and empty output.
    /// </summary>
    public async Task<(GitCommitResult, string)> CommitInDirectoryAsyncWithOutput(string directoryPath, string message)
    {
        // The cache entry is removed before the exit code is checked, so it is dropped even when
        // the commit fails.
        var result = await RunGitAsync(directoryPath, "commit", "-m", message);
        await InvalidateCacheForDirectoryAsync(directoryPath);
        if (result.ExitCode != 0)
        {
            // git exits non-zero with these messages on stdout when nothing is staged. The
            // comparison relies on English message text.
            if (result.Output.Contains("nothing to commit") || result.Output.Contains("no changes added to commit"))
                return (new GitCommitResult(), string.Empty);
            throw new InvalidOperationException((result.Error + result.Output).Trim());
        }

        // The new hash is read back from HEAD only after a successful commit.
        var hash = (await RunGitCheckedAsync(directoryPath, "rev-parse", "HEAD")).Trim();
        return (new GitCommitResult { Hash = hash, Message = message }, result.Output + result.Error);
    }

    /// <summary>
    /// True when HEAD holds commits that no remote-tracking branch has.
    /// </summary>
    public async Task<bool> HasUnpushedCommitsAsync(string directoryPath)
    {
        // Counts commits reachable from HEAD that no remote-tracking ref reaches. For example,
        // three local commits on top of origin/main give "3", so the result is true. A failure,
        // such as a missing HEAD, gives false.
        var result = await RunGitAsync(directoryPath, "rev-list", "--count", "HEAD", "--not", "--remotes");
        return result.ExitCode == 0 && int.TryParse(result.Output.Trim(), out var count) && count > 0;
    }

    #endregion

    #region Remote

    /// <summary>
    /// Pushes and returns stdout and stderr together; failures are not thrown, the caller reads
    /// "fatal:"/"error:" in the text. Without a branch the current branch is pushed and set as
    /// upstream.
    /// </summary>
    public async Task<string> PushInDirectoryAsyncWithRemote(string directoryPath, string remote, string? branch = null)
    {
        // Pushing "HEAD" with -u sends the current branch to a branch of the same name on the
        // remote and records it as upstream.
        var result = string.IsNullOrEmpty(branch)
            ? await RunGitAsync(directoryPath, "push", "-u", remote, "HEAD")
            : await RunGitAsync(directoryPath, "push", remote, branch);
        await InvalidateCacheForDirectoryAsync(directoryPath);
        return (result.Output + result.Error).Trim();
    }

    public async Task<string> PullInDirectoryAsync(string directoryPath, string remote, string? branch = null)
    {
        // When the branch is null, the current branch name is used. In a detached state this is
        // the literal "HEAD".
        branch ??= await GetCurrentBranchAsync(directoryPath);
        // The error stream is included because git pull writes much of its report to stderr.
        var output = await RunGitCheckedAsync(directoryPath, true, "pull", remote, branch);
        await InvalidateCacheForDirectoryAsync(directoryPath);
        return output;
    }

    public async Task<string> PullWithRebaseInDirectoryAsync(string directoryPath)
    {
        // The remote is always origin and the branch is always the current one.
        var output = await RunGitCheckedAsync(directoryPath, true, "pull", "--rebase", "origin", await GetCurrentBranchAsync(directoryPath));
        await InvalidateCacheForDirectoryAsync(directoryPath);
        return output;
    }

    #endregion

    #region Branches, checkout, discard

    /// <summary>
    /// target can be anything git checkout accepts, such as a branch, a tag or a commit.
    /// </summary>
    public Task<string> CheckoutInDirectoryAsync(string directoryPath, string target) =>
        RunMutatingAsync(directoryPath, "checkout", target);

    public Task<string> CreateBranchInDirectoryAsync(string directoryPath, string name) =>
        RunMutatingAsync(directoryPath, "checkout", "-b", name);

    /// <summary>
    /// -d refuses to delete a branch that is not merged, and -D deletes it anyway.
    /// </summary>
    public Task<string> DeleteBranchInDirectoryAsync(string directoryPath, string name, bool force) =>
        RunMutatingAsync(directoryPath, "branch", force ? "-D" : "-d", name);

    public Task<string> MergeInDirectoryAsync(string directoryPath, string name) =>
        RunMutatingAsync(directoryPath, "merge", name);

    /// <summary>
    /// Always runs in RepositoryPath. --mixed resets the index and keeps working files, while
    /// --hard resets both.
    /// </summary>
    public async Task ResetAsync(string commitHash, bool hard)
    {
        await RunMutatingAsync(RepositoryPath, "reset", hard ? "--hard" : "--mixed", commitHash);
    }

    /// <summary>
    /// Discards staged and unstaged changes and removes untracked files (ignored ones stay).
    /// </summary>
    public async Task UndoAllChangesInDirectoryAsync(string directoryPath)
    {
        // Without commits there is nothing to reset to, so every index entry is removed.
        // --ignore-unmatch lets this succeed on an empty index. The files stay on disk as
        // untracked and are then deleted by clean.
        if (await HasHeadAsync(directoryPath))
            await RunGitCheckedAsync(directoryPath, "reset", "--hard", "HEAD");
        else
            await RunGitCheckedAsync(directoryPath, "rm", "-r", "-f", "-q", "--cached", "--ignore-unmatch", ".");
        // -d also removes untracked directories. Only this step invalidates the cache, so a
        // failure here leaves the old status cached.
        await RunMutatingAsync(directoryPath, "clean", "-f", "-d");
    }

    public async Task UndoFileChangesInDirectoryAsync(string directoryPath, string path, bool isUntracked)
    {
        if (isUntracked)
        {
            // Deletes only the given untracked path.
            await RunMutatingAsync(directoryPath, "clean", "-f", "--", path);
            return;
        }

        // Restores the index and the working file from HEAD. A non-zero exit is expected when the
        // path has no version in HEAD.
        var restore = await RunGitAsync(directoryPath, "checkout", "HEAD", "--", path);
        // A file only added to the index has no committed version: undoing it removes it.
        if (restore.ExitCode != 0)
            await RunGitCheckedAsync(directoryPath, "rm", "-f", "-q", "--", path);
        await InvalidateCacheForDirectoryAsync(directoryPath);
    }

    #endregion

    #region Stash

    /// <summary>
    /// Throws when there is nothing to stash.
    /// </summary>
    public async Task<string> StashInDirectoryAsync(string directoryPath, string? message)
    {
        // Without a message, git writes its default stash message.
        var output = string.IsNullOrWhiteSpace(message)
            ? await RunMutatingAsync(directoryPath, "stash", "push")
            : await RunMutatingAsync(directoryPath, "stash", "push", "-m", message);
        // git exits 0 in this case, so the message text is the only sign that nothing was stashed.
        // The cache has already been invalidated by this point.
        if (output.Contains("No local changes to save"))
            throw new InvalidOperationException(output.Trim());
        return output;
    }

    public async Task<List<object>> StashListInDirectoryAsync(string directoryPath)
    {
        // %gd gives "stash@{n}", %gs the stash subject and %cI the ISO committer date, all
        // separated by \x1f.
        var output = await RunGitCheckedAsync(directoryPath, "stash", "list", "--format=%gd%x1f%gs%x1f%cI");
        var stashes = new List<object>();
        var index = 0;
        foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = line.Split('\x1f');
            // index counts from 0 in listing order. Missing fields become empty strings.
            stashes.Add(new { index = index++, name = parts[0], message = parts.ElementAtOrDefault(1) ?? "", date = parts.ElementAtOrDefault(2) ?? "" });
        }
        return stashes;
    }

    /// <summary>
    /// Pops the most recent stash.
    /// </summary>
    public Task<string> StashPopInDirectoryAsync(string directoryPath) =>
        RunMutatingAsync(directoryPath, "stash", "pop");

    /// <summary>
    /// The tripled braces produce literal braces, so index 2 becomes "stash@{2}".
    /// </summary>
    public Task<string> StashPopInDirectoryAsync(string directoryPath, int index) =>
        RunMutatingAsync(directoryPath, "stash", "pop", $"stash@{{{index}}}");

    #endregion

    #region Diffs

    public async Task<string> GetFileDiffInDirectoryAsync(string directoryPath, string path, bool isUntracked)
    {
        if (isUntracked)
        {
            // --no-index exits with 1 when the files differ, which is the normal case here.
            var result = await RunGitAsync(directoryPath, "diff", "--no-index", "--", "/dev/null", path);
            // Only exit codes above 1 mean an error.
            if (result.ExitCode > 1) throw new InvalidOperationException(result.Error.Trim());
            return result.Output;
        }

        // With commits, the diff against HEAD covers staged and unstaged changes together. Without
        // commits, only the staged content can be shown.
        return await HasHeadAsync(directoryPath)
            ? await RunGitCheckedAsync(directoryPath, "diff", "HEAD", "--", path)
            : await RunGitCheckedAsync(directoryPath, "diff", "--cached", "--", path);
    }

    /// <summary>
    /// --format= suppresses the commit header, leaving only this path's diff within the commit.
    /// </summary>
    public Task<string> GetCommitFileDiffAsync(string hash, string path, string? directoryPath = null) =>
        RunGitCheckedAsync(directoryPath ?? RepositoryPath, "show", "--format=", hash, "--", path);

    #endregion

    #region Process

    /// <summary>
    /// rev-parse --verify exits 0 only when HEAD resolves to a commit, which is false in a
    /// repository with no commits.
    /// </summary>
    private async Task<bool> HasHeadAsync(string directoryPath) =>
        (await RunGitAsync(directoryPath, "rev-parse", "--verify", "-q", "HEAD")).ExitCode == 0;

    /// <summary>
    /// Returns "HEAD" when HEAD is detached.
    /// </summary>
    private async Task<string> GetCurrentBranchAsync(string directoryPath) =>
        (await RunGitCheckedAsync(directoryPath, "rev-parse", "--abbrev-ref", "HEAD")).Trim();

    private async Task<string> RunMutatingAsync(string directoryPath, params string[] args)
    {
        // A non-zero exit throws here, before the cache entry is removed.
        var output = await RunGitCheckedAsync(directoryPath, true, args);
        await InvalidateCacheForDirectoryAsync(directoryPath);
        return output;
    }

    private Task<string> RunGitCheckedAsync(string directoryPath, params string[] args) =>
        RunGitCheckedAsync(directoryPath, false, args);

    /// <summary>
    /// Runs git and throws with its error text on a non-zero exit; withErrorStream adds stderr
    /// (where git prints progress and most messages) to the returned text.
    /// </summary>
    private async Task<string> RunGitCheckedAsync(string directoryPath, bool withErrorStream, params string[] args)
    {
        // The message puts stderr before stdout. When both are empty, it becomes, for example,
        // "git pull failed with exit code 1".
        var result = await RunGitAsync(directoryPath, args);
        if (result.ExitCode != 0)
        {
            var message = (result.Error + "\n" + result.Output).Trim();
            throw new InvalidOperationException(string.IsNullOrEmpty(message) ? $"git {args[0]} failed with exit code {result.ExitCode}" : message);
        }
        // Without the error stream, stdout is returned untrimmed.
        return withErrorStream ? (result.Output + result.Error).Trim() : result.Output;
    }

    private Task<(int ExitCode, string Output, string Error)> RunGitAsync(string directoryPath, params string[] args) =>
        RunGitWithInputAsync(directoryPath, null, args);

    /// <summary>
    /// ArgumentList passes each argument to git as one item without shell quoting, so messages and
    /// paths containing spaces or quotes arrive intact. Stdin is redirected only when input is
    /// given.
    /// </summary>
    private async Task<(int ExitCode, string Output, string Error)> RunGitWithInputAsync(string directoryPath, string? input, params string[] args)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = "git",
            WorkingDirectory = directoryPath,
            RedirectStandardInput = input != null,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var arg in args) startInfo.ArgumentList.Add(arg);
        // Callers such as CommitInDirectoryAsyncWithOutput and GetLogAsync match English message
        // text, so this is applied before the process starts.
        Extensions.ForceEnglishOutput(startInfo);

        _logger.LogDebug("Running git {Args} in {Dir}", string.Join(" ", args), directoryPath);
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Failed to start git");
        // Both streams start draining before stdin is written and before the exit is awaited, so
        // git never stalls on a full output pipe.
        var outputTask = process.StandardOutput.ReadToEndAsync();
        var errorTask = process.StandardError.ReadToEndAsync();
        if (input != null)
        {
            await process.StandardInput.WriteAsync(input);
            // Closing stdin marks the end of input for --stdin and --batch-check.
            process.StandardInput.Close();
        }
        await process.WaitForExitAsync();
        // The exit code is read after exit, and the stream tasks complete once git closes its
        // pipes.
        return (process.ExitCode, await outputTask, await errorTask);
    }

    #endregion
}
