/*
 * Builds analytics series from chat records for the analytics controller: an hourly token-usage
 * series and a weekly message-rate breakdown. Both select chats whose UpdatedAt falls in the
 * half-open range [start, end), aggregate them into buckets, and then pad any missing buckets with
 * zero entries so callers always get a complete series. The hourly helper aggregates in the
 * database and pads in memory. The day-of-week endpoint loads the filtered chats and groups them
 * in memory. It always answers 200 with seven entries, even when there is no data or an exception
 * occurs.
 */
using Agent.Data;
using Agent.Models.Analytics;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using NHibernate.Linq;
using NHibernate;

namespace Agent.Controllers;

public partial class AnalyticsController : ControllerBase
{
    /// <summary>
    /// Sums are cast to long? so that a null group sum becomes 0 through the null-coalescing
    /// operator, and so that token totals add up in 64 bits.
    /// </summary>
    private async Task<ActionResult<List<TotalTokensByGranularityData>>> GetTotalTokensByHour(DateTime start, DateTime end)
    {
        // Aggregate token usage per hour in the database
        var hourlyData = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .GroupBy(c => new { c.UpdatedAt.Year, c.UpdatedAt.Month, c.UpdatedAt.Day, c.UpdatedAt.Hour })
            .Select(g => new
            {
                g.Key.Year,
                g.Key.Month,
                g.Key.Day,
                g.Key.Hour,
                CacheTokens = g.Sum(c => (long?)(c.TotalCacheReadTokens + c.TotalCacheWriteTokens)) ?? 0L,
                InputTokens = g.Sum(c => (long?)c.TotalInputTokens) ?? 0L,
                OutputTokens = g.Sum(c => (long?)c.TotalOutputTokens) ?? 0L
            })
            .OrderBy(g => g.Year)
            .ThenBy(g => g.Month)
            .ThenBy(g => g.Day)
            .ThenBy(g => g.Hour)
            .ToListAsync();

        // Each bucket's key parts are rebuilt into a DateTime marked Utc, whatever kind UpdatedAt
        // carried, so the key can be matched against the hour cursor below.
        var groupedData = hourlyData
            .Select(g => new TotalTokensByGranularityData
            {
                Hour = new DateTime(g.Year, g.Month, g.Day, g.Hour, 0, 0, DateTimeKind.Utc),
                CacheTokens = g.CacheTokens,
                InputTokens = g.InputTokens,
                OutputTokens = g.OutputTokens
            })
            .ToList();

        // Initialize the results list
        var tokensData = new List<TotalTokensByGranularityData>();
        // Truncates start to the top of its hour so it lines up with the bucket keys; for example,
        // start 09:30 with end 12:00 yields 09:00, 10:00 and 11:00.
        var currentHour = new DateTime(start.Year, start.Month, start.Day, start.Hour, 0, 0, DateTimeKind.Utc);

        // Generate all hours in the range, filling in missing hours
        while (currentHour < end)
        {
            // DateTime equality compares ticks, not Kind, and this linear search runs once per
            // hour, so cost grows with hours times buckets.
            var existing = groupedData.FirstOrDefault(d => d.Hour == currentHour);
            tokensData.Add(existing ?? new TotalTokensByGranularityData
            {
                Hour = currentHour,
                CacheTokens = 0,
                InputTokens = 0,
                OutputTokens = 0
            });

            // The loop stops once the cursor reaches end, which keeps end exclusive, as in the
            // query filter.
            currentHour = currentHour.AddHours(1);
        }

        return Ok(tokensData);
    }

