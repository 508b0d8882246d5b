/*
 * Stages, commits and pushes the whole repository for a chat, names the commit after the chat
 * title, records it, and sends that chat's clients the new git status. CommitAsync runs the whole
 * sequence, skipping the push for the demo repository and invalidating the git cache before
 * broadcasting. Recording and broadcasting each catch their own errors, so neither can change the
 * returned result.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Agent.Data;
using Agent.Hubs;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Agent.Services
{
    /// <summary>
    /// Commits the whole repository silently when an agent button is executed.
    /// The commit message is derived from the title of the source chat, and an empty title falls
    /// back to "untitled".
    /// </summary>
    public class AgentButtonAutocommitService
    {
        /// <summary>
        /// Used both as the SignalR method name and as the Type field of the payload.
        /// </summary>
        private const string GitStatusUpdatedEvent = "gitStatusUpdated";

        private readonly GitService _gitService;
        private readonly ChatService _chatService;
        private readonly BrandService _brandService;
        private readonly IHubContext<SvelteChatHub> _hubContext;
        /// <summary>
        /// Used to resolve CommitService in a fresh scope for each recording instead of holding one
        /// for the service's lifetime.
        /// </summary>
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly ILogger<AgentButtonAutocommitService> _logger;

        public AgentButtonAutocommitService(
            GitService gitService,
            ChatService chatService,
            BrandService brandService,
            IHubContext<SvelteChatHub> hubContext,
            IServiceScopeFactory scopeFactory,
            ILogger<AgentButtonAutocommitService> logger)
        {
            _gitService = gitService;
            _chatService = chatService;
            _brandService = brandService;
            _hubContext = hubContext;
            _scopeFactory = scopeFactory;
            _logger = logger;
        }

        /// <summary>
        /// Returns true when there was nothing to commit or when a commit hash came back, and false
        /// when the commit gave no hash or anything threw.
        /// </summary>
        public async Task<bool> CommitAsync(int chatId, string source = "Agent button")
        {
            try
            {
                var directoryPath = _gitService.RepositoryPath;

                var initialStatus = await _gitService.GetStatusForDirectoryAsync(directoryPath);
                // A clean status with no listed files returns before staging, so no empty commit
                // is attempted.
                if (initialStatus.IsClean && !initialStatus.Files.Any())
                {
                    _logger.LogInformation("{Source} autocommit for chat {ChatId}: nothing to commit", source, chatId);
                    return true;
                }

                var message = ResolveCommitMessage(chatId);

                await _gitService.StageAllInDirectoryAsyncWithOutput(directoryPath);
                var (commitResult, _) = await _gitService.CommitInDirectoryAsyncWithOutput(directoryPath, message);

                // Whether the commit happened is judged only by a non-empty hash in the result.
                var committed = !string.IsNullOrEmpty(commitResult?.Hash);
                var pushed = false;

                // When GIT_URL points at the demo repository there is no push and pushed stays
                // false.
                if (!IsDemoRepo())
                {
                    var pushResult = await _gitService.PushInDirectoryAsyncWithRemote(directoryPath, "origin", null);
                    // Push output counts as success when it is empty or mentions neither fatal:
                    // nor error:. For example, output containing error: counts as not pushed.
                    pushed = string.IsNullOrWhiteSpace(pushResult) ||
                             (!pushResult.Contains("fatal:") && !pushResult.Contains("error:"));
                }

                // Invalidated before the broadcast so that the status read there reflects the new
                // commit.
                await _gitService.InvalidateCacheForDirectoryAsync(directoryPath);

                // Both the commit record and the chat's commit counter require an actual hash.
                if (committed)
                {
                    RecordCommit(chatId, commitResult!, message);
                    _chatService.IncrementCommits(chatId);
                }

                await BroadcastSilentCommitAsync(chatId, commitResult?.Hash, committed, pushed);

                _logger.LogInformation("{Source} autocommit for chat {ChatId} finished: committed {Committed}, pushed {Pushed}", source, chatId, committed, pushed);
                return committed;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Source} autocommit failed for chat {ChatId}", source, chatId);
                return false;
            }
        }

        private string ResolveCommitMessage(int chatId)
        {
            var chat = _chatService.GetChatById(chatId);
            return string.IsNullOrWhiteSpace(chat?.Title) ? "untitled" : chat.Title;
        }

        private bool IsDemoRepo()
        {
            var gitUrl = _brandService.GetEnvVar("GIT_URL");
            // Case-insensitive substring match on GIT_URL; an empty or missing value means it is
            // not the demo repository.
            return !string.IsNullOrEmpty(gitUrl) && gitUrl.Contains("Cyririo/Demo", StringComparison.OrdinalIgnoreCase);
        }

        private void RecordCommit(int chatId, GitCommitResult commitResult, string message)
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var commitService = scope.ServiceProvider.GetRequiredService<CommitService>();
                // Non-positive chat ids are stored as a null ChatId, so the commit is not tied to
                // any chat.
                commitService.CreateCommit(new Commit
                {
                    Hash = commitResult.Hash,
                    Message = message,
                    Date = DateTime.UtcNow,
                    Repo = "project",
                    ChatId = chatId > 0 ? chatId : null,
                    CreatedAt = DateTime.UtcNow
                });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to record agent button autocommit for chat {ChatId}", chatId);
            }
        }

        private async Task BroadcastSilentCommitAsync(int chatId, string? commitHash, bool committed, bool pushed)
        {
            try
            {
                var gitStatus = await _gitService.GetStatusForDirectoryAsync(_gitService.RepositoryPath);
                // Success is always true in this payload; Committed and Pushed carry the real
                // outcome, and the chat id goes in SenderConnectionId.
                var eventData = new
                {
                    Type = GitStatusUpdatedEvent,
                    RepoKey = "project",
                    Timestamp = DateTime.UtcNow,
                    EventType = "commitCreated",
                    CommitHash = commitHash,
                    Success = true,
                    SenderConnectionId = chatId.ToString(),
                    Committed = committed,
                    Pushed = pushed,
                    GitStatus = gitStatus
                };

                // Only tabs of this chat receive the update; without a chat, all clients do.
                var target = chatId > 0
                    ? _hubContext.Clients.Group(chatId.ToString())
                    : _hubContext.Clients.All;
                await target.SendAsync(GitStatusUpdatedEvent, eventData);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to broadcast silent agent button commit for chat {ChatId}", chatId);
            }
        }
    }
}
