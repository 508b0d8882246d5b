/*
 * Two analytics endpoints load chats updated within a date range that have output tokens and
 * processing time. They group those chats in memory by hour of day or by day of week, and return
 * one entry per bucket with token totals, chat counts and output throughput. Buckets with no chats
 * get zeroed entries, so the hour list always has 24 items and the day list 7. An invalid date
 * range gets a 400. A failure while loading or grouping is logged and answered with all-zero
 * buckets instead of an error.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Agent.Data;
using Agent.Models.Analytics;
using NHibernate.Linq;
using static Agent.Controllers.ChatsController;

namespace Agent.Controllers;

public partial class AnalyticsController : ControllerBase
{
    /// <summary>
    /// Returns 24 entries, hours 0 to 23, built from chats whose UpdatedAt falls in [start, end).
    /// </summary>
    [HttpGet("tokens-by-hour-of-day")]
    public async Task<ActionResult<List<HourOfDayTokenData>>> GetTokensByHourOfDay(
        [FromQuery] string startDate,
        [FromQuery] string endDate)
    {
        var dateRange = ParseDateRange(startDate, endDate);
        // A null from ParseDateRange means the query strings could not be turned into a range, so
        // the endpoint stops with a 400 before any database access.
        if (dateRange == null)
        {
            return BadRequest(new { error = Extensions.Translate("Invalid date range. Both startDate and endDate are required and must be in YYYY-MM-DD format.") });
        }

        var (start, end) = dateRange.Value;

        try
        {
            // The filter runs in the query, and the end bound is exclusive. Requiring positive
            // output tokens and processing time drops chats with nothing to measure. Only the
            // needed columns are projected, then listed, so the grouping below runs in memory.
            var chats = await _context.Chats
                .Where(c => c.UpdatedAt >= start &&
                           c.UpdatedAt < end &&
                           c.TotalOutputTokens > 0 &&
                           c.TotalProcessingTimeMs > 0)
                .Select(c => new
                {
                    c.UpdatedAt,
                    c.TotalOutputTokens,
                    c.TotalInputTokens,
                    c.TotalCacheReadTokens,
                    c.TotalCacheWriteTokens,
                    c.TotalProcessingTimeMs
                })
                .ToListAsync();

            // When no chat matches, the response is the same 24 zero entries that the catch block
            // returns.
            if (!chats.Any())
            {
                var defaultHours = new List<HourOfDayTokenData>();
                for (int hour = 0; hour < 24; hour++)
                {
                    defaultHours.Add(new HourOfDayTokenData
                    {
                        Hour = hour,
                        AverageTokensPerSecond = 0,
                        TotalTokens = 0,
                        TotalMessages = 0,
                        TotalProcessingTimeMs = 0,
                        DataPoints = 0
                    });
                }
                return Ok(defaultHours);
            }

            // The hour is taken from UpdatedAt as stored, with no time zone conversion.
            // TotalTokens adds input, output, cache read and cache write tokens, while the rate
            // uses output tokens only. For example, 500 output tokens over 2000 ms gives 500 *
            // 1000.0 / 2000 = 250 tokens per second. TotalMessages and DataPoints both count
            // chats.
            var groupedByHour = chats
                .GroupBy(c => c.UpdatedAt.Hour)
                .Select(g => new HourOfDayTokenData
                {
                    Hour = g.Key,
                    TotalTokens = g.Sum(c => c.TotalInputTokens + c.TotalOutputTokens + c.TotalCacheReadTokens + c.TotalCacheWriteTokens),
                    TotalOutputTokens = g.Sum(c => c.TotalOutputTokens),
                    TotalProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs),
                    TotalMessages = g.Count(),
                    DataPoints = g.Count(),
                    AverageTokensPerSecond = g.Sum(c => c.TotalProcessingTimeMs) > 0
                        ? g.Sum(c => c.TotalOutputTokens) * 1000.0 / g.Sum(c => c.TotalProcessingTimeMs)
                        : 0
                })
                .ToList();

            // GroupBy yields at most one group per hour, so FirstOrDefault finds that group or
            // null. Missing hours get zero entries, and TotalOutputTokens keeps its default there.
            var allHours = new List<HourOfDayTokenData>();
            for (int hour = 0; hour < 24; hour++)
            {
                var existing = groupedByHour.FirstOrDefault(h => h.Hour == hour);
                allHours.Add(existing ?? new HourOfDayTokenData
                {
                    Hour = hour,
                    AverageTokensPerSecond = 0,
                    TotalTokens = 0,
                    TotalMessages = 0,
                    TotalProcessingTimeMs = 0,
                    DataPoints = 0
                });
            }

            allHours = allHours
                .OrderBy(h => h.Hour)
                .ToList();

            return Ok(allHours);
        }
        catch (Exception ex)
        {
            // Errors from the query or the grouping are logged and turned into a 200 with zero
            // entries, so callers cannot tell a failure from an empty range.
            logger.LogError(ex, "Failed to fetch tokens by hour of day data");

            var defaultHours = new List<HourOfDayTokenData>();
            for (int hour = 0; hour < 24; hour++)
            {
                defaultHours.Add(new HourOfDayTokenData
                {
                    Hour = hour,
                    AverageTokensPerSecond = 0,
                    TotalTokens = 0,
                    TotalMessages = 0,
                    TotalProcessingTimeMs = 0,
                    DataPoints = 0
                });
            }

            return Ok(defaultHours);
        }
    }

    // GET: api/analytics/tokens-by-day-of-week?startDate=YYYY-MM-DD&endDate=YYYY-MM-DD
    [HttpGet("tokens-by-day-of-week")]
    public async Task<ActionResult<List<DayOfWeekTokenData>>> GetTokensByDayOfWeek(
        [FromQuery] string startDate,
        [FromQuery] string endDate)
    {
        var dateRange = ParseDateRange(startDate, endDate);
        if (dateRange == null)
        {
            return BadRequest(new { error = Extensions.Translate("Invalid date range. Both startDate and endDate are required and must be in YYYY-MM-DD format.") });
        }

        var (start, end) = dateRange.Value;

        try
        {
            var chats = await _context.Chats
                .Where(c => c.UpdatedAt >= start &&
                           c.UpdatedAt < end &&
                           c.TotalOutputTokens > 0 &&
                           c.TotalProcessingTimeMs > 0)
                .Select(c => new
                {
                    c.UpdatedAt,
                    c.TotalOutputTokens,
                    c.TotalInputTokens,
                    c.TotalCacheReadTokens,
                    c.TotalCacheWriteTokens,
                    c.TotalProcessingTimeMs
                })
                .ToListAsync();

            if (!chats.Any())
            {
                // Seven zero entries, keys 0 to 6, are returned when no chat matches.
                var defaultDays = new List<DayOfWeekTokenData>();
                for (int day = 0; day < 7; day++)
                {
                    defaultDays.Add(new DayOfWeekTokenData
                    {
                        DayOfWeek = day,
                        AverageTokensPerSecond = 0,
                        TotalTokens = 0,
                        TotalMessages = 0,
                        TotalProcessingTimeMs = 0,
                        DataPoints = 0
                    });
                }
                return Ok(defaultDays);
            }

            // Keys are DayOfWeek cast to int, Sunday 0 through Saturday 6. Totals and the rate are
            // computed as in the hourly endpoint, but TotalOutputTokens is not set here.
            var groupedByDayOfWeek = chats
                .GroupBy(c => (int)c.UpdatedAt.DayOfWeek)
                .Select(g => new DayOfWeekTokenData
                {
                    DayOfWeek = g.Key,
                    TotalTokens = g.Sum(c => c.TotalInputTokens + c.TotalOutputTokens + c.TotalCacheReadTokens + c.TotalCacheWriteTokens),
                    TotalProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs),
                    TotalMessages = g.Count(),
                    DataPoints = g.Count(),
                    AverageTokensPerSecond = g.Sum(c => c.TotalProcessingTimeMs) > 0
                        ? g.Sum(c => c.TotalOutputTokens) * 1000.0 / g.Sum(c => c.TotalProcessingTimeMs)
                        : 0
                })
                .ToList();

            var allDays = new List<DayOfWeekTokenData>();
            for (int day = 0; day < 7; day++)
            {
                var existing = groupedByDayOfWeek.FirstOrDefault(d => d.DayOfWeek == day);
                allDays.Add(existing ?? new DayOfWeekTokenData
                {
                    DayOfWeek = day,
                    AverageTokensPerSecond = 0,
                    TotalTokens = 0,
                    TotalMessages = 0,
                    TotalProcessingTimeMs = 0,
                    DataPoints = 0
                });
            }

            // Sunday's key 0 sorts as 7, so the list runs Monday through Saturday and ends with
            // Sunday.
            allDays = allDays
                .OrderBy(d => d.DayOfWeek == 0 ? 7 : d.DayOfWeek)
                .ToList();

            return Ok(allDays);
        }
        catch (Exception ex)
        {
            // As in the hourly endpoint, a failure becomes 7 zero entries with status 200.
            logger.LogError(ex, "Failed to fetch tokens by day of week data");

            var defaultDays = new List<DayOfWeekTokenData>();
            for (int day = 0; day < 7; day++)
            {
                defaultDays.Add(new DayOfWeekTokenData
                {
                    DayOfWeek = day,
                    AverageTokensPerSecond = 0,
                    TotalTokens = 0,
                    TotalMessages = 0,
                    TotalProcessingTimeMs = 0,
                    DataPoints = 0
                });
            }

            return Ok(defaultDays);
        }
    }
}
