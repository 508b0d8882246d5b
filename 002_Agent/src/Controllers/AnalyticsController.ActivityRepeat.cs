/*
 * Serves the activity endpoint, which turns a requested date range into per-day activity totals.
 * It runs two grouped database queries: chat messages bucketed by the calendar day of CreatedAt,
 * and chats bucketed by the day of UpdatedAt. The chat counts are then merged in memory into the
 * message rows through a dictionary keyed by (year, month, day), and the rows are ordered by date.
 * Days come from messages only, so a day with chats but no messages produces no row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Agent.Data;
using Agent.Models.Analytics;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using NHibernate.Linq;

#nullable enable

namespace Agent.Controllers
    {
    /// <summary>
    /// Controller for analytics endpoints
    /// </summary>
    public partial class AnalyticsController : ControllerBase
        {
        /// <summary>
        /// Get activity data aggregated by day with type breakdown
        /// </summary>
        /// <param name="startDate">Start date (YYYY-MM-DD format)</param>
        /// <param name="endDate">End date (YYYY-MM-DD format)</param>
        /// <returns>List of activity data points grouped by day</returns>
        [HttpGet("activity")]
        [ProducesResponseType(typeof(List<ActivityDataPoint>), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(object), 500)]
        public async Task<ActionResult<List<ActivityDataPoint>>> GetActivity(
            [FromQuery] string startDate,
            [FromQuery] string endDate)
            {
            // The try spans parsing, both queries and the merge, so any exception, including a
            // database failure, becomes a 500 rather than escaping the action.
            try
                {
                // Parse date range
                var dateRange = this.ParseDateRange(startDate, endDate);
                // A null result from ParseDateRange means the input was rejected; the action
                // returns 400 before any query runs.
                if (!dateRange.HasValue)
                    {
                    return BadRequest(new { Error = Extensions.Translate("Invalid date range. Both startDate and endDate are required and must be in YYYY-MM-DD format.") });
                    }

                // Both queries treat the range as half-open, so a record stamped exactly at end is
                // left out. Because each query yields one group per day, the dictionary keys built
                // from the chat rows cannot collide.
                var (start, end) = dateRange.Value;

                // Query Messages, grouped by day
                var messagesByDay = await _context.ChatMessages
                    .Where(
                        m => m.CreatedAt >= start && m.CreatedAt < end
                    )
                    .GroupBy(m => new { Year = m.CreatedAt.Year, Month = m.CreatedAt.Month, Day = m.CreatedAt.Day })
                    .Select(
                        g => new
                        {
                        Year = g.Key.Year,
                        Month = g.Key.Month,
                        Day = g.Key.Day,
                        Messages = g.Count(),
                        Tools = g.Count(m => m.ToolCalls != null && m.ToolCalls.Length > 0),
                        Cost = g.Sum(m => m.Cost),
                        InputTokens = g.Sum(m => m.InputTokens),
                        OutputTokens = g.Sum(m => m.OutputTokens),
                        CacheTokens = g.Sum(m => m.CacheReadTokens) + g.Sum(m => m.CacheWriteTokens)
                        }
                    )
                    .ToListAsync();

                // Query Chats, grouped by day
                var chatsByDay = await _context.Chats
                    .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
                    .GroupBy(c => new { Year = c.UpdatedAt.Year, Month = c.UpdatedAt.Month, Day = c.UpdatedAt.Day })
                    .Select(
                        g => new
                        {
                            Year = g.Key.Year,
                            Month = g.Key.Month,
                            Day = g.Key.Day,
                            Count = g.Count()
                        }
                    )
                    .ToListAsync();

                // Create lookup dictionaries
                var chatLookup = chatsByDay.ToDictionary(c => (c.Year, c.Month, c.Day));

                // Combine into activity data points
                var result = messagesByDay
                    .OrderBy(d => d.Year)
                    .ThenBy(d => d.Month)
                    .ThenBy(d => d.Day)
                    .Select(
                        d => new ActivityDataPoint
                        {
                        Date = new DateTime(d.Year, d.Month, d.Day, 0, 0, 0, DateTimeKind.Utc),
                        Messages = d.Messages,
                        Chats = chatLookup.GetValueOrDefault((d.Year, d.Month, d.Day))?.Count ?? 0,
                        Tools = d.Tools,
                        Cost = d.Cost,
                        InputTokens = d.InputTokens,
                        OutputTokens = d.OutputTokens,
                        CacheTokens = d.CacheTokens
                        }
                    )
                    .ToList();

                // When no messages fall in the range, the result is an empty list that is still
                // returned with status 200.
                return Ok(result);
                }
            catch (Exception ex)
                {
                // The full exception, with its stack trace, goes to the log, while the caller
                // receives only the translated message plus the exception's Message text in
                // Details.
                logger.LogError(ex, "Failed to fetch activity data");
                return StatusCode(500, new { Error = Extensions.Translate("Failed to fetch activity data"), Details = ex.Message });
                }
            }
        }
    }
