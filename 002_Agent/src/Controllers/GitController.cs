/*
 * Exposes Git operations on a single working copy as an authorized REST API and broadcasts each
 * change to SignalR clients. Every action resolves its directory through GetDirectoryPathForRepo,
 * which ignores the repo identifier and returns GitService.RepositoryPath, and then hands the Git
 * work to GitService. Most mutating actions invalidate GitService's cached status for that
 * directory before re-reading it, so the status they send out reflects the change. Notifications
 * carry an action string that clients can switch on, and all of them except Reset's use the
 * gitStatusUpdated event name. Validation failures return 400, and any exception becomes a 500
 * carrying the exception message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Agent.Hubs;
using Agent.Services;

namespace Agent.Controllers;

/// <summary>
/// The [controller] token resolves to "Git", so the routes are api/Git/status, api/Git/commit and
/// so on, and ASP.NET Core matches them case-insensitively. Authorize applies to every action, so
/// none of these endpoints can be reached anonymously.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public class GitController : ControllerBase
{
    /// <summary>
    /// Does all of the repository work and holds the per-directory status cache. Actions call
    /// InvalidateCacheForDirectoryAsync on it before GetStatusForDirectoryAsync whenever they need
    /// a fresh status.
    /// </summary>
    private readonly GitService _gitService;
    /// <summary>
    /// Lets the controller push messages to clients connected to SvelteChatHub from outside a hub
    /// method. Most actions broadcast to Clients.All, while Commit targets a group named by the
    /// chat id when one is given.
    /// </summary>
    private readonly IHubContext<SvelteChatHub> _hubContext;
    private readonly ILogger<GitController> _logger;
    /// <summary>
    /// Used only by Commit, to raise a chat's commit counter after a commit record has been
    /// written.
    /// </summary>
    private readonly ChatService _chatService;
    /// <summary>
    /// Used only by Commit, to persist a Data.Commit row for each commit that produced a hash.
    /// </summary>
    private readonly CommitService _commitService;
    /// <summary>
    /// Read only inside IsDemoRepo, to fetch GIT_URL.
    /// </summary>
    private readonly BrandService _brandService;
    /// <summary>
    /// Sent both as the SignalR method name and as the type field of every payload. Reset is the
    /// one action that sends under a different literal method name, although its type field still
    /// uses this value.
    /// </summary>
    private const string GitStatusUpdatedEvent = "gitStatusUpdated";

    /// <summary>
    /// All six dependencies come from dependency injection and are stored as given. GitService's
    /// cache state therefore lives in whatever lifetime the container gives it, not in this
    /// controller.
    /// </summary>
    public GitController(GitService gitService, IHubContext<SvelteChatHub> hubContext, ILogger<GitController> logger, ChatService chatService, CommitService commitService, BrandService brandService)
    {
        _gitService = gitService;
        _hubContext = hubContext;
        _logger = logger;
        _chatService = chatService;
        _commitService = commitService;
        _brandService = brandService;
    }

    /// <summary>
    /// Gets the directory path for a given repository identifier
    /// </summary>
    /// <param name="repo">The repository identifier</param>
    /// <returns>The full directory path for the repository</returns>
    private string GetDirectoryPathForRepo(string repo)
    {
        // GitService.RepositoryPath already points to the correct repository directory,
        // so the repository identifier is not mapped to a subdirectory.
        return _gitService.RepositoryPath;
    }

    /// <summary>
    /// The repo argument plays no part in the result. The decision rests only on the GIT_URL
    /// environment value, via BrandService, containing "Cyririo/Demo" in any letter case. An unset
    /// or empty GIT_URL always means this is not a demo repo, so every repo identifier gets the
    /// same answer.
    /// </summary>
    private bool IsDemoRepo(string repo)
    {
        string gitUrl = _brandService.GetEnvVar("GIT_URL");
        return !string.IsNullOrEmpty(gitUrl) && gitUrl.Contains("Cyririo/Demo", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The repo query value only appears in log messages here. The directory comes from
    /// GitService.RepositoryPath whatever repo is passed.
    /// </summary>
    [HttpGet("status")]
    public async Task<IActionResult> GetStatus([FromQuery] string repo = "project")
    {
        try
        {
            _logger.LogDebug("GitController.GetStatus called for repo: {Repo}", repo);

            var directoryPath = GetDirectoryPathForRepo(repo);

            // Check for cache invalidation header
            var invalidateCache = Request.Headers.ContainsKey("X-Invalidate-Cache") &&
                                  Request.Headers["X-Invalidate-Cache"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase);

            // The cache is dropped only when the X-Invalidate-Cache header equals "true", in any
            // letter case. For example, "TRUE" forces a fresh read, while "1", "yes" or a missing
            // header all read through the cache.
            if (invalidateCache)
            {
                _logger.LogDebug("Invalidating git status cache due to client request");
                await _gitService.InvalidateCacheForDirectoryAsync(directoryPath);
            }

            // The status object, with its Branch and Files collection, is serialized back to the
            // client unchanged.
            var status = await _gitService.GetStatusForDirectoryAsync(directoryPath);
            _logger.LogDebug("Git status retrieved successfully: {Branch}, {FileCount} files", status.Branch, status.Files.Count);
            return Ok(status);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting git status in GitController for repo: {Repo}", repo);
            // Every failure, including a failure inside the cache invalidation, turns into a 500
            // whose body holds only the exception message.
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// max is passed to GitService as received. No clamping happens here, so 0 or negative values
    /// reach GetRecentCommitsInDirectoryAsync unchanged.
    /// </summary>
    [HttpGet("commits")]
    public async Task<IActionResult> GetCommits([FromQuery] int max = 10, [FromQuery] string repo = "project")
    {
        try
        {
            var directoryPath = GetDirectoryPathForRepo(repo);
            var commits = await _gitService.GetRecentCommitsInDirectoryAsync(directoryPath, max);
            return Ok(commits);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting git commits for repo: {Repo}", repo);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Returns whatever collection GitService produces for the resolved directory, serialized
    /// as-is.
    /// </summary>
    [HttpGet("branches")]
    public async Task<IActionResult> GetBranches([FromQuery] string repo = "project")
    {
        try
        {
            var directoryPath = GetDirectoryPathForRepo(repo);
            var branches = await _gitService.GetBranchesInDirectoryAsync(directoryPath);
            return Ok(branches);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting git branches for repo: {Repo}", repo);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Stages a single path and then broadcasts the resulting status to every connected client,
    /// tagging the payload with action "fileStaged" and the path.
    /// </summary>
    [HttpPost("stage")]
    public async Task<IActionResult> StageFile([FromBody] StageFileRequest request, [FromQuery] string repo = "project")
    {
        try
        {
            // A null, empty or whitespace-only path is rejected with 400 before any Git call.
            if (string.IsNullOrWhiteSpace(request.Path))
            {
                return BadRequest(new { error = "File path is required".Translate() });
            }

            var directoryPath = GetDirectoryPathForRepo(repo);
            // No explicit cache invalidation follows this call, unlike Commit, Checkout and the
            // branch actions, so the status read next comes straight from
            // GetStatusForDirectoryAsync.
            await _gitService.StageFileInDirectoryAsync(directoryPath, request.Path);
            
            // Get updated status
            var gitStatus = await _gitService.GetStatusForDirectoryAsync(directoryPath);

            // Notify all clients of the update for this repo
            await _hubContext.Clients.All.SendAsync(GitStatusUpdatedEvent, new
            {
                type = GitStatusUpdatedEvent,
                repo = repo,
                timestamp = DateTime.UtcNow,
                action = "fileStaged",
                filePath = request.Path,
                status = gitStatus
            });

            // This line is reached only after the awaited broadcast. If SendAsync throws, the file
            // stays staged but the caller receives a 500 from the catch below.
            return Ok(new { success = true, message = "File staged successfully".Translate() });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error staging file {Path} for repo: {Repo}", request.Path, repo);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Mirrors StageFile step for step, but calls UnstageFileInDirectoryAsync and tags the
    /// broadcast with "fileUnstaged".
    /// </summary>
    [HttpPost("unstage")]
    public async Task<IActionResult> UnstageFile([FromBody] StageFileRequest request, [FromQuery] string repo = "project")
    {
        try
        {
            if (string.IsNullOrWhiteSpace(request.Path))
            {
                return BadRequest(new { error = "File path is required".Translate() });
            }

            var directoryPath = GetDirectoryPathForRepo(repo);
            await _gitService.UnstageFileInDirectoryAsync(directoryPath, request.Path);
            
            // Get updated status
            var gitStatus = await _gitService.GetStatusForDirectoryAsync(directoryPath);

            // Notify all clients of the update for this repo
            await _hubContext.Clients.All.SendAsync(GitStatusUpdatedEvent, new
            {
                type = GitStatusUpdatedEvent,
                repo = repo,
                timestamp = DateTime.UtcNow,
                action = "fileUnstaged",
                filePath = request.Path,
                status = gitStatus
            });

            // As in StageFile, a broadcast failure surfaces as a 500 even though the unstage has
            // already taken effect.
            return Ok(new { success = true, message = "File unstaged successfully".Translate() });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error unstaging file {Path} for repo: {Repo}", request.Path, repo);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Runs the whole commit workflow in one request. If the tree has no changes, it only pushes
    /// commits that are already waiting, or reports that there is nothing to do. Otherwise it
    /// stages everything, commits with the given message, pushes to origin unless the repo is a
    /// demo repo, records the commit, refreshes the status and notifies clients in the background.
    /// </summary>
    [HttpPost("commit")]
    public async Task<IActionResult> Commit([FromBody] CommitRequest request, [FromQuery] string repo = "project")
    {
        try
        {
            // The message is checked first. A whitespace-only message gets a 400 before any Git
            // call, so nothing is staged.
            if (string.IsNullOrWhiteSpace(request.Message))
            {
                return BadRequest(new { error = "Commit message is required".Translate() });
            }

            var directoryPath = GetDirectoryPathForRepo(repo);
            // The demo decision is made once and reused by both push paths below, so one request
            // always treats the push the same way.
            bool isDemoRepo = IsDemoRepo(repo);

            // Check if there are any uncommitted changes first
            var status = await _gitService.GetStatusForDirectoryAsync(directoryPath);
            // Either signal is enough to count as dirty. For example, IsClean true with one entry
            // in Files still counts as having changes and goes on to stage and commit.
            bool hasUncommittedChanges = !status.IsClean || status.Files.Any();

            // In this branch nothing is staged or committed. The only possible Git write is a push
            // of commits that already exist.
            if (!hasUncommittedChanges)
            {
                // No uncommitted changes, check if there are unpushed commits
                bool hasUnpushed = await _gitService.HasUnpushedCommitsAsync(directoryPath);

                if (hasUnpushed)
                {
                    // For a demo repo no push is attempted and no hub notification is sent. Only
                    // the cache is invalidated, and the response carries demo = true.
                    if (isDemoRepo)
                    {
                        // For demo repos, skip push if no changes to commit but there are unpushed commits
                        await _gitService.InvalidateCacheForDirectoryAsync(directoryPath);
                        return Ok(new
                        {
                            success = true,
                            message = "No changes to commit, but pushed existing commits".Translate(),
                            staged = false,
                            committed = true,
                            output = "Push: Skipped (demo repo)".Translate(),
                            pushed = true,
                            demo = true
                        });
                    }

                    // The remote is fixed to "origin" and no branch is passed. Unlike the Push
                    // action, this path takes no remote or branch from the request.
                    var rawRetryPushOutput = await _gitService.PushInDirectoryAsyncWithRemote(directoryPath, "origin");
                    var retryPushOutput = rawRetryPushOutput;

                    await _gitService.InvalidateCacheForDirectoryAsync(directoryPath);

                    // Success is judged by a case-sensitive scan of the push text. For example,
                    // "Everything up-to-date" counts as success, and any output containing "error:
                    // failed to push some refs" counts as failure.
                    bool retryPushSucceeded = !retryPushOutput.Contains("fatal:") &&
                                           !retryPushOutput.Contains("error:");

                    // Send notification in background (non-blocking)
                    _ = Task.Run(async () =>
                    {
                        // This runs on a thread-pool task that is never awaited, so the HTTP
                        // response does not wait for the broadcast. Exceptions inside it are only
                        // logged and never reach the caller.
                        try
                        {
                            await _hubContext.Clients.All.SendAsync(GitStatusUpdatedEvent, new
                            {
                                type = GitStatusUpdatedEvent,
                                repo = repo,
                                timestamp = DateTime.UtcNow,
                                action = retryPushSucceeded ? "pushCompleted" : "pushFailed",
                                output = retryPushOutput,
                                repository = true
                            });
                        }
                        catch (Exception ex)
                        {
                            // Nothing is retried or sent to clients on failure; the error only
                            // goes to the log.
                            _logger.LogError(ex, "Error in background status update process");
                        }
                    });

                    // success carries the push result. The message switches to a translated "Push
                    // failed" template that embeds the raw push output through the "output"
                    // placeholder.
                    return Ok(new
                    {
                        success = retryPushSucceeded,
                        message = retryPushSucceeded ?
                            "No changes to commit, but pushed existing commits".Translate() :
                            "Push failed:\n{output}".Translate(null, new Dictionary<string, string> { { "output", retryPushOutput } }),
                        staged = false,
                        committed = true,
                        output = retryPushOutput,
                        pushed = true
                    });
                }
                else
                {
                    // No uncommitted changes and no unpushed commits
                    return Ok(new
                    {
                        success = true,
                        message = "No changes to commit".Translate(),
                        staged = false,
                        committed = false,
                        pushed = true
                    });
                }
            }

            // Each step adds one section to outputs, and the sections are joined with blank lines
            // later. The three flags start false and are raised only by the steps below.
            var outputs = new List<string>();
            bool stagedAnything = false;
            bool committedAnything = false;
            bool pushedAnything = false;

            // Stage all changes
            var rawStageOutput = await _gitService.StageAllInDirectoryAsyncWithOutput(directoryPath);
            // stagedAnything follows whether the staging call returned any text, not a count of
            // staged files. Empty or whitespace output records "No changes to stage" instead.
            var stageOutput = rawStageOutput;
            if (!string.IsNullOrWhiteSpace(stageOutput))
            {
                outputs.Add("Stage:\n{output}".Translate(null, new Dictionary<string, string> { { "output", stageOutput.Trim() } }));
                stagedAnything = true;
            }
            else
            {
                outputs.Add("Stage: No changes to stage".Translate());
            }

            // Create the commit - this gives us the commit hash
            var rawCommitResult = await _gitService.CommitInDirectoryAsyncWithOutput(directoryPath, request.Message);
            // Item1 holds the commit result whose Hash gates the database record. Item2 is the
            // textual output shown to the user.
            var commitResult = rawCommitResult.Item1;
            var commitOutput = rawCommitResult.Item2;

            // Add commit output
            if (!string.IsNullOrWhiteSpace(commitOutput))
            {
                // committedAnything depends only on the commit output having text. Together with a
                // non-empty Hash, it decides whether a commit record is written below.
                outputs.Add("Commit:\n{output}".Translate(null, new Dictionary<string, string> { { "output", commitOutput.Trim() } }));
                committedAnything = true;
            }

            // Push, but skip for demo repos
            string pushOutput;
            // Both pushOutput and pushSucceeded are assigned only in the non-demo branch, and
            // nothing after the if reads them.
            bool pushSucceeded;
            // A demo repo adds a "skipped" section and still sets pushedAnything, so the client
            // sees pushed = true without any push happening.
            if (isDemoRepo)
            {
                outputs.Add("Push: Skipped (demo repo)".Translate());
                pushedAnything = true;
            }
            else
            {
                var rawPushOutput = await _gitService.PushInDirectoryAsyncWithRemote(directoryPath, "origin");
                pushOutput = rawPushOutput;
                // This is the same textual check as the retry path: a push fails when its output
                // contains "fatal:" or "error:".
                pushSucceeded = !pushOutput.Contains("fatal:") && !pushOutput.Contains("error:");

                // Add push output if there is any
                if (!string.IsNullOrWhiteSpace(pushOutput))
                {
                    outputs.Add("Push:\n{output}".Translate(null, new Dictionary<string, string> { { "output", pushOutput.Trim() } }));
                    // pushedAnything becomes true only when there was push output and it held no
                    // failure marker. Empty output adds "Everything up-to-date" and leaves the
                    // flag false.
                    pushedAnything = pushSucceeded;
                }
                else
                {
                    outputs.Add("Push: Everything up-to-date".Translate());
                }
            }

            // Combine all outputs with proper formatting
            var combinedOutput = string.Join("\n\n", outputs);

            // Create commit record in database if we have commit info
            if (committedAnything && !string.IsNullOrEmpty(commitResult.Hash))
            {
                // A failure while writing the record is caught here and only logged. The Git
                // commit and push have already happened, so the request still returns success.
                try
                {
                    // Capture current branch name for postmortem purposes
                    string? branchName = null;
                    // The branch lookup uses GetStatusAsync with no directory argument. Any
                    // exception from it is swallowed and the record is stored with a null
                    // BranchName.
                    try
                    {
                        var currentStatus = await _gitService.GetStatusAsync();
                        branchName = currentStatus.Branch;
                    }
                    catch
                    {
                        // If we can't get branch info, continue without it
                    }

                    // Persist commit record
                    var commitRecord = new Data.Commit
                    {
                        Hash = commitResult.Hash,
                        Message = request.Message,
                        Date = DateTime.UtcNow,
                        Repo = repo,
                        ChatId = request.ChatId > 0 ? request.ChatId : null, // Associate with chat if available
                        CreatedAt = DateTime.UtcNow,
                        BranchName = branchName // Store branch name for postmortem
                    };
                    // A ChatId of zero or below is stored as null, so that commit attaches to no
                    // chat. CreateCommit is called synchronously inside the surrounding try.
                    _commitService.CreateCommit(commitRecord);
                    
                    // Increment commit count on chat
                    if (request.ChatId > 0)
                    {
                        // This runs only for a positive ChatId and only after CreateCommit
                        // returned, so a failed insert also skips the counter increment.
                        _chatService.IncrementCommits(request.ChatId);
                    }
                }
                catch (Exception commitDbEx)
                {
                    _logger.LogError(commitDbEx, "Failed to create commit record for hash {Hash}", commitResult.Hash);
                }
            }

            // The cache must be dropped here, otherwise the status read next could still show the
            // files as modified and the branch as ahead of its remote.
            await _gitService.InvalidateCacheForDirectoryAsync(directoryPath);

            // Get the updated status once - this is the only check needed
            var gitStatus = await _gitService.GetStatusForDirectoryAsync(directoryPath);

            // Send notification in background (non-blocking)
            _ = Task.Run(async () =>
            {
                // This runs after the response has been prepared and is not awaited. A positive
                // ChatId sends to the SignalR group named by that id as a string, and any other
                // value sends to every client.
                try
                {
                    // The time is captured once, so timestamp and commitDate in the payload are
                    // always equal.
                    var timestamp = DateTime.UtcNow;

                    // Group payloads also carry chatId. Both variants echo tabId and the combined
                    // output so the client can route and display the result.
                    if (request.ChatId > 0)
                    {
                        await _hubContext.Clients.Group(request.ChatId.ToString()).SendAsync(GitStatusUpdatedEvent, new
                        {
                            type = GitStatusUpdatedEvent,
                            repo = repo,
                            timestamp = timestamp,
                            action = "commitCreated",
                            commitHash = commitResult.Hash,
                            commitMessage = request.Message,
                            commitDate = timestamp,
                            chatId = request.ChatId.ToString(),
                            tabId = request.TabId,
                            output = combinedOutput,
                            staged = stagedAnything,
                            committed = committedAnything,
                            pushed = pushedAnything,
                            repository = true,
                            status = gitStatus
                        });
                    }
                    else
                    {
                        await _hubContext.Clients.All.SendAsync(GitStatusUpdatedEvent, new
                        {
                            type = GitStatusUpdatedEvent,
                            repo = repo,
                            timestamp = timestamp,
                            action = "commitCreated",
                            commitHash = commitResult.Hash,
                            commitMessage = request.Message,
                            commitDate = timestamp,
                            tabId = request.TabId,
                            output = combinedOutput,
                            staged = stagedAnything,
                            committed = committedAnything,
                            pushed = pushedAnything,
                            repository = true,
                            status = gitStatus
                        });
                    }
                }
                catch (Exception ex)
                {
                    // After logging, a reduced "commitError" payload goes to the same audience
                    // that the failed send targeted: the chat group or all clients.
                    _logger.LogError(ex, "Error in background celebration process");
                    if (request.ChatId > 0)
                    {
                        await _hubContext.Clients.Group(request.ChatId.ToString()).SendAsync(GitStatusUpdatedEvent, new
                        {
                            type = GitStatusUpdatedEvent,
                            repo = repo,
                            timestamp = DateTime.UtcNow,
                            action = "commitError",
                            message = ex.Message,
                            chatId = request.ChatId.ToString()
                        });
                    }
                    else
                    {
                        await _hubContext.Clients.All.SendAsync(GitStatusUpdatedEvent, new
                        {
                            type = GitStatusUpdatedEvent,
                            repo = repo,
                            timestamp = DateTime.UtcNow,
                            action = "commitError",
                            message = ex.Message
                        });
                    }
                }
            });

            // This path always reports success = true, even when the push output held an error.
            // The staged, committed and pushed flags tell the caller which steps actually did
            // something, demo mirrors IsDemoRepo, and demonstration is always true.
            return Ok(new
            {
                success = true,
                message = "Commit completed successfully!".Translate(),
                output = combinedOutput,
                staged = stagedAnything,
                committed = committedAnything,
                pushed = pushedAnything,
                repository = true,
                demo = isDemoRepo,
                demonstration = true
            });
        }
        catch (Exception ex)
        {
            // This is reached by failures in staging, committing, pushing, the status read or the
            // cache invalidation. Record-writing errors are handled separately above.
            _logger.LogError(ex, "Error creating commit for repo: {Repo}", repo);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Pull changes from a remote repository to the specified repository directory.
    /// </summary>
    /// <param name="request">Pull request containing remote and branch information (optional)</param>
    /// <param name="repo">Repository identifier (project, prompt, docs, or source)</param>
    /// <returns>Pull result with status and output information</returns>
    /// <response code="200">Pull operation completed successfully</response>
    /// <response code="500">Pull operation failed due to Git errors or network issues</response>
    [HttpPost("pull")]
    public async Task<IActionResult> Pull([FromBody] PullRequest? request = null, [FromQuery] string repo = "project")
    {
        // A missing request body is allowed, because every field is read through request?.
        try
        {
            var directoryPath = GetDirectoryPathForRepo(repo);
            // request.Remote is read only after request?.Remote proved non-blank, which means
            // request is not null. A blank or absent remote falls back to "origin".
            var remote = string.IsNullOrWhiteSpace(request?.Remote) ? "origin" : request.Remote;
            // A blank branch becomes null, so GitService receives no branch and decides the pull
            // target itself.
            var branch = string.IsNullOrWhiteSpace(request?.Branch) ? null : request.Branch;
            
            // The pull output is not scanned for "fatal:" or "error:" as push output is. Any pull
            // that returns without throwing is reported as successful.
            var output = await _gitService.PullInDirectoryAsync(directoryPath, remote, branch);

            // Invalidate cache after pull
            await _gitService.InvalidateCacheForDirectoryAsync(directoryPath);

            // Send notification in background (non-blocking)
            _ = Task.Run(async () =>
            {
                // This background broadcast carries no status object, only the remote, the branch
                // and the raw output. Clients must fetch the status themselves.
                try
                {
                    await _hubContext.Clients.All.SendAsync(GitStatusUpdatedEvent, new
                    {
                        type = GitStatusUpdatedEvent,
                        repo = repo,
                        timestamp = DateTime.UtcNow,
                        action = "pullCompleted",
                        remote = remote,
                        branch = branch,
                        output = output
                    });
                }
                catch (Exception ex)
                {
                    // If the first send throws, the error is logged and a "pullError" payload is
                    // attempted to all clients from the same task.
                    _logger.LogError(ex, "Error in background file list update process");
                    await _hubContext.Clients.All.SendAsync(GitStatusUpdatedEvent, new
                    {
                        type = GitStatusUpdatedEvent,
                        repo = repo,
                        timestamp = DateTime.UtcNow,
                        action = "pullError",
                        message = ex.Message
                    });
                }
            });

            // output and result carry the same text, so both field names are filled for the
            // caller.
            return Ok(new 
            { 
                success = true, 
                message = "Pull completed successfully!".Translate(),
                output = output,
                result = output,
                repository = true
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error pulling changes for repo: {Repo}", repo);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Push committed changes from the specified repository directory to its remote.
    /// </summary>
    /// <param name="request">Push request containing remote and branch information (optional)</param>
    /// <param name="repo">Repository identifier (project, prompt, docs, or source)</param>
    /// <returns>Push result with status and output information</returns>
    /// <response code="200">Push operation completed successfully</response>
    /// <response code="500">Push operation failed due to Git errors, network issues, or authentication problems</response>
    [HttpPost("push")]
    public async Task<IActionResult> Push([FromBody] PushRequest? request = null, [FromQuery] string repo = "project")
    {
        // The remote and branch defaults follow the same rules as in Pull: a blank remote becomes
        // "origin" and a blank branch becomes null.
        try
        {
            var directoryPath = GetDirectoryPathForRepo(repo);
            var remote = string.IsNullOrWhiteSpace(request?.Remote) ? "origin" : request.Remote;
            var branch = string.IsNullOrWhiteSpace(request?.Branch) ? null : request.Branch;
            
            // Skip pushing to demo repository
            if (IsDemoRepo(repo))
            {
                // For a demo repo the action returns before any Git call. There is no cache
                // invalidation and no broadcast, and the response reports success with a "skipped"
                // output.
                return Ok(new { 
                    success = true, 
                    message = "Push completed successfully".Translate(), 
                    output = "Push: Skipped (demo repo)".Translate(),
                    demo = true
                });
            }
            
            // Unlike the push in Commit, this call passes the caller's remote and branch through.
            var output = await _gitService.PushInDirectoryAsyncWithRemote(directoryPath, remote, branch);
            // The same textual test as in Commit: any "fatal:" or "error:" in the output marks the
            // push as failed.
            bool pushSucceeded = !output.Contains("fatal:") && !output.Contains("error:");

            // The cache is dropped whether or not the push succeeded, because a failed push may
            // still have updated remote-tracking state.
            await _gitService.InvalidateCacheForDirectoryAsync(directoryPath);

            // This broadcast is awaited. A send failure lands in the catch and returns a 500 even
            // though the push has already run.
            await _hubContext.Clients.All.SendAsync(GitStatusUpdatedEvent, new
            {
                type = GitStatusUpdatedEvent,
                repo = repo,
                timestamp = DateTime.UtcNow,
                action = pushSucceeded ? "pushCompleted" : "pushFailed",
                remote = remote,
                branch = branch
            });

            // Push output is returned as-is. As in Commit, it is scanned for "fatal:" or
            // "error:", and the result is carried in success.
            return Ok(new 
            { 
                success = pushSucceeded, 
                message = pushSucceeded ?
                    Extensions.Translate("Push completed successfully") :
                    "Push failed:\n{output}".Translate(null, new Dictionary<string, string> { { "output", output } }), 
                output = output
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error pushing changes for repo: {Repo}", repo);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Target can be a branch name or a commit hash and is passed untrimmed, unlike SwitchBranch,
    /// which trims the name first.
    /// </summary>
    [HttpPost("checkout")]
    public async Task<IActionResult> Checkout([FromBody] CheckoutRequest request, [FromQuery] string repo = "project")
    {
        try
        {
            if (string.IsNullOrWhiteSpace(request.Target))
            {
                return BadRequest(new { error = "Branch or commit hash is required".Translate() });
            }

            var directoryPath = GetDirectoryPathForRepo(repo);
            
            // The checkout result text is discarded here. Only success or an exception matters to
            // this action.
            await _gitService.CheckoutInDirectoryAsync(directoryPath, request.Target);

            await _gitService.InvalidateCacheForDirectoryAsync(directoryPath);
            
            // Get updated status once
            var gitStatus = await _gitService.GetStatusForDirectoryAsync(directoryPath);

            // Awaited like Push's broadcast, so a hub failure after a successful checkout still
            // produces a 500.
            await _hubContext.Clients.All.SendAsync(GitStatusUpdatedEvent, new
            {
                type = GitStatusUpdatedEvent,
                repo = repo,
                timestamp = DateTime.UtcNow,
                action = "checkoutCompleted",
                target = request.Target,
                status = gitStatus
            });

            return Ok(new 
            { 
                success = true, 
                message = "Checkout completed successfully".Translate(),
                repository = true 
            });
        }
        catch (Exception ex)
        {
            // Logs the target that was requested, so a failed checkout can be traced back to the
            // ref the client sent.
            _logger.LogError(ex, "Error checking out {Target} for repo: {Repo}", request.Target, repo);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Takes no body. It discards all local changes in the directory through GitService, then
    /// refreshes and broadcasts the status.
    /// </summary>
    [HttpPost("undo-all")]
    public async Task<IActionResult> UndoAll([FromQuery] string repo = "project")
    {
        try
        {
            var directoryPath = GetDirectoryPathForRepo(repo);
            
            await _gitService.UndoAllChangesInDirectoryAsync(directoryPath);

            await _gitService.InvalidateCacheForDirectoryAsync(directoryPath);
            
            // The status snapshot is taken before the background task starts, so the task
            // broadcasts this value and does no Git work of its own.
            var gitStatus = await _gitService.GetStatusForDirectoryAsync(directoryPath);

            // Send notification in background (non-blocking)
            _ = Task.Run(async () =>
            {
                try
                {
                    await _hubContext.Clients.All.SendAsync(GitStatusUpdatedEvent, new
                    {
                        type = GitStatusUpdatedEvent,
                        repo = repo,
                        timestamp = DateTime.UtcNow,
                        action = "undoAllCompleted",
                        status = gitStatus
                    });
                }
                catch (Exception ex)
                {
                    // On a failed broadcast the error is logged and an "undoAllError" payload is
                    // attempted to all clients.
                    _logger.LogError(ex, "Error in background file list update process");
                    await _hubContext.Clients.All.SendAsync(GitStatusUpdatedEvent, new
                    {
                        type = GitStatusUpdatedEvent,
                        repo = repo,
                        timestamp = DateTime.UtcNow,
                        action = "undoAllError",
                        message = ex.Message
                    });
                }
            });

            return Ok(new 
            { 
                success = true, 
                message = "Undo all changes completed successfully!".Translate(),
                repository = true
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error undoing all changes for repo: {Repo}", repo);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Reverts one path. IsUntracked is forwarded to GitService, which uses it to pick how the file
    /// is undone, and the same flag is logged.
    /// </summary>
    [HttpPost("undo-file")]
    public async Task<IActionResult> UndoFile([FromBody] UndoFileRequest request, [FromQuery] string repo = "project")
    {
        try
        {
            // The path is checked before logging or any Git call, so an empty path never reaches
            // GitService.
            if (string.IsNullOrWhiteSpace(request.Path))
            {
                return BadRequest(new { error = "File path is required".Translate() });
            }

            var directoryPath = GetDirectoryPathForRepo(repo);
            
            _logger.LogInformation("UndoFile endpoint called with path: '{Path}', isUntracked: {IsUntracked}, repo: {Repo}", 
                request.Path, request.IsUntracked, repo);
            
            // Relies on the client's IsUntracked value; the controller does not check it against
            // the current status.
            await _gitService.UndoFileChangesInDirectoryAsync(directoryPath, request.Path, request.IsUntracked);

            await _gitService.InvalidateCacheForDirectoryAsync(directoryPath);
            
            var gitStatus = await _gitService.GetStatusForDirectoryAsync(directoryPath);

            // Send notification in background (non-blocking)
            _ = Task.Run(async () =>
            {
                // Background broadcast of "fileUndoCompleted" with the path and the snapshot read
                // above. Like UndoAll, it is not awaited.
                try
                {
                    await _hubContext.Clients.All.SendAsync(GitStatusUpdatedEvent, new
                    {
                        type = GitStatusUpdatedEvent,
                        repo = repo,
                        timestamp = DateTime.UtcNow,
                        action = "fileUndoCompleted",
                        filePath = request.Path,
                        status = gitStatus
                    });
                }
                catch (Exception ex)
                {
                    // The fallback payload "fileUndoError" still names the path, so clients can
                    // tell which file's undo went wrong.
                    _logger.LogError(ex, "Error in background file list update process for {Path}", request.Path);
                    await _hubContext.Clients.All.SendAsync(GitStatusUpdatedEvent, new
                    {
                        type = GitStatusUpdatedEvent,
                        repo = repo,
                        timestamp = DateTime.UtcNow,
                        action = "fileUndoError",
                        filePath = request.Path,
                        message = ex.Message
                    });
                }
            });

            return Ok(new 
            { 
                success = true, 
                message = "File undo completed successfully!".Translate(),
                repository = true
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error undoing file {Path} for repo: {Repo}", request.Path, repo);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// request?.Message lets a missing body through, and GitService then receives a null message.
    /// </summary>
    [HttpPost("stash")]
    public async Task<IActionResult> Stash([FromBody] StashRequest request, [FromQuery] string repo = "project")
    {
        try
        {
            var directoryPath = GetDirectoryPathForRepo(repo);
            
            // The stash output text is both broadcast and returned as result.
            var result = await _gitService.StashInDirectoryAsync(directoryPath, request?.Message);

            await _gitService.InvalidateCacheForDirectoryAsync(directoryPath);
            
            var gitStatus = await _gitService.GetStatusForDirectoryAsync(directoryPath);

            // Awaited broadcast, so a hub failure after the stash succeeded yields a 500.
            await _hubContext.Clients.All.SendAsync(GitStatusUpdatedEvent, new
            {
                type = GitStatusUpdatedEvent,
                repo = repo,
                timestamp = DateTime.UtcNow,
                action = "stashCompleted",
                result = result,
                status = gitStatus
            });

            return Ok(new 
            { 
                success = true, 
                message = "Stash completed successfully".Translate(),
                result = result,
                repository = true
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error stashing changes for repo: {Repo}", repo);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Read-only. It wraps GitService's list in a success envelope and neither invalidates the
    /// cache nor broadcasts.
    /// </summary>
    [HttpGet("stash-list")]
    public async Task<IActionResult> StashList([FromQuery] string repo = "project")
    {
        try
        {
            var directoryPath = GetDirectoryPathForRepo(repo);
            var stashes = await _gitService.StashListInDirectoryAsync(directoryPath);
            return Ok(new { success = true, stashes = stashes });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error listing stashes for repo: {Repo}", repo);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// index comes from the query string. For example, ?index=2 calls the overload that takes 2,
    /// and no index calls the overload without one. The value is not range-checked here.
    /// </summary>
    [HttpPost("stash-pop")]
    public async Task<IActionResult> StashPop([FromQuery] int? index, [FromQuery] string repo = "project")
    {
        try
        {
            var directoryPath = GetDirectoryPathForRepo(repo);
            
            var result = index.HasValue 
                ? await _gitService.StashPopInDirectoryAsync(directoryPath, index.Value)
                : await _gitService.StashPopInDirectoryAsync(directoryPath);

            // The pop changes the working tree, so the cache is dropped before the status is
            // re-read for the broadcast.
            await _gitService.InvalidateCacheForDirectoryAsync(directoryPath);
            
            var gitStatus = await _gitService.GetStatusForDirectoryAsync(directoryPath);

            await _hubContext.Clients.All.SendAsync(GitStatusUpdatedEvent, new
            {
                type = GitStatusUpdatedEvent,
                repo = repo,
                timestamp = DateTime.UtcNow,
                action = "stashPopCompleted",
                result = result,
                status = gitStatus
            });

            return Ok(new 
            { 
                success = true, 
                message = "Stash pop completed successfully".Translate(),
                result = result,
                repository = true
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error popping stash for repo: {Repo}", repo);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// The trimmed name is what goes to Git, while the broadcast payload and the success message
    /// use request.Name as it was sent.
    /// </summary>
    [HttpPost("create-branch")]
    public async Task<IActionResult> CreateBranch([FromBody] BranchNameRequest request, [FromQuery] string repo = "project")
    {
        try
        {
            if (string.IsNullOrWhiteSpace(request.Name))
            {
                return BadRequest(new { error = "Branch name is required".Translate() });
            }

            var directoryPath = GetDirectoryPathForRepo(repo);
            
            // Creation result text from GitService is forwarded in both the broadcast and the
            // response.
            var result = await _gitService.CreateBranchInDirectoryAsync(directoryPath, request.Name.Trim());

            await _gitService.InvalidateCacheForDirectoryAsync(directoryPath);
            
            var gitStatus = await _gitService.GetStatusForDirectoryAsync(directoryPath);

            await _hubContext.Clients.All.SendAsync(GitStatusUpdatedEvent, new
            {
                type = GitStatusUpdatedEvent,
                repo = repo,
                timestamp = DateTime.UtcNow,
                action = "branchCreated",
                branchName = request.Name,
                result = result,
                status = gitStatus
            });

            return Ok(new 
            { 
                success = true, 
                message = "Branch '{name}' created successfully".Translate(null, new() { ["name"] = request.Name }),
                result = result,
                repository = true
            });
        }
        catch (Exception ex)
        {
            // request?.Name keeps the log call from throwing if request itself was null when the
            // exception occurred.
            _logger.LogError(ex, "Error creating branch {Name} for repo: {Repo}", request?.Name, repo);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Uses the same CheckoutInDirectoryAsync call as Checkout, but trims the name, returns the
    /// checkout output and tags the broadcast "branchSwitched".
    /// </summary>
    [HttpPost("switch-branch")]
    public async Task<IActionResult> SwitchBranch([FromBody] BranchNameRequest request, [FromQuery] string repo = "project")
    {
        try
        {
            if (string.IsNullOrWhiteSpace(request.Name))
            {
                return BadRequest(new { error = "Branch name is required".Translate() });
            }

            var directoryPath = GetDirectoryPathForRepo(repo);
            
            var result = await _gitService.CheckoutInDirectoryAsync(directoryPath, request.Name.Trim());

            await _gitService.InvalidateCacheForDirectoryAsync(directoryPath);
            
            var gitStatus = await _gitService.GetStatusForDirectoryAsync(directoryPath);

            await _hubContext.Clients.All.SendAsync(GitStatusUpdatedEvent, new
            {
                type = GitStatusUpdatedEvent,
                repo = repo,
                timestamp = DateTime.UtcNow,
                action = "branchSwitched",
                branchName = request.Name,
                result = result,
                status = gitStatus
            });

            return Ok(new 
            { 
                success = true, 
                message = "Switched to branch '{name}'".Translate(null, new() { ["name"] = request.Name }),
                result = result,
                repository = true
            });
        }
        catch (Exception ex)
        {
            // Logged with request?.Name for the same reason as in CreateBranch.
            _logger.LogError(ex, "Error switching to branch {Name} for repo: {Repo}", request?.Name, repo);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// The Force flag from the body is forwarded to GitService, which decides how deletion behaves
    /// with it.
    /// </summary>
    [HttpPost("delete-branch")]
    public async Task<IActionResult> DeleteBranch([FromBody] BranchNameRequest request, [FromQuery] string repo = "project")
    {
        try
        {
            if (string.IsNullOrWhiteSpace(request.Name))
            {
                return BadRequest(new { error = "Branch name is required".Translate() });
            }

            var directoryPath = GetDirectoryPathForRepo(repo);
            
            // Deletion uses the trimmed name, while the broadcast and message echo the name as
            // received.
            var result = await _gitService.DeleteBranchInDirectoryAsync(directoryPath, request.Name.Trim(), request.Force);

            await _gitService.InvalidateCacheForDirectoryAsync(directoryPath);
            
            var gitStatus = await _gitService.GetStatusForDirectoryAsync(directoryPath);

            await _hubContext.Clients.All.SendAsync(GitStatusUpdatedEvent, new
            {
                type = GitStatusUpdatedEvent,
                repo = repo,
                timestamp = DateTime.UtcNow,
                action = "branchDeleted",
                branchName = request.Name,
                result = result,
                status = gitStatus
            });

            return Ok(new 
            { 
                success = true, 
                message = "Branch '{name}' deleted successfully".Translate(null, new() { ["name"] = request.Name }),
                result = result,
                repository = true
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting branch {Name} for repo: {Repo}", request?.Name, repo);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Merges the named branch through GitService into whatever branch the directory currently has
    /// checked out.
    /// </summary>
    [HttpPost("merge-branch")]
    public async Task<IActionResult> MergeBranch([FromBody] BranchNameRequest request, [FromQuery] string repo = "project")
    {
        try
        {
            if (string.IsNullOrWhiteSpace(request.Name))
            {
                return BadRequest(new { error = "Branch name is required".Translate() });
            }

            var directoryPath = GetDirectoryPathForRepo(repo);
            
            // A merge that throws, for example on conflicts reported as an exception by
            // GitService, goes to the 500 catch without a broadcast.
            var result = await _gitService.MergeInDirectoryAsync(directoryPath, request.Name.Trim());

            await _gitService.InvalidateCacheForDirectoryAsync(directoryPath);
            
            var gitStatus = await _gitService.GetStatusForDirectoryAsync(directoryPath);

            await _hubContext.Clients.All.SendAsync(GitStatusUpdatedEvent, new
            {
                type = GitStatusUpdatedEvent,
                repo = repo,
                timestamp = DateTime.UtcNow,
                action = "branchMerged",
                branchName = request.Name,
                result = result,
                status = gitStatus
            });

            return Ok(new 
            { 
                success = true, 
                message = "Merged branch '{name}' successfully".Translate(null, new() { ["name"] = request.Name }),
                result = result,
                repository = true
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error merging branch {Name} for repo: {Repo}", request?.Name, repo);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Stash local changes, perform a git pull --rebase, and optionally restore stashed changes.
    /// </summary>
    /// <param name="request">Request containing optional stash message and pop preference</param>
    /// <param name="repo">Repository identifier (project, prompt, docs, or source)</param>
    /// <returns>Result containing information about the stash, pull, and pop operations</returns>
    [HttpPost("stash-pull-rebase")]
    public async Task<IActionResult> StashPullRebase([FromBody] StashPullRebaseRequest request, [FromQuery] string repo = "project")
    {
        // Runs three steps in order: stash, pull with rebase, and an optional pop, each adding a
        // section to outputs. Only the pull step can fail the request; stash and pop failures are
        // logged and written into the output.
        try
        {
            var directoryPath = GetDirectoryPathForRepo(repo);
            var outputs = new List<string>();
            
            bool stashed = false;
            // Step 1: Stash local changes
            try
            {
                // Without a usable message, the stash is labelled "auto-stash before pull-rebase".
                var stashMessage = !string.IsNullOrWhiteSpace(request?.Message) 
                    ? request.Message 
                    : "auto-stash before pull-rebase";
                
                string stashOutput = await _gitService.StashInDirectoryAsync(directoryPath, stashMessage);
                outputs.Add("Stash:\n{output}".Translate(null, new() { ["output"] = stashOutput }));
                // stashed is raised only when the stash call returned without throwing. Any
                // exception is treated as "nothing to stash" and leaves it false.
                stashed = true;
                
            }
            catch (Exception stashEx)
            {
                // The exception is downgraded to a warning so the pull-rebase still runs on a
                // clean or unstashable tree.
                _logger.LogWarning(stashEx, "Nothing to stash or stash failed, proceeding with pull-rebase");
                outputs.Add("Stash: No changes to stash".Translate());
            }
            
            // Step 2: Perform git pull --rebase
            string pullOutput = await _gitService.PullWithRebaseInDirectoryAsync(directoryPath);
            // If the pull throws, the outer catch returns a 500, and a stash made in step 1 is
            // left in place and not popped.
            outputs.Add("Pull (rebase):\n{output}".Translate(null, new() { ["output"] = pullOutput }));
            
            
            // Step 3: Optionally restore stashed changes
            if (request?.PopStash == true && stashed)
            {
                // This runs only when PopStash was requested and this request created a stash, so
                // an older stash is never popped by mistake.
                try
                {
                    // This uses the no-index overload, which pops the stash just created because
                    // it is the newest one.
                    string popOutput = await _gitService.StashPopInDirectoryAsync(directoryPath);
                    outputs.Add("Stash pop:\n{output}".Translate(null, new() { ["output"] = popOutput }));
                    
                }
                catch (Exception popEx)
                {
                    // A failed pop is recorded in the output text, and the overall response still
                    // reports success.
                    _logger.LogWarning(popEx, "Stash pop failed after pull-rebase");
                    outputs.Add("Stash pop: Failed - {error}".Translate(null, new() { ["error"] = popEx.Message }));
                }
            }
            
            // Sections are joined with blank lines; the result is the same value that is broadcast
            // and returned.
            var combinedOutput = string.Join("\n\n", outputs);

            await _gitService.InvalidateCacheForDirectoryAsync(directoryPath);
            
            var gitStatus = await _gitService.GetStatusForDirectoryAsync(directoryPath);

            // Awaited broadcast, so a hub failure ends in the outer catch and returns a 500.
            await _hubContext.Clients.All.SendAsync(GitStatusUpdatedEvent, new
            {
                type = GitStatusUpdatedEvent,
                repo = repo,
                timestamp = DateTime.UtcNow,
                action = "stashPullRebaseCompleted",
                result = combinedOutput,
                status = gitStatus
            });

            return Ok(new
            {
                success = true,
                message = "Stash-Pull-Rebase completed successfully".Translate(),
                result = combinedOutput,
                repository = true
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in stash-pull-rebase workflow for repo: {Repo}", repo);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Takes no repo parameter. ResetAsync and InvalidateCache are called without a directory, and
    /// Hard is forwarded to choose the kind of reset.
    /// </summary>
    [HttpPost("reset")]
    public async Task<IActionResult> Reset([FromBody] ResetRequest request)
    {
        try
        {
            // A missing or whitespace hash gets a 400 before GitService is touched.
            if (string.IsNullOrWhiteSpace(request.CommitHash))
            {
                return BadRequest(new { error = "Commit hash is required".Translate() });
            }

            await _gitService.ResetAsync(request.CommitHash, request.Hard);

            // This clears GitService's cache as a whole rather than one directory's entry.
            _gitService.InvalidateCache();

            // The payload has no repo or status fields, only the hash and the hard flag, so
            // clients must re-query the status.
            await _hubContext.Clients.All.SendAsync("GitStatusUpdated", new
            {
                type = GitStatusUpdatedEvent,
                timestamp = DateTime.UtcNow,
                action = "resetCompleted",
                commitHash = request.CommitHash,
                hard = request.Hard
            });

            return Ok(new
            {
                success = true,
                message = "Reset completed successfully".Translate()
            });
        }
        catch (Exception ex)
        {
            // request.CommitHash is used directly in the log, which assumes the body was bound.
            _logger.LogError(ex, "Error resetting to {CommitHash}", request.CommitHash);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Both path and isUntracked come from the query string. isUntracked defaults to false and is
    /// forwarded so GitService can diff a file that Git does not yet track.
    /// </summary>
    [HttpGet("diff")]
    public async Task<IActionResult> GetFileDiff([FromQuery] string path, [FromQuery] bool isUntracked = false, [FromQuery] string repo = "project")
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return BadRequest(new { error = "File path is required".Translate() });
            }

            var directoryPath = GetDirectoryPathForRepo(repo);
            var diff = await _gitService.GetFileDiffInDirectoryAsync(directoryPath, path, isUntracked);
            // The requested path is echoed beside the diff so the client can match responses to
            // the files it asked for.
            return Ok(new { diff = diff, path = path });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting diff for file {Path} in repo: {Repo}", path, repo);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Both the commit hash and the file path are required. Note that GetCommitFileDiffAsync takes
    /// the directory as its last argument, not its first.
    /// </summary>
    [HttpGet("commit-diff")]
    public async Task<IActionResult> GetCommitFileDiff([FromQuery] string hash, [FromQuery] string path, [FromQuery] string repo = "project")
    {
        try
        {
            if (string.IsNullOrWhiteSpace(hash) || string.IsNullOrWhiteSpace(path))
            {
                return BadRequest(new { error = "Hash and path are required".Translate() });
            }

            var directoryPath = GetDirectoryPathForRepo(repo);
            var diff = await _gitService.GetCommitFileDiffAsync(hash, path, directoryPath);
            return Ok(new { diff = diff, path = path });
        }
        catch (Exception ex)
        {
            // The log names both the path and the hash, so a failed lookup can be traced to the
            // exact commit and file.
            _logger.LogError(ex, "Error getting commit diff for file {Path} in commit {Hash}", path, hash);
            return StatusCode(500, new { error = ex.Message });
        }
    }
}
