/*
 * Builds gap-free time series for analytics: cost totals per day, week and month, and prompt,
 * message and chat counts per hour and per day. Each method loads the chats whose UpdatedAt falls
 * in the half-open range [start, end), groups them in memory by calendar bucket and sums their
 * cost or prompt fields. It then walks a cursor from the bucket containing start until it reaches
 * end, adding the grouped entry for each bucket or a zero-filled one when no chat landed there.
 * The prompt series also load message CreatedAt values in a separate query and count them per
 * bucket.
 */
using Microsoft.AspNetCore.Mvc;
using Agent.Data.NHibernate;
using NHibernate.Linq;
using Agent.Models.Analytics;
using Agent.Data;

namespace Agent.Controllers;

public partial class AnalyticsController : ControllerBase
{
    /// <summary>
    /// MessageCount here is g.Count() over chats, so it holds the number of chats updated that day
    /// rather than a count of chat messages.
    /// </summary>
    private async Task<ActionResult<List<HourlyCostData>>> GetDailyCostData(DateTime start, DateTime end)
    {
        // Only the range filter runs in the query; the grouping and summing below run in memory
        // over every loaded chat.
        var chats = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .ToListAsync();

        var dailyData = chats
            .GroupBy(c => new { c.UpdatedAt.Year, c.UpdatedAt.Month, c.UpdatedAt.Day })
            .Select(g => new HourlyCostData
            {
                Hour = new DateTime(g.Key.Year, g.Key.Month, g.Key.Day, 0, 0, 0, DateTimeKind.Utc),
                TotalCost = g.Sum(c => c.TotalCost),
                InputCost = g.Sum(c => c.TotalInputCost),
                OutputCost = g.Sum(c => c.TotalOutputCost),
                CacheWriteCost = g.Sum(c => c.TotalCacheWriteCost),
                CacheReadCost = g.Sum(c => c.TotalCacheReadCost),
                MessageCount = g.Count()
            })
            .OrderBy(d => d.Hour)
            .ToList();

        var result = new List<HourlyCostData>();

        // The cursor is truncated to midnight of start's day, so a start of 15:30 still yields a
        // bucket for that whole day; because the loop stops once the cursor reaches end, an end at
        // exactly midnight adds no bucket for that day.
        var currentDay = new DateTime(start.Year, start.Month, start.Day, 0, 0, 0, DateTimeKind.Utc);
        while (currentDay < end)
        {
            // Each step searches the grouped list linearly and matches on year, month and day
            // only, so the DateTimeKind of the stored timestamps plays no part in the match.
            var dayData = dailyData.FirstOrDefault(d =>
                d.Hour.Year == currentDay.Year &&
                d.Hour.Month == currentDay.Month &&
                d.Hour.Day == currentDay.Day);

            // Days with no chats get an all-zero entry, so the result has exactly one row per day
            // in the range.
            result.Add(dayData ?? new HourlyCostData
            {
                Hour = currentDay,
                TotalCost = 0,
                InputCost = 0,
                OutputCost = 0,
                CacheWriteCost = 0,
                CacheReadCost = 0,
                MessageCount = 0
            });

            currentDay = currentDay.AddDays(1);
        }

        return Ok(result);
    }

