/*
 * Builds time series of chat activity for analytics. Each method loads chats whose timestamp lies
 * in the half-open range [start, end). The prompt builders also load message timestamps from that
 * range. Rows are grouped in memory into hour, day, week or month buckets, then the range is
 * walked bucket by bucket and gaps are filled with zero rows. The public commits endpoint parses
 * the range, picks one of four commit builders by the granularity string and turns any failure
 * into an empty list. Weekly prompts bucket by ISO week numbers, while weekly commits group by
 * GetStartOfWeek.
 */
using Microsoft.AspNetCore.Mvc;
using Agent.Models.Analytics;
using Agent.Data.NHibernate;
using Microsoft.Extensions.Logging;
using NHibernate.Linq;

namespace Agent.Controllers;

public partial class AnalyticsController : ControllerBase
{
    /// <summary>
    /// Each chat is counted once, in the ISO week of its UpdatedAt, so its whole Prompts value
    /// lands in that week. Messages are bucketed separately by their own CreatedAt.
    /// </summary>
    private async Task<ActionResult<List<HourlyPromptsData>>> GetWeeklyPromptsData(DateTime start, DateTime end)
    {
        // Both queries use the half-open range, so an item stamped exactly at end is excluded.
        var chatData = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .ToListAsync();

        // Get chat messages as well
        var messageData = await _context.ChatMessages
            .Where(m => m.CreatedAt >= start && m.CreatedAt < end)
            .Select(m => m.CreatedAt)
            .ToListAsync();

        // First group chat data by week to get chat activity
        var weeklyActivity = chatData
            .GroupBy(c => new {
                Year = System.Globalization.ISOWeek.GetYear(c.UpdatedAt),
                // Get week number starting from Monday
                Week = System.Globalization.ISOWeek.GetWeekOfYear(c.UpdatedAt)
            })
            .Select(g => new HourlyPromptsData
            {
                // Get the Monday of the week for this group
                Hour = System.Globalization.ISOWeek.ToDateTime(g.Key.Year, g.Key.Week, DayOfWeek.Monday),
                Prompts = g.Sum(c => c.Prompts),
                Messages = messageData.Count(m => {
                    // The ISO year must be compared along with the week: 30 Dec 2024 falls in ISO
                    // week 1 of 2025, so matching on the calendar year would split that week
                    // across two groups.
                    var messageWeek = System.Globalization.ISOWeek.GetWeekOfYear(m);
                    return System.Globalization.ISOWeek.GetYear(m) == g.Key.Year && messageWeek == g.Key.Week;
                }),
                Chats = g.Count()
            })
            .OrderBy(d => d.Hour)
            .ToList();

        var allData = new List<HourlyPromptsData>();
        // If GetStartOfWeek returns a day before start, the first row is dated before the
        // requested range, yet it counts only the chats and messages from start on.
        var currentWeek = GetStartOfWeek(start);

        while (currentWeek < end)
        {
            var weekEnd = currentWeek.AddDays(7);
            // A week is kept when its seven days overlap [start, end).
            if (weekEnd > start && currentWeek < end)
            {
                // Matching is by ISO year and week, not by date. A found row keeps its own ISO
                // Monday in Hour, while a filler row uses currentWeek as its Hour.
                var existingData = weeklyActivity.FirstOrDefault(d => 
                    System.Globalization.ISOWeek.GetYear(d.Hour) == System.Globalization.ISOWeek.GetYear(currentWeek) &&
                    System.Globalization.ISOWeek.GetWeekOfYear(d.Hour) == System.Globalization.ISOWeek.GetWeekOfYear(currentWeek));

                // Weeks with no chat activity become rows with zero prompts and chats, so the series
                // has one row per week; messages of such a week are still counted.
                allData.Add(existingData ?? new HourlyPromptsData { Hour = currentWeek, Prompts = 0, Messages = messageData.Count(m =>
                    System.Globalization.ISOWeek.GetYear(m) == System.Globalization.ISOWeek.GetYear(currentWeek) &&
                    System.Globalization.ISOWeek.GetWeekOfYear(m) == System.Globalization.ISOWeek.GetWeekOfYear(currentWeek)), Chats = 0 });
            }
            currentWeek = currentWeek.AddDays(7);
        }

        return Ok(allData);
    }

