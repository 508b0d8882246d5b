/*
 * Serves two authorized endpoints that report chat activity per hour: one reports token totals,
 * the other reports message and processing-time totals. Each keeps chats whose UpdatedAt lies in
 * the half-open range [start, end), groups them by calendar hour in the database and sums nullable
 * columns, using zero when a group has no values. In memory, each group becomes a UTC-marked hour,
 * and the series is padded so every hour from start's hour up to end appears once. The token
 * endpoint parses its dates itself, while the frequency endpoint relies on model binding.
 */
using System.Security.Claims;
using Agent.Data;
using Agent.Models.Analytics;
using Agent.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NHibernate.Linq;
using Agent.Constants;

namespace Agent.Controllers;

[ApiController]
[Route("api/analytics")]
[Authorize]
public class AnalyticsController(PostgreDbContext context) : ControllerBase
{
    private readonly PostgreDbContext _context = context;

    [HttpGet("token-usage")]
    public async Task<ActionResult<List<HourlyTokenData>>> GetTokenUsage(
        [FromQuery] string startDate,
        [FromQuery] string endDate)
    {
        // Both strings must parse. If either fails, the request gets a 400 and no query runs.
        if (!DateTime.TryParse(startDate, out var start) || !DateTime.TryParse(endDate, out var end))
        {
            return BadRequest("Invalid date format");
        }

        // Get all messages in the date range, group by hour
        var hourlyData = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .GroupBy(c => new
            {
                c.UpdatedAt.Year,
                c.UpdatedAt.Month,
                c.UpdatedAt.Day,
                c.UpdatedAt.Hour
            })
            .Select(g => new
            {
                g.Key.Year,
                g.Key.Month,
                g.Key.Day,
                g.Key.Hour,
                InputTokens = g.Sum(c => (long?)c.InputTokens) ?? 0L,
                OutputTokens = g.Sum(c => (long?)c.OutputTokens) ?? 0L,
                ReasoningTokens = g.Sum(c => (long?)c.ReasoningTokens) ?? 0L,
                CacheReadInputTokens = g.Sum(c => (long?)c.CacheReadInputTokens) ?? 0L,
                CacheCreationInputTokens = g.Sum(c => (long?)c.CacheCreationInputTokens) ?? 0L
            })
            .OrderBy(g => g.Year)
            .ThenBy(g => g.Month)
            .ThenBy(g => g.Day)
            .ThenBy(g => g.Hour)
            .ToListAsync();

        // The grouping key carries no time kind, so each hour is rebuilt from its parts and marked
        // UTC.
        var result = hourlyData.Select(g => new HourlyTokenData
        {
            Hour = new DateTime(g.Year, g.Month, g.Day, g.Hour, 0, 0, DateTimeKind.Utc),
            InputTokens = g.InputTokens,
            OutputTokens = g.OutputTokens,
            ReasoningTokens = g.ReasoningTokens,
            CacheReadInputTokens = g.CacheReadInputTokens,
            CacheCreationInputTokens = g.CacheCreationInputTokens
        }).ToList();

        // Fill in missing hours with zero values
        var filledData = new List<HourlyTokenData>();
        // Start is truncated to its hour. For example, start 10:45 and end 13:00 give slots 10, 11
        // and 12; 13:00 is left out because the loop needs currentHour < end.
        var currentHour = new DateTime(start.Year, start.Month, start.Day, start.Hour, 0, 0, DateTimeKind.Utc);
        
        // When end is at or before the truncated start, the loop never runs and an empty list is
        // returned.
        while (currentHour < end)
        {
            // DateTime equality compares ticks and ignores Kind. The search is linear, so the work
            // grows with the number of hours times the number of groups.
            var existing = result.FirstOrDefault(x => x.Hour == currentHour);
            // An hour with data reuses its group entry. An hour without data gets an all-zero
            // entry.
            filledData.Add(existing ?? new HourlyTokenData
            {
                Hour = currentHour,
                InputTokens = 0,
                OutputTokens = 0,
                ReasoningTokens = 0,
                CacheReadInputTokens = 0,
                CacheCreationInputTokens = 0
            });
            currentHour = currentHour.AddHours(1);
        }

        return Ok(filledData);
    }

    /// <summary>
    /// With ApiController, a start or end value that cannot bind to DateTime produces an automatic
    /// 400 before this method runs.
    /// </summary>
    [HttpGet("message-frequency")]
    public async Task<ActionResult<List<HourlyMessageData>>> GetMessageFrequency(
        [FromQuery] DateTime start,
        [FromQuery] DateTime end)
    {
        // Get all chats in the date range
        var hourlyData = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .GroupBy(c => new
            {
                c.UpdatedAt.Year,
                c.UpdatedAt.Month,
                c.UpdatedAt.Day,
                c.UpdatedAt.Hour
            })
            .Select(g => new
            {
                g.Key.Year,
                g.Key.Month,
                g.Key.Day,
                g.Key.Hour,
                TotalMessages = g.Sum(c => (long?)c.MessageCount) ?? 0L,
                TotalProcessingTimeMs = g.Sum(c => (long?)c.TotalProcessingTimeMs) ?? 0L,
                MessageCount = g.Count()
            })
            .OrderBy(g => g.Year)
            .ThenBy(g => g.Month)
            .ThenBy(g => g.Day)
            .ThenBy(g => g.Hour)
            .ToListAsync();

        // TotalMessages is the sum of each chat's MessageCount column, while MessageCount here is
        // the number of chats in the hour.
        var result = hourlyData.Select(g => new HourlyMessageData
        {
            Hour = new DateTime(g.Year, g.Month, g.Day, g.Hour, 0, 0, DateTimeKind.Utc),
            TotalMessages = g.TotalMessages,
            TotalProcessingTimeMs = g.TotalProcessingTimeMs,
            MessageCount = g.MessageCount
        }).ToList();

        // Fill in missing hours with zero values
        var filledData = new List<HourlyMessageData>();
        // The start hour is truncated and marked UTC in the same way as for token usage.
        var currentHour = new DateTime(start.Year, start.Month, start.Day, start.Hour, 0, 0, DateTimeKind.Utc);
        
        // One entry is produced per hour in the range, whether or not any chat falls in that hour.
        while (currentHour < end)
        {
            var existing = result.FirstOrDefault(x => x.Hour == currentHour);
            filledData.Add(existing ?? new HourlyMessageData
            {
                Hour = currentHour,
                TotalMessages = 0,
                TotalProcessingTimeMs = 0,
                MessageCount = 0
            });
            currentHour = currentHour.AddHours(1);
        }

        return Ok(filledData);
    }
}
