namespace Agent.Services.Telegram;

/// <summary>
/// Splits a message in markdown syntax to parts (https://core.telegram.org/bots/api#sendmessage)
/// where the converted html of each part is no longer than the given limit.
/// </summary>
public static class TelegramMessageSplitter
{
    // ===== SPLIT ======================================================

    public static List<string> Split(string markdown, int maxHtmlLength)
    {
        var parts = new List<string>();

        // Null or empty input gives no parts rather than one empty message.
        if (string.IsNullOrEmpty(markdown))
        {
            return parts;
        }

        var buffer = new PartBuffer();

        foreach (var line in markdown.Split('\n'))
        {
            if (buffer.TryAdd(line, maxHtmlLength))
            {
                continue;
            }

            // Buffer can't take the line - flush and retry on a fresh part
            buffer.FlushTo(parts);

            if (buffer.TryAdd(line, maxHtmlLength))
            {
                continue;
            }

            // Still too long on a fresh part - split it by hand
            foreach (var piece in SplitOversizedLine(line, buffer, maxHtmlLength))
            {
                if (buffer.TryAdd(piece, maxHtmlLength))
                {
                    continue;
                }

                // A piece is built to fit as the only line, so after this flush the retry
                // succeeds, unless the piece is an unsplittable remainder.
                buffer.FlushTo(parts);
                buffer.TryAdd(piece, maxHtmlLength);
            }
        }

        buffer.FlushTo(parts);

        return parts;
    }

    /// <summary>
    /// Emits words of <paramref name="line"/> joined by single spaces,
    /// such that each emitted piece fits in the buffer when it's the only line.
    /// </summary>
    private static IEnumerable<string> SplitOversizedLine(string line, PartBuffer buffer, int maxHtmlLength)
    {
        var accumulated = string.Empty;

        foreach (var word in line.Split(' '))
        {
            var candidate = accumulated.Length == 0 ? word : accumulated + " " + word;

            if (buffer.FitsAsOnlyLine(candidate, maxHtmlLength))
            {
                accumulated = candidate;
                continue;
            }

            if (accumulated.Length > 0)
            {
                yield return accumulated;
            }

            // A word too big to fit in a part by itself is carved into
            // chunks, each of the largest length that fits
            var rest = word;

            // Loop ends once the remainder fits on a fresh part; that remainder becomes the new
            // accumulated text so later words can join it.
            while (rest.Length > 0 && !buffer.FitsAsOnlyLine(rest, maxHtmlLength))
            {
                var fitting = LargestFittingPrefix(rest, buffer, maxHtmlLength);

                // A zero or negative prefix length would emit an empty chunk and never shrink
                // rest, so the loop stops and the remainder is passed on as it is.
                if (fitting <= 0)
                {
                    break;
                }

                yield return rest[..fitting];
                rest = rest[fitting..];
            }

            accumulated = rest;
        }

        if (accumulated.Length > 0)
        {
            yield return accumulated;
        }
    }

    // Length of the longest prefix of the text that fits as the only line in maxHtmlLength
    private static int LargestFittingPrefix(string text, PartBuffer buffer, int maxHtmlLength)
    {
        // Starts at 1 even if no single character fits, so the result can be a prefix that is
        // still too long.
        var low = 1;
        var high = text.Length;

        while (low < high)
        {
            // Rounds up so low = mid always moves forward; rounding down would loop forever when
            // high = low + 1.
            var mid = (low + high + 1) / 2;

            if (buffer.FitsAsOnlyLine(text[..mid], maxHtmlLength))
            {
                low = mid;
            }
            else
            {
                high = mid - 1;
            }
        }

        // Never split a surrogate pair between two parts
        if (low < text.Length && char.IsHighSurrogate(text[low - 1]))
        {
            low--;
        }

        return low;
    }

    // ===== PART BUFFER ================================================

    /// <summary>
    /// Accumulates raw lines, knowing which of them are inside a fenced code block.
    /// Keeps a conservative size estimate so the full rendering is only checked when needed.
    /// </summary>
    private sealed class PartBuffer
    {
        private readonly List<string> _committed = new();
        private readonly List<string> _codeLines = new();
        private string? _openLanguage;   // Language of an unclosed code fence
        private int _estimate;           // Conservative upper bound of html length

