/*
 * Builds time-bucketed chat analytics from chats whose UpdatedAt lies in the half-open range
 * [start, end). Each method loads the matching chats into memory and groups them there. Two
 * private helpers make monthly token and message series and fill months with no chats with zero
 * rows. Two endpoints split the range into hourly, daily, weekly or monthly slots and return one
 * dictionary per slot, keyed by model or by skill. Both endpoints use GetPeriodStart,
 * ParseDateRange and GetStartOfWeek.
 */
using System.Globalization;
using Agent.Data.NHibernate;
using Agent.Helpers;
using Agent.Models.Analytics;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using NHibernate.Linq;

namespace Agent.Controllers;

public partial class AnalyticsController : ControllerBase
{
    /// <summary>
    /// Sums each calendar month's chats in memory. TotalTokens is filled from the output-token sum,
    /// so both token fields carry the same value.
    /// </summary>
    private async Task<ActionResult<List<HourlyTokenData>>> GetMonthlyTokensData(DateTime start, DateTime end)
    {
        // fetch chats in range
        var chats = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .ToListAsync();

        // group by year-month
        var byMonth = chats
            .GroupBy(c => new { c.UpdatedAt.Year, c.UpdatedAt.Month })
            .Select(g => new
            {
                g.Key.Year,
                g.Key.Month,
                TotalOutputTokens = g.Sum(c => c.TotalOutputTokens),
                TotalProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs),
                MessageCount = g.Count()
            })
            .OrderBy(g => g.Year)
            .ThenBy(g => g.Month)
            .ToList();

        // map to HourlyTokenData with Hour = first day of that month (UTC)
        var result = byMonth.Select(g => new HourlyTokenData
        {
            Hour = new DateTime(g.Year, g.Month, 1, 0, 0, 0, DateTimeKind.Utc),
            TotalTokens = g.TotalOutputTokens,
            TotalOutputTokens = g.TotalOutputTokens,
            TotalProcessingTimeMs = g.TotalProcessingTimeMs,
            MessageCount = g.MessageCount
        }).ToList();

        // fill in missing months (zero values) so chart has regular spacing
        var filled = new List<HourlyTokenData>();
        // The first bucket is cut back to day 1, so a start on the 15th still gets a bucket for
        // the whole month. The loop stops once a month start reaches end, so an end exactly on a
        // month's 1st adds no bucket for that month.
        var currentMonth = new DateTime(start.Year, start.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        while (currentMonth < end)
        {
            // Matching on Year and Month, not on the whole DateTime, finds the aggregated row
            // whatever its Kind. The scan is linear in the number of months.
            var existing = result.FirstOrDefault(d => d.Hour.Year == currentMonth.Year && d.Hour.Month == currentMonth.Month);
            filled.Add(existing ?? new HourlyTokenData
            {
                Hour = currentMonth,
                TotalTokens = 0,
                TotalOutputTokens = 0,
                TotalProcessingTimeMs = 0,
                MessageCount = 0
            });
            currentMonth = currentMonth.AddMonths(1);
        }

        // The list has one entry per month in order, even when no chat matched at all.
        return Ok(filled);
    }
    /// <summary>
    /// TotalMessages is the sum of each chat's own MessageCount. The MessageCount field instead
    /// holds the number of chats in the month (g.Count()).
    /// </summary>
    private async Task<ActionResult<List<HourlyMessageData>>> GetMonthlyMessagesData(DateTime start, DateTime end)
    {
        // fetch chats in range
        var chats = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .ToListAsync();

        // group by year-month
        var byMonth = chats
            .GroupBy(c => new { c.UpdatedAt.Year, c.UpdatedAt.Month })
            .Select(g => new
            {
                g.Key.Year,
                g.Key.Month,
                TotalMessages = g.Sum(c => c.MessageCount),
                TotalProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs),
                MessageCount = g.Count()
            })
            .OrderBy(g => g.Year)
            .ThenBy(g => g.Month)
            .ToList();

