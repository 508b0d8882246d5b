/*
 * Keeps one BuildManager per build.yml entry, created at construction and adjusted on each reload,
 * plus one ValidationBuildManager per validation definition, created the first time it is asked
 * for. Manual triggers run on the thread pool and pass each build its stored chat transcript path
 * and parent chat id. Status callbacks from the managers are forwarded to BuildSignalRService.
 * Finished build events also go to the DeployService managers and to builds whose watch lists name
 * the finished build. _lock guards the dictionaries, while the build-name set is swapped as a
 * whole and read by the managers' callback.
 */
using Agent.Services.Deploy;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Agent.Services.Build;

/// <summary>
/// Owns the builds: one <see cref="BuildManager"/> per build.yml entry and one
/// <see cref="ValidationBuildManager"/> per config file of <see cref="ConfigValidationBuildProvider"/>.
/// Status changes go to the hub; a finished build is passed on to deploys and to builds that watch it.
/// </summary>
public class BuildService : IDisposable
{
    private readonly BuildSettingsService _buildSettingsService;
    private readonly ConfigValidationService _configValidationService;
    private readonly BuildSignalRService _buildSignalRService;
    private readonly ChatBuildService _chatBuildService;
    private readonly BuildParser _buildParser;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<BuildService> _logger;
    private readonly string _projectRoot;
    private readonly Lock _lock = new();
    /// <summary>
    /// Keyed case-sensitively, unlike the validation managers below.
    /// </summary>
    private readonly Dictionary<string, BuildManager> _buildManagers = new();
    private readonly Dictionary<string, ValidationBuildManager> _validationBuildManagers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set through the public setters and read at each run. The shown code never removes entries,
    /// so they stay until overwritten, also across reloads.
    /// </summary>
    private readonly Dictionary<string, string> _chatTranscriptPaths = new();
    private readonly Dictionary<string, int> _parentChatIds = new();
    /// <summary>
    /// Replaced as a whole on each reload, so the managers' isBuildName callback reads one
    /// consistent set without taking the lock.
    /// </summary>
    private volatile HashSet<string> _buildNames = new();

    public BuildService(
        BuildSettingsService buildSettingsService,
        ConfigValidationService configValidationService,
        BuildSignalRService buildSignalRService,
        ChatBuildService chatBuildService,
        BuildParser buildParser,
        ProjectSettingsService projectSettingsService,
        IServiceProvider serviceProvider,
        ILoggerFactory loggerFactory)
    {
        _buildSettingsService = buildSettingsService;
        _configValidationService = configValidationService;
        _buildSignalRService = buildSignalRService;
        _chatBuildService = chatBuildService;
        _buildParser = buildParser;
        _serviceProvider = serviceProvider;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<BuildService>();
        _projectRoot = projectSettingsService.GetProjectRoot();
        // Loading here means managers and their path watchers exist as soon as the service is
        // constructed.
        ReloadBuildConfiguration();
    }

    public Dictionary<string, BuildManager> GetBuildManagers()
    {
        using (_lock.EnterScope())
        {
            // A copy lets callers iterate without holding the lock; the managers themselves are
            // shared.
            return new Dictionary<string, BuildManager>(_buildManagers);
        }
    }

    /// <summary>
    /// Parser files may appear or go at run time, so the list follows the current definitions.
    /// </summary>
    public Dictionary<string, ValidationBuildManager> GetValidationBuildManagers()
    {
        // Definitions are read before taking the lock. A cached manager whose definition
        // disappeared stays in the cache but is left out of the result.
        var definitions = ConfigValidationBuildProvider.GetAllDefinitions(_projectRoot);
        using (_lock.EnterScope())
        {
            var result = new Dictionary<string, ValidationBuildManager>(StringComparer.OrdinalIgnoreCase);
            foreach (var definition in definitions)
            {
                if (!_validationBuildManagers.TryGetValue(definition.BuildName, out var manager))
                {
                    manager = new ValidationBuildManager(
                        definition.BuildName,
                        definition.ConfigFileName,
                        _configValidationService,
                        _projectRoot,
                        OnValidationBuildStatusUpdated,
                        _loggerFactory.CreateLogger<ValidationBuildManager>());
                    _validationBuildManagers[definition.BuildName] = manager;
                }

                result[definition.BuildName] = manager;
            }

            return result;
        }
    }

    public Dictionary<string, BuildConfiguration> GetBuildConfigurations() =>
        GetBuildManagers().ToDictionary(kvp => kvp.Key, kvp => kvp.Value.GetBuildConfiguration());

    /// <summary>
    /// The live configuration of the build (it carries the chat of a running prompt build); null for an unknown name.
    /// </summary>
    public BuildConfiguration? GetBuildConfiguration(string name) =>
        GetBuildManagers().GetValueOrDefault(name)?.GetBuildConfiguration();

    public BuildManager? GetActiveBuild(string name) => GetBuildManagers().GetValueOrDefault(name);

    /// <summary>
    /// Runs the validation build of a config file now; names with no definition are ignored.
    /// </summary>
    public void TriggerValidationBuild(string name)
    {
        // A null or empty name, or one with no current definition, does nothing.
        if (string.IsNullOrEmpty(name) || !GetValidationBuildManagers().TryGetValue(name, out var manager))
        {
            _logger.LogDebug("No validation build for {Name}", name);
            return;
        }

        manager.TriggerValidation();
    }

