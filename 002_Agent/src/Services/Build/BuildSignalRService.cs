/*
 * Pushes build state to every connected SignalR client, either as a single build update or as the
 * full build list. Each BuildDto is assembled from a manager's live flags and its configuration.
 * For an idle build, the DTO also gets the result files that ChatBuildService writes to the build
 * directory, and its Status is derived from them. All public entry points swallow their
 * exceptions, so a failed push never reaches the caller.
 */
using System.Text;
using Agent.DTOs;
using Agent.Hubs;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;

namespace Agent.Services.Build;

public class BuildSignalRService
{
    private readonly IHubContext<SvelteChatHub> _hubContext;
    private readonly ProjectSettingsService _projectSettingsService;
    /// <summary>
    /// Resolves BuildService and BuildSettingsService at broadcast time rather than through
    /// constructor parameters.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    public BuildSignalRService(IHubContext<SvelteChatHub> hubContext, IServiceProvider serviceProvider, ProjectSettingsService projectSettingsService)
    {
        _hubContext = hubContext;
        _serviceProvider = serviceProvider;
        _projectSettingsService = projectSettingsService;
    }

    /// <summary>
    /// Sends one build's current state as "buildStatusUpdate", passing eventType through unchanged.
    /// Exceptions from building the DTO or from sending are swallowed.
    /// </summary>
    public async Task OnBuildStatusUpdated(string buildName, BuildManager buildManager, string eventType)
    {
        try
        {
            var buildDto = await CreateBuildDtoAsync(buildName, buildManager);
            var updateDto = new BuildStatusUpdateDto
            {
                Build = buildDto,
                EventType = eventType
            };

            await _hubContext.Clients.All.SendAsync("buildStatusUpdate", updateDto);
        }
        catch
        {
        }
    }

    private async Task<BuildDto> CreateBuildDtoAsync(string buildName, BuildManager buildManager)
    {
        // StartTime and EndTime both come from LastTrigger: StartTime is set while the build runs
        // and EndTime once it is idle, so only one of them is set here.
        var buildDto = new BuildDto
        {
            Name = buildName,
            Status = buildManager.IsRunning ? "Running" : "Idle",
            IsRunning = buildManager.IsRunning,
            IsWaitingForDelay = buildManager.IsWaitingForDelay,
            LastTrigger = buildManager.LastTrigger,
            StartTime = buildManager.IsRunning ? buildManager.LastTrigger : null,
            EndTime = !buildManager.IsRunning ? buildManager.LastTrigger : null
        };

        var config = buildManager.GetBuildConfiguration();
        // The chat id is exposed only during a running chat build; ChatBuildService sets
        // config.ChatId at the start of a prompt run and resets it to null at the end.
        if (buildManager.IsRunning && config?.IsChatBuild == true)
        {
            buildDto.ChatId = config.ChatId;
        }

        // With no configuration, the display and autofix modes fall back to "always" and the sound
        // volume to 1.0, matching the defaults in GetBuildConfigurations.
        buildDto.Display = config?.Display ?? "always";
        buildDto.Autofix = config?.Autofix ?? "always";
        buildDto.StartSound = config?.StartSound ?? "";
        buildDto.EndSound = config?.EndSound ?? "";
        buildDto.ErrorSound = config?.ErrorSound ?? "";
        buildDto.WarningSound = config?.WarningSound ?? "";
        buildDto.SuccessSound = config?.SuccessSound ?? "";
        buildDto.SoundVolume = config?.SoundVolume ?? 1.0;

        // Results are read from disk only for an idle build. While the build runs, counts and
        // texts are blanked so the previous run's results do not appear next to the Running
        // status.
        if (!buildManager.IsRunning)
        {
            await LoadBuildResultsAsync(buildDto);
        }
        else
        {
            buildDto.ErrorCount = 0;
            buildDto.WarningCount = 0;
            buildDto.Errors = string.Empty;
            buildDto.Warnings = string.Empty;
            buildDto.Output = string.Empty;
        }

        if (buildDto.StartTime.HasValue && buildDto.EndTime.HasValue)
        {
            buildDto.Duration = (long)(buildDto.EndTime.Value - buildDto.StartTime.Value).TotalMilliseconds;
        }

        return buildDto;
    }

    /// <summary>
    /// Validation builds get fixed display and autofix modes and no delay or sound settings; their
    /// results come from the same per-name files as regular builds.
    /// </summary>
    private async Task<BuildDto> CreateValidationBuildDtoAsync(string buildName, ValidationBuildManager validationManager)
    {
        var buildDto = new BuildDto
        {
            Name = buildName,
            Status = validationManager.IsRunning ? "Running" : "Idle",
            IsRunning = validationManager.IsRunning,
            IsWaitingForDelay = false,
            LastTrigger = validationManager.LastTrigger,
            Display = "warnings",
            Autofix = "never"
        };

        if (!validationManager.IsRunning)
        {
            await LoadBuildResultsAsync(buildDto);
        }

        return buildDto;
    }

