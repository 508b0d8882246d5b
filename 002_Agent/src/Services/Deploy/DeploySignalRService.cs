/*
 * Pushes deploy state to every connected SignalR client of SvelteChatHub, either for one
 * deployment as deployStatusUpdate or as the full list as deployListUpdate. Both paths share
 * CreateDeployDtoAsync, which builds one DeployDto from three sources: run state and output from a
 * DeployMethod, timing from DeployService, and type, URL and sound settings from
 * DeploySettingsService. Errors in either broadcast are logged and swallowed, so a failed send
 * does not propagate to the caller.
 */
using Agent.DTOs;
using Agent.Hubs;
using Agent.Services.Deploy.Configurations;
using Agent.Services.Deploy.Methods;
using Microsoft.AspNetCore.SignalR;

namespace Agent.Services.Deploy;

public class DeploySignalRService
{
    private readonly DeployService _deployService;
    private readonly DeploySettingsService _deploySettingsService;
    private readonly IHubContext<SvelteChatHub> _hubContext;
    private readonly ILogger<DeploySignalRService> _logger;
    private readonly IServiceProvider _serviceProvider;

    public DeploySignalRService(
        IHubContext<SvelteChatHub> hubContext,
        ILogger<DeploySignalRService> logger,
        IServiceProvider serviceProvider,
        DeployService deployService,
        DeploySettingsService deploySettingsService)
    {
        _hubContext = hubContext;
        _logger = logger;
        _serviceProvider = serviceProvider;
        _deployService = deployService;
        _deploySettingsService = deploySettingsService;
    }

