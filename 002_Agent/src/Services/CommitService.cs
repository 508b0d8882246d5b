/*
 * Stores commit records and reads them back as DTOs. Each public method opens its own DI scope
 * through CreateContext, so every call works on a fresh CodeDbContext that is released when the
 * scope is disposed. Paged listing can filter by branch and by free text, and the text search also
 * matches changed file paths that GitService reports. Assigning a commit to a chat recounts the
 * commits of both the previous and the new chat inside one transaction, stores each count on its
 * chat and broadcasts it without awaiting the broadcast.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Agent.Data;
using Agent.Data.NHibernate;
using Agent.DTOs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NHibernate;
using NHibernate.Linq;

namespace Agent.Services;

public class CommitService
{
	private readonly IServiceScopeFactory _scopeFactory;
	private readonly ILogger<CommitService> _logger;
	private readonly EventBroadcastService _eventBroadcastService;
	private readonly GitService _gitService;

	public CommitService(
		IServiceScopeFactory scopeFactory,
		ILogger<CommitService> logger,
		EventBroadcastService eventBroadcastService,
		GitService gitService)
	{
		_scopeFactory = scopeFactory;
		_logger = logger;
		_eventBroadcastService = eventBroadcastService;
		_gitService = gitService;
	}

	/// <summary>
	/// The scope is returned along with the context because disposing the scope is what ends the
	/// context's lifetime, so callers wrap the scope in using and must not keep the context past
	/// it.
	/// </summary>
	private (CodeDbContext, IServiceScope) CreateContext()
	{
		var scope = _scopeFactory.CreateScope();
		var context = scope.ServiceProvider.GetRequiredService<CodeDbContext>();
		return (context, scope);
	}

	/// <summary>
	/// Create a new commit and return its ID
	/// </summary>
	public int CreateCommit(Commit commit)
	{
		var (context, scope) = CreateContext();
		using (scope)
		{
			context.Add(commit);
			context.SaveChanges();

			_logger.LogInformation(
				"Created commit record {Hash} for repo {Repo}, chat {ChatId}",
				commit.Hash, commit.Repo, commit.ChatId);

			// Id is read only after SaveChanges, so the caller gets whatever value the save
			// assigned.
			return commit.Id;
		}
	}

	/// <summary>
	/// Get commit by ID or create if hash+repo combination doesn't exist
	/// </summary>
	public Commit GetOrCreateCommit(string hash, string repo)
	{
		var (context, scope) = CreateContext();
		using (scope)
		{
			// Hash and repo are matched together, so the same hash in a different repo is treated
			// as a separate commit.
			var existing = context.CommitsNoCache.FirstOrDefault(c => c.Hash == hash && c.Repo == repo);
			if (existing != null)
				return existing;

			// A commit created here gets the current UTC time as both Date and CreatedAt, and has
			// no message, branch or chat.
			var newCommit = new Commit
			{
				Hash = hash,
				Repo = repo,
				Date = DateTime.UtcNow,
				CreatedAt = DateTime.UtcNow
			};

			context.Add(newCommit);
			context.SaveChanges();

			return newCommit;
		}
	}

	public async Task<List<object>> GetOverviewAsync()
	{
		var (context, scope) = CreateContext();
		using (scope)
		{
			var projectTotal = await context.CommitsNoCache.CountAsync(c => c.Repo == "project");
			var projectWithChat = await context.CommitsNoCache.CountAsync(c => c.Repo == "project" && c.ChatId != null);

			return new List<object>
			{
				new
				{
					repo = "project",
					total = projectTotal,
					withChat = projectWithChat,
					withoutChat = projectTotal - projectWithChat
				}
			};
		}
	}

	public async Task<(List<CommitDto> Commits, int TotalCount, int UnlinkedCount)> GetCommitsByRepoAsync(string repo, int page = 1, int pageSize = 100, string? branch = null, string? search = null)
	{
		var (context, scope) = CreateContext();
		using (scope)
		{
			var query = context.CommitsNoCache.Where(c => c.Repo == repo);

			if (!string.IsNullOrWhiteSpace(branch))
				query = query.Where(c => c.BranchName == branch);

			// With a search term, only the 500 newest commits left after the branch filter are
			// loaded. Older matches are never found, and both returned counts cover only those
			// 500.
			if (!string.IsNullOrWhiteSpace(search))
			{
				// Load commits and filter in memory
				var allCommits = await query
					.OrderByDescending(c => c.Date)
					.Take(500)
					.Select(c => new CommitDto
					{
						Id = c.Id,
						Hash = c.Hash,
						Message = c.Message,
						Date = c.Date,
						Repo = c.Repo,
						ChatId = c.ChatId,
						ChatTitle = c.Chat != null ? c.Chat.Title : null,
						CreatedAt = c.CreatedAt,
						BranchName = c.BranchName
					})
					.ToListAsync();

				var hashes = allCommits.Select(c => c.Hash).ToList();
				var repoPath = _gitService.RepositoryPath;
				// File lists for all loaded hashes are fetched in one call. A commit missing from
				// the map can still match on its message, hash or branch.
				var filesMap = await _gitService.GetCommitFilesMapAsync(repoPath, hashes);

				// Both sides are lowered, which makes the match case-insensitive. A null message
				// or branch simply doesn't match.
				var searchLower = search.ToLowerInvariant();
				var filtered = allCommits
					.Where(c => (c.Message?.ToLowerInvariant().Contains(searchLower) ?? false)
						|| c.Hash.ToLowerInvariant().Contains(searchLower)
						|| (c.BranchName?.ToLowerInvariant().Contains(searchLower) ?? false)
						|| filesMap.TryGetValue(c.Hash, out var files) && files.Any(f => f.ToLowerInvariant().Contains(searchLower)))
					.ToList();

				var filteredTotal = filtered.Count;
				var filteredUnlinked = filtered.Count(c => c.ChatId == null);
				// Paging runs after filtering. For example, page 3 with pageSize 20 skips 40
				// filtered commits and takes the next 20.
				var pagedCommits = filtered
					.Skip((page - 1) * pageSize)
					.Take(pageSize)
					.ToList();

				return (pagedCommits, filteredTotal, filteredUnlinked);
			}
			else
			{
				// Without a search term, counting, ordering and paging all run in the database
				// over the full filtered set.
				var totalCount = await query.CountAsync();
				var unlinkedCount = await query.CountAsync(c => c.ChatId == null);
				var commits = await query
					.OrderByDescending(c => c.Date)
					.Skip((page - 1) * pageSize)
					.Take(pageSize)
					.Select(c => new CommitDto
					{
						Id = c.Id,
						Hash = c.Hash,
						Message = c.Message,
						Date = c.Date,
						Repo = c.Repo,
						ChatId = c.ChatId,
						ChatTitle = c.Chat != null ? c.Chat.Title : null,
						CreatedAt = c.CreatedAt,
						BranchName = c.BranchName
					})
					.ToListAsync();
				return (commits, totalCount, unlinkedCount);
			}
		}
	}

	public async Task<CommitDto?> GetCommitByHashAsync(string repo, string hash)
	{
		var (context, scope) = CreateContext();
		using (scope)
		{
			var query = context.CommitsNoCache.Where(c => c.Repo == repo);

			Commit? commit;
			// Input of 40 or more characters must equal the stored hash. Anything shorter is
			// treated as a prefix, and the first commit whose hash starts with it is returned.
			if (hash.Length >= 40)
			{
				commit = await query.FirstOrDefaultAsync(c => c.Hash == hash);
			}
			else
			{
				commit = await query.FirstOrDefaultAsync(c => c.Hash.StartsWith(hash));
			}

			if (commit == null)
				return null;

			// Resolve changed files from git; fall back to an empty list if git
			// can't resolve the hash.
			List<CommitChangedFile> changedFiles;
			try
			{
				changedFiles = await _gitService.GetCommitChangedFilesAsync(commit.Hash);
			}
			catch (Exception ex)
			{
				_logger.LogWarning(ex, "Failed to get changed files for commit {Hash}", commit.Hash);
				changedFiles = new List<CommitChangedFile>();
			}

			return new CommitDto
			{
				Id = commit.Id,
				Hash = commit.Hash,
				Message = commit.Message,
				Date = commit.Date,
				Repo = commit.Repo,
				ChatId = commit.ChatId,
				ChatTitle = commit.Chat?.Title,
				CreatedAt = commit.CreatedAt,
				BranchName = commit.BranchName,
				Files = changedFiles.Select(f => new CommitChangedFileDto
				{
					Status = f.Status,
					Path = f.Path
				}).ToList()
			};
		}
	}

	/// <summary>
	/// Assign a commit to a chat
	/// </summary>
	public async Task AssignCommitAsync(int commitId, int? chatId)
	{
		var (context, scope) = CreateContext();
		using (scope)
		{
			using var transaction = context.Session.BeginTransaction();

			var commit = await context.CommitsNoCache.FirstOrDefaultAsync(c => c.Id == commitId);
			if (commit == null)
				throw new InvalidOperationException($"Commit {commitId} not found");

			// The old chat id is kept so that both the chat losing the commit and the chat gaining
			// it get their counts refreshed.
			var previousChatId = commit.ChatId;
			commit.ChatId = chatId;

			// Update commits count for old chat if it exists
			if (previousChatId != null)
			{
				var oldChat = await context.ChatsNoCache.FirstOrDefaultAsync(c => c.Id == previousChatId.Value);
				if (oldChat != null)
				{
					var newCommitsCount = await context.CommitsNoCache.CountAsync(c => c.ChatId == previousChatId);
					oldChat.Commits = newCommitsCount;
					// The broadcast is not awaited. BroadcastCommitUpdateAsync logs its own
					// failures, so a discarded task does not surface an exception here.
					_ = BroadcastCommitUpdateAsync(oldChat.Id, newCommitsCount);
				}
			}

			// Update commits count for new chat if it exists
			if (chatId != null)
			{
				var newChat = await context.ChatsNoCache.FirstOrDefaultAsync(c => c.Id == chatId.Value);
				if (newChat != null)
				{
					var newCommitsCount = await context.CommitsNoCache.CountAsync(c => c.ChatId == chatId);
					newChat.Commits = newCommitsCount;
					_ = BroadcastCommitUpdateAsync(newChat.Id, newCommitsCount);
				}
			}

			context.Update(commit);
			await context.SaveChangesAsync();
			// An unknown commitId throws before anything is saved, and the transaction is then
			// disposed without being committed.
			await transaction.CommitAsync();
		}
	}

	/// <summary>
	/// Returns all commits for the chat, newest first. A null or empty repo means no repo filter.
	/// </summary>
	public async Task<List<CommitDto>> GetCommitsByChatIdAsync(int chatId, string? repo = null)
	{
		var (context, scope) = CreateContext();
		using (scope)
		{
			var query = context.CommitsNoCache.Where(c => c.ChatId == chatId);
			if (!string.IsNullOrEmpty(repo))
				query = query.Where(c => c.Repo == repo);

			return await query
				.OrderByDescending(c => c.Date)
				.Select(c => new CommitDto
				{
					Id = c.Id,
					Hash = c.Hash,
					Message = c.Message,
					Date = c.Date,
					Repo = c.Repo,
					ChatId = c.ChatId,
					ChatTitle = c.Chat != null ? c.Chat.Title : null,
					CreatedAt = c.CreatedAt,
					BranchName = c.BranchName
				})
				.ToListAsync();
		}
	}

	/// <summary>
	/// Returns at most limit hashes for the repo, ordered newest first by Date.
	/// </summary>
	public async Task<List<string>> GetRecentCommitHashesAsync(string repo, int limit = 50)
	{
		var (context, scope) = CreateContext();
		using (scope)
		{
			return await context.CommitsNoCache
				.Where(c => c.Repo == repo)
				.OrderByDescending(c => c.Date)
				.Take(limit)
				.Select(c => c.Hash)
				.ToListAsync();
		}
	}

	/// <summary>
	/// Catches and logs every exception because the callers discard the returned task and would
	/// never observe a failure.
	/// </summary>
	private async Task BroadcastCommitUpdateAsync(int chatId, int commits)
	{
		try
		{
			await _eventBroadcastService.BroadcastCommitsUpdateAsync(chatId, commits);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to broadcast commits update for chat {ChatId}", chatId);
		}
	}
}
