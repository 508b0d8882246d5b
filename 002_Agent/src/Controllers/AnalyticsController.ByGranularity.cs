/*
 * Serves analytics time series over a date range, bucketed either by hour or by a requested
 * granularity. Each endpoint first turns the startDate and endDate strings into a start/end pair
 * through ParseDateRange, and answers 400 when that yields null. The two hourly endpoints load the
 * matching chats (and, for prompts, message timestamps) into memory. They group those records by
 * hour, then walk every hour from start to end so that quiet hours appear as zero rows. The four
 * granularity endpoints only validate the range and dispatch to per-granularity helpers on the
 * same class. Every endpoint logs any exception and replies 200 with an empty list.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NHibernate.Linq;
using Agent.Data.NHibernate;
using Agent.Models.Analytics;

namespace Agent.Controllers;

public partial class AnalyticsController : ControllerBase
{
    /// <summary>
    /// Returns one row per hour of the range, including hours with no activity. A chat is counted
    /// in the hour of its UpdatedAt, so all of its cost lands in the hour it was last updated.
    /// </summary>
    [HttpGet("hourly-cost")]
    public async Task<ActionResult<List<HourlyCostData>>> GetHourlyCost(
        [FromQuery] string startDate,
        [FromQuery] string endDate)
    {
        try
        {
            var dateRange = ParseDateRange(startDate, endDate);
            if (dateRange == null)
            {
                return BadRequest(new { error = "Invalid date range. Both startDate and endDate are required and must be in YYYY-MM-DD format.".Translate() });
            }

            var (start, end) = dateRange.Value;

            // The range is half-open: a chat updated exactly at end is excluded, so back-to-back
            // ranges never count it twice. Only the filter runs in the query; the whole filtered
            // set is loaded before grouping.
            var chatData = await _context.Chats
                .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
                .ToListAsync();

            // Groups in memory by year, month, day and hour of UpdatedAt, and labels each bucket
            // with DateTimeKind.Utc whatever kind the stored value has. TotalCost is summed from
            // each chat's own TotalCost, not rebuilt from the four component sums.
            var hourlyData = chatData
                .GroupBy(c => new { c.UpdatedAt.Year, c.UpdatedAt.Month, c.UpdatedAt.Day, c.UpdatedAt.Hour })
                .Select(g => new HourlyCostData
                {
                    Hour = new DateTime(g.Key.Year, g.Key.Month, g.Key.Day, g.Key.Hour, 0, 0, DateTimeKind.Utc),
                    TotalCost = g.Sum(c => c.TotalCost),
                    InputCost = g.Sum(c => c.TotalInputCost),
                    OutputCost = g.Sum(c => c.TotalOutputCost),
                    CacheWriteCost = g.Sum(c => c.TotalCacheWriteCost),
                    CacheReadCost = g.Sum(c => c.TotalCacheReadCost),
                    MessageCount = g.Count()
                })
                .OrderBy(d => d.Hour)
                .ToList();

            var result = new List<HourlyCostData>();
            // Truncates start to the top of its hour so the walk lines up with the group keys. For
            // example, a range of exactly one day from midnight to midnight gives 24 rows, hours 0
            // through 23, and a start at 10:30 would begin the walk at 10:00.
            var currentHour = new DateTime(start.Year, start.Month, start.Day, start.Hour, 0, 0, DateTimeKind.Utc);
            while (currentHour < end)
            {
                // Matches on calendar fields down to the hour with a linear search, so the work
                // grows with the number of hours times the number of grouped rows.
                var existing = hourlyData.FirstOrDefault(d => 
                    d.Hour.Year == currentHour.Year && 
                    d.Hour.Month == currentHour.Month && 
                    d.Hour.Day == currentHour.Day && 
                    d.Hour.Hour == currentHour.Hour);
                
                // A zero row keeps the series gap-free, so a chart gets one point per hour even
                // where nothing happened.
                result.Add(existing ?? new HourlyCostData
                {
                    Hour = currentHour,
                    TotalCost = 0,
                    InputCost = 0,
                    OutputCost = 0,
                    CacheWriteCost = 0,
                    CacheReadCost = 0,
                    MessageCount = 0
                });
                
                currentHour = currentHour.AddHours(1);
            }

            return Ok(result);
        }
        catch (Exception ex)
        {
            // Failures still return 200 with an empty list, so a caller cannot tell an error from
            // a quiet range except through this log.
            logger.LogError(ex, "Failed to fetch hourly cost data");
            return Ok(new List<HourlyCostData>());
        }
    }

    /// <summary>
    /// Uses the same hourly walk as the cost endpoint, but draws on two sources. Chats bucketed by
    /// UpdatedAt give Prompts and Chats, while messages bucketed by CreatedAt give Messages.
    /// </summary>
    [HttpGet("hourly-prompts")]
    public async Task<ActionResult<List<HourlyPromptsData>>> GetHourlyPrompts(
        [FromQuery] string startDate,
        [FromQuery] string endDate)
    {
        try
        {
            var dateRange = ParseDateRange(startDate, endDate);
            if (dateRange == null)
            {
                return BadRequest(new { error = "Invalid date range. Both startDate and endDate are required and must be in YYYY-MM-DD format.".Translate() });
            }

            var (start, end) = dateRange.Value;

            var chatData = await _context.Chats
                .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
                .ToListAsync();

            // Only CreatedAt is projected, so this is a plain list of timestamps filtered by the
            // same half-open range as the chats.
            var messageData = await _context.ChatMessages
                .Where(m => m.CreatedAt >= start && m.CreatedAt < end)
                .Select(m => m.CreatedAt)
                .ToListAsync();

            // Messages are counted per hour. An hour with messages but no chat update gets an
            // entry with zero prompts and chats, but its message count is still reported.
            var hourlyData = chatData
                .GroupBy(c => new { c.UpdatedAt.Year, c.UpdatedAt.Month, c.UpdatedAt.Day, c.UpdatedAt.Hour })
                .Select(g => new HourlyPromptsData
                {
                    Hour = new DateTime(g.Key.Year, g.Key.Month, g.Key.Day, g.Key.Hour, 0, 0, DateTimeKind.Utc),
                    Prompts = g.Sum(c => c.Prompts),
                    Messages = messageData.Count(m => 
                        m.Year == g.Key.Year && 
                        m.Month == g.Key.Month && 
                        m.Day == g.Key.Day && 
                        m.Hour == g.Key.Hour),
                    Chats = g.Count()
                })
                .OrderBy(d => d.Hour)
                .ToList();

            var result = new List<HourlyPromptsData>();
            var currentHour = new DateTime(start.Year, start.Month, start.Day, start.Hour, 0, 0, DateTimeKind.Utc);
            while (currentHour < end)
            {
                // Each Messages count scans the full timestamp list, once per grouped hour and
                // once per empty hour, so the cost grows with hours times messages.
                var existing = hourlyData.FirstOrDefault(d => 
                    d.Hour.Year == currentHour.Year && 
                    d.Hour.Month == currentHour.Month && 
                    d.Hour.Day == currentHour.Day && 
                    d.Hour.Hour == currentHour.Hour);
                
                result.Add(existing ?? new HourlyPromptsData
                {
                    Hour = currentHour,
                    Prompts = 0,
                    Messages = messageData.Count(m => 
                        m.Year == currentHour.Year && 
                        m.Month == currentHour.Month && 
                        m.Day == currentHour.Day && 
                        m.Hour == currentHour.Hour),
                    Chats = 0
                });
                
                currentHour = currentHour.AddHours(1);
            }

            return Ok(result);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to fetch hourly prompts data");
            return Ok(new List<HourlyPromptsData>());
        }
    }

    /// <summary>
    /// Dispatches on granularity. "hourly", "daily", "weekly" and "monthly" match in any letter
    /// case after ToLower, and any other value falls back to daily. The reply is typed as
    /// HourlyCostData rows whatever the bucket size.
    /// </summary>
    [HttpGet("cost-by-granularity")]
    public async Task<ActionResult<List<HourlyCostData>>> GetCostByGranularity(
        [FromQuery] string granularity,
        [FromQuery] string startDate,
        [FromQuery] string endDate)
    {
        try
        {
            var dateRange = ParseDateRange(startDate, endDate);
            if (dateRange == null)
            {
                // This shorter message is shared by all four granularity endpoints, while the
                // hourly endpoints spell out the expected format.
                return BadRequest(new { error = "Invalid date range".Translate() });
            }

            var (start, end) = dateRange.Value;

            // A null granularity makes ToLower throw. The catch below then returns an empty 200
            // list instead of the daily fallback.
            switch (granularity.ToLower())
            {
                case "hourly":
                    return await GetHourlyCostData(start, end);
                case "daily":
                    return await GetDailyCostData(start, end);
                case "weekly":
                    return await GetWeeklyCostData(start, end);
                case "monthly":
                    return await GetMonthlyCostData(start, end);
                default:
                    return await GetDailyCostData(start, end);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to fetch cost by granularity");
            return Ok(new List<HourlyCostData>());
        }
    }

    /// <summary>
    /// Uses the same dispatch as the cost endpoint. Here "hourly" goes to
    /// GetHourlyPromptsDataGranular rather than to the GetHourlyPrompts action above.
    /// </summary>
    [HttpGet("prompts-by-granularity")]
    public async Task<ActionResult<List<HourlyPromptsData>>> GetPromptsByGranularity(
        [FromQuery] string granularity,
        [FromQuery] string startDate,
        [FromQuery] string endDate)
    {
        try
        {
            var dateRange = ParseDateRange(startDate, endDate);
            if (dateRange == null)
            {
                return BadRequest(new { error = "Invalid date range".Translate() });
            }

            var (start, end) = dateRange.Value;

            // An unrecognised granularity, including an empty string, is answered with daily
            // buckets rather than an error.
            switch (granularity.ToLower())
            {
                case "hourly":
                    return await GetHourlyPromptsDataGranular(start, end);
                case "daily":
                    return await GetDailyPromptsData(start, end);
                case "weekly":
                    return await GetWeeklyPromptsData(start, end);
                case "monthly":
                    return await GetMonthlyPromptsData(start, end);
                default:
                    return await GetDailyPromptsData(start, end);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to fetch prompts by granularity");
            return Ok(new List<HourlyPromptsData>());
        }
    }

    /// <summary>
    /// Uses the same validate-then-dispatch pattern, returning HourlyTokenData rows for every
    /// granularity, with daily as the fallback.
    /// </summary>
    [HttpGet("tokens-by-granularity")]
    public async Task<ActionResult<List<HourlyTokenData>>> GetTokensByGranularity(
        [FromQuery] string granularity,
        [FromQuery] string startDate,
        [FromQuery] string endDate)
    {
        try
        {
            var dateRange = ParseDateRange(startDate, endDate);
            if (dateRange == null)
            {
                return BadRequest(new { error = "Invalid date range".Translate() });
            }

            var (start, end) = dateRange.Value;

            // A null granularity throws here as in the other dispatchers, which ends in the
            // empty-list reply.
            switch (granularity.ToLower())
            {
                case "hourly":
                    return await GetHourlyTokensData(start, end);
                case "daily":
                    return await GetDailyTokensData(start, end);
                case "weekly":
                    return await GetWeeklyTokensData(start, end);
                case "monthly":
                    return await GetMonthlyTokensData(start, end);
                default:
                    return await GetDailyTokensData(start, end);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to fetch tokens by granularity");
            return Ok(new List<HourlyTokenData>());
        }
    }

    /// <summary>
    /// Uses the same validate-then-dispatch pattern for message counts, returning HourlyMessageData
    /// rows whatever bucket size is chosen.
    /// </summary>
    [HttpGet("messages-by-granularity")]
    public async Task<ActionResult<List<HourlyMessageData>>> GetMessagesByGranularity(
        [FromQuery] string granularity,
        [FromQuery] string startDate,
        [FromQuery] string endDate)
    {
        try
        {
            var dateRange = ParseDateRange(startDate, endDate);
            if (dateRange == null)
            {
                return BadRequest(new { error = "Invalid date range".Translate() });
            }

            var (start, end) = dateRange.Value;

            switch (granularity.ToLower())
            {
                case "hourly":
                    return await GetHourlyMessagesData(start, end);
                case "daily":
                    return await GetDailyMessagesData(start, end);
                case "weekly":
                    return await GetWeeklyMessagesData(start, end);
                case "monthly":
                    return await GetMonthlyMessagesData(start, end);
                default:
                    return await GetDailyMessagesData(start, end);
            }
        }
        catch (Exception ex)
        {
            // As in every endpoint in this class, the error is visible only in the log, while the
            // client receives an empty list with status 200.
            logger.LogError(ex, "Failed to fetch messages by granularity");
            return Ok(new List<HourlyMessageData>());
        }
    }
}
