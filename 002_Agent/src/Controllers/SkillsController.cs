/*
 * Exposes the skill catalog over authenticated REST routes under api/skills and hands each request
 * to SkillsService, turning its outcome into an HTTP status. Each action follows the same shape:
 * call the service, return 200 with its result, and map known exception types to 400, 404 or 409
 * with the exception message. Any other exception is logged and answered with a generic translated
 * 500 message, so internal details stay out of the response. Paste is the one action that also
 * touches SkillsSettingsService, to store a colour for the new name, and that notifies connected
 * SignalR clients afterwards.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Agent.Hubs;
using Agent.Models;
using Agent.Services;

namespace Agent.Controllers
{
    [ApiController]
    [Route("api/skills")]
    [Authorize]
    public class SkillsController : ControllerBase
    {
        /// <summary>
        /// Handles catalog operations: listing, reading, creating, changing, copying, deleting,
        /// exporting and importing skills.
        /// </summary>
        private readonly SkillsService _skillsService;
        /// <summary>
        /// Used here only by PasteSkill to attach a colour to the copied skill.
        /// </summary>
        private readonly SkillsSettingsService _skillsSettingsService;
        /// <summary>
        /// Lets the controller push events to every connected hub client from outside a hub.
        /// </summary>
        private readonly IHubContext<SvelteChatHub> _hubContext;
        private readonly ILogger<SkillsController> _logger;

        public SkillsController(
            SkillsService skillsService,
            SkillsSettingsService skillsSettingsService,
            IHubContext<SvelteChatHub> hubContext,
            ILogger<SkillsController> logger)
        {
            _skillsService = skillsService;
            _skillsSettingsService = skillsSettingsService;
            _hubContext = hubContext;
            _logger = logger;
        }

        [HttpGet]
        public async Task<ActionResult<List<SkillListItem>>> ListSkills()
        {
            try
            {
                var skills = await _skillsService.ListSkillsAsync();
                return Ok(skills);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error listing skills");
                // The client gets a fixed translated text while the exception itself goes only to
                // the log.
                return StatusCode(500, new { error = Extensions.Translate("Failed to list skills", null, null) });
            }
        }

        [HttpGet("available")]
        public async Task<ActionResult<List<object>>> GetAvailableSkillsForTypeahead()
        {
            try
            {
                // Returns whatever list shape the service builds for a typeahead, typed as object
                // so the controller does not depend on its fields.
                var skills = await _skillsService.GetAvailableSkillsForTypeaheadAsync();
                return Ok(skills);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting available skills for typeahead");
                return StatusCode(500, new { error = Extensions.Translate("Failed to get available skills", null, null) });
            }
        }

        [HttpGet("{name}")]
        public async Task<ActionResult<Skill>> GetSkill(string name)
        {
            try
            {
                var skill = await _skillsService.GetSkillAsync(name);
                // A missing skill comes back as null rather than an exception, so it is checked
                // here to give 404 instead of 500.
                if (skill == null)
                {
                    // The dictionary fills the {name} placeholder, so a request for "foo" yields
                    // "Skill 'foo' not found" in the translated text.
                    return NotFound(new { error = Extensions.Translate("Skill '{name}' not found", null, new Dictionary<string, string> { { "name", name } }) });
                }
                return Ok(skill);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting skill: {SkillName}", name);
                return StatusCode(500, new { error = Extensions.Translate("Failed to get skill", null, null) });
            }
        }

        [HttpPost]
        public async Task<ActionResult<Skill>> CreateSkill([FromBody] CreateSkillRequest request)
        {
            try
            {
                var skill = await _skillsService.CreateSkillAsync(request);
                return Ok(skill);
            }
            catch (ArgumentException ex)
            {
                return BadRequest(new { error = ex.Message });
            }
            catch (InvalidOperationException ex)
            {
                return Conflict(new { error = ex.Message });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating skill");
                return StatusCode(500, new { error = Extensions.Translate("Failed to create skill", null, null) });
            }
        }

        [HttpPut("{name}")]
        public async Task<ActionResult> UpdateSkill(string name, [FromBody] UpdateSkillRequest request)
        {
            try
            {
                await _skillsService.UpdateSkillAsync(name, request);
                return Ok(new { message = Extensions.Translate("Skill updated successfully", null, null) });
            }
            catch (ArgumentException ex)
            {
                return BadRequest(new { error = ex.Message });
            }
            catch (System.IO.DirectoryNotFoundException ex)
            {
                return NotFound(new { error = ex.Message });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating skill: {SkillName}", name);
                return StatusCode(500, new { error = Extensions.Translate("Failed to update skill", null, null) });
            }
        }

        /// <summary>
        /// Paste/copy a skill with a new name.
        /// Also sets its color if specified.
        /// </summary>
        [HttpPost("paste")]
        public async Task<ActionResult<Skill>> PasteSkill([FromBody] PasteSkillRequest request)
        {
            try
            {
                // The copy is made first, so the colour and the broadcast below happen only when
                // it succeeds.
                var skill = await _skillsService.PasteSkillAsync(request);

                // Set color if provided
                if (!string.IsNullOrEmpty(request.Color))
                {
                    // The colour is keyed by request.Name, the new skill's name; if this call
                    // throws, the copy already exists but the client still gets a 500.
                    await _skillsSettingsService.SetSkillColorAsync(request.Name, request.Color);
                }

                // Broadcast to clients that skills have changed
                await _hubContext.Clients.All.SendAsync("skillsUpdated");

                return Ok(skill);
            }
            catch (ArgumentException ex)
            {
                return BadRequest(new { error = ex.Message });
            }
            catch (Exception ex)
            {
                // request?.Name keeps this log call from throwing when the body bound to null.
                _logger.LogError(ex, "Error pasting skill: {SkillName}", request?.Name);
                return StatusCode(500, new { error = Extensions.Translate("Failed to paste skill", null, null) });
            }
        }

        [HttpDelete("{name}")]
        public ActionResult DeleteSkill(string name)
        {
            try
            {
                // GetAwaiter().GetResult() blocks until the task ends and rethrows its exception
                // unwrapped, so DirectoryNotFoundException still reaches the catch below instead
                // of arriving inside an AggregateException.
                _skillsService.DeleteSkillAsync(name).GetAwaiter().GetResult();
                return Ok(new { message = Extensions.Translate("Skill deleted successfully", null, null) });
            }
            catch (System.IO.DirectoryNotFoundException ex)
            {
                return NotFound(new { error = ex.Message });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting skill: {SkillName}", name);
                return StatusCode(500, new { error = Extensions.Translate("Failed to delete skill", null, null) });
            }
        }

        [HttpGet("{name}/export")]
        public async Task<ActionResult<SkillExport>> ExportSkill(string name)
        {
            try
            {
                // A skill that does not exist surfaces as DirectoryNotFoundException, which is
                // turned into 404 below.
                var export = await _skillsService.ExportSkillAsync(name);
                return Ok(export);
            }
            catch (System.IO.DirectoryNotFoundException ex)
            {
                return NotFound(new { error = ex.Message });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error exporting skill: {SkillName}", name);
                return StatusCode(500, new { error = Extensions.Translate("Failed to export skill", null, null) });
            }
        }

        [HttpGet("export-all")]
        public async Task<ActionResult<List<SkillExport>>> ExportAllSkills()
        {
            try
            {
                var exports = await _skillsService.ExportAllSkillsAsync();
                return Ok(exports);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error exporting all skills");
                return StatusCode(500, new { error = Extensions.Translate("Failed to export all skills", null, null) });
            }
        }

        [HttpPost("import")]
        public async Task<ActionResult<Skill>> ImportSkill([FromBody] SkillExport export)
        {
            try
            {
                // Import has no 400 or 409 branch, so any failure, bad input included, is reported
                // as 500.
                var skill = await _skillsService.ImportSkillAsync(export);
                return Ok(skill);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error importing skill");
                return StatusCode(500, new { error = Extensions.Translate("Failed to import skill", null, null) });
            }
        }

        [HttpPost("import-all")]
        public async Task<ActionResult<List<Skill>>> ImportSkills([FromBody] List<SkillExport> exports)
        {
            try
            {
                // The whole list goes to the service in one call, so any exception fails the
                // request with 500 and no partial list is returned.
                var skills = await _skillsService.ImportSkillsAsync(exports);
                return Ok(skills);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error importing skills");
                return StatusCode(500, new { error = Extensions.Translate("Failed to import skills", null, null) });
            }
        }
    }
}
