using System.Text.RegularExpressions;
using GitignoreParserNet;

namespace Agent.Services;

/// <summary>
/// Holds ignore rules per directory, keyed by its path relative to the repository root with "/"
/// separators and "" for the root. The rules are rebuilt from disk at most once every 30 seconds,
/// and only when a query arrives.
/// </summary>
public class GitIgnoreParser
{
    private readonly ILogger<GitIgnoreParser> _logger;
    private readonly string _repositoryPath;
    private readonly Dictionary<string, (Regex, Regex)> _directoryRules = new();
    private DateTime _lastScanTime;

    public GitIgnoreParser(string repositoryPath, ILogger<GitIgnoreParser> logger)
    {
        _logger = logger;
        _repositoryPath = repositoryPath;
        _lastScanTime = DateTime.Now;
        LoadAllGitIgnoreFiles();
    }

    public bool ShouldIgnoreFile(string filePath)
    {
        try
        {
            // The reload clears every rule before rescanning, so a query that triggers it waits
            // for a full directory walk.
            if (ShouldReloadGitIgnoreFiles())
            {
                LoadAllGitIgnoreFiles();
            }

            // This covers a repository with no .gitignore at all, and also a load that failed
            // before any file was read.
            if (_directoryRules.Count == 0)
            {
                return false; // No .gitignore files, don't ignore anything
            }

            // Normalize path separators to one leading slash, which the parser's patterns expect
            var normalizedPath = "/" + filePath.Replace('\\', '/').TrimStart('/');
            // Empty segments are dropped, so "a//b.txt" gives ["a", "b.txt"], the same as
            // "a/b.txt".
            var pathSegments = normalizedPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            
            // Find applicable .gitignore files (from each directory component down to root)
            var applicableDirectories = GetApplicableDirectories(pathSegments);
            
            // Apply rules from each applicable directory
            bool ignored = false;
            
            // Apply rules from root to most specific directory
            foreach (var dirPath in applicableDirectories)
            {
                // Only directories that contained a readable .gitignore have an entry. Others are
                // skipped without changing the state.
                if (_directoryRules.TryGetValue(dirPath, out var rules))
                {
                    var depth = dirPath == "" ? 0 : dirPath.Split('/').Length;
                    // Keeps the leading slash the parser's patterns expect and a directory's
                    // trailing slash.
                    var relativePath = "/" + string.Join("/", pathSegments, depth, pathSegments.Length - depth)
                        + (normalizedPath.EndsWith('/') ? "/" : "");

                    // Apply accept (negation) rules first (higher priority)
                    if (rules.Item1.IsMatch(relativePath))
                    {
                        ignored = false;
                        _logger.LogDebug("File {FilePath} matched accept pattern from directory {DirPath}", 
                            filePath, dirPath);
                    }
                    // Then apply deny rules
                    else if (rules.Item2.IsMatch(relativePath))
                    {
                        // Each pattern is matched against the path relative to dirPath. A deeper
                        // directory's result overwrites a shallower one's, and within one
                        // directory an accept match wins over a deny match.
                        ignored = true;
                        _logger.LogDebug("File {FilePath} matched deny pattern from directory {DirPath}", 
                            filePath, dirPath);
                    }
                }
            }
            // If no directory's patterns matched, this stays false.
            return ignored;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error checking .gitignore for file {FilePath}, defaulting to not ignore", filePath);
            // Any failure during matching or reloading counts as not ignored, so the file is still
            // processed.
            return false;
        }
    }

    /// <summary>
    /// Gets all applicable directories for a given file path, ordered from root to most specific.
    /// </summary>
    private List<string> GetApplicableDirectories(string[] pathSegments)
    {
        // For "src/app/main.cs" this returns "", "src", "src/app", from the root down. For a
        // single-segment or empty path it returns just "".
        var directories = new List<string>();
        
        // Always include root directory
        directories.Add("");
        
        // Add each directory component from root to the parent of the file
        var currentPath = "";
        // The last segment is treated as the file name even when the path names a directory.
        for (int i = 0; i < pathSegments.Length - 1; i++) // Don't include the filename itself
        {
            currentPath = currentPath == "" ? pathSegments[i] : currentPath + "/" + pathSegments[i];
            directories.Add(currentPath);
        }
        
        return directories;
    }

    private bool ShouldReloadGitIgnoreFiles()
    {
        // This uses local wall-clock time. A clock change can trigger a reload early or delay it.
        return DateTime.Now - _lastScanTime > TimeSpan.FromSeconds(30);
    }

