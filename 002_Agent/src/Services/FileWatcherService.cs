/*
 * Watches the hidden config directory for *.yml and *.parser files, the skills folder and the
 * project root, and turns file-system events into service reloads, SignalR broadcasts to every
 * client, and delayed validation builds. The constructor attaches handlers to this class's own
 * per-file events and starts the repository watcher; ExecuteAsync later creates the config, parser
 * and skills watchers, idles until shutdown, then disposes them along with the repository
 * watchers. Config events pass through OnFileChanged, OnFileDeleted and OnFileRenamed into
 * HandleFileChange, which picks one event by lower-cased file name. Skill folder events are
 * debounced through a lock-guarded CancellationTokenSource, so a burst of changes produces one
 * broadcast.
 */
using Microsoft.AspNetCore.SignalR;
using Agent.Hubs;
using Agent.Services.Build;
using Agent.Services.Deploy;
using Agent.Models;
using Agent.Services.TelegramBots;
using Agent.Services.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Agent.Services;

/// <summary>
/// Service to watch configuration files for changes and automatically reload settings
/// </summary>
public partial class FileWatcherService : BackgroundService
{
    /// <summary>
    /// Used for broadcasts to all connected clients, from both the constructor's handlers and the
    /// skills debounce.
    /// </summary>
    private readonly IHubContext<SvelteChatHub> _hubContext;
    private readonly ILogger<FileWatcherService> _logger;
    private readonly ProjectSettingsService _projectSettingsService;
    private readonly BuildService _buildService;
    /// <summary>
    /// Read once at construction; ExecuteAsync watches this folder only if it already exists when
    /// the service starts.
    /// </summary>
    private readonly string _skillsPath;

    // Configuration file change events
    public event ConfigurationFileChangedHandler? OnProjectYmlChanged;
    public event ConfigurationFileChangedHandler? OnBuildYmlChanged;
    public event ConfigurationFileChangedHandler? OnDeployYmlChanged;
    public event ConfigurationFileChangedHandler? OnSkillsYmlChanged;
    public event ConfigurationFileChangedHandler? OnModelsYmlChanged;
    public event ConfigurationFileChangedHandler? OnTasksYmlChanged;
    public event ConfigurationFileChangedHandler? OnBotsYmlChanged;
    /// <summary>
    /// Shared by hooks.yml, mcp.yml, providers.yml and miniagent.yml. Handlers receive the file
    /// name with its original casing, not the lower-cased form used for matching.
    /// </summary>
    public event ConfigurationFileChangedHandler? OnConfigFileChanged;

    // Repository watching
    private readonly List<RepoWatcher> _repoWatchers = new();

    // Skills change broadcast debouncing
    private CancellationTokenSource _skillsBroadcastDelay = new();
    /// <summary>
    /// Guards replacing _skillsBroadcastDelay, so two events arriving together cannot both cancel
    /// and replace the same source.
    /// </summary>
    private readonly Lock _skillsBroadcastLock = new();

