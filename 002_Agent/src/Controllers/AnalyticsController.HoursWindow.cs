using System;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NHibernate;
using NHibernate.Linq;
using Agent.Data;
using Agent.Models.Analytics;
using Microsoft.Extensions.Configuration;

namespace Agent.Controllers
{
    public partial class AnalyticsController : ControllerBase
    {
        /// <summary>Returns daily breakdown statistics for the given month.</summary>
        [HttpGet("daily")]
        public IActionResult GetDailyStats([FromQuery] int year, [FromQuery] int month)
        {
            // Range checks run before constructing the DateTime, which would throw for a month
            // outside 1..12.
            if (year < 2020 || year > 2100)
                return BadRequest("Invalid year");
            if (month < 1 || month > 12)
                return BadRequest("Invalid month");

            // The month window is half-open in UTC: for year 2024, month 2 it covers
            // 2024-02-01T00:00Z up to but not including 2024-03-01T00:00Z.
            var startDate = new DateTime(year, month, 1, 0, 0, 0, DateTimeKind.Utc);
            var endDate = startDate.AddMonths(1);

            var session = _context.Session;
            // Only days that have at least one chat appear; days with no chats are absent from
            // dailyBreakdown rather than reported as zero.
            var dailyRows = session.Query<Chat>()
                .Where(c => c.CreatedAt >= startDate && c.CreatedAt < endDate)
                .GroupBy(c => new { c.CreatedAt.Year, c.CreatedAt.Month, c.CreatedAt.Day })
                .Select(g => new
                {
                    g.Key.Year,
                    g.Key.Month,
                    g.Key.Day,
                    ChatsCreated = g.Count(),
                    MessagesSent = g.Sum(c => c.MessageCount),
                    Cost = g.Sum(c => c.TotalCost),
                    ProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs)
                })
                .ToList()
                .OrderBy(d => d.Year)
                .ThenBy(d => d.Month)
                .ThenBy(d => d.Day)
                .ToList();

            // Active sessions are counted as distinct session ids per UTC day; null and empty ids
            // are excluded so they do not count as a session. A session spanning several days
            // counts once on each of those days.
            var sessionsByDay = session.Query<Chat>()
                .Where(c => c.CreatedAt >= startDate && c.CreatedAt < endDate
                    && c.SessionId != null && c.SessionId != "")
                .Select(c => new { c.CreatedAt.Year, c.CreatedAt.Month, c.CreatedAt.Day, c.SessionId })
                .Distinct()
                .ToList()
                .ToLookup(c => (c.Year, c.Month, c.Day));

            // Tools used are the messages that name a tool, counted on the day their chat was
            // created.
            var toolsByDay = session.Query<ChatMessage>()
                .Where(m => m.Chat.CreatedAt >= startDate && m.Chat.CreatedAt < endDate
                    && m.ToolCalls != null && m.ToolCalls != "")
                .Select(m => new { m.Chat.CreatedAt.Year, m.Chat.CreatedAt.Month, m.Chat.CreatedAt.Day })
                .ToList()
                .ToLookup(m => (m.Year, m.Month, m.Day));

            // The lookup returns an empty sequence for a day with no sessions, so ActiveSessions
            // is 0 there rather than throwing.
            var dailyBreakdown = dailyRows
                .Select(d => new
                {
                    d.Year,
                    d.Month,
                    d.Day,
                    ChatsCreated = (long)d.ChatsCreated,
                    MessagesSent = (long)d.MessagesSent,
                    ToolsUsed = (long)toolsByDay[(d.Year, d.Month, d.Day)].Count(),
                    d.Cost,
                    ProcessingTimeMs = d.ProcessingTimeMs,
                    ActiveSessions = (long)sessionsByDay[(d.Year, d.Month, d.Day)].Count()
                })
                .Select(item => new DailyStats
                {
                    Date = new DateTime(item.Year, item.Month, item.Day, 0, 0, 0, DateTimeKind.Utc)
                        .ToString("yyyy-MM-dd"),
                    ChatsCreated = item.ChatsCreated,
                    MessagesSent = item.MessagesSent,
                    ToolsUsed = item.ToolsUsed,
                    Cost = item.Cost,
                    ProcessingTimeMs = item.ProcessingTimeMs,
                    ActiveSessions = item.ActiveSessions
                })
                .ToList();

