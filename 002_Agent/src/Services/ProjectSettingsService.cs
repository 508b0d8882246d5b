/*
 * Reads the project's name, icon and code link from project.yml in the brand config directory
 * under PROJECT_PATH, and resolves where the project database lives. When the host starts, it
 * writes a minimal project.yml named after the git remote's repository if no such file exists.
 * GetProjectSettings then parses the file with YamlDotNet and keeps the result until the file's
 * write time moves past the write time recorded at the last parse. The Get* helpers substitute
 * defaults for missing values, and InstanceDbHelper turns a database path into a short hash
 * suffix.
 */
using System.Collections.Concurrent;
using System.Text;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Agent.Services;

public class ProjectSettings
{
    public string Name { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Code { get; set; } = "";
}

/// <summary>
/// Helper to compute a 8-char hex suffix from a DATABASE path for instance isolation.
/// </summary>
public static class InstanceDbHelper
{
    /// <summary>
    /// Hashes the UTF-8 bytes of the path with SHA-256 and keeps the first 8 hex digits in
    /// lowercase, giving a 9-character string made of a dash and 8 hex digits. The same path string
    /// always gives the same suffix, while paths that differ only in case or separators give
    /// different ones.
    /// </summary>
    public static string GetInstanceDbSuffix(string mainDbPath)
    {
        var hash = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(mainDbPath));
        var hex = Convert.ToHexString(hash).Substring(0, 8).ToLowerInvariant();
        return $"-{hex}";
    }
}

public class ProjectYml
{
    public ProjectSettings Project { get; set; } = new();
}

public class ProjectSettingsService : IHostedService
{
    private readonly Microsoft.Extensions.Logging.ILogger<ProjectSettingsService> _logger;
    private readonly string _projectYmlPath;
    /// <summary>
    /// The field starts non-null, with _lastReadTime at DateTime.MinValue, so the first
    /// GetProjectSettings call still reads the file because any real write time is later.
    /// ClearCache sets it to null to force the next read.
    /// </summary>
    private ProjectSettings? _cachedSettings = new() { Name = "" };
    private DateTime _lastReadTime = DateTime.MinValue;

    public ProjectSettingsService(Microsoft.Extensions.Logging.ILogger<ProjectSettingsService> logger)
    {
        _logger = logger;

        // GetProjectRoot throws when PROJECT_PATH is unset, so the service cannot be constructed
        // without it.
        var projectRoot = GetProjectRoot();
        _projectYmlPath = BrandService.GetConfigFilePath(projectRoot, "project.yml");

        _logger.LogDebug("Using project root: {ProjectRoot}", projectRoot);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // This runs before any request reads settings, so a newly created file is picked up on the
        // first read.
        EnsureProjectYml();
        _logger.LogDebug("ProjectSettingsService started - file monitoring delegated to WrapperFileWatcherService");
        return Task.CompletedTask;
    }

    private void EnsureProjectYml()
    {
        if (File.Exists(_projectYmlPath))
            return;

        try
        {
            // No file is written when no repository name is found, and GetProjectSettings then
            // returns empty settings.
            var projectName = GetProjectNameFromGit();
            if (string.IsNullOrEmpty(projectName))
                return;

            var yaml = $"project:\n  name: \"{projectName}\"\n";
            // On a first start the config folder does not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(_projectYmlPath)!);
            File.WriteAllText(_projectYmlPath, yaml, Encoding.UTF8);
            _logger.LogInformation("Created project.yml with name '{ProjectName}' at {Path}", projectName, _projectYmlPath);
        }
        catch (Exception ex)
        {
            // Creation errors are logged rather than thrown, so host startup continues without the
            // file.
            _logger.LogWarning(ex, "Failed to create project.yml at {Path}", _projectYmlPath);
        }
    }

