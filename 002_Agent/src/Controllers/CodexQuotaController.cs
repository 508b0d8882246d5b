/*
 * Reports ChatGPT-login quota for models routed to Codex and drives the Codex CLI login. A usage
 * request checks in turn whether the model is a Codex one, whether a stored login exists and
 * whether the fetch succeeds. Each failure returns 200 with its own flag combination (isCodex,
 * authAvailable, needsLogin), so the client can tell them apart. Login start, status and cancel
 * forward to the login service and share one response shape.
 */
using Agent.Models;
using Agent.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Agent.Controllers;

[ApiController]
[Route("api/codex-quota")]
[Authorize]
public class CodexQuotaController : ControllerBase
{
    private readonly CodexQuotaService _codexQuotaService;
    private readonly CodexLoginService _codexLoginService;
    private readonly ModelService _modelService;
    private readonly ModelQuotaResolver _modelQuotaResolver;

    public CodexQuotaController(CodexQuotaService codexQuotaService, CodexLoginService codexLoginService, ModelService modelService, ModelQuotaResolver modelQuotaResolver)
    {
        _codexQuotaService = codexQuotaService;
        _codexLoginService = codexLoginService;
        _modelService = modelService;
        _modelQuotaResolver = modelQuotaResolver;
    }

    [HttpGet("usage")]
    public async Task<IActionResult> GetUsage(string modelName)
    {
        // Non-Codex models get only isCodex false, which also covers empty names and any lookup
        // error inside IsCodexModel.
        if (!IsCodexModel(modelName))
        {
            return Ok(new { isCodex = false });
        }
        if (!_codexQuotaService.IsAuthAvailable())
        {
            return Ok(new { isCodex = true, authAvailable = false, error = "No Codex ChatGPT login found (run 'codex login'). API-key models have no quota.".Translate() });
        }
        var usage = await _codexQuotaService.GetUsageAsync();
        if (usage == null)
        {
            // NeedsLogin is read only after GetUsageAsync has returned null, so it reflects
            // whatever the service holds after that fetch; without it the generic failure message
            // is used.
            if (_codexQuotaService.NeedsLogin)
            {
                return Ok(new { isCodex = true, authAvailable = true, needsLogin = true, error = "Codex session expired — run 'codex login' again.".Translate() });
            }
            return Ok(new { isCodex = true, authAvailable = true, error = "Failed to fetch Codex quota data".Translate() });
        }
        return Ok(new { isCodex = true, authAvailable = true, data = usage });
    }

    [HttpPost("login/start")]
    public async Task<IActionResult> StartLogin()
    {
        try
        {
            var status = await _codexLoginService.StartAsync();
            return Ok(ToLoginResponse(status));
        }
        catch (Exception ex)
        {
            // A FileNotFoundException from starting the CLI becomes an install hint; other
            // exceptions pass their message through.
            return Ok(new
            {
                inFlight = false,
                completed = false,
                error = (ex is FileNotFoundException ? "Codex CLI not found. Install it: npm install -g @openai/codex" : ex.Message).Translate()
            });
        }
    }

    [HttpGet("login/status")]
    public IActionResult LoginStatus()
    {
        return Ok(ToLoginResponse(_codexLoginService.GetStatus()));
    }

    [HttpPost("login/cancel")]
    public async Task<IActionResult> CancelLogin()
    {
        await _codexLoginService.CancelAsync();
        return Ok(new { ok = true });
    }

    /// <summary>
    /// Exposes deviceUrl, code and expiresInSec; no endpoint here accepts a code back from the
    /// client.
    /// </summary>
    private static object ToLoginResponse(CodexLoginStatus s) => new
    {
        inFlight = s.InFlight,
        deviceUrl = s.DeviceUrl,
        code = s.Code,
        expiresInSec = s.ExpiresInSec,
        completed = s.Completed,
        error = s.Error
    };

    /// <summary>
    /// Two tests, in order: a quota-resolver match under the "codex" domain, then an AGENT_BACKEND
    /// variable equal to "codex" after trimming, ignoring case, so " Codex " matches. Any exception
    /// from either lookup counts as not Codex instead of failing the request.
    /// </summary>
    private bool IsCodexModel(string modelName)
    {
        if (string.IsNullOrEmpty(modelName))
        {
            return false;
        }

        try
        {
            var (matched, _, _) = _modelQuotaResolver.Resolve(modelName, new[] { "codex" });
            if (matched)
            {
                return true;
            }

            var variables = _modelService.ResolveVariables(modelName);
            return variables.TryGetValue("AGENT_BACKEND", out var backend)
                   && string.Equals(backend?.Trim(), "codex", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
