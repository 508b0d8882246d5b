/*
 * Two GET endpoints that total chats per calendar day from the Chats table, then pad the result so
 * every day in the window appears once. Each groups rows by the year, month and day of UpdatedAt
 * in the database, maps the groups to response objects in memory, and walks the range day by day,
 * adding a zeroed entry where no group exists.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NHibernate.Linq;
using Agent.Data;
using Agent.Models.Analytics;

namespace Agent.Controllers
{
    public partial class AnalyticsController : ControllerBase
    {
        [HttpGet("hourly-messages")]
        public async Task<ActionResult<List<HourlyMessageData>>> GetHourlyMessages(
            [FromQuery] DateTime start,
            [FromQuery] DateTime end)
        {
            // Ensure dates are in UTC and normalize to start of day
            start = DateTime.SpecifyKind(start.Date, DateTimeKind.Utc);
            // SpecifyKind relabels the value as UTC without shifting it. End becomes the last tick
            // of the end date, so start=Mar 1, end=Mar 3 covers Mar 1 00:00 up to just before Mar
            // 3 23:59:59.9999999.
            end = DateTime.SpecifyKind(end.Date.AddDays(1).AddTicks(-1), DateTimeKind.Utc);

            // MessageCount is cast to long? so the sum cannot overflow int. A group with no values
            // sums to null, which becomes 0.
            var data = await _context.Chats
                .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
                .GroupBy(c => new { 
                    c.UpdatedAt.Year,
                    Month = c.UpdatedAt.Month,
                    Day = c.UpdatedAt.Day
                })
                .Select(g => new
                {
                    Year = g.Key.Year,
                    Month = g.Key.Month,
                    Day = g.Key.Day,
                    TotalMessages = g.Sum(c => (long?)c.MessageCount) ?? 0L,
                    TotalProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs) ?? 0L,
                    MessageCount = g.Count()
                })
                .OrderBy(g => g.Year)
                .ThenBy(g => g.Month)
                .ThenBy(g => g.Day)
                .ToListAsync();

            // Hour holds midnight of each grouped day, so entries here are daily even though the
            // type is named for hours.
            var result = data.Select(g => new HourlyMessageData
            {
                Hour = new DateTime(g.Year, g.Month, g.Day, 0, 0, 0, DateTimeKind.Utc),
                TotalMessages = g.TotalMessages,
                TotalProcessingTimeMs = g.TotalProcessingTimeMs,
                MessageCount = g.MessageCount
            }).ToList();

            // Fill in missing days
            var filledResult = new List<HourlyMessageData>();
            // This equals start, which is already midnight UTC.
            var currentDay = new DateTime(start.Year, start.Month, start.Day, 0, 0, 0, DateTimeKind.Utc);

            // Because end is the last tick of the end date, that date is included: Mar 1 to Mar 3
            // gives three entries. If start is after end, the list is empty.
            while (currentDay < end)
            {
                // The scan is linear for each day. Grouping by day leaves at most one match.
                var existing = result.FirstOrDefault(x => 
                    x.Hour.Date == currentDay.Date);
                
                filledResult.Add(existing ?? new HourlyMessageData
                {
                    Hour = currentDay,
                    TotalMessages = 0,
                    TotalProcessingTimeMs = 0,
                    MessageCount = 0
                });

                currentDay = currentDay.AddDays(1);
            }

            return Ok(filledResult);
        }

        [HttpGet("daily-stats")]
        public async Task<ActionResult<List<DailyStats>>> GetDailyStats([FromQuery] int days = 30)
        {
            // With days=30, the window runs from 30 days before today to today: 31 entries. A
            // negative value puts the start after endDate, so the padded list is empty.
            var startDate = DateTime.UtcNow.Date.AddDays(-days);
            
            // Unlike the hourly query, this one has no upper bound, so any rows dated after today
            // are fetched but dropped during padding.
            var data = await _context.Chats
                .Where(c => c.UpdatedAt >= startDate)
                .GroupBy(c => new {
                    c.UpdatedAt.Year,
                    Month = c.UpdatedAt.Month,
                    Day = c.UpdatedAt.Day
                })
                .Select(g => new
                {
                    Year = g.Key.Year,
                    Month = g.Key.Month,
                    Day = g.Key.Day,
                    TotalMessages = g.Sum(c => (long?)c.MessageCount) ?? 0L,
                    TotalProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs) ?? 0L,
                    AverageProcessingTimeMs = g.Average(c => c.TotalProcessingTimeMs) ?? 0.0,
                    ErrorCount = g.Sum(c => c.ErrorCount) ?? 0L,
                    AttachmentCount = g.Sum(c => c.AttachmentCount) ?? 0L
                })
                .OrderBy(g => g.Year)
                .ThenBy(g => g.Month)
                .ThenBy(g => g.Day)
                .ToListAsync();

            // Day is built without a Kind, so it is Unspecified rather than UTC.
            var result = data.Select(g => new DailyStats
            {
                Day = new DateTime(g.Year, g.Month, g.Day, 0, 0, 0),
                TotalMessages = g.TotalMessages,
                TotalProcessingTimeMs = g.TotalProcessingTimeMs,
                AverageProcessingTimeMs = g.AverageProcessingTimeMs,
                ErrorCount = g.ErrorCount,
                AttachmentCount = g.AttachmentCount
            }).ToList();

            // Fill in missing days
            var filledResult = new List<DailyStats>();
            var currentDay = startDate;
            // This is exclusive, so today's date is the last one emitted.
            var endDate = DateTime.UtcNow.Date.AddDays(1);

            while (currentDay < endDate)
            {
                // DateTime equality compares ticks and ignores Kind, so Unspecified group days
                // still match the UTC loop dates.
                var existing = result.FirstOrDefault(x => x.Day.Date == currentDay);
                filledResult.Add(existing ?? new DailyStats
                {
                    Day = currentDay,
                    TotalMessages = 0,
                    TotalProcessingTimeMs = 0,
                    AverageProcessingTimeMs = 0,
                    ErrorCount = 0,
                    AttachmentCount = 0
                });
                currentDay = currentDay.AddDays(1);
            }

            return Ok(filledResult);
        }
    }
}