    /// <summary>
    /// Reads &lt;name&gt;.errors.txt, &lt;name&gt;.warnings.txt and &lt;name&gt;.output.txt from
    /// the build directory and sets Status from what they hold. A missing file leaves its fields
    /// untouched. Any I/O exception is swallowed, keeping whatever was set before it.
    /// </summary>
    private async Task LoadBuildResultsAsync(BuildDto buildDto)
    {
        try
        {
            var projectRoot = _projectSettingsService.GetProjectRoot();
            var buildDirPath = BrandService.GetConfigFilePath(projectRoot, "build");
            var errorsFile = Path.Combine(buildDirPath, $"{buildDto.Name}.errors.txt");
            var warningsFile = Path.Combine(buildDirPath, $"{buildDto.Name}.warnings.txt");
            var outputFile = Path.Combine(buildDirPath, $"{buildDto.Name}.output.txt");

            if (File.Exists(errorsFile))
            {
                var errorsContent = await File.ReadAllTextAsync(errorsFile, Encoding.UTF8);
                // The first non-empty line carries the count, in the layout ChatBuildService
                // writes. For example, "2 errors\nA\nB" gives ErrorCount 2 and Errors "A\nB",
                // while "0 errors" gives 0 and an empty Errors. The split drops empty lines, and
                // Trim removes a trailing carriage return from the count line.
                var lines = errorsContent.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                
                if (lines.Length > 0)
                {
                    var firstLine = lines[0].Trim();
                    // A file without such a count line is kept whole as the error text, and
                    // ErrorCount keeps whatever value it had.
                    if (firstLine.EndsWith(" errors"))
                    {
                        if (int.TryParse(firstLine.Replace(" errors", ""), out var errorCount))
                        {
                            buildDto.ErrorCount = errorCount;
                        }
                        buildDto.Errors = string.Join('\n', lines.Skip(1));
                    }
                    else
                    {
                        buildDto.Errors = errorsContent;
                    }
                }
                else
                {
                    buildDto.Errors = string.Empty;
                }
            }

            if (File.Exists(warningsFile))
            {
                var warningsContent = await File.ReadAllTextAsync(warningsFile, Encoding.UTF8);
                var lines = warningsContent.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                
                if (lines.Length > 0)
                {
                    var firstLine = lines[0].Trim();
                    // Same layout as the errors file: "1 warnings\nW" gives WarningCount 1 and
                    // Warnings "W".
                    if (firstLine.EndsWith(" warnings"))
                    {
                        if (int.TryParse(firstLine.Replace(" warnings", ""), out var warningCount))
                        {
                            buildDto.WarningCount = warningCount;
                        }
                        buildDto.Warnings = string.Join('\n', lines.Skip(1));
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

            if (File.Exists(outputFile))
            {
                buildDto.Output = await File.ReadAllTextAsync(outputFile, Encoding.UTF8);
            }

            // Status precedence is Failed, then Warning, then Success. Success needs a non-empty
            // output file, and a build with none of the three files ends as Idle.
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
        catch
        {
        }
    }

    /// <summary>
    /// Sends the full list as "buildListUpdate", with validation builds first and then regular
    /// builds in build.yml order. When the settings service resolves, only names listed in
    /// build.yml that also have a manager are included; otherwise every manager is sent in
    /// dictionary order. It returns quietly when BuildService cannot be resolved and swallows any
    /// exception.
    /// </summary>
    public async Task BroadcastBuildListAsync()
    {
        try
        {
            var builds = new List<BuildDto>();
            var buildService = _serviceProvider.GetService<BuildService>();
            var buildSettingsService = _serviceProvider.GetService<BuildSettingsService>();
            
            if (buildService is null)
                return;
            
            var buildManagers = buildService.GetBuildManagers();
            var validationManagers = buildService.GetValidationBuildManagers();
            
            foreach (var (buildName, validationManager) in validationManagers)
            {
                var buildDto = await CreateValidationBuildDtoAsync(buildName, validationManager);
                builds.Add(buildDto);
            }
            
            var orderedBuildNames = buildSettingsService?.GetBuildOrder() ?? buildManagers.Keys.ToList();
            foreach (var buildName in orderedBuildNames)
            {
                if (buildManagers.TryGetValue(buildName, out var buildManager))
                {
                    var buildDto = await CreateBuildDtoAsync(buildName, buildManager);
                    builds.Add(buildDto);
                }
            }

            var buildListDto = new BuildListDto
            {
                Builds = builds,
                TotalCount = builds.Count,
                RunningCount = builds.Count(b => b.IsRunning)
            };

            await _hubContext.Clients.All.SendAsync("buildListUpdate", buildListDto);
        }
        catch
        {
        }
    }
}
