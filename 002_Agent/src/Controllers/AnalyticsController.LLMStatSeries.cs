/*
 * Turns the rows of the SQLite LLMStat table into time-bucketed series that the analytics charts
 * read over HTTP GET. Every endpoint follows the same path. It settles a start and end (given or
 * defaulted from the current UTC clock), runs one or two grouped SQL queries that bucket the
 * millisecond TIMESTAMP column by UTC calendar day, clock hour, hour of day or weekday, and maps
 * each row to a response model. It then pads the series: the activity endpoint adds every empty
 * day, and the others add a zero row for the current bucket. No state is shared between calls
 * beyond the database; the two private label helpers are pure lookups.
 */
using Agent.Models.Analytics;
using Agent.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NHibernate;

namespace Agent.Controllers;

/// <summary>
/// Controller for token and usage analytics endpoints
/// </summary>
[ApiController]
[Route("api/analytics")]
[Authorize]
public partial class AnalyticsController: ControllerBase
{

#region  Methods

    /// <summary>
    /// Gets activity data for multi-year heatmap visualization showing git-style commit activity
    /// </summary>
    /// <param name="startDate">Optional start date (ISO format: yyyy-MM-dd), defaults to one year ago</param>
    /// <param name="endDate">Optional end date (ISO format: yyyy-MM-dd), defaults to today</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of activity data points with messages, tools, cost, and token information for each day</returns>
    [HttpGet("activity")]
    public async Task<ActionResult<List<ActivityDataPoint>>> GetActivityData(
        string? startDate,
        string? endDate,
        CancellationToken cancellationToken = default)
    {
        // Parse dates or use defaults
        DateTime start = string.IsNullOrEmpty(startDate)
            ? DateTime.UtcNow.AddYears(-1).Date
            : DateTime.Parse(startDate);

        // Both bounds arrive as strings. DateTime.Parse throws on text it cannot read, so a
        // malformed value ends the request with an error before any query runs. A bare
        // "2024-03-01" parses to midnight of that day. The queries compare only the yyyy-MM-dd
        // form, so any time part of a parsed value does not change which days are selected, and
        // both days are inclusive.
        DateTime end = string.IsNullOrEmpty(endDate)
            ? DateTime.UtcNow.Date
            : DateTime.Parse(endDate);

        // Query SQLite for daily activity data (messages, tools, cost, tokens)
        var data = await (await MiniAgent.GetDatabase())
                        .QueryAsync<(int Year, int Month, int Day, int Messages, int Tools, double Cost, int InputTokens, int OutputTokens, int CacheTokens)>(
                            @"SELECT
                                STRFTIME('%Y', TIMESTAMP / 1000, 'unixepoch') AS Year,
                                STRFTIME('%m', TIMESTAMP / 1000, 'unixepoch') AS Month,
                                STRFTIME('%d', TIMESTAMP / 1000, 'unixepoch') AS Day,
                                COUNT(*) AS Messages,
                                COALESCE(SUM(ToolCalls), 0) AS Tools,
                                COALESCE(SUM(Cost), 0) AS Cost,
                                COALESCE(SUM(InputTokens), 0) AS InputTokens,
                                COALESCE(SUM(OutputTokens), 0) AS OutputTokens,
                                COALESCE(SUM(CacheTokens), 0) AS CacheTokens
                            FROM LLMStat
                            WHERE DATE(TIMESTAMP / 1000, 'unixepoch') >= @start
                              AND DATE(TIMESTAMP / 1000, 'unixepoch') <= @end
                            GROUP BY Year, Month, Day
                            ORDER BY Year, Month, Day;",
                            new
                            {
                                start = start.ToString("yyyy-MM-dd"),
                                end = end.ToString("yyyy-MM-dd")
                            });

        // Query SQLite for daily chat count
        var chatData = await (await MiniAgent.GetDatabase())
                        .QueryAsync<(int Year, int Month, int Day, int Count)>(
                            @"SELECT
                                STRFTIME('%Y', TIMESTAMP / 1000, 'unixepoch') AS Year,
                                STRFTIME('%m', TIMESTAMP / 1000, 'unixepoch') AS Month,
                                STRFTIME('%d', TIMESTAMP / 1000, 'unixepoch') AS Day,
                                COUNT(DISTINCT ChatId) AS Count
                            FROM LLMStat
                            WHERE DATE(TIMESTAMP / 1000, 'unixepoch') >= @start
                              AND DATE(TIMESTAMP / 1000, 'unixepoch') <= @end
                            GROUP BY Year, Month, Day;",
                            new
                            {
                                start = start.ToString("yyyy-MM-dd"),
                                end = end.ToString("yyyy-MM-dd")
                            });

        // Create lookup for chat counts by date
        Dictionary<(int Year, int Month, int Day), (int Year, int Month, int Day, int Count)>
            chatLookup = chatData.ToDictionary(
                c => (c.Year, c.Month, c.Day));

        // Build result list
        var result = data.Select(item => new ActivityDataPoint
        {
            Date = new DateTime(item.Year, item.Month, item.Day, 0, 0, 0, DateTimeKind.Utc)
                       .ToString("yyyy-MM-dd"),
            Messages = item.Messages,
            Tools = item.Tools,
            Cost = item.Cost,
            InputTokens = item.InputTokens,
            OutputTokens = item.OutputTokens,
            CacheTokens = item.CacheTokens,
            Chats = chatLookup.GetValueOrDefault((item.Year, item.Month, item.Day)).Count
        })
                            .ToList();

        // Fill in missing dates with zero values
        DateTime currentDate = start.Date;
        // The set holds the dates already present so that the fill loop can test membership in
        // constant time. Each entry uses the same yyyy-MM-dd format as dateStr below, so the
        // string comparison lines up exactly.
        HashSet<string> existingDates = result.Select(x => x.Date).ToHashSet();

        // The loop walks every calendar day from the start to the end. For example, with start
        // 2024-01-01 and end 2024-01-03, and rows only for the 2nd, it adds zero entries for the
        // 1st and the 3rd, giving one entry per day. If start is after end, the loop body never
        // runs and only the queried days are returned.
        while (currentDate <= end)
        {
            // The date is formatted in the same pattern as the Date values built from the query,
            // so that the Contains test matches days that already have data.
            string dateStr = currentDate.ToString("yyyy-MM-dd");
            // Only days with no LLMStat rows get a zero entry, so each date appears once in the
            // final list.
            if (!existingDates.Contains(dateStr))
            {
                // Every counter is zero, so a heatmap cell for an idle day is still drawn rather
                // than left out.
                result.Add(new ActivityDataPoint
                {
                    Date = dateStr,
                    Messages = 0,
                    Tools = 0,
                    Cost = 0.0,
                    InputTokens = 0,
                    OutputTokens = 0,
                    CacheTokens = 0,
                    Chats = 0
                });
            }

            // AddDays advances by one calendar day. When the end has a time of day after midnight,
            // the end day itself still passes the <= test and is included.
            currentDate = currentDate.AddDays(1);
        }

        // Sort by date to ensure chronological order
        result.Sort((a, b) => string.Compare(a.Date, b.Date, StringComparison.Ordinal));

        // The filler rows were appended after the queried rows, so the ordinal sort on the
        // yyyy-MM-dd strings just above is what places them in order. That format sorts the same
        // way as the dates it holds.
        return Ok(result);
    }

