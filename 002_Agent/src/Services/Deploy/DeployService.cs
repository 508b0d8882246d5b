/*
 * Keeps one DeployMethod per deploy name, built from the typed configurations
 * DeploySettingsService returns. Only a DockerDeployConfiguration gets a manager (a
 * DockerDeployMethod); other types are logged and left out, so any call by that name throws
 * KeyNotFoundException. Reloading disposes managers whose names disappeared, rebuilds idle ones
 * and leaves running ones untouched. Status callbacks from the managers are forwarded to
 * DeploySignalRService when it can be resolved.
 */
using Agent.Services.Deploy.Configurations;
using Agent.Services.Deploy.Methods;

namespace Agent.Services.Deploy;

/// <summary>
/// Owns one <see cref="DeployMethod"/> per deploy.yml entry of this host's OS and routes start,
/// stop and restart to it; status changes go to the hub through <see cref="DeploySignalRService"/>.
/// Only the docker method has an implementation; other methods are listed but cannot be started.
/// </summary>
public class DeployService : IDisposable
{
    private readonly DeploySettingsService _deploySettingsService;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<DeployService> _logger;
    private readonly string _projectRoot;
    private readonly Lock _lock = new();
    /// <summary>
    /// Deploy name to manager. It is only read or changed under _lock.
    /// </summary>
    private readonly Dictionary<string, DeployMethod> _deployManagers = new();

    public DeployService(
        DeploySettingsService deploySettingsService,
        ProjectSettingsService projectSettingsService,
        IServiceProvider serviceProvider,
        ILoggerFactory loggerFactory)
    {
        _deploySettingsService = deploySettingsService;
        _serviceProvider = serviceProvider;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<DeployService>();
        _projectRoot = projectSettingsService.GetProjectRoot();
        // The first load runs in the constructor, so managers exist as soon as the service is
        // created.
        ReloadDeployConfiguration();
    }

    public Dictionary<string, DeployMethod> GetDeployManagers()
    {
        using (_lock.EnterScope())
        {
            // A copy is returned so callers can enumerate it without the lock while a reload
            // changes the dictionary.
            return new Dictionary<string, DeployMethod>(_deployManagers);
        }
    }

    public DeployMethod? GetActiveDeployment(string name) => GetDeployManagers().GetValueOrDefault(name);

    public DateTime? GetDeployTime(string name) => GetActiveDeployment(name)?.GetDeployTime();

    public DeployConfiguration GetDeployConfiguration(string name) => _deploySettingsService.GetDeployConfiguration(name);

    /// <summary>
    /// Start and stop run on the caller's thread, and their exceptions reach the caller.
    /// </summary>
    public void StartDeployPublic(string name) => GetManagerOrThrow(name).StartDeploy();

    public void StopDeployPublic(string name) => GetManagerOrThrow(name).StopDeploy();

    public void RestartDeployPublic(string name)
    {
        var manager = GetManagerOrThrow(name);
        // GetManagerOrThrow runs before the task, so an unknown name still throws to the caller.
        // The restart itself is fire-and-forget, and its failures are only logged.
        _ = Task.Run(() =>
        {
            try
            {
                manager.RestartDeploy();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Restart of deploy {DeployName} failed", name);
            }
        });
    }

    public void NotifyDeploysOfChatCompletion()
    {
        // Iterates a copy, so a reload during the loop does not affect it.
        foreach (var manager in GetDeployManagers().Values)
        {
            manager.OnChatCompleted();
        }
    }

    /// <summary>
    /// Re-reads deploy.yml. Idle deploys are rebuilt with the new values, running ones keep going
    /// until stopped, removed ones are stopped.
    /// </summary>
    public void ReloadDeployConfiguration()
    {
        // The cache is cleared first so the settings are read again rather than served from
        // memory.
        _deploySettingsService.ClearCache();
        Dictionary<string, DeployTypeConfiguration> configurations;
        try
        {
            configurations = _deploySettingsService.GetTypedDeployConfigurations();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load deploy configurations");
            // With an empty set, every existing manager counts as removed below and is disposed.
            configurations = new Dictionary<string, DeployTypeConfiguration>();
        }

        using (_lock.EnterScope())
        {
            // ToList materializes the names first, because the dictionary is modified inside the
            // loop.
            foreach (var name in _deployManagers.Keys.Where(n => !configurations.ContainsKey(n)).ToList())
            {
                _deployManagers[name].Dispose();
                _deployManagers.Remove(name);
            }

            foreach (var (name, config) in configurations)
            {
                if (_deployManagers.TryGetValue(name, out var existing))
                {
                    // A running deploy keeps its old configuration. The new values apply only at a
                    // reload after it has stopped.
                    if (existing.IsRunning)
                        continue;
                    existing.Dispose();
                    _deployManagers.Remove(name);
                }

                if (config is DockerDeployConfiguration docker)
                {
                    _deployManagers[name] = new DockerDeployMethod(name, docker, _projectRoot,
                        _loggerFactory.CreateLogger<DockerDeployMethod>(), OnDeployStatusUpdated,
                        _deploySettingsService, _serviceProvider);
                }
                else
                {
                    // No manager is stored, so a previous idle manager of this name is gone after
                    // the reload.
                    _logger.LogWarning("Deploy {DeployName}: method '{Type}' has no implementation", name, config.Type);
                }
            }
        }

        // The count includes entries that got no manager.
        _logger.LogInformation("Deploy configuration loaded: {Count} deploy(s)", configurations.Count);
    }

    private DeployMethod GetManagerOrThrow(string name) =>
        GetActiveDeployment(name) ?? throw new KeyNotFoundException($"Deploy '{name}' not found or its method cannot run");

    private void OnDeployStatusUpdated(string name, DeployMethod method, string eventType)
    {
        // Resolved on each call from the provider. If none is registered, the update is dropped.
        var signalR = _serviceProvider.GetService<DeploySignalRService>();
        if (signalR != null)
        {
            // The returned task is not awaited, so the manager's thread does not wait for the
            // broadcast.
            _ = signalR.OnDeployStatusUpdated(name, method, eventType);
        }
    }

    public void Dispose()
    {
        using (_lock.EnterScope())
        {
            foreach (var manager in _deployManagers.Values)
                manager.Dispose();
            _deployManagers.Clear();
        }
    }
}
