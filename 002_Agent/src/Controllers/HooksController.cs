/*
 * Serves the authenticated HTTP API under api/hooks, plus one anonymous PreToolUse endpoint that a
 * tool runner calls before each tool use. That endpoint parses the raw JSON payload, asks
 * HooksService whether a configured hook matches the tool, and replies with a deny decision
 * carrying the hook's message, or with an empty 200 otherwise. Other endpoints read, save and
 * reload the hook configuration through HooksService, write a session's question answers as JSON
 * under the configured project root, and look up the newest AskUserQuestion tool use in a chat via
 * ChatService. Each endpoint catches its own exceptions: the hook endpoint fails open with an
 * empty 200, and the rest return 500 with a translated error.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Agent.Services;
using Agent.Models;
using Agent.Data;
using Agent.Hubs;

namespace Agent.Controllers;

public class StageFileRequest { public string Path { get; set; } = string.Empty; }

public class UndoFileRequest { public string Path { get; set; } = string.Empty; public bool IsUntracked { get; set; } }

public class CommitRequest { public string Message { get; set; } = string.Empty; public int ChatId { get; set; } public string TabId { get; set; } = string.Empty; }

public class PullRequest
{
    public string? Remote { get; set; }
    public string? Branch { get; set; }
}

public class PushRequest
{
    public string? Remote { get; set; }
    public string? Branch { get; set; }
}

public class CheckoutRequest { public string Target { get; set; } = ""; }
public class ResetRequest { public string CommitHash { get; set; } = ""; public bool Hard { get; set; } }
public class PreloadDiffsRequest { public List<PreloadFileInfo> Files { get; set; } = new(); }
public class PreloadFileInfo { public string Path { get; set; } = ""; public bool IsUntracked { get; set; } }
public class StashRequest { public string? Message { get; set; } }
public class BranchNameRequest { public string Name { get; set; } = ""; public bool Force { get; set; } }

public class StashPullRebaseRequest
{
    public bool PopStash { get; set; }
    public string? Message { get; set; }
}

/// <summary>
/// Body of the answer-question endpoint: SessionId becomes part of a file name and must be
/// non-empty, and only Answers is written into that file.
/// </summary>
public class QuestionAnswerRequest
{
    public string? SessionId { get; set; }
    public Dictionary<string, string>? Answers { get; set; }
}

public class DeferredQuestionData
{
    public string? SessionId { get; set; }
    public Dictionary<string, object>? Questions { get; set; }
    public Dictionary<string, string>? Answers { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Body of LicenseController's update endpoint; LicenseData is passed as-is to
/// LicenseService.UpdateLicense.
/// </summary>
public class UpdateLicenseRequest
{
    public string LicenseData { get; set; } = "";
}

[ApiController]
[Route("api/hooks")]
[Authorize]
public class HooksController : ControllerBase
{
    private readonly HooksService _hooksService;
    private readonly ILogger<HooksController> _logger;
    private readonly IConfiguration _configuration;
    private readonly ChatService _chatService;

    public HooksController(HooksService toolsService, ILogger<HooksController> logger, IConfiguration configuration, ChatService chatService)
    {
        _hooksService = toolsService;
        _logger = logger;
        _configuration = configuration;
        _chatService = chatService;
    }

    /// <summary>
    /// Execute PreToolUse hooks - denies tool calls that match a configured hook.
    /// </summary>
    [HttpPost("execute")]
    [AllowAnonymous]
    public async Task<IActionResult> ExecuteHook()
    {
        // Every exit from this handler except a matched hook is an empty 200, so parse errors,
        // unrelated events and service failures all let the tool run.
        try
        {
            // Read raw request body
            using var reader = new StreamReader(Request.Body);
            // Reading the raw body instead of binding a parameter means malformed JSON ends in the
            // inner catch and an allow response, not in an automatic 400 from model validation.
            var body = await reader.ReadToEndAsync();

            // Parse the hook payload
            HookRequest? hookRequest;
            try
            {
                hookRequest = Newtonsoft.Json.JsonConvert.DeserializeObject<HookRequest>(body);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Failed to parse hook payload: {Message}", ex.Message);
                return Ok(); // Allow tool to proceed if payload is malformed
            }

            // Only handle PreToolUse events that name a tool
            if (hookRequest?.HookEventName != "PreToolUse" || string.IsNullOrEmpty(hookRequest.ToolName))
            {
                // A null payload, as from a body of "null", yields a null event name here, so the
                // check short-circuits before hookRequest.ToolName is touched.
                return Ok(); // Not a PreToolUse event, allow
            }

            // Reached only for a non-null request whose event name is exactly "PreToolUse"
            // (ordinal comparison) and whose ToolName is non-empty; the whole request goes along
            // with the name, and a null result means no hook applies.
            var hook = await _hooksService.CheckToolAsync(hookRequest.ToolName, hookRequest);
            if (hook == null)
            {
                return Ok(); // Tool is not blocked, allow
            }

            _logger.LogInformation("Tool BLOCKED: {ToolName}, pattern: {Pattern}, session: {SessionId}",
                hookRequest.ToolName, hook.Pattern, hookRequest.SessionId);

            // Block the tool with reason message
            var response = new { hookSpecificOutput = new { hookEventName = "PreToolUse", permissionDecision = "deny", permissionDecisionReason = hook.Message } };
            // Returned as raw content, so the property names keep the exact casing written above
            // instead of passing through the MVC JSON formatter; hook.Message becomes the reason
            // given for the deny.
            return Content(Newtonsoft.Json.JsonConvert.SerializeObject(response), "application/json");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing hook event");
            return Ok(); // Default: allow tool on error
        }
    }

    /// <summary>
    /// Returns whatever HooksService currently holds; any failure becomes a 500 with a translated
    /// message.
    /// </summary>
    [HttpGet("config")]
    public ActionResult<HooksConfig> GetConfig()
    {
        try
        {
            var config = _hooksService.GetConfig();
            return Ok(config);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading hooks config");
            return StatusCode(500, new { error = "Failed to load configuration".Translate() });
        }
    }

    [HttpPost("config")]
    public async Task<ActionResult> SaveConfig([FromBody] HooksConfig config)
    {
        try
        {
            _logger.LogInformation("SaveConfig called");
            // Covers a JSON body of null, which binding can turn into a null config.
            if (config == null)
            {
                _logger.LogWarning("Config is null");
                return BadRequest(new { error = "Configuration cannot be null".Translate() });
            }

            await _hooksService.SaveConfigAsync(config);
            _logger.LogInformation("Hooks configuration saved successfully");
            return Ok(new { message = "Configuration saved successfully".Translate() });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving hooks config");
            return StatusCode(500, new { error = "Failed to save configuration".Translate() });
        }
    }

    [HttpPost("config/reload")]
    public async Task<ActionResult> ReloadConfig()
    {
        try
        {
            // Reloading is left entirely to HooksService; this action only reports success or a
            // 500.
            await _hooksService.ReloadConfigAsync();
            _logger.LogInformation("Hooks configuration reloaded");
            return Ok(new { message = "Configuration reloaded".Translate() });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reloading hooks config");
            return StatusCode(500, new { error = "Failed to reload configuration".Translate() });
        }
    }

    /// <summary>
    /// Stores answers as ProjectRoot/temp/deferred-answers-{SessionId}.json. WriteAllTextAsync
    /// overwrites, so a second submission for the same session replaces the first, and nothing in
    /// this controller reads the file back.
    /// </summary>
    [HttpPost("answer-question")]
    public async Task<ActionResult> SubmitQuestionAnswer([FromBody] QuestionAnswerRequest request)
    {
        try
        {
            if (request == null || string.IsNullOrEmpty(request.SessionId) || request.Answers == null)
            {
                return BadRequest(new { error = "Invalid request".Translate() });
            }

            _logger.LogInformation("Submitting question answers for session {SessionId}", request.SessionId);

            // Get temp directory path from configuration
            var projectPath = _configuration.GetValue<string>("ProjectRoot");
            if (string.IsNullOrEmpty(projectPath))
            {
                return StatusCode(500, new { error = "Project root not configured".Translate() });
            }

            var tempDir = Path.Combine(projectPath, "temp");
            if (!Directory.Exists(tempDir))
            {
                // The temp folder is created on first use, so a fresh project root needs no setup.
                Directory.CreateDirectory(tempDir);
            }

            // Save answers to temp file
            var deferredAnswersPath = Path.Combine(tempDir, $"deferred-answers-{request.SessionId}.json");
            // SessionId comes from the client, so both paths are resolved before comparing. For
            // example, "../x" gives temp/deferred-answers-../x.json, whose parent is a subfolder
            // of temp and is rejected, while "/../../y" resolves outside temp and fails the prefix
            // test.
            var tempDirFull = Path.GetFullPath(tempDir);
            var answersFull = Path.GetFullPath(deferredAnswersPath);
            // The trailing separator stops a sibling folder such as ".../temp2" from passing a
            // prefix test against ".../temp".
            if (!tempDirFull.EndsWith(Path.DirectorySeparatorChar))
            {
                tempDirFull += Path.DirectorySeparatorChar;
            }
            // The prefix test keeps the file under temp, and the parent-directory test also
            // rejects any subfolder of temp.
            if (!answersFull.StartsWith(tempDirFull, StringComparison.Ordinal)
                || Path.GetDirectoryName(answersFull) + Path.DirectorySeparatorChar != tempDirFull)
            {
                return BadRequest(new { error = "Invalid request".Translate() });
            }
            // Only the answers dictionary is written, as indented JSON; the session is identified
            // by the file name alone.
            var answersJson = Newtonsoft.Json.JsonConvert.SerializeObject(request.Answers, Newtonsoft.Json.Formatting.Indented);
            await System.IO.File.WriteAllTextAsync(deferredAnswersPath, answersJson);

            _logger.LogInformation("Question answers saved for session {SessionId} to {Path}", request.SessionId, deferredAnswersPath);
            return Ok(new { message = "Answers submitted successfully".Translate() });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error submitting question answers");
            return StatusCode(500, new { error = "Failed to submit answers".Translate() });
        }
    }

    /// <summary>
    /// Reports the newest AskUserQuestion tool use in the chat, or 404 when the chat is missing or
    /// has none.
    /// </summary>
    [HttpGet("pending-question/{chatId}")]
    public ActionResult GetPendingQuestion(int chatId)
    {
        try
        {
            var chat = _chatService.GetChatWithMessages(chatId);
            if (chat == null)
            {
                return NotFound(new { error = "Chat not found".Translate() });
            }

            // Find the most recent AskUserQuestion tool use message
            var questionMessage = chat.Messages
                .Where(m => m.MessageType == "toolUse")
                .OrderByDescending(m => m.Id)
                .Select(m => new { Message = m, Content = m.Content as ToolUseContent })
                .FirstOrDefault(x => x.Content?.Name == "AskUserQuestion");

            if (questionMessage == null)
            {
                return NotFound(new { error = "No pending question found".Translate() });
            }

            // Content is non-null here because the filter required its Name to equal
            // "AskUserQuestion"; input is that tool call's raw input.
            return Ok(new
            {
                messageId = questionMessage.Message.Id,
                sessionId = questionMessage.Message.SessionId,
                input = questionMessage.Content.Input
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading pending question");
            return StatusCode(500, new { error = "Failed to load pending question".Translate() });
        }
    }
}
