/*
 * Serves and saves the MiniAgent profile settings. GET returns the stored profiles with their
 * content hash, whether the file exists, built-in defaults, the built-in tool names and a base
 * prompt built from the default tool registry. POST validates the submitted profiles and saves
 * them together with the hash the client last saw. It then schedules a validation build and sends
 * the new hash to every connected hub client. A client sends the hash from GET back as
 * ExpectedMd5, and an InvalidOperationException during the update comes back as a 409 that carries
 * the current hash.
 */
using Agent.Hubs;
using Agent.Helpers;
using Agent.Models;
using Agent.Services;
using Agent.Services.Build;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using MiniAgent;
using MiniAgent.Context;
using MiniAgent.Providers;
using MiniAgent.Tools;
using MiniAgent.Types;
namespace Agent.Controllers;

[ApiController]
[Route("api/miniagent-settings")]
[Authorize]
public class MiniAgentSettingsController(ILogger<MiniAgentSettingsController> logger, MiniAgentSettingsService settingsService, BuildService buildService, IHubContext<SvelteChatHub> hubContext) : ControllerBase
{
    /// <summary>
    /// File name handed to the semantic validator and to the validation build trigger. The save
    /// itself goes through the settings service, which takes no file name here.
    /// </summary>
    private const string FileName = "miniagent.yml";

    private readonly ILogger<MiniAgentSettingsController> _logger = logger;
    private readonly MiniAgentSettingsService _settingsService = settingsService;
    private readonly BuildService _buildService = buildService;
    private readonly IHubContext<SvelteChatHub> _hubContext = hubContext;

    [HttpGet]
    public IActionResult GetSettings()
    {
        try
        {
            var md5 = _settingsService.GetMd5();
            var exists = _settingsService.Exists();
            Dictionary<string, MiniAgentProfile> profiles = new(StringComparer.OrdinalIgnoreCase);
            string? error = null;
            // An InvalidOperationException while loading does not fail the request. The response
            // still returns 200 with an empty, case-insensitive profile map and puts the message
            // in the error field, next to the hash and the defaults.
            try
            {
                profiles = _settingsService.Load().Profiles;
            }
            catch (InvalidOperationException ex)
            {
                error = ex.Message;
            }

            var defaultTools = ToolRegistry.CreateDefault();
            var basePrompt = MiniAgentPrompts.BuildBasePrompt(defaultTools.ToPromptTools());

            // Most defaults come from library constants. The two auto-compact flags, the recovery
            // attempt count of 5 and the null tools value are fixed literals in this method.
            return Ok(new
            {
                profiles,
                md5,
                exists,
                defaults = new
                {
                    autoCompact = true,
                    autoCompactOnError = true,
                    toolCallTimeoutSeconds = (int)MiniAgentOptions.DefaultToolCallTimeout.TotalSeconds,
                    maxOutputTokens = ModelDefinition.DefaultMaxTokens,
                    thinkingBudgetTokens = new ThinkingContext(ModelThinkingLevel.High).BudgetTokens,
                    maxContextRecoveryAttempts = 5,
                    tools = (string?)null
                },
                builtInTools = MiniAgentProfile.BuiltInToolNames,
                basePrompt,
                error
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get miniagent settings");
            return StatusCode(500, new { error = "Failed to load MiniAgent settings".Translate() });
        }
    }

    [HttpPost("update")]
    public async Task<IActionResult> UpdateSettings([FromBody] MiniAgentSettingsUpdateRequest request)
    {
        try
        {
            // A missing body or a missing profiles map is rejected before anything is written. An
            // empty map passes this check and goes on to validation.
            if (request?.Profiles == null)
            {
                return BadRequest(new { error = "Profiles dictionary is required".Translate() });
            }

            var settings = new MiniAgentYml
            {
                Profiles = request.Profiles
            };

            var errors = new List<string>();
            var warnings = new List<string>();
            var docsPath = $"{BrandService.Current.CurrentBrand.FolderName}/README.md#miniagentyml";
            // Validation fills both lists. Only errors block the save; warnings go back in the
            // success response.
            Services.Build.Validators.MiniAgentYmlSemantics.Validate(settings, FileName, docsPath, errors, warnings);

            if (errors.Count > 0)
            {
                return BadRequest(new { error = "MiniAgent settings are invalid".Translate(), errors });
            }

            // From here on, any InvalidOperationException, including one from Save, is answered as
            // a 409 with the current hash instead of a 500.
            _settingsService.Save(settings, request.ExpectedMd5);
            // The validation build starts about 300 ms later on a continuation that is not
            // awaited. The response does not wait for the build, and a build failure does not
            // reach this request.
            _ = Task.Delay(300).ContinueWith(_ => _buildService.TriggerValidationBuild(FileName));

            // The hash is read again after saving, so the broadcast and the response both carry
            // the hash as it stands after the write.
            var md5 = _settingsService.GetMd5();

            await _hubContext.Clients.All.SendAsync("miniAgentSettingsChanged", new { md5, timestamp = DateTime.UtcNow });

            _logger.LogInformation("MiniAgent settings updated and broadcasted with MD5: {Md5}", md5);

            return Ok(new { success = true, md5, warnings });
        }
        catch (InvalidOperationException ex)
        {
            return Conflict(new { error = ex.Message, conflict = true, currentMd5 = _settingsService.GetMd5() });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update miniagent settings");
            return StatusCode(500, new { error = "Failed to update MiniAgent settings".Translate() });
        }
    }
}

public class MiniAgentSettingsUpdateRequest
{
    public Dictionary<string, MiniAgentProfile>? Profiles { get; set; }
    public string? ExpectedMd5 { get; set; }
}
