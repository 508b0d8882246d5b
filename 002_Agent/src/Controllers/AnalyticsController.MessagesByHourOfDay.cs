using Agent.Data;
using Agent.Models.Analytics;
using MiniAgent;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using NHibernate;
using NHibernate.Linq;

namespace Agent.Controllers;

public partial class AnalyticsController : ControllerBase
{
  /// <summary>
  /// Get messages by hour of day (0-23) with average messages per second, aggregated across a date range
  /// </summary>
  /// <param name="startDate">Start date in YYYY-MM-DD format</param>
  /// <param name="endDate">End date in YYYY-MM-DD format</param>
  /// <returns>List of 24 hour-of-day analytics (0-23 for midnight to 11 PM, UTC hours)</returns>
  /// <response code="200">Messages by hour of day data</response>
  /// <response code="400">Invalid date range</response>
  /// <response code="401">Unauthorized</response>
  [HttpGet("messages-by-hour-of-day")]
  [ProducesResponseType(typeof(List<HourOfDayMessageData>), 200)]
  [ProducesResponseType(typeof(ErrorResponse), 400)]
  [ProducesResponseType(401)]
  public async Task<ActionResult<List<HourOfDayMessageData>>> GetMessagesByHourOfDay(
      [FromQuery] string startDate,
      [FromQuery] string endDate)
  {
    // The rate for an hour is total messages times 1000 over total milliseconds, e.g. 30 messages
    // over 15000 ms gives 2.0 per second.
    try
    {
      var dateRange = ParseDateRange(startDate, endDate);
      if (!dateRange.HasValue)
      {
        return BadRequest(new { error = Extensions.Translate("Invalid date range. Both startDate and endDate are required and must be in YYYY-MM-DD format.") });
      }

      // The query keeps UpdatedAt at or after start and strictly before end, so a chat exactly at
      // end is left out. Chats with zero messages or zero processing time are dropped in the query
      // and never count as data points.
      var (start, end) = dateRange.Value;

      // Fetch chats within the date range with UpdatedAt for hourly grouping
      var chats = await _context.Chats
        .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end && c.MessageCount > 0 && c.TotalProcessingTimeMs > 0)
        .Select(c => new
        {
          c.UpdatedAt,
          c.MessageCount,
          c.TotalProcessingTimeMs
        })
        .ToListAsync();

      // An empty range still yields 24 zero rows, so the response shape never depends on data.
      if (!chats.Any())
      {
        // Return all 24 hours with zero values
        var emptyResults = new List<HourOfDayMessageData>();
        for (int hour = 0; hour < 24; hour++)
        {
          emptyResults.Add(new HourOfDayMessageData
          {
            Hour = hour,
            AverageMessagesPerSecond = 0,
            TotalMessages = 0,
            TotalProcessingTimeMs = 0,
            DataPoints = 0
          });
        }
        return Ok(emptyResults);
      }

      // Group chats by hour of day (0-23) using UpdatedAt timestamp
      var chatsByHour = chats
        .GroupBy(c => c.UpdatedAt.Hour)
        .Select(g => new HourOfDayMessageData
        {
          Hour = g.Key,
          // Sum all messages and processing time for a weighted average calculation
          TotalMessages = g.Sum(c => c.MessageCount > 0 ? c.MessageCount : 0),
          TotalProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs),
          DataPoints = g.Count(),
          // Weighted average: total messages divided by total processing time
          AverageMessagesPerSecond = g.Sum(c => c.TotalProcessingTimeMs) > 0
            ? g.Sum(c => c.MessageCount > 0 ? c.MessageCount : 0) * 1000.0 / g.Sum(c => c.TotalProcessingTimeMs)
            : 0
        })
        .ToList();

      // Create a dictionary for quick lookup
      var hourDataDict = chatsByHour.ToDictionary(h => h.Hour);

      // Ensure all 24 hours (0-23) are present, filling in zeros for missing hours
      var results = new List<HourOfDayMessageData>();
      // Grouping only yields the hours that have chats; this loop adds a zero row for every other
      // hour, so the list always has exactly 24 entries, hours 0 to 23.
      for (int hour = 0; hour < 24; hour++)
      {
        // Hour keys come from UpdatedAt.Hour, which is always 0-23, so every group is picked up
        // here.
        if (hourDataDict.TryGetValue(hour, out var hourData))
        {
          results.Add(hourData);
        }
        else
        {
          results.Add(new HourOfDayMessageData
          {
            Hour = hour,
            AverageMessagesPerSecond = 0,
            TotalMessages = 0,
            TotalProcessingTimeMs = 0,
            DataPoints = 0
          });
        }
      }

      // Sort by hour (0-23)
      results = results.OrderBy(h => h.Hour).ToList();

      return Ok(results);
    }
    catch (Exception ex)
    {
      // Any failure, including a database error, is logged and answered with 200 and 24 zero rows
      // rather than an error status. Callers cannot tell a failure from an empty range.
      logger.LogError(ex, "Failed to fetch messages by hour of day data");
      // Return all 24 hours with zero values instead of error to prevent UI crashes
      var emptyResults = new List<HourOfDayMessageData>();
      for (int hour = 0; hour < 24; hour++)
      {
        emptyResults.Add(new HourOfDayMessageData
        {
          Hour = hour,
          AverageMessagesPerSecond = 0,
          TotalMessages = 0,
          TotalProcessingTimeMs = 0,
          DataPoints = 0
        });
      }
      return Ok(emptyResults);
    }
  }
}
