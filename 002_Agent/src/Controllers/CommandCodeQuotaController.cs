/*
 * Tells clients whether a model bills through Command Code and, if so, fetches its quota with the
 * model's token. ResolveCommandCode handles detection and token lookup for both the limits and
 * supported endpoints, so the two agree on which models count. Detection tries the quota
 * resolver's "commandcode" domain first, then falls back to scanning the model's base-URL
 * variables.
 */
using Agent.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Agent.Controllers;

[ApiController]
[Route("api/commandcode-quota")]
[Authorize]
public class CommandCodeQuotaController : ControllerBase
{
    /// <summary>
    /// Returned by the supported endpoint; unsupported models get an empty label.
    /// </summary>
    private const string Label = "Command Code";

    private readonly CommandCodeQuotaService _commandCodeQuotaService;
    private readonly ModelService _modelService;
    private readonly ModelQuotaResolver _modelQuotaResolver;

    public CommandCodeQuotaController(CommandCodeQuotaService commandCodeQuotaService, ModelService modelService, ModelQuotaResolver modelQuotaResolver)
    {
        _commandCodeQuotaService = commandCodeQuotaService;
        _modelService = modelService;
        _modelQuotaResolver = modelQuotaResolver;
    }

    [HttpGet("limits")]
    public async Task<IActionResult> GetLimits(string modelName)
    {
        var (isCommandCode, apiKey) = ResolveCommandCode(modelName);
        if (!isCommandCode)
        {
            return Ok(new { isCommandCode = false });
        }
        // A null key means detection succeeded but no token was found, so this is reported instead
        // of calling the quota service.
        if (apiKey == null)
        {
            return Ok(new { isCommandCode = true, error = "No API token found in model" });
        }

        var (snapshot, error) = await _commandCodeQuotaService.GetQuotaAsync(apiKey);
        if (snapshot == null)
        {
            // The service's own error is preferred; the fixed message covers a null snapshot that
            // came with no error.
            return Ok(new { isCommandCode = true, error = error ?? "Failed to fetch quota data" });
        }

        return Ok(new { isCommandCode = true, data = snapshot });
    }

    /// <summary>
    /// Whether the model is one Command Code tracks usage for.
    /// </summary>
    [HttpGet("supported")]
    public IActionResult IsSupported(string modelName)
    {
        var (isCommandCode, _) = ResolveCommandCode(modelName);
        return Ok(new { supported = isCommandCode, label = isCommandCode ? Label : string.Empty });
    }

    /// <summary>
    /// Detects a Command Code model — either declared via its quota domains,
    /// or detectable because its base URL is a Command Code host.
    /// Returns the API token used to query usage.
    /// </summary>
    private (bool isCommandCode, string apiKey) ResolveCommandCode(string modelName)
    {
        if (string.IsNullOrEmpty(modelName))
        {
            return (false, null);
        }

        // A resolver match is returned as is, key included even when null, and skips the URL and
        // token scan below.
        var (matched, resolvedKey, _) = _modelQuotaResolver.Resolve(modelName, new[] { "commandcode" });
        if (matched)
        {
            return (true, resolvedKey);
        }

        var variables = _modelService.ResolveVariables(modelName);
        // Any one of these five variables pointing at a Command Code host is enough.
        var isCommandCodeBackend = HasCommandCodeBaseUrl(variables, "ANTHROPIC_BASE_URL")
                                   || HasCommandCodeBaseUrl(variables, "OPENAI_BASE_URL")
                                   || HasCommandCodeBaseUrl(variables, "REASONIX_BASE_URL")
                                   || HasCommandCodeBaseUrl(variables, "DEEPSEEK_BASE_URL")
                                   || HasCommandCodeBaseUrl(variables, "MINI_BASE_URL");

        if (!isCommandCodeBackend)
        {
            return (false, null);
        }

        // The first non-empty token in this order wins, so ANTHROPIC_AUTH_TOKEN beats
        // ANTHROPIC_API_KEY when both are set.
        var apiKey = ResolveToken(variables, "ANTHROPIC_AUTH_TOKEN")
                     ?? ResolveToken(variables, "ANTHROPIC_API_KEY")
                     ?? ResolveToken(variables, "OPENAI_API_KEY")
                     ?? ResolveToken(variables, "REASONIX_API_KEY")
                     ?? ResolveToken(variables, "DEEPSEEK_API_KEY");

        return (true, apiKey);
    }

    private static bool HasCommandCodeBaseUrl(IReadOnlyDictionary<string, string> variables, string name)
    {
        // A missing variable counts as no match.
        return variables.TryGetValue(name, out var url) && CommandCodeQuotaDomains.IsCommandCodeBaseUrl(url);
    }

    private static string ResolveToken(IReadOnlyDictionary<string, string> variables, string name)
    {
        // The model's variables are checked first and the process environment second; empty
        // strings count as absent in both, and null comes back when neither has a value.
        if (variables.TryGetValue(name, out var value) && !string.IsNullOrEmpty(value))
        {
            return value;
        }

        var env = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrEmpty(env) ? null : env;
    }
}