    /// <summary>
    /// Called with the method instance whose state changed; eventType is passed to clients
    /// unchanged alongside the rebuilt DTO.
    /// </summary>
    public async Task OnDeployStatusUpdated(string deployName, DeployMethod deployMethod, string eventType)
    {
        try
        {
            _logger.LogDebug("Broadcasting deploy status update: {DeployName}, {EventType}",
                deployName, eventType);

            var deployDto = await CreateDeployDtoAsync(deployName, deployMethod);

            _logger.LogInformation("SignalR update for {DeployName}: Status={Status}, IsRunning={IsRunning}, URL={Url}, Type={Type}",
                deployDto.Name, deployDto.Status, deployDto.IsRunning, deployDto.Url, deployDto.Type);

            var updateDto = new DeployStatusUpdateDto
            {
                Deploy = deployDto,
                EventType = eventType
            };

            await _hubContext.Clients.All.SendAsync("deployStatusUpdate", updateDto);

            _logger.LogDebug("Deploy status update broadcasted successfully for {DeployName}", deployName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error broadcasting deploy status update for {DeployName}", deployName);
        }
    }

    private async Task<DeployDto> CreateDeployDtoAsync(string deployName, DeployMethod deployMethod)
    {
        // Fallback chain for the time: the deploy's own recorded time, else the last successful
        // parse of deploy.yml, else now; MinValue from the settings service means there has been
        // no parse yet.
        var lastDeployTime = _deployService.GetDeployTime(deployName) ??
                             (_deploySettingsService.GetLastParsingTime() != DateTime.MinValue
                                 ? _deploySettingsService.GetLastParsingTime()
                                 : DateTime.UtcNow);

        var config = _deployService.GetDeployConfiguration(deployName);
        _logger.LogDebug("CreateDeployDto for {DeployName}: Config exists={ConfigExists}, Config null={ConfigNull}",
            deployName, config != null, config == null);

        // Only one of StartTime and EndTime is set, chosen by IsRunning, and it is set to
        // lastDeployTime.
        var deployDto = new DeployDto
        {
            Name = deployName,
            Status = deployMethod.IsRunning ? "Running" : "Idle",
            IsRunning = deployMethod.IsRunning,
            LastTrigger = lastDeployTime,
            StartTime = deployMethod.IsRunning ? lastDeployTime : null,
            EndTime = !deployMethod.IsRunning ? lastDeployTime : null,
            Type = _deploySettingsService.GetDeployType(deployName),
            Url = GetDeployUrl(deployName, config),
            StartSound = config?.StartSound ?? "",
            EndSound = config?.EndSound ?? "",
            SoundVolume = config?.SoundVolume ?? 1.0
        };

        // Output is loaded only for stopped deployments, and loading it can change Status from
        // Idle to Stopped.
        if (!deployMethod.IsRunning)
        {
            await LoadDeployResultsAsync(deployDto, deployMethod);
        }

        deployDto.Issues = deployMethod.GetIssuesDto();

        if (deployDto.StartTime != null && deployDto.EndTime != null)
        {
            deployDto.Duration = (long?)(deployDto.EndTime.Value - deployDto.StartTime.Value).TotalMilliseconds;
        }

        return deployDto;
    }

    /// <summary>
    /// IsRunning is false on this path, so Status becomes Stopped when there is saved output and
    /// Idle when there is none; a read failure leaves Status as the caller set it.
    /// </summary>
    private async Task LoadDeployResultsAsync(DeployDto deployDto, DeployMethod deployMethod)
    {
        try
        {
            deployDto.Output = await deployMethod.GetCurrentOutputFromFileAsync();

            if (!string.IsNullOrEmpty(deployDto.Output))
            {
                deployDto.Status = deployDto.IsRunning ? "Running" : "Stopped";
            }
            else
            {
                deployDto.Status = deployDto.IsRunning ? "Running" : "Idle";
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error loading deploy results for {DeployName}", deployDto.Name);
        }
    }

    /// <summary>
    /// Debug deployments use the configured URL as it is, docker deployments build one from the
    /// typed config's host and port mappings, and every other case returns an empty string.
    /// </summary>
    private string GetDeployUrl(string deployName, DeployConfiguration deployConfig)
    {
        if (deployConfig == null)
        {
            _logger.LogDebug("Deploy config is null for {DeployName}, returning empty URL", deployName);
            return string.Empty;
        }

        var deployType = _deploySettingsService.GetDeployType(deployName);
        _logger.LogDebug("Getting URL for {DeployName}, type: {DeployType}, config URL: {ConfigUrl}",
            deployName, deployType, deployConfig.Url);

        switch (deployType.ToLowerInvariant())
        {
            case "debug":
                var debugUrl = deployConfig.Url ?? string.Empty;
                _logger.LogDebug("Debug deploy {DeployName} URL: {Url}", deployName, debugUrl);
                return debugUrl;

            case "docker":
                // Requires a typed docker configuration with a non-empty host and at least one
                // port mapping.
                if (_deploySettingsService.GetTypedDeployConfiguration(deployName) is DockerDeployConfiguration dockerWithPorts &&
                    !string.IsNullOrEmpty(dockerWithPorts.Host) &&
                    dockerWithPorts.PortMappings?.Count > 0)
                {
                    var firstPort = dockerWithPorts.PortMappings.FirstOrDefault(kvp =>
                        kvp.Key.Contains("80") || kvp.Key.Contains("http") || kvp.Key.Contains("web"));

                    // When no key matches, FirstOrDefault returns a default pair whose Value is
                    // null, and this test catches that case.
                    if (firstPort.Value != null!)
                    {
                        var host = dockerWithPorts.Host!.Trim();

                        if (!host.StartsWith("http://") && !host.StartsWith("https://"))
                        {
                            host = "http://" + host;
                        }

                        host = host.TrimEnd('/');
                        var dockerUrl = $"{host}:{firstPort.Value}";
                        _logger.LogDebug("Docker deploy {DeployName} URL: {Url}", deployName, dockerUrl);
                        return dockerUrl;
                    }
                }

                break;
        }

        _logger.LogDebug("No URL configured for {DeployName} of type {DeployType}", deployName, deployType);
        return string.Empty;
    }

    public async Task BroadcastDeployListAsync()
    {
        try
        {
            _logger.LogDebug("Broadcasting deploy list");

            var deployments = new List<DeployDto>();

            // Services are resolved at call time; without DeployService nothing is broadcast,
            // while a missing settings service only costs the ordering and the parsing-error
            // fields.
            var deployService = _serviceProvider.GetService<DeployService>();
            var deploySettingsService = _serviceProvider.GetService<DeploySettingsService>();

            if (deployService is null)
            {
                _logger.LogWarning("DeployService not found in service provider");
                return;
            }

            var deployManagers = deployService.GetDeployManagers();

            // Order follows the deploy.yml keys when they are available, and names with no entry
            // in the manager map are skipped.
            var deployOrder = deploySettingsService?.GetDeployOrder() ?? deployManagers.Keys.ToList();

            foreach (var deployName in deployOrder)
            {
                if (deployManagers.TryGetValue(deployName, out var deployMethod))
                {
                    var deployDto = await CreateDeployDtoAsync(deployName, deployMethod);
                    deployments.Add(deployDto);
                }
            }

            // The counts cover only the included deployments, and the parsing error and its time
            // are sent only while an error is stored, null otherwise.
            var result = new DeployListDto
            {
                Deploys = deployments,
                TotalCount = deployments.Count,
                RunningCount = deployments.Count(d => d.IsRunning),
                ParsingError = deploySettingsService?.HasParsingError() == true ? deploySettingsService.GetParsingError() : null,
                ParsingErrorTime = deploySettingsService?.HasParsingError() == true
                    ? deploySettingsService.GetParsingErrorTime()
                    : null
            };

            _logger.LogInformation("Broadcasting deployListUpdate with {Count} deploys, HasParsingError: {HasError}",
                result.TotalCount, result.ParsingError != null);
            await _hubContext.Clients.All.SendAsync("deployListUpdate", result);

            _logger.LogDebug("Deploy list broadcasted successfully: {Count} deploys", result.TotalCount);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error broadcasting deploy list");
        }
    }
}
