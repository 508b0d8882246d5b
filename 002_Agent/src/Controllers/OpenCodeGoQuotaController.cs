/*
 * Reports whether a model runs through OpenCode Go and, if it does, fetches its rolling, weekly
 * and monthly usage windows. ResolveOpenCodeGo decides support and finds the API key, first
 * through ModelQuotaResolver and then from the model's resolved variables. GetLimits and
 * IsSupported both depend on it. GetLimits answers every outcome with a 200, and its isSupported
 * and error fields tell the client what happened.
 */
using Agent.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Agent.Controllers;

/// <summary>
/// Exposes subscription quota limits for OpenCode Go models.
/// </summary>
[ApiController]
[Route("api/opencode-go-quota")]
[Authorize]
public class OpenCodeGoQuotaController(
    OpenCodeGoQuotaService openCodeGoQuotaService,
    ModelService modelService,
    ModelQuotaResolver modelQuotaResolver
) : ControllerBase
{
    private readonly OpenCodeGoQuotaService _openCodeGoQuotaService = openCodeGoQuotaService;
    private readonly ModelService _modelService = modelService;
    private readonly ModelQuotaResolver _modelQuotaResolver = modelQuotaResolver;

    /// <summary>
    /// Get current subscription limits for an OpenCode Go model.
    /// </summary>
    [HttpGet("limits")]
    public async Task<IActionResult> GetLimits(string? modelName)
    {
        var (isSupported, apiKey) = ResolveOpenCodeGo(modelName);
        if (!isSupported)
        {
            return Ok(new { isSupported = false });
        }

        // The model matched OpenCode Go, but no token was found in its variables or in the process
        // environment.
        if (apiKey == null)
        {
            return Ok(new { isSupported = true, error = "No API token found in model" });
        }

        var usage = await _openCodeGoQuotaService.GetUsagePlanAsync(apiKey);
        if (usage == null)
        {
            return Ok(new { isSupported = true, error = "Failed to fetch quota data" });
        }

        // Each window is converted on its own. A window missing from the response becomes percent
        // 0 and resetsAt 0 rather than being left out.
        var data = new
        {
            usage = new
            {
                rolling = ToWindowDto(usage.Usage?.Rolling),
                weekly = ToWindowDto(usage.Usage?.Weekly),
                monthly = ToWindowDto(usage.Usage?.Monthly),
            }
        };

        return Ok(new { isSupported = true, data });
    }

    /// <summary>
    /// Converts the reset time to Unix milliseconds. If the reset time is missing or cannot be
    /// parsed, resetsAt stays 0. A timestamp with no offset is read as UTC.
    /// </summary>
    private static object ToWindowDto(Models.OpenCodeUsageWindow? window)
    {
        var percent = window?.Percent ?? 0;
        long resetsAt = 0;
        if (window != null && !string.IsNullOrEmpty(window.ResetsAt)
            && DateTimeOffset.TryParse(window.ResetsAt, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var resetDto))
        {
            resetsAt = resetDto.ToUnixTimeMilliseconds();
        }

        return new { percent, resetsAt };
    }

    /// <summary>
    /// Check whether a model points to an OpenCode Go endpoint.
    /// </summary>
    [HttpGet("supported")]
    public IActionResult IsSupported(string? modelName)
    {
        var result = ResolveOpenCodeGo(modelName);
        return Ok(new { isSupported = result.isSupported, provider = result.isSupported ? "OpenCode Go" : "" });
    }

    /// <summary>
    /// The checks run in a fixed order and the first match wins: the quota resolver for the
    /// opencode-go provider, then REASONIX_BASE_URL, ANTHROPIC_BASE_URL and DEEPSEEK_BASE_URL, and
    /// last a MODEL value starting with opencode-go in any case. A match can still return a null
    /// key, which GetLimits reports as a missing token.
    /// </summary>
    private (bool isSupported, string? apiKey) ResolveOpenCodeGo(string? modelName)
    {
        if (string.IsNullOrEmpty(modelName))
        {
            return (false, null);
        }

        var resolved = _modelQuotaResolver.Resolve(modelName, ["opencode-go"]);
        if (resolved.isSupported)
        {
            return (true, resolved.apiKey);
        }

        var variables = _modelService.ResolveVariables(modelName);

        if (variables.TryGetValue("REASONIX_BASE_URL", out var reasonixBase) &&
            OpenCodeGoQuotaDomains.IsOpenCodeGoBaseUrl(reasonixBase))
        {
            return (true, ResolveToken(variables, "REASONIX_API_KEY"));
        }

        if (variables.TryGetValue("ANTHROPIC_BASE_URL", out var claudeBase) &&
            OpenCodeGoQuotaDomains.IsOpenCodeGoBaseUrl(claudeBase))
        {
            // Claude Code prefers ANTHROPIC_AUTH_TOKEN for custom base URLs
            return (true, ResolveToken(variables, "ANTHROPIC_AUTH_TOKEN") ?? ResolveToken(variables, "ANTHROPIC_API_KEY"));
        }

        if (variables.TryGetValue("DEEPSEEK_BASE_URL", out var deepseekBase) &&
            OpenCodeGoQuotaDomains.IsOpenCodeGoBaseUrl(deepseekBase))
        {
            return (true, ResolveToken(variables, "DEEPSEEK_API_KEY"));
        }

        // Fallback: check MODEL id for opencode-go prefix
        if (variables.TryGetValue("MODEL", out var model) &&
            model.StartsWith("opencode-go", StringComparison.OrdinalIgnoreCase))
        {
            return (true, ResolveToken(variables, "OPENCODE_API_KEY"));
        }

        return (false, null);
    }

    /// <summary>
    /// A model variable takes precedence over the process environment, and an empty value at either
    /// level counts as absent. For example, an empty REASONIX_API_KEY variable falls through to the
    /// environment variable of the same name.
    /// </summary>
    private static string? ResolveToken(IReadOnlyDictionary<string, string> variables, string name)
    {
        if (variables.TryGetValue(name, out var token) && !string.IsNullOrEmpty(token))
        {
            return token;
        }

        var env = Environment.GetEnvironmentVariable(name);
        if (!string.IsNullOrEmpty(env))
        {
            return env;
        }

        return null;
    }
}