            return Ok(new
            {
                dailyBreakdown = dailyBreakdown
            });
        }

#if HOURS_WINDOW_REPEATS // repeats hourly-tokens, which AnalyticsController.cs serves; kept out of the build
        /// <summary>Returns hourly token usage for the last N hours.</summary>
        [HttpGet("hourly-tokens")]
        public IActionResult GetHourlyTokens([FromQuery] int hours = 24)
        {
            // Hours is capped at 8760, 365 days of 24 hours; the same bound is used by every
            // window-based endpoint.
            if (hours < 1 || hours > 8760)
                return BadRequest("Hours must be between 1 and 8760");

            // The window is relative to the server's current UTC time and filters on UpdatedAt, so
            // a chat is counted in the hour it was last updated, not when it was created.
            var cutoff = DateTime.UtcNow.AddHours(-hours);

            var session = _db.session;
            var rawChats = session.Query<Chat>()
                .Where(c => c.UpdatedAt >= cutoff)
                .Select(c => new
                {
                    c.UpdatedAt,
                    c.TotalInputTokens,
                    c.TotalOutputTokens,
                    AgenticInputTokens = c.TotalAgenticInputTokens,
                    AgenticOutputTokens = c.TotalAgenticOutputTokens,
                    c.TotalProcessingTimeMs
                })
                .ToList();

            // Rows are grouped in memory per calendar hour; hours with no updated chats are
            // omitted, not zero-filled.
            var groupedData = rawChats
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

            return Ok(new
            {
                hours = hours,
                hourlyData = groupedData
            });
        }
#endif

        /// <summary>Returns hour-of-day token patterns for the last N hours.</summary>
        [HttpGet("hourly-tokens-by-hour")]
        public IActionResult GetHourlyTokensByHour([FromQuery] int hours = 168)
        {
            if (hours < 1 || hours > 8760)
                return BadRequest("Hours must be between 1 and 8760");

            var cutoff = DateTime.UtcNow.AddHours(-hours);

            var session = _context.Session;
            var rawByHour = session.Query<Chat>()
                .Where(c => c.UpdatedAt >= cutoff)
                .Select(c => new
                {
                    c.UpdatedAt,
                    c.TotalInputTokens,
                    c.TotalOutputTokens,
                    c.TotalCacheReadTokens,
                    c.TotalCacheWriteTokens,
                    c.TotalProcessingTimeMs
                })
                .ToList();

            // Grouping by Hour alone merges the same hour of day across all days in the window,
            // giving at most 24 buckets keyed 0..23.
            var groupedData = rawByHour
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
                .OrderBy(h => h.Hour)
                .ToList();

            return Ok(new
            {
                hours = hours,
                hourlyData = groupedData
            });
        }

#if HOURS_WINDOW_REPEATS // repeats hourly-messages, which AnalyticsController.HeatmapAndHourlyMessages.cs serves; kept out of the build
        /// <summary>Returns hourly message count for the last N hours.</summary>
        [HttpGet("hourly-messages")]
        public IActionResult GetHourlyMessages([FromQuery] int hours = 24)
        {
            if (hours < 1 || hours > 8760)
                return BadRequest("Hours must be between 1 and 8760");

            var cutoff = DateTime.UtcNow.AddHours(-hours);

            var session = _db.session;
            // Grouping and sums run in the query; TotalMessages widens MessageCount to long before
            // summing, while MessageCount is the number of chats in the hour.
            var rawMessages = session.Query<Chat>()
                .Where(c => c.UpdatedAt >= cutoff)
                .GroupBy(c => new { c.UpdatedAt.Year, c.UpdatedAt.Month, c.UpdatedAt.Day, c.UpdatedAt.Hour })
                .Select(g => new
                {
                    g.Key.Year,
                    g.Key.Month,
                    g.Key.Day,
                    g.Key.Hour,
                    TotalMessages = g.Sum(c => (long)c.MessageCount),
                    TotalProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs),
                    MessageCount = g.Count()
                })
                .ToList();

