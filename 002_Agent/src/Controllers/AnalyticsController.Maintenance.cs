/*
 * Maintenance endpoints for the analytics controller: a monthly token report with empty months
 * filled in, plus several long-running jobs (stats recalculation, subagent chat import, token and
 * skill backfills, commit reassignment, ClickHouse push, legacy SQLite migration). Most long jobs
 * start on a background task and return at once, recording their progress in a static status
 * dictionary keyed by operation name. A matching "-status" endpoint later reads that entry back.
 * TryStartOperation checks and sets that dictionary in one locked step, so the import and
 * migration jobs start at most once at a time. The other jobs overwrite their status entry
 * directly.
 */
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Agent.Data;
using Agent.Data.NHibernate;
using Agent.Models.Analytics;
using Agent.Services;
using NHibernate.Linq;
using Microsoft.Extensions.Logging;

namespace Agent.Controllers;

public partial class AnalyticsController : ControllerBase
{
    /// <summary>
    /// Builds one token-total entry per calendar month covering start up to but not including end.
    /// Months with no chats get zero entries, so the series has no holes.
    /// </summary>
    private async Task<ActionResult<List<TotalTokensByGranularityData>>> GetMonthlyTotalTokensData(DateTime start, DateTime end)
    {
        // Loads every chat in the range into memory; the grouping and summing below run in
        // LINQ-to-Objects, not in the database.
        var chats = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .ToListAsync();

        // Group by year and month
        var data = chats
            .GroupBy(c => new { c.UpdatedAt.Year, c.UpdatedAt.Month })
            .Select(g => new
            {
                g.Key.Year,
                g.Key.Month,
                CacheTokens = g.Sum(c => c.TotalCacheReadTokens + c.TotalCacheWriteTokens),
                InputTokens = g.Sum(c => c.TotalInputTokens),
                OutputTokens = g.Sum(c => c.TotalOutputTokens)
            })
            .OrderBy(g => g.Year)
            .ThenBy(g => g.Month)
            .ToList();

        //FillGaps
        var grouped = data.Select(g => new TotalTokensByGranularityData
        {
            Hour = new DateTime(g.Year, g.Month, 1, 0, 0, 0, DateTimeKind.Utc),
            CacheTokens = g.CacheTokens,
            InputTokens = g.InputTokens,
            OutputTokens = g.OutputTokens,

        }).ToList();

        // Walks month by month from the first day of start's month, taking the grouped entry if
        // one exists or a zero entry otherwise. Example: start on the 15th of some month and end
        // on the 1st of the third month after it give three entries. The end month is left out
        // because its first day is not before end. The first entry only counts chats from the 15th
        // onward, though it is labelled with the 1st.
        var gapFilledData = new List<TotalTokensByGranularityData>();
        // The month's first instant is stored in the Hour field, marked as UTC, matching the keys
        // built for grouped.
        var currentMonth = new DateTime(start.Year, start.Month, 1, 0, 0, 0, DateTimeKind.Utc);

        while (currentMonth < end)
        {
            // Matches on year and month only, so the time of day or kind of the stored value does
            // not affect the lookup.
            var existingData = grouped.FirstOrDefault(d => d.Hour.Year == currentMonth.Year && d.Hour.Month == currentMonth.Month);

            gapFilledData.Add(existingData ?? new TotalTokensByGranularityData
            {
                Hour = currentMonth,
                CacheTokens = 0,
                InputTokens = 0,
                OutputTokens = 0
            });

            currentMonth = currentMonth.AddMonths(1);
        }

        // Entries come out in calendar order because the loop walks forward one month at a time,
        // whatever order grouped is in.
        return Ok(gapFilledData);
    }

