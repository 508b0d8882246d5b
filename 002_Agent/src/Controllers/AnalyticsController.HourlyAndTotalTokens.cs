/*
 * Serves time-bucketed token and processing-time statistics for chats, filtered on each chat's
 * UpdatedAt within the half-open range [start, end). GetHourlyTokens groups chats by calendar hour
 * in the database, then walks the range hour by hour on the server so every hour appears, with
 * zeros where no chat fell. GetTotalTokens runs the same filter four times at hour, day, month and
 * year grain and returns all rows in one list, marking coarser rows by leaving finer fields null.
 */
using Agent.Data;
using Agent.Helpers;
using Agent.Models.Analytics;
using Agent.Models.Chat;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NHibernate.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Agent.Controllers;

[ApiController]
[Route("api/analytics")]
[Authorize]
public partial class AnalyticsController(DataContext context, TranslationHelper translationHelper) : ControllerBase
{
    /// <summary>
    /// Database context used by every query in this class.
    /// </summary>
    private readonly DataContext _context = context;

    /// <summary>
    /// Returns one entry per whole hour from the hour containing start up to end, so a gap-free
    /// series results even when no chat fell in an hour.
    /// </summary>
    public async Task<ActionResult<List<HourlyTokenData>>> GetHourlyTokens(DateTime start, DateTime end)
    {
        var query = _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .GroupBy(c => new { c.UpdatedAt.Year, c.UpdatedAt.Month, c.UpdatedAt.Day, c.UpdatedAt.Hour })
            .Select(g => new
            {
                Year = g.Key.Year,
                Month = g.Key.Month,
                Day = g.Key.Day,
                Hour = g.Key.Hour,
                TotalOutputTokens = g.Sum(c => c.TotalOutputTokens) ?? 0L,
                TotalProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs) ?? 0L,
                MessageCount = g.Count()
            })
            .OrderBy(g => g.Year).ThenBy(g => g.Month).ThenBy(g => g.Day).ThenBy(g => g.Hour);

        // Grouping, sums and ordering run in the database; only one row per non-empty hour comes
        // back.
        var chatDataRaw = await query.ToListAsync();

        // Marshal anonymous objects to HourlyTokenData
        var chatData = chatDataRaw.Select(g => new HourlyTokenData
        {
            Hour = new DateTime(g.Year, g.Month, g.Day, g.Hour, 0, 0, DateTimeKind.Utc),
            TotalTokens = g.TotalOutputTokens,
            TotalOutputTokens = g.TotalOutputTokens,
            TotalProcessingTimeMs = g.TotalProcessingTimeMs,
            MessageCount = g.MessageCount
        }).ToList();

        // Result series built in ascending hour order because currentHour only moves forward.
        var allHours = new List<HourlyTokenData>();

        // Fill in missing hours with zeros
        var currentHour = new DateTime(start.Year, start.Month, start.Day, start.Hour, 0, 0, DateTimeKind.Utc);

        // Example: start 09:30 and end 12:00 give buckets 09:00, 10:00 and 11:00. The 09:00 bucket
        // counts only chats from 09:30 onward, because the query filter uses the unrounded start.
        while (currentHour < end)
        {
            // DateTime equality compares ticks only, so the match does not depend on Kind. Each
            // hour scans the grouped list once.
            var existingData = chatData.FirstOrDefault(d => d.Hour == currentHour);
            if (existingData != null)
            {
                allHours.Add(existingData);
            }
            else
            {
                // Hours with no chats get zero counts, so the caller can chart a continuous line.
                allHours.Add(new HourlyTokenData
                {
                    Hour = currentHour,
                    TotalTokens = 0,
                    TotalProcessingTimeMs = 0,
                    MessageCount = 0
                });
            }
            // Adding one hour keeps the minute and second at zero, which matches the hour keys
            // built from the grouped rows.
            currentHour = currentHour.AddHours(1);
        }

