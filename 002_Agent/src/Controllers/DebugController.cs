/*
 * Exposes two read-only GET endpoints under api/debug that require authorization and read chat
 * data through the injected CodeDbContext. The first summarizes stored chat messages: the total
 * count, the count from the last seven days, the oldest and newest timestamps, and the token and
 * cost fields of the newest message. The second loads the past day's chats into memory and groups
 * them by calendar hour, summing tokens and processing time. Both endpoints catch any exception
 * and still answer 200 with the message and stack trace.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Agent.Data.NHibernate;
using NHibernate.Linq;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Agent.Controllers
{
    [ApiController]
    [Route("api/debug")]
    [Authorize]
    public class DebugController : ControllerBase
    {
        /// <summary>
        /// Shared by both actions; each action awaits its queries one after another on this
        /// context.
        /// </summary>
        private readonly CodeDbContext _context;

        public DebugController(CodeDbContext context)
        {
            _context = context;
        }

        [HttpGet("message-count")]
        public async Task<ActionResult<object>> GetMessageCount()
        {
            try
            {
                var totalMessages = await _context.ChatMessages.CountAsync();
                // The cutoff is measured back from the current UTC time and compared with >=, so a
                // message created exactly seven days ago is counted.
                var recentMessages = await _context.ChatMessages
                    .Where(m => m.CreatedAt >= DateTime.UtcNow.AddDays(-7))
                    .CountAsync();
                
                // On an empty table both lookups return null, so both dates come out null and
                // sampleMessages is null.
                var oldestMessage = await _context.ChatMessages
                    .OrderBy(m => m.CreatedAt)
                    .FirstOrDefaultAsync();
                
                var newestMessage = await _context.ChatMessages
                    .OrderByDescending(m => m.CreatedAt)
                    .FirstOrDefaultAsync();

                return Ok(new
                {
                    totalMessages,
                    recentMessages,
                    oldestMessageDate = oldestMessage?.CreatedAt,
                    newestMessageDate = newestMessage?.CreatedAt,
                    sampleMessages = newestMessage != null ? new
                    {
                        newestMessage.Id,
                        newestMessage.CreatedAt,
                        newestMessage.ProcessingTimeMs,
                        newestMessage.InputTokens,
                        newestMessage.OutputTokens,
                        newestMessage.Cost
                    } : null
                });
            }
            catch (Exception ex)
            {
                // Failures come back with a 200 status, so callers must check for an error
                // property rather than the status code.
                return Ok(new
                {
                    error = ex.Message,
                    stackTrace = ex.StackTrace
                });
            }
        }

        [HttpGet("hourly-test")]
        public async Task<ActionResult<object>> GetHourlyTest()
        {
            try
            {
                // Simple 24-hour test
                var now = DateTime.UtcNow;
                // The window is about the last 24 hours, and both ends are inclusive in the filter
                // below.
                var startDate = DateTime.UtcNow.AddDays(-1);
                var endDate = DateTime.UtcNow;

                var allData = await _context.Chats
                    .Where(c => c.CreatedAt >= startDate && c.CreatedAt <= endDate)
                    .Select(c => new { c.CreatedAt, c.TotalInputTokens, c.TotalOutputTokens, c.TotalProcessingTimeMs })
                    .ToListAsync();

                // Grouping runs in memory after ToListAsync. The key ignores minutes, so chats at
                // 13:01 and 13:59 on the same day share a bucket, and hours with no chats produce
                // no group.
                var grouped = allData
                    .GroupBy(c => new { c.CreatedAt.Year, c.CreatedAt.Month, c.CreatedAt.Day, c.CreatedAt.Hour })
                    .Select(g => new
                    {
                        Year = g.Key.Year,
                        Month = g.Key.Month,
                        Day = g.Key.Day,
                        Hour = g.Key.Hour,
                        TotalTokens = g.Sum(c => c.TotalInputTokens + c.TotalOutputTokens),
                        TotalInputTokens = g.Sum(c => c.TotalInputTokens),
                        TotalOutputTokens = g.Sum(c => c.TotalOutputTokens),
                        TotalProcessingTime = g.Sum(c => c.TotalProcessingTimeMs),
                        MessageCount = g.Count()
                    })
                    .OrderBy(d => d.Year).ThenBy(d => d.Month).ThenBy(d => d.Day).ThenBy(d => d.Hour)
                    .ToList();

                // nonZeroGroups keeps only buckets whose token total is positive, while allGroups
                // keeps every bucket.
                return Ok(new
                {
                    currentUtc = now,
                    startDate,
                    endDate,
                    totalChats = allData.Count,
                    groupedCount = grouped.Count,
                    nonZeroGroups = grouped.Where(h => h.TotalTokens > 0).ToList(),
                    allGroups = grouped
                });
            }
            catch (Exception ex)
            {
                // Reports failures the same way as GetMessageCount.
                return Ok(new
                {
                    error = ex.Message,
                    stackTrace = ex.StackTrace
                });
            }
        }
    }
}
