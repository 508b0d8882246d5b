/*
 * Decides whether a UTC instant falls in a configured peak window. Peak hours come as
 * comma-separated "H:MM-H:MM" ranges and peak days as comma-separated day names. Both are parsed
 * on every call, and malformed entries are skipped. With no valid range the answer is false, and
 * with no valid day Monday to Friday are used. A range whose end is before its start wraps past
 * midnight.
 */
using Agent.Services;

namespace Agent.Helpers {
    public static class PeakHours {
        /// <summary>
        /// Indices follow DayOfWeek, where Sunday is 0, so this is Monday to Friday.
        /// </summary>
        private static readonly int[] DefaultWeekdays = { 1, 2, 3, 4, 5 };
        private static readonly Dictionary<string, int> DayNameToIndex = new(StringComparer.OrdinalIgnoreCase) {
            ["sunday"] = 0,
            ["monday"] = 1,
            ["tuesday"] = 2,
            ["wednesday"] = 3,
            ["thursday"] = 4,
            ["friday"] = 5,
            ["saturday"] = 6,
            ["sun"] = 0,
            ["mon"] = 1,
            ["tue"] = 2,
            ["wed"] = 3,
            ["thu"] = 4,
            ["fri"] = 5,
            ["sat"] = 6,
        };

        public static bool IsInPeakPeriod(string? peakHours, string? peakDays, DateTime nowUtc) {
            List<PeakPeriod> periods = ParsePeakHours(peakHours);
            if (periods.Count == 0) {
                return false;
            }

            int[] parsedDays = ParsePeakDays(peakDays);
            int[] days = parsedDays.Length > 0 ? parsedDays : DefaultWeekdays;
            // The day test uses nowUtc's own weekday. With 22:00-02:00 and Mon-Fri, Saturday 01:00
            // is therefore not peak, even though it falls in Friday's window.
            if (!days.Contains((int)nowUtc.DayOfWeek)) {
                return false;
            }

            // Minutes since midnight with seconds ignored, e.g. 14:35 gives 875.
            int nowMinutes = nowUtc.Hour * 60 + nowUtc.Minute;
            foreach (PeakPeriod period in periods) {
                if (IsInPeriod(nowMinutes, period.StartMinutes, period.EndMinutes)) {
                    return true;
                }
            }

            return false;
        }

        private static List<PeakPeriod> ParsePeakHours(string? value) {
            var result = new List<PeakPeriod>();
            if (string.IsNullOrWhiteSpace(value)) {
                return result;
            }

            string[] segments = value.Split(',');
            foreach (string segment in segments) {
                string trimmed = segment.Trim();
                // Splits on the first '-'. A segment without one, or with a side that fails to
                // parse, is dropped without affecting the rest of the list.
                int separator = trimmed.IndexOf('-');
                if (separator == -1) {
                    continue;
                }

                string startText = trimmed[..separator].Trim();
                string endText = trimmed[(separator + 1)..].Trim();

                if (!TryParseTime(startText, out int start) || !TryParseTime(endText, out int end)) {
                    continue;
                }

                result.Add(new PeakPeriod {
                    StartMinutes = start,
                    EndMinutes = end
                });
            }

            return result;
        }

        private static bool TryParseTime(string value, out int minutes) {
            minutes = 0;

            int colon = value.IndexOf(':');
            if (colon == -1) {
                return false;
            }

            string hourText = value[..colon];
            string minuteText = value[(colon + 1)..];

            // Hours take one or two digits and minutes exactly two: "9:05" and "09:05" both give
            // 545, while "9:5" and "0905" are rejected.
            if (hourText.Length is < 1 or > 2 || minuteText.Length != 2) {
                return false;
            }

            if (!hourText.All(char.IsDigit) || !minuteText.All(char.IsDigit)) {
                return false;
            }

            int hour = int.Parse(hourText);
            int minute = int.Parse(minuteText);

            if (hour is < 0 or > 23 || minute is < 0 or > 59) {
                return false;
            }

            minutes = hour * 60 + minute;
            return true;
        }

        private static int[] ParsePeakDays(string? value) {
            if (string.IsNullOrWhiteSpace(value)) {
                return [];
            }

            var days = new List<int>();
            string[] tokens = value.Split(',');

            foreach (string token in tokens) {
                string normalizedToken = token.Trim().ToLowerInvariant();
                if (normalizedToken.Length == 0) {
                    continue;
                }

                if (!DayNameToIndex.TryGetValue(normalizedToken, out int dayIndex)) {
                    continue;
                }

                // Unknown names are skipped, and duplicates such as "mon,monday" collapse to one
                // entry.
                if (!days.Contains(dayIndex)) {
                    days.Add(dayIndex);
                }
            }

            return [.. days];
        }

        /// <summary>
        /// The end is exclusive. With start &lt;= end, 09:00-17:00 covers minutes 540 to 1019.
        /// Otherwise the range wraps, so 22:00-02:00 covers 1320 onward and everything below 120.
        /// Equal start and end match nothing.
        /// </summary>
        private static bool IsInPeriod(int current, int start, int end) {
            if (start <= end) {
                return current >= start && current < end;
            }

            return current >= start || current < end;
        }

        private sealed class PeakPeriod {
            public required int StartMinutes { get; init; }
            public required int EndMinutes { get; init; }
        }
    }
}
