/*
 * Serves three analytics endpoints that total chat token usage over a time window, filtering chats
 * by their UpdatedAt. The heatmap sums tokens per UTC day and fills empty days with zero rows.
 * Top-agents sums tokens per agent and keeps the ten largest. Hourly-messages counts chat rows and
 * sums tokens per hour, filling empty hours only when no custom range is given. All three read
 * _context.Chats, relabel incoming times as UTC without shifting them, and count cache tokens as
 * read plus write.
 */
using System.Globalization;
using Agent;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NHibernate.Linq;
using Agent.Data;
using Agent.Models;
using Agent.Models.Analytics;

namespace Agent.Controllers;

public partial class AnalyticsController : ControllerBase
{
    [HttpGet("heatmap")]
    public async Task<ActionResult<List<TotalTokensByGranularityData>>> GetHeatmapData(DateTime start, DateTime end)
    {
        // Query-string dates bind with an unspecified kind; the stored times are UTC.
        start = DateTime.SpecifyKind(start, DateTimeKind.Utc);
        end = DateTime.SpecifyKind(end, DateTimeKind.Utc);
        // Filtering, day grouping, summing and sorting run in the database query. The resulting
        // task is awaited just below.
        var data = _context.Chats
           .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
           .GroupBy(c => new { c.UpdatedAt.Year, c.UpdatedAt.Month, c.UpdatedAt.Day })
           .Select(g => new {
               Year = g.Key.Year,
               Month = g.Key.Month,
               Day = g.Key.Day,
               CacheTokens = g.Sum(c => c.TotalCacheReadTokens + c.TotalCacheWriteTokens),
               InputTokens = g.Sum(c => c.TotalInputTokens),
               OutputTokens = g.Sum(c => c.TotalOutputTokens)
           })
           .OrderBy(g => g.Year)
           .ThenBy(g => g.Month)
           .ThenBy(g => g.Day)
           .ToListAsync();

        // Each group becomes a row stamped at midnight UTC of its day, so it can be matched
        // against the day loop below.
        var dayData = (await data).Select(g => new TotalTokensByGranularityData
        {
            Hour = new DateTime(g.Year, g.Month, g.Day, 0, 0, 0, DateTimeKind.Utc),
            CacheTokens = g.CacheTokens,
            InputTokens = g.InputTokens,
            OutputTokens = g.OutputTokens
        }).ToList();

        // Generate complete day range
        var completeRange = new List<TotalTokensByGranularityData>();
        // Truncating start to midnight puts a partial first day in the range. A start at 15:30
        // gives a first row at 00:00 of that day.
        var currentDay = new DateTime(start.Year, start.Month, start.Day, 0, 0, 0, DateTimeKind.Utc);
        // The bound is exclusive on the day's midnight. An end at exactly midnight leaves that day
        // out, while an end at 10:00 keeps its day.
        while (currentDay < end)
        {
            // Exact equality works because both sides are midnight UTC. Each day scans the whole
            // list, so the cost is days times grouped rows.
            var existing = dayData.FirstOrDefault(h => h.Hour == currentDay);
            completeRange.Add(existing ?? new TotalTokensByGranularityData
            {
                Hour = currentDay,
                CacheTokens = 0,
                InputTokens = 0,
                OutputTokens = 0
            });
            currentDay = currentDay.AddDays(1);
        }

        return Ok(completeRange);
    }

    [HttpGet("top-agents")]
    public async Task<ActionResult<List<TopAgentsData>>> GetTopAgentsData(DateTime start, DateTime end)
    {
        // Query-string dates bind with an unspecified kind; the stored times are UTC.
        start = DateTime.SpecifyKind(start, DateTimeKind.Utc);
        end = DateTime.SpecifyKind(end, DateTimeKind.Utc);
        // Ranking uses the combined cache, input and output total inside the query, so at most ten
        // agents come back. The order of agents with equal totals is not fixed here.
        var data = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .GroupBy(c => c.AgentId)
            .Select(g => new
            {
                Agent = g.Key,
                TotalCacheTokens = g.Sum(c => c.TotalCacheReadTokens + c.TotalCacheWriteTokens),
                TotalInputTokens = g.Sum(c => c.TotalInputTokens),
                TotalOutputTokens = g.Sum(c => c.TotalOutputTokens)
            })
            .OrderByDescending(a => a.TotalCacheTokens + a.TotalInputTokens + a.TotalOutputTokens)
            .Take(10)
            .ToListAsync();

        // A group whose AgentId is null is reported with an empty agent name.
        var result = data.Select(g => new TopAgentsData
        {
            Agent = g.Agent ?? string.Empty,
            CacheTokens = g.TotalCacheTokens,
            InputTokens = g.TotalInputTokens,
            OutputTokens = g.TotalOutputTokens
        }).ToList();

        return Ok(result);
    }