    /// <summary>
    /// Only chats with a positive MessageCount and a positive TotalProcessingTimeMs are counted, so
    /// each data point carries both a message count and a duration.
    /// </summary>
    [HttpGet("message-rate-by-day-of-week")]
    public async Task<ActionResult<List<DayOfWeekMessageData>>> GetMessageRateByDayOfWeek(
        [FromQuery] string? startDate = null,
        [FromQuery] string? endDate = null)
    {
        try
        {
            // Parse date range
            var dateRange = ParseDateRange(startDate, endDate);
            // A null range from ParseDateRange means the query strings were missing or
            // unparseable.
            if (dateRange == null)
            {
                return BadRequest(new { error = Extensions.Translate("Invalid date range. Both startDate and endDate are required and must be in YYYY-MM-DD format.", null, null) });
            }

            var (start, end) = dateRange.Value;

            // Fetch all chats within the date range that have valid data
            var chats = await _context.Chats
                .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end && c.MessageCount > 0 && c.TotalProcessingTimeMs > 0)
                .Select(c => new
                {
                    c.UpdatedAt,
                    c.MessageCount,
                    c.TotalProcessingTimeMs
                })
                .ToListAsync();

            // With no chats, seven zero entries are returned in order 0 to 6, which puts Sunday
            // first, unlike the populated path below.
            if (!chats.Any())
            {
                // Return empty data with all days
                var days = new List<DayOfWeekMessageData>();
                for (int i = 0; i < 7; i++)
                {
                    days.Add(new DayOfWeekMessageData
                    {
                        DayOfWeek = i,
                        AverageMessagesPerSecond = 0,
                        TotalMessages = 0,
                        TotalProcessingTimeMs = 0,
                        DataPoints = 0
                    });
                }
                return Ok(days);
            }

            // Group by day of week (DayOfWeek: 0=Sunday, 1=Monday, ..., 6=Saturday)
            var grouped = chats
                .GroupBy(c => (int)c.UpdatedAt.DayOfWeek)
                .Select(g => new DayOfWeekMessageData
                {
                    DayOfWeek = g.Key,
                    TotalMessages = g.Sum(c => c.MessageCount > 0 ? c.MessageCount : 0),
                    TotalProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs),
                    DataPoints = g.Count(),
                    // Calculate average: total messages / total processing time in seconds
                    AverageMessagesPerSecond = g.Sum(c => c.TotalProcessingTimeMs) > 0
                        ? (double)g.Sum(c => c.MessageCount > 0 ? c.MessageCount : 0) * 1000.0 / g.Sum(c => c.TotalProcessingTimeMs)
                        : 0
                })
                .ToList();

            // Fill in missing days (0-6: Sunday-Saturday)
            var result = new List<DayOfWeekMessageData>();
            // Each grouped entry's rate is total messages over total processing seconds; for
            // example, 30 messages over 15000 ms gives 30 * 1000 / 15000 = 2 messages per second.
            // Days with no chats get zero entries here.
            for (int day = 0; day < 7; day++)
            {
                var existing = grouped.FirstOrDefault(d => d.DayOfWeek == day);
                result.Add(existing ?? new DayOfWeekMessageData
                {
                    DayOfWeek = day,
                    AverageMessagesPerSecond = 0,
                    TotalMessages = 0,
                    TotalProcessingTimeMs = 0,
                    DataPoints = 0
                });
            }

            // Sort by day of week (0-6, where 0=Sunday)
            result = result.OrderBy(d => d.DayOfWeek == 0 ? 7 : d.DayOfWeek).ToList(); // Sunday last for display

            // Entries arrive ordered Monday (1) through Saturday (6), with Sunday mapped to 7 so
            // it comes last.
            return Ok(result);
        }
        catch (Exception ex)
        {
            // Failures are logged and hidden from the client, which receives 200 with seven zero
            // entries, Sunday first.
            logger.LogError(ex, "Failed to fetch messages by day of week data");
            // Return empty data with all days on error
            var days = new List<DayOfWeekMessageData>();
            for (int i = 0; i < 7; i++)
            {
                days.Add(new DayOfWeekMessageData
                {
                    DayOfWeek = i,
                    AverageMessagesPerSecond = 0,
                    TotalMessages = 0,
                    TotalProcessingTimeMs = 0,
                    DataPoints = 0
                });
            }
            return Ok(days);
        }
    }
}
