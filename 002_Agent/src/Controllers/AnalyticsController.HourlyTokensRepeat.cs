/*
 * Builds an hourly series of token usage for chats whose UpdatedAt falls in a requested date
 * range, served as a GET endpoint. It loads the matching chats' token and timing totals, sums them
 * per calendar hour of UpdatedAt, then walks the range one hour at a time so every hour appears,
 * with zeros where no chat was updated. Agentic tokens are added to the regular input and output
 * totals. Failures are logged and answered with an empty list rather than an error status.
 */
using Agent.Data;
using Agent.Models.Analytics;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using NHibernate.Linq;

namespace Agent.Controllers;

public partial class AnalyticsController : ControllerBase
{
    [HttpGet("hourly-tokens")]
    public async Task<ActionResult<List<HourlyTokenData>>> GetHourlyTokens(
        [FromQuery] string startDate,
        [FromQuery] string endDate)
    {
        try
        {
            // A null result from ParseDateRange is the only case that produces a 400 response.
            var dateRange = ParseDateRange(startDate, endDate);
            if (dateRange == null)
                return BadRequest(new { error = "Invalid date range. Both startDate and endDate are required and must be in YYYY-MM-DD format.".Translate() });

            // The range is half-open: start is included, end is excluded.
            var (start, end) = dateRange.Value;

            // Query chats within the date range
            // Simple approach: use UpdatedAt as the hour marker
            var chats = await _context.Chats
                .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
                .Select(c => new
                {
                    c.UpdatedAt,
                    c.TotalInputTokens,
                    c.TotalOutputTokens,
                    c.TotalProcessingTimeMs,
                    c.AgenticInputTokens,
                    c.AgenticOutputTokens
                })
                .ToListAsync();

            // Group by hour
            var grouped = chats
                .GroupBy(c => new { c.UpdatedAt.Year, c.UpdatedAt.Month, c.UpdatedAt.Day, c.UpdatedAt.Hour })
                .Select(g => new HourlyTokenData
                {
                    Hour = new DateTime(g.Key.Year, g.Key.Month, g.Key.Day, g.Key.Hour, 0, 0, DateTimeKind.Utc),
                    TotalTokens = g.Sum(c => c.TotalOutputTokens + c.AgenticOutputTokens),
                    TotalInputTokens = g.Sum(c => c.TotalInputTokens + c.AgenticInputTokens),
                    TotalOutputTokens = g.Sum(c => c.TotalOutputTokens + c.AgenticOutputTokens),
                    TotalProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs),
                    MessageCount = g.Count()
                })
                .OrderBy(d => d.Hour)
                .ToList();

            // Fill in gaps with zero values
            var result = new List<HourlyTokenData>();
            // The walk starts at start truncated to the hour, so a range of exactly 24 hours that
            // begins on the hour yields 24 entries.
            var currentHour = new DateTime(start.Year, start.Month, start.Day, start.Hour, 0, 0, DateTimeKind.Utc);
            
            while (currentHour < end)
            {
                // DateTime equality compares ticks only, so a grouped hour matches regardless of
                // its Kind.
                var existing = grouped.FirstOrDefault(d => d.Hour == currentHour);
                result.Add(existing ?? new HourlyTokenData
                {
                    Hour = currentHour,
                    TotalTokens = 0,
                    TotalInputTokens = 0,
                    TotalOutputTokens = 0,
                    TotalProcessingTimeMs = 0,
                    MessageCount = 0
                });
                currentHour = currentHour.AddHours(1);
            }

            return Ok(result);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to fetch hourly tokens data");
            // The client gets a 200 with no entries, unlike an empty range, which still returns
            // zero-filled hours.
            return Ok(new List<HourlyTokenData>()); // Return empty list on error
        }
    }
}
