/*
 * Exposes authorized REST endpoints under api/Environments that list, read, create, update and
 * delete environments, storing them through ModelService, and can also create one by copying an
 * entry from ProvidersService. Every write first changes the store through CreateOrUpdateModel or
 * DeleteModel. It then sends "environmentUpdated" to all SignalR clients and finally calls
 * BroadcastContextLengthAsync. That call reads the "selectedModel" setting, resolves that
 * environment's variables, and sends "contextLengthChanged" only when MODEL_CONTEXT_LENGTH is a
 * valid integer.
 */
using Agent.DTOs;
using Agent.Hubs;
using Agent.Models;
using Agent.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;

namespace Agent.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class EnvironmentsController : ControllerBase
{
    // Environments are models under their name before the rename (see ConfigFilesMigrationService).
    private readonly ModelService _environmentService;
    /// <summary>
    /// Hub context used to push change notifications to every connected client, not only the
    /// caller.
    /// </summary>
    private readonly IHubContext<SvelteChatHub> _hubContext;
    private readonly SettingsService _settingsService;
    private readonly ProvidersService _providersService;

    public EnvironmentsController(ModelService environmentService, IHubContext<SvelteChatHub> hubContext, SettingsService settingsService, ProvidersService providersService)
    {
        _environmentService = environmentService;
        _hubContext = hubContext;
        _settingsService = settingsService;
        _providersService = providersService;
    }

    /// <summary>
    /// Gets all environments
    /// </summary>
    [HttpGet]
    public ActionResult<List<ModelDto>> GetAllEnvironments()
    {
        var environments = _environmentService.GetAllModels();
        return Ok(environments);
    }

    /// <summary>
    /// Checks if any environments exist
    /// </summary>
    [HttpGet("has-environments")]
    public ActionResult<bool> HasEnvironments()
    {
        return Ok(_environmentService.HasModels());
    }

    /// <summary>
    /// Gets a specific environment by name
    /// </summary>
    [HttpGet("{name}")]
    public ActionResult<ModelDto> GetEnvironment(string name)
    {
        var environment = _environmentService.GetModel(name);
        if (environment == null)
        {
            return NotFound();
        }
        return Ok(environment);
    }

