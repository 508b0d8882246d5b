using System.Text;

namespace MiniAgent.Providers;

/// <summary>
/// One dispatched SSE event; either field may be null, but Flush never builds one with both null.
/// </summary>
public class SseEvent
{
    public string? Event { get; set; }
    public string? Data { get; set; }
}

public static class SseParser
{
    const string DoneMarker = "[DONE]";

    /// <summary>
    /// Yields one event per blank-line-terminated block, plus a final unterminated block at end of
    /// stream. "[DONE]" data lines are dropped, not yielded.
    /// </summary>
    public static async IAsyncEnumerable<SseEvent> ReadAllAsync(
        Stream stream,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var pending = new StringBuilder();
        string? eventName = null;
        var dataLines = new List<string>();

        var decoder = System.Text.Encoding.UTF8.GetDecoder();
        var bytes = new byte[8192];
        var chars = new char[8192];

        for (;;)
        {
            var read = await stream.ReadAsync(bytes.AsMemory(0, bytes.Length), cancellationToken);

            // A zero-byte read is end of stream; leftovers are drained in order: decoder, partial
            // line, then any open event.
            if (read == 0)
            {
                // Flushing the decoder pushes out whatever it still holds from the last chunk.
                pending.Append(chars, 0, decoder.GetChars([], 0, 0, chars, 0, flush: true));

                if (pending.Length > 0)
                {
                    var trailing = pending.ToString();
                    pending.Clear();

                    // A final line with no terminator is still decoded, so its field is not lost.
                    var event_ = DecodeLine(trailing.TrimEnd('\r'), ref eventName, dataLines);
                    if (event_ is not null)
                    {
                        yield return event_;
                    }
                }

                // A stream that ends without a closing blank line still yields the event it had
                // begun.
                if (Flush(ref eventName, dataLines) is { } final)
                    yield return final;

                break;
            }

            // GetChars keeps an incomplete multibyte sequence in the decoder across calls, so a
            // codepoint split over a chunk boundary still decodes.
            var count = decoder.GetChars(bytes, 0, read, chars, 0);
            pending.Append(chars, 0, count);

            // Several lines may arrive in one chunk, and a chunk may end mid-line; the remainder
            // waits in pending for more bytes.
            while (TakeLine(pending, out var line))
            {
                if (DecodeLine(line!, ref eventName, dataLines) is { } event_)
                    yield return event_;
            }
        }
    }

    /// <summary>
    /// Peels one complete line off the front of <paramref name="pending"/>. A line ends at LF;
    /// a CR directly before that LF is dropped with it.
    /// </summary>
    static bool TakeLine(StringBuilder pending, out string? line)
    {
        // A bare CR is not a line end here; only LF splits lines.
        for (var i = 0; i < pending.Length; i++)
        {
            if (pending[i] != '\n')
                continue;

            var end = i;
            if (end > 0 && pending[end - 1] == '\r')
                end--;

            line = pending.ToString(0, end);
            pending.Remove(0, i + 1);
            return true;
        }

        line = null;
        return false;
    }

    /// <summary>
    /// Classifies one complete line and reports the event it closes off, if any. Reads the SSE
    /// field name as everything up to the first colon and the value as everything after it, so a
    /// line with no colon at all is a field on its own with an empty value.
    /// </summary>
    static SseEvent? DecodeLine(string line, ref string? eventName, List<string> dataLines)
    {
        if (line.Length == 0)
            return Flush(ref eventName, dataLines);

        // Lines starting with a colon are comments, often used as keep-alives.
        if (line[0] == ':')
            return null;

        var colon = line.IndexOf(':');
        var field = colon < 0 ? line : line[..colon];
        var value = colon < 0 ? string.Empty : line[(colon + 1)..];

        // A single space right after the colon is framing, not part of the value; anything more
        // is part of the value as written.
        if (value.StartsWith(' '))
            value = value[1..];

        switch (field)
        {
            case "event":
                eventName = value;
                break;
            case "data":
                // The terminator is filtered per line, so a block whose only data is "[DONE]"
                // yields an event only if it also named an event.
                if (value != DoneMarker)
                    dataLines.Add(value);
                break;
            // "id" and "retry" carry connection/reconnection concerns this client has no use for;
            // they are ignored rather than treated as framing errors.
        }
        return null;

    }

    /// <summary>
    /// Emits nothing for an empty block, so consecutive blank lines produce no empty events.
    /// Multiple data lines join with "\n": "a" and "b" give "a\nb".
    /// </summary>
    static SseEvent? Flush(ref string? eventName, List<string> dataLines)
    {
        if (eventName is null && dataLines.Count == 0)
            return null;

        var event_ = new SseEvent
        {
            Event = eventName,
            Data = dataLines.Count > 0 ? string.Join("\n", dataLines) : null,
        };

        eventName = null;
        dataLines.Clear();
        return event_;
    }
}
