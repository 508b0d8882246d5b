using Agent.Data;
using Agent.Data.NHibernate;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Agent.Services;
using Microsoft.Extensions.Logging;
using NHibernate.Linq;
using Agent.Models.Analytics;
using Agent.Helpers;

namespace Agent.Controllers;

[ApiController]
[Route("api/analytics")]
[Authorize]
public partial class AnalyticsController : ControllerBase
{
    /// <summary>
    /// The controller is built per request, so anything that has to outlive a single call lives in
    /// the static status store instead of these fields.
    /// </summary>
    private readonly CodeDbContext _context;
    private readonly ChatService _chatService;
    private readonly IClickHouseAnalyticsService _clickHouseAnalytics;
    private readonly ProjectSettingsService _projectSettingsService;
    private readonly EventBroadcastService _eventBroadcastService;
    private readonly SubagentImportService _subagentImportService;
    private readonly DatabaseMigrationService _migrationService;
    private readonly SourceCodeStatsService _sourceCodeStatsService;
    private readonly ILogger<AnalyticsController> logger;

    /// <summary>
    /// Writes go through the shared lock because concurrent requests reach the same static
    /// dictionary. A later write for the same operation name replaces the earlier status.
    /// </summary>
    private static void SetOperationStatus(string operation, object status)
    {
        using (_statusLock.EnterScope())
        {
            _operationStatuses[operation] = status;
        }
    }

    /// <summary>
    /// An unknown operation yields a fresh default T rather than null. The cast throws if the
    /// stored status was saved under a different type, so readers and writers of one operation name
    /// must agree on T.
    /// </summary>
    private static T? GetOperationStatus<T>(string operation) where T : new()
    {
        using (_statusLock.EnterScope())
        {
            return _operationStatuses.TryGetValue(operation, out var status) ? (T)status : new T();
        }
    }

    public AnalyticsController(
        CodeDbContext context,
        ChatService chatService,
        IClickHouseAnalyticsService clickHouseAnalytics,
        ProjectSettingsService projectSettingsService,
        EventBroadcastService eventBroadcastService,
        SubagentImportService subagentImportService,
        DatabaseMigrationService migrationService,
        SourceCodeStatsService sourceCodeStatsService,
        ILogger<AnalyticsController> logger)
    {
        _context = context;
        _chatService = chatService;
        _clickHouseAnalytics = clickHouseAnalytics;
        _projectSettingsService = projectSettingsService;
        _eventBroadcastService = eventBroadcastService;
        _subagentImportService = subagentImportService;
        _migrationService = migrationService;
        _sourceCodeStatsService = sourceCodeStatsService;
        this.logger = logger;
    }

    // Helper method to get the start of the week (Monday) in UTC
    private DateTime GetStartOfWeek(DateTime date)
    {
        // Shifts DayOfWeek so that Monday counts as 0. For example, Wednesday (3) gives (3+6)%7 =
        // 3 days back, and Sunday (0) gives 6 days back to the previous Monday.
        int daysFromMonday = ((int)date.DayOfWeek + 6) % 7; // Convert Sunday (0) to 6, Monday (1) to 0, etc.
        // The time of day is dropped, so every timestamp in a week maps to the same Monday
        // midnight. That lets the value serve as a weekly group key.
        return date.AddDays(-daysFromMonday).Date; // Result is already in UTC if input is UTC
    }

