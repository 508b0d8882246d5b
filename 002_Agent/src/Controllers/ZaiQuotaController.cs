using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Agent.Services;

namespace Agent.Controllers;

/// <summary>
/// Z.ai personal quota, canonical host selected by the model's own bigmodel.cn / api.z.ai base
/// URL — never by provider settings. Sourced from chat.z.ai/api/monitor/usage/limit, the same
/// authed endpoint the Z.ai web UI polls (reverse-engineered; no official model-side quota API
/// exists yet, so fields are forward-compatible JsonNode data).
/// </summary>
[ApiController]
[Route("api/zai-quota")]
[Authorize]
public class ZaiQuotaController : ControllerBase
{
    /// <summary>
    /// All four services are DI-injected; the controller holds no state between requests.
    /// </summary>
    private readonly ZaiQuotaService _zaiQuotaService;
    private readonly ModelService _modelService;
    private readonly ProvidersService _providersService;
    private readonly ModelQuotaResolver _modelQuotaResolver;

    public ZaiQuotaController(ZaiQuotaService zaiQuotaService, ModelService modelService, ProvidersService providersService, ModelQuotaResolver modelQuotaResolver)
    {
        _zaiQuotaService = zaiQuotaService;
        _modelService = modelService;
        _providersService = providersService;
        _modelQuotaResolver = modelQuotaResolver;
    }

    [HttpGet("limits")]
    public async Task<IActionResult> GetLimits(string? modelName)
    {
        // Each action resolves token and host the same way, so the badge, limits and usage always
        // agree.
        var (isZhipu, token, host, _) = ResolveZhipu(modelName);
        if (!isZhipu)
        {
            // A non-Zhipu model gets 200 with isSupported false rather than an error, so the UI
            // just hides the quota view.
            return Ok(new { isSupported = false });
        }
        if (token == null)
        {
            // An error is returned in the body with a 200 status; the frontend reads the error
            // field instead of the status code.
            return Ok(new { isSupported = true, error = "No API token found in model" });
        }

        var quotaData = await _zaiQuotaService.GetQuotaLimitsAsync(token, host);
        if (quotaData == null)
        {
            return Ok(new { isSupported = true, error = "Failed to fetch quota data" });
        }

        return Ok(new { isSupported = true, data = quotaData.Data });
    }

    [HttpGet("model-usage")]
    public async Task<IActionResult> GetModelUsage(string? modelName, string timeRange = "48h")
    {
        var (isZhipu, token, host, _) = ResolveZhipu(modelName);
        if (!isZhipu)
        {
            return Ok(new { isSupported = false });
        }
        if (token == null)
        {
            return Ok(new { isSupported = true, error = "No API token found in model" });
        }

        // Windows are UTC and reach past now: the default of -40h..+8h spans 48 hours, matching
        // "48h". 7d and 30d add one day ahead. Any unknown timeRange falls back to 48h.
        DateTime start, end;
        switch (timeRange)
        {
            case "7d":
                (start, end) = (DateTime.UtcNow.AddDays(-7), DateTime.UtcNow.AddDays(1));
                break;
            case "30d":
                (start, end) = (DateTime.UtcNow.AddDays(-30), DateTime.UtcNow.AddDays(1));
                break;
            default:
                (start, end) = (DateTime.UtcNow.AddHours(-40), DateTime.UtcNow.AddHours(8));
                break;
        }

        var rawJson = await _zaiQuotaService.GetModelUsageAsync(token, host, start, end);
        if (rawJson == null)
        {
            return Ok(new { isSupported = true, error = "Failed to fetch model usage data" });
        }

        // Upstream sometimes wraps the payload in "data" and sometimes does not. Both shapes are
        // passed on as untyped JsonNode so new fields pass through. Invalid JSON throws here.
        using var doc = JsonDocument.Parse(rawJson);
        var data = doc.RootElement.TryGetProperty("data", out var dataProp)
            ? JsonNode.Parse(dataProp.GetRawText())
            : JsonNode.Parse(doc.RootElement.GetRawText());

        return Ok(new { isSupported = true, data, timeRange });
    }

    [HttpGet("tool-usage")]
    public async Task<IActionResult> GetToolUsage(string? modelName)
    {
        var (isZhipu, token, host, _) = ResolveZhipu(modelName);
        if (!isZhipu)
        {
            return Ok(new { isSupported = false });
        }
        if (token == null)
        {
            return Ok(new { isSupported = true, error = "No API token found in model" });
        }

        // Uses the same fixed 48-hour window as the default for model usage; no range parameter
        // exists here.
        var end = DateTime.UtcNow.AddHours(8);
        var start = DateTime.UtcNow.AddHours(-40);

        var rawJson = await _zaiQuotaService.GetToolUsageAsync(token, host, start, end);
        if (rawJson == null)
        {
            return Ok(new { isSupported = true, error = "Failed to fetch tool usage data" });
        }

        using var doc = JsonDocument.Parse(rawJson);
        var data = doc.RootElement.TryGetProperty("data", out var dataProp)
            ? JsonNode.Parse(dataProp.GetRawText())
            : JsonNode.Parse(doc.RootElement.GetRawText());

        return Ok(new { isSupported = true, data });
    }