    /// <summary>
    /// Months are the calendar months of UpdatedAt and CreatedAt as stored, with no time zone
    /// conversion. Each row's Hour is stamped Utc whatever Kind the input had.
    /// </summary>
    private async Task<ActionResult<List<HourlyPromptsData>>> GetMonthlyPromptsData(DateTime start, DateTime end)
    {
        var chatData = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .ToListAsync();

        // Get chat messages as well
        var messageData = await _context.ChatMessages
            .Where(m => m.CreatedAt >= start && m.CreatedAt < end)
            .Select(m => m.CreatedAt)
            .ToListAsync();

        // First group chat data by month to get chat activity
        var monthlyActivity = chatData
            .GroupBy(c => new {
                Year = c.UpdatedAt.Year,
                Month = c.UpdatedAt.Month
            })
            .Select(g => new HourlyPromptsData
            {
                Hour = new DateTime(g.Key.Year, g.Key.Month, 1, 0, 0, 0, DateTimeKind.Utc),
                Prompts = g.Sum(c => c.Prompts),
                Messages = messageData.Count(m => 
                    m.Year == g.Key.Year && 
                    m.Month == g.Key.Month),
                Chats = g.Count()
            })
            .OrderBy(d => d.Hour)
            .ToList();

        var allData = new List<HourlyPromptsData>();
        // Starting on day 1 keeps AddMonths exact. Stepping from 31 Jan would give 28 or 29 Feb
        // and then stay on that shorter day in every later month.
        var currentMonth = new DateTime(start.Year, start.Month, 1, 0, 0, 0, DateTimeKind.Utc);

        while (currentMonth < end)
        {
            var existingData = monthlyActivity
                .FirstOrDefault(d => d.Hour.Year == currentMonth.Year && 
                                   d.Hour.Month == currentMonth.Month);

            // Missing months become rows with zero prompts and chats, so a range of 15 Jan to 15
            // Mar yields three rows: January, February and March.
            allData.Add(existingData ?? new HourlyPromptsData { 
                Hour = currentMonth,
                Prompts = 0,
                Messages = messageData.Count(m => 
                    m.Year == currentMonth.Year && 
                    m.Month == currentMonth.Month),
                Chats = 0
            });

            currentMonth = currentMonth.AddMonths(1);
        }

        return Ok(allData);
    }

    /// <summary>
    /// Returns commit sums bucketed by a case-insensitive granularity. Each row carries its bucket
    /// start in Hour, even for daily, weekly or monthly buckets.
    /// </summary>
    [HttpGet("commits-by-granularity")]
    public async Task<ActionResult<List<HourlyCommitsData>>> GetCommitsByGranularity(
        [FromQuery] string granularity,
        [FromQuery] string startDate,
        [FromQuery] string endDate)
    {
        try
        {
            // ParseDateRange yields null for a range it rejects, and that becomes a 400 with a
            // translated message.
            var dateRange = ParseDateRange(startDate, endDate);
            if (!dateRange.HasValue)
            {
                return BadRequest(new { message = "Invalid date range".Translate() });
            }

            var (start, end) = dateRange.Value;
            
            // A null granularity throws in ToLower and ends in the catch below, so it gets an
            // empty list rather than the daily default.
            return granularity.ToLower() switch
            {
                "hourly" => await GetHourlyCommitsDataGranular(start, end),
                "daily" => await GetDailyCommitsData(start, end),
                "weekly" => await GetWeeklyCommitsData(start, end),
                "monthly" => await GetMonthlyCommitsData(start, end),
                _ => await GetDailyCommitsData(start, end) // Default to daily
            };
        }
        catch (Exception ex)
        {
            // Any failure, including a database error, is logged and answered with 200 and an
            // empty list. The caller then sees the same result as a range with no commits.
            logger.LogError(ex, "Failed to fetch commits by granularity");
            return Ok(new List<HourlyCommitsData>());
        }
    }

    /// <summary>
    /// Chats are grouped by the clock hour of UpdatedAt, and each chat's Commits total goes to that
    /// single hour.
    /// </summary>
    private async Task<ActionResult<List<HourlyCommitsData>>> GetHourlyCommitsDataGranular(DateTime start, DateTime end)
    {
        var chatData = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .ToListAsync();

        var hourlyActivity = chatData
            .GroupBy(c => new {
                Year = c.UpdatedAt.Year,
                Month = c.UpdatedAt.Month,
                Day = c.UpdatedAt.Day,
                Hour = c.UpdatedAt.Hour
            })
            .Select(g => new HourlyCommitsData
            {
                Hour = new DateTime(g.Key.Year, g.Key.Month, g.Key.Day, 
                                  g.Key.Hour, 0, 0, DateTimeKind.Utc),
                Commits = g.Sum(c => c.Commits)
            })
            .OrderBy(d => d.Hour)
            .ToList();

        var allData = new List<HourlyCommitsData>();
        // Truncating start to the hour means start 10:30 and end 13:00 give rows for 10:00, 11:00
        // and 12:00. The 10:00 row holds only chats from 10:30 on, since the query begins at
        // start.
        var currentHour = new DateTime(start.Year, start.Month, start.Day, start.Hour, 
                                     0, 0, DateTimeKind.Utc);

        // One row is added per hour, each after a linear search of hourlyActivity, so a range of
        // several weeks yields hundreds of rows.
        while (currentHour < end)
        {
            var existingData = hourlyActivity.FirstOrDefault(d => 
                d.Hour.Year == currentHour.Year &&
                d.Hour.Month == currentHour.Month &&
                d.Hour.Day == currentHour.Day &&
                d.Hour.Hour == currentHour.Hour);

            // Hours without chats get a zero row so the series has no gaps.
            allData.Add(existingData ?? new HourlyCommitsData 
                { Hour = currentHour, Commits = 0 });

            currentHour = currentHour.AddHours(1);
        }

        return Ok(allData);
    }

