using Agent.Models;

namespace Agent.Services.Tasks;

/// <summary>
/// Pure, side-effect-free date math for declarative task schedules. A task's "next run" is
/// always computed as an absolute instant (UTC).
///
/// The schedule shape is an ordered list of `{ days, times }` blocks stored as
/// `TaskConfig.Schedule`. Times are expressed as 24-hour `HH:MM` strings in the
/// task's configured timezone; the next-occurrence projection converts each (day, time)
/// combination to UTC.
///
/// Days are Monday-first integers: 0=Mon, 1=Tue, ..., 6=Sun, matching `DayNames`.
/// </summary>
public static class ScheduleCalculator
{
    /// <summary>
    /// Index 0 is Monday; DayOfWeek values are remapped to this order before lookup.
    /// </summary>
    private static readonly string[] DayNames = ["Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun"];

    /// <summary>
    /// Resolves the timezone for a task through <see cref="TimeZoneInfo.FindSystemTimeZoneById(string)"/>.
    /// Unknown / empty IDs fall back to the host's local timezone (or UTC when that is unavailable)
    /// so a task with no explicit timezone keeps behaving as it always did.
    /// </summary>
    public static TimeZoneInfo ResolveTimezone(string timezoneId)
    {
        if (!string.IsNullOrWhiteSpace(timezoneId))
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(timezoneId);
            }
            catch (TimeZoneNotFoundException)
            {
                // Fall through to local; unknown IDs are not fatal.
            }
            catch (InvalidTimeZoneException)
            {
                // Fall through.
            }
        }

        try
        {
            // Unknown or empty ids fall back here; an exception while reading Local falls back to
            // UTC.
            return TimeZoneInfo.Local;
        }
        catch (Exception)
        {
            return TimeZoneInfo.Utc;
        }
    }

    /// <summary>
    /// Cheap existence probe used to validate a user-provided timezone before persisting.
    /// Returns false instead of throwing when the ID is unknown or invalid.
    /// </summary>
    public static bool TimezoneExists(string timezoneId)
    {
        // A null or empty id is not caught here, because the framework throws an argument
        // exception for it.
        try
        {
            TimeZoneInfo.FindSystemTimeZoneById(timezoneId);
            return true;
        }
        catch (TimeZoneNotFoundException)
        {
            return false;
        }
        catch (InvalidTimeZoneException)
        {
            return false;
        }
    }

    /// <summary>
    /// Project a schedule forward to UTC: walk day by day (up to 366 days ahead), collect every
    /// matching (day, time) instant across all blocks, and return the earliest one.
    /// Returns null when the schedule is unusable: empty, or no block ever matches.
    /// A block whose `times` are all malformed simply contributes no instants.
    /// 'Next occurrence' is strictly `> nowUtc`.
    /// </summary>
    public static DateTime? GetNextOccurrenceUtc(TaskConfig task, DateTime nowUtc)
    {
        if (task?.Schedule == null || task.Schedule.Count == 0)
        {
            return null;
        }

        var timezone = ResolveTimezone(task.Timezone);
        var zonedNow = TimeZoneInfo.ConvertTimeFromUtc(nowUtc, timezone);
        var todayLocalDate = zonedNow.Date;
        // Example: Sunday gives (0+6)%7 = 6 and Monday gives (1+6)%7 = 0.
        var todayDayIndex = ((int)todayLocalDate.DayOfWeek + 6) % 7; // .NET uses Sun=0; remap to Mon=0

        DateTime? earliest = null;

        // Walk days starting from today.
        for (var offset = 0; offset <= 366; offset++)
        {
            var day = todayLocalDate.AddDays(offset);
            var weekday = (todayDayIndex + offset) % 7;

            // Stop walking once a future candidate exists. Any later day can only produce
            // a strictly later instant.
            var found = false;
            foreach (var block in task.Schedule)
            {
                if (block?.Days == null || !block.Days.Contains(weekday))
                {
                    continue;
                }

                foreach (var t in block.Times ?? [])
                {
                    // Two-digit hours and minutes are required: "9:30" is rejected, "09:30" is
                    // accepted. Blocks are matched within each day, and the earliest wins.
                    if (!TimeSpan.TryParseExact(t, @"hh\:mm", System.Globalization.CultureInfo.InvariantCulture, out var timeOfDay))
                    {
                        continue;
                    }

                    var localInstant = day.Add(timeOfDay);
                    // Skipped-hour local times, such as a DST spring-forward gap, are dropped for
                    // that day only.
                    if (timezone.IsInvalidTime(localInstant))
                    {
                        continue;
                    }

                    // For ambiguous fall-back times, the framework picks the standard-time offset.
                    var utcInstant = TimeZoneInfo.ConvertTimeToUtc(localInstant, timezone);
                    // An instant equal to now is not next, so a task that just ran is not selected
                    // again.
                    if (utcInstant > nowUtc)
                    {
                        found = true;
                        if (earliest == null || utcInstant < earliest.Value)
                        {
                            earliest = utcInstant;
                        }
                    }
                }
            }

            if (found)
            {
                break;
            }
        }

        return earliest;
    }

    /// <summary>
    /// Human-readable rendering of all schedule blocks joined with <c>" + "</c>, e.g.,
    /// <c>"Mon, Wed at 09:30 and 14:00 + Fri at 09:30"</c>. Blocks that render to nothing
    /// (no days, no valid times) are skipped. Empty schedules render as
    /// <c>"Not scheduled"</c>.
    /// </summary>
    public static string FormatSchedule(TaskConfig task)
    {
        if (task?.Schedule == null || task.Schedule.Count == 0)
        {
            return "Not scheduled";
        }

        var lines = new List<string>();
        foreach (var entry in task.Schedule)
        {
            var line = FormatScheduleEntry(entry);
            if (!string.IsNullOrEmpty(line))
            {
                lines.Add(line);
            }
        }

        if (lines.Count == 0)
        {
            return "Not scheduled";
        }

        return string.Join(" + ", lines);
    }

    /// <summary>
    /// Formats one schedule block as <c>"Mon, Wed at 09:30 and 14:00"</c>. Times are
    /// validated, deduped and sorted; a block without days or without any valid time
    /// returns null.
    /// </summary>
    public static string FormatScheduleEntry(TaskScheduleEntry entry)
    {
        if (entry?.Days == null || entry.Days.Count == 0 || entry.Times == null || entry.Times.Count == 0)
        {
            return null;
        }

        // Ordinal sort works because the format is fixed at two digits: "09:30" sorts before
        // "14:00".
        var times = entry.Times.Where(IsValidTime).Distinct().OrderBy(t => t, StringComparer.Ordinal).ToList();
        if (times.Count == 0)
        {
            return null;
        }

        return FormatDays(entry.Days) + " at " + JoinTimes(times);
    }

    /// <summary>
    /// Renders a set of day indices as a human-readable comma list, with runs of three or
    /// more consecutive days collapsed to "Start–End" — e.g., `0,2,4` → "Mon, Wed, Fri",
    /// `0,1,2,3,6` → "Mon–Thu, Sun".
    /// </summary>
    public static string FormatDays(IEnumerable<int> days)
    {
        // Out-of-range and duplicate days are discarded, so [7,-1] renders as an empty string.
        var uniq = days.Where(d => d is >= 0 and <= 6).Distinct().OrderBy(d => d).ToList();
        if (uniq.Count == 0)
        {
            return string.Empty;
        }

        // Group runs of 3+ into "Start–End"; everything else (1-2 consecutive, scattered
        // weekdays) is comma-listed verbatim.
        var parts = new List<string>();
        int rangeStart = 0;
        // i runs to Count so the last run is flushed. Runs do not wrap: 5,6,0 renders as "Mon,
        // Sat, Sun".
        for (int i = 1; i <= uniq.Count; i++)
        {
            if (i == uniq.Count || uniq[i] != uniq[i - 1] + 1)
            {
                int len = i - rangeStart;
                parts.Add(len switch
                {
                    1 => DayNames[uniq[rangeStart]],
                    2 => DayNames[uniq[rangeStart]] + ", " + DayNames[uniq[rangeStart + 1]],
                    _ => DayNames[uniq[rangeStart]] + "–" + DayNames[uniq[i - 1]],
                });
                rangeStart = i;
            }
        }

        return string.Join(", ", parts);
    }

    private static string JoinTimes(List<string> times) => times.Count switch
    {
        1 => times[0],
        2 => times[0] + " and " + times[1],
        _ => string.Join(", ", times.Take(times.Count - 1)) + " and " + times[^1],
    };

    private static bool IsValidTime(string t) =>
        TimeSpan.TryParseExact(t, @"hh\:mm", System.Globalization.CultureInfo.InvariantCulture, out _);
}