    [HttpGet("supported")]
    public IActionResult IsSupported(string? modelName)
    {
        // Resolution runs twice, here and in ResolveVariables; the second call feeds only the
        // display name.
        var (isZhipu, _, _, quotaHost) = ResolveZhipu(modelName);
        // modelName is the user's *input* chat model, but ANTHROPIC_BASE_URL has the root model's
        // provider priority, and the gateway often holds only that root base URL. Context-first by
        // design: a subagent on another provider still resolves (quota only has one process-global
        // plan, so its tokens meter against whatever provider reports them).
        var variables = _modelService.ResolveVariables(modelName!);
        var baseUrl = variables.GetValueOrDefault("ANTHROPIC_BASE_URL");
        // Display name priority: the chat-model quota host, then the configured provider name for
        // the base URL, then the bare host. It is empty when the model is not Zhipu.
        var providerName = !isZhipu ? string.Empty
            : quotaHost != null ? quotaHost
            : _providersService.GetDisplayNameForBaseUrl(baseUrl) ?? ZhipuQuotaDomains.GetHost(baseUrl);

        return Ok(new { isSupported = isZhipu, providerName });
    }

    /// <summary>
    /// The single resolution path for every Z.ai quota action.
    /// Selection is model-only: any provider (or custom gateway) serving a Zhipu model URL gets
    /// the badge and quota popover. Routing stays base-url only too — bigmodel.cn platform models
    /// live on bigmodel.cn hosts and api.z.ai models on api.z.ai hosts even when routed through a
    /// gateway; ZAI_API_HOST can never flip that. The model's own Zhipu auth token wins, then the
    /// static ANTHROPIC_AUTH_TOKEN when it is itself a Zhipu provider token.
    /// </summary>
    private (bool isZhipu, string? token, string host, string? quotaHost) ResolveZhipu(string? modelName)
    {
        // Without a model there is nothing to resolve. host is null here but is only read when
        // isZhipu is true.
        if (string.IsNullOrEmpty(modelName))
        {
            return (false, null, null!, null);
        }

        // Existing chat-model helper returns the input model's provider chain (plan/coding under a
        // Z.ai plan, standard/spark otherwise). Its host IS the quota host when it is a Zhipu base
        // URL, and the model's own key on it authorizes the fetch. This also covers covert Zhipu
        // models, which have no namespace entries.
        var (chatFound, chatAuthToken, chatBaseUrl) = _modelQuotaResolver.Resolve(modelName, new[] { "zai", "bigmodel" });
        // The chat model's own provider chain is checked first; only when it is not a Zhipu URL
        // does the code fall back to gateway variables.
        if (chatFound && ZhipuQuotaDomains.TryGetQuotaProviderHost(chatBaseUrl, out var chatHost, out var chatQuotaHost))
        {
            return (true, chatAuthToken, chatHost, chatQuotaHost);
        }

        var variables = _modelService.ResolveVariables(modelName);
        // A gateway base URL that is not a Zhipu URL means no quota support, even if a token
        // exists.
        if (!variables.TryGetValue("ANTHROPIC_BASE_URL", out var gatewayBaseUrl) || !ZhipuQuotaDomains.IsZhipuBaseUrl(gatewayBaseUrl))
        {
            return (false, null, null!, null);
        }

        // The monitor host comes from the gateway URL, so bigmodel.cn and api.z.ai keep their own
        // quota hosts.
        var monitorBaseUrl = ZhipuQuotaDomains.GetMonitorBaseUrl(gatewayBaseUrl);

        // The selected model's own Zhipu key (Telegram switching serializes every key).
        if (variables.TryGetValue("ANTHROPIC_AUTH_TOKEN", out var authToken) && !string.IsNullOrEmpty(authToken))
        {
            return (true, authToken, monitorBaseUrl, null);
        }

        // Falls back to the process environment token; that token is sent to the Zhipu monitor
        // host whatever provider issued it.
        var envToken = Environment.GetEnvironmentVariable("ANTHROPIC_AUTH_TOKEN");
        if (!string.IsNullOrEmpty(envToken))
        {
            return (true, envToken, monitorBaseUrl, null);
        }

        // Zhipu model but no token: the caller reports "No API token" instead of unsupported.
        return (true, null, monitorBaseUrl, null);
    }
}
