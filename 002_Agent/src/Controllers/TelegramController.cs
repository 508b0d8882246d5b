/*
 * Serves the signed-in api/telegram endpoints that read and save the Telegram bot settings held by
 * TelegramService and report the bot's status. The config read masks the bot token, and saving
 * accepts that masked form back: a token starting with "****" is swapped for the stored token
 * before the bot is restarted with the submitted settings. Errors are logged and answered with a
 * translated 500.
 */
using Agent.Models;
using Agent.Services.Telegram;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Agent.Controllers;

[ApiController]
[Route("api/telegram")]
[Authorize]
public class TelegramController : ControllerBase
{
    private readonly TelegramService _telegramService;
    private readonly ILogger<TelegramController> _logger;

    public TelegramController(
        TelegramService telegramService,
        ILogger<TelegramController> logger)
    {
        _telegramService = telegramService;
        _logger = logger;
    }

    /// <summary>
    /// Get Telegram bot config (bot token masked).
    /// </summary>
    [HttpGet("config")]
    public ActionResult<TelegramBotConfig> GetConfig()
    {
        try
        {
            var config = _telegramService.GetConfig();
            // Empty tokens and tokens of five characters or fewer are returned as stored. A longer
            // token becomes "****" followed by its last five characters; for a 40-character token,
            // that means four asterisks and characters 36 to 40.
            if (!string.IsNullOrEmpty(config.BotToken) && config.BotToken.Length > 5)
            {
                // A new object is built instead of changing BotToken on the returned instance, so
                // that instance keeps the stored token.
                config = new TelegramBotConfig
                {
                    Enabled = config.Enabled,
                    BotToken = "****" + config.BotToken.Substring(config.BotToken.Length - 5),
                    WebUrl = config.WebUrl,
                    AllowedUserIds = config.AllowedUserIds,
                    ShowToolCalls = config.ShowToolCalls,
                    ShowThinking = config.ShowThinking,
                    Tag = config.Tag
                };
            }
            return Ok(config);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get Telegram config");
            return StatusCode(500, new { error = "Failed to load Telegram config".Translate() });
        }
    }

    /// <summary>
    /// Get raw (unmasked) Telegram bot config.
    /// </summary>
    [HttpGet("raw-config")]
    public ActionResult<TelegramBotConfig> GetRawConfig()
    {
        try
        {
            return Ok(_telegramService.GetRawConfig());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get raw Telegram config");
            return StatusCode(500, new { error = "Failed to load Telegram config".Translate() });
        }
    }

    /// <summary>
    /// Save Telegram bot config and restart the bot.
    /// </summary>
    [HttpPost("config")]
    public async Task<ActionResult> SaveConfig([FromBody] TelegramBotConfig config)
    {
        try
        {
            var current = _telegramService.GetRawConfig();
            // A token that still has the mask prefix counts as unchanged, so a form that sends
            // back the masked value from GetConfig keeps the stored token. A null token is left
            // null.
            if (config.BotToken?.StartsWith("****") == true)
            {
                config.BotToken = current.BotToken;
            }

            // The whole submitted config goes to RestartAsync; this method does nothing else with
            // it.
            await _telegramService.RestartAsync(config);
            return Ok(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save Telegram config");
            return StatusCode(500, new { error = "Failed to save Telegram config".Translate() });
        }
    }

    /// <summary>
    /// Get Telegram bot status.
    /// </summary>
    [HttpGet("status")]
    public ActionResult<TelegramStatus> GetStatus()
    {
        try
        {
            return Ok(_telegramService.GetStatus());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get Telegram status");
            return StatusCode(500, new { error = "Failed to get Telegram status".Translate() });
        }
    }
}
