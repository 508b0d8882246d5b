using System.Text.Json;
using Agent.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Agent.Controllers;

/// <summary>
/// The settings kept in the database (SettingsService): read all, or change one; a change is
/// announced to every client with notifySettingChanged.
/// </summary>
[ApiController]
[Route("api/settings")]
[Authorize]
public class SettingsController : ControllerBase
{
    private readonly SettingsService _settingsService;
    private readonly EventBroadcastService _eventBroadcastService;

    public SettingsController(SettingsService settingsService, EventBroadcastService eventBroadcastService)
    {
        _settingsService = settingsService;
        _eventBroadcastService = eventBroadcastService;
    }

    [HttpGet]
    public IActionResult GetAll() => Ok(_settingsService.GetAllSettings());

    [HttpPut("{key}")]
    public async Task<IActionResult> Set(string key, [FromBody] JsonElement value)
    {
        // A whole number that fits in an int is stored as an int and any other number as a double.
        // Arrays, objects and null are kept as their raw JSON text, so a null body becomes the
        // string "null".
        object setting = value.ValueKind switch
        {
            JsonValueKind.String => value.GetString()!,
            JsonValueKind.True or JsonValueKind.False => value.GetBoolean(),
            JsonValueKind.Number when value.TryGetInt32(out var number) => number,
            JsonValueKind.Number => value.GetDouble(),
            _ => value.GetRawText()
        };
        await _settingsService.SetSettingAsync(key, setting);
        // The broadcast comes after the save, so a client that reloads settings on the event reads
        // the new value.
        await _eventBroadcastService.BroadcastSettingChangedAsync(key, setting);
        return Ok(new { key, value = setting });
    }
}
