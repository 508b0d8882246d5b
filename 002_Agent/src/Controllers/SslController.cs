/*
 * Exposes certificate management over authenticated HTTP and delegates the work to SslService. A
 * certificate is obtained in two calls: a request that starts issuance for a domain and email,
 * then a validate call that finalizes it. Other actions list certificates, check one domain, and
 * delete or download the fullchain.pem stored in a per-domain folder under SslBasePath. The info
 * action also reports the self-signed fallback mode and HTTPS port from
 * SelfSignedCertificateService.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Agent.Services;

namespace Agent.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class SslController : ControllerBase
{
    private readonly SslService _sslService;
    private readonly SelfSignedCertificateService _selfSignedSsl;

    public SslController(SslService sslService, SelfSignedCertificateService selfSignedSsl)
    {
        _sslService = sslService;
        _selfSignedSsl = selfSignedSsl;
    }

    [HttpGet("info")]
    public async Task<IActionResult> GetInfo()
    {
        var host = Request.Headers.Host.ToString();
        // The port is cut off at the first colon, so a Host of "example.org:8443" reports
        // "example.org".
        var domain = host.Split(':')[0];
        var certificates = await _sslService.GetCertificates();
        // "Configured" means an account key file exists in the base folder, regardless of whether
        // any certificate has been issued.
        var accountKeyExists = System.IO.File.Exists(Path.Combine(_sslService.SslBasePath, "account-key.pem"));

        return Ok(new
        {
            domain,
            isConfigured = accountKeyExists,
            certificates,
            selfSignedMode = SelfSignedCertificateService.IsAutoEnabled() ? "auto" : "",
            httpsPort = _selfSignedSsl.HttpsPort
        });
    }

    [HttpPost("request")]
    public async Task<IActionResult> RequestCertificate([FromBody] SslRequestModel model)
    {
        if (string.IsNullOrWhiteSpace(model.Domain))
            return BadRequest(new { error = "Domain is required" });
        if (string.IsNullOrWhiteSpace(model.Email))
            return BadRequest(new { error = "Email is required" });

        try
        {
            // A failed result becomes 500 with its error, while an InvalidOperationException is
            // mapped to 409 Conflict.
            var result = await _sslService.RequestCertificate(model.Domain, model.Email, model.UseStaging);
            if (!result.Success)
                return StatusCode(500, new { error = result.Error });
            return Ok(result);
        }
        catch (InvalidOperationException ex)
        {
            return Conflict(new { error = ex.Message });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = ex.Message });
        }
    }

    [HttpPost("request/validate")]
    public async Task<IActionResult> Validate([FromBody] ValidateModel model)
    {
        try
        {
            // Second step of issuance for a domain whose request was already started; the domain
            // is passed through without checks here.
            var result = await _sslService.ValidateAndFinalize(model.Domain);
            if (!result.Success)
                return StatusCode(500, new { error = result.Error });
            return Ok(result);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = ex.Message });
        }
    }

    [HttpGet("certificates")]
    public async Task<IActionResult> GetCertificates()
    {
        var certs = await _sslService.GetCertificates();
        return Ok(certs);
    }

    [HttpGet("check")]
    public async Task<IActionResult> CheckDomainCertificate([FromQuery] string domain)
    {
        if (string.IsNullOrWhiteSpace(domain))
            return BadRequest(new { error = "Domain is required" });

        var result = await _sslService.CheckDomainCertificate(domain);
        return Ok(result);
    }

    [HttpDelete("certificates/{domain}")]
    public async Task<IActionResult> DeleteCertificate(string domain)
    {
        // The domain becomes a folder name under SslBasePath, so "..", "/" and "\" are refused to
        // keep the path inside that folder.
        if (string.IsNullOrWhiteSpace(domain) || domain.Contains("..") || domain.IndexOfAny(new[] { '/', '\\' }) >= 0)
            return BadRequest(new { error = "Invalid domain" });

        await _sslService.DeleteCertificate(domain);
        return Ok();
    }

    [HttpGet("certificates/{domain}/download")]
    public IActionResult DownloadCertificate(string domain)
    {
        if (string.IsNullOrWhiteSpace(domain) || domain.Contains("..") || domain.IndexOfAny(new[] { '/', '\\' }) >= 0)
            return BadRequest(new { error = "Invalid domain" });

        var certPath = Path.Combine(_sslService.SslBasePath, domain, "fullchain.pem");
        if (!System.IO.File.Exists(certPath))
            return NotFound(new { error = "Certificate not found" });

        // Sent as "<domain>.crt" with an X.509 certificate MIME type, although the file on disk is
        // the PEM full chain.
        return PhysicalFile(certPath, "application/x-x509-ca-cert", $"{domain}.crt");
    }
}

public class SslRequestModel
{
    /// <summary>
    /// Empty-string defaults mean an omitted field reaches the whitespace checks as empty, not
    /// null.
    /// </summary>
    public string Domain { get; set; } = "";
    public string Email { get; set; } = "";
    public bool UseStaging { get; set; }
}

public class ValidateModel
{
    public string Domain { get; set; } = "";
}
