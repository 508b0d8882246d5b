/*
 * HTTP front for CommitService covering a repository overview, recent hashes, paged commit lists,
 * per-chat commits, single-commit lookup and assigning a commit to a chat. Each action wraps its
 * service call in try/catch, logs failures with the route values and returns 500 with the
 * exception message. A missing commit and an InvalidOperationException during assignment are the
 * only cases answered with 404 instead.
 */
using Agent.Services;
using Agent.DTOs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Agent.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class CommitsController : ControllerBase
{
    private readonly CommitService _commitService;
    private readonly ILogger<CommitsController> _logger;

    public CommitsController(CommitService commitService, ILogger<CommitsController> logger)
    {
        _commitService = commitService;
        _logger = logger;
    }

    /// <summary>
    /// Get overview of all repositories with commit counts
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetOverview()
    {
        try
        {
            var overview = await _commitService.GetOverviewAsync();
            return Ok(new { repositories = overview });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting commits overview");
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Get recent commit hashes for a repo (for auto-linking in messages)
    /// </summary>
    [HttpGet("{repo}/hashes")]
    public async Task<IActionResult> GetCommitHashes(string repo, [FromQuery] int limit = 50)
    {
        // "hashes" is a literal segment, so ASP.NET Core routing prefers this action over
        // {repo}/{hash} for a GET ending in /hashes.
        try
        {
            // limit reaches the service as given, defaulting to 50 when the query omits it.
            var hashes = await _commitService.GetRecentCommitHashesAsync(repo, limit);
            return Ok(new { repo, hashes });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting commit hashes for repo {Repo}", repo);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Get commits for a specific repository with pagination
    /// </summary>
    [HttpGet("{repo}")]
    public async Task<IActionResult> GetCommitsByRepo(
        string repo,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 100,
        [FromQuery] string branch = null,
        [FromQuery] string search = null)
    {
        try
        {
            // Page and pageSize come back exactly as requested; total comes from the service and
            // maxPage is counted from it.
            var (commits, total, _) =
                await _commitService.GetCommitsByRepoAsync(repo, page, pageSize, branch, search);

            // maxPage is ceiling division: total 250 with pageSize 100 gives (250 + 99) / 100 = 3,
            // and total 0 gives 0.
            return Ok(new
            {
                repo,
                commits,
                pagination = new
                {
                    page,
                    pageSize,
                    total,
                    maxPage = (total + pageSize - 1) / pageSize
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting commits for repo {Repo}", repo);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Get commits for a specific chat
    /// </summary>
    [HttpGet("chat/{chatId}")]
    public async Task<IActionResult> GetCommitsByChatId(int chatId, [FromQuery] string repo = null)
    {
        // The literal "chat" segment outranks {repo}, so /api/commits/chat/5 binds here rather
        // than to GetCommitByHash. An omitted repo reaches the service as null.
        try
        {
            var commits = await _commitService.GetCommitsByChatIdAsync(chatId, repo);
            return Ok(new { chatId, repo, commits });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting commits for chat {ChatId}", chatId);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Get commit details by hash
    /// </summary>
    [HttpGet("{repo}/{hash}")]
    public async Task<IActionResult> GetCommitByHash(string repo, string hash)
    {
        try
        {
            var commit = await _commitService.GetCommitByHashAsync(repo, hash);
            if (commit == null)
            {
                // hash and repo are supplied by name for the {hash} and {repo} placeholders in the
                // message.
                return NotFound(new { error = "Commit {hash} not found in {repo}".Translate(null, new Dictionary<string, string> { ["hash"] = hash, ["repo"] = repo }) });
            }

            return Ok(commit);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting commit {Hash} in repo {Repo}", hash, repo);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Assign a commit to a chat (or unassign if ChatId is null)
    /// </summary>
    [HttpPost("{id}/assign")]
    public async Task<IActionResult> AssignCommit(int id, [FromBody] AssignCommitRequest request)
    {
        try
        {
            // A null ChatId is passed through and means unassign, which also picks the message
            // below.
            await _commitService.AssignCommitAsync(id, request.ChatId);
            return Ok(new { message = request.ChatId.HasValue ? "Commit assigned".Translate() : "Commit unassigned".Translate() });
        }
        catch (InvalidOperationException ex)
        {
            // Answered with 404 without logging; any other exception falls to the logged 500
            // below.
            return NotFound(new { error = ex.Message });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error assigning commit {CommitId}", id);
            return StatusCode(500, new { error = ex.Message });
        }
    }
}
