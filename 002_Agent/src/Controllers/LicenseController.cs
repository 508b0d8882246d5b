/*
 * Serves the license API: a status read from LicenseService, and an update that hands new license
 * data and a project path to LicenseService. A successful update pushes the new status to every
 * client connected to SvelteChatHub before it replies. Both endpoints, and the broadcast, use the
 * same camelCase shape built by BuildStatusResponse.
 */
using Agent.Models;
using Agent.Services;
using Agent.Services.License;
using Agent.Hubs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;

namespace Agent.Controllers;

[ApiController]
[Route("api/license")]
[Authorize]
public class LicenseController : ControllerBase
{
    private readonly LicenseService _licenseService;
    private readonly ILogger<LicenseController> _logger;
    private readonly IHubContext<SvelteChatHub> _hubContext;
    private readonly BrandService _brandService;

    public LicenseController(
        LicenseService licenseService,
        ILogger<LicenseController> logger,
        IHubContext<SvelteChatHub> hubContext,
        BrandService brandService)
    {
        _licenseService = licenseService;
        _logger = logger;
        _hubContext = hubContext;
        _brandService = brandService;
    }

    [HttpGet("status")]
    public IActionResult GetLicenseStatus()
    {
        return Ok(BuildStatusResponse(_licenseService.GetLicenseStatus()));
    }

    [HttpPost("update")]
    public async Task<IActionResult> UpdateLicense([FromBody] UpdateLicenseRequest request)
    {
        _logger.LogInformation("License update requested");

        // The PROJECT_PATH value from BrandService wins; the process working directory is used
        // only when that value is null.
        var projectPath = _brandService.GetEnvVar("PROJECT_PATH") ?? Directory.GetCurrentDirectory();
        // On failure, the error text goes back as a 400 and no broadcast is sent; on success,
        // status carries the state to return.
        var (success, error, status) = _licenseService.UpdateLicense(request.LicenseData, projectPath);

        if (!success)
        {
            return BadRequest(new { error });
        }

        // Sent to all connected clients, not just the caller, under the event name
        // "licenseStatusUpdate".
        await _hubContext.Clients.All.SendAsync("licenseStatusUpdate", BuildStatusResponse(status));
        _logger.LogInformation(
            "License updated successfully: {Type}, {Name}",
            status.License?.LicenseType,
            status.License?.LicensedTo);

        return Ok(BuildStatusResponse(status));
    }

    /// <summary>
    /// Flattens a LicenseStatus into an anonymous object. A null License stays null, StartDate is
    /// formatted as yyyy-MM-dd, and an EndDate with no value gives a null endDate instead of a
    /// string.
    /// </summary>
    private static object BuildStatusResponse(LicenseStatus status)
    {
        return new
        {
            isValid = status.IsValid,
            isExpired = status.IsExpired,
            isTrial = status.IsTrial,
            isPerpetual = status.IsPerpetual,
            isService = status.IsService,
            isCompany = status.IsCompany,
            daysRemaining = status.DaysRemaining,
            errorMessage = status.ErrorMessage,
            license = status.License == null ? null : new
            {
                licenseVersion = status.License.LicenseVersion,
                licenseType = status.License.LicenseType,
                description = status.License.Description,
                licensedTo = status.License.LicensedTo,
                email = status.License.Email,
                products = status.License.Products,
                startDate = status.License.StartDate.ToString("yyyy-MM-dd"),
                endDate = status.License.EndDate?.ToString("yyyy-MM-dd")
            }
        };
    }
}