    private async Task<ActionResult<List<HourlyCommitsData>>> GetDailyCommitsData(DateTime start, DateTime end)
    {
        var chatData = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .ToListAsync();

        var dailyActivity = chatData
            .GroupBy(c => new {
                Year = c.UpdatedAt.Year,
                Month = c.UpdatedAt.Month,
                Day = c.UpdatedAt.Day
            })
            .Select(g => new HourlyCommitsData
            {
                Hour = new DateTime(g.Key.Year, g.Key.Month, g.Key.Day, 
                                  0, 0, 0, DateTimeKind.Utc),
                Commits = g.Sum(c => c.Commits)
            })
            .OrderBy(d => d.Hour)
            .ToList();

        var allData = new List<HourlyCommitsData>();
        // Truncation works as in the hourly case: a start of 5 Mar 18:00 still yields a 5 Mar row,
        // which counts only that day's chats from 18:00 on.
        var currentDay = new DateTime(start.Year, start.Month, start.Day, 
                                    0, 0, 0, DateTimeKind.Utc);

        while (currentDay < end)
        {
            // Only year, month and day are compared, so the time of day in Hour never affects the
            // match.
            var existingData = dailyActivity.FirstOrDefault(d => 
                d.Hour.Year == currentDay.Year &&
                d.Hour.Month == currentDay.Month &&
                d.Hour.Day == currentDay.Day);

            allData.Add(existingData ?? new HourlyCommitsData 
                { Hour = currentDay, Commits = 0 });

            currentDay = currentDay.AddDays(1);
        }

        return Ok(allData);
    }

    private async Task<ActionResult<List<HourlyCommitsData>>> GetWeeklyCommitsData(DateTime start, DateTime end)
    {
        var chatData = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .ToListAsync();

        // Buckets are keyed by GetStartOfWeek of each chat's UpdatedAt. The walk below is seeded
        // by the same function, so keys and walk dates line up whatever day it treats as the week
        // start.
        var weeklyActivity = chatData
            .GroupBy(c => GetStartOfWeek(c.UpdatedAt))
            .Select(g => new HourlyCommitsData
            {
                Hour = g.Key,
                Commits = g.Sum(c => c.Commits)
            })
            .OrderBy(d => d.Hour)
            .ToList();

        var allData = new List<HourlyCommitsData>();
        var currentWeek = GetStartOfWeek(start);

        while (currentWeek < end)
        {
            // The match ignores time of day, so a key and a walk date on the same day pair up even
            // if their times differ.
            var existingData = weeklyActivity.FirstOrDefault(d => 
                d.Hour.Year == currentWeek.Year &&
                d.Hour.Month == currentWeek.Month &&
                d.Hour.Day == currentWeek.Day);

            allData.Add(existingData ?? new HourlyCommitsData 
                { Hour = currentWeek, Commits = 0 });

            // Stepping seven days from a week start stays on week starts. There is no overlap
            // check here, so each week from the first up to end gets a row.
            currentWeek = currentWeek.AddDays(7);
        }

        return Ok(allData);
    }

    private async Task<ActionResult<List<HourlyCommitsData>>> GetMonthlyCommitsData(DateTime start, DateTime end)
    {
        var chatData = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .ToListAsync();

        // Calendar-month grouping works as in the monthly prompt series, with commits summed in
        // place of prompts, messages and chats.
        var monthlyActivity = chatData
            .GroupBy(c => new {
                Year = c.UpdatedAt.Year,
                Month = c.UpdatedAt.Month
            })
            .Select(g => new HourlyCommitsData
            {
                Hour = new DateTime(g.Key.Year, g.Key.Month, 1, 0, 0, 0, 
                                  DateTimeKind.Utc),
                Commits = g.Sum(c => c.Commits)
            })
            .OrderBy(d => d.Hour)
            .ToList();

        var allData = new List<HourlyCommitsData>();
        // Anchoring on day 1 lets AddMonths step cleanly. A range of 31 Jan to 1 Mar yields rows
        // for January and February only, since 1 Mar is not before end.
        var currentMonth = new DateTime(start.Year, start.Month, 1, 0, 0, 0, DateTimeKind.Utc);

        while (currentMonth < end)
        {
            var existingData = monthlyActivity.FirstOrDefault(d => 
                d.Hour.Year == currentMonth.Year &&
                d.Hour.Month == currentMonth.Month);

            // A month with no chats in range gets Commits set to zero.
            allData.Add(existingData ?? new HourlyCommitsData 
                { Hour = currentMonth, Commits = 0 });

            currentMonth = currentMonth.AddMonths(1);
        }

        return Ok(allData);
    }
}
