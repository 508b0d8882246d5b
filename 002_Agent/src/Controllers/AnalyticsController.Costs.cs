using Agent.Data;
using Agent.Models.Analytics;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NHibernate;
using NHibernate.Linq;
using static Agent.Extensions;

namespace Agent.Controllers
{
	public partial class AnalyticsController : ControllerBase
	{
		/// <summary>
		/// Totals add the normal and agentic figures of each chat.
		/// </summary>
		[HttpGet("costs")]
		public async Task<ActionResult<object>> GetCosts([FromQuery] int days = 30)
		{
			try
			{
				// Truncating to midnight UTC makes the window start at the beginning of that day:
				// with days = 30, a call at 15:00 on the 31st counts chats updated since 00:00 on
				// the 1st.
				var startDate = DateTime.UtcNow.AddDays(-days).Date;
				startDate = DateTime.SpecifyKind(startDate, DateTimeKind.Utc);

				// Query costs by chat (grouping by a constant to group all chats together for totals).
				// Over no chats the aggregate row holds NULLs, which the sums below cannot take, so the
				// query runs only when a chat is in range.
				var inRange = await _context.Chats.AnyAsync(c => c.UpdatedAt >= startDate);
				var costs = !inRange ? null : await _context.Chats
					.Where(c => c.UpdatedAt >= startDate)
					.GroupBy(c => 1) // Group all chats together
					.Select(g => new
					{
						TotalCost = g.Sum(c => c.TotalCost + c.AgenticTotalCost),
						InputCost = g.Sum(c => c.TotalInputCost + c.AgenticTotalInputCost),
						OutputCost = g.Sum(c => c.TotalOutputCost + c.AgenticTotalOutputCost),
						CacheWriteCost = g.Sum(c => c.TotalCacheWriteCost + c.AgenticTotalCacheWriteCost),
						CacheReadCost = g.Sum(c => c.TotalCacheReadCost + c.AgenticTotalCacheReadCost),
						TotalInputTokens = g.Sum(c => c.TotalInputTokens + c.AgenticInputTokens),
						TotalOutputTokens = g.Sum(c => c.TotalOutputTokens + c.AgenticOutputTokens),
						TotalCacheTokens = g.Sum(c => c.TotalCacheReadTokens + c.TotalCacheWriteTokens + c.AgenticCacheReadTokens + c.AgenticCacheWriteTokens),
						ChatCount = g.Count(),
						AverageCostPerChat = g.Average(c => c.TotalCost + c.AgenticTotalCost)
					})
					.OrderBy(x => 1)
					.FirstOrDefaultAsync();

				// A null here means no chats in range; the fallback keeps the same field names with
				// zeros.
				return Ok(costs ?? new
				{
					TotalCost = 0.0,
					InputCost = 0.0,
					OutputCost = 0.0,
					CacheWriteCost = 0.0,
					CacheReadCost = 0.0,
					TotalInputTokens = 0L,
					TotalOutputTokens = 0L,
					TotalCacheTokens = 0L,
					ChatCount = 0,
					AverageCostPerChat = 0.0
				});
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "Failed to fetch cost breakdown");
				// The exception message goes back to the caller alongside the translated error
				// text.
				return StatusCode(500, new { error = "Failed to fetch cost breakdown".Translate(), message = ex.Message });
			}
		}
	}
}