    /// <summary>
    /// Prompts and Chats come from chats bucketed by the hour of UpdatedAt, while Messages counts
    /// chat messages by the hour of their own CreatedAt.
    /// </summary>
    private async Task<ActionResult<List<HourlyPromptsData>>> GetHourlyPromptsDataGranular(DateTime start, DateTime end)
    {
        var chatData = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .ToListAsync();

        // Only CreatedAt is projected, so this list holds just timestamps, which every bucket then
        // scans to count its messages.
        var messageData = await _context.ChatMessages
            .Where(m => m.CreatedAt >= start && m.CreatedAt < end)
            .Select(m => m.CreatedAt)
            .ToListAsync();

        // Messages are counted per hour by their own CreatedAt. An hour with messages but no chat
        // update gets an entry with zero prompts and chats, but its message count is still reported.
        var hourlyData = chatData
            .GroupBy(c => new { c.UpdatedAt.Year, c.UpdatedAt.Month, c.UpdatedAt.Day, c.UpdatedAt.Hour })
            .Select(g => new HourlyPromptsData
            {
                Hour = new DateTime(g.Key.Year, g.Key.Month, g.Key.Day, g.Key.Hour, 0, 0, DateTimeKind.Utc),
                Prompts = g.Sum(c => c.Prompts),
                Messages = messageData.Count(m =>
                    m.Year == g.Key.Year &&
                    m.Month == g.Key.Month &&
                    m.Day == g.Key.Day &&
                    m.Hour == g.Key.Hour),
                Chats = g.Count()
            })
            .OrderBy(d => d.Hour)
            .ToList();

        var result = new List<HourlyPromptsData>();

        // Truncating to the hour means a start of 10:45 and an end of 13:00 give buckets at 10:00,
        // 11:00 and 12:00.
        var currentHour = new DateTime(start.Year, start.Month, start.Day, start.Hour, 0, 0, DateTimeKind.Utc);
        while (currentHour < end)
        {
            var hourData = hourlyData.FirstOrDefault(d =>
                d.Hour.Year == currentHour.Year &&
                d.Hour.Month == currentHour.Month &&
                d.Hour.Day == currentHour.Day &&
                d.Hour.Hour == currentHour.Hour);

            // A zero-filled hour still reports the messages created in it, so Messages can be
            // non-zero while Prompts and Chats are zero.
            result.Add(hourData ?? new HourlyPromptsData
            {
                Hour = currentHour,
                Prompts = 0,
                Messages = messageData.Count(m =>
                    m.Year == currentHour.Year &&
                    m.Month == currentHour.Month &&
                    m.Day == currentHour.Day &&
                    m.Hour == currentHour.Hour),
                Chats = 0
            });

            currentHour = currentHour.AddHours(1);
        }

        return Ok(result);
    }

    /// <summary>
    /// This is the daily form of the hourly prompt series: Prompts sums chats updated that day,
    /// Chats counts them, and Messages counts messages created that day.
    /// </summary>
    private async Task<ActionResult<List<HourlyPromptsData>>> GetDailyPromptsData(DateTime start, DateTime end)
    {
        var chatData = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .ToListAsync();

        var messageData = await _context.ChatMessages
            .Where(m => m.CreatedAt >= start && m.CreatedAt < end)
            .Select(m => m.CreatedAt)
            .ToListAsync();

        // Same rule per day: a day's messages are counted whether or not some chat was updated
        // that day.
        var dailyData = chatData
            .GroupBy(c => new { c.UpdatedAt.Year, c.UpdatedAt.Month, c.UpdatedAt.Day })
            .Select(g => new HourlyPromptsData
            {
                Hour = new DateTime(g.Key.Year, g.Key.Month, g.Key.Day, 0, 0, 0, DateTimeKind.Utc),
                Prompts = g.Sum(c => c.Prompts),
                Messages = messageData.Count(m =>
                    m.Year == g.Key.Year &&
                    m.Month == g.Key.Month &&
                    m.Day == g.Key.Day),
                Chats = g.Count()
            })
            .OrderBy(d => d.Hour)
            .ToList();

        var result = new List<HourlyPromptsData>();

        // As in the daily cost series, the cursor starts at midnight of start's day and steps one
        // day at a time while it is before end.
        var currentDay = new DateTime(start.Year, start.Month, start.Day, 0, 0, 0, DateTimeKind.Utc);
        while (currentDay < end)
        {
            var dayData = dailyData.FirstOrDefault(d =>
                d.Hour.Year == currentDay.Year &&
                d.Hour.Month == currentDay.Month &&
                d.Hour.Day == currentDay.Day);

            result.Add(dayData ?? new HourlyPromptsData
            {
                Hour = currentDay,
                Prompts = 0,
                Messages = messageData.Count(m =>
                    m.Year == currentDay.Year &&
                    m.Month == currentDay.Month &&
                    m.Day == currentDay.Day),
                Chats = 0
            });

            currentDay = currentDay.AddDays(1);
        }

        return Ok(result);
    }