            // No ordering is applied here, so the order of hourly rows is whatever the query
            // returns.
            var groupedData = rawMessages
                .Select(g => new HourlyMessageData
                {
                    Hour = new DateTime(g.Year, g.Month, g.Day, g.Hour, 0, 0, DateTimeKind.Utc),
                    TotalMessages = g.TotalMessages,
                    TotalProcessingTimeMs = g.TotalProcessingTimeMs,
                    MessageCount = g.MessageCount
                })
                .ToList();

            return Ok(new
            {
                hours = hours,
                hourlyData = groupedData
            });
        }
#endif

        /// <summary>Returns hour-of-day message count patterns for the last N hours.</summary>
        [HttpGet("messages-by-hour")]
        public IActionResult GetMessagesByHour([FromQuery] int hours = 168)
        {
            if (hours < 1 || hours > 8760)
                return BadRequest("Hours must be between 1 and 8760");

            var cutoff = DateTime.UtcNow.AddHours(-hours);

            var session = _context.Session;
            var rawData = session.Query<Chat>()
                .Where(c => c.UpdatedAt >= cutoff)
                .Select(c => new
                {
                    c.UpdatedAt,
                    c.MessageCount,
                    c.TotalProcessingTimeMs
                })
                .ToList();

            var groupedData = rawData
                .GroupBy(c => c.UpdatedAt.Hour)
                .Select(g => new HourOfDayMessageData
                {
                    Hour = g.Key,
                    TotalMessages = g.Sum(c => c.MessageCount > 0 ? c.MessageCount : 0),
                    TotalProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs),
                    DataPoints = g.Count(),
                    AverageMessagesPerSecond = g.Sum(c => c.TotalProcessingTimeMs) > 0
                        ? g.Sum(c => c.MessageCount > 0 ? c.MessageCount : 0) * 1000.0 / g.Sum(c => c.TotalProcessingTimeMs)
                        : 0
                })
                .OrderBy(h => h.Hour)
                .ToList();

            return Ok(new
            {
                hours = hours,
                hourlyData = groupedData
            });
        }

#if HOURS_WINDOW_REPEATS // repeats tokens-by-day-of-week, which AnalyticsController.TokensByHourAndDay.cs serves; kept out of the build
        /// <summary>Returns day-of-week token usage patterns for the last N hours.</summary>
        [HttpGet("tokens-by-day-of-week")]
        public IActionResult GetTokensByDayOfWeek([FromQuery] int hours = 720)
        {
            if (hours < 1 || hours > 8760)
                return BadRequest("Hours must be between 1 and 8760");

            var cutoff = DateTime.UtcNow.AddHours(-hours);

            var session = _db.session;
            var rawData = session.Query<Chat>()
                .Where(c => c.UpdatedAt >= cutoff)
                .Select(c => new
                {
                    c.UpdatedAt,
                    c.TotalInputTokens,
                    c.TotalOutputTokens,
                    c.TotalCacheReadTokens,
                    c.TotalCacheWriteTokens,
                    c.TotalProcessingTimeMs
                })
                .ToList();

            // DayOfWeek: 0=Sunday, 1=Monday, ..., 6=Saturday; Sunday is sorted last
            var groupedData = rawData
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
                .OrderBy(d => d.DayOfWeek == 0 ? 7 : d.DayOfWeek)
                .ToList();

            return Ok(new
            {
                hours = hours,
                weeklyData = groupedData
            });
        }