    private void LoadAllGitIgnoreFiles()
    {
        // The timestamp is set before loading. A failed load is therefore not retried until
        // another 30 seconds have passed.
        _directoryRules.Clear();
        _lastScanTime = DateTime.Now;

        // The root file is loaded here and again by the recursive walk. The second load replaces
        // the same "" entry.
        try
        {
            // Load root .gitignore if it exists
            LoadGitIgnoreFile("");

            // Recursively load .gitignore files from subdirectories
            LoadGitIgnoreFilesRecursive("", new HashSet<string>());
            
            _logger.LogInformation("Loaded .gitignore files from {Count} directories using GitignoreParserNet", _directoryRules.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load .gitignore files");
        }
    }

    /// <summary>
    /// visited holds relative path strings, so each path is walked at most once per load.
    /// </summary>
    private void LoadGitIgnoreFilesRecursive(string relativePath, HashSet<string> visited)
    {
        // Prevent infinite loops from symlinks
        if (!visited.Add(relativePath))
        {
            return;
        }

        try
        {
            string fullPath;
            if (string.IsNullOrEmpty(relativePath))
            {
                fullPath = _repositoryPath;
            }
            else
            {
                fullPath = Path.Combine(_repositoryPath, relativePath.Replace('/', Path.DirectorySeparatorChar));
            }
            
            if (!Directory.Exists(fullPath))
            {
                return;
            }

            // For the root this is the repository folder's own name, and it is checked against the
            // skip list too.
            var dirName = Path.GetFileName(fullPath);
            
            // Skip common directories that should be ignored for performance
            if (dirName.Equals(".git", StringComparison.OrdinalIgnoreCase) ||
                dirName.Equals("node_modules", StringComparison.OrdinalIgnoreCase) ||
                dirName.Equals("bin", StringComparison.OrdinalIgnoreCase) ||
                dirName.Equals("obj", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Check for .gitignore in this directory
            var gitignorePath = Path.Combine(fullPath, ".gitignore");
            if (File.Exists(gitignorePath))
            {
                LoadGitIgnoreFile(relativePath);
            }

            // Recursively process subdirectories
            foreach (var subDir in Directory.GetDirectories(fullPath))
            {
                // The key is built with "/" so it matches the keys produced by
                // GetApplicableDirectories on every platform.
                var subDirRelativePath = string.IsNullOrEmpty(relativePath) 
                    ? Path.GetFileName(subDir)
                    : relativePath + "/" + Path.GetFileName(subDir);
                
                LoadGitIgnoreFilesRecursive(subDirRelativePath, visited);
            }
        }
        catch (Exception ex)
        {
            // A failure here stops only this subtree. Rules already loaded are kept.
            _logger.LogWarning(ex, "Failed to scan directory {Path} for .gitignore files", relativePath);
        }
    }

    private void LoadGitIgnoreFile(string relativeDirPath)
    {
        try
        {
            string gitignorePath;
            
            if (string.IsNullOrEmpty(relativeDirPath))
            {
                // Root .gitignore
                gitignorePath = Path.Combine(_repositoryPath, ".gitignore");
            }
            else
            {
                // Subdirectory .gitignore
                var dirPath = Path.Combine(_repositoryPath, relativeDirPath.Replace('/', Path.DirectorySeparatorChar));
                gitignorePath = Path.Combine(dirPath, ".gitignore");
            }

            if (!File.Exists(gitignorePath))
            {
                return;
            }

            // Parse takes the file's text and returns the ignore patterns first, then the "!" ones.
            var (denyRules, acceptRules) = GitignoreParserNet.GitignoreParser.Parse(File.ReadAllText(gitignorePath), true);
            
            // Store rules for this directory using GitignoreParserNet
            var acceptRegex = acceptRules.Item1 ?? new Regex("^$"); // Never matches if null
            // "^$" can only match an empty path, so a missing rule set practically never matches.
            var denyRegex = denyRules.Item1 ?? new Regex("^$"); // Never matches if null
            
            // A later load of the same directory replaces its earlier rules.
            _directoryRules[relativeDirPath] = (acceptRegex, denyRegex);
            
            _logger.LogDebug("Loaded .gitignore rules from {Path} (relative dir: {Dir})", 
                gitignorePath, 
                relativeDirPath == "" ? "root" : relativeDirPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load .gitignore file from directory {Dir}", relativeDirPath);
        }
    }
}