        return Ok(allHours);
    }

    /// <summary>
    /// Each row's grain shows in which of Month, Day and Hour are null. A yearly row has all three
    /// null, and an hourly row has all set.
    /// </summary>
    [HttpGet("total-tokens")]
    public async Task<ActionResult<List<TotalTokensByGranularityData>>> GetTotalTokens(DateTime start, DateTime end)
    {
        // Query by hour and marshal into TotalTokensByGranularityData
        var hourlyQuery = _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .GroupBy(c => new { c.UpdatedAt.Year, c.UpdatedAt.Month, c.UpdatedAt.Day, c.UpdatedAt.Hour })
            .Select(g => new TotalTokensByGranularityData
            {
                Year = g.Key.Year,
                Month = g.Key.Month,
                Day = g.Key.Day,
                Hour = g.Key.Hour,
                TotalOutputTokens = g.Sum(c => (long)(c.TotalOutputTokens ?? 0)),
                TotalProcessingTimeMs = g.Sum(c => (long)(c.TotalProcessingTimeMs ?? 0)),
                MessageCount = g.Count()
            })
            .OrderBy(g => g.Year).ThenBy(g => g.Month).ThenBy(g => g.Day).ThenBy(g => g.Hour);
        // Each per-chat value is coerced to zero and widened to long before summing, so null token
        // counts add nothing.
        var hourlyData = await hourlyQuery.ToListAsync();

        // Query by day
        var dailyQuery = _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .GroupBy(c => new { c.UpdatedAt.Year, c.UpdatedAt.Month, c.UpdatedAt.Day })
            .Select(g => new TotalTokensByGranularityData
            {
                Year = g.Key.Year,
                Month = g.Key.Month,
                Day = g.Key.Day,
                Hour = null,
                TotalOutputTokens = g.Sum(c => (long)(c.TotalOutputTokens ?? 0)),
                TotalProcessingTimeMs = g.Sum(c => (long)(c.TotalProcessingTimeMs ?? 0)),
                MessageCount = g.Count()
            })
            .OrderBy(g => g.Year).ThenBy(g => g.Month).ThenBy(g => g.Day);
        // Example: chats on Jan 5 at 10:00 and 14:00 give two hourly rows but only one daily row
        // for Jan 5.
        var dailyData = await dailyQuery.ToListAsync();

        // Query by month
        var monthlyQuery = _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .GroupBy(c => new { c.UpdatedAt.Year, c.UpdatedAt.Month })
            .Select(g => new TotalTokensByGranularityData
            {
                Year = g.Key.Year,
                Month = g.Key.Month,
                Day = null,
                Hour = null,
                TotalOutputTokens = g.Sum(c => (long)(c.TotalOutputTokens ?? 0)),
                TotalProcessingTimeMs = g.Sum(c => (long)(c.TotalProcessingTimeMs ?? 0)),
                MessageCount = g.Count()
            })
            .OrderBy(g => g.Year).ThenBy(g => g.Month);
        // Continuing the same example, both chats fold into one row for January.
        var monthlyData = await monthlyQuery.ToListAsync();

        // Query by year
        var yearlyQuery = _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .GroupBy(c => new { c.UpdatedAt.Year })
            .Select(g => new TotalTokensByGranularityData
            {
                Year = g.Key.Year,
                Month = null,
                Day = null,
                Hour = null,
                TotalOutputTokens = g.Sum(c => (long)(c.TotalOutputTokens ?? 0)),
                TotalProcessingTimeMs = g.Sum(c => (long)(c.TotalProcessingTimeMs ?? 0)),
                MessageCount = g.Count()
            })
            .OrderBy(g => g.Year);
        // Yearly rows carry the broadest totals for each calendar year touched by the range.
        var yearlyData = await yearlyQuery.ToListAsync();

        // Combine all into a single list, preserving granularity
        var combined = new List<TotalTokensByGranularityData>();
        // Rows are appended hourly, then daily, then monthly, then yearly. Within each grain they
        // stay in ascending time order from their query.
        combined.AddRange(hourlyData);
        combined.AddRange(dailyData);
        combined.AddRange(monthlyData);
        combined.AddRange(yearlyData);

        // No empty buckets are filled here, so a grain with no chats has no rows and an empty
        // range returns an empty list.
        return Ok(combined);
    }
}