    // Helper method to validate and parse date parameters
    private (DateTime startUtc, DateTime endUtc)? ParseDateRange(string? startDateStr, string? endDateStr)
    {
        // A null return means "bad request" to every caller, whichever parse step failed.
        if (string.IsNullOrEmpty(startDateStr) || string.IsNullOrEmpty(endDateStr))
        {
            return null;
        }

        // Parsing uses the invariant culture, so "2024-03-05" means the same thing on any server
        // locale. A date-only string parses to midnight.
        if (!DateTime.TryParse(startDateStr, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var startDateTime))
        {
            return null;
        }

        if (!DateTime.TryParse(endDateStr, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var endDateTime))
        {
            return null;
        }

        // Ensure dates are treated as UTC
        startDateTime = DateTime.SpecifyKind(startDateTime, DateTimeKind.Utc);
        // The kind is relabelled, not converted, so the clock value stays as typed and is read as
        // UTC.
        endDateTime = DateTime.SpecifyKind(endDateTime, DateTimeKind.Utc);

        // When the end date is today, end at the current time
        // Otherwise, add 24 hours to include the end date
        endDateTime = endDateTime.Date == DateTime.UtcNow.Date
            ? DateTime.UtcNow
            : endDateTime.AddDays(1);

        // The end is exclusive. For example, start 2024-03-01 and end 2024-03-03 (not today)
        // become [03-01 00:00, 03-04 00:00), a 72-hour window. A start after the end, or a range
        // that starts later today than the current time, is rejected.
        if (startDateTime >= endDateTime)
        {
            return null;
        }

        return (startDateTime, endDateTime);
    }

