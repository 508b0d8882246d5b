/*
 * Serves the per-skill settings file under api/skills-settings: read it, replace it under an MD5
 * check, or seed it once from settings the browser sends. An update is cleaned before it is
 * written: keys that do not name a listed skill are dropped and bad colours are reset, so a partly
 * wrong request still succeeds. SkillsSettingsService does the reading and writing and raises
 * InvalidOperationException when the expected hash no longer matches, which becomes 409. After
 * each successful write the new MD5 is sent to every SignalR client as "skillsSettingsChanged", so
 * other open clients can tell their copy is stale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using Agent.Hubs;
using Agent.Models;
using Agent.Services;

namespace Agent.Controllers
{
    #region Request DTOs

    public class SkillsSettingsUpdateRequest
    {
        public Dictionary<string, SkillConfig> Settings { get; set; } = new();
        /// <summary>
        /// The hash of the file the client last read; the write goes through only if it still
        /// matches the file on disk.
        /// </summary>
        public string ExpectedMd5 { get; set; } = string.Empty;
    }

    public class SkillsMigrationRequest
    {
        /// <summary>
        /// Both dictionaries are nullable because the browser may send either one; a missing one is
        /// treated as empty.
        /// </summary>
        public Dictionary<string, bool>? EnabledSkills { get; set; }
        public Dictionary<string, string>? SkillColors { get; set; }
    }

    public class SkillsMigrationResponse
    {
        /// <summary>
        /// False when the service did nothing, in which case Settings stays null.
        /// </summary>
        public bool Migrated { get; set; }
        public string Message { get; set; } = string.Empty;
        public SkillsSettingsResponse? Settings { get; set; }
    }

    #endregion

    [ApiController]
    [Route("api/skills-settings")]
    [Authorize]
    public class SkillsSettingsController : ControllerBase
    {
        private readonly ILogger<SkillsSettingsController> _logger;
        private readonly SkillsSettingsService _skillsSettingsService;
        private readonly IHubContext<SvelteChatHub> _hubContext;
        private readonly SkillsService _skillsService;

        public SkillsSettingsController(
            ILogger<SkillsSettingsController> logger,
            SkillsSettingsService skillsSettingsService,
            IHubContext<SvelteChatHub> hubContext,
            SkillsService skillsService)
        {
            _logger = logger;
            _skillsSettingsService = skillsSettingsService;
            _hubContext = hubContext;
            _skillsService = skillsService;
        }

        /// <summary>
        /// Get current skills settings with MD5 hash.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult<SkillsSettingsResponse>> GetSettings()
        {
            try
            {
                var settings = await _skillsSettingsService.GetSkillsSettingsAsync();
                return Ok(settings);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get skills settings");
                return StatusCode(500, new { error = Extensions.Translate("Failed to load skills settings", null, null) });
            }
        }

        /// <summary>
        /// Update skills settings with optimistic locking.
        /// </summary>
        [HttpPost("update")]
        public async Task<ActionResult<SkillsSettingsResponse>> UpdateSettings(
            [FromBody] SkillsSettingsUpdateRequest request)
        {
            try
            {
                // The initializer makes an empty dictionary, but an explicit JSON null still binds
                // to null, so this check is still needed.
                if (request.Settings == null)
                {
                    return BadRequest(new { error = Extensions.Translate("Settings dictionary is required", null, null) });
                }

                // Validate that all skill names exist
                var availableSkills = await _skillsService.ListSkillsAsync();
                // Matching is case-sensitive, so "MySkill" and "myskill" count as different names.
                var availableSkillNames = new HashSet<string>(availableSkills.Select(s => s.Name));

                // ToList copies the keys first, because removing entries while enumerating Keys
                // would throw.
                var invalidSkills = request.Settings.Keys.Where(k => !availableSkillNames.Contains(k)).ToList();
                if (invalidSkills.Count > 0)
                {
                    _logger.LogWarning(
                        "Invalid skill names in update request: {Skills}",
                        string.Join(", ", invalidSkills));
                }

                // Filter to only valid skills
                foreach (var invalid in invalidSkills)
                {
                    // Unknown names are dropped with only a warning, so the request still succeeds
                    // and the file keeps the known entries only.
                    request.Settings.Remove(invalid);
                }

                // Validate hex colors
                var colorErrors = new List<string>();
                foreach (var kvp in request.Settings)
                {
                    // Changing the value object while enumerating is allowed because the
                    // dictionary itself is not changed; a null value would throw here and lead to
                    // 500.
                    if (!IsValidHexColor(kvp.Value.Color))
                    {
                        colorErrors.Add(Extensions.Translate("Invalid color for '{key}': {color}", null, new Dictionary<string, string> { { "key", kvp.Key }, { "color", kvp.Value.Color } }));
                        // A bad colour does not fail the request: for example "red" is logged and
                        // stored as "#888888".
                        kvp.Value.Color = "#888888"; // Reset to default
                    }
                }

                if (colorErrors.Count > 0)
                {
                    _logger.LogWarning("Color validation errors: {Errors}", string.Join("; ", colorErrors));
                }

                // Create the YAML structure
                var settingsYml = new SkillsYml
                {
                    Skills = new SkillsSettings
                    {
                        Version = "1.0",
                        Settings = request.Settings
                    }
                };

                // A null hash becomes an empty string before it reaches the service.
                var response = await _skillsSettingsService.WriteSkillsSettingsAsync(
                    settingsYml,
                    request.ExpectedMd5 ?? string.Empty);

                // Broadcast update to all connected clients
                await _hubContext.Clients.All.SendAsync("skillsSettingsChanged", new
                {
                    md5 = response.Md5,
                    timestamp = DateTime.UtcNow
                });

                _logger.LogInformation(
                    "Skills settings updated and broadcasted with MD5: {Md5}",
                    response.Md5);

                return Ok(response);
            }
            catch (InvalidOperationException ex)
            {
                // MD5 conflict
                return Conflict(new { error = ex.Message, conflict = true });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to update skills settings");
                return StatusCode(500, new { error = Extensions.Translate("Failed to update skills settings", null, null) });
            }
        }

        /// <summary>
        /// Migrate skill settings sent by the browser into the settings file.
        /// </summary>
        [HttpPost("migrate")]
        public async Task<ActionResult<SkillsMigrationResponse>> MigrateFromBrowser(
            [FromBody] SkillsMigrationRequest request)
        {
            try
            {
                // Convert browser format to YAML format
                var enabledSkills = request.EnabledSkills ?? new Dictionary<string, bool>();
                var skillColors = request.SkillColors ?? new Dictionary<string, string>();

                // A null result means nothing was written; the branch below then returns 200 with
                // Migrated false and sends no broadcast.
                var yml = await _skillsSettingsService.InitializeFromBrowserAsync(enabledSkills, skillColors);

                if (yml == null)
                {
                    return Ok(new SkillsMigrationResponse
                    {
                        Message = Extensions.Translate("No migration needed - file already exists or no settings to migrate", null, null),
                        Migrated = false
                    });
                }

                // The settings are read again after the write so the response and the broadcast
                // carry the new MD5.
                var response = await _skillsSettingsService.GetSkillsSettingsAsync();

                // Broadcast the migration to all clients
                await _hubContext.Clients.All.SendAsync("skillsSettingsChanged", new
                {
                    md5 = response.Md5,
                    timestamp = DateTime.UtcNow
                });

                return Ok(new SkillsMigrationResponse
                {
                    Message = Extensions.Translate("Settings migrated successfully", null, null),
                    Migrated = true,
                    Settings = response
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to migrate settings");
                return StatusCode(500, new { error = Extensions.Translate("Failed to migrate settings", null, null) });
            }
        }

        private static bool IsValidHexColor(string color)
        {
            // Accepts "#" followed by three or six hex digits of either case: "#0aF" and "#00aaFF"
            // pass, "#12345" fails on length and "#ggg" fails on characters.
            if (string.IsNullOrEmpty(color)) return false;
            if (!color.StartsWith("#")) return false;
            if (color.Length != 7 && color.Length != 4) return false;

            return color.Skip(1).All(c =>
                char.IsDigit(c) || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'));
        }
    }
}
