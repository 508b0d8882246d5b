/*
 * Exposes authenticated HTTP endpoints that hand control straight to the injected AutoFixService:
 * switching automation on or off, reading whether it is on, running one processing pass on demand,
 * stopping all running instances and clearing stale ones. The controller keeps no state of its
 * own, so the enabled flag and the instances live behind the service. Each action uses the same
 * shape: await one service call, return 200 with success true, or log the exception and return 500
 * with success false and a translated error.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Agent.Services;
using System.Security.Claims;

namespace Agent.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class AutoFixController : ControllerBase
{
    private readonly AutoFixService _autoFixService;
    private readonly ILogger<AutoFixController> _logger;

    public AutoFixController(AutoFixService autoFixService, ILogger<AutoFixController> logger)
    {
        _autoFixService = autoFixService;
        _logger = logger;
    }

    /// <summary>
    /// The body is a bare JSON boolean such as true, not an object. The response echoes the
    /// requested value rather than reading it back from the service.
    /// </summary>
    [HttpPost("toggle")]
    public async Task<IActionResult> ToggleAutomation([FromBody] bool enabled)
    {
        try
        {
            await _autoFixService.SetEnabledAsync(enabled);
            _logger.LogInformation("AutoFix toggled to: {Enabled}", enabled);
            return Ok(new { success = true, enabled = enabled });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to toggle automation");
            return StatusCode(500, new { success = false, error = "Failed to toggle AutoFix".Translate() });
        }
    }

    [HttpGet("status")]
    public async Task<ActionResult<AutoFixStatusDto>> GetStatus()
    {
        try
        {
            var enabled = await _autoFixService.GetStatusAsync();
            // On failure the 500 body is an anonymous success/error object, so clients must not
            // assume an AutoFixStatusDto shape.
            return Ok(new AutoFixStatusDto { Enabled = enabled });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get automation status");
            return StatusCode(500, new { success = false, error = "Failed to get AutoFix status".Translate() });
        }
    }

    [HttpPost("trigger-manual")]
    public async Task<IActionResult> TriggerManualProcessing()
    {
        try
        {
            // Trigger immediate processing without enabling continuous automation
            await _autoFixService.ManualTriggerProcessing();

            return Ok(new { success = true, message = "Manual AutoFix processing triggered".Translate() });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to trigger manual processing");
            return StatusCode(500, new { success = false, error = "Failed to trigger manual AutoFix processing".Translate() });
        }
    }

    [HttpPost("stop-all-automation")]
    public async Task<IActionResult> StopAllAutomationInstances()
    {
        try
        {
            await _autoFixService.StopAllAutomationInstancesAsync();
            return Ok(new { success = true, message = "Stopped all AutoFix instances".Translate() });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to stop all automation instances");
            return StatusCode(500, new { success = false, error = "Failed to stop AutoFix instances".Translate() });
        }
    }

    [HttpPost("force-cleanup-stale-instances")]
    public async Task<IActionResult> ForceCleanupStaleInstances()
    {
        try
        {
            var result = await _autoFixService.ForceCleanupStaleInstancesAsync();
            // Whatever the service returns is passed through unchanged as message, without
            // Translate, unlike the fixed messages in the other actions.
            return Ok(new { success = true, message = result });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to force cleanup stale instances");
            return StatusCode(500, new { success = false, error = "Failed to force cleanup stale AutoFix instances".Translate() });
        }
    }
}

public class AutoFixStatusDto
{
    public bool Enabled { get; set; }
}
