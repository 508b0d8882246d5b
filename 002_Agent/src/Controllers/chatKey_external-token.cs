/*
 * Exposes authorized REST endpoints under api/bots for reading, saving, deleting, toggling,
 * restarting and chat-resetting the Telegram bot entries kept by BotsSettingsService. Reads return
 * each bot with its token masked. Save, delete and toggle change the stored entries through an
 * Update callback, then schedule a validation build of bots.yml 300 ms later and notify every
 * SignalR client with a botsConfigChanged event. SaveBot validates the candidate against all other
 * stored bots before writing. Restart and status go to TelegramBotsService, and reset-chat clears
 * the learned chat binding and broadcasts without scheduling a build.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Agent.Hubs;
using Agent.Models;
using Agent.Services;
using Agent.Services.Build;
using Agent.Services.Build.Validators;
using Agent.Services.TelegramBots;

namespace Agent.Controllers;

/// <summary>
/// Request body for saving a bot.
/// </summary>
public class BotConfigDto
{
    public string Title { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// A null value keeps the stored token; any non-null value, including an empty string, replaces
    /// it after trimming.
    /// </summary>
    public string? BotToken { get; set; }
    public string Model { get; set; } = string.Empty;
    public string Skill { get; set; } = string.Empty;
    public string SystemPrompt { get; set; } = string.Empty;
    public string BotSystemPrompt { get; set; } = string.Empty;
    public List<string> AllowedUserIds { get; set; } = new();
    public bool ShowToolCalls { get; set; }
    public bool ShowThinking { get; set; }
    public string WebUrl { get; set; } = string.Empty;
}

/// <summary>
/// API endpoints for managing Telegram bots.
/// </summary>
[ApiController]
[Route("api/bots")]
[Microsoft.AspNetCore.Authorization.Authorize]
public class BotsController : ControllerBase
{
    private readonly BotsSettingsService _botsSettingsService;
    private readonly TelegramBotsService _telegramBotsService;
    private readonly BuildService _buildService;
    private readonly ProjectSettingsService _projectSettingsService;
    /// <summary>
    /// Used only by BroadcastBotsConfigChangedAsync to push change notifications to all connected
    /// clients.
    /// </summary>
    private readonly IHubContext<SvelteChatHub> _hubContext;
    private readonly ILogger<BotsController> _logger;

    public BotsController(
        BotsSettingsService botsSettingsService,
        TelegramBotsService telegramBotsService,
        BuildService buildService,
        ProjectSettingsService projectSettingsService,
        IHubContext<SvelteChatHub> hubContext,
        ILogger<BotsController> logger)
    {
        _botsSettingsService = botsSettingsService;
        _telegramBotsService = telegramBotsService;
        _buildService = buildService;
        _projectSettingsService = projectSettingsService;
        _hubContext = hubContext;
        _logger = logger;
    }

    /// <summary>
    /// Get all bots configuration
    /// </summary>
    [HttpGet]
    public IActionResult GetBots()
    {
        try
        {
            var botsYml = _botsSettingsService.Load();
            // The token is masked and botSystemPrompt is the effective value computed by
            // BotSystemPromptDefaults. systemPromptBuiltIn is the same fixed text for every bot.
            // chatId is returned read-only because SaveBot never takes it from the request.
            var bots = botsYml.Bots.Select(kvp => new
            {
                id = kvp.Key,
                enabled = kvp.Value.Enabled,
                title = kvp.Value.Title,
                botToken = MaskToken(kvp.Value.BotToken),
                model = kvp.Value.Model,
                skill = kvp.Value.Skill,
                systemPrompt = kvp.Value.SystemPrompt,
                botSystemPrompt = BotSystemPromptDefaults.Effective(kvp.Value),
                systemPromptBuiltIn =
                    "You are answering a user in Telegram through this bot. Delivery protocol:\n\n" +
                    "1. Wrap every user-facing reply in <agent.message> tags. Each block becomes\n" +
                    "exactly one Telegram message; use several blocks to send several messages\n" +
                    "in a row. Text outside the blocks is never shown to the user.\n" +
                    "2. Format message text as Markdown, not HTML: short paragraphs, **bold**,\n" +
                    "*italic*, `inline code`, triple-backtick fences for code blocks; avoid\n" +
                    "tables and complex nesting. HTML tags like <b> are delivered to the user\n" +
                    "as literal text, so never use them.\n" +
                    "3. Attach media inside the block with self-closing tags:\n" +
                    "<agent.image src=\"path\"/> for pictures, <agent.file src=\"path\"/> for other\n" +
                    "files. src is a workspace file path or an http(s) URL. An optional name\n" +
                    "attribute overrides the displayed file name.\n" +
                    "4. Offer quick replies with <agent.button caption=\"Label\" action=\"send\"\n" +
                    "prompt=\"what to send when tapped\" target=\"current\"/> placed inside the\n" +
                    "block; the user's tap sends the prompt as their next message.\n" +
                    "5. Use straight ASCII double quotes in all tag attributes. Boolean attributes\n" +
                    "(redirect, autoclick) may also be written bare, without a value.",
                allowedUserIds = kvp.Value.AllowedUserIds,
                showToolCalls = kvp.Value.ShowToolCalls,
                showThinking = kvp.Value.ShowThinking,
                webUrl = kvp.Value.WebUrl,
                chatId = kvp.Value.ChatId
            }).ToList();

            return Ok(new { bots });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get bots");
            // Any failure, including a load error, yields a 500 with a generic message, and the
            // exception details go only to the log.
            return StatusCode(500, new { error = "Failed to get bots".Translate() });
        }
    }

    [HttpGet("status")]
    public IActionResult GetStatus()
    {
        try
        {
            // Reports runtime state from TelegramBotsService, not the saved settings, so it can
            // differ from what GetBots returns.
            var status = _telegramBotsService.GetStatus();
            return Ok(new { bots = status });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get bots status");
            return StatusCode(500, new { error = "Failed to get bots status".Translate() });
        }
    }

    [HttpPut("{id}")]
    public async Task<IActionResult> SaveBot(string id, [FromBody] BotConfigDto request)
    {
        try
        {
            // Null when the body is missing or cannot be bound; the errors list is empty so
            // clients can read the same shape as a validation failure.
            if (request == null)
                return BadRequest(new { error = "Request body is required".Translate(), errors = new List<string>() });

            // chatId is not editable here: it is learned from the first chat with the bot.
            var existingToken = _botsSettingsService.Load().Bots
                .TryGetValue(id, out var existing) ? existing.BotToken : string.Empty;
            // Example: with "123:abc" stored, a null token keeps "123:abc" and " 456:def " becomes
            // "456:def". For an id not yet stored, a null token gives an empty string.
            var botToken = request.BotToken == null ? existingToken : request.BotToken.Trim();

            // The null-coalescing guards against explicit JSON nulls, which override the DTO's
            // property defaults.
            var config = new BotConfig
            {
                Title = request.Title ?? string.Empty,
                Enabled = request.Enabled,
                BotToken = botToken,
                Model = request.Model ?? string.Empty,
                Skill = request.Skill ?? string.Empty,
                SystemPrompt = request.SystemPrompt ?? string.Empty,
                BotSystemPrompt = request.BotSystemPrompt ?? string.Empty,
                AllowedUserIds = request.AllowedUserIds ?? new List<string>(),
                ShowToolCalls = request.ShowToolCalls,
                ShowThinking = request.ShowThinking,
                WebUrl = request.WebUrl ?? string.Empty
            };

            // Errors block the save. Warnings do not block it and are returned in the success
            // response.
            var (errors, warnings) = ValidateBotConfig(id, config);
            if (errors.Count > 0)
                return BadRequest(new { error = "Bot configuration is invalid".Translate(), errors });

            // ChatId is read inside the callback, so it reflects the stored value at write time
            // rather than the earlier Load. A new bot starts at 0.
            _botsSettingsService.Update(yml =>
            {
                // Preserve the learned chat binding across config edits.
                config.ChatId = yml.Bots.TryGetValue(id, out var existingBot) ? existingBot.ChatId : 0;
                yml.Bots[id] = config;
                return yml;
            });

            // Fire-and-forget: the response does not wait for the build, and a failure in the
            // continuation is never observed by this request.
            _ = Task.Delay(300).ContinueWith(_ => _buildService.TriggerValidationBuild("bots.yml"));

            // Broadcast failures are logged and swallowed by the helper, so a saved bot still
            // returns success.
            await BroadcastBotsConfigChangedAsync();
            _logger.LogInformation("Bot {BotId} saved", id);

            return Ok(new { success = true, id, warnings });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save bot {BotId}", id);
            return StatusCode(500, new { error = "Failed to save bot".Translate() });
        }
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> DeleteBot(string id)
    {
        try
        {
            // The check below reads a flag set inside the callback, so it depends on Update
            // invoking the callback before it returns.
            var removed = false;
            _botsSettingsService.Update(yml =>
            {
                removed = yml.Bots.Remove(id);
                return yml;
            });

            // Only a successful removal leads to the build trigger and the broadcast.
            if (!removed)
                return NotFound(new { error = "Bot '{id}' not found".Translate(null, new Dictionary<string, string?> { ["id"] = id }) });

            _ = Task.Delay(300).ContinueWith(_ => _buildService.TriggerValidationBuild("bots.yml"));

            await BroadcastBotsConfigChangedAsync();
            _logger.LogInformation("Bot {BotId} deleted", id);

            return Ok(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete bot {BotId}", id);
            return StatusCode(500, new { error = "Failed to delete bot".Translate() });
        }
    }

    [HttpPost("{id}/toggle")]
    public async Task<IActionResult> ToggleBot(string id)
    {
        try
        {
            var enabled = false;
            var found = false;

            _botsSettingsService.Update(yml =>
            {
                // An unknown id leaves the settings unchanged and found stays false, which yields
                // the 404 below.
                if (!yml.Bots.TryGetValue(id, out var bot))
                    return yml;

                found = true;
                // The entry object is flipped in place inside the dictionary that Update receives,
                // and the new value is captured for the response and the log.
                bot.Enabled = !bot.Enabled;
                enabled = bot.Enabled;
                return yml;
            });

            if (!found)
                return NotFound(new { error = "Bot '{id}' not found".Translate(null, new Dictionary<string, string?> { ["id"] = id }) });

            _ = Task.Delay(300).ContinueWith(_ => _buildService.TriggerValidationBuild("bots.yml"));

            await BroadcastBotsConfigChangedAsync();
            _logger.LogInformation("Bot {BotId} toggled to {Enabled}", id, enabled);

            // Returns the state after the flip, not the requested state.
            return Ok(new { enabled });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to toggle bot {BotId}", id);
            return StatusCode(500, new { error = "Failed to toggle bot".Translate() });
        }
    }

    [HttpPost("{id}/restart")]
    public async Task<IActionResult> RestartBot(string id)
    {
        try
        {
            var botsYml = _botsSettingsService.Load();
            if (!botsYml.Bots.TryGetValue(id, out var bot))
                return NotFound(new { error = "Bot '{id}' not found".Translate(null, new Dictionary<string, string?> { ["id"] = id }) });
            // Disabled bots are refused with 400 rather than started by a restart.
            if (!bot.Enabled)
                return BadRequest(new { error = "Bot is disabled".Translate() });

            // A restart that fails to start polling still returns 200, with running false and the
            // pollingError text from the status.
            var status = await _telegramBotsService.RestartBotAsync(id);
            _logger.LogInformation("Bot {BotId} restarted, running: {Running}", id, status.Running);

            return Ok(new { running = status.Running, botUsername = status.BotUsername, pollingError = status.PollingError });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to restart bot {BotId}", id);
            return StatusCode(500, new { error = "Failed to restart bot".Translate() });
        }
    }

    /// <summary>
    /// Forget the learned chat binding so the bot adopts a new chat (one shared
    /// conversation, no restart).
    /// </summary>
    [HttpPost("{id}/reset-chat")]
    public async Task<IActionResult> ResetChat(string id)
    {
        try
        {
            // Existence is checked against a separate Load before the write. Setting the id to 0
            // is the same unbound value SaveBot gives a new bot.
            if (!_botsSettingsService.Load().Bots.ContainsKey(id))
                return NotFound(new { error = "Bot '{id}' not found".Translate(null, new Dictionary<string, string?> { ["id"] = id }) });

            await _botsSettingsService.SetBotChatIdAsync(id, 0);
            await BroadcastBotsConfigChangedAsync();
            _logger.LogInformation("Bot {BotId} chat reset", id);

            return Ok(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to reset bot chat {BotId}", id);
            return StatusCode(500, new { error = "Failed to reset bot chat".Translate() });
        }
    }

    /// <summary>
    /// Fills error and warning lists instead of throwing. docsFileName points at the bots.yml
    /// section of the README under the current brand's folder, for the validators to reference in
    /// messages.
    /// </summary>
    private (List<string> errors, List<string> warnings) ValidateBotConfig(string id, BotConfig config)
    {
        var errors = new List<string>();
        var warnings = new List<string>();
        var fileName = "bots.yml";
        // The README path is built from the current brand's folder name, so messages link to that
        // brand's docs.
        var docsFileName = $"{BrandService.Current.CurrentBrand.FolderName}/README.md#botsyml";
        var projectRoot = _projectSettingsService.GetProjectRoot();

        BotsYmlSemantics.ValidateBotId(id, fileName, docsFileName, errors);
        BotsYmlSemantics.ValidateBot(id, config, fileName, docsFileName, projectRoot, errors, warnings);

        // A copy of the stored bots with the candidate put in under its id, so the duplicate-token
        // check compares it with every other bot without changing the loaded settings. The Ordinal
        // comparer makes ids that differ only by case distinct keys.
        var botsYml = new BotsYml
        {
            Bots = new Dictionary<string, BotConfig>(_botsSettingsService.Load().Bots, StringComparer.Ordinal)
            {
                [id] = config
            }
        };
        BotsYmlSemantics.ValidateDuplicateTokens(botsYml, fileName, docsFileName, errors);

        return (errors, warnings);
    }

    private async Task BroadcastBotsConfigChangedAsync()
    {
        try
        {
            // The payload carries only a UTC timestamp, so clients must fetch the bots again to
            // see what changed.
            await _hubContext.Clients.All.SendAsync("botsConfigChanged", new
            {
                timestamp = DateTime.UtcNow
            });
        }
        catch (Exception ex)
        {
            // Swallowed so that a notification failure never turns a completed change into a 500.
            _logger.LogError(ex, "Failed to broadcast bots config change");
        }
    }

    /// <summary>
    /// Examples: null or "" gives "", "$X" is returned unchanged, "1234567:ABC" gives "12345…****",
    /// and "abc" gives "abc…****".
    /// </summary>
    private static string MaskToken(string token)
    {
        if (string.IsNullOrEmpty(token))
            return string.Empty;
        if (token.StartsWith("$"))
            return token; // Not masked: this is ENV var placeholder

        // Tokens of five or fewer characters are shown whole, followed by the same mask suffix.
        var visible = token.Length <= 5 ? token : token[..5];
        return visible + "…****";
    }
}
