/*
 * An authorized HTTP API over the build service reports build status, triggers builds, serves
 * stored build output and asks the SignalR build service to broadcast the build list. Status is
 * built fresh on each request: validation build managers first, then configured builds, each
 * turned into a BuildDto whose results come from "<name>.errors.txt", "<name>.warnings.txt" and
 * "<name>.output.txt" in a folder resolved once in the constructor. If a stored output file
 * contains one of the build's configured stop strings, both the output endpoint and status loading
 * delete it and report empty output. Endpoint exceptions are logged and returned as 500 with the
 * exception message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Agent.Services.Build;
using Agent.DTOs;
using Agent.Services;

namespace Agent.Controllers;

/// <summary>
/// The class-level Authorize attribute applies to every action below, and the routes sit under
/// api/Build.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public class BuildController : ControllerBase
{
    private readonly BuildService _buildService;
    private readonly ILogger<BuildController> _logger;
    /// <summary>
    /// The folder that holds the per-build result files; every result path in this controller is
    /// combined from it and a build name.
    /// </summary>
    private readonly string _buildOutputDir;

    public BuildController(BuildService buildService, ILogger<BuildController> logger, ProjectSettingsService projectSettingsService)
    {
        _buildService = buildService;
        _logger = logger;
        // Computed once when the controller is constructed, from the project root reported by the
        // settings service.
        _buildOutputDir = BrandService.GetConfigFilePath(projectSettingsService.GetProjectRoot(), "build");
    }
    
    /// <summary>
    /// Gets the current status and last results of all builds.
    /// </summary>
    [HttpGet("status")]
    public async Task<IActionResult> GetBuildStatus()
    {
        try
        {
            _logger.LogDebug("BuildController.GetBuildStatus called");
            
            // Get all build managers and their current status
            var buildDtos = await GetBuildDtosAsync();
            
            // RunningCount counts the DTOs whose IsRunning flag is set; for example, three builds
            // with one running give TotalCount 3 and RunningCount 1.
            var result = new BuildListDto
            {
                Builds = buildDtos,
                TotalCount = buildDtos.Count,
                RunningCount = buildDtos.Count(b => b.IsRunning)
            };
            
            _logger.LogDebug("Build status retrieved successfully: {Count} builds, {Running} running", result.TotalCount, result.RunningCount);
            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting build status in BuildController");
            return StatusCode(500, new { error = ex.Message });
        }
    }
    
    /// <summary>
    /// Gets the status of a specific build by name.
    /// </summary>
    [HttpGet("status/{buildName}")]
    public async Task<IActionResult> GetBuildStatusByName(string buildName)
    {
        try
        {
            // A null result means either that the name has no build configuration or that building
            // the DTO threw; both become 404. Validation builds are not looked up separately here,
            // so one resolves only if it also has a configuration.
            var buildDto = await GetBuildDtoAsync(buildName);
            if (buildDto == null)
            {
                return NotFound(new { error = Extensions.Translate("Build '{name}' not found", null, new Dictionary<string, string> { { "name", buildName } }) });
            }
            
            return Ok(buildDto);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting build status for {BuildName}", buildName);
            return StatusCode(500, new { error = ex.Message });
        }
    }
    
    /// <summary>
    /// Triggers a specific build manually.
    /// </summary>
    [HttpPost("trigger/{buildName}")]
    public IActionResult TriggerBuild(string buildName, [FromQuery] string? chatId = null)
    {
        try
        {
            _logger.LogInformation("Triggering build {BuildName} via API (chatId: {ChatId})", buildName, chatId);
            
            // If chatId is provided, set up the transcript path for the build
            if (!string.IsNullOrEmpty(chatId))
            {
                // The transcript path and parent chat id are stored against the name before the
                // existence check further down, so they are recorded even when the request ends in
                // 404.
                string transcriptPath = GetChatTranscriptPath(chatId);
                _buildService.SetBuildChatTranscriptPath(buildName, transcriptPath);
                
                // Also set the parent chat ID for the build
                if (int.TryParse(chatId, out int chatIdInt))
                {
                    // The parent id is set only when chatId parses as an integer; a value like
                    // "abc" still sets the transcript path but no parent id.
                    _buildService.SetBuildParentChatId(buildName, chatIdInt);
                }
            }
            
            var buildManagers = _buildService.GetBuildManagers();
            var validationBuildManagers = _buildService.GetValidationBuildManagers();
            
            // Validation managers are checked first, so a name present in both dictionaries is
            // triggered as a validation build.
            if (validationBuildManagers.ContainsKey(buildName))
            {
                // For validation builds, trigger auto-fix
                _buildService.TriggerValidationBuild(buildName);
            }
            else if (buildManagers.ContainsKey(buildName))
            {
                // For regular builds, trigger manual rebuild
                _buildService.TriggerRebuildPublic(buildName);
            }
            else
            {
                return NotFound(new { error = Extensions.Translate("Build '{name}' not found", null, new Dictionary<string, string> { { "name", buildName } }) });
            }
            
            return Ok(new { message = Extensions.Translate("Build '{name}' triggered successfully", null, new Dictionary<string, string> { { "name", buildName } }) });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error triggering build {BuildName}", buildName);
            return StatusCode(500, new { error = ex.Message });
        }
    }
    
    /// <summary>
    /// Gets the output file content for a specific build (which includes errors and warnings).
    /// </summary>
    [HttpGet("output/{buildName}")]
    public async Task<IActionResult> GetBuildOutput(string buildName)
    {
        try
        {
            // The build name goes straight into the file name, so a name like "../other" would
            // resolve to a file outside the folder; the containment check below turns such paths
            // into 404.
            var outputFile = Path.Combine(_buildOutputDir, $"{buildName}.output.txt");
            
            if (!IsInsideBuildOutputDir(outputFile) || !System.IO.File.Exists(outputFile))
            {
                return NotFound(new { error = Extensions.Translate("Output file for build '{name}' not found", null, new Dictionary<string, string> { { "name", buildName } }) });
            }
            
            var content = await System.IO.File.ReadAllTextAsync(outputFile, System.Text.Encoding.UTF8);
            
            // Check if output contains any stop strings
            if (ContainsStopString(buildName, content))
            {
                // Delete the file and return empty content
                System.IO.File.Delete(outputFile);
                _logger.LogInformation("Deleted output file for {BuildName} as it contains stop string", buildName);
                // Returning empty content instead of 404 hides the stopped output for this
                // request; because the file is deleted, the next request for the same build gets
                // 404.
                return Ok(new { content = "" });
            }

            return Ok(new { content = content });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting build output for {BuildName}", buildName);
            return StatusCode(500, new { error = ex.Message });
        }
    }
    
    /// <summary>
    /// Manually triggers a broadcast of build information to all connected clients.
    /// </summary>
    [HttpPost("broadcast")]
    public async Task<IActionResult> BroadcastBuildList()
    {
        try
        {
            // Resolved from the request's container at call time; if the service is not
            // registered, GetRequiredService throws and the catch below returns 500.
            var signalRService = HttpContext.RequestServices.GetRequiredService<BuildSignalRService>();
            await signalRService.BroadcastBuildListAsync();
            
            return Ok(new { message = Extensions.Translate("Build list broadcasted successfully", null, null) });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error broadcasting build list");
            return StatusCode(500, new { error = ex.Message });
        }
    }
    
    // Private helper methods for building DTOs
    
    private async Task<List<BuildDto>> GetBuildDtosAsync()
    {
        // Validation builds are added before configured builds, each group in the enumeration
        // order of its dictionary.
        var builds = new List<BuildDto>();
        
        // Get validation builds
        var validationBuildManagers = _buildService.GetValidationBuildManagers();
        foreach (var kvp in validationBuildManagers)
        {
            // Validation DTOs get fixed Display and Autofix values and never get StartTime,
            // EndTime or ChatId.
            var validationBuild = new BuildDto
            {
                Name = kvp.Key,
                Status = kvp.Value.IsRunning ? "Running" : "Idle",
                IsRunning = kvp.Value.IsRunning,
                LastTrigger = kvp.Value.LastTrigger,
                Display = "warnings", // Validation builds always show warnings
                Autofix = "never" // Validation builds don't support autofix
            };
            
            // Load validation-specific results if available
            if (!kvp.Value.IsRunning)
            {
                // Results are loaded only when idle, so a running build shows "Running" with no
                // errors or warnings; when loaded, the file-based status replaces "Idle".
                await LoadBuildResultsAsync(validationBuild);
            }
            
            builds.Add(validationBuild);
        }

        
        // Get regular builds from configurations
        var buildConfigs = _buildService.GetBuildConfigurations();
        foreach (var kvp in buildConfigs)
        {
            // DTOs that come back null, because the configuration vanished or construction threw,
            // are skipped without an entry in the list.
            var build = await GetBuildDtoAsync(kvp.Key);
            if (build != null)
            {
                builds.Add(build);
            }
        }
        
        return builds;
    }
    
    /// <summary>
    /// Returns null when the name has no configuration or any step throws, so callers treat both
    /// cases the same way.
    /// </summary>
    private async Task<BuildDto?> GetBuildDtoAsync(string buildName)
    {
        try
        {
            var buildInfo = _buildService.GetActiveBuild(buildName);
            var buildConfig = _buildService.GetBuildConfiguration(buildName);
            
            if (buildConfig == null)
            {
                return null;
            }
            
            // The single LastTrigger timestamp serves as StartTime while running and as EndTime
            // once stopped; with no active build info, LastTrigger is DateTime.MinValue and both
            // times stay null.
            var buildDto = new BuildDto
            {
                Name = buildName,
                Status = buildInfo?.IsRunning == true ? "Running" : "Idle",
                IsRunning = buildInfo?.IsRunning ?? false,
                LastTrigger = buildInfo?.LastTrigger ?? DateTime.MinValue,
                StartTime = buildInfo?.IsRunning == true ? buildInfo.LastTrigger : null,
                EndTime = buildInfo?.IsRunning == false ? buildInfo.LastTrigger : null,
                // Only populate ChatId if the build is actually running
                ChatId = buildInfo?.IsRunning == true && buildConfig.IsChatBuild ? buildConfig.ChatId : null,
                Display = buildConfig.Display ?? "always", // Default to always if not set
                Autofix = buildConfig.Autofix ?? "always" // Default to always if not set
            };
            
            // Load build results from files
            if (buildInfo?.IsRunning == false || buildInfo == null)
            {
                // Results load both for finished builds and for builds with no active info, such
                // as ones not run since startup, so leftover files still set the status.
                await LoadBuildResultsAsync(buildDto);
            }
            
            // Calculate duration if both start and end times are available
            if (buildDto.StartTime.HasValue && buildDto.EndTime.HasValue)
            {
                buildDto.Duration = (long)(buildDto.EndTime.Value - buildDto.StartTime.Value).TotalMilliseconds;
            }
            
            return buildDto;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating BuildDto for {BuildName}", buildName);
            return null;
        }
    }
    
    private async Task LoadBuildResultsAsync(BuildDto buildDto)
    {
        try
        {
            // All three files share the build name as prefix, e.g. "api.errors.txt",
            // "api.warnings.txt" and "api.output.txt" for a build named "api".
            var errorsFile = Path.Combine(_buildOutputDir, $"{buildDto.Name}.errors.txt");
            var warningsFile = Path.Combine(_buildOutputDir, $"{buildDto.Name}.warnings.txt");
            var outputFile = Path.Combine(_buildOutputDir, $"{buildDto.Name}.output.txt");
            
            if (System.IO.File.Exists(errorsFile))
            {
                var errorsContent = await System.IO.File.ReadAllTextAsync(errorsFile);
                // A leading "N errors" header is split off: "3 errors\nA\nB\nC" gives ErrorCount 3
                // and Errors "A\nB\nC". Because splitting is on '\n' only, CRLF files keep '\r' on
                // the body lines, while the header still matches because it is trimmed.
                var errorLines = errorsContent.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                if (errorLines.Length > 0)
                {
                    var firstLine = errorLines[0].Trim();
                    if (firstLine.EndsWith(" errors"))
                    {
                        // A header like "some errors" still ends with " errors", so it is stripped
                        // even though the count stays unparsed and ErrorCount keeps its prior
                        // value.
                        if (int.TryParse(firstLine.Replace(" errors", ""), out int count))
                        {
                            buildDto.ErrorCount = count;
                        }
                        buildDto.Errors = string.Join('\n', errorLines.Skip(1));
                    }
                    else
                    {
                        // Without a recognised header the whole file is kept as-is, blank lines
                        // included.
                        buildDto.Errors = errorsContent;
                    }
                }
                else
                {
                    // A file holding only newlines splits into no entries and counts as no errors.
                    buildDto.Errors = string.Empty;
                }
            }
            
            if (System.IO.File.Exists(warningsFile))
            {
                var warningsContent = await System.IO.File.ReadAllTextAsync(warningsFile);
                // The warnings file follows the same format and header rules as the errors file.
                var warningLines = warningsContent.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                if (warningLines.Length > 0)
                {
                    var firstLine = warningLines[0].Trim();
                    if (firstLine.EndsWith(" warnings"))
                    {
                        if (int.TryParse(firstLine.Replace(" warnings", ""), out int count))
                        {
                            buildDto.WarningCount = count;
                        }
                        buildDto.Warnings = string.Join('\n', warningLines.Skip(1));
                    }
                    else
                    {
                        buildDto.Warnings = warningsContent;
                    }
                }
                else
                {
                    buildDto.Warnings = string.Empty;
                }
            }
            
            if (System.IO.File.Exists(outputFile))
            {
                var outputContent = await System.IO.File.ReadAllTextAsync(outputFile);
                
                // Check if output contains any stop strings
                if (ContainsStopString(buildDto.Name, outputContent))
                {
                    System.IO.File.Delete(outputFile);
                    _logger.LogDebug("Deleted output file for {BuildName} as it contains stop string", buildDto.Name);
                    buildDto.Output = "";
                }
                else
                {
                    buildDto.Output = outputContent;
                }
            }
            
            // Determine status based on results
            if (buildDto.ErrorCount > 0 || !string.IsNullOrEmpty(buildDto.Errors))
            {
                buildDto.Status = "Failed";
            }
            else if (buildDto.WarningCount > 0 || !string.IsNullOrEmpty(buildDto.Warnings))
            {
                buildDto.Status = "Warning";
            }
            else if (!string.IsNullOrEmpty(buildDto.Output))
            {
                buildDto.Status = "Success";
            }
            else
            {
                buildDto.Status = "Idle";
            }
        }
        catch (Exception ex)
        {
            // A failure part way through leaves the DTO with whatever was already filled in and
            // its earlier status, and the build still appears in the result.
            _logger.LogWarning(ex, "Error loading build results for {BuildName}", buildDto.Name);
        }
    }

    /// <summary>
    /// Checks whether a path resolves to a location inside the build output directory.
    /// </summary>
    private bool IsInsideBuildOutputDir(string path)
    {
        // An empty folder setting falls back to the current working directory, so the check still
        // has a base to compare against.
        var baseDir = Path.GetFullPath(string.IsNullOrEmpty(_buildOutputDir) ? "." : _buildOutputDir);
        var relative = Path.GetRelativePath(baseDir, Path.GetFullPath(path));
        // Outside paths give ".." or a "../" prefix, while "a.output.txt" stays inside. A path on
        // another Windows drive gives a rooted result and is rejected. A file named
        // "..x.output.txt" passes because no separator follows the dots.
        return relative != ".."
            && !relative.StartsWith(".." + Path.DirectorySeparatorChar)
            && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar)
            && !Path.IsPathRooted(relative);
    }

    /// <summary>
    /// Checks if the build output contains any of the configured stop strings.
    /// </summary>
    private bool ContainsStopString(string buildName, string content)
    {
        var config = _buildService.GetBuildConfiguration(buildName);
        // Builds without a configuration or without stop strings never match, so their output is
        // never deleted.
        if (config?.StopStrings == null || !config.StopStrings.Any())
            return false;
        
        // Matching is a case-sensitive ordinal substring test against the whole file text.
        return config.StopStrings.Any(stopString => content.Contains(stopString));
    }

    /// <summary>
    /// Gets the transcript file path for a chat.
    /// </summary>
    private string GetChatTranscriptPath(string chatId)
    {
        // Use ChatService to get the chat markdown path
        var chatService = HttpContext.RequestServices.GetService<ChatService>();
        // GetService returns null when ChatService is not registered, and a non-numeric chatId
        // also skips it; both cases use the fallback path below.
        if (chatService != null)
        {
            // Try to get the chat ID as an integer
            if (int.TryParse(chatId, out int chatIdInt))
            {
                return chatService.GetChatMarkdownPath(chatIdInt);
            }
        }
        
        // Fallback: construct the path manually
        // Pattern: transcriptsRoot/chatId.md
        var transcriptsDirectory = ChatService.GetTranscriptsRoot();
        // Path.GetFileName drops any directory part of the id, so "../../x" becomes "x.md" inside
        // the transcripts root.
        var transcriptFile = $"{Path.GetFileName(chatId)}.md";
        return Path.Combine(transcriptsDirectory, transcriptFile);
    }
}