    [HttpGet("metadata")]
    public async Task<ActionResult<AnalyticsMetadata>> GetMetadata()
    {
        try
        {
            // With no chats, both dates below fall back to the current time, so the client always
            // receives a usable range.
            var firstChat = await _context.Chats.OrderBy(c => c.UpdatedAt).FirstOrDefaultAsync();
            var lastChat = await _context.Chats.OrderByDescending(c => c.UpdatedAt).FirstOrDefaultAsync();

            // IsClickHouseConfigured is true only when the concrete ClickHouseAnalyticsService is
            // injected; any other implementation of the interface reports false.
            var metadata = new AnalyticsMetadata
            {
                FirstChatDate = firstChat?.UpdatedAt ?? DateTime.UtcNow,
                LastChatDate = lastChat?.UpdatedAt ?? DateTime.UtcNow,
                Today = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, DateTime.UtcNow.Day, 0, 0, 0, DateTimeKind.Utc),
                IsClickHouseConfigured = _clickHouseAnalytics is ClickHouseAnalyticsService
            };

            return Ok(metadata);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to fetch analytics metadata");
            return StatusCode(500, new
            {
                error = "Failed to fetch analytics metadata".Translate(),
                message = ex.Message
            });
        }
    }

    [HttpGet("source-code-stats")]
    public async Task<ActionResult<SourceCodeStats>> GetSourceCodeStats([FromQuery] bool refresh = false)
    {
        try
        {
            var stats = await _sourceCodeStatsService.GetStatsAsync(refresh);
            return Ok(stats);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to collect source code stats");
            return StatusCode(500, new
            {
                error = "Failed to collect source code stats".Translate(),
                message = ex.Message
            });
        }
    }

    [HttpGet("overview")]
    public async Task<ActionResult<AnalyticsOverview>> GetOverview([FromQuery] string? startDate, [FromQuery] string? endDate)
    {
        var dateRange = ParseDateRange(startDate, endDate);
        if (dateRange == null)
        {
            return BadRequest(new
            {
                error = "Invalid date range. Both startDate and endDate are required and must be in YYYY-MM-DD format.".Translate()
            });
        }
        var startUtc = dateRange.Value.startUtc;
        var endUtc = dateRange.Value.endUtc;

        // A same-day request gives at most 24 hours, and a two-day request that ends today gives
        // under 48. Both count as 1 here.
        var hours = (endUtc - startUtc).TotalHours;
        var overview = new AnalyticsOverview
        {
            StartDate = startUtc,
            EndDate = endUtc,
            DaysCount = hours < 48 ? 1 : (int)Math.Ceiling(hours / 24.0)
        };

        // Create queries
        var chatsQuery = _context.Chats.Where(c => c.UpdatedAt >= startUtc && c.UpdatedAt < endUtc);
        // Messages are loaded only so that their dates add to the set of active days. None of the
        // totals below read them.
        var messagesQuery = _context.ChatMessages.Where(m => m.CreatedAt >= startUtc && m.CreatedAt < endUtc);

        // Execute queries
        var chats = await chatsQuery.ToListAsync();
        var messages = await messagesQuery.ToListAsync();

        // Active days - calculate from both chat and message data
        var activeDatesFromChats = chats.Select(c => c.UpdatedAt.Date);
        var activeDatesFromMessages = messages.Select(m => m.CreatedAt.Date);
        // A day counts once even if both a chat and a message fall on it.
        var activeDates = activeDatesFromChats.Concat(activeDatesFromMessages).Distinct().Count();

        // Calculate days count, but if only one day, check if it's actually one full day
        double calculatedDays = (endUtc - startUtc).TotalDays;
        // This DaysCount value is replaced again further down. The value returned is the calendar
        // span of activity.
        overview.DaysCount = calculatedDays < 2 ? 1 : (int)calculatedDays;

        // Calculate both actual time-based days and calendar days for different metrics
        var firstActivity = activeDates > 0
            ? activeDatesFromChats.Concat(activeDatesFromMessages).Min()
            : DateTime.UtcNow;
        // With no activity, both ends are the current time. Spans, weeks and months then each come
        // out as 1.
        var lastActivity = activeDates > 0
            ? activeDatesFromChats.Concat(activeDatesFromMessages).Max()
            : DateTime.UtcNow;

        // Calculate calendar days (for daily averages) - count from first to last calendar day
        var calendarDaysSpan = (lastActivity.Date - firstActivity.Date).Days + 1;
        // For example, activity on 03-02 and 03-05 gives (3)+1 = 4 days, counted inclusively. A
        // gap with no activity inside the span still counts.
        var actualDays = calendarDaysSpan < 2 ? 1 : calendarDaysSpan;

        // Calculate weeks count - count the weeks spanned from the first to the last active day
        var firstWeekStart = GetStartOfWeek(firstActivity);
        var lastWeekStart = GetStartOfWeek(lastActivity);
        // Counts calendar weeks touched, not elapsed weeks. For example, a Sunday followed by the
        // next Monday are one day apart but give 2 weeks.
        var weeksDiff = ((lastWeekStart - firstWeekStart).Days / 7) + 1;

        // Calculate months count - count the months spanned from the first to the last active day
        var firstMonthStart = new DateTime(firstActivity.Year, firstActivity.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        var lastMonthStart = new DateTime(lastActivity.Year, lastActivity.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        // Counts months inclusively across years. For example, Nov 2023 to Feb 2024 gives (1*12) +
        // 2 - 11 + 1 = 4.
        var monthsDiff = ((lastMonthStart.Year - firstMonthStart.Year) * 12) + lastMonthStart.Month - firstMonthStart.Month + 1;

        // Calculate totals
        // Chat, tool and input-cost totals as the single-query overview (AnalyticsController.OverviewRepeat.cs)
        // counted them: tools are the range's messages that carry tool calls.
        overview.TotalChats = chats.Count;
        overview.TotalTools = messages.Count(m => !string.IsNullOrEmpty(m.ToolCalls));
        overview.InputCost = chats.Sum(c => c.TotalInputCost);
        overview.TotalCost = chats.Sum(c => c.TotalCost);
        overview.OutputCost = chats.Sum(c => c.TotalOutputCost);
        overview.CacheWriteCost = chats.Sum(c => c.TotalCacheWriteCost);
        // The "cache read" bucket here also includes plain input cost, so it does not match the
        // separate Input and Cache Read items returned by cost-breakdown.
        overview.CacheReadCost = chats.Sum(c => c.TotalInputCost + c.TotalCacheReadCost);
        overview.TotalInputTokens = chats.Sum(c => c.TotalInputTokens);
        overview.TotalOutputTokens = chats.Sum(c => c.TotalOutputTokens);
        overview.TotalCacheReadTokens = chats.Sum(c => c.TotalCacheReadTokens);
        overview.TotalCacheWriteTokens = chats.Sum(c => c.TotalCacheWriteTokens);
        overview.TotalProcessingTimeMs = chats.Sum(c => c.TotalProcessingTimeMs);
        overview.TotalPrompts = chats.Sum(c => c.Prompts);
        overview.TotalMessages = chats.Sum(c => c.MessageCount);
        overview.TotalCommits = chats.Sum(c => c.Commits);

        // Calculate averages - use appropriate day count for each metric
        overview.DaysCount = actualDays; // Use calendar days for daily averages

        // Store weeks and months count for frontend to use
        overview.WeeksCount = weeksDiff == 0 ? 1 : weeksDiff;
        overview.MonthsCount = monthsDiff == 0 ? 1 : monthsDiff;

        // Calculate overall average prompts (prompts per day)
        var totalPrompts = chats.Sum(c => c.Prompts);
        overview.AveragePromptsOverall = overview.DaysCount > 0 ? totalPrompts / (double)overview.DaysCount : 0;

        // Calculate overall average cost (cost per day)
        overview.AverageCostOverall = overview.DaysCount > 0 ? overview.TotalCost / overview.DaysCount : 0;

        // The Average calls throw on an empty sequence, which is why this guard is needed. With no
        // chats these fields keep their defaults.
        if (chats.Any())
        {
            overview.AveragePrompts = chats.Average(c => c.Prompts);
            overview.AverageMessages = chats.Average(c => c.MessageCount);
            overview.AverageCostPerChat = chats.Average(c => c.TotalCost);
            overview.AverageMessagesPerChat = chats.Average(c => c.MessageCount);
            overview.AverageProcessingTimeMs = chats.Average(c => c.TotalProcessingTimeMs);
            overview.AverageCostPerMessage = overview.TotalMessages > 0 ? overview.TotalCost / overview.TotalMessages : 0;

            // Count chats by result reason
            // Chat has no ResultReason: nothing records how a chat's run ended, so these counts
            // stay out of the build and report 0.
#if CHAT_RESULT_REASON
            overview.CompletedChats = chats.Count(c => c.ResultReason == "success" || c.ResultReason == "interrupted");
            overview.CompactedChats = chats.Count(c => c.ResultReason == "compactRequired");
            overview.FailedChats = chats.Count(c => c.ResultReason == "error");
#endif
        }

        // Compute median and p90 in local memory if there are any chats
        if (chats.Any())
        {
            // Percentiles are computed in memory over every chat in range, so the cost grows with
            // the number of chats loaded.
            var costsPerChatLocal = chats.Select(c => (double)c.TotalCost).ToList();
            overview.MedianCostPerChat = ComputeMedian(costsPerChatLocal);
            overview.P90CostPerChat = ComputePercentile(costsPerChatLocal, 90);

            var messagesPerChatLocal = chats.Select(c => (double)c.MessageCount).ToList();
            overview.MedianMessagesPerChat = ComputeMedian(messagesPerChatLocal);
            overview.P90MessagesPerChat = ComputePercentile(messagesPerChatLocal, 90);

            var processingTimePerChatLocal = chats.Select(c => (double)c.TotalProcessingTimeMs).ToList();
            overview.MedianProcessingTimeMsPerChat = ComputeMedian(processingTimePerChatLocal);
            overview.P90ProcessingTimeMsPerChat = ComputePercentile(processingTimePerChatLocal, 90);

            var totalTokensLocal = chats.Select(c => (double)(c.TotalInputTokens + c.TotalOutputTokens)).ToList();
            overview.MedianTokensPerChat = ComputeMedian(totalTokensLocal);
            overview.P90TokensPerChat = ComputePercentile(totalTokensLocal, 90);
        }

        // Get breakdowns
        overview.ProjectBreakdown = await GetProjectBreakdown(chatsQuery);
        overview.SkillBreakdown = await GetSkillBreakdown(chatsQuery);
        overview.ModelBreakdown = await GetModelBreakdown(chatsQuery);

        return Ok(overview);
    }

    [HttpGet("activity")]
    public async Task<ActionResult<List<ActivityDataPoint>>> GetActivity([FromQuery] string? startDate, [FromQuery] string? endDate)
    {
        var dateRange = ParseDateRange(startDate, endDate);
        if (dateRange == null)
        {
            return BadRequest(new
            {
                error = "Invalid date range. Both startDate and endDate are required and must be in YYYY-MM-DD format.".Translate()
            });
        }
        var startUtc = dateRange.Value.startUtc;
        var endUtc = dateRange.Value.endUtc;

        // Create date range queries
        var chatsQuery = _context.Chats.Where(c => c.UpdatedAt >= startUtc && c.UpdatedAt < endUtc);

        // Get chats for the date range
        var chats = await chatsQuery.ToListAsync();

        // Determine appropriate time grouping based on date range
        var hours = (endUtc - startUtc).TotalHours;
        var activity = new List<ActivityDataPoint>();

        // The bucket size follows the request length. Under 48 hours the data is hourly, under 336
        // hours (14 days) daily, under 2016 hours (12 weeks) weekly, and otherwise monthly. Points
        // exist only for buckets that have chats, so gaps are not zero-filled.
        if (hours < 48)
        {
            // For single day or two days, show hourly data
            var hourlyData = chats
                .GroupBy(c => new { c.UpdatedAt.Date, c.UpdatedAt.Hour })
                .Select(g => new ActivityDataPoint
                {
                    Date = new DateTime(g.Key.Date.Year, g.Key.Date.Month, g.Key.Date.Day, g.Key.Hour, 0, 0, DateTimeKind.Utc),
                    Cost = g.Sum(c => c.TotalCost),
                    Prompts = g.Sum(c => c.Prompts),
                    Messages = g.Sum(c => c.MessageCount),
                    Commits = g.Sum(c => c.Commits),
                    ProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs)
                })
                .OrderBy(a => a.Date)
                .ToList();

            activity = hourlyData;
        }
        else if (hours < 336) // Less than 14 days
        {
            // For up to 14 days, show daily data
            var dailyData = chats
                .GroupBy(c => c.UpdatedAt.Date)
                .Select(g => new ActivityDataPoint
                {
                    Date = g.Key,
                    Cost = g.Sum(c => c.TotalCost),
                    Prompts = g.Sum(c => c.Prompts),
                    Messages = g.Sum(c => c.MessageCount),
                    Commits = g.Sum(c => c.Commits),
                    ProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs)
                })
                .OrderBy(a => a.Date)
                .ToList();

            activity = dailyData;
        }
        else if (hours < 2016) // Less than 12 weeks
        {
            // For 14 - 84 days, show weekly data
            var weeklyData = chats
                .GroupBy(c => GetStartOfWeek(c.UpdatedAt))
                .Select(g => new ActivityDataPoint
                {
                    Date = g.Key,
                    Cost = g.Sum(c => c.TotalCost),
                    Prompts = g.Sum(c => c.Prompts),
                    Messages = g.Sum(c => c.MessageCount),
                    Commits = g.Sum(c => c.Commits),
                    ProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs)
                })
                .OrderBy(a => a.Date)
                .ToList();

            activity = weeklyData;
        }
        else
        {
            // For longer periods, show monthly data
            var monthlyData = chats
                .GroupBy(c => new { c.UpdatedAt.Year, c.UpdatedAt.Month })
                .Select(g => new ActivityDataPoint
                {
                    Date = new DateTime(g.Key.Year, g.Key.Month, 1, 0, 0, 0, DateTimeKind.Utc),
                    Cost = g.Sum(c => c.TotalCost),
                    Prompts = g.Sum(c => c.Prompts),
                    Messages = g.Sum(c => c.MessageCount),
                    Commits = g.Sum(c => c.Commits),
                    ProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs)
                })
                .OrderBy(a => a.Date)
                .ToList();

            activity = monthlyData;
        }

        // Log the activity data for debugging
        logger.LogInformation("GetActivity returning {Count} data points for range {StartDate} to {EndDate}",
            activity.Count, startUtc, endUtc);
        if (activity.Any())
        {
            logger.LogInformation("First point: {Date} Cost: {Cost} Prompts: {Prompts}",
                activity.First().Date, activity.First().Cost, activity.First().Prompts);
            logger.LogInformation("Last point: {Date} Cost: {Cost} Prompts: {Prompts}",
                activity.Last().Date, activity.Last().Cost, activity.Last().Prompts);
        }

        return Ok(activity);
    }

    [HttpGet("daily-stats")]
    public async Task<ActionResult<List<DailyStats>>> GetDailyStats([FromQuery] int days = 30)
    {
        // Zero or a negative value produces no iterations and an empty result.
        var finalDays = days; // Use the parameter directly

        var dailyStats = new List<DailyStats>();
        var endDate = DateTime.UtcNow.Date; // Today
        // The window ends today and counts today. For example, days=30 starts 29 days back.
        var startDate = endDate.AddDays(-finalDays + 1);

        for (int i = 0; i < finalDays; i++)
        {
            var currentDate = startDate.AddDays(i);
            var nextDate = currentDate.AddDays(1);

            // This issues one database query per day, so the request cost grows linearly with
            // days.
            var dayChats = await _context.Chats
                .Where(c => c.UpdatedAt >= currentDate && c.UpdatedAt < nextDate)
                .ToListAsync();

            // Days without chats still get an entry with zero totals, so the list always has
            // exactly one point per day.
            var stat = new DailyStats
            {
                Date = currentDate.ToString("yyyy-MM-dd"),
                Cost = dayChats.Sum(c => c.TotalCost),
                Prompts = dayChats.Sum(c => c.Prompts),
                Messages = dayChats.Sum(c => c.MessageCount)
            };

            dailyStats.Add(stat);
        }

        // Calculate running averages
        double promptsRunningTotal = 0;
        double costRunningTotal = 0;

        // These are cumulative averages from the first day of the window, not a fixed-width moving
        // average. The last entry's average covers all the days.
        for (int i = 0; i < dailyStats.Count; i++)
        {
            promptsRunningTotal += dailyStats[i].Prompts;
            costRunningTotal += dailyStats[i].Cost;

            var daysSoFar = i + 1;
            dailyStats[i].AveragePrompts = promptsRunningTotal / daysSoFar;
            dailyStats[i].AverageCost = costRunningTotal / daysSoFar;
        }

        // Return only the requested days
        return Ok(dailyStats.Skip(dailyStats.Count - days).ToList());
    }

    [HttpGet("recent-chats")]
    public async Task<ActionResult<object>> GetRecentChats(
        [FromQuery] string? startDate,
        [FromQuery] string? endDate,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 10,
        [FromQuery] string sortBy = "updatedAt",
        [FromQuery] string sortOrder = "desc")
    {
        try
        {
            var dateRange = ParseDateRange(startDate, endDate);
            if (dateRange == null)
            {
                return BadRequest(new
                {
                    error = "Invalid date range. Both startDate and endDate are required and must be in YYYY-MM-DD format.".Translate()
                });
            }
            var start = dateRange.Value.startUtc;
            var end = dateRange.Value.endUtc;

            // Create base query
            var query = _context.Chats.Where(c => c.UpdatedAt >= start && c.UpdatedAt < end);

            // Get total count for pagination metadata
            var totalCount = await query.CountAsync();

            // Apply sorting at database level
            var sortLower = sortBy.ToLower();
            // The sort key is matched case-insensitively, and an unknown key falls back to
            // updatedAt. Any sortOrder other than "desc" sorts ascending.
            query = sortLower switch
            {
                "title" => sortOrder.ToLower() == "desc" ? query.OrderByDescending(c => c.Title) : query.OrderBy(c => c.Title),
                "updatedat" => sortOrder.ToLower() == "desc" ? query.OrderByDescending(c => c.UpdatedAt) : query.OrderBy(c => c.UpdatedAt),
                "totalcost" => sortOrder.ToLower() == "desc" ? query.OrderByDescending(c => c.TotalCost) : query.OrderBy(c => c.TotalCost),
                "messagecount" => sortOrder.ToLower() == "desc" ? query.OrderByDescending(c => c.MessageCount) : query.OrderBy(c => c.MessageCount),
                "totalprocessingtimems" => sortOrder.ToLower() == "desc" ? query.OrderByDescending(c => c.TotalProcessingTimeMs) : query.OrderBy(c => c.TotalProcessingTimeMs),
                "totaloutputtokens" => sortOrder.ToLower() == "desc" ? query.OrderByDescending(c => c.TotalOutputTokens) : query.OrderBy(c => c.TotalOutputTokens),
                "prompts" => sortOrder.ToLower() == "desc" ? query.OrderByDescending(c => c.Prompts) : query.OrderBy(c => c.Prompts),
                "commits" => sortOrder.ToLower() == "desc" ? query.OrderByDescending(c => c.Commits) : query.OrderBy(c => c.Commits),
                _ => sortOrder.ToLower() == "desc" ? query.OrderByDescending(c => c.UpdatedAt) : query.OrderBy(c => c.UpdatedAt)
            };

            var pageChats = await query.Skip((page - 1) * pageSize).Take(pageSize).ToListAsync();

            // subagentCount is always sent as 0 from this endpoint.
            var chatDetails = pageChats.Select(c => new
            {
                id = c.Id,
                title = c.Title,
                sessionId = c.SessionId,
                createdAt = c.CreatedAt,
                updatedAt = c.UpdatedAt,
                totalCost = c.TotalCost,
                totalInputCost = c.TotalInputCost,
                totalOutputCost = c.TotalOutputCost,
                totalCacheWriteCost = c.TotalCacheWriteCost,
                totalCacheReadCost = c.TotalCacheReadCost,
                totalInputTokens = c.TotalInputTokens,
                totalOutputTokens = c.TotalOutputTokens,
                totalCacheReadTokens = c.TotalCacheReadTokens,
                totalCacheWriteTokens = c.TotalCacheWriteTokens,
                totalProcessingTimeMs = c.TotalProcessingTimeMs,
                prompts = c.Prompts,
                messageCount = c.MessageCount,
                commits = c.Commits,
                model = c.Model,
                skill = ChatSkills.Resolve(c.Skill),
                parentChatId = c.ParentChatId,
                subagentId = c.AgentId,
                subagentDescription = c.AgentDescription,
                agenticInputTokens = c.AgenticInputTokens,
                agenticOutputTokens = c.AgenticOutputTokens,
                agenticCacheWriteTokens = c.AgenticCacheWriteTokens,
                agenticCacheReadTokens = c.AgenticCacheReadTokens,
                agenticTotalCost = c.AgenticTotalCost,
                agenticTotalInputCost = c.AgenticTotalInputCost,
                agenticTotalOutputCost = c.AgenticTotalOutputCost,
                agenticTotalCacheWriteCost = c.AgenticTotalCacheWriteCost,
                agenticTotalCacheReadCost = c.AgenticTotalCacheReadCost,
                agenticTotalProcessingTimeMs = c.AgenticTotalProcessingTimeMs,
                agenticMessageCount = c.AgenticMessageCount,
                subagentCount = 0
            }).ToList();

            // Debug logging
            var zeroMsgCount = chatDetails.Count(c => c.messageCount == 0);
            var positiveMsgCount = chatDetails.Count(c => c.messageCount > 0);
            logger.LogInformation("GetRecentChats: Total={Total}, ZeroMsgCount={Zero}, PositiveMsgCount={Positive}",
                chatDetails.Count, zeroMsgCount, positiveMsgCount);

            // Calculate pagination metadata
            var totalPages = (int)Math.Ceiling((double)totalCount / pageSize);
            var paginationInfo = new
            {
                currentPage = page,
                totalPages = totalPages,
                pageSize = pageSize,
                totalCount = totalCount,
                hasNextPage = page < totalPages,
                hasPreviousPage = page > 1
            };

            var result = new
            {
                chats = chatDetails,
                pagination = paginationInfo
            };

            return Ok(result);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to fetch recent chats");
            return StatusCode(500, new
            {
                error = "Failed to fetch recent chats".Translate(),
                message = ex.Message
            });
        }
    }

    [HttpGet("cost-breakdown")]
    public async Task<ActionResult<object>> GetCostBreakdown([FromQuery] int days = 30)
    {
        try
        {
            var now = DateTime.UtcNow;
            // This is a rolling window measured back from the current moment, not whole calendar
            // days. For example, days=30 called at 15:00 starts at 15:00 thirty days earlier.
            var startDate = now.AddDays(-days);

            var chats = await _context.Chats
                .Where(c => c.UpdatedAt >= startDate)
                .ToListAsync();

            var inputCost = chats.Sum(c => c.TotalInputCost);
            var outputCost = chats.Sum(c => c.TotalOutputCost);
            var cacheWriteCost = chats.Sum(c => c.TotalCacheWriteCost);
            var cacheReadCost = chats.Sum(c => c.TotalCacheReadCost);
            // The total is rebuilt from the four parts, so the percentages always add up to 100
            // when the total is above zero. A total of zero sends 0 for every part rather than
            // dividing.
            var totalCost = inputCost + outputCost + cacheWriteCost + cacheReadCost;

            var breakdown = new
            {
                items = new[]
                {
                    new CostBreakdownItem
                    {
                        Label = "Input",
                        Description = "Regular input tokens @ base rate",
                        Cost = inputCost,
                        Percentage = totalCost > 0 ? (double)(inputCost / totalCost * 100) : 0,
                        Color = "#22c55e" // green
                    },
                    new CostBreakdownItem
                    {
                        Label = "Cache Read",
                        Description = "Cached input tokens @ 0.1x base rate",
                        Cost = cacheReadCost,
                        Percentage = totalCost > 0 ? (double)(cacheReadCost / totalCost * 100) : 0,
                        Color = "#14b8a6" // teal
                    },
                    new CostBreakdownItem
                    {
                        Label = "Cache Write",
                        Description = "Saving input tokens to cache @ 1.25x base rate",
                        Cost = cacheWriteCost,
                        Percentage = totalCost > 0 ? (double)(cacheWriteCost / totalCost * 100) : 0,
                        Color = "#3b82f6" // blue
                    },
                    new CostBreakdownItem
                    {
                        Label = "Output",
                        Description = "Generated output tokens @ 5x base rate",
                        Cost = outputCost,
                        Percentage = totalCost > 0 ? (double)(outputCost / totalCost * 100) : 0,
                        Color = "#f59e0b" // amber
                    }
                },
                totalCost = totalCost
            };

            return Ok(breakdown);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to fetch cost breakdown");
            return StatusCode(500, new
            {
                error = "Failed to fetch cost breakdown".Translate(),
                message = ex.Message
            });
        }
    }

    [HttpGet("hourly-tokens")]
    public async Task<ActionResult<List<HourlyTokenData>>> GetHourlyTokens([FromQuery] string? startDate, [FromQuery] string? endDate)
    {
        try
        {
            var dateRange = ParseDateRange(startDate, endDate);
            if (dateRange == null)
            {
                return BadRequest(new
                {
                    error = "Invalid date range. Both startDate and endDate are required and must be in YYYY-MM-DD format.".Translate()
                });
            }
            var startUtc = dateRange.Value.startUtc;
            var endUtc = dateRange.Value.endUtc;

            // Query chats and compute hourly averages (convert to local timezone for hour grouping)
            var hourlyData = await _context.Chats
                .Where(c => c.UpdatedAt >= startUtc && c.UpdatedAt < endUtc)
                .ToListAsync();

            // Hours are grouped in the server's local time zone, so the same data can bucket
            // differently on servers set to different zones. Each hour merges every day in the
            // range.
            var grouped = hourlyData
                .GroupBy(c => c.UpdatedAt.ToLocalTime().Hour)
                .Select(g => new HourlyTokenData
                {
                    Date = startUtc.AddHours(g.Key),
                    AverageTotalTokens = (double)g.Average(c => c.TotalInputTokens + c.TotalOutputTokens + c.TotalCacheReadTokens + c.TotalCacheWriteTokens),
                    AverageInputTokens = (double)g.Average(c => c.TotalInputTokens + c.TotalCacheReadTokens),
                    AverageCachedInputTokens = (double)g.Average(c => c.TotalCacheReadTokens),
                    AverageOutputTokens = (double)g.Average(c => c.TotalOutputTokens),
                    AverageCacheWriteTokens = (double)g.Average(c => c.TotalCacheWriteTokens),
                    ChatCount = g.Count()
                })
                .OrderBy(d => d.Date.Hour)
                .ToList();

            return Ok(grouped);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to fetch hourly token data");
            return StatusCode(500, new
            {
                error = "Failed to fetch hourly token data".Translate(),
                message = ex.Message
            });
        }
    }
}
