/*
 * Provides create, read, update and delete for named models on top of ModelService, where each
 * model is a list of variable strings plus an optional color, and keeps connected hub clients up
 * to date. Each successful create, update, color change or delete sends modelUpdated to all
 * clients. Create, update and delete also re-resolve the selected model's variables and broadcast
 * its context length. Create and update reject names containing /, ? or # because the name travels
 * as a route segment. The resolved endpoints return variable values after substitution, and the
 * same resolution feeds the context length broadcast.
 */
using Agent.DTOs;
using Agent.Hubs;
using Agent.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Agent.Models;
using Microsoft.AspNetCore.Mvc;
using Agent.Services;

namespace Agent.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class ModelsController : ControllerBase
{
    private readonly ModelService _modelService;
    private readonly IHubContext<SvelteChatHub> _hubContext;
    private readonly SettingsService _settingsService;
    private readonly ProvidersService _providersService;

    public ModelsController(ModelService modelService, IHubContext<SvelteChatHub> hubContext, SettingsService settingsService, ProvidersService providersService)
    {
        _modelService = modelService;
        _hubContext = hubContext;
        _settingsService = settingsService;
        _providersService = providersService;
    }

    /// <summary>
    /// Get all models with parsed variables
    /// </summary>
    [HttpGet]
    public ActionResult<ModelsListDto> GetAllModels()
    {
        // The parsing error is returned alongside the list instead of failing the request, so the
        // client gets both in one response.
        return Ok(new ModelsListDto
        {
            Models = _modelService.GetAllModels(),
            ParsingError = _modelService.GetParsingError()
        });
    }

    /// <summary>
    /// Check if there are any models
    /// </summary>
    [HttpGet("has-models")]
    public ActionResult<bool> HasModels()
    {
        return Ok(_modelService.HasModels());
    }

    /// <summary>
    /// Get a single model by name
    /// </summary>
    [HttpGet("{name}")]
    public ActionResult<ModelDto> GetModel(string name)
    {
        var model = _modelService.GetModel(name);
        if (model == null)
        {
            return NotFound();
        }
        return Ok(model);
    }