        /// <summary>
        /// Added to each line's own html length so the running estimate stays above the real
        /// rendering.
        /// </summary>
        private const int LineWrapperOverhead = 28;

        private static int UpperBoundCost(string line)
            => TelegramMarkdownConverter.ToTelegramHtml(line).Length + LineWrapperOverhead;

        public bool TryAdd(string line, int maxHtmlLength)
        {
            var cost = UpperBoundCost(line);

            // The per-line costs are summed as an upper bound; only when that sum exceeds the
            // limit is the whole candidate rendered to get the exact length.
            if (_estimate + cost > maxHtmlLength)
            {
                var rendered = TelegramMarkdownConverter.ToTelegramHtml(
                    string.Join('\n', CandidateLines(line)));

                if (rendered.Length > maxHtmlLength)
                {
                    return false;
                }
            }

            if (_openLanguage != null)
            {
                if (IsFence(line))
                {
                    _committed.Add(FenceLine(_openLanguage));
                    _committed.AddRange(_codeLines);
                    _committed.Add(line);
                    _codeLines.Clear();
                    _openLanguage = null;
                }
                else
                {
                    _codeLines.Add(line);
                }
            }
            else if (IsFence(line))
            {
                _openLanguage = ExtractLanguage(line);
            }
            else
            {
                _committed.Add(line);
            }

            _estimate += cost;

            return true;
        }

        public void FlushTo(List<string> parts)
        {
            // Inside an unclosed code block the open language is kept across the flush, so the
            // next part starts by reopening the fence and its estimate begins with that fence
            // line's cost.
            if (_openLanguage != null)
            {
                // Code lines force a flush even when nothing is committed, so the part ends
                // mid-block and rendering adds the fence before them.
                if (_codeLines.Count > 0)
                {
                    parts.Add(Render());
                    _committed.Clear();
                    _codeLines.Clear();
                    _estimate = UpperBoundCost(FenceLine(_openLanguage));
                }
                else if (_committed.Count > 0)
                {
                    parts.Add(Render());
                    _committed.Clear();
                    _estimate = UpperBoundCost(FenceLine(_openLanguage));
                }

                return;
            }

            if (_committed.Count > 0)
            {
                var rendered = Render();

                if (!string.IsNullOrWhiteSpace(rendered))
                {
                    parts.Add(rendered);
                }

                _committed.Clear();
            }

            _estimate = 0;
        }

        /// <summary>
        /// Whether <paramref name="piece"/> rendered as the only line of the buffer
        /// (after a reopened code fence when part is inside an unclosed block) fits
        /// in <paramref name="maxHtmlLength"/>.
        /// </summary>
        public bool FitsAsOnlyLine(string piece, int maxHtmlLength)
        {
            // Mirrors a fresh part inside an open block, which always starts with the reopened
            // fence line.
            List<string> lines = _openLanguage == null
                ? [piece]
                : [FenceLine(_openLanguage), piece];

            return TelegramMarkdownConverter.ToTelegramHtml(string.Join('\n', lines)).Length
                   <= maxHtmlLength;
        }

        private List<string> CandidateLines(string line)
        {
            var lines = new List<string>(_committed);

            if (_openLanguage != null)
            {
                lines.Add(FenceLine(_openLanguage));
                lines.AddRange(_codeLines);
            }

            lines.Add(line);

            return lines;
        }

        private string Render()
        {
            var lines = new List<string>(_committed);

            if (_openLanguage != null)
            {
                lines.Add(FenceLine(_openLanguage));
                lines.AddRange(_codeLines);
            }

            // Drops blank lines left at the start or end of a part by splitting on line breaks.
            return string.Join('\n', lines).Trim('\n');
        }

        private static string FenceLine(string language)
        {
            return string.IsNullOrEmpty(language) ? "```" : "```" + language;
        }

        private static bool IsFence(string line)
        {
            return line.TrimStart().StartsWith("```");
        }

        private static string ExtractLanguage(string line)
        {
            var trimmed = line.TrimStart();
            // Text after the three backticks, trimmed, is the language; a bare fence gives an
            // empty language, which FenceLine renders as plain backticks.
            return trimmed.Length > 3 ? trimmed[3..].Trim() : string.Empty;
        }
    }
}
