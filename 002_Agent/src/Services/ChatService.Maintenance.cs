/*
 * Brings the database's commit records in line with git and links commits that have no chat to the
 * chat whose formatted title matches the formatted commit message. ReassignCommitsAsync works in
 * phases: it imports missing "project" commits from git, fills in missing branch names by asking
 * git, picks a chat for each unlinked commit, and then saves the links and recomputes each chat's
 * Commits count. One read context serves the queries, while each write phase opens its own context
 * and transaction. The finally block broadcasts the counts and any error message and then passes
 * them to the callback, including after a failure or an early return.
 */
using Agent.Data;
using NHibernate.Linq;

namespace Agent.Services;

public partial class ChatService
{
    /// <summary>
    /// Replay git commit messages to assign commits to chats based on title matching.
    /// Pass a repo to limit branch backfill and chat matching to that repo; null covers all repos.
    /// </summary>
    public async Task ReassignCommitsAsync(string? repo = null, Action<int, int, int, string?>? onCompleted = null)
    {
        // These counters are reported by the outer finally block, so after a failure they hold
        // whatever the completed phases reached.
        var newCommits = 0;
        var reassigned = 0;
        var chatsUpdated = 0;
        string? error = null;

        try
        {
            // The inner catch turns an exception into a message in error, so the outer finally
            // reports a failure instead of letting the exception escape.
            try
            {
                // Import project commits that are missing
                var gitCommits = await _gitService.GetAllCommitsAsync(_gitService.RepositoryPath);
                // This read context serves the queries for every phase and is disposed in the
                // finally block below; inserts and updates use separate contexts.
                var (ctx, scope) = CreateContext();
                try
                {
                    // Only hashes stored under Repo "project" are compared, and this import
                    // ignores the repo argument, which narrows only the later phases.
                    var projectHashes = await ctx.CommitsNoCache.Where(c => c.Repo == "project").Select(c => c.Hash).ToListAsync();
                    var existingProjectHashes = new HashSet<string>(projectHashes);
                    // Git commits without a hash are skipped. The HashSet gives constant-time
                    // lookups against the stored hashes.
                    var newProjectCommits = gitCommits.Where(c => c.Hash != null && !existingProjectHashes.Contains(c.Hash)).ToList();

                    _logger.LogInformation("Reassign commits ({Repo}): importing {ProjectNew} project commits",
                        repo ?? "all", newProjectCommits.Count);

                    if (newProjectCommits.Count > 0)
                    {
                        var (insertCtx, insertScope) = CreateContext();
                        try
                        {
                            // All inserts share one transaction, which is committed only after
                            // SaveChangesAsync succeeds.
                            using var transaction = insertCtx.Session.BeginTransaction();
                            foreach (var gc in newProjectCommits)
                            {
                                // The message is trimmed, as the matching step trims it too. A
                                // date of Unspecified kind is relabelled UTC without shifting its
                                // clock value. ChatId starts null, so the new commits can be
                                // matched below.
                                insertCtx.Add(new Commit
                                {
                                    Hash = gc.Hash!,
                                    Message = gc.Message.Trim(),
                                    Date = gc.Date.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(gc.Date, DateTimeKind.Utc) : gc.Date,
                                    Repo = "project",
                                    ChatId = null,
                                    CreatedAt = DateTime.UtcNow,
                                    BranchName = gc.BranchName,
                                });
                            }
                            await insertCtx.SaveChangesAsync();
                            await transaction.CommitAsync();
                        }
                        finally
                        {
                            insertScope?.Dispose();
                        }
                        // This is set only after the insert transaction commits, so a failed
                        // import reports zero.
                        newCommits = newProjectCommits.Count;
                    }

                    // Backfill BranchName for commits missing it
                    {
                        var query = ctx.CommitsNoCache.Where(c => c.BranchName == null);
                        if (!string.IsNullOrEmpty(repo))
                            query = query.Where(c => c.Repo == repo);
                        // Only Id, Hash and Repo are loaded here. The commits to change are
                        // reloaded in backfillCtx so that context tracks the updates.
                        var commits = await query.Select(c => new { c.Id, c.Hash, c.Repo }).ToListAsync();
                        if (commits.Count > 0)
                        {
                            _logger.LogInformation("Backfilling branch names for {Count} commits", commits.Count);
                            var (backfillCtx, backfillScope) = CreateContext();
                            try
                            {
                                using var transaction = backfillCtx.Session.BeginTransaction();
                                foreach (var commit in commits)
                                {
                                    // Commits from the "skills" repo are looked up in the
                                    // workspace's .claude/skills directory. Every other repo
                                    // passes a null path.
                                    var repoPath = commit.Repo == "skills" ? Path.Combine(_workspaceService.GetWorkspacePath(), ".claude", "skills") : null;
                                    var branch = await _gitService.GetBranchNameForCommitAsync(commit.Hash!, repoPath);
                                    // If git returns no branch, BranchName stays null, so the
                                    // commit comes up again on the next run.
                                    if (!string.IsNullOrEmpty(branch))
                                    {
                                        var c = await backfillCtx.CommitsNoCache.FirstOrDefaultAsync(x => x.Id == commit.Id);
                                        if (c != null)
                                        {
                                            c.BranchName = branch;
                                            backfillCtx.Update(c);
                                        }
                                    }
                                }
                                // All branch names are saved in one transaction. An exception from
                                // any git lookup ends the phase before this commit.
                                await backfillCtx.SaveChangesAsync();
                                await transaction.CommitAsync();
                            }
                            finally
                            {
                                backfillScope?.Dispose();
                            }
                        }
                    }

                    // Match commits to chats by title
                    var unlinkedQuery = ctx.CommitsNoCache.Where(c => c.ChatId == null);
                    if (!string.IsNullOrEmpty(repo))
                        unlinkedQuery = unlinkedQuery.Where(c => c.Repo == repo);
                    // Commits are matched oldest first, and the assignments list keeps that order.
                    var unlinkedCommits = await unlinkedQuery.OrderBy(c => c.Date).ToListAsync();
                    if (unlinkedCommits.Count == 0)
                    {
                        _logger.LogInformation("No unlinked commits to assign");
                        // This early return skips the completion log, but the finally blocks still
                        // dispose the read context and report the counts.
                        return;
                    }

                    var chats = await ctx.ChatsNoCache
                        .Select(c => new { c.Id, c.Title, c.CreatedAt, c.UpdatedAt })
                        .ToListAsync();

                    // These link counts are read once, before any assignment. A chat chosen for
                    // one commit in this run therefore still counts as having no linked commits
                    // for the later commits in the same loop.
                    var chatIndex = await ctx.CommitsNoCache
                        .Where(c => c.ChatId != null)
                        .GroupBy(c => c.ChatId!.Value)
                        .Select(g => new { ChatId = g.Key, Count = g.Count() })
                        .ToListAsync();
                    
                    var actualCommitCounts = chatIndex.ToDictionary(x => x.ChatId, x => x.Count);
                    
                    // Several chats can share a formatted title, so each key maps to a list of
                    // candidates. Commit messages go through the same FormatTitle below.
                    var chatByTitle = chats.GroupBy(c => FormatTitle(c.Title)).ToDictionary(g => g.Key, g => g.ToList());
                    var assignments = new List<(int CommitId, int ChatId)>();

                    foreach (var commit in unlinkedCommits)
                    {
                        var commitDate = commit.Date;
                        var title = FormatTitle(commit.Message.Trim());

                        if (!chatByTitle.TryGetValue(title, out var candidates) || candidates.Count == 0)
                            continue;

                        // Prefer chats without linked commits, then the rest; within 24h of last update, then of creation
                        int? matchedChatId = null;
                        // Despite its name, inRange holds the candidates that have no linked
                        // commits yet. The time filtering happens in the next step.
                        var inRange = candidates.Where(c => !actualCommitCounts.ContainsKey(c.Id)).ToList();
                        if (inRange.Count > 0)
                        {
                            // First choice is a chat whose UpdatedAt lies within 24 hours either
                            // side of the commit date; otherwise one whose CreatedAt does. Either
                            // way the latest UpdatedAt wins. Example: for a commit at 10:00, a
                            // chat updated at 08:00 beats one updated 30 hours earlier, even if
                            // that one was created at 09:00.
                            var closest = inRange.Where(c => Math.Abs((commitDate - c.UpdatedAt).TotalHours) <= 24)
                                .OrderByDescending(c => c.UpdatedAt).FirstOrDefault()
                                ?? inRange.Where(c => Math.Abs((commitDate - c.CreatedAt).TotalHours) <= 24)
                                    .OrderByDescending(c => c.UpdatedAt).FirstOrDefault();
                            if (closest != null) matchedChatId = closest.Id;
                        }

                        if (matchedChatId is null)
                        {
                            // Chats that already own commits are tried only when no unlinked
                            // candidate fits. The same two 24-hour windows apply.
                            var linked = candidates.Where(c => actualCommitCounts.ContainsKey(c.Id)).ToList();
                            if (linked.Count > 0)
                            {
                                var updated = linked.Where(c => Math.Abs((commitDate - c.UpdatedAt).TotalHours) <= 24)
                                    .OrderByDescending(c => c.UpdatedAt).FirstOrDefault()
                                    ?? linked.Where(c => Math.Abs((commitDate - c.CreatedAt).TotalHours) <= 24)
                                        .OrderByDescending(c => c.UpdatedAt).FirstOrDefault();
                                if (updated != null) matchedChatId = updated.Id;
                            }
                        }

                        // A commit with no candidate inside either window stays unlinked.
                        if (matchedChatId != null)
                            assignments.Add((commit.Id, matchedChatId.Value));
                    }

                    var (updateCtx, updateScope) = CreateContext();
                    try
                    {
                        using var transaction = updateCtx.Session.BeginTransaction();

                        // Assign commits to chats
                        if (assignments.Count > 0)
                        {
                            foreach (var (commitId, chatId) in assignments)
                            {
                                var commit = await updateCtx.CommitsNoCache.FirstOrDefaultAsync(c => c.Id == commitId);
                                // ChatId is checked again in the write context, so a commit linked
                                // since the read is not overwritten.
                                if (commit != null && commit.ChatId == null)
                                {
                                    commit.ChatId = chatId;
                                    updateCtx.Update(commit);
                                }
                            }
                            await updateCtx.SaveChangesAsync();
                            // This counts the planned assignments, including any that the check
                            // above skipped.
                            reassigned = assignments.Count;
                        }

                        // Update Chat.Commits counts based on actual linked commits
                        var countsByChat = await updateCtx.CommitsNoCache
                            .Where(c => c.ChatId != null)
                            .GroupBy(c => c.ChatId!.Value)
                            .Select(g => new { ChatId = g.Key, Count = g.Count() })
                            .ToListAsync();
                        var updatedCommitCounts = countsByChat.ToDictionary(x => x.ChatId, x => x.Count);

                        var allChats = await updateCtx.ChatsNoCache.ToListAsync();
                        foreach (var chat in allChats)
                        {
                            // A chat with no linked commits gets a count of 0.
                            var actualCount = updatedCommitCounts.GetValueOrDefault(chat.Id, 0);
                            if (chat.Commits != actualCount)
                            {
                                chat.Commits = actualCount;
                                chatsUpdated++;
                            }
                        }
                        await updateCtx.SaveChangesAsync();
                        await transaction.CommitAsync();
                    }
                    finally
                    {
                        updateScope?.Dispose();
                    }
                }
                finally
                {
                    scope?.Dispose();
                }

                _logger.LogInformation("Commit reassignment complete: {NewCommits} imported, {Reassigned} linked, {Chats} chats updated",
                    newCommits, reassigned, chatsUpdated);
            }
            catch (Exception ex)
            {
                // Only the exception message is kept for the broadcast and the callback; the full
                // exception goes to the log.
                error = ex.Message;
                _logger.LogError(ex, "Commit reassignment failed");
            }
        }
        finally
        {
            // On failure this reports the partial counts together with the error message.
            await _eventBroadcastService.BroadcastCommitsReassignedAsync(chatsUpdated, newCommits, reassigned, error);
            try
            {
                // Any exception thrown by the caller's callback is discarded, so it never escapes
                // from this method.
                onCompleted?.Invoke(chatsUpdated, newCommits, reassigned, error);
            }
            catch { }
        }
    }
}