    private string? GetProjectNameFromGit()
    {
        // Use the git URL env var if available, otherwise fall back to actual repo
        var gitUrl = BrandService.GetEnv("GIT_URL");
        // GIT_URL takes precedence. Only when it is unset is the origin remote read from the
        // repository at the project root, and any failure there leaves the URL empty.
        if (string.IsNullOrEmpty(gitUrl))
        {
            try
            {
                var projectRoot = GetProjectRoot();
                var proc = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "git",
                    Arguments = "remote get-url origin",
                    WorkingDirectory = projectRoot,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false
                });
                if (proc != null)
                {
                    // Standard output is read to the end before waiting, so a full pipe cannot
                    // block the child process; the wait is capped at 5 seconds.
                    gitUrl = proc.StandardOutput.ReadToEnd().Trim();
                    proc.WaitForExit(5000);
                }
            }
            catch { }
        }

        if (string.IsNullOrEmpty(gitUrl))
            return null;

        // Extract repo name from URL
        // Handles: https://git.example/org/repo.git and git@git.example:org/repo.git
        var segments = gitUrl.TrimEnd('/').Split('/');
        var repoName = segments.LastOrDefault();
        if (string.IsNullOrEmpty(repoName))
            return null;

        // Remove .git suffix
        if (repoName.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
            repoName = repoName[..^4];

        return repoName;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogDebug("ProjectSettingsService stopped");
        return Task.CompletedTask;
    }

    public ProjectSettings? GetProjectSettings()
    {
        if (!File.Exists(_projectYmlPath))
        {
            _logger.LogDebug("Project.yml file not found at {Path}", _projectYmlPath);
            // A missing file yields new empty settings and leaves the cache untouched.
            return new ProjectSettings();
        }

        // The cache holds while the file's last write time is no later than the recorded write
        // time plus 100 ms. _lastReadTime stores the file's write time, not the current clock, so
        // both sides of the comparison use the same local time.
        var fileInfo = new FileInfo(_projectYmlPath);
        
        // Check if cached data is still valid
        if (_cachedSettings != null && fileInfo.LastWriteTime <= _lastReadTime.AddMilliseconds(100))
        {
            return _cachedSettings;
        }
        
        try
        {
            var yamlContent = File.ReadAllText(_projectYmlPath, Encoding.UTF8);
            
            var deserializer = new DeserializerBuilder()
                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                .IgnoreUnmatchedProperties()
                .Build();
            
            var projectYml = deserializer.Deserialize<ProjectYml>(yamlContent);
            
            _cachedSettings = projectYml.Project ?? new ProjectSettings();
            _lastReadTime = fileInfo.LastWriteTime;
            
            _logger.LogDebug("Loaded project settings from {Path}: Name={Name}, Icon={Icon}", 
                _projectYmlPath, _cachedSettings.Name, _cachedSettings.Icon);
            
            return _cachedSettings;
        }
        catch (Exception ex)
        {
            // A parse failure returns empty settings and leaves the cache unchanged, so the next
            // call parses again.
            _logger.LogError(ex, "Failed to parse project.yml file at {Path}", _projectYmlPath);
            return new ProjectSettings();
        }
    }

    public void ClearCache()
    {
        _cachedSettings = null;
        _lastReadTime = DateTime.MinValue;
        _logger.LogDebug("Cleared project settings cache");
    }

    public string GetProjectName()
    {
        var settings = GetProjectSettings() ?? new ProjectSettings();
        // An empty name falls back to "Agent"; the icon and code link fall back to an empty
        // string.
        return string.IsNullOrEmpty(settings.Name) ? "Agent" : settings.Name;
    }

    public string GetProjectIcon()
    {
        var settings = GetProjectSettings() ?? new ProjectSettings();
        return string.IsNullOrEmpty(settings.Icon) ? "" : settings.Icon;
    }

    public string GetProjectCodeUrl()
    {
        var settings = GetProjectSettings() ?? new ProjectSettings();
        return string.IsNullOrEmpty(settings.Code) ? "" : settings.Code;
    }

    /// <summary>
    /// Returns the absolute path to the project database.
    /// For PostgreSQL DSN values (containing '='), returns the raw DSN string.
    /// For SQLite file paths, resolves relative paths to absolute.
    /// Checks only the DATABASE env var — no config cache or file fallback.
    /// </summary>
    public string GetDatabasePath()
    {
        var dbValue = BrandService.GetEnv("DATABASE");
        // Without DATABASE, the default is project.db inside the brand folder, relative to the
        // project root.
        var rawDb = !string.IsNullOrEmpty(dbValue) ? dbValue : BrandService.Current.CurrentBrand.FolderName + "/project.db";
        
        // PostgreSQL DSN contains '=' — return as-is, no filesystem resolution
        if (rawDb.Contains('='))
            return rawDb;
        
        // SQLite file path — resolve relative to project root
        if (!Path.IsPathRooted(rawDb))
        {
            var projectRoot = GetProjectRoot();
            // Relative paths are joined to the project root without normalising; for example,
            // "data/app.db" under root "/srv/p" gives "/srv/p/data/app.db". Rooted paths pass
            // through unchanged.
            rawDb = Path.Combine(projectRoot, rawDb);
        }

        return rawDb;
    }

    /// <summary>
    /// Returns the absolute path to the project root directory.
    /// Used by all services to locate brand config files and other project assets.
    /// Checks: PROJECT_PATH env → throws if missing.
    /// </summary>
    public string GetProjectRoot()
    {
        var projectPath = BrandService.GetEnv("PROJECT_PATH");
        if (string.IsNullOrEmpty(projectPath))
            throw new InvalidOperationException("AGENT_PROJECT_PATH environment variable must be set");
        return projectPath;
    }

    public string GetDefaultSqlitePath()
    {
        var configDir = BrandService.GetConfigDirectory(GetProjectRoot());
        // Unlike GetDatabasePath, this ignores DATABASE and normalises the path with GetFullPath.
        return Path.GetFullPath(Path.Combine(configDir, "project.db"));
    }
}