        // map to HourlyMessageData with Hour = first day of that month (UTC)
        var result = byMonth.Select(g => new HourlyMessageData
        {
            Hour = new DateTime(g.Year, g.Month, 1, 0, 0, 0, DateTimeKind.Utc),
            TotalMessages = g.TotalMessages,
            TotalProcessingTimeMs = g.TotalProcessingTimeMs,
            MessageCount = g.MessageCount
        }).ToList();

        // fill in missing months (zero values) so chart has regular spacing
        var filled = new List<HourlyMessageData>();
        // Uses the same month walk as the token series: it starts at the 1st of start's month and
        // ends before end.
        var currentMonth = new DateTime(start.Year, start.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        while (currentMonth < end)
        {
            var existing = result.FirstOrDefault(d => d.Hour.Year == currentMonth.Year && d.Hour.Month == currentMonth.Month);
            filled.Add(existing ?? new HourlyMessageData
            {
                Hour = currentMonth,
                TotalMessages = 0,
                TotalProcessingTimeMs = 0,
                MessageCount = 0
            });
            currentMonth = currentMonth.AddMonths(1);
        }

        return Ok(filled);
    }

    /// <summary>
    /// Returns slot start times, the sorted model names and a per-slot dictionary. Each dictionary
    /// holds the slot under "hour" and one object per model that had chats in that slot.
    /// </summary>
    [HttpGet("model-by-granularity")]
    public async Task<ActionResult> GetModelByGranularity(
        [FromQuery] string granularity,
        [FromQuery] string startDate,
        [FromQuery] string endDate)
    {
        try
        {
            // A null result from ParseDateRange means the dates could not be used, and the caller
            // gets a 400 with a translated message.
            var dateRange = ParseDateRange(startDate, endDate);
            if (dateRange == null)
                return BadRequest(new { error = "Invalid date range".Translate() });

            var (start, end) = dateRange.Value;

            var chats = await _context.Chats
                .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
                .ToListAsync();

            // A null or empty model becomes "default", so those chats share one series in both
            // this list and the per-slot groups.
            var modelNames = chats
                .Select(c => string.IsNullOrEmpty(c.Model) ? "default" : c.Model)
                .Distinct()
                .OrderBy(n => n)
                .ToList();

            var timeSlots = new List<DateTime>();
            // A null granularity throws here. The catch block then turns that into the empty
            // payload.
            var granularityLower = granularity.ToLower();

            if (granularityLower == "weekly")
            {
                // Weekly slots begin at GetStartOfWeek(start), which may fall before start. The
                // slotEnd check keeps any week that overlaps the range.
                for (var d = GetStartOfWeek(start); d < end; d = d.AddDays(7))
                {
                    var slotEnd = d.AddDays(7);
                    if (slotEnd > start && d < end) timeSlots.Add(d);
                }
            }
            else if (granularityLower == "monthly")
            {
                for (var d = new DateTime(start.Year, start.Month, 1, 0, 0, 0, DateTimeKind.Utc); d < end; d = d.AddMonths(1))
                    timeSlots.Add(d);
            }
            else if (granularityLower == "daily")
            {
                for (var d = new DateTime(start.Year, start.Month, start.Day, 0, 0, 0, DateTimeKind.Utc); d < end; d = d.AddDays(1))
                    timeSlots.Add(d);
            }
            else
            {
                // Any granularity other than weekly, monthly or daily is treated as hourly. It
                // starts at start's hour with minutes and seconds dropped.
                for (var d = new DateTime(start.Year, start.Month, start.Day, start.Hour, 0, 0, DateTimeKind.Utc); d < end; d = d.AddHours(1))
                    timeSlots.Add(d);
            }

            // Each key must equal a slot's DateTime for the TryGetValue below to hit. DateTime
            // equality compares ticks only, so Kind differences do not matter.
            var grouped = chats.GroupBy(c => GetPeriodStart(c.UpdatedAt, granularityLower))
                .ToDictionary(g => g.Key, g => g.ToList());

            var result = new List<Dictionary<string, object?>>();

            foreach (var slot in timeSlots)
            {
                var entry = new Dictionary<string, object?> { ["hour"] = slot };

                List<Agent.Data.Chat>? chatsInSlot;
                if (grouped.TryGetValue(slot, out chatsInSlot))
                {
                    // exact match
                }
                else if (granularityLower == "weekly")
                {
                    // Fallback for weeks when GetStartOfWeek and the ISO Monday from
                    // GetPeriodStart differ. It matches on calendar year plus ISO week number. If
                    // nothing matches, FirstOrDefault yields a default pair whose Value is null.
                    var match = grouped.FirstOrDefault(kv =>
                        kv.Key.Year == slot.Year &&
                        ISOWeek.GetWeekOfYear(kv.Key) == ISOWeek.GetWeekOfYear(slot));
                    chatsInSlot = match.Value;
                }
                else
                {
                    chatsInSlot = null;
                }

                // A slot with no chats keeps only its "hour" key, so the chart still gets a point
                // there.
                if (chatsInSlot != null)
                {
                    var byModel = chatsInSlot.GroupBy(c => string.IsNullOrEmpty(c.Model) ? "default" : c.Model);
                    foreach (var mg in byModel)
                    {
                        var totalCost = mg.Sum(c => c.TotalCost);
                        var totalTokens = mg.Sum(c => c.TotalInputTokens + c.TotalOutputTokens + c.TotalCacheReadTokens + c.TotalCacheWriteTokens);
                        var totalOut = mg.Sum(c => c.TotalOutputTokens);
                        var totalMs = mg.Sum(c => c.TotalProcessingTimeMs);
                        // tps is output tokens per second. For example, 500 output tokens over
                        // 2000 ms gives 500 * 1000.0 / 2000 = 250.0. Zero processing time gives 0
                        // instead of dividing by zero.
                        entry[mg.Key] = new { cost = totalCost, tokens = totalTokens, tps = totalMs > 0 ? totalOut * 1000.0 / totalMs : 0 };
                    }
                }

                result.Add(entry);
            }

            // hours and data line up index by index, since each slot adds exactly one entry.
            return Ok(new { hours = timeSlots, models = modelNames, data = result });
        }
        catch (Exception ex)
        {
            // Every failure is logged. It still returns 200 with empty arrays, so clients see no
            // data instead of an error status.
            logger.LogError(ex, "Failed to fetch model by granularity");
            return Ok(new { hours = new List<DateTime>(), models = new List<string>(), data = new List<object>() });
        }
    }

