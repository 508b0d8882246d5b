/*
 * Builds chart-ready time series over chats. Each series runs one query for chats whose UpdatedAt
 * falls in the half-open range [start, end), groups the loaded rows in memory into hour,
 * calendar-day or ISO-week buckets, and sums token, message, processing-time or cost fields per
 * bucket. It then walks the range slot by slot, so every slot appears and a zero-valued entry
 * stands wherever no chat fell. The public endpoint checks the query dates through ParseDateRange
 * and dispatches on granularity to one of the token-total builders. The other builders repeat the
 * same load, group and fill steps for their own result types, sharing only _context for data
 * access.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Agent.Models.Analytics;
using System.Security.Claims;
using System.Text.Json;
using Agent.Services;
using Agent.Data.NHibernate;
using NHibernate.Linq;

namespace Agent.Controllers;

public partial class AnalyticsController : ControllerBase
{
    /// <summary>
    /// Returns one TotalTokensByGranularityData per slot for the requested range. "monthly" is
    /// routed to GetMonthlyTotalTokensData, and the hourly, daily and weekly builders come from
    /// this class.
    /// </summary>
    [HttpGet("total-tokens-by-granularity")]
    public async Task<ActionResult<List<TotalTokensByGranularityData>>> GetTotalTokensByGranularity(
        [FromQuery] string granularity,
        [FromQuery] string startDate,
        [FromQuery] string endDate)
    {
        // Any exception raised while parsing, querying or bucketing is logged and answered with
        // status 200 and an empty list. The caller then sees an empty chart rather than an error
        // status.
        try
        {
            // ParseDateRange returns null for input it rejects, which gives a 400 with a
            // translated message. Otherwise its tuple supplies the start and the exclusive end
            // used by every builder.
            var range = ParseDateRange(startDate, endDate);
            if (range == null)
            {
                return BadRequest(new ApiResponse<string>("Invalid date range".Translate(null, null)));
            }

            var (start, end) = range.Value;

            // The value is lowered before matching, so the comparison ignores case. For example,
            // "Weekly" selects the weekly builder, while an unknown value such as "yearly" takes
            // the default arm and gets daily buckets.
            return granularity.ToLower() switch
            {
                "hourly" => await GetHourlyTotalTokensData(start, end),
                "daily" => await GetDailyTotalTokensData(start, end),
                "weekly" => await GetWeeklyTotalTokensData(start, end),
                "monthly" => await GetMonthlyTotalTokensData(start, end),
                _ => await GetDailyTotalTokensData(start, end)
            };
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to fetch total tokens by granularity");
            return Ok(new List<TotalTokensByGranularityData>());
        }
    }

    /// <summary>
    /// Hourly token totals. CacheTokens adds cache-read and cache-write tokens together, so a chat
    /// with 100 read and 20 write tokens adds 120 to its hour.
    /// </summary>
    private async Task<ActionResult<List<TotalTokensByGranularityData>>> GetHourlyTotalTokensData(DateTime start, DateTime end)
    {
        // The filter runs in the database. Start is inclusive and end is exclusive, so a chat
        // updated exactly at end lands in no bucket.
        var chats = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .ToListAsync();

        // Buckets key on the year, month, day and hour components of UpdatedAt as stored. The
        // bucket time is stamped with DateTimeKind.Utc without converting the value.
        var result = chats
            .GroupBy(c => new { c.UpdatedAt.Year, c.UpdatedAt.Month, c.UpdatedAt.Day, c.UpdatedAt.Hour })
            .Select(g => new TotalTokensByGranularityData
            {
                Hour = new DateTime(g.Key.Year, g.Key.Month, g.Key.Day, g.Key.Hour, 0, 0, DateTimeKind.Utc),
                CacheTokens = g.Sum(c => c.TotalCacheReadTokens + c.TotalCacheWriteTokens),
                InputTokens = g.Sum(c => c.TotalInputTokens),
                OutputTokens = g.Sum(c => c.TotalOutputTokens)
            })
            .OrderBy(d => d.Hour)
            .ToList();

        var completeData = new List<TotalTokensByGranularityData>();
        // Slots start at start truncated to the whole hour. With start 10:30 and end 13:00, the
        // slots are 10:00, 11:00 and 12:00, and a chat at 10:45 counts in the 10:00 slot. If end
        // is not after the first slot, the list comes back empty.
        var currentHour = new DateTime(start.Year, start.Month, start.Day, start.Hour, 0, 0, DateTimeKind.Utc);

        while (currentHour < end)
        {
            // Each slot does a linear scan of the grouped list, so the work grows with slots times
            // populated buckets. DateTime equality compares ticks only, so the Utc kind does not
            // affect the match.
            var existingData = result.FirstOrDefault(d => d.Hour == currentHour);
            completeData.Add(existingData ?? new TotalTokensByGranularityData
            {
                Hour = currentHour,
                CacheTokens = 0,
                InputTokens = 0,
                OutputTokens = 0
            });
            currentHour = currentHour.AddHours(1);
        }

        return Ok(completeData);
    }

    /// <summary>
    /// Daily token totals, built the same way as the hourly series. Each bucket is placed at
    /// midnight of the calendar day taken from UpdatedAt.
    /// </summary>
    private async Task<ActionResult<List<TotalTokensByGranularityData>>> GetDailyTotalTokensData(DateTime start, DateTime end)
    {
        var chats = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .ToListAsync();

        var result = chats
            .GroupBy(c => new { c.UpdatedAt.Year, c.UpdatedAt.Month, c.UpdatedAt.Day })
            .Select(g => new TotalTokensByGranularityData
            {
                Hour = new DateTime(g.Key.Year, g.Key.Month, g.Key.Day, 0, 0, 0, DateTimeKind.Utc),
                CacheTokens = g.Sum(c => c.TotalCacheReadTokens + c.TotalCacheWriteTokens),
                InputTokens = g.Sum(c => c.TotalInputTokens),
                OutputTokens = g.Sum(c => c.TotalOutputTokens),
            })
            .OrderBy(d => d.Hour)
            .ToList();

        var completeData = new List<TotalTokensByGranularityData>();
        // Slots start at midnight of start's day. A range from 18:00 on one day to 06:00 two days
        // later gives three slots: day one, day two and day three. The first and last slots hold
        // only chats inside the queried span.
        var currentDay = new DateTime(start.Year, start.Month, start.Day, 0, 0, 0, DateTimeKind.Utc);

        while (currentDay < end)
        {
            // Grouped entries already sit at midnight, so comparing .Date finds the same bucket an
            // exact equality test would.
            var existingData = result.FirstOrDefault(d => d.Hour.Date == currentDay.Date);
            completeData.Add(existingData ?? new TotalTokensByGranularityData
            {
                Hour = currentDay,
                CacheTokens = 0,
                InputTokens = 0,
                OutputTokens = 0
            });
            currentDay = currentDay.AddDays(1);
        }

        return Ok(completeData);
    }

    /// <summary>
    /// Weekly token totals, grouped by ISO-8601 year and week number. A bucket always runs Monday
    /// to Sunday, and days near a year boundary can count toward the neighbouring ISO year.
    /// </summary>
    private async Task<ActionResult<List<TotalTokensByGranularityData>>> GetWeeklyTotalTokensData(DateTime start, DateTime end)
    {
        var chats = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .ToListAsync();

        var result = chats
            .GroupBy(c => new { Year = System.Globalization.ISOWeek.GetYear(c.UpdatedAt), Week = System.Globalization.ISOWeek.GetWeekOfYear(c.UpdatedAt) })
            .Select(g => new
            {
                g.Key.Year,
                g.Key.Week,
                CacheTokens = g.Sum(c => c.TotalCacheReadTokens + c.TotalCacheWriteTokens),
                InputTokens = g.Sum(c => c.TotalInputTokens),
                OutputTokens = g.Sum(c => c.TotalOutputTokens)
            })
            .OrderBy(g => g.Year).ThenBy(g => g.Week)
            .ToList();

        // Each ISO year and week key is turned back into the date of that week's Monday, which
        // becomes the bucket's Hour value.
        var mapped = result.Select(g => new TotalTokensByGranularityData
        {
            Hour = System.Globalization.ISOWeek.ToDateTime(g.Year, g.Week, DayOfWeek.Monday),
            CacheTokens = g.CacheTokens,
            InputTokens = g.InputTokens,
            OutputTokens = g.OutputTokens
        }).ToList();

        var completeData = new List<TotalTokensByGranularityData>();
        // Slots advance in 7-day steps from GetStartOfWeek(start). An empty slot carries that
        // date, while a populated one carries the Monday computed above.
        var currentWeek = GetStartOfWeek(start);

        while (currentWeek < end)
        {
            var weekEnd = currentWeek.AddDays(7);
            // A slot is emitted only when its 7-day span overlaps [start, end). Since currentWeek
            // < end repeats the loop condition, the weekEnd > start test is the one that decides.
            if (weekEnd > start && currentWeek < end)
            {
                // A populated week is found by comparing the calendar year of its Monday and its
                // ISO week number with the slot's. The ISO year itself is not compared.
                var existingData = mapped.FirstOrDefault(d =>
                    d.Hour.Year == currentWeek.Year &&
                    System.Globalization.ISOWeek.GetWeekOfYear(d.Hour) == System.Globalization.ISOWeek.GetWeekOfYear(currentWeek));

                completeData.Add(existingData ?? new TotalTokensByGranularityData
                {
                    Hour = currentWeek,
                    CacheTokens = 0,
                    InputTokens = 0,
                    OutputTokens = 0
                });
            }
            currentWeek = currentWeek.AddDays(7);
        }

        return Ok(completeData);
    }

    /// <summary>
    /// Hourly series of HourlyTokenData. TotalTokens and TotalOutputTokens both receive the sum of
    /// TotalOutputTokens. MessageCount is the number of chats in the hour, not a sum of their
    /// messages.
    /// </summary>
    private async Task<ActionResult<List<HourlyTokenData>>> GetHourlyTokensData(DateTime start, DateTime end)
    {
        // When the Chats set is null, no query runs and an empty list is returned with status 200.
        if (_context.Chats == null)
        {
            return Ok(new List<HourlyTokenData>());
        }

        // Load all chats in the date range with a single database query
        var chats = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .ToListAsync();

        // Group by hour in-memory and sum values
        var result = chats
            .GroupBy(c => new
            {
                c.UpdatedAt.Year,
                c.UpdatedAt.Month,
                c.UpdatedAt.Day,
                c.UpdatedAt.Hour
            })
            .Select(g => new HourlyTokenData
            {
                Hour = new DateTime(g.Key.Year, g.Key.Month, g.Key.Day, g.Key.Hour, 0, 0, DateTimeKind.Utc),
                TotalTokens = g.Sum(c => c.TotalOutputTokens),
                TotalOutputTokens = g.Sum(c => c.TotalOutputTokens),
                TotalProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs),
                MessageCount = g.Count()
            })
            .OrderBy(d => d.Hour)
            .ToList();

        // Fill in missing hours with zero values to ensure continuous graph
        var completeData = new List<HourlyTokenData>();
        // Slots begin at start truncated to the hour, the same precision as the grouping key, so
        // populated buckets are found by exact equality below.
        var currentHour = new DateTime(start.Year, start.Month, start.Day, start.Hour, 0, 0, DateTimeKind.Utc);
        
        while (currentHour < end)
        {
            // A populated bucket is added as the same object built by the grouping. Only missing
            // hours get a fresh zero entry.
            var existingData = result.FirstOrDefault(d => d.Hour == currentHour);
            if (existingData != null)
            {
                completeData.Add(existingData);
            }
            else
            {
                completeData.Add(new HourlyTokenData
                {
                    Hour = currentHour,
                    TotalTokens = 0,
                    TotalOutputTokens = 0,
                    TotalProcessingTimeMs = 0,
                    MessageCount = 0
                });
            }
            
            currentHour = currentHour.AddHours(1);
        }

        return Ok(completeData);
    }

    /// <summary>
    /// Daily series of HourlyTokenData. As in the hourly version, TotalTokens mirrors the
    /// output-token sum, and MessageCount counts chats per calendar day.
    /// </summary>
    private async Task<ActionResult<List<HourlyTokenData>>> GetDailyTokensData(DateTime start, DateTime end)
    {
        // A null Chats set short-circuits to an empty list without touching the database.
        if (_context.Chats == null)
        {
            return Ok(new List<HourlyTokenData>());
        }

        // Load all chats in the date range with a single database query
        var chats = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .ToListAsync();

        // Group by day in-memory and sum values
        var result = chats
            .GroupBy(c => new
            {
                c.UpdatedAt.Year,
                c.UpdatedAt.Month,
                c.UpdatedAt.Day
            })
            .Select(g => new HourlyTokenData
            {
                Hour = new DateTime(g.Key.Year, g.Key.Month, g.Key.Day, 0, 0, 0, DateTimeKind.Utc),
                TotalTokens = g.Sum(c => c.TotalOutputTokens),
                TotalOutputTokens = g.Sum(c => c.TotalOutputTokens),
                TotalProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs),
                MessageCount = g.Count()
            })
            .OrderBy(d => d.Hour)
            .ToList();

        // Fill in missing days with zero values to ensure continuous graph
        var completeData = new List<HourlyTokenData>();
        // Truncating start to midnight makes the first slot line up with the midnight key produced
        // by the grouping above.
        var currentDay = new DateTime(start.Year, start.Month, start.Day, 0, 0, 0, DateTimeKind.Utc);
        
        while (currentDay < end)
        {
            // Matching on the calendar date alone suffices because every grouped entry is at
            // midnight.
            var existingData = result.FirstOrDefault(d => d.Hour.Date == currentDay.Date);
            if (existingData != null)
            {
                completeData.Add(existingData);
            }
            else
            {
                completeData.Add(new HourlyTokenData
                {
                    Hour = currentDay,
                    TotalTokens = 0,
                    TotalOutputTokens = 0,
                    TotalProcessingTimeMs = 0,
                    MessageCount = 0
                });
            }
            
            currentDay = currentDay.AddDays(1);
        }

        return Ok(completeData);
    }

    /// <summary>
    /// Weekly series of HourlyTokenData keyed by ISO year and week. As in the daily and hourly
    /// versions, TotalTokens carries the output-token sum, and MessageCount counts chats per week.
    /// </summary>
    private async Task<ActionResult<List<HourlyTokenData>>> GetWeeklyTokensData(DateTime start, DateTime end)
    {
        // Load all chats in the date range with a single database query
        var chats = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .ToListAsync();

        // Group by week in-memory and sum values
        var result = chats
            .GroupBy(c => new
            {
                Year = System.Globalization.ISOWeek.GetYear(c.UpdatedAt),
                Week = System.Globalization.ISOWeek.GetWeekOfYear(c.UpdatedAt)
            })
            .Select(g => new
            {
                g.Key.Year,
                g.Key.Week,
                TotalOutputTokens = g.Sum(c => c.TotalOutputTokens),
                TotalProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs),
                MessageCount = g.Count()
            })
            .OrderBy(g => g.Year).ThenBy(g => g.Week)
            .ToList();

        // Convert to DateTime in UTC and map to result objects
        var mappedResults = result.Select(g => new HourlyTokenData
        {
            Hour = System.Globalization.ISOWeek.ToDateTime(g.Year, g.Week, DayOfWeek.Monday),
            TotalTokens = g.TotalOutputTokens,
            TotalOutputTokens = g.TotalOutputTokens,
            TotalProcessingTimeMs = g.TotalProcessingTimeMs,
            MessageCount = g.MessageCount
        }).ToList();

        // Fill in missing weeks with zero values to ensure continuous graph
        var completeData = new List<HourlyTokenData>();
        // Stepping starts at GetStartOfWeek(start). Each empty slot is dated with that computed
        // start, not with an ISO Monday from the mapping.
        var currentWeek = GetStartOfWeek(start);
        
        while (currentWeek < end)
        {
            var weekEnd = currentWeek.AddDays(7);
            // Only slots whose 7-day span overlaps [start, end) are kept. The second condition
            // always holds inside the loop.
            if (weekEnd > start && currentWeek < end)
            {
                // The lookup pairs the calendar year of a bucket's Monday with its ISO week
                // number, the same rule as the weekly token-total builder.
                var existingData = mappedResults.FirstOrDefault(d => d.Hour.Year == currentWeek.Year && 
                    System.Globalization.ISOWeek.GetWeekOfYear(d.Hour) == System.Globalization.ISOWeek.GetWeekOfYear(currentWeek));
                
                if (existingData != null)
                {
                    completeData.Add(existingData);
                }
                else
                {
                    completeData.Add(new HourlyTokenData
                    {
                        Hour = currentWeek,
                        TotalTokens = 0,
                        TotalOutputTokens = 0,
                        TotalProcessingTimeMs = 0,
                        MessageCount = 0
                    });
                }
            }
            
            currentWeek = currentWeek.AddDays(7);
        }

        return Ok(completeData);
    }

    /// <summary>
    /// Hourly message series. TotalMessages sums each chat's own MessageCount, while MessageCount
    /// counts chats. Two chats holding 3 and 5 messages in one hour give TotalMessages 8 and
    /// MessageCount 2.
    /// </summary>
    private async Task<ActionResult<List<HourlyMessageData>>> GetHourlyMessagesData(DateTime start, DateTime end)
    {
        // A null Chats set yields an empty list with status 200.
        if (_context.Chats == null)
        {
            return Ok(new List<HourlyMessageData>());
        }

        // Load all chats in the date range with a single database query
        var chats = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .ToListAsync();

        // Group by hour in-memory and sum values
        var result = chats
            .GroupBy(c => new
            {
                c.UpdatedAt.Year,
                c.UpdatedAt.Month,
                c.UpdatedAt.Day,
                c.UpdatedAt.Hour
            })
            .Select(g => new HourlyMessageData
            {
                Hour = new DateTime(g.Key.Year, g.Key.Month, g.Key.Day, g.Key.Hour, 0, 0, DateTimeKind.Utc),
                TotalMessages = g.Sum(c => c.MessageCount),
                TotalProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs),
                MessageCount = g.Count()
            })
            .OrderBy(d => d.Hour)
            .ToList();

        // Fill in missing hours with zero values to ensure continuous graph
        var completeData = new List<HourlyMessageData>();
        // The first slot is start truncated to the hour. A start of 09:59 therefore includes a
        // 09:00 slot holding only chats from 09:59 onward.
        var currentHour = new DateTime(start.Year, start.Month, start.Day, start.Hour, 0, 0, DateTimeKind.Utc);
        
        while (currentHour < end)
        {
            // Exact equality works because both the slot and the grouped Hour are whole hours.
            var existingData = result.FirstOrDefault(d => d.Hour == currentHour);
            if (existingData != null)
            {
                completeData.Add(existingData);
            }
            else
            {
                completeData.Add(new HourlyMessageData
                {
                    Hour = currentHour,
                    TotalMessages = 0,
                    TotalProcessingTimeMs = 0,
                    MessageCount = 0
                });
            }
            
            currentHour = currentHour.AddHours(1);
        }

        return Ok(completeData);
    }

    /// <summary>
    /// Daily message series. Per calendar day, TotalMessages sums the chats' message counts and
    /// MessageCount counts the chats.
    /// </summary>
    private async Task<ActionResult<List<HourlyMessageData>>> GetDailyMessagesData(DateTime start, DateTime end)
    {
        // A null Chats set returns an empty list instead of querying.
        if (_context.Chats == null)
        {
            return Ok(new List<HourlyMessageData>());
        }

        // Load all chats in the date range with a single database query
        var chats = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .ToListAsync();

        // Group by day in-memory and sum values
        var result = chats
            .GroupBy(c => new
            {
                c.UpdatedAt.Year,
                c.UpdatedAt.Month,
                c.UpdatedAt.Day
            })
            .Select(g => new HourlyMessageData
            {
                Hour = new DateTime(g.Key.Year, g.Key.Month, g.Key.Day, 0, 0, 0, DateTimeKind.Utc),
                TotalMessages = g.Sum(c => c.MessageCount),
                TotalProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs),
                MessageCount = g.Count()
            })
            .OrderBy(d => d.Hour)
            .ToList();

        // Fill in missing days with zero values to ensure continuous graph
        var completeData = new List<HourlyMessageData>();
        // The first slot is midnight of start's day, whatever time start carries.
        var currentDay = new DateTime(start.Year, start.Month, start.Day, 0, 0, 0, DateTimeKind.Utc);
        
        while (currentDay < end)
        {
            // Grouped entries sit at midnight, so matching on .Date pairs each slot with at most
            // one bucket.
            var existingData = result.FirstOrDefault(d => d.Hour.Date == currentDay.Date);
            if (existingData != null)
            {
                completeData.Add(existingData);
            }
            else
            {
                completeData.Add(new HourlyMessageData
                {
                    Hour = currentDay,
                    TotalMessages = 0,
                    TotalProcessingTimeMs = 0,
                    MessageCount = 0
                });
            }
            
            currentDay = currentDay.AddDays(1);
        }

        return Ok(completeData);
    }

    /// <summary>
    /// Weekly message series keyed by ISO year and week. TotalMessages is the summed message count,
    /// and MessageCount is the number of chats in the week.
    /// </summary>
    private async Task<ActionResult<List<HourlyMessageData>>> GetWeeklyMessagesData(DateTime start, DateTime end)
    {
        // Load all chats in the date range with a single database query
        var chats = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .ToListAsync();

        // Group by week in-memory and sum values
        var result = chats
            .GroupBy(c => new
            {
                Year = System.Globalization.ISOWeek.GetYear(c.UpdatedAt),
                Week = System.Globalization.ISOWeek.GetWeekOfYear(c.UpdatedAt)
            })
            .Select(g => new
            {
                g.Key.Year,
                g.Key.Week,
                TotalMessages = g.Sum(c => c.MessageCount),
                TotalProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs),
                MessageCount = g.Count()
            })
            .OrderBy(g => g.Year).ThenBy(g => g.Week)
            .ToList();

        // Convert to DateTime in UTC and map to result objects
        var mappedResults = result.Select(g => new HourlyMessageData
        {
            Hour = System.Globalization.ISOWeek.ToDateTime(g.Year, g.Week, DayOfWeek.Monday),
            TotalMessages = g.TotalMessages,
            TotalProcessingTimeMs = g.TotalProcessingTimeMs,
            MessageCount = g.MessageCount
        }).ToList();

        // Fill in missing weeks with zero values to ensure continuous graph
        var completeData = new List<HourlyMessageData>();
        // Slots step by seven days from GetStartOfWeek(start). Empty slots take that computed date
        // as their Hour.
        var currentWeek = GetStartOfWeek(start);
        
        while (currentWeek < end)
        {
            var weekEnd = currentWeek.AddDays(7);
            // Only weeks overlapping [start, end) produce an entry. The loop already guarantees
            // currentWeek < end.
            if (weekEnd > start && currentWeek < end)
            {
                // The match uses the Monday's calendar year plus its ISO week number, as in the
                // other weekly builders.
                var existingData = mappedResults.FirstOrDefault(d => d.Hour.Year == currentWeek.Year && 
                    System.Globalization.ISOWeek.GetWeekOfYear(d.Hour) == System.Globalization.ISOWeek.GetWeekOfYear(currentWeek));
                
                if (existingData != null)
                {
                    completeData.Add(existingData);
                }
                else
                {
                    completeData.Add(new HourlyMessageData
                    {
                        Hour = currentWeek,
                        TotalMessages = 0,
                        TotalProcessingTimeMs = 0,
                        MessageCount = 0
                    });
                }
            }
            
            currentWeek = currentWeek.AddDays(7);
        }

        return Ok(completeData);
    }

    /// <summary>
    /// Hourly cost series. TotalCost and the input, output, cache-write and cache-read costs are
    /// each summed independently from the chats' stored values, so TotalCost is not recomputed from
    /// the four parts. MessageCount counts chats per hour.
    /// </summary>
    private async Task<ActionResult<List<HourlyCostData>>> GetHourlyCostData(DateTime start, DateTime end)
    {
        // Load all chats in the date range with a single database query
        var chats = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .ToListAsync();

        // Group by hour in-memory and sum cost values for each breakdown type
        var result = chats
            .GroupBy(c => new
            {
                c.UpdatedAt.Year,
                c.UpdatedAt.Month,
                c.UpdatedAt.Day,
                c.UpdatedAt.Hour
            })
            .Select(g => new HourlyCostData
            {
                Hour = new DateTime(g.Key.Year, g.Key.Month, g.Key.Day, g.Key.Hour, 0, 0, DateTimeKind.Utc),
                TotalCost = g.Sum(c => c.TotalCost),
                InputCost = g.Sum(c => c.TotalInputCost),
                OutputCost = g.Sum(c => c.TotalOutputCost),
                CacheWriteCost = g.Sum(c => c.TotalCacheWriteCost),
                CacheReadCost = g.Sum(c => c.TotalCacheReadCost),
                MessageCount = g.Count()
            })
            .OrderBy(d => d.Hour)
            .ToList();

        // Fill in missing hours with zero values to ensure continuous graph
        var completeData = new List<HourlyCostData>();
        // Slots begin at start truncated to the whole hour, the same precision as the grouping
        // key.
        var currentHour = new DateTime(start.Year, start.Month, start.Day, start.Hour, 0, 0, DateTimeKind.Utc);
        
        while (currentHour < end)
        {
            // Comparing the four date components finds the same bucket as an exact DateTime test,
            // because both sides are whole hours.
            var existingData = result.FirstOrDefault(d => 
                d.Hour.Year == currentHour.Year && 
                d.Hour.Month == currentHour.Month && 
                d.Hour.Day == currentHour.Day && 
                d.Hour.Hour == currentHour.Hour);
            
            if (existingData != null)
            {
                completeData.Add(existingData);
            }
            else
            {
                completeData.Add(new HourlyCostData
                {
                    Hour = currentHour,
                    TotalCost = 0,
                    InputCost = 0,
                    OutputCost = 0,
                    CacheWriteCost = 0,
                    CacheReadCost = 0,
                    MessageCount = 0
                });
            }
            
            // AddHours(1) moves to the next slot. The loop ends at the first slot not before end,
            // so a partial final hour before end still gets its own entry.
            currentHour = currentHour.AddHours(1);
        }

        return Ok(completeData);
    }

}
