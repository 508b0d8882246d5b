/*
 * Builds an authorized analytics summary for a date window. GetOverview turns the query strings
 * into a start/end pair through ParseDateRange and answers 400 when that gives null. It then runs
 * three database queries one after another: chat totals, a message count, and a count of messages
 * with tool calls. The results go into one AnalyticsOverview, and any exception is logged and
 * returned as a 500 with the exception message.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using Agent.Data;
using Agent.Services;
using Agent.Models.Analytics;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using NHibernate;
using NHibernate.Linq;

namespace Agent.Controllers;

[ApiController]
[Route("api/analytics")]
[Authorize]
public partial class AnalyticsController : ControllerBase
{
    // ── GET /api/analytics/overview ───────────────────────────────────────
    [HttpGet("overview")]
    public async Task<ActionResult<AnalyticsOverview>> GetOverview(
        [FromQuery] string? startDate,
        [FromQuery] string? endDate)
    {
        var range = ParseDateRange(startDate, endDate);
        // The pattern `is not { } tuple` both tests the result for null and unwraps the nullable
        // tuple, so the code below can use it.
        if (range is not { } tuple)
        {
            return BadRequest(new { error = "Invalid date range. Both startDate and endDate are required and must be in YYYY-MM-DD format.".Translate() });
        }

        try
        {
            // Both bounds are half-open: from start up to but not including end. Chats are
            // filtered by UpdatedAt but messages by CreatedAt, so a chat can count in a window
            // where none of its messages were created. Grouping every chat under the constant key
            // 1 returns all the sums as one row. A sum of nullable values can come back null, so
            // each sum has a `??` fallback, and Commits is cast to long? so it can fall back the
            // same way. TotalTools counts messages with at least one tool call, not the calls
            // themselves.
            var (start, end) = tuple;

            // Aggregates from chats
            var chatAgg = await _context.Chats
                .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
                .GroupBy(c => 1)
                .Select(g => new
                {
                    TotalChats = (long)g.Count(),
                    TotalCost = g.Sum(c => c.TotalCost) ?? 0d,
                    TotalInputCost = g.Sum(c => c.TotalInputCost) ?? 0d,
                    TotalOutputCost = g.Sum(c => c.TotalOutputCost) ?? 0d,
                    TotalCacheWriteCost = g.Sum(c => c.TotalCacheWriteCost) ?? 0d,
                    TotalCacheReadCost = g.Sum(c => c.TotalCacheReadCost) ?? 0d,
                    TotalInputTokens = g.Sum(c => c.TotalInputTokens) ?? 0L,
                    TotalOutputTokens = g.Sum(c => c.TotalOutputTokens) ?? 0L,
                    TotalCacheReadTokens = g.Sum(c => c.TotalCacheReadTokens) ?? 0L,
                    TotalCacheWriteTokens = g.Sum(c => c.TotalCacheWriteTokens) ?? 0L,
                    TotalProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs) ?? 0L,
                    TotalPrompts = g.Sum(c => c.Prompts) ?? 0L,
                    TotalCommits = g.Sum(c => (long?)c.Commits) ?? 0L,
                })
                .FirstOrDefaultAsync();

            // Messages in range
            var totalMessages = await _context.ChatMessages
                .Where(m => m.CreatedAt >= start && m.CreatedAt < end)
                .LongCountAsync();

            // Tools (messages carrying tool calls)
            var totalTools = await _context.ChatMessages
                .Where(m => m.CreatedAt >= start && m.CreatedAt < end)
                .LongCountAsync(m => m.ToolCalls != null && m.ToolCalls.Length > 0);

            // With no chat in range there is no group, so chatAgg is null and every chat total
            // becomes 0, while the two message counts still apply.
            var overview = new AnalyticsOverview
            {
                TotalChats = chatAgg?.TotalChats ?? 0,
                TotalMessages = totalMessages,
                TotalTools = totalTools,
                TotalCost = chatAgg?.TotalCost ?? 0,
                InputCost = chatAgg?.TotalInputCost ?? 0,
                OutputCost = chatAgg?.TotalOutputCost ?? 0,
                CacheWriteCost = chatAgg?.TotalCacheWriteCost ?? 0,
                CacheReadCost = chatAgg?.TotalCacheReadCost ?? 0,
                TotalInputTokens = chatAgg?.TotalInputTokens ?? 0,
                TotalOutputTokens = chatAgg?.TotalOutputTokens ?? 0,
                TotalCacheReadTokens = chatAgg?.TotalCacheReadTokens ?? 0,
                TotalCacheWriteTokens = chatAgg?.TotalCacheWriteTokens ?? 0,
                TotalProcessingTimeMs = chatAgg?.TotalProcessingTimeMs ?? 0,
                TotalPrompts = chatAgg?.TotalPrompts ?? 0,
                TotalCommits = chatAgg?.TotalCommits ?? 0,
            };

            return Ok(overview);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to fetch analytics overview");
            return StatusCode(500, new { error = "Failed to fetch analytics overview".Translate(), details = ex.Message });
        }
    }
}