    /// <summary>
    /// Marks the job as running and hands a completion callback to the chat service. There is no
    /// running check here, so a second call replaces the status entry.
    /// </summary>
    [HttpPost("recalculate-stats")]
    public IActionResult RecalculateStats()
    {
        SetOperationStatus("recalculate-stats", new RecalculateStatsStatus { Running = true });
        _chatService.RecalculateAllStats((chatsFixed, tokensRemoved, error) =>
        {
            // The callback replaces the whole status with the final counts, any error text and the
            // completion time. The status endpoint reports these until the job is run again.
            SetOperationStatus("recalculate-stats", new RecalculateStatsStatus
            {
                Running = false,
                ChatsFixed = chatsFixed,
                TokensRemoved = tokensRemoved,
                Error = error,
                CompletedAt = DateTime.UtcNow
            });
        });
        // Returns as soon as the job has been handed off; callers poll recalculate-stats-status
        // for the outcome.
        return Ok(new { message = Extensions.Translate("Recalculation started", null, null) });
    }

    /// <summary>
    /// dryRun defaults to true, so a plain GET only previews the import. Passing dryRun=false
    /// deletes existing subagent chats and re-imports them on a background task.
    /// </summary>
    [HttpGet("import-subagent-chats")]
    public IActionResult ImportSubagentChats([FromQuery] bool dryRun = true)
    {
        // This try only covers the dry run and starting the background task. Exceptions thrown
        // inside the task are handled by its own catch below.
        try
        {
            if (dryRun)
            {
                var result = _subagentImportService.RunDryRun();
                return Ok(new { success = true, message = result });
            }

            // Refuses a second import while the stored import status still says Running. The check
            // and the write happen under one lock, so of two requests arriving together only one
            // starts.
            if (!TryStartOperation("import-subagent-chats", new SubagentImportStatus { Running = true }, s => s.Running))
            {
                return Conflict(new { error = Extensions.Translate("An import is already running.", null, null) });
            }

            // The discarded task lets the request return immediately while the delete and import
            // continue.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Existing subagent chats are removed first, so the import that follows
                    // recreates them instead of counting them as already present.
                    var (deletedChats, deletedMessages) = _subagentImportService.DeleteExistingSubagentChats();
                    logger.LogInformation("Deleted {ChatsDeleted} existing subagent chats with {MessagesDeleted} messages before import", deletedChats, deletedMessages);

                    // Passes int.MaxValue as the first argument so no count limit applies in
                    // practice.
                    var import = await _subagentImportService.RunImportAsync(int.MaxValue, null);

                    logger.LogInformation("Subagent import completed: created={Created}, alreadyExists={AlreadyExists}, parentNotFound={ParentNotFound}, totalMessages={TotalMessages}, errors={Errors}, limited={Limited}",
                        import.Created, import.AlreadyExists, import.ParentNotFound, import.TotalMessagesImported, import.Errors, import.LimitedByMax);

                    // The status is written before the broadcast. A client that polls after
                    // receiving the event therefore sees the final counts.
                    SetOperationStatus("import-subagent-chats", new SubagentImportStatus
                    {
                        Running = false,
                        Created = import.Created,
                        AlreadyExists = import.AlreadyExists,
                        ParentNotFound = import.ParentNotFound,
                        Errors = import.Errors,
                        TotalMessagesImported = import.TotalMessagesImported,
                        LimitedByMax = import.LimitedByMax,
                        CompletedAt = DateTime.UtcNow
                    });

                    await _eventBroadcastService.BroadcastSubagentImportCompletedAsync(
                        import.Created,
                        import.AlreadyExists,
                        import.ParentNotFound,
                        import.Errors,
                        import.TotalMessagesImported,
                        import.LimitedByMax,
                        null);
                }
                catch (Exception ex)
                {
                    // On failure the status keeps only the error and completion time; the counters
                    // fall back to zero. A broadcast with all-zero counts and an error message is
                    // still sent, so listeners always learn the import ended.
                    logger.LogError(ex, "Subagent import failed");
                    SetOperationStatus("import-subagent-chats", new SubagentImportStatus
                    {
                        Running = false,
                        Error = Extensions.Translate("Subagent import failed: {message}", null, new Dictionary<string, string> { ["message"] = ex.Message }),
                        CompletedAt = DateTime.UtcNow
                    });
                    await _eventBroadcastService.BroadcastSubagentImportCompletedAsync(0, 0, 0, 0, 0, false, Extensions.Translate("Subagent import failed", null, null));
                }
            });
            return Ok(new { dryRun = false, message = Extensions.Translate("Import started", null, null) });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to run subagent import");
            return StatusCode(500, new { error = Extensions.Translate("Failed to run subagent import", null, null) });
        }
    }

    /// <summary>
    /// Runs the synchronous backfill on a thread-pool thread and awaits it. The service's result
    /// object is returned unchanged; failures give 500 with the exception message.
    /// </summary>
    [HttpPost("subagent-backfill")]
    public async Task<ActionResult<object>> BackfillSubagentTokens()
    {
        try
        {
            var result = await Task.Run(() => _subagentImportService.BackfillAllSubagentTokens());
            return Ok(result);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to backfill subagent tokens");
            return StatusCode(500, new { error = Extensions.Translate("Failed to backfill subagent tokens", null, null), details = ex.Message });
        }
    }

    /// <summary>
    /// Rebuilds chat-to-skill relations from the configured database path and reports the five
    /// counts it returns.
    /// </summary>
    [HttpPost("skills-backfill")]
    public async Task<ActionResult<object>> BackfillChatSkills()
    {
        try
        {
            var databasePath = _projectSettingsService.GetDatabasePath();
            // Blocking on the async helper happens inside Task.Run, so the wait uses a pool thread
            // and the request itself awaits normally. GetAwaiter().GetResult() rethrows the
            // helper's own exception rather than wrapping it in an AggregateException.
            var (chatsProcessed, chatsUpdated, chatsAffected, insertedRelations, deletedRelations) =
                await Task.Run(() => Agent.Data.NHibernate.SchemaUpdateHelper.BackfillChatSkillsFromScratchAsync(databasePath, logger).GetAwaiter().GetResult());

            return Ok(new
            {
                chatsProcessed,
                chatsUpdated,
                chatsAffected,
                insertedRelations,
                deletedRelations
            });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to backfill chat skills");
            return StatusCode(500, new { error = Extensions.Translate("Failed to backfill chat skills", null, null), details = ex.Message });
        }
    }

    /// <summary>
    /// When no import has run since the process started, status is null and every field falls back
    /// to not-running and zero.
    /// </summary>
    [HttpGet("import-subagent-chats-status")]
    public IActionResult GetSubagentImportStatus()
    {
        var status = GetOperationStatus<SubagentImportStatus>("import-subagent-chats");
        return Ok(new
        {
            running = status?.Running ?? false,
            created = status?.Created ?? 0,
            alreadyExists = status?.AlreadyExists ?? 0,
            parentNotFound = status?.ParentNotFound ?? 0,
            errors = status?.Errors ?? 0,
            totalMessagesImported = status?.TotalMessagesImported ?? 0,
            limitedByMax = status?.LimitedByMax ?? false,
            error = status?.Error,
            completedAt = status?.CompletedAt
        });
    }

    /// <summary>
    /// Same null fallback as the import status: null status reads as not running with zero counts.
    /// </summary>
    [HttpGet("recalculate-stats-status")]
    public IActionResult GetRecalculateStatsStatus()
    {
        var status = GetOperationStatus<RecalculateStatsStatus>("recalculate-stats");
        return Ok(new
        {
            running = status?.Running ?? false,
            chatsFixed = status?.ChatsFixed ?? 0,
            tokensRemoved = status?.TokensRemoved ?? 0,
            error = status?.Error,
            completedAt = status?.CompletedAt
        });
    }

    /// <summary>
    /// Reads the entry written by PushToClickHouse; null reads as never run.
    /// </summary>
    [HttpGet("push-to-clickhouse-status")]
    public IActionResult GetPushToClickHouseStatus()
    {
        var status = GetOperationStatus<PushToClickHouseStatus>("push-to-clickhouse");
        return Ok(new
        {
            running = status?.Running ?? false,
            chatsPushed = status?.ChatsPushed ?? 0,
            error = status?.Error,
            completedAt = status?.CompletedAt
        });
    }

    /// <summary>
    /// Starts commit reassignment, optionally limited to one repository, and returns without
    /// waiting. No status entry is kept for this job.
    /// </summary>
    [HttpPost("reassign-commits")]
    public IActionResult ReassignCommits([FromQuery] string? repo = null)
    {
        _ = _chatService.ReassignCommitsAsync(repo, null);
        return Ok(new { message = Extensions.Translate("Commit reassignment started", null, null) });
    }

    /// <summary>
    /// Kept as a second route that behaves exactly like reassign-commits.
    /// </summary>
    [HttpPost("recalculate-commits")]
    public IActionResult RecalculateCommits([FromQuery] string? repo = null)
    {
        return ReassignCommits(repo);
    }

    /// <summary>
    /// Pushes only chats changed since the newest UpdatedAt already stored in ClickHouse for this
    /// project. When ClickHouse holds nothing for the project, every chat is pushed.
    /// </summary>
    [HttpPost("push-to-clickhouse")]
    public async Task<IActionResult> PushToClickHouse()
    {
        // The null implementation stands for "not configured", and the endpoint answers 404
        // instead of starting a job.
        if (_clickHouseAnalytics is NullClickHouseAnalyticsService)
        {
            return NotFound(new { error = Extensions.Translate("ClickHouse is not configured", null, null) });
        }

        var projectName = _projectSettingsService.GetProjectName();
        var maxUpdatedAt = await _clickHouseAnalytics.GetMaxUpdatedAtAsync(projectName);

        var chatsQuery = _context.Chats.AsQueryable();
        if (maxUpdatedAt.HasValue)
        {
            // The filter is strictly greater, so chats whose UpdatedAt equals the stored maximum
            // are not sent again.
            chatsQuery = chatsQuery.Where(c => c.UpdatedAt > maxUpdatedAt.Value);
        }

        // Chats are loaded before the background task starts. The count in the response therefore
        // equals the number the task will push.
        var chats = await chatsQuery.ToListAsync();
        var chatsPushed = chats.Count;

        // Unlike import and migration, this status is overwritten without a running check.
        SetOperationStatus("push-to-clickhouse", new PushToClickHouseStatus { Running = true });

        _ = Task.Run(async () =>
        {
            string? error = null;
            try
            {
                // With zero chats nothing is sent, but the finally block still records completion
                // and broadcasts a count of 0.
                if (chatsPushed > 0)
                {
                    await _clickHouseAnalytics.PushChatsBatchAsync(projectName, chats);
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                logger.LogError(ex, "Failed to push chats to ClickHouse");
            }
            finally
            {
                // Runs whether the push succeeded or failed; error stays null on success.
                SetOperationStatus("push-to-clickhouse", new PushToClickHouseStatus
                {
                    Running = false,
                    ChatsPushed = chatsPushed,
                    Error = error,
                    CompletedAt = DateTime.UtcNow
                });
                await _eventBroadcastService.BroadcastClickHousePushCompletedAsync(chatsPushed, error);
            }
        });

        return Ok(new { message = Extensions.Translate("Pushing {chatsPushed} chats to ClickHouse", null, new Dictionary<string, string> { ["chatsPushed"] = chatsPushed.ToString() }) });
    }

    // ------------------------------------------------------------------
    // One-off import: migrate data from a legacy SQLite Agent database
    // ------------------------------------------------------------------

    [HttpGet("migrate-from-sqlite/info")]
    public IActionResult GetMigrateFromSqliteInfo()
    {
        try
        {
            return Ok(_migrationService.GetInfo());
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to get migrate-from-sqlite info");
            return StatusCode(500, new { error = Extensions.Translate("Failed to read database info", null, null) });
        }
    }

    [HttpPost("migrate-from-sqlite")]
    public IActionResult MigrateFromSqlite([FromBody] MigrateFromSqliteRequest request)
    {
        // A missing body or a blank path is rejected before any status is read or written.
        if (request == null || string.IsNullOrWhiteSpace(request.SqlitePath))
        {
            return BadRequest(new { error = Extensions.Translate("No SQLite database path provided.", null, null) });
        }

        // Only one migration may run at a time; TryStartOperation below repeats this check together
        // with the status write, so of two requests arriving together only one starts.
        var current = GetOperationStatus<MigrateFromSqliteStatus>("migrate-from-sqlite");
        if (current?.Running == true)
        {
            return Conflict(new { error = Extensions.Translate("A migration is already running.", null, null) });
        }

        // Validation resolves the path and reports whether it points at the target database or
        // does not exist. Either case is rejected before the job is marked running.
        var (resolvedPath, sameAsTarget, exists) = _migrationService.ValidateSource(request.SqlitePath);
        if (sameAsTarget)
        {
            return BadRequest(new { error = Extensions.Translate("Source and target are the same database; migration skipped to avoid data duplication.", null, null) });
        }

        if (!exists)
        {
            return BadRequest(new { error = Extensions.Translate("SQLite database file not found: " + resolvedPath, null, null) });
        }

        if (!TryStartOperation("migrate-from-sqlite", new MigrateFromSqliteStatus { Running = true }, s => s.Running))
        {
            return Conflict(new { error = Extensions.Translate("A migration is already running.", null, null) });
        }

        // Runs the migration off the request thread; the caller polls migrate-from-sqlite-status.
        _ = Task.Run(() =>
        {
            // Progress<T> invokes its handler asynchronously, so a report can arrive after Migrate
            // has returned. The finished flag, read and written under progressGate, stops such a
            // late report from overwriting the final or error status.
            var progressGate = new object();
            var finished = false;
            try
            {
                var progress = new Progress<DatabaseMigrationService.MigrateProgress>(p =>
                {
                    lock (progressGate)
                    {
                        if (!finished)
                        {
                            SetOperationStatus("migrate-from-sqlite", BuildMigrateProgressStatus(p));
                        }
                    }
                });

                // The request path is passed as given; the resolved path is only used for the
                // validation and error messages above.
                var result = _migrationService.Migrate(request.SqlitePath, progress);
                lock (progressGate)
                {
                    finished = true;
                }

                SetOperationStatus("migrate-from-sqlite", new MigrateFromSqliteStatus
                {
                    Running = false,
                    Chats = result.Chats,
                    ChatMessages = result.ChatMessages,
                    Commits = result.Commits,
                    MessageQueues = result.MessageQueues,
                    Permissions = result.Permissions,
                    DatabaseSettings = result.DatabaseSettings,
                    CompletedAt = DateTime.UtcNow
                });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "SQLite migration failed");
                lock (progressGate)
                {
                    finished = true;
                }
                // ex.ToString() stores the full exception text, including inner exceptions and
                // stack trace, for the status endpoint.
                SetOperationStatus("migrate-from-sqlite", new MigrateFromSqliteStatus
                {
                    Running = false,
                    Error = ex.ToString(),
                    CompletedAt = DateTime.UtcNow
                });
            }
        });

        // Success here only means the migration was started, not that it finished.
        return Ok(new { success = true });
    }

    /// <summary>
    /// During a run the counters come from BuildMigrateProgressStatus, so only the current phase's
    /// counter is non-zero. After completion all counters hold the final results.
    /// </summary>
    [HttpGet("migrate-from-sqlite-status")]
    public IActionResult GetMigrateFromSqliteStatus()
    {
        var status = GetOperationStatus<MigrateFromSqliteStatus>("migrate-from-sqlite");
        return Ok(new
        {
            running = status?.Running ?? false,
            phase = status?.Phase,
            chats = status?.Chats ?? 0,
            chatMessages = status?.ChatMessages ?? 0,
            commits = status?.Commits ?? 0,
            messageQueues = status?.MessageQueues ?? 0,
            permissions = status?.Permissions ?? 0,
            databaseSettings = status?.DatabaseSettings ?? 0,
            error = status?.Error,
            completedAt = status?.CompletedAt
        });
    }

    /// <summary>
    /// Static, so every per-request controller instance shares the same status entries for the
    /// lifetime of the process. Values are objects of differing status classes, keyed by operation
    /// name.
    /// </summary>
    private static readonly Dictionary<string, object> _operationStatuses = new();
    private static readonly Lock _statusLock = new();

    /// <summary>
    /// Atomically stores runningStatus under key unless the current entry is of type T and
    /// isRunning says it is still running. An entry of another type, or a finished one, is replaced
    /// and the method returns true.
    /// </summary>
    private static bool TryStartOperation<T>(string key, T runningStatus, Func<T, bool> isRunning) where T : class
    {
        lock (_statusLock)
        {
            if (_operationStatuses.TryGetValue(key, out var existing) && existing is T typed && isRunning(typed))
            {
                return false;
            }
            _operationStatuses[key] = runningStatus;
            return true;
        }
    }

    /// <summary>
    /// Status classes have init-only properties, so every update builds a new object and replaces
    /// the dictionary entry. Readers never see a partly changed status.
    /// </summary>
    private class SubagentImportStatus
    {
        public bool Running { get; init; }
        public int Created { get; init; }
        public int AlreadyExists { get; init; }
        public int ParentNotFound { get; init; }
        public int Errors { get; init; }
        public long TotalMessagesImported { get; init; }
        public bool LimitedByMax { get; init; }
        public string? Error { get; init; }
        public DateTime? CompletedAt { get; init; }
    }

    private class RecalculateStatsStatus
    {
        public bool Running { get; init; }
        public int ChatsFixed { get; init; }
        public int TokensRemoved { get; init; }
        public string? Error { get; init; }
        public DateTime? CompletedAt { get; init; }
    }

    private class PushToClickHouseStatus
    {
        public bool Running { get; init; }
        public int ChatsPushed { get; init; }
        public string? Error { get; init; }
        public DateTime? CompletedAt { get; init; }
    }

    private class MigrateFromSqliteStatus
    {
        public bool Running { get; init; }
        public string? Phase { get; init; }
        public int Chats { get; init; }
        public int ChatMessages { get; init; }
        public int Commits { get; init; }
        public int MessageQueues { get; init; }
        public int Permissions { get; init; }
        public int DatabaseSettings { get; init; }
        public string? Error { get; init; }
        public DateTime? CompletedAt { get; init; }
    }

    /// <summary>
    /// Maps one progress report onto a running status where only the counter named by the current
    /// phase gets the copied count. Example: Phase "ChatMessage" with Copied 500 gives ChatMessages
    /// 500 and zero for all other counters. A phase name that matches none of the six leaves every
    /// counter at zero.
    /// </summary>
    private static MigrateFromSqliteStatus BuildMigrateProgressStatus(DatabaseMigrationService.MigrateProgress p)
    {
        return new MigrateFromSqliteStatus
        {
            Running = true,
            Phase = p.Phase,
            Chats = p.Phase == "Chat" ? p.Copied : 0,
            ChatMessages = p.Phase == "ChatMessage" ? p.Copied : 0,
            Commits = p.Phase == "Commit" ? p.Copied : 0,
            MessageQueues = p.Phase == "MessageQueue" ? p.Copied : 0,
            Permissions = p.Phase == "Permission" ? p.Copied : 0,
            DatabaseSettings = p.Phase == "DatabaseSetting" ? p.Copied : 0,
        };
    }
}