    /// <summary>
    /// Public constructor for file watching service
    /// </summary>
    public FileWatcherService(
        ILogger<FileWatcherService> logger,
        ProjectSettingsService projectSettingsService,
        SettingsService settingsService,
        BuildService buildService,
        DeployService deployService,
        IHubContext<SvelteChatHub> hubContext,
        IServiceProvider serviceProvider,
        SkillsService skillsService,
        SkillsSettingsService skillsSettingsService,
        TasksSettingsService tasksSettingsService,
        BotsSettingsService botsSettingsService,
        TaskSchedulerService taskSchedulerService,
        TelegramBotsService telegramBotsService,
        ModelService modelService)
    {
        _logger = logger;
        _projectSettingsService = projectSettingsService;
        _hubContext = hubContext;
        _buildService = buildService;
        // The path is fixed here. Moving the skills folder later is not picked up until the
        // service is constructed again.
        _skillsPath = skillsService.GetSkillsPath();

        // Initialize repository watchers
        _gitIgnoreLogger = serviceProvider.GetRequiredService<ILogger<GitIgnoreParser>>();
        // Runs during construction, so the project-root watcher is active before ExecuteAsync
        // starts, and even if ExecuteAsync returns early.
        StartRepoWatchers(serviceProvider);

        // Subscribe to configuration file change events
        this.OnProjectYmlChanged += (fileName) =>
        {
            _logger.LogInformation("Project settings automatically updated due to project.yml change");
            settingsService.RefreshProjectSettings();
        };

        // Reloads synchronously, then schedules the validation build 300 ms later without waiting
        // for it, so HandleFileChange returns right after the reload.
        this.OnBuildYmlChanged += (fileName) =>
        {
            _logger.LogInformation("Build settings automatically updated due to build.yml change");
            buildService.ReloadBuildConfiguration();
            // The continuation is never awaited or observed, so an exception thrown by
            // TriggerValidationBuild is not logged here.
            Task.Delay(300).ContinueWith(_ => buildService.TriggerValidationBuild("build.yml"));
        };

        this.OnDeployYmlChanged += (fileName) =>
        {
            _logger.LogInformation("Deploy settings automatically updated due to deploy.yml change");
            deployService.ReloadDeployConfiguration();
        };

        // HandleFileChange does not wait for this async handler. It runs up to its first await and
        // hands control back; the rest continues on the thread pool.
        this.OnSkillsYmlChanged += async (fileName) =>
        {
            _logger.LogInformation("Skills settings automatically updated due to skills.yml change");

            // Clear skill settings cache
            skillsSettingsService.ClearCache();

            // Small delay to ensure file system write is complete
            await Task.Delay(50);

            // Broadcast skills settings changed event with fresh MD5
            try
            {
                // The cache was cleared above, so this reads skills.yml again and the Md5 sent to
                // clients describes the new content, not the cached one.
                var freshSkillsSettings = await skillsSettingsService.GetSkillsSettingsAsync();
                await _hubContext.Clients.All.SendAsync("skillsSettingsChanged", new { md5 = freshSkillsSettings.Md5, timestamp = DateTime.UtcNow });
            }
            catch (Exception ex)
            {
                // A failed broadcast is only logged; the validation build below is still
                // scheduled.
                _logger.LogError(ex, "Failed to broadcast skills settings change");
            }

            // Trigger build for skill config file
            Task.Delay(300).ContinueWith(_ =>
            {
                buildService.TriggerValidationBuild("skills.yml");
            });
        };

        // The cache is invalidated before the broadcast, so clients that refetch on "modelUpdated"
        // do not get stale models. The message carries no payload.
        this.OnModelsYmlChanged += async (fileName) =>
        {
            _logger.LogInformation("Models settings automatically updated due to models.yml change");

            // Clear the model cache
            modelService.InvalidateCache();

            // Small delay to ensure file system write is complete
            await Task.Delay(50);

            // Broadcast model change notification to all clients
            try
            {
                await _hubContext.Clients.All.SendAsync("modelUpdated");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to broadcast models change");
            }

            // Trigger build for model config file
            Task.Delay(300).ContinueWith(_ =>
            {
                // Uses the _buildService field, which is the same instance as the buildService
                // parameter the other handlers capture.
                _buildService.TriggerValidationBuild("models.yml");
            });
        };

        // Clears the tasks cache, tells the scheduler, then broadcasts. The scheduler is notified
        // before the 50 ms pause, unlike the bots handler, which waits first.
        this.OnTasksYmlChanged += async (fileName) =>
        {
            _logger.LogInformation("Tasks config automatically updated due to tasks.yml change");

            // Clear the tasks cache so next request reloads
            tasksSettingsService.ClearCache();

            // Notify scheduler to reload jobs
            taskSchedulerService.OnConfigChanged();

            // Small delay to ensure file system write is complete
            await Task.Delay(50);

            // Broadcast tasks config changed notification to all clients
            try
            {
                await _hubContext.Clients.All.SendAsync("tasksConfigChanged", new { timestamp = DateTime.UtcNow });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to broadcast tasks config change");
            }

            // Trigger build for tasks config file
            Task.Delay(300).ContinueWith(_ =>
            {
                buildService.TriggerValidationBuild("tasks.yml");
            });
        };

        // The Telegram reconcile is awaited outside the try block. If it throws, the broadcast and
        // validation build that follow are skipped.
        this.OnBotsYmlChanged += async (fileName) =>
        {
            _logger.LogInformation("Bots config automatically updated due to bots.yml change");

            // Clear the bots cache so next request reloads
            botsSettingsService.ClearCache();

            // Small delay to ensure file system write is complete
            await Task.Delay(50);

            // Notify TelegramBots service to reconcile bot instances
            await telegramBotsService.OnConfigChangedAsync();

            // Broadcast bots config changed notification to all clients
            try
            {
                await _hubContext.Clients.All.SendAsync("botsConfigChanged", new { timestamp = DateTime.UtcNow });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to broadcast bots config change");
            }

            // Trigger build for bots config file
            Task.Delay(300).ContinueWith(_ =>
            {
                buildService.TriggerValidationBuild("bots.yml");
            });
        };

        // No service reload happens for these files; only a validation build runs, using the
        // actual changed file name.
        this.OnConfigFileChanged += (fileName) =>
        {
            _logger.LogInformation("Config file changed, triggering validation build for {FileName}", fileName);

            // Small delay to ensure file system write is complete
            Task.Delay(300).ContinueWith(_ =>
            {
                buildService.TriggerValidationBuild(fileName);
            });
        };
    }

