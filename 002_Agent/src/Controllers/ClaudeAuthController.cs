/*
 * Exposes Claude login over authenticated HTTP: a status check on the auth store, plus endpoints
 * to start a login, read its status, submit a code and cancel, which forward to the login service.
 * Start, status and code submission all pass the service status through ToLoginResponse, so
 * clients read one JSON shape from each. A failed start still answers 200, with inFlight and
 * completed false, so clients must read the error field rather than the status code.
 */
using Agent.Models;
using Agent.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Agent.Controllers;

[ApiController]
[Route("api/claude-auth")]
[Authorize]
public class ClaudeAuthController : ControllerBase
{
    private readonly ClaudeAuthStore _claudeAuthStore;
    private readonly ClaudeLoginService _claudeLoginService;

    public ClaudeAuthController(ClaudeAuthStore claudeAuthStore, ClaudeLoginService claudeLoginService)
    {
        _claudeAuthStore = claudeAuthStore;
        _claudeLoginService = claudeLoginService;
    }

    [HttpGet("status")]
    public IActionResult GetStatus()
    {
        return Ok(new { available = _claudeAuthStore.IsAuthAvailable() });
    }

    [HttpPost("login/start")]
    public async Task<IActionResult> StartLogin()
    {
        try
        {
            var status = await _claudeLoginService.StartAsync();
            return Ok(ToLoginResponse(status));
        }
        catch (Exception ex)
        {
            // A missing executable surfaces as FileNotFoundException and gets an install hint; any
            // other exception passes its own message through.
            return Ok(new
            {
                inFlight = false,
                completed = false,
                error = (ex is FileNotFoundException ? "Claude CLI not found. Install it: npm install -g @anthropic-ai/claude-code" : ex.Message).Translate()
            });
        }
    }

    [HttpGet("login/status")]
    public IActionResult LoginStatus()
    {
        return Ok(ToLoginResponse(_claudeLoginService.GetStatus()));
    }

    [HttpPost("login/code")]
    public async Task<IActionResult> SubmitCode([FromBody] ClaudeLoginCodeRequest request)
    {
        // The null-conditional sends a null code to the service whenever the bound request is
        // null.
        var status = await _claudeLoginService.SubmitCodeAsync(request?.Code);
        return Ok(ToLoginResponse(status));
    }

    /// <summary>Abandon an in-flight login.</summary>
    [HttpPost("login/cancel")]
    public async Task<IActionResult> CancelLogin()
    {
        await _claudeLoginService.CancelAsync();
        return Ok(new { ok = true });
    }

    /// <summary>
    /// Shared by start, status and code submission, so all three return the same five fields.
    /// </summary>
    private static object ToLoginResponse(ClaudeLoginStatus s) => new
    {
        inFlight = s.InFlight,
        loginUrl = s.LoginUrl,
        awaitingCode = s.AwaitingCode,
        completed = s.Completed,
        error = s.Error
    };
}

public class ClaudeLoginCodeRequest
{
    public string Code { get; set; }
}
