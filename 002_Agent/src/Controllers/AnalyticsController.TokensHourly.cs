using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using NHibernate;
using NHibernate.Linq;
using Agent.Models.Analytics;

namespace Agent.Controllers;

public partial class AnalyticsController : ControllerBase
{
    #region Hourly
    /// <summary>
    /// Returns a daily time-series of token usage for chats
    /// updated within the [start, end) range.
    /// </summary>
    [HttpGet("tokens/hourly")]
    public async Task<ActionResult<List<HourlyTokenData>>> GetHourlyTokens(
        [FromQuery] DateTime start,
        [FromQuery] DateTime end)
    {
        // Query-string dates bind with an unspecified kind; the stored times are UTC.
        start = DateTime.SpecifyKind(start, DateTimeKind.Utc);
        end = DateTime.SpecifyKind(end, DateTimeKind.Utc);
        // 1) Only bucket by date parts (no time) to avoid over-grouping
        var raw = await _context.Chats
            .Where(c => c.UpdatedAt >= start
                     && c.UpdatedAt < end)
            .GroupBy(c => new { c.UpdatedAt.Year, c.UpdatedAt.Month, c.UpdatedAt.Day })
            .Select(g => new
            {
                g.Key.Year,
                g.Key.Month,
                g.Key.Day,
                TotalOutputTokens = g.Sum(c => (long?)c.TotalOutputTokens)         ?? 0L,
                TotalProcessingTimeMs = g.Sum(c => (long?)c.TotalProcessingTimeMs) ?? 0L,
                MessageCount = g.Count()
            })
            .OrderBy(g => g.Year).ThenBy(g => g.Month).ThenBy(g => g.Day)
            .ToListAsync();

        // 2) Materialize into HourlyTokenData with Kind=Utc
        var data = raw.Select(g => new HourlyTokenData
        {
            Hour = new DateTime(g.Year, g.Month, g.Day, 0, 0, 0, DateTimeKind.Utc),
            TotalTokens = g.TotalOutputTokens,
            TotalOutputTokens = g.TotalOutputTokens,
            TotalProcessingTimeMs = g.TotalProcessingTimeMs,
            MessageCount = g.MessageCount
        }).ToList();

        // 3) Fill in missing days so chart axis is contiguous
        var byDay = data.ToDictionary(x => x.Hour);
        var filled = new List<HourlyTokenData>();
        for (var currentDay = new DateTime(start.Year, start.Month, start.Day, 0, 0, 0, DateTimeKind.Utc);
                currentDay < end;
                currentDay = currentDay.AddDays(1))
        {
            var m = byDay.TryGetValue(currentDay, out var existing) ? existing : new HourlyTokenData
            {
                Hour = currentDay,
                TotalTokens = 0,
                TotalProcessingTimeMs = 0,
                MessageCount = 0
            };
            filled.Add(m);
        }

        return Ok(filled);
    }
    #endregion
}