    /// <summary>
    /// Creates a new environment
    /// </summary>
    [HttpPost("{name}")]
    public async Task<ActionResult> CreateEnvironment(string name, [FromBody] CreateEnvironmentRequest request)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return BadRequest(new { error = "Environment name is required".Translate() });
        }

        // A null Variables list becomes an empty list, so a body without variables still creates
        // the environment.
        _environmentService.CreateOrUpdateModel(name, request.Variables ?? new List<string>(), null);
        // Clients are told to refetch before the context length is sent, and both are awaited
        // before the response is built.
        await _hubContext.Clients.All.SendAsync("environmentUpdated");
        await BroadcastContextLengthAsync();
        // The environment is read back from the service so the 201 body matches what was stored.
        // The Location header points at GetEnvironment with the same name.
        var environment = _environmentService.GetModel(name);
        return CreatedAtAction(nameof(GetEnvironment), new { name }, environment);
    }

    /// <summary>
    /// Updates an existing environment
    /// </summary>
    [HttpPut("{name}")]
    public async Task<ActionResult<ModelDto>> UpdateEnvironment(string name, [FromBody] UpdateEnvironmentRequest request)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return BadRequest(new { error = "Environment name is required".Translate() });
        }

        // This is the same CreateOrUpdateModel call as in create, so a PUT to a name that does not
        // exist stores it instead of returning 404.
        _environmentService.CreateOrUpdateModel(name, request.Variables ?? new List<string>(), null);
        await _hubContext.Clients.All.SendAsync("environmentUpdated");
        await BroadcastContextLengthAsync();
        var environment = _environmentService.GetModel(name);
        return Ok(environment);
    }

    /// <summary>
    /// Deletes an environment
    /// </summary>
    [HttpDelete("{name}")]
    public async Task<ActionResult> DeleteEnvironment(string name)
    {
        // Notifications go out only after DeleteModel returns. A KeyNotFoundException from it
        // becomes 404, while other exceptions are not caught here.
        try
        {
            _environmentService.DeleteModel(name);
            await _hubContext.Clients.All.SendAsync("environmentUpdated");
            await BroadcastContextLengthAsync();
            return NoContent();
        }
        catch (KeyNotFoundException)
        {
            return NotFound();
        }
    }

    /// <summary>
    /// Gets resolved environment variables for a specific environment
    /// </summary>
    [HttpGet("{name}/resolved")]
    public ActionResult<Dictionary<string, string>> GetResolvedEnvironment(string name)
    {
        var resolvedVariables = _environmentService.ResolveVariables(name);
        return Ok(resolvedVariables);
    }

    /// <summary>
    /// Gets a specific resolved variable value
    /// </summary>
    [HttpGet("{name}/resolved-variable/{variableName}")]
    public ActionResult GetResolvedVariable(string name, string variableName)
    {
        var resolvedVariables = _environmentService.ResolveVariables(name);
        // A variable missing from the resolved set still returns 200, with value null, rather than
        // 404.
        if (resolvedVariables.TryGetValue(variableName, out var value))
        {
            return Ok(new { value = value });
        }
        return Ok(new { value = (string?)null });
    }

    /// <summary>
    /// Gets all providers with their environments
    /// </summary>
    [HttpGet("providers")]
    public ActionResult GetProviders()
    {
        var providers = _providersService.GetAllProviders();
        return Ok(new { providers, error = _providersService.ParseError });
    }

    /// <summary>
    /// Creates an environment from a provider
    /// </summary>
    [HttpPost("providers/{providerName}/environments")]
    public async Task<ActionResult> CreateFromProvider(string providerName, [FromBody] CreateFromProviderRequest request)
    {
        // A null result can mean either an unknown provider or a bad index. The second lookup
        // tells them apart, returning 404 for the provider and 400 for the index.
        var env = _providersService.GetProviderEnvironment(providerName, request.EnvIndex);
        if (env == null)
        {
            var provider = _providersService.GetProvider(providerName);
            if (provider == null)
            {
                return NotFound(new { error = "Provider '{name}' not found".Translate(null, new Dictionary<string, string> { ["name"] = providerName }) });
            }
            return BadRequest(new { error = "Environment index {index} is out of range".Translate(null, new Dictionary<string, string> { ["index"] = request.EnvIndex.ToString() }) });
        }

        // The stored name comes from GetAvailableEnvironmentName rather than straight from the
        // provider entry, and the response reports that returned name.
        var envName = _providersService.GetAvailableEnvironmentName(env.Name);
        // Provider variables are flattened into the same "NAME=VALUE" strings that request bodies
        // supply. For example, Name "API_KEY" with Value "abc" becomes "API_KEY=abc".
        var variables = env.Variables.Select(v => $"{v.Name}={v.Value}").ToList();
        _environmentService.CreateOrUpdateModel(envName, variables, null);
        await _hubContext.Clients.All.SendAsync("environmentUpdated");
        await BroadcastContextLengthAsync();
        return Ok(new { name = envName });
    }

    /// <summary>
    /// Re-sends the selected environment's context length after any change, because the edited or
    /// deleted environment may be the one in use.
    /// </summary>
    private async Task BroadcastContextLengthAsync()
    {
        try
        {
            var selectedEnv = await _settingsService.GetSettingAsync("selectedModel");
            var envName = selectedEnv?.ToString();
            // With no selected environment, nothing is broadcast.
            if (string.IsNullOrEmpty(envName))
            {
                return;
            }

            var resolvedVariables = _environmentService.ResolveVariables(envName);
            // For example, MODEL_CONTEXT_LENGTH "8192" sends contextLength 8192. A value of "8k",
            // or no such variable, sends nothing.
            if (resolvedVariables.TryGetValue("MODEL_CONTEXT_LENGTH", out var modelContextLengthStr) &&
                int.TryParse(modelContextLengthStr, out var modelContextLength))
            {
                await _hubContext.Clients.All.SendAsync("contextLengthChanged", new { contextLength = modelContextLength });
            }
        }
        catch (Exception ex)
        {
            // Any failure is written to stderr and swallowed, so the request that triggered the
            // broadcast still succeeds.
            await Console.Error.WriteLineAsync("Failed to broadcast context length: " + ex.Message);
        }
    }
}

/// <summary>
/// Each Variables entry is a "NAME=VALUE" string like the ones built in CreateFromProvider. A null
/// list is treated as empty.
/// </summary>
public class CreateEnvironmentRequest
{
    public List<string>? Variables { get; set; }
}

public class UpdateEnvironmentRequest
{
    public List<string>? Variables { get; set; }
}

public class CreateFromProviderRequest
{
    /// <summary>
    /// If the body omits EnvIndex it stays 0, so the provider's first environment is chosen.
    /// </summary>
    public int EnvIndex { get; set; }
}