#endif

        /// <summary>Returns day-of-week message count patterns for the last N hours.</summary>
        [HttpGet("messages-by-day-of-week")]
        public IActionResult GetMessagesByDayOfWeek([FromQuery] int hours = 720)
        {
            if (hours < 1 || hours > 8760)
                return BadRequest("Hours must be between 1 and 8760");

            var cutoff = DateTime.UtcNow.AddHours(-hours);

            var session = _context.Session;
            var rawData = session.Query<Chat>()
                .Where(c => c.UpdatedAt >= cutoff)
                .Select(c => new
                {
                    c.UpdatedAt,
                    c.MessageCount,
                    c.TotalProcessingTimeMs
                })
                .ToList();

            var groupedData = rawData
                .GroupBy(c => (int)c.UpdatedAt.DayOfWeek)
                .Select(g => new DayOfWeekMessageData
                {
                    DayOfWeek = g.Key,
                    TotalMessages = g.Sum(c => c.MessageCount > 0 ? c.MessageCount : 0),
                    TotalProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs),
                    DataPoints = g.Count(),
                    AverageMessagesPerSecond = g.Sum(c => c.TotalProcessingTimeMs) > 0
                        ? g.Sum(c => c.MessageCount > 0 ? c.MessageCount : 0) * 1000.0 / g.Sum(c => c.TotalProcessingTimeMs)
                        : 0
                })
                .OrderBy(d => d.DayOfWeek == 0 ? 7 : d.DayOfWeek)
                .ToList();

            return Ok(new
            {
                hours = hours,
                weeklyData = groupedData
            });
        }

        /// <summary>Returns token usage aggregated by hour or day.</summary>
        [HttpGet("total-tokens")]
        public IActionResult GetTotalTokens([FromQuery] int hours = 24, [FromQuery] string? granularity = null)
        {
            if (hours < 1 || hours > 8760)
                return BadRequest("Hours must be between 1 and 8760");

            // Any granularity other than exactly "hourly", including null, unknown values or
            // different casing, falls back to daily; the value echoed back is the effective one.
            var effectiveGranularity = granularity ?? "daily";
            var session = _context.Session;
            var cutoff = DateTime.UtcNow.AddHours(-hours);

            if (effectiveGranularity == "hourly")
            {
                var hourlyRows = session.Query<Chat>()
                    .Where(c => c.UpdatedAt >= cutoff)
                    .GroupBy(c => new { c.UpdatedAt.Year, c.UpdatedAt.Month, c.UpdatedAt.Day, c.UpdatedAt.Hour })
                    .Select(g => new
                    {
                        g.Key.Year,
                        g.Key.Month,
                        g.Key.Day,
                        g.Key.Hour,
                        TotalInputTokens = g.Sum(c => c.TotalInputTokens),
                        TotalOutputTokens = g.Sum(c => c.TotalOutputTokens),
                        MessageCount = g.Sum(c => (long)c.MessageCount)
                    })
                    .ToList();

                var groupedData = hourlyRows
                    .Select(r => new
                    {
                        Date = new DateTime(r.Year, r.Month, r.Day, r.Hour, 0, 0, DateTimeKind.Utc),
                        TotalInputTokens = r.TotalInputTokens,
                        TotalOutputTokens = r.TotalOutputTokens,
                        MessageCount = r.MessageCount
                    })
                    .ToList();

                return Ok(new
                {
                    hours = hours,
                    granularity = effectiveGranularity,
                    timeSeries = groupedData
                });
            }
            else
            {
                // Daily buckets use the UTC calendar date, so the first bucket may cover only part
                // of a day when the cutoff falls mid-day.
                var dailyRows = session.Query<Chat>()
                    .Where(c => c.UpdatedAt >= cutoff)
                    .GroupBy(c => new { c.UpdatedAt.Year, c.UpdatedAt.Month, c.UpdatedAt.Day })
                    .Select(g => new
                    {
                        g.Key.Year,
                        g.Key.Month,
                        g.Key.Day,
                        TotalInputTokens = g.Sum(c => c.TotalInputTokens),
                        TotalOutputTokens = g.Sum(c => c.TotalOutputTokens),
                        MessageCount = g.Sum(c => (long)c.MessageCount)
                    })
                    .ToList();

                var groupedData = dailyRows
                    .Select(r => new
                    {
                        Date = new DateTime(r.Year, r.Month, r.Day, 0, 0, 0, DateTimeKind.Utc),
                        TotalInputTokens = r.TotalInputTokens,
                        TotalOutputTokens = r.TotalOutputTokens,
                        MessageCount = r.MessageCount
                    })
                    .ToList();

                return Ok(new
                {
                    hours = hours,
                    granularity = effectiveGranularity,
                    timeSeries = groupedData
                });
            }
        }