    /// <summary>
    /// Maps a timestamp to the start of its bucket; for hourly, 14:37 becomes 14:00. Weekly uses
    /// the Monday of the ISO week. Near a year boundary that Monday can fall in the previous
    /// calendar year.
    /// </summary>
    private static DateTime GetPeriodStart(DateTime createdAt, string granularity)
    {
        return granularity switch
        {
            "weekly" => ISOWeek.ToDateTime(ISOWeek.GetYear(createdAt), ISOWeek.GetWeekOfYear(createdAt), DayOfWeek.Monday),
            "monthly" => new DateTime(createdAt.Year, createdAt.Month, 1, 0, 0, 0, DateTimeKind.Utc),
            "daily" => new DateTime(createdAt.Year, createdAt.Month, createdAt.Day, 0, 0, 0, DateTimeKind.Utc),
            _ => new DateTime(createdAt.Year, createdAt.Month, createdAt.Day, createdAt.Hour, 0, 0, DateTimeKind.Utc)
        };
    }

    /// <summary>
    /// Follows the same slot and grouping steps as the model endpoint. Series names come from
    /// ChatSkills.Resolve, and each skill's object carries raw processing milliseconds instead of a
    /// tokens-per-second rate.
    /// </summary>
    [HttpGet("skill-by-granularity")]
    public async Task<ActionResult> GetSkillByGranularity(
        [FromQuery] string granularity,
        [FromQuery] string startDate,
        [FromQuery] string endDate)
    {
        try
        {
            var dateRange = ParseDateRange(startDate, endDate);
            if (dateRange == null)
                return BadRequest(new { error = "Invalid date range".Translate() });

            var (start, end) = dateRange.Value;

            var chats = await _context.Chats
                .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
                .ToListAsync();

            // Names are resolved with the same call used for per-slot grouping below, so every
            // data key appears in this list.
            var skillNames = chats
                .Select(c => ChatSkills.Resolve(c.Skill))
                .Distinct()
                .OrderBy(n => n)
                .ToList();

            var timeSlots = new List<DateTime>();
            var granularityLower = granularity.ToLower();

            if (granularityLower == "weekly")
            {
                for (var d = GetStartOfWeek(start); d < end; d = d.AddDays(7))
                {
                    var slotEnd = d.AddDays(7);
                    if (slotEnd > start && d < end) timeSlots.Add(d);
                }
            }
            else if (granularityLower == "monthly")
            {
                for (var d = new DateTime(start.Year, start.Month, 1, 0, 0, 0, DateTimeKind.Utc); d < end; d = d.AddMonths(1))
                    timeSlots.Add(d);
            }
            else if (granularityLower == "daily")
            {
                for (var d = new DateTime(start.Year, start.Month, start.Day, 0, 0, 0, DateTimeKind.Utc); d < end; d = d.AddDays(1))
                    timeSlots.Add(d);
            }
            else
            {
                for (var d = new DateTime(start.Year, start.Month, start.Day, start.Hour, 0, 0, DateTimeKind.Utc); d < end; d = d.AddHours(1))
                    timeSlots.Add(d);
            }

            // Buckets with the same GetPeriodStart keys as the model endpoint, so the exact and
            // ISO-week matching below behave the same way.
            var grouped = chats.GroupBy(c => GetPeriodStart(c.UpdatedAt, granularityLower))
                .ToDictionary(g => g.Key, g => g.ToList());

            var result = new List<Dictionary<string, object?>>();

            foreach (var slot in timeSlots)
            {
                var entry = new Dictionary<string, object?> { ["hour"] = slot };

                List<Agent.Data.Chat>? chatsInSlot;
                if (grouped.TryGetValue(slot, out chatsInSlot))
                {
                    // exact match
                }
                else if (granularityLower == "weekly")
                {
                    var match = grouped.FirstOrDefault(kv =>
                        kv.Key.Year == slot.Year &&
                        ISOWeek.GetWeekOfYear(kv.Key) == ISOWeek.GetWeekOfYear(slot));
                    chatsInSlot = match.Value;
                }
                else
                {
                    chatsInSlot = null;
                }

                if (chatsInSlot != null)
                {
                    var bySkill = chatsInSlot.GroupBy(c => ChatSkills.Resolve(c.Skill));
                    foreach (var sg in bySkill)
                    {
                        var totalMs = sg.Sum(c => c.TotalProcessingTimeMs);
                        // tokens adds input, output, cache-read and cache-write tokens for the
                        // skill in this slot.
                        entry[sg.Key] = new { cost = sg.Sum(c => c.TotalCost), tokens = sg.Sum(c => c.TotalInputTokens + c.TotalOutputTokens + c.TotalCacheReadTokens + c.TotalCacheWriteTokens), ms = totalMs };
                    }
                }

                result.Add(entry);
            }

            // The response shape differs from the model endpoint only in the skills key and the
            // per-skill fields.
            return Ok(new { hours = timeSlots, skills = skillNames, data = result });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to fetch skill by granularity");
            // Returns the same empty shape on failure, with skills in place of models.
            return Ok(new { hours = new List<DateTime>(), skills = new List<string>(), data = new List<object>() });
        }
    }
}