    /// <summary>
    /// Create a new model
    /// </summary>
    [HttpPost("{name}")]
    public async Task<ActionResult> CreateModel(string name, [FromBody] CreateModelRequest request)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return BadRequest(new { error = "Model name is required".Translate() });
        }

        if (ContainsUnsafeNameChars(name))
        {
            return BadRequest(new { error = "Model name must not contain /, ? or #".Translate() });
        }

        // Create and update call the same service method with the same arguments. A null variables
        // list is passed on as an empty list.
        _modelService.CreateOrUpdateModel(name, request.Variables ?? new(), request.Color);

        // Broadcast updated models
        await _hubContext.Clients.All.SendAsync("modelUpdated");

        // Broadcast context length change after model creation
        await BroadcastContextLengthAsync();

        // The model is read back after the save. The 201 response points its location at
        // GetModel's route for this name.
        var model = _modelService.GetModel(name);
        return CreatedAtAction(nameof(GetModel), new { name }, model);
    }

    /// <summary>
    /// Update an existing model's environment variables
    /// </summary>
    [HttpPut("{name}")]
    public async Task<ActionResult<ModelDto>> UpdateModel(string name, [FromBody] UpdateModelRequest request)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return BadRequest(new { error = "Model name is required".Translate() });
        }

        if (ContainsUnsafeNameChars(name))
        {
            return BadRequest(new { error = "Model name must not contain /, ? or #".Translate() });
        }

        _modelService.CreateOrUpdateModel(name, request.Variables ?? new(), request.Color);

        // Broadcast updated models
        await _hubContext.Clients.All.SendAsync("modelUpdated");

        // Broadcast context length change after model update
        await BroadcastContextLengthAsync();

        var model = _modelService.GetModel(name);
        return Ok(model);
    }

    /// <summary>
    /// Update only the color of an existing model without touching other settings
    /// </summary>
    [HttpPut("{name}/color")]
    public async Task<ActionResult<ModelDto>> UpdateModelColor(string name, [FromBody] UpdateModelColorRequest request)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return BadRequest(new { error = "Model name is required".Translate() });
        }

        // Unlike create and update, this endpoint needs the model to exist before it does
        // anything. Afterwards it sends only modelUpdated and does not rebroadcast the context
        // length.
        var existing = _modelService.GetModel(name);
        if (existing == null)
        {
            return NotFound();
        }

        // Only #rgb and #rrggbb forms pass (see IsValidHexColor). A missing color is rejected here
        // as well.
        if (request?.Color == null || !IsValidHexColor(request.Color))
        {
            return BadRequest(new { error = "Invalid color value".Translate() });
        }

        try
        {
            _modelService.SetModelColor(name, request.Color);
        }
        catch (KeyNotFoundException)
        {
            return NotFound();
        }

        await _hubContext.Clients.All.SendAsync("modelUpdated");

        var model = _modelService.GetModel(name);
        return Ok(model);
    }

    /// <summary>
    /// Delete a model by name
    /// </summary>
    [HttpDelete("{name}")]
    public async Task<ActionResult> DeleteModel(string name)
    {
        try
        {
            // A missing name comes back from the service as KeyNotFoundException and becomes 404.
            // Hub messages are sent only after a successful delete.
            _modelService.DeleteModel(name);
            await _hubContext.Clients.All.SendAsync("modelUpdated");

            // Broadcast context length change after model deletion
            await BroadcastContextLengthAsync();

            return NoContent();
        }
        catch (KeyNotFoundException)
        {
            return NotFound();
        }
    }

    /// <summary>
    /// Get resolved model variables with variable substitution for debugging
    /// </summary>
    [HttpGet("{name}/resolved")]
    public ActionResult<Dictionary<string, string>> GetResolvedModel(string name)
    {
        var resolved = _modelService.ResolveVariables(name);
        return Ok(resolved);
    }

    /// <summary>
    /// Get resolved value for specific variable in model
    /// </summary>
    [HttpGet("{name}/resolved-variable/{variableName}")]
    public ActionResult GetResolvedVariable(string name, string variableName)
    {
        var resolved = _modelService.ResolveVariables(name);
        // A variable that is absent still answers 200, with resolvedValue set to null rather than
        // returning 404.
        if (resolved.TryGetValue(variableName, out var value))
        {
            return Ok(new { resolvedValue = value });
        }
        return Ok(new { resolvedValue = (string?)null });
    }

    /// <summary>
    /// Get all available providers
    /// </summary>
    [HttpGet("providers")]
    public ActionResult GetProviders()
    {
        return Ok(_providersService.GetAllProviders());
    }

    /// <summary>
    /// Broadcast the current context length for the selected model
    /// </summary>
    private async Task BroadcastContextLengthAsync()
    {
        // Any failure is written to standard error and swallowed. The create, update or delete
        // that called this method still returns its normal result.
        try
        {
            var selectedModel = await _settingsService.GetSettingAsync("selectedModel");
            var currentModel = selectedModel?.ToString();

            // When no model is selected there is nothing to report, and no message is sent.
            if (string.IsNullOrEmpty(currentModel))
            {
                return;
            }

            var resolved = _modelService.ResolveVariables(currentModel);
            // A message is sent only when MODEL_CONTEXT_LENGTH parses as an integer. For example,
            // "200000" broadcasts 200000, while "200k" or a missing variable sends nothing.
            if (resolved.TryGetValue("MODEL_CONTEXT_LENGTH", out var contextLengthStr) &&
                int.TryParse(contextLengthStr, out var contextLength))
            {
                await _hubContext.Clients.All.SendAsync("contextLengthChanged", new
                {
                    contextLength = contextLength
                });
            }
        }
        catch (Exception ex)
        {
            await Console.Error.WriteLineAsync("Failed to broadcast context length: " + ex.Message);
        }
    }

    /// <summary>
    /// When the name is placed in a URL, these characters would split the path segment or start a
    /// query string or a fragment.
    /// </summary>
    private static bool ContainsUnsafeNameChars(string name)
    {
        return name.Contains('/') || name.Contains('?') || name.Contains('#');
    }

    /// <summary>
    /// Accepts # followed by exactly 3 or 6 hex digits in either case. "#fff" and "#1A2b3C" pass;
    /// "fff", "#ffff" (length 5) and "#12345g" (g is not hex) fail.
    /// </summary>
    private static bool IsValidHexColor(string color)
    {
        if (string.IsNullOrEmpty(color))
        {
            return false;
        }

        if (color.StartsWith("#"))
        {
            if (color.Length == 7 || color.Length == 4)
            {
                return color.Skip(1).All(c => char.IsDigit(c) || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'));
            }
        }

        return false;
    }
}

/// <summary>
/// Request model for creating a new model
/// </summary>
public class CreateModelRequest
{
    /// <summary>
    /// A null list is passed to ModelService as an empty list.
    /// </summary>
    public List<string>? Variables { get; set; }
    public string? Color { get; set; }
}

/// <summary>
/// Request model for updating an existing model
/// </summary>
public class UpdateModelRequest
{
    public List<string>? Variables { get; set; }
    public string? Color { get; set; }
}

/// <summary>
/// Request model for updating only a model's color
/// </summary>
public class UpdateModelColorRequest
{
    public string? Color { get; set; }
}
