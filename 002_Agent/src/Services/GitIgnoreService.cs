/*
 * Keeps two workspace ignore files holding required entries: the .gitignore in the brand config
 * directory and the one in the .claude folder under the workspace root. Each method resolves the
 * workspace through WorkspaceService and creates the folder if needed. It then writes a fresh file
 * or appends only what is missing, so a repeated call leaves an up-to-date file untouched.
 * Failures are logged as errors and never thrown to the caller.
 */
namespace Agent.Services;

public class GitIgnoreService
{
    private readonly ILogger<GitIgnoreService> _logger;
    private readonly WorkspaceService _workspaceService;

    public GitIgnoreService(ILogger<GitIgnoreService> logger, WorkspaceService workspaceService)
    {
        _logger = logger;
        _workspaceService = workspaceService;
    }

    public void EnsureGitIgnoreExists()
    {
        try
        {
            var currentDirectory = _workspaceService.GetWorkspacePath();
            var configDirectory = BrandService.GetConfigDirectory(currentDirectory);
            var gitIgnorePath = Path.Combine(configDirectory, ".gitignore");
            
            // CreateDirectory does nothing when the folder already exists, so it runs
            // unconditionally before the file is read or written.
            Directory.CreateDirectory(configDirectory);

            var requiredEntries = new[] { "build/*", "deploy/*", "temp/*", "dsh-runtime/*", "dsh/*", "tag/*", "chats/*", "codex/auth.json", "claude/.credentials.json", ".pi-sessions/*", "**/bin/*", "task-outputs/*", "tasks/*", "task-logs.jsonl", "project.db", "project.db-wal", "project.db-shm", "proxy.db", "proxy.db-wal", "proxy.db-shm", "telegram.db", "telegram.db-wal", "telegram.db-shm" };

            if (File.Exists(gitIgnorePath))
            {
                var existingContent = File.ReadAllText(gitIgnorePath);
                var existingLines = new HashSet<string>(existingContent.Split(new[] { '\r', '\n' }, StringSplitOptions.None), StringComparer.Ordinal);
                
                var missingEntries = requiredEntries.Where(entry => !existingLines.Contains(entry)).ToList();
                
                if (missingEntries.Count == 0)
                {
                    _logger.LogDebug("{Folder}/.gitignore already up to date", BrandService.Current.CurrentBrand.FolderName);
                    return;
                }

                var newContent = existingContent.TrimEnd() + "\n" + string.Join("\n", missingEntries) + "\n";
                File.WriteAllText(gitIgnorePath, newContent);
                
                _logger.LogInformation("Appended missing entries to {Folder}/.gitignore: {Entries}", BrandService.Current.CurrentBrand.FolderName, string.Join(", ", missingEntries));
            }
            else
            {
                // A new file gets LF line endings and a final newline.
                var content = string.Join("\n", requiredEntries) + "\n";
                File.WriteAllText(gitIgnorePath, content);
                
                _logger.LogInformation("Created {Folder}/.gitignore file", BrandService.Current.CurrentBrand.FolderName);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create {Folder}/.gitignore file", BrandService.Current.CurrentBrand.FolderName);
        }
    }

    public void EnsureClaudeWorktreesIgnored()
    {
        try
        {
            var workspacePath = _workspaceService.GetWorkspacePath();
            var claudeDir = Path.Combine(workspacePath, ".claude");
            var claudeGitIgnorePath = Path.Combine(claudeDir, ".gitignore");

            if (!Directory.Exists(claudeDir))
            {
                Directory.CreateDirectory(claudeDir);
            }

            if (File.Exists(claudeGitIgnorePath))
            {
                var existingContent = File.ReadAllText(claudeGitIgnorePath);
                // Any occurrence of the text counts, not a whole-line match, so a file mentioning
                // "worktrees" in some other entry or comment is left unchanged.
                if (existingContent.Contains("worktrees"))
                {
                    _logger.LogDebug(".claude/.gitignore already contains worktrees entry");
                    return;
                }
                
                var newContent = existingContent.TrimEnd() + "\nworktrees/*\n";
                File.WriteAllText(claudeGitIgnorePath, newContent);
                _logger.LogInformation("Added worktrees entry to .claude/.gitignore");
            }
            else
            {
                var content = "worktrees/*\n";
                File.WriteAllText(claudeGitIgnorePath, content);
                _logger.LogInformation("Created .claude/.gitignore with worktrees entry");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create .claude/.gitignore file");
        }
    }
}