    [HttpGet("hourly-messages")]
    public async Task<ActionResult<List<HourlyMessageData>>> GetHourlyMessageTokens(string? startDate = null, string? endDate = null)
    {
        // Both bounds must be non-empty for a custom range. Supplying only one falls back to the
        // default window.
        var hasCustomRange = !string.IsNullOrEmpty(startDate) && !string.IsNullOrEmpty(endDate);

        DateTime start, end;
        DateTime now;

        if (hasCustomRange)
        {
            // Check if these are date-only strings (YYYY-MM-DD format)
            bool isDateOnly = startDate.Length == 10 && endDate.Length == 10
                && startDate.Contains('-') && endDate.Contains('-');

            // A string counts as date-only when it is exactly ten characters and contains a
            // hyphen. Anything else goes to the general parser below.
            if (isDateOnly)
            {
                // Parse date-only strings as UTC dates
                DateTime parsedStart;
                DateTime parsedEnd;

                // The format is fixed, and the null provider means the current culture is used.
                if (!DateTime.TryParseExact(startDate, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out parsedStart))
                {
                    return BadRequest("Invalid start date format. Expected YYYY-MM-DD.");
                }

                if (!DateTime.TryParseExact(endDate, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out parsedEnd))
                {
                    return BadRequest("Invalid end date format. Expected YYYY-MM-DD.");
                }

                // Convert date-only to UTC with 0:00
                start = DateTime.SpecifyKind(parsedStart.Date, DateTimeKind.Utc);
                // End date is inclusive, so add one day to make it exclusive
                end = DateTime.SpecifyKind(parsedEnd.Date.AddDays(1), DateTimeKind.Utc);

                now = DateTime.UtcNow;
            }
            else
            {
                // Try parsing as full datetime
                if (!DateTime.TryParse(startDate, out DateTime parsedStart))
                {
                    return BadRequest("Invalid start date format.");
                }
                // SpecifyKind relabels the parsed value as UTC and does not convert it. Full
                // datetimes are used as given, with end exclusive and not extended by a day.
                start = DateTime.SpecifyKind(parsedStart, DateTimeKind.Utc);

                if (!DateTime.TryParse(endDate, out DateTime parsedEnd))
                {
                    return BadRequest("Invalid end date format.");
                }
                end = DateTime.SpecifyKind(parsedEnd, DateTimeKind.Utc);

                now = DateTime.UtcNow;
            }
        }
        else
        {
            // Default to last 744 hours (31 days)
            now = DateTime.UtcNow;
            // 744 hours is 31 days of 24 hours.
            start = now.AddHours(-744);
            end = now;
        }

        // Build query using NHibernate Linq
        var data = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .Select(c => new { c.UpdatedAt.Year, c.UpdatedAt.Month, c.UpdatedAt.Day, c.UpdatedAt.Hour, Cache = c.TotalCacheReadTokens + c.TotalCacheWriteTokens, c.TotalInputTokens, c.TotalOutputTokens })
            .ToListAsync();

        // Grouping by hour happens in memory on the per-chat rows fetched above, then the groups
        // are sorted chronologically.
        var grouped = data
            .GroupBy(c => new { c.Year, c.Month, c.Day, c.Hour })
            .Select(@group => new {
                @group.Key.Year,
                @group.Key.Month,
                @group.Key.Day,
                @group.Key.Hour,
                MessageCount = @group.Count(),
                TotalCache = @group.Sum(c => c.Cache),
                TotalInput = @group.Sum(c => c.TotalInputTokens),
                TotalOutput = @group.Sum(c => c.TotalOutputTokens)
            })
            .OrderBy(g => g.Year)
            .ThenBy(g => g.Month)
            .ThenBy(g => g.Day)
            .ThenBy(g => g.Hour)
            .ToList();

        // Each hour bucket is rebuilt as a UTC timestamp at the top of its hour.
        var result = grouped.Select(g => new HourlyMessageData
        {
            Hour = new DateTime(g.Year, g.Month, g.Day, g.Hour, 0, 0, DateTimeKind.Utc),
            MessageCount = g.MessageCount,
            CacheTokens = g.TotalCache,
            InputTokens = g.TotalInput,
            OutputTokens = g.TotalOutput
        }).ToList();

        // Custom ranges return only the hours that have data. The default window returns every
        // hour.
        if (!hasCustomRange)
        {
            // Generate complete hour range for default case
            var completeRange = new List<HourlyMessageData>();
            // With now at 14:20, start truncates to 14:00 thirty-one days earlier. The inclusive
            // bound then runs through 14:00 today, giving 745 rows.
            var currentHour = new DateTime(start.Year, start.Month, start.Day, start.Hour, 0, 0, DateTimeKind.Utc);
            while (currentHour <= end)
            {
                // Matching compares the date and hour parts one by one. The search is linear for
                // each of the roughly 745 hours.
                var existing = result.FirstOrDefault(h =>
                    h.Hour.Year == currentHour.Year && h.Hour.Month == currentHour.Month &&
                    h.Hour.Day == currentHour.Day && h.Hour.Hour == currentHour.Hour);
                completeRange.Add(existing ?? new HourlyMessageData
                {
                    Hour = currentHour,
                    MessageCount = 0,
                    CacheTokens = 0,
                    InputTokens = 0,
                    OutputTokens = 0
                });
                currentHour = currentHour.AddHours(1);
            }
            result = completeRange;
        }

        return Ok(result);
    }
}
