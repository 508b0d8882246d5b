/*
 * Serves a GET endpoint with per-day chat statistics covering the last `days` days. Chats are
 * filtered by UpdatedAt and grouped by calendar day inside the query, with counts, sums and
 * distinct sessions per group. Each row is then mapped to a DailyStats with a "yyyy-MM-dd" date
 * string.
 */
using Agent.Data;
using Agent.Models.Analytics;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using NHibernate.Linq;

namespace Agent.Controllers;

public partial class AnalyticsController : ControllerBase
{
    /// <summary>
    /// Gets daily statistics for charting — computed via SQL aggregation, not in-memory.
    /// </summary>
    [HttpGet("stats/daily")]
    public async Task<ActionResult<List<DailyStats>>> GetDailyStatsAggregated(
        [FromQuery] int days = 30)
    {
        try
        {
            // `days` is not range-checked; a negative value puts the start in the future, so no
            // chats match.
            var startDate = DateTime.UtcNow.AddDays(-days);
            // Truncating to midnight includes the first day whole. For example, with days=30, the
            // start is midnight 30 days earlier, giving up to 31 day buckets. SpecifyKind marks
            // the result as UTC.
            startDate = DateTime.SpecifyKind(startDate.Date, DateTimeKind.Utc);

            // Entire aggregation happens in SQL/NHibernate — zero in-memory passes
            var results = await _context.Chats
                .Where(c => c.UpdatedAt >= startDate)
                .GroupBy(c => new { c.UpdatedAt.Year, c.UpdatedAt.Month, c.UpdatedAt.Day })
                .Select(g => new
                {
                    g.Key.Year,
                    g.Key.Month,
                    g.Key.Day,
                    ChatsCreated = (long)g.Count(),
                    MessagesSent = g.Sum(c => (long?)c.MessageCount) ?? 0L,
                    ToolsUsed = g.Sum(c => (long?)c.Messages.Count(m => m.ToolCalls != null && m.ToolCalls != "")) ?? 0L,
                    Cost = g.Sum(c => c.TotalCost),
                    ProcessingTimeMs = g.Sum(c => (long?)c.TotalProcessingTimeMs) ?? 0L,
                    ActiveSessions = (long)g.Select(c => c.SessionId).Distinct().Count()
                })
                .OrderBy(d => d.Year).ThenBy(d => d.Month).ThenBy(d => d.Day)
                .ToListAsync();

            // A row is produced only for days that have chats, so quiet days are absent from the
            // list rather than zero-filled.
            var dailyStats = results.Select(item => new DailyStats
            {
                Date = new DateTime(item.Year, item.Month, item.Day, 0, 0, 0, DateTimeKind.Utc)
                    .ToString("yyyy-MM-dd"),
                ChatsCreated = item.ChatsCreated,
                MessagesSent = item.MessagesSent,
                ToolsUsed = item.ToolsUsed,
                Cost = item.Cost,
                ProcessingTimeMs = item.ProcessingTimeMs,
                ActiveSessions = item.ActiveSessions
            }).ToList();

            return Ok(dailyStats);
        }
        catch (Exception ex)
        {
            // Any failure in the query or the mapping lands here and is logged with its exception.
            logger.LogError(ex, "Failed to fetch daily stats");
            // The body carries a translated message plus the raw exception message.
            return StatusCode(
                500,
                new
                {
                    Message = "Failed to fetch daily stats".Translate(),
                    Details = ex.Message
                });
        }
    }
}