    /// <summary>
    /// Manual rebuild: a running build is cancelled and started again.
    /// </summary>
    public void TriggerRebuildPublic(string name)
    {
        var manager = GetActiveBuild(name);
        if (manager == null)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            // Polls every 100 ms until RunAsync's finally clears IsRunning, for as long as the
            // cancelled run takes to end.
            if (manager.IsRunning)
            {
                manager.Stop();
                while (manager.IsRunning)
                    await Task.Delay(100);
            }

            // RunAsync can still skip if another trigger started the build between the wait and
            // this call.
            await RunBuildAsync(manager);
        });
    }

    /// <summary>
    /// Starts the build now (its delay has already passed); skipped while it runs.
    /// </summary>
    public void TriggerBuildPublic(string name)
    {
        var manager = GetActiveBuild(name);
        if (manager != null)
        {
            // Runs on the thread pool so the caller does not block; RunAsync skips it if the build
            // is already running.
            _ = Task.Run(() => RunBuildAsync(manager));
        }
    }

    public void SetBuildChatTranscriptPath(string name, string path)
    {
        using (_lock.EnterScope())
        {
            _chatTranscriptPaths[name] = path;
        }
    }

    public void SetBuildParentChatId(string name, int chatId)
    {
        using (_lock.EnterScope())
        {
            _parentChatIds[name] = chatId;
        }
    }

    /// <summary>
    /// Re-reads build.yml: new builds get a manager, removed ones are disposed, others take the new values.
    /// </summary>
    public void ReloadBuildConfiguration()
    {
        // The cache is cleared so build.yml is read from disk again.
        _buildSettingsService.ClearCache();
        var configurations = _buildSettingsService.GetBuildConfigurations();
        // Updated before managers are created, because a new manager classifies its watch entries
        // in its constructor.
        _buildNames = configurations.Keys.ToHashSet();
        using (_lock.EnterScope())
        {
            // Keys are copied with ToList because removing entries while enumerating the
            // dictionary would throw.
            foreach (var name in _buildManagers.Keys.Where(n => !configurations.ContainsKey(n)).ToList())
            {
                _buildManagers[name].Dispose();
                _buildManagers.Remove(name);
            }

            foreach (var (name, config) in configurations)
            {
                if (_buildManagers.TryGetValue(name, out var existing))
                {
                    // An existing manager keeps its running state; a run already in progress
                    // continues with the snapshot it took at its start.
                    existing.UpdateConfiguration(config);
                }
                else
                {
                    _buildManagers[name] = new BuildManager(
                        name,
                        config,
                        _projectRoot,
                        _buildParser,
                        _chatBuildService,
                        n => _buildNames.Contains(n),
                        OnBuildStatusUpdated,
                        _loggerFactory.CreateLogger<BuildManager>());
                }
            }
        }

        _logger.LogInformation("Build configuration loaded: {Count} build(s)", configurations.Count);
    }

    private async Task RunBuildAsync(BuildManager manager)
    {
        string? transcriptPath;
        int? parentChatId = null;
        using (_lock.EnterScope())
        {
            // Left null when no transcript was set; RunAsync turns that into an empty string for
            // chat builds.
            _chatTranscriptPaths.TryGetValue(manager.Name, out transcriptPath);
            if (_parentChatIds.TryGetValue(manager.Name, out var parent))
                parentChatId = parent;
        }

        await manager.RunAsync(transcriptPath, parentChatId);
    }

    private void OnBuildStatusUpdated(string name, BuildManager manager, string eventType)
    {
        // The hub notification is fire-and-forget; "buildStarted" goes only there.
        _ = _buildSignalRService.OnBuildStatusUpdated(name, manager, eventType);
        if (eventType == "buildStarted")
        {
            return;
        }

        // A finished build restarts deploys and starts builds that watch it.
        try
        {
            // Resolved on each call from the provider; if DeployService is not registered, the
            // result is null and no deploy is notified.
            var deployService = _serviceProvider.GetService<DeployService>();
            foreach (var deploy in deployService?.GetDeployManagers().Values.ToList() ?? new())
            {
                deploy.OnBuildCompleted(name, eventType);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to notify deploys of build {Name} completion", name);
        }

        // Dependents run after their own delay and are skipped if already waiting or running. For
        // example, build "web" watching "api" starts once "api" reports any final event, including
        // "buildFailed".
        foreach (var dependent in GetBuildManagers().Values.Where(m => m.GetParentBuildNames().Contains(name)))
        {
            _logger.LogInformation("Build {Name} finished, starting watching build {Dependent}", name, dependent.Name);
            dependent.TriggerAfterDelay();
        }
    }

    /// <summary>
    /// Validation builds have no per-build hub event; the refreshed build list is sent instead.
    /// </summary>
    private void OnValidationBuildStatusUpdated(string name, ValidationBuildManager manager, string eventType)
    {
        if (eventType != "buildStarted")
        {
            // Any final event rebroadcasts the whole build list.
            _ = _buildSignalRService.BroadcastBuildListAsync();
        }
    }

    public void Dispose()
    {
        // Disposing each manager stops its watchers and cancels its run.
        using (_lock.EnterScope())
        {
            foreach (var manager in _buildManagers.Values)
                manager.Dispose();
            _buildManagers.Clear();
        }
    }
}