    /// <summary>
    /// Chats are grouped by ISO week-numbering year and ISO week, and each group's Hour is set to
    /// the Monday of that ISO week.
    /// </summary>
    private async Task<ActionResult<List<HourlyCostData>>> GetWeeklyCostData(DateTime start, DateTime end)
    {
        var chats = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .ToListAsync();

        var weeklyData = chats
            .GroupBy(c => new
            {
                Year = System.Globalization.ISOWeek.GetYear(c.UpdatedAt),
                Week = System.Globalization.ISOWeek.GetWeekOfYear(c.UpdatedAt)
            })
            .Select(g => new HourlyCostData
            {
                Hour = System.Globalization.ISOWeek.ToDateTime(g.Key.Year, g.Key.Week, DayOfWeek.Monday),
                TotalCost = g.Sum(c => c.TotalCost),
                InputCost = g.Sum(c => c.TotalInputCost),
                OutputCost = g.Sum(c => c.TotalOutputCost),
                CacheWriteCost = g.Sum(c => c.TotalCacheWriteCost),
                CacheReadCost = g.Sum(c => c.TotalCacheReadCost),
                MessageCount = g.Count()
            })
            .OrderBy(d => d.Hour)
            .ToList();

        var result = new List<HourlyCostData>();

        // The cursor begins at whatever GetStartOfWeek returns for start and moves forward in
        // seven-day steps until it is no longer before end.
        var currentWeek = GetStartOfWeek(start);
        while (currentWeek < end)
        {
            var weekEnd = currentWeek.AddDays(7);
            // This keeps only weeks whose seven-day span overlaps [start, end); the second test
            // repeats the loop condition.
            if (weekEnd > start && currentWeek < end)
            {
                // A grouped week is matched on the calendar Year of its Monday together with the
                // ISO week number of both dates.
                var weekData = weeklyData.FirstOrDefault(d =>
                    d.Hour.Year == currentWeek.Year &&
                    System.Globalization.ISOWeek.GetWeekOfYear(d.Hour) == System.Globalization.ISOWeek.GetWeekOfYear(currentWeek));

                // A week with no matching group gets an all-zero entry dated at the cursor.
                result.Add(weekData ?? new HourlyCostData
                {
                    Hour = currentWeek,
                    TotalCost = 0,
                    InputCost = 0,
                    OutputCost = 0,
                    CacheWriteCost = 0,
                    CacheReadCost = 0,
                    MessageCount = 0
                });
            }

            currentWeek = currentWeek.AddDays(7);
        }

        return Ok(result);
    }

    /// <summary>
    /// Chats are grouped by calendar year and month, and each bucket is dated the first of its
    /// month at midnight with DateTimeKind.Utc.
    /// </summary>
    private async Task<ActionResult<List<HourlyCostData>>> GetMonthlyCostData(DateTime start, DateTime end)
    {
        var chats = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .ToListAsync();

        var monthlyData = chats
            .GroupBy(c => new { Year = c.UpdatedAt.Year, Month = c.UpdatedAt.Month })
            .Select(g => new HourlyCostData
            {
                Hour = new DateTime(g.Key.Year, g.Key.Month, 1, 0, 0, 0, DateTimeKind.Utc),
                TotalCost = g.Sum(c => c.TotalCost),
                InputCost = g.Sum(c => c.TotalInputCost),
                OutputCost = g.Sum(c => c.TotalOutputCost),
                CacheWriteCost = g.Sum(c => c.TotalCacheWriteCost),
                CacheReadCost = g.Sum(c => c.TotalCacheReadCost),
                MessageCount = g.Count()
            })
            .OrderBy(d => d.Hour)
            .ToList();

        var result = new List<HourlyCostData>();

        // The cursor starts on the first of start's month, so a start on the 15th still covers
        // that whole month; with an end on the 1st two months later, the loop emits two buckets.
        var currentMonth = new DateTime(start.Year, start.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        while (currentMonth < end)
        {
            var monthData = monthlyData.FirstOrDefault(d =>
                d.Hour.Year == currentMonth.Year &&
                d.Hour.Month == currentMonth.Month);

            result.Add(monthData ?? new HourlyCostData
            {
                Hour = currentMonth,
                TotalCost = 0,
                InputCost = 0,
                OutputCost = 0,
                CacheWriteCost = 0,
                CacheReadCost = 0,
                MessageCount = 0
            });

            // AddMonths keeps the day at 1, so the cursor always lands on the first of the next
            // month.
            currentMonth = currentMonth.AddMonths(1);
        }

        return Ok(result);
    }
}