#if HOURS_WINDOW_REPEATS // repeats hourly-cost, which AnalyticsController.ByGranularity.cs serves; kept out of the build
        /// <summary>Returns hourly cost breakdown for the last N hours.</summary>
        [HttpGet("hourly-cost")]
        public IActionResult GetHourlyCost([FromQuery] int hours = 24)
        {
            if (hours < 1 || hours > 8760)
                return BadRequest("Hours must be between 1 and 8760");

            var cutoff = DateTime.UtcNow.AddHours(-hours);

            // Full Chat rows are loaded and grouped in memory; with a large window this loads
            // every chat updated since the cutoff.
            var chatData = _db.QueryOver<Chat>()
                .Where(c => c.UpdatedAt >= cutoff)
                .List<Chat>();

            var groupedData = chatData
                .GroupBy(c => new { c.UpdatedAt.Year, c.UpdatedAt.Month, c.UpdatedAt.Day, c.UpdatedAt.Hour })
                .Select(g => new HourlyCostData
                {
                    Hour = new DateTime(g.Key.Year, g.Key.Month, g.Key.Day, g.Key.Hour, 0, 0, DateTimeKind.Utc),
                    TotalCost = g.Sum(c => c.TotalCost),
                    TotalInputTokens = g.Sum(c => (long)(c.TotalInputTokens + c.TotalAgenticInputTokens)),
                    TotalOutputTokens = g.Sum(c => (long)(c.TotalOutputTokens + c.TotalAgenticOutputTokens)),
                    MessageCount = g.Count()
                })
                .OrderBy(d => d.Hour)
                .ToList();

            return Ok(new
            {
                hours = hours,
                hourlyData = groupedData
            });
        }
#endif

        /// <summary>Returns hourly commit count for the last N hours.</summary>
        [HttpGet("hourly-commits")]
        public IActionResult GetHourlyCommits([FromQuery] int hours = 24)
        {
            if (hours < 1 || hours > 8760)
                return BadRequest("Hours must be between 1 and 8760");

            var cutoff = DateTime.UtcNow.AddHours(-hours);

            // Only chats with commits are loaded.
            var chatData = _context.Session.QueryOver<Chat>()
                .Where(c => c.UpdatedAt >= cutoff && c.Commits > 0)
                .List<Chat>();

            // Group chats by hour (UTC) to match other hourly endpoints
            var groupedData = chatData
                .GroupBy(c => new { c.UpdatedAt.Year, c.UpdatedAt.Month, c.UpdatedAt.Day, c.UpdatedAt.Hour })
                .Select(g =>
                {
                    // Grouping happens in memory after the whole Chat rows are loaded.
                    var totalCommits = g.Sum(c => c.Commits);
                    return new HourlyCommitsData
                    {
                        Hour = new DateTime(g.Key.Year, g.Key.Month, g.Key.Day, g.Key.Hour, 0, 0, DateTimeKind.Utc),
                        Commits = totalCommits
                    };
                })
                .OrderBy(d => d.Hour)
                .ToList();

            return Ok(new
            {
                hours = hours,
                hourlyData = groupedData
            });
        }
    }
}