    /// <summary>
    /// Sets up three watchers in order: yml, parser, then skills. It then sleeps in one-second
    /// steps until the stopping token fires, and finally disposes every watcher this class holds.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Declared outside the try so that the cleanup after the idle loop can dispose whichever
        // watchers were created before a setup failure.
        ResilientFileWatcher? fileWatcher = null;
        ResilientFileWatcher? parserWatcher = null;
        ResilientFileWatcher? skillsWatcher = null;

        try
        {
            // Get brand-specific config directory
            var projectRoot = _projectSettingsService.GetProjectRoot();
            var hiddenConfigDir = BrandService.GetConfigDirectory(projectRoot);

            // Returning here skips both the idle loop and the cleanup at the end of the method.
            if (string.IsNullOrEmpty(hiddenConfigDir))
            {
                return;
            }

            // The directory is created so the watchers below have something to attach to on a
            // fresh project.
            if (!Directory.Exists(hiddenConfigDir))
            {
                Directory.CreateDirectory(hiddenConfigDir);
                _logger.LogInformation("Created {Folder} directory at {Path}", BrandService.Current.CurrentBrand.FolderName, hiddenConfigDir);
            }

            // Set up file watching
            fileWatcher = new ResilientFileWatcher(hiddenConfigDir, _logger)
            {
                Filter = "*.yml", // Watch all YAML files including secrets.yml
                IncludeSubdirectories = false
            };

            // Subscribe to file change events
            fileWatcher.Changed += OnFileChanged!;
            // Creation and change go to the same handler. Nothing here deduplicates, so a save
            // that raises both events can run the file's handler twice.
            fileWatcher.Created += OnFileChanged!;
            // Deletions also reach HandleFileChange, so deleting a config file triggers the same
            // reload as editing it.
            fileWatcher.Deleted += OnFileDeleted!;
            fileWatcher.Renamed += OnFileRenamed!;

            // Start watching
            fileWatcher.EnableRaisingEvents = true;

            _logger.LogInformation("WrapperFileWatcherService started watching {Path} for *.yml files", hiddenConfigDir);

            // Set up parser file watcher
            parserWatcher = new ResilientFileWatcher(hiddenConfigDir, _logger)
            {
                Filter = "*.parser", // Watch parser files
                IncludeSubdirectories = false
            };

            // Subscribe to parser file change events
            parserWatcher.Changed += OnParserFileChanged!;
            // Parser files have no per-file events; every parser event leads straight to a
            // validation build named after the file.
            parserWatcher.Created += OnParserFileChanged!;
            parserWatcher.Deleted += OnParserFileDeleted!;
            parserWatcher.Renamed += OnParserFileRenamed!;

            // Start watching parser files
            parserWatcher.EnableRaisingEvents = true;

            _logger.LogInformation("Parser file watcher started watching {Path} for *.parser files", hiddenConfigDir);

            // Set up skills file watcher for skill modifications
            if (Directory.Exists(_skillsPath))
            {
                // No Filter is set here, unlike the config watchers, so every file in the skills
                // tree counts. DirectoryName is included so that adding or removing a whole skill
                // folder also fires.
                skillsWatcher = new ResilientFileWatcher(_skillsPath, _logger)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName |
                                  NotifyFilters.DirectoryName |
                                  NotifyFilters.LastWrite |
                                  NotifyFilters.Size
                };

                // Subscribe to skills file change events
                skillsWatcher.Changed += OnSkillFileChanged!;
                // Created, Changed and Deleted all feed the same debounced broadcast, since
                // clients only need to know that something changed.
                skillsWatcher.Created += OnSkillFileChanged!;
                skillsWatcher.Deleted += OnSkillFileChanged!;
                skillsWatcher.Renamed += OnSkillFileRenamed!;

                // Start watching skills files
                skillsWatcher.EnableRaisingEvents = true;

                _logger.LogInformation("Skills file watcher started watching {Path}", _skillsPath);
            }
        }
        catch (Exception ex)
        {
            // Any failure ends setup at that point. Watchers already enabled keep running and are
            // still disposed at shutdown.
            _logger.LogError(ex, "File watcher initialization failed, some file change notifications may be unavailable");
            // Continue running without file watcher
        }

        // Keep the service running
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // Passing the token makes the delay throw on shutdown instead of waiting out the
                // remaining second. TaskCanceledException derives from OperationCanceledException,
                // so the catch below covers it.
                await Task.Delay(1000, stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
            // Shutdown requested
        }

        // Clean up
        fileWatcher?.Dispose();
        parserWatcher?.Dispose();
        skillsWatcher?.Dispose();

        // These watchers were created in the constructor, not in this method, but are disposed
        // here with the others.
        foreach (var repoWatcher in _repoWatchers)
        {
            repoWatcher?.Dispose();
        }
    }

    /// <summary>
    /// The file name is ignored; any change in the skills tree leads to the same "skillsUpdated"
    /// broadcast.
    /// </summary>
    private void OnSkillFileChanged(object sender, FileSystemEventArgs e)
    {
        BroadcastSkillsUpdated();
    }

    private void OnSkillFileRenamed(object sender, RenamedEventArgs e)
    {
        BroadcastSkillsUpdated();
    }

    /// <summary>
    /// Debounces bursts. Each call cancels the previous pending broadcast and starts a new 500 ms
    /// wait. For example, events at 0, 200 and 400 ms cancel the first two waits, and one broadcast
    /// goes out at about 900 ms.
    /// </summary>
    private void BroadcastSkillsUpdated()
    {
        CancellationTokenSource delay;
        lock (_skillsBroadcastLock)
        {
            // Cancel comes before Dispose so that the earlier task's Task.Delay ends with
            // TaskCanceledException, which is caught below as superseded.
            _skillsBroadcastDelay.Cancel();
            _skillsBroadcastDelay.Dispose();
            _skillsBroadcastDelay = new CancellationTokenSource();
            // The task captures this local rather than the field, because the field may be
            // replaced by a newer event before the wait ends.
            delay = _skillsBroadcastDelay;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                // Only the wait can be cancelled. Once the 500 ms pass, SendAsync runs without a
                // token, so a newer event cannot stop a broadcast already in progress.
                await Task.Delay(500, delay.Token);
                await _hubContext.Clients.All.SendAsync("skillsUpdated", new { timestamp = DateTime.UtcNow });
            }
            catch (TaskCanceledException)
            {
                // Debounce: superseded by newer change
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to broadcast skills change");
            }
        });
    }

    /// <summary>
    /// Waits 100 ms, then starts a validation build named after the changed parser file. The try
    /// covers only logging and scheduling, not the later build.
    /// </summary>
    private void OnParserFileChanged(object sender, FileSystemEventArgs e)
    {
        try
        {
            _logger.LogInformation("Parser file changed: {Name}", e.Name);
            // Small delay to ensure file system write is complete
            Task.Delay(100).ContinueWith(_ =>
            {
                _buildService.TriggerValidationBuild(e.Name!);
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling parser file change for {Name}", e.Name);
        }
    }

    /// <summary>
    /// Deletion is handled like a change: a validation build named after the removed file, so the
    /// build can react to its absence.
    /// </summary>
    private void OnParserFileDeleted(object sender, FileSystemEventArgs e)
    {
        try
        {
            _logger.LogInformation("Parser file deleted: {Name}", e.Name);
            // Small delay to ensure file system write is complete
            Task.Delay(100).ContinueWith(_ =>
            {
                _buildService.TriggerValidationBuild(e.Name!);
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling parser file deletion for {Name}", e.Name);
        }
    }

    /// <summary>
    /// Builds for both the new and the old name, new first, so each side of the rename is
    /// validated.
    /// </summary>
    private void OnParserFileRenamed(object sender, RenamedEventArgs e)
    {
        try
        {
            _logger.LogInformation("Parser file renamed from {OldName} to {Name}", e.OldName, e.Name);
            // Small delay to ensure file system write is complete
            Task.Delay(100).ContinueWith(_ =>
            {
                _buildService.TriggerValidationBuild(e.Name!);
                _buildService.TriggerValidationBuild(e.OldName!);
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling parser file rename");
        }
    }

    /// <summary>
    /// Start file watchers for repo root
    /// </summary>
    private void StartRepoWatchers(IServiceProvider serviceProvider)
    {
        // Only the project root is watched, under the fixed repo name "project".
        var projectRoot = _projectSettingsService.GetProjectRoot();

        // Create GitService for repo root
        var gitService = CreateGitServiceForPath(projectRoot, serviceProvider);
        AddRepoWatcher("project", projectRoot, gitService);
    }

    /// <summary>
    /// Create GitService instance for a specific repository path
    /// </summary>
    private GitService CreateGitServiceForPath(string repoPath, IServiceProvider serviceProvider)
    {
        // Get the ILogger<GitService> from DI
        var gitLogger = serviceProvider.GetRequiredService<ILogger<GitService>>();

        // Get WorkspaceService from DI
        var workspaceService = serviceProvider.GetRequiredService<WorkspaceService>();

        // Create IConfiguration with the repo path
        var config = serviceProvider.GetRequiredService<IConfiguration>();
        // The in-memory source is added after the base configuration, so its RepositoryPath value
        // overrides any RepositoryPath already present in app configuration.
        var repoConfig = new ConfigurationBuilder()
            .AddConfiguration(config)
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["RepositoryPath"] = repoPath
            })
            .Build();

        // Get ProjectSettingsService from DI for project root detection
        var projectSettingsService = serviceProvider.GetRequiredService<ProjectSettingsService>();

        // Create GitService instance
        var gitService = new GitService(gitLogger, workspaceService, repoConfig, projectSettingsService, BrandService.Current);

        // A new GitService built by hand, not resolved from DI, so it is bound to the
        // RepositoryPath given above.
        return gitService;
    }

    /// <summary>
    /// Add a repo watcher for the specified repo
    /// </summary>
    private void AddRepoWatcher(string repoName, string rootPath, GitService gitService)
    {
        // On failure the error is logged and no RepoWatcher is added, so shutdown has nothing to
        // dispose for this repo.
        try
        {
            // Watches the whole tree for file name, size and write changes. DirectoryName is not
            // in the filter, so creating or removing an empty folder does not fire.
            var watcher = new ResilientFileWatcher(rootPath, _logger)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName |
                              NotifyFilters.Size |
                              NotifyFilters.LastWrite,
                // Exclude common build/cache directories from polling to reduce overhead
                PollingExcludedDirectories = GetRepoIgnoreDirectories()
            };

            // The lambdas below capture this instance, so each event is routed with its own repo
            // name, path and GitService.
            var repoWatcher = new RepoWatcher
            {
                RepoName = repoName,
                Watcher = watcher,
                RootPath = rootPath,
                GitService = gitService
            };

            // Subscribe to file change events
            watcher.Changed += (sender, e) => OnRepoFileChanged(repoWatcher, e);
            watcher.Created += (sender, e) => OnRepoFileChanged(repoWatcher, e);
            watcher.Deleted += (sender, e) => OnRepoFileChanged(repoWatcher, e);
            watcher.Renamed += (sender, e) => OnRepoFileRenamed(repoWatcher, e);

            // Start watching
            watcher.EnableRaisingEvents = true;

            // Added only after events are enabled; if anything above throws, the list stays
            // unchanged.
            _repoWatchers.Add(repoWatcher);

            _logger.LogInformation("Repo file watcher started for {Repo} monitoring {Path} for git status updates",
                repoName, rootPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start file watcher for repo {Repo}", repoName);
        }
    }

    /// <summary>
    /// Get list of directories that should be ignored by repo watcher
    /// </summary>
    private static string[] GetRepoIgnoreDirectories()
    {
        // The brand folder name, the same name used when logging the config directory, is excluded
        // so config edits are not also polled as repo changes.
        var brand = BrandService.Current.CurrentBrand.FolderName;
        return
        [
            ".git",
            "node_modules",
            brand,
            ".claude",
            "dist",
            "build",
            "target",
            "bin",
            "obj"
        ];
    }


    /// <summary>
    /// The try covers only logging and scheduling. HandleFileChange runs 100 ms later on the
    /// continuation, outside this try, and any exception there goes unobserved.
    /// </summary>
    private void OnFileChanged(object sender, FileSystemEventArgs e)
    {
        try
        {
            _logger.LogInformation("File system event detected: {EventType} for {Name}", e.ChangeType, e.Name);
            // Small delay to ensure file system write is complete
            Task.Delay(100).ContinueWith(_ =>
            {
                HandleFileChange(e.Name);
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling file change for {Name}", e.Name);
        }
    }

    /// <summary>
    /// Logged at Debug level, unlike changes, but dispatched through the same delayed
    /// HandleFileChange.
    /// </summary>
    private void OnFileDeleted(object sender, FileSystemEventArgs e)
    {
        try
        {
            _logger.LogDebug("File deleted: {Name}", e.Name);
            // Small delay to ensure file system write is complete
            Task.Delay(100).ContinueWith(_ =>
            {
                HandleFileChange(e.Name);
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling file deletion for {Name}", e.Name);
        }
    }

    /// <summary>
    /// Runs without the 100 ms delay, on the watcher's event thread. Both names are handled:
    /// renaming build.yml to build.yml.bak fires the build handler once, through the old name, and
    /// renaming a temp file to project.yml fires the project handler, through the new name.
    /// </summary>
    private void OnFileRenamed(object sender, RenamedEventArgs e)
    {
        try
        {
            _logger.LogDebug("File renamed from {OldName} to {Name}", e.OldName, e.Name);
            HandleFileChange(e.Name);
            HandleFileChange(e.OldName); // Handle the old name as well for rename events
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling file rename from {OldName} to {Name}", e.OldName, e.Name);
        }
    }

    /// <summary>
    /// Maps a bare file name to one event. Only names directly in the config directory reach this
    /// method, because the yml watcher does not include subdirectories.
    /// </summary>
    private void HandleFileChange(string? fileName)
    {
        // A rename can report a null or empty name; such events are dropped.
        if (string.IsNullOrEmpty(fileName)) return;

        // Lower-cased only for matching, so "Build.YML" selects the build case; handlers still
        // receive the original fileName.
        var normalizedFileName = fileName.ToLowerInvariant();

        switch (normalizedFileName)
        {
            case "project.yml":
                _logger.LogInformation("project.yml changed, triggering automatic reload");
                OnProjectYmlChanged?.Invoke(fileName);
                break;

            case "build.yml":
                _logger.LogInformation("build.yml changed, triggering automatic reload");
                OnBuildYmlChanged?.Invoke(fileName);
                break;

            case "deploy.yml":
                _logger.LogInformation("deploy.yml changed, triggering automatic reload");
                OnDeployYmlChanged?.Invoke(fileName);
                break;

            case "skills.yml":
                _logger.LogInformation("skills.yml changed, triggering automatic reload");
                OnSkillsYmlChanged?.Invoke(fileName);
                break;

            case "models.yml":
                _logger.LogInformation("models.yml changed, triggering automatic reload");
                OnModelsYmlChanged?.Invoke(fileName);
                break;

            // These four files have no dedicated reload; they share the generic event, which only
            // triggers a validation build.
            case "hooks.yml":
            case "mcp.yml":
            case "providers.yml":
            case "miniagent.yml":
                _logger.LogInformation("{FileName} changed, triggering validation build", fileName);
                OnConfigFileChanged?.Invoke(fileName);
                break;

            case "tasks.yml":
                _logger.LogInformation("tasks.yml changed, triggering automatic reload");
                OnTasksYmlChanged?.Invoke(fileName);
                break;

            case "bots.yml":
                _logger.LogInformation("bots.yml changed, triggering automatic reload");
                OnBotsYmlChanged?.Invoke(fileName);
                break;

            // Any other yml in the directory, such as secrets.yml, is logged at Debug level and
            // causes no reload or build.
            default:
                _logger.LogDebug("Ignoring change to unsupported file: {Name}", fileName);
                break;
        }
    }
}
