/*
 * Exposes an authorized HTTP API under api/Deploy that reports on and controls named deploy
 * configurations. Status endpoints build DeployDto objects by merging typed configuration, OS and
 * parse-error state from DeploySettingsService with running state, timing and per-name manager
 * objects from DeployService. The list endpoint keeps only configurations whose OS matches the
 * host. Start, stop and restart hand straight off to DeployService. The output endpoint chooses
 * between a live buffer and a saved file, and each public endpoint turns an escaped exception into
 * a 500 response carrying the exception message.
 */
using Agent.Services.Deploy;
using Agent.Services.Deploy.Methods;
using Agent.Services.Deploy.Configurations;
using Agent.DTOs;
using Agent.Hubs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Agent.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class DeployController : ControllerBase
{
    /// <summary>
    /// Source of active deployments, per-name manager objects, recorded deploy times and the start,
    /// stop and restart operations.
    /// </summary>
    private readonly DeployService _deployService;
    /// <summary>
    /// Source of parsed deploy configurations, each deploy's OS, and the state of the last parse,
    /// including any parse error and its time.
    /// </summary>
    private readonly DeploySettingsService _deploySettingsService;
    private readonly Services.ProjectSettingsService _projectSettingsService;
    private readonly ILogger<DeployController> _logger;

    public DeployController(
        DeployService deployService,
        IHubContext<SvelteChatHub> hubContext,
        ILogger<DeployController> logger,
        Services.ProjectSettingsService projectSettingsService,
        DeploySettingsService deploySettingsService)
    {
        _deployService = deployService;
        _logger = logger;
        _deploySettingsService = deploySettingsService;
        _projectSettingsService = projectSettingsService;
    }

    /// <summary>
    /// Get status of all deploy configurations
    /// </summary>
    [HttpGet("status")]
    public async Task<IActionResult> GetDeployStatus()
    {
        try
        {
            _logger.LogDebug("DeployController.GetDeployStatus called");
            
            var deployments = await GetDeployDtosAsync();
            
            // Get any parsing errors
            var parsingError = _deploySettingsService.HasParsingError() 
                ? _deploySettingsService.GetParsingError() 
                : null;
            
            // TotalCount and RunningCount come from the already filtered list, so they count only
            // deploys for the host OS. ParsingError and ParsingErrorTime are both null when the
            // settings service reports no parse error.
            var response = new DeployListDto
            {
                Deploys = deployments,
                TotalCount = deployments.Count,
                RunningCount = deployments.Count(d => d.IsRunning),
                ParsingError = parsingError,
                ParsingErrorTime = _deploySettingsService.HasParsingError() 
                    ? _deploySettingsService.GetParsingErrorTime() 
                    : null
            };
            
            _logger.LogDebug("Deploy status retrieved successfully: {Count} deploys, {Running} running, HasParsingError: {HasError}", 
                response.TotalCount, response.RunningCount, response.ParsingError != null);
            
            return Ok(response);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting deploy status in DeployController");
            // The raw exception message goes back to the caller in the error field, alongside the
            // logged exception.
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Get status of specific deploy configuration
    /// </summary>
    [HttpGet("status/{deployName}")]
    public async Task<IActionResult> GetDeployStatusByName(string deployName)
    {
        try
        {
            var deployment = await GetDeployDtoAsync(deployName);
            
            // GetDeployDtoAsync also returns null when building the DTO throws, so such a failure
            // is answered as 404 here rather than 500.
            if (deployment == null)
            {
                return NotFound(new { error = Extensions.Translate("Deploy '{name}' not found", null, new Dictionary<string, string> { ["name"] = deployName }) });
            }
            
            return Ok(deployment);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting deploy status for {DeployName}", deployName);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Start specific deploy
    /// </summary>
    [HttpPost("start/{deployName}")]
    public IActionResult StartDeploy(string deployName)
    {
        try
        {
            _logger.LogInformation("Starting deploy {DeployName} via API", deployName);
            
            // The success message is sent whenever this call returns without throwing; the
            // response does not check whether the deploy actually reached a running state.
            _deployService.StartDeployPublic(deployName);
            
            return Ok(new { message = Extensions.Translate("Deploy '{deployName}' started successfully", null, new Dictionary<string, string> { ["deployName"] = deployName }) });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error starting deploy {DeployName}", deployName);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Stop specific deploy
    /// </summary>
    [HttpPost("stop/{deployName}")]
    public IActionResult StopDeploy(string deployName)
    {
        try
        {
            _logger.LogInformation("Stopping deploy {DeployName} via API", deployName);
            
            _deployService.StopDeployPublic(deployName);
            
            return Ok(new { message = Extensions.Translate("Deploy '{deployName}' stopped successfully", null, new Dictionary<string, string> { ["deployName"] = deployName }) });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error stopping deploy {DeployName}", deployName);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Restart specific deploy
    /// </summary>
    [HttpPost("restart/{deployName}")]
    public IActionResult RestartDeploy(string deployName)
    {
        try
        {
            _logger.LogInformation("Restarting deploy {DeployName} via API", deployName);
            
            _deployService.RestartDeployPublic(deployName);
            
            return Ok(new { message = Extensions.Translate("Deploy '{deployName}' restarted successfully", null, new Dictionary<string, string> { ["deployName"] = deployName }) });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error restarting deploy {DeployName}", deployName);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Get deploy output
    /// </summary>
    [HttpGet("output/{deployName}")]
    public async Task<IActionResult> GetDeployOutput(string deployName)
    {
        try
        {
            var managers = _deployService.GetDeployManagers();
            // The managers are looked up by deploy name, so a configured deploy without a manager
            // entry is answered as 404 here.
            if (managers.TryGetValue(deployName, out var deployMethod))
            {
                var issues = deployMethod.GetIssuesDto();
                
                // If deploy is running, return current output buffer
                if (deployMethod.IsRunning)
                {
                    // While running, the in-memory buffer is returned rather than the file, so the
                    // caller sees output that may not be written to disk yet.
                    var output = deployMethod.CurrentOutput;
                    return Ok(new { output, issues });
                }

                // If deploy is not running, try to read latest output file
                var fileOutput = await deployMethod.GetCurrentOutputFromFileAsync();
                // For a stopped deploy, the response carries whatever the manager reads from its
                // latest output file, together with the issue list.
                return Ok(new { output = fileOutput, issues });
            }

            return NotFound(new { error = Extensions.Translate("Deploy '{name}' not found", null, new Dictionary<string, string> { ["name"] = deployName }) });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting deploy output for {DeployName}", deployName);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Broadcast deploy list to all clients
    /// </summary>
    [HttpPost("broadcast")]
    public async Task<IActionResult> BroadcastDeployList()
    {
        try
        {
            // The SignalR service is resolved from the request's service provider at call time
            // rather than injected through the constructor.
            var signalRService = HttpContext.RequestServices.GetRequiredService<DeploySignalRService>();
            await signalRService.BroadcastDeployListAsync();
            
            return Ok(new { message = Extensions.Translate("Deploy list broadcasted successfully", null, null) });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error broadcasting deploy list");
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Get deploy parser rules
    /// </summary>
    [HttpGet("parser")]
    public IActionResult GetDeployParserRules()
    {
        try
        {
            var projectRoot = _projectSettingsService.GetProjectRoot();
            // The rules file path comes from the project root and the "deploy.parser" name. Its
            // contents are returned unparsed as a yaml string, and a missing file gives a bodiless
            // 404.
            var parserPath = Services.BrandService.GetConfigFilePath(projectRoot, "deploy.parser");

            if (!System.IO.File.Exists(parserPath))
            {
                return NotFound();
            }

            var yaml = System.IO.File.ReadAllText(parserPath);
            return Ok(new { yaml });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reading deploy parser rules");
            return StatusCode(500, new { error = ex.Message });
        }
    }

    
    
    /// <summary>
    /// Get all deploy configurations as DTO list
    /// </summary>
    private async Task<List<DeployDto>> GetDeployDtosAsync()
    {
        var deployments = new List<DeployDto>();
        var deploySettings = _deploySettingsService.GetDeploySettings();
        
        // Only Win32NT maps to "windows"; every other platform value, including macOS, is treated
        // as "linux".
        var currentOs = Environment.OSVersion.Platform == PlatformID.Win32NT ? "windows" : "linux";
        
        foreach (var (name, config) in deploySettings.Deploy)
        {
            // A configuration with no Os counts as linux, and the comparison ignores case. For
            // example, Os "Windows" on a Windows host becomes "windows" and passes.
            var os = config.Os?.ToLowerInvariant() ?? "linux";
            if (os != currentOs)
                continue;
                
            var deployment = await GetDeployDtoAsync(name);
            // The built DTO takes its Os from GetDeployOs rather than config.Os, so both values
            // must match the host for the deploy to be listed. Deploys whose DTO could not be
            // built are dropped silently.
            if (deployment != null && deployment.Os == currentOs)
            {
                deployments.Add(deployment);
            }
        }
        
        return deployments;
    }

    /// <summary>
    /// Get deploy configuration as DTO
    /// </summary>
    private async Task<DeployDto?> GetDeployDtoAsync(string deployName)
    {
        try
        {
            // Running state comes from the active deployment, if any. The configuration lookup
            // decides existence: a name with no typed configuration yields null even if an active
            // deployment exists.
            var activeDeployment = _deployService.GetActiveDeployment(deployName);
            var deployConfig = _deploySettingsService.GetTypedDeployConfiguration(deployName);
            if (deployConfig == null) return null;
            var debugConfig = deployConfig as DebugDeployConfiguration;
            // Fallback order: the time DeployService recorded for this deploy, then the last
            // settings parse time if one was ever set (anything but DateTime.MinValue), and
            // finally the current UTC time.
            var deployTime = _deployService.GetDeployTime(deployName) ?? 
                           (_deploySettingsService.GetLastParsingTime() != DateTime.MinValue ? 
                            _deploySettingsService.GetLastParsingTime() : DateTime.UtcNow);
            
            // StartTime is filled only when an active deployment is running, and EndTime only when
            // an active deployment exists but is not running. With no active deployment both stay
            // null. The Status set here is provisional, because LoadDeployResultsAsync recomputes
            // it, and Url is filled only for debug-type configurations.
            var deployment = new DeployDto
            {
                Name = deployName,
                Status = activeDeployment?.IsRunning == true ? "Running" : "Idle",
                IsRunning = activeDeployment?.IsRunning ?? false,
                LastTrigger = deployTime,
                StartTime = activeDeployment?.IsRunning == true ? deployTime : null,
                EndTime = activeDeployment?.IsRunning == false ? deployTime : null,
                Type = deployConfig.Type,
                Os = _deploySettingsService.GetDeployOs(deployName) ?? "linux",
                Url = debugConfig?.Url ?? string.Empty
            };

            // Include deploy output and status from result (only for currently active deploys)
            await LoadDeployResultsAsync(deployment);
            
            // Include issues from deploy method if available (only in-memory data)
            var managers = _deployService.GetDeployManagers();
            // Issues are attached only when a manager exists for this name; otherwise the DTO
            // keeps its default value.
            if (managers.TryGetValue(deployName, out var deployMethod))
            {
                deployment.Issues = deployMethod.GetIssuesDto();
            }

            // Calculate duration if both start and end times exist
            if (deployment.StartTime.HasValue && deployment.EndTime.HasValue)
            {
                // Duration is in whole milliseconds. For example, a start at 10:00:00.000 and an
                // end at 10:00:02.500 give 2500.
                deployment.Duration = (long)(deployment.EndTime.Value - deployment.StartTime.Value).TotalMilliseconds;
            }

            return deployment;
        }
        catch (Exception ex)
        {
            // Any failure while assembling the DTO is logged and mapped to null, which callers
            // treat as not found or skip.
            _logger.LogError(ex, "Error creating DeployDto for {DeployName}", deployName);
            return null;
        }
    }

    /// <summary>
    /// Load deploy results into DeployDto - only for currently active deploys
    /// </summary>
    private async Task LoadDeployResultsAsync(DeployDto deployDto)
    {
        try
        {
            // Only load from file for currently active deploys - historical data is cleaned up
            var managers = _deployService.GetDeployManagers();
            // Output is read from the manager's file for every deploy that has a manager, running
            // or not. The final status then follows this rule: running gives "Running", not
            // running with non-empty output gives "Stopped", and everything else gives "Idle".
            if (managers.TryGetValue(deployDto.Name, out var deployMethod))
            {
                deployDto.Output = await deployMethod.GetCurrentOutputFromFileAsync();
            }
            
            // Determine status based on whether deploy is running or has any data
            deployDto.Status = deployDto.IsRunning ? "Running" : 
                              (!string.IsNullOrEmpty(deployDto.Output) ? "Stopped" : "Idle");
        }
        catch (Exception ex)
        {
            // A failure here is logged only as a warning, and the DTO keeps the Status set by the
            // caller with Output unchanged, so the status endpoints still succeed.
            _logger.LogWarning(ex, "Error loading deploy results for {DeployName}", deployDto.Name);
        }
    }
}