    /// <summary>
    /// Gets total token usage by hour
    /// </summary>
    /// <param name="startDate">Optional start date</param>
    /// <param name="endDate">Optional end date</param>
    [HttpGet("tokens/last-day")]
    public async Task<ActionResult<List<HourlyTokenData>>> GetLastDayTotalTokensData(
        DateTime? startDate = null,
        DateTime? endDate = null,
        CancellationToken cancellationToken = default)
    {
        // ToUniversalTime leaves a Utc value as it is and converts a Local or Unspecified value
        // from the server's local zone. Without a value, the start is today's UTC midnight.
        DateTime start = startDate?.ToUniversalTime()
                         ?? new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, DateTime.UtcNow.Day, 0, 0, 0, DateTimeKind.Utc);
        // The default end is 23:59:59 UTC today. Combined with the default start, this covers the
        // whole current UTC day.
        DateTime end = endDate?.ToUniversalTime()
                       ?? new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, DateTime.UtcNow.Day, 23, 59, 59, DateTimeKind.Utc);

        // TIMESTAMP is compared in Unix milliseconds, inclusive at both ends. Rows are then
        // grouped by UTC year, month, day and hour, so a range spanning two days keeps 10:00 on
        // each day in separate buckets rather than merging them.
        var data = await (await MiniAgent.GetDatabase())
                        .QueryAsync<(int Year, int Month, int Day, int Hour, long CacheTokens, long InputTokens,
                            long OutputTokens)>(
                            @"SELECT STRFTIME('%Y', TIMESTAMP / 1000, 'unixepoch') AS Year,
                               STRFTIME('%m', TIMESTAMP / 1000, 'unixepoch') AS Month,
                               STRFTIME('%d', TIMESTAMP / 1000, 'unixepoch') AS Day,
                               STRFTIME('%H', TIMESTAMP / 1000, 'unixepoch') AS Hour,
                               COALESCE(SUM(CacheTokens), 0)  AS CacheTokens,
                               COALESCE(SUM(InputTokens), 0)  AS InputTokens,
                               COALESCE(SUM(OutputTokens), 0) AS OutputTokens
                        FROM LLMStat
                        WHERE TIMESTAMP >= @start
                          AND TIMESTAMP <= @end
                        GROUP BY Year, Month, Day, Hour
                        ORDER BY Year, Month, Day, Hour;",
                            new
                            {
                                start = new DateTimeOffset(start).ToUnixTimeMilliseconds(),
                                end = new DateTimeOffset(end).ToUnixTimeMilliseconds()
                            });

        // Each grouped row becomes one point at the top of its UTC hour, with the three token sums
        // carried over as they are. The rows keep the chronological order that the SQL ORDER BY
        // gives them.
        var result = data.Select(g => new TotalTokensByGranularityData
        {
            Hour = new DateTime(g.Year, g.Month, g.Day, g.Hour, 0, 0, DateTimeKind.Utc),
            CacheTokens = g.CacheTokens,
            InputTokens = g.InputTokens,
            OutputTokens = g.OutputTokens
        }).ToList();

        // Get current hour
        DateTime currentHour = new(DateTime.UtcNow.Year, DateTime.UtcNow.Month, DateTime.UtcNow.Day, DateTime.UtcNow.Hour, 0, 0);
        // The match compares the date and hour fields one by one, so the Kind of the two DateTime
        // values does not affect whether the current hour is found. For example, at 14:37 UTC,
        // currentHour is 14:00 and matches a row bucketed at 14:00 today.
        TotalTokensByGranularityData? last = result.FirstOrDefault(d => d.Hour.Year == currentHour.Year &&
                                                                        d.Hour.Month == currentHour.Month &&
                                                                        d.Hour.Day == currentHour.Day &&
                                                                        d.Hour.Hour == currentHour.Hour);

        // When nothing has been logged yet in the current hour, a zero row is appended. The chart
        // then always shows the present hour, even right after it begins.
        if (last == null)
        {
            // The placeholder is appended after the ordered rows, so it lands at the end of the
            // list. With the default range, no later hour exists to follow it.
            result.Add(new TotalTokensByGranularityData
            {
                Hour = currentHour,
                CacheTokens = 0,
                InputTokens = 0,
                OutputTokens = 0
            });
        }

        // The list holds one entry per hour that has data in the range, plus the current-hour
        // entry when it had none. Other empty hours are not filled in.
        return Ok(result);
    }

    /// <summary>
    /// Gets total token usage by day
    /// </summary>
    /// <param name="startDate">Optional start date</param>
    /// <param name="endDate">Optional end date</param>
    [HttpGet("tokens/last-week")]
    public async Task<ActionResult<List<HourlyTokenData>>> GetLastWeekTotalTokensData(
        DateTime? startDate = null,
        DateTime? endDate = null,
        CancellationToken cancellationToken = default)
    {
        // The default start is UTC midnight seven days before today. For example, if today is the
        // 10th, the range begins on the 3rd at 00:00, so the series spans eight calendar days
        // counting today.
        DateTime start = startDate?.ToUniversalTime() ?? new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, DateTime.UtcNow.Day, 0, 0, 0, DateTimeKind.Utc).AddDays(-7);
        // The default end is 23:59:59 UTC today, so the whole current day is included in the last
        // daily bucket.
        DateTime end = endDate?.ToUniversalTime() ?? new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, DateTime.UtcNow.Day, 23, 59, 59, DateTimeKind.Utc);

        // The query matches the hourly one but groups only by UTC year, month and day. Each row
        // therefore sums a full calendar day of tokens.
        var data = await (await MiniAgent.GetDatabase())
                        .QueryAsync<(int Year, int Month, int Day, long CacheTokens, long InputTokens,
                            long OutputTokens)>(
                            @"SELECT STRFTIME('%Y', TIMESTAMP / 1000, 'unixepoch') AS Year,
                               STRFTIME('%m', TIMESTAMP / 1000, 'unixepoch') AS Month,
                               STRFTIME('%d', TIMESTAMP / 1000, 'unixepoch') AS Day,
                               COALESCE(SUM(CacheTokens), 0)  AS CacheTokens,
                               COALESCE(SUM(InputTokens), 0)  AS InputTokens,
                               COALESCE(SUM(OutputTokens), 0) AS OutputTokens
                        FROM LLMStat
                        WHERE TIMESTAMP >= @start
                          AND TIMESTAMP <= @end
                        GROUP BY Year, Month, Day
                        ORDER BY Year, Month, Day;",
                            new
                            {
                                start = new DateTimeOffset(start).ToUnixTimeMilliseconds(),
                                end = new DateTimeOffset(end).ToUnixTimeMilliseconds()
                            });

        // The day bucket is stored in the Hour property at midnight UTC, so clients read daily and
        // hourly series through the same field.
        var result = data.Select(g => new TotalTokensByGranularityData
        {
            Hour = new DateTime(g.Year, g.Month, g.Day, 0, 0, 0, DateTimeKind.Utc),
            CacheTokens = g.CacheTokens,
            InputTokens = g.InputTokens,
            OutputTokens = g.OutputTokens
        }).ToList();

        // Today's date at midnight is used only for its date parts in the lookup below. The hour
        // and minutes play no part in the match.
        DateTime currentDay = new(DateTime.UtcNow.Year, DateTime.UtcNow.Month, DateTime.UtcNow.Day, 0, 0, 0);
        // Only the year, month and day are compared, which matches how the rows were bucketed by
        // the query.
        TotalTokensByGranularityData? last = result.FirstOrDefault(d => d.Hour.Year == currentDay.Year &&
                                                                        d.Hour.Month == currentDay.Month &&
                                                                        d.Hour.Day == currentDay.Day);

        // A zero row for today is appended when nothing has been logged yet today. The weekly
        // series therefore always ends on the current day.
        if (last == null)
        {
            // Because it is appended after the query's ordered rows, today's placeholder sits last
            // in the list.
            result.Add(new TotalTokensByGranularityData
            {
                Hour = currentDay,
                CacheTokens = 0,
                InputTokens = 0,
                OutputTokens = 0
            });
        }

        // The list has one entry per day with data in the range, plus today's entry when it had
        // none. Days in between with no rows are not padded.
        return Ok(result);
    }

    /// <summary>
    /// Gets token speed data by hour
    /// </summary>
    /// <param name="startDate">Filter data start</param>
    /// <param name="endDate">Filter data end</param>
    [HttpGet("tokens/speed/last-day")]
    public async Task<ActionResult<List<HourlyTokenData>>> GetLastDayTokenSpeedData(
        DateTime? startDate = null,
        DateTime? endDate = null,
        CancellationToken cancellationToken = default)
    {
        // The range is resolved as in the hourly token endpoint: today's UTC hours from midnight
        // unless the caller gives a start. A supplied value is converted with ToUniversalTime
        // first.
        DateTime start = startDate?.ToUniversalTime() ?? new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, DateTime.UtcNow.Day, 0, 0, 0);
        // The default end, 23:59:59 of the current UTC day, closes the range at the end of today.
        DateTime end = endDate?.ToUniversalTime() ?? new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, DateTime.UtcNow.Day, 23, 59, 59);

        // Each hour bucket carries the summed output tokens, the summed ProcessingTimeMs and the
        // row count. From these, a client can derive a rate, for example 6,000 output tokens over
        // 12,000 ms is 500 tokens per second.
        var data = await (await MiniAgent.GetDatabase())
                        .QueryAsync<(int Year, int Month, int Day, int Hour, long TotalOutputTokens,
                            long TotalProcessingTimeMs, int MessageCount)>(
                            @"SELECT STRFTIME('%Y', TIMESTAMP / 1000, 'unixepoch') AS Year,
                                    STRFTIME('%m', TIMESTAMP / 1000, 'unixepoch') AS Month,
                                    STRFTIME('%d', TIMESTAMP / 1000, 'unixepoch') AS Day,
                                    STRFTIME('%H', TIMESTAMP / 1000, 'unixepoch') AS Hour,
                                    COALESCE(SUM(OutputTokens), 0) AS TotalOutputTokens,
                                    COALESCE(SUM(ProcessingTimeMs), 0) AS TotalProcessingTimeMs,
                                    COUNT(*) AS MessageCount
                             FROM LLMStat
                             WHERE TIMESTAMP >= @start
                               AND TIMESTAMP <= @end
                             GROUP BY Year, Month, Day, Hour
                             ORDER BY Year, Month, Day, Hour;",
                            new
                            {
                                start = new DateTimeOffset(start).ToUnixTimeMilliseconds(),
                                end = new DateTimeOffset(end).ToUnixTimeMilliseconds()
                            });

        // Both TotalTokens and TotalOutputTokens receive the output-token sum. Input and cache
        // tokens are not part of this series.
        var result = data.Select(g => new HourlyTokenData
        {
            Hour = new DateTime(g.Year, g.Month, g.Day, g.Hour, 0, 0, DateTimeKind.Utc),
            TotalTokens = g.TotalOutputTokens,
            TotalOutputTokens = g.TotalOutputTokens,
            TotalProcessingTimeMs = g.TotalProcessingTimeMs,
            MessageCount = g.MessageCount
        }).ToList();

        // The current hour is truncated to :00 so that it can be compared field by field with the
        // bucket starts produced by the query.
        DateTime currentHour = new(DateTime.UtcNow.Year, DateTime.UtcNow.Month, DateTime.UtcNow.Day, DateTime.UtcNow.Hour, 0, 0);
        // The bucket for the current hour is located by its date and hour fields, the same way as
        // in the hourly token endpoint.
        HourlyTokenData? last = result.FirstOrDefault(d => d.Hour.Year == currentHour.Year &&
                                                           d.Hour.Month == currentHour.Month &&
                                                           d.Hour.Day == currentHour.Day &&
                                                           d.Hour.Hour == currentHour.Hour);

        // When the current hour has no rows yet, a zero entry is added so that the speed chart
        // still reaches the present hour.
        if (last == null)
        {
            // All sums and the count are zero. A client that divides tokens by time for this entry
            // must therefore handle a zero divisor.
            result.Add(new HourlyTokenData
            {
                Hour = currentHour,
                TotalTokens = 0,
                TotalOutputTokens = 0,
                TotalProcessingTimeMs = 0,
                MessageCount = 0
            });
        }

        // The result holds the hourly buckets that have data, followed by the current-hour
        // placeholder when it was needed.
        return Ok(result);
    }

    /// <summary>
    /// Gets token speed data by day
    /// </summary>
    /// <param name="startDate">Filter data start</param>
    /// <param name="endDate">Filter data end</param>
    [HttpGet("tokens/speed/last-week")]
    public async Task<ActionResult<List<HourlyTokenData>>> GetLastWeekTokenSpeedData(
        DateTime? startDate = null,
        DateTime? endDate = null,
        CancellationToken cancellationToken = default)
    {
        // The default range starts at midnight seven days before today, the same eight-day window
        // as the weekly token endpoint.
        DateTime start = startDate?.ToUniversalTime() ?? new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, DateTime.UtcNow.Day, 0, 0, 0).AddDays(-7);
        // The default end is 23:59:59 of the current UTC day.
        DateTime end = endDate?.ToUniversalTime() ?? new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, DateTime.UtcNow.Day, 23, 59, 59);

        // The query is the daily version of the hourly speed query. Each row sums one UTC calendar
        // day's output tokens and processing time and counts that day's rows.
        var data = await (await MiniAgent.GetDatabase())
                        .QueryAsync<(int Year, int Month, int Day, long TotalOutputTokens,
                            long TotalProcessingTimeMs, int MessageCount)>(
                            @"SELECT STRFTIME('%Y', TIMESTAMP / 1000, 'unixepoch') AS Year,
                                   STRFTIME('%m', TIMESTAMP / 1000, 'unixepoch') AS Month,
                                   STRFTIME('%d', TIMESTAMP / 1000, 'unixepoch') AS Day,
                                   COALESCE(SUM(OutputTokens), 0) AS TotalOutputTokens,
                                   COALESCE(SUM(ProcessingTimeMs), 0) AS TotalProcessingTimeMs,
                                   COUNT(*) AS MessageCount
                             FROM LLMStat
                             WHERE TIMESTAMP >= @start
                               AND TIMESTAMP <= @end
                             GROUP BY Year, Month, Day
                             ORDER BY Year, Month, Day;",
                            new
                            {
                                start = new DateTimeOffset(start).ToUnixTimeMilliseconds(),
                                end = new DateTimeOffset(end).ToUnixTimeMilliseconds()
                            });

        // Each day maps to a point at midnight UTC in the Hour property. As in the hourly speed
        // series, TotalTokens repeats the output-token sum.
        var result = data.Select(g => new HourlyTokenData
        {
            Hour = new DateTime(g.Year, g.Month, g.Day, 0, 0, 0, DateTimeKind.Utc),
            TotalTokens = g.TotalOutputTokens,
            TotalOutputTokens = g.TotalOutputTokens,
            TotalProcessingTimeMs = g.TotalProcessingTimeMs,
            MessageCount = g.MessageCount
        }).ToList();

        // Today's date is used only for its year, month and day in the lookup below.
        DateTime currentDay = new(DateTime.UtcNow.Year, DateTime.UtcNow.Month, DateTime.UtcNow.Day, 0, 0, 0);
        // The row for today is found by comparing only the date fields, in line with the day-level
        // grouping of the query.
        HourlyTokenData? last = result.FirstOrDefault(d => d.Hour.Year == currentDay.Year &&
                                                           d.Hour.Month == currentDay.Month &&
                                                           d.Hour.Day == currentDay.Day);

        // When today has no rows, a zero entry is appended so that the weekly speed series always
        // includes the current day.
        if (last == null)
        {
            // This zero entry sits after the ordered query rows, as the last item in the list.
            result.Add(new HourlyTokenData
            {
                Hour = currentDay,
                TotalTokens = 0,
                TotalOutputTokens = 0,
                TotalProcessingTimeMs = 0,
                MessageCount = 0
            });
        }

        // Only days with data, plus today, appear in the list. Gaps between them are left as they
        // are.
        return Ok(result);
    }

    /// <summary>
    /// Gets messages by hour for the current day
    /// </summary>
    /// <param name="startDate">Filter data start</param>
    /// <param name="endDate">Filter data end</param>
    [HttpGet("messages/last-day")]
    public async Task<ActionResult<List<HourlyMessageData>>> GetLastDayMessagesData(
        DateTime? startDate = null,
        DateTime? endDate = null,
        CancellationToken cancellationToken = default)
    {
        // Without a start, the range begins at today's UTC midnight. A supplied value is converted
        // to UTC first.
        DateTime start = startDate?.ToUniversalTime() ?? new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, DateTime.UtcNow.Day, 0, 0, 0, DateTimeKind.Utc);
        // The default end is 23:59:59 UTC today, so the default range covers the current UTC day.
        DateTime end = endDate?.ToUniversalTime() ?? new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, DateTime.UtcNow.Day, 23, 59, 59, DateTimeKind.Utc);

        // TotalMessages and MessageCount are both COUNT(*), so they hold the same number of rows
        // for each hour. Processing time is summed alongside them.
        var data = await (await MiniAgent.GetDatabase())
                        .QueryAsync<(int Year, int Month, int Day, int Hour, long TotalMessages, long
                            TotalProcessingTimeMs,
                            int MessageCount)>(
                            @"SELECT STRFTIME('%Y', TIMESTAMP / 1000, 'unixepoch') AS Year,
                                   STRFTIME('%m', TIMESTAMP / 1000, 'unixepoch') AS Month,
                                   STRFTIME('%d', TIMESTAMP / 1000, 'unixepoch') AS Day,
                                   STRFTIME('%H', TIMESTAMP / 1000, 'unixepoch') AS Hour,
                                   COUNT(*) AS TotalMessages,
                                   COALESCE(SUM(ProcessingTimeMs), 0) AS TotalProcessingTimeMs,
                                   COUNT(*) AS MessageCount
                            FROM LLMStat
                            WHERE TIMESTAMP >= @start
                              AND TIMESTAMP <= @end
                            GROUP BY Year, Month, Day, Hour
                            ORDER BY Year, Month, Day, Hour;",
                            new
                            {
                                start = new DateTimeOffset(start).ToUnixTimeMilliseconds(),
                                end = new DateTimeOffset(end).ToUnixTimeMilliseconds()
                            });

        // Each hour bucket maps to one point at the top of its UTC hour, with the counts and
        // summed time copied over.
        var result = data.Select(g => new HourlyMessageData
        {
            Hour = new DateTime(g.Year, g.Month, g.Day, g.Hour, 0, 0, DateTimeKind.Utc),
            TotalMessages = g.TotalMessages,
            TotalProcessingTimeMs = g.TotalProcessingTimeMs,
            MessageCount = g.MessageCount
        }).ToList();

        // The current hour is truncated to :00 to line up with the hour bucket starts produced by
        // the query.
        DateTime currentHour = new(DateTime.UtcNow.Year, DateTime.UtcNow.Month, DateTime.UtcNow.Day, DateTime.UtcNow.Hour, 0, 0);
        // The match compares the date and hour fields of each bucket against the current hour.
        HourlyMessageData? last = result.FirstOrDefault(d => d.Hour.Year == currentHour.Year &&
                                                             d.Hour.Month == currentHour.Month &&
                                                             d.Hour.Day == currentHour.Day &&
                                                             d.Hour.Hour == currentHour.Hour);

        // A zero row is added for the current hour when it has no messages yet, so the chart
        // always ends at the present hour.
        if (last == null)
        {
            // Both counts and the time are zero, and the entry is appended after the ordered rows.
            result.Add(new HourlyMessageData
            {
                Hour = currentHour,
                TotalMessages = 0,
                TotalProcessingTimeMs = 0,
                MessageCount = 0
            });
        }

        // The list holds the hours that have messages in the range, plus the current hour when it
        // had none.
        return Ok(result);
    }

    /// <summary>
    /// Gets messages by day for the last week
    /// </summary>
    /// <param name="startDate">Filter data start</param>
    /// <param name="endDate">Filter data end</param>
    [HttpGet("messages/last-week")]
    public async Task<ActionResult<List<HourlyMessageData>>> GetLastWeekMessagesData(
        DateTime? startDate = null,
        DateTime? endDate = null,
        CancellationToken cancellationToken = default)
    {
        // The default start is midnight seven days before today, the same eight-day window used by
        // the other weekly endpoints.
        DateTime start = startDate?.ToUniversalTime() ?? new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, DateTime.UtcNow.Day, 0, 0, 0).AddDays(-7);
        // The default end is 23:59:59 of the current UTC day.
        DateTime end = endDate?.ToUniversalTime() ?? new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, DateTime.UtcNow.Day, 23, 59, 59);

        // Rows are grouped per UTC calendar day. For each day, the query counts the rows twice, as
        // TotalMessages and MessageCount, and sums their processing time.
        var data = await (await MiniAgent.GetDatabase())
                        .QueryAsync<(int Year, int Month, int Day, long TotalMessages, long TotalProcessingTimeMs,
                            int MessageCount)>(
                            @"SELECT STRFTIME('%Y', TIMESTAMP / 1000, 'unixepoch') AS Year,
                                   STRFTIME('%m', TIMESTAMP / 1000, 'unixepoch') AS Month,
                                   STRFTIME('%d', TIMESTAMP / 1000, 'unixepoch') AS Day,
                                   COUNT(*) AS TotalMessages,
                                   COALESCE(SUM(ProcessingTimeMs), 0) AS TotalProcessingTimeMs,
                                   COUNT(*) AS MessageCount
                            FROM LLMStat
                            WHERE TIMESTAMP >= @start
                              AND TIMESTAMP <= @end
                            GROUP BY Year, Month, Day
                            ORDER BY Year, Month, Day;",
                            new
                            {
                                start = new DateTimeOffset(start).ToUnixTimeMilliseconds(),
                                end = new DateTimeOffset(end).ToUnixTimeMilliseconds()
                            });

        // Each day is represented at midnight UTC in the Hour property, matching the other daily
        // series.
        var result = data.Select(g => new HourlyMessageData
        {
            Hour = new DateTime(g.Year, g.Month, g.Day, 0, 0, 0, DateTimeKind.Utc),
            TotalMessages = g.TotalMessages,
            TotalProcessingTimeMs = g.TotalProcessingTimeMs,
            MessageCount = g.MessageCount
        }).ToList();

        // Today's date is used only through its year, month and day when looking for today's row.
        DateTime currentDay = new(DateTime.UtcNow.Year, DateTime.UtcNow.Month, DateTime.UtcNow.Day, 0, 0, 0);
        // Today's row is found by its date fields alone.
        HourlyMessageData? last = result.FirstOrDefault(d => d.Hour.Year == currentDay.Year &&
                                                             d.Hour.Month == currentDay.Month &&
                                                             d.Hour.Day == currentDay.Day);

        // A zero entry for today is appended when no message has been logged yet today.
        if (last == null)
        {
            // The placeholder goes after the query's ordered rows, so today is last in the list.
            result.Add(new HourlyMessageData
            {
                Hour = currentDay,
                TotalMessages = 0,
                TotalProcessingTimeMs = 0,
                MessageCount = 0
            });
        }

        // Days with no messages between the first row and today are not padded.
        return Ok(result);
    }

    /// <summary>
    /// Gets token usage by hour of day between the specified dates
    /// </summary>
    /// <param name="startDate">Filter data start</param>
    /// <param name="endDate">Filter data end</param>
    /// <param name="cancellationToken"></param>
    /// <returns>List of hourly token data</returns>
    [HttpGet("tokens/avg-hours")]
    public async Task<ActionResult<List<HourOfDayTokenData>>> GetAvgHoursTotalTokensData(
        DateTime? startDate = null,
        DateTime? endDate = null,
        CancellationToken cancellationToken = default)
    {
        // Unlike the series endpoints, a supplied start is used without ToUniversalTime. Without
        // one, the window is the 24 hours before now rather than a calendar day.
        DateTime start = startDate ?? DateTime.UtcNow.AddDays(-1);
        // The default end is the current instant, so the default window is a rolling one ending
        // now.
        DateTime end = endDate ?? DateTime.UtcNow;

        // The query groups by hour of day only, so rows from different dates that fall in the same
        // UTC hour are combined. For example, 14:xx on Monday and 14:xx on Tuesday both go into
        // Hour 14. The sums are returned without dividing by the number of days.
        var data = await (await MiniAgent.GetDatabase())
                        .QueryAsync<(int Hour, long CacheTokens, long InputTokens, long OutputTokens)>(
                            @"SELECT 
                strftime('%H', TIMESTAMP / 1000, 'unixepoch') as Hour,
                COALESCE(SUM(CacheTokens), 0) as CacheTokens,
                COALESCE(SUM(InputTokens), 0) as InputTokens,
                COALESCE(SUM(OutputTokens), 0) as OutputTokens
                FROM LLMStat
                WHERE TIMESTAMP >= @start AND TIMESTAMP <= @end
                GROUP BY strftime('%H', TIMESTAMP / 1000, 'unixepoch')
                ORDER BY Hour",
                            new
                            {
                                start = new DateTimeOffset(start).ToUnixTimeMilliseconds(),
                                end = new DateTimeOffset(end).ToUnixTimeMilliseconds()
                            });

        // Each row gets a 12-hour clock label from GetStringHour, next to the numeric hour from 0
        // to 23. For example, hour 14 becomes "2 PM".
        var result = data.Select(g => new HourOfDayTokenData
        {
            HourDescription = GetStringHour(g.Hour),
            Hour = g.Hour,
            CacheTokens = g.CacheTokens,
            InputTokens = g.InputTokens,
            OutputTokens = g.OutputTokens
        }).ToList();

        // The current UTC hour of day, from 0 to 23, is compared directly with the numeric Hour of
        // each row.
        int currentHour = DateTime.UtcNow.Hour;
        // Buckets here are hours of the day, not dated hours, so only the hour number is compared.
        HourOfDayTokenData? last = result.FirstOrDefault(h => h.Hour == currentHour);
        // When the current hour of day has no rows in the window, a zero entry is added so that
        // the chart shows it.
        if (last == null)
        {
            // The placeholder is labelled the same way as the queried rows. It is appended after
            // them, so it can sit out of hour order.
            result.Add(new HourOfDayTokenData
            {
                HourDescription = GetStringHour(currentHour),
                Hour = currentHour,
                CacheTokens = 0,
                InputTokens = 0,
                OutputTokens = 0
            });
        }

        // The list holds at most 24 entries, one per hour of day that had rows, plus the current
        // hour when it had none.
        return Ok(result);
    }

    /// <summary>
    /// Gets token usage by day of week between the specified dates
    /// </summary>
    /// <param name="startDate">Filter data start</param>
    /// <param name="endDate">Filter data end</param>
    /// <param name="cancellationToken"></param>
    /// <returns>List of daily token data</returns>
    [HttpGet("tokens/avg-days")]
    public async Task<ActionResult<List<DayOfWeekTokenData>>> GetAvgDaysTotalTokensData(
        DateTime? startDate = null,
        DateTime? endDate = null,
        CancellationToken cancellationToken = default)
    {
        // The default window is the seven days before now. As in the hour-of-day endpoint, a
        // supplied start is used without conversion to UTC.
        DateTime start = startDate ?? DateTime.UtcNow.AddDays(-7);
        // The default end is the current instant.
        DateTime end = endDate ?? DateTime.UtcNow;

        // strftime('%w') gives the UTC weekday from 0 for Sunday to 6 for Saturday. Every row with
        // the same weekday is combined, whatever its date, and the query also counts the rows per
        // weekday.
        var data = await (await MiniAgent.GetDatabase())
                        .QueryAsync<(int Day, long CacheTokens, long InputTokens, long OutputTokens, long TotalProcessingTimeMs, int TotalMessages)>(
                            @"SELECT 
                strftime('%w', TIMESTAMP / 1000, 'unixepoch') as Day,
                COALESCE(SUM(CacheTokens), 0) as CacheTokens,
                COALESCE(SUM(InputTokens), 0) as InputTokens,
                COALESCE(SUM(OutputTokens), 0) as OutputTokens,
                COALESCE(SUM(ProcessingTimeMs), ProcessingTimeMs) as TotalProcessingTimeMs,
                COUNT(*) as TotalMessages
                FROM LLMStat
                WHERE TIMESTAMP >= @start AND TIMESTAMP <= @end
                GROUP BY strftime('%w', TIMESTAMP / 1000, 'unixepoch')
                ORDER BY Day",
                            new
                            {
                                start = new DateTimeOffset(start).ToUnixTimeMilliseconds(),
                                end = new DateTimeOffset(end).ToUnixTimeMilliseconds()
                            });

        // The weekday is renumbered so that Monday is 1 and Sunday is 7, while the label is still
        // looked up on the 0-to-6 scale. For example, a %w of 0 gives DayOfWeek 7 and the label
        // "Sunday".
        var result = data.Select(g => new DayOfWeekTokenData
        {
            Day = GetStringDayOfWeek(g.Day == 7 ? 0 : g.Day),
            DayOfWeek = g.Day == 0 ? 7 : g.Day,
            CacheTokens = g.CacheTokens,
            InputTokens = g.InputTokens,
            OutputTokens = g.OutputTokens,
            TotalProcessingTimeMs = g.TotalProcessingTimeMs,
            MessagesCount = g.TotalMessages
        }).ToList();

        // System.DayOfWeek also numbers Sunday as 0, so today's weekday starts on the same scale
        // as the %w column.
        int day = (int)DateTime.UtcNow.DayOfWeek;
        // Sunday is moved to 7 so that today compares against the same Monday-1-to-Sunday-7
        // numbering that the rows were given.
        if (day == 0) day = 7;
        // The lookup goes by the renumbered weekday, so today's row is found whichever scale the
        // query used.
        DayOfWeekTokenData? last = result.FirstOrDefault(d => d.DayOfWeek == day);
        // When today's weekday has no rows in the window, a zero entry is added so that today
        // still appears on the chart.
        if (last == null)
        {
            // The label turns 7 back into 0 before the lookup, so a Sunday placeholder reads
            // "Sunday" like the queried rows.
            result.Add(new DayOfWeekTokenData
            {
                Day = GetStringDayOfWeek(day == 7 ? 0 : day),
                DayOfWeek = day,
                CacheTokens = 0,
                InputTokens = 0,
                OutputTokens = 0,
                TotalProcessingTimeMs = 0,
                MessagesCount = 0
            });
        }

        // The sort runs after the placeholder is added. The list therefore always runs Monday
        // through Sunday, with any placeholder in its weekday position.
        result = result.OrderBy(d => d.DayOfWeek == 0 ? 7 : d.DayOfWeek).ToList();

        // The list holds at most seven entries, one per weekday with rows, plus today when it had
        // none.
        return Ok(result);
    }


    /// <summary>
    /// Gets the total number of messages by hour of day between the specified dates.
    /// </summary>
    /// <param name="startDate">Filter start date (optional).</param>
    /// <param name="endDate">Filter end date (optional).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>List of hourly message data.</returns>
    [HttpGet("messages/avg-hours")]
    public async Task<ActionResult<List<HourOfDayMessageData>>> GetAvgHoursTotalMessagesData(
        DateTime? startDate = null,
        DateTime? endDate = null,
        CancellationToken cancellationToken = default)
    {
        // The default window is the 24 hours before now. A supplied start is passed on as it is.
        DateTime start = startDate ?? DateTime.UtcNow.AddDays(-1);
        // The default end is the current instant.
        DateTime end = endDate ?? DateTime.UtcNow;

        // The query buckets every row in the window by UTC hour of day. TotalMessages and
        // MessageCount are both COUNT(*), so they carry the same figure.
        var data = await (await MiniAgent.GetDatabase())
                        .QueryAsync<(int Hour, int TotalMessages, long TotalProcessingTimeMs, int MessageCount)>(
                            @"SELECT
                strftime('%H', TIMESTAMP / 1000, 'unixepoch') as Hour,
                COUNT(*) as TotalMessages,
                COALESCE(SUM(ProcessingTimeMs), 0) AS TotalProcessingTimeMs,
                COUNT(*) AS MessageCount
                FROM LLMStat
                WHERE TIMESTAMP >= @start AND TIMESTAMP <= @end
                GROUP BY strftime('%H', TIMESTAMP / 1000, 'unixepoch')
                ORDER BY Hour",
                            new
                            {
                                start = new DateTimeOffset(start).ToUnixTimeMilliseconds(),
                                end = new DateTimeOffset(end).ToUnixTimeMilliseconds()
                            });

        // Each row gets its 12-hour label and numeric hour, and the counts and summed processing
        // time are copied over.
        var result = data.Select(g => new HourOfDayMessageData
        {
            HourDescription = GetStringHour(g.Hour),
            Hour = g.Hour,
            TotalMessages = g.TotalMessages,
            TotalProcessingTimeMs = g.TotalProcessingTimeMs,
            MessageCount = g.MessageCount
        }).ToList();

        // The current UTC hour of day is used to check whether that bucket already exists.
        int currentHour = DateTime.UtcNow.Hour;
        // Only the hour number is compared, because the buckets here merge all dates.
        HourOfDayMessageData? last = result.FirstOrDefault(h => h.Hour == currentHour);
        // A zero entry for the current hour of day is added when the window has no rows in that
        // hour.
        if (last == null)
        {
            // The placeholder is appended after the ordered rows, so it need not fall in hour
            // order.
            result.Add(new HourOfDayMessageData
            {
                HourDescription = GetStringHour(currentHour),
                Hour = currentHour,
                TotalMessages = 0,
                TotalProcessingTimeMs = 0,
                MessageCount = 0
            });
        }

        // The list holds one entry per hour of day with rows, plus the current hour when it had
        // none.
        return Ok(result);
    }

    /// <summary>
    /// Gets the total number of messages by day of week between the specified dates.
    /// </summary>
    /// <param name="startDate">Filter start date (optional).</param>
    /// <param name="endDate">Filter end date (optional).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>List of daily message data.</returns>
    [HttpGet("messages/avg-days")]
    public async Task<ActionResult<List<DayOfWeekMessageData>>> GetAvgDaysTotalMessagesData(
        DateTime? startDate = null,
        DateTime? endDate = null,
        CancellationToken cancellationToken = default)
    {
        // The default window is the seven days before now. A supplied start is not converted to
        // UTC here.
        DateTime start = startDate ?? DateTime.UtcNow.AddDays(-7);
        // The default end is the current instant.
        DateTime end = endDate ?? DateTime.UtcNow;

        // The query groups by the %w weekday, from 0 for Sunday to 6, and counts the rows for each
        // weekday in two columns.
        var data = await (await MiniAgent.GetDatabase())
                        .QueryAsync<(int Day, int TotalMessages, long TotalProcessingTimeMs, int MessageCount)>(
                            @"SELECT
                strftime('%w', TIMESTAMP / 1000, 'unixepoch') as Day,
                COUNT(*) as TotalMessages,
                COALESCE(SUM(ProcessingTimeMs), ProcessingTimeMs) AS TotalProcessingTimeMs,
                COUNT(*) AS MessageCount
                FROM LLMStat
                WHERE TIMESTAMP >= @start AND TIMESTAMP <= @end
                GROUP BY strftime('%w', TIMESTAMP / 1000, 'unixepoch')
                ORDER BY Day",
                            new
                            {
                                start = new DateTimeOffset(start).ToUnixTimeMilliseconds(),
                                end = new DateTimeOffset(end).ToUnixTimeMilliseconds()
                            });

        // The grouping key renumbers Sunday from 0 to 7. Because the query already returns one row
        // per weekday, each group holds a single row, so DataPoints is 1. The rate is messages per
        // second over the summed processing time. For example, 30 messages over 60,000 ms gives 30
        // × 1000 / 60000 = 0.5. A zero time sum returns 0 instead of the infinity or NaN that
        // double division would give.
        var result = data.GroupBy(g => g.Day == 0 ? 7 : g.Day)
                        .Select(g => new DayOfWeekMessageData
                        {
                            Day = GetStringDayOfWeek(g.Key == 7 ? 0 : g.Key),
                            DayOfWeek = g.Key,
                            TotalMessages =
                                g.Sum(c => c.MessageCount > 0 ? c.MessageCount : 0),
                            TotalProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs),
                            DataPoints = g.Count(),
                            AverageMessagesPerSecond = g.Sum(c => c.TotalProcessingTimeMs) > 0
                                ? g.Sum(c => c.MessageCount > 0 ? c.MessageCount : 0) * 1000.0 / g.Sum(c => c.TotalProcessingTimeMs)
                                : 0
                        })
                        .OrderBy(d => d.DayOfWeek == 0 ? 7 : d.DayOfWeek)
                        .ToList();

        // Today's weekday comes from System.DayOfWeek, on the same 0-for-Sunday scale as %w.
        int day = (int)DateTime.UtcNow.DayOfWeek;
        // Sunday is moved to 7 to match the keys used when grouping.
        if (day == 0) day = 7;
        // Today's entry is looked up on the Monday-1-to-Sunday-7 numbering.
        DayOfWeekMessageData? last = result.FirstOrDefault(d => d.DayOfWeek == day);
        // When today's weekday has no rows in the window, a zero entry is added so that today
        // still appears.
        if (last == null)
        {
            // This placeholder fills Day the same way as the rows built from the query. The
            // placeholder is added after the OrderBy, so it sits at the end of the list rather
            // than in weekday order.
            result.Add(new DayOfWeekMessageData
            {
                Day = GetStringDayOfWeek(day == 7 ? 0 : day),
                DayOfWeek = day,
                TotalMessages = 0,
                TotalProcessingTimeMs = 0,
                DataPoints = 0,
                AverageMessagesPerSecond = 0
            });
        }

        // The weekday rows come back in Monday-to-Sunday order, possibly followed by the
        // placeholder for today.
        return Ok(result);
    }

    /// <summary>
    /// The helper maps an hour of day from 0 to 23 to a 12-hour clock label. Hour 0 is "12 AM" and
    /// hour 12 is "12 PM".
    /// </summary>
    private static string GetStringHour(int hour)
    {
        // Any value outside 0 to 23 falls to the default arm and yields the number followed by "
        // ?". For example, 24 gives "24 ?".
        return hour switch
        {
            0 => "12 AM",
            1 => "1 AM",
            2 => "2 AM",
            3 => "3 AM",
            4 => "4 AM",
            5 => "5 AM",
            6 => "6 AM",
            7 => "7 AM",
            8 => "8 AM",
            9 => "9 AM",
            10 => "10 AM",
            11 => "11 AM",
            12 => "12 PM",
            13 => "1 PM",
            14 => "2 PM",
            15 => "3 PM",
            16 => "4 PM",
            17 => "5 PM",
            18 => "6 PM",
            19 => "7 PM",
            20 => "8 PM",
            21 => "9 PM",
            22 => "10 PM",
            23 => "11 PM",
            _ => hour + " ?"
        };
    }

    /// <summary>
    /// The helper maps the 0-to-6 weekday scale, with 0 for Sunday, to an English name. This is the
    /// scale used by strftime('%w') and System.DayOfWeek.
    /// </summary>
    private static string GetStringDayOfWeek(int day)
    {
        // Callers turn the internal value 7 back into 0 before calling. Any other value outside 0
        // to 6 yields "?".
        return day switch
        {
            0 => "Sunday",
            1 => "Monday",
            2 => "Tuesday",
            3 => "Wednesday",
            4 => "Thursday",
            5 => "Friday",
            6 => "Saturday",
            _ => "?"
        };
    }

#endregion

}
