using Agent.Hubs;
using Microsoft.AspNetCore.SignalR;

namespace Agent.Services.SpeechRecognition;

/// <summary>
/// Drives live `recordAndTranscribeStreamed` sessions: buffers audio per stream and
/// periodically transcribes it.
///
/// Streaming strategy: the chunks accumulated since the last commit are re-transcribed
/// every tick as one PCM buffer. Segments whose text matches across two consecutive ticks
/// are promoted to final and the audio buffer is trimmed up to them. Once the tail grows
/// past MaxTailBytes, all but its trailing segment are promoted. The partial always mirrors
/// the audio that is still buffered.
/// </summary>
public class SpeechStreamService : IDisposable
{
    /// <summary>
    /// Ticks are rate-limited to at most one every 400 ms; chunks that arrive sooner only add to
    /// the buffer and wait for a later tick.
    /// </summary>
    private static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(400);

    /// <summary>Raw PCM: 16 kHz mono Int16 little-endian = 32000 bytes per second.</summary>
    private const int BytesPerSecond = 16000 * 2;

    /// <summary>A tick may run once this much unfinalized audio has accumulated.</summary>
    private const int MinTailBytes = 16000;

    /// <summary>Above this, every segment except the trailing one is promoted even if it is
    /// still unmatched, so the tail cannot grow without bound.</summary>
    private const int MaxTailBytes = 960_000;

    private readonly ILogger<SpeechStreamService> _logger;
    private readonly IHubContext<SvelteChatHub> _hub;
    private readonly FasterWhisperTranscriber _fasterWhisper;

    /// <summary>
    /// Keyed by session id and guarded by _sessionsLock, because hub calls for different streams
    /// can arrive concurrently.
    /// </summary>
    private readonly Dictionary<string, SpeechStreamSession> _sessions = new();
    private readonly Lock _sessionsLock = new();

    public SpeechStreamService(
        IHubContext<SvelteChatHub> hub,
        FasterWhisperTranscriber fasterWhisper,
        ILogger<SpeechStreamService> logger)
    {
        _hub = hub;
        _fasterWhisper = fasterWhisper;
        _logger = logger;
    }

    public async Task<string?> StartAsync(string connectionId, string language, string ggmlModelName)
    {
        try
        {
            // When the engine cannot be made ready, no session is registered and the caller
            // receives null instead of a stream id.
            if (!await _fasterWhisper.EnsureReadyAsync(ggmlModelName))
                return null;

            var session = new SpeechStreamSession(
                connectionId,
                string.IsNullOrWhiteSpace(language) ? "auto" : language,
                ggmlModelName,
                _fasterWhisper,
                _hub,
                _logger);

            using (_sessionsLock.EnterScope())
            {
                // The session is added only after it is fully constructed, so AppendChunk never
                // sees a half-built session.
                _sessions[session.Id] = session;
            }

            return session.Id;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start a speech stream");
            return null;
        }
    }

    public void AppendChunk(string streamId, byte[] pcm)
    {
        SpeechStreamSession session;

        using (_sessionsLock.EnterScope())
        {
            // Chunks for an unknown or already stopped stream are silently dropped.
            if (!_sessions.TryGetValue(streamId, out var found))
                return;

            session = found;
        }

        // Append runs outside the service lock so that one slow session cannot block lookups for
        // the others.
        session.Append(pcm);
    }

    /// <summary>Removes the stream and flushes its final tick in the background.</summary>
    public Task StopAsync(string streamId)
    {
        SpeechStreamSession session;

        using (_sessionsLock.EnterScope())
        {
            if (!_sessions.TryGetValue(streamId, out var found))
                return Task.CompletedTask;

            // The stream is removed before flushing, so late chunks for it are ignored rather than
            // appended to a buffer that is being disposed.
            _sessions.Remove(streamId);
            session = found;
        }

        // Fire-and-forget: FinishAsync catches and logs its own failures and always disposes the
        // session, so the caller does not wait for the final transcription.
        _ = session.FinishAsync();
        return Task.CompletedTask;
    }

    /// <summary>Drops every stream owned by a disconnected connection. Emits no events.</summary>
    public void DropConnection(string connectionId)
    {
        List<SpeechStreamSession> dropped;

        using (_sessionsLock.EnterScope())
        {
            dropped = _sessions.Values.Where(s => s.ConnectionId == connectionId).ToList();

            foreach (var session in dropped)
                _sessions.Remove(session.Id);
        }

        // Sessions are disposed outside the lock; disposal takes each session's own buffer lock,
        // and the two locks are never held together.
        foreach (var session in dropped)
            session.Dispose();
    }

    public void Dispose()
    {
        List<SpeechStreamSession> all;

        using (_sessionsLock.EnterScope())
        {
            all = _sessions.Values.ToList();
            _sessions.Clear();
        }

        foreach (var session in all)
            session.Dispose();
    }

    private sealed class SpeechStreamSession : IDisposable
    {
        private readonly FasterWhisperTranscriber _engine;
        private readonly IHubContext<SvelteChatHub> _hub;
        private readonly ILogger _logger;
        /// <summary>
        /// Allows at most one tick per session at a time, so _committedBytes, _previousSegments and
        /// _pinnedLanguage are only mutated by one tick.
        /// </summary>
        private readonly SemaphoreSlim _tickGate = new(1, 1);
        /// <summary>
        /// Guards only _pcm and _committedBytes, which Append touches from the caller's thread
        /// while a tick runs.
        /// </summary>
        private readonly Lock _bufferLock = new();

        /// <summary>PCM accumulated since the last commit. Always starts on a segment boundary.</summary>
        private readonly List<byte> _pcm = [];

        /// <summary>
        /// Bytes at the front of _pcm already promoted to final; TrimCommitted removes them and
        /// resets this value to 0.
        /// </summary>
        private int _committedBytes;

        /// <summary>
        /// Whisper's segments for the current unfinalized tail from the previous tick.
        /// Replaced whenever the tail is trimmed.
        /// </summary>
        private List<WhisperSegment> _previousSegments = new();

        /// <summary>The detected language, pinned after the first tick that reports one so later ticks stay consistent.</summary>
        private string? _pinnedLanguage;

        private DateTime _lastTickUtc = DateTime.MinValue;

        public SpeechStreamSession(
            string connectionId,
            string language,
            string ggmlModelName,
            FasterWhisperTranscriber engine,
            IHubContext<SvelteChatHub> hub,
            ILogger logger)
        {
            ConnectionId = connectionId;
            Language = language;
            ModelGgmlName = ggmlModelName;
            _engine = engine;
            _hub = hub;
            _logger = logger;
            Id = Guid.NewGuid().ToString("N");
        }

        public string Id { get; }
        public string ConnectionId { get; }
        public string Language { get; }
        public string ModelGgmlName { get; }

        public void Append(byte[] pcm)
        {
            using (_bufferLock.EnterScope())
                _pcm.AddRange(pcm);

            // Every append attempts a tick; the gate and the interval check in RunTickAsync decide
            // whether it actually runs.
            _ = TickAsync(isFinal: false);
        }

        /// <summary>
        /// Waits for an in-flight tick to finish, flushes everything accumulated during it,
        /// then releases the audio buffer.
        /// </summary>
        public async Task FinishAsync()
        {
            try
            {
                // Unlike TickAsync, this waits for the gate, so the final flush is never skipped
                // and sees every byte appended before it.
                await _tickGate.WaitAsync();
                try
                {
                    await RunTickAsync(isFinal: true);
                }
                finally
                {
                    _tickGate.Release();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Speech stream final flush failed");
                // Still send an event carrying the final flag.
                await SendAsync(finalDelta: "", interim: "", isFinal: true);
            }
            finally
            {
                // Disposal happens even when the flush throws, so the buffer is always released.
                Dispose();
            }
        }

        private async Task TickAsync(bool isFinal)
        {
            // Non-blocking: a tick that finds the gate taken is skipped; a later one
            // still sees every appended byte in its snapshot.
            if (!await _tickGate.WaitAsync(0))
                return;

            try
            {
                await RunTickAsync(isFinal);
            }
            finally
            {
                _tickGate.Release();
            }
        }

        private async Task RunTickAsync(bool isFinal)
        {
            if (!isFinal)
            {
                var elapsed = DateTime.UtcNow - _lastTickUtc;
                // Both conditions must hold for a non-final tick to run; a final tick bypasses
                // them so short trailing audio is still transcribed.
                if (elapsed < TickInterval || UnfinalizedBytes() < MinTailBytes)
                    return;
            }

            // Stamped before transcription, so the interval is measured from when a tick starts,
            // not when it ends.
            _lastTickUtc = DateTime.UtcNow;

            var tail = SnapshotTail();
            if (tail.Length == 0)
            {
                if (isFinal)
                    await SendAsync(finalDelta: "", interim: "", isFinal: true);

                return;
            }

            var languageHint = _pinnedLanguage ?? Language;
            var result = await _engine.TranscribePcmAsync(tail, ModelGgmlName, languageHint);
            if (result is null)
            {
                if (isFinal)
                    await SendAsync(finalDelta: "", interim: "", isFinal: true);

                return;
            }

            if (_pinnedLanguage is null && !string.IsNullOrEmpty(result.Language))
                _pinnedLanguage = result.Language;

            await CommitAsync(result, tail.Length, isFinal);
        }

        private int UnfinalizedBytes()
        {
            using (_bufferLock.EnterScope())
                return _pcm.Count - _committedBytes;
        }

        private void TrimCommitted()
        {
            using (_bufferLock.EnterScope())
            {
                if (_committedBytes <= 0)
                    return;

                _pcm.RemoveRange(0, _committedBytes);
                _committedBytes = 0;
            }
        }

        private byte[] SnapshotTail()
        {
            using (_bufferLock.EnterScope())
            {
                var length = _pcm.Count - _committedBytes;
                if (length <= 0)
                    return [];

                var tail = new byte[length];
                _pcm.CopyTo(_committedBytes, tail, 0, length);
                return tail;
            }
        }

        private async Task CommitAsync(WhisperTranscription result, int tailLength, bool isFinal)
        {
            // After TrimCommitted, _committedBytes is 0 at the start of each tick, so this offset
            // is normally 0 s; for example 16000 bytes would shift timings by 0.5 s.
            var tailStartSeconds = (double)_committedBytes / BytesPerSecond;

            // Segment timings are tail-local; shift them by the committed offset once.
            var segments = result.Segments
                .Select(s => new WhisperSegment(
                    (float)(tailStartSeconds + s.StartSeconds),
                    (float)(tailStartSeconds + s.EndSeconds),
                    s.Text))
                .ToList();

            // A segment is final once it reappears, unchanged, at the same leading position
            // on the next tick. Stop at the first mismatch so the promoted text stays a clean
            // prefix of what will be displayed.
            var matched = 0;
            while (matched < segments.Count
                && matched < _previousSegments.Count
                && Normalize(segments[matched].Text) == Normalize(_previousSegments[matched].Text))
            {
                matched++;
            }

            if (isFinal)
            {
                // On the final tick every segment is promoted, including unmatched ones, since no
                // later tick will confirm them.
                matched = segments.Count;
            }
            else if (tailLength > MaxTailBytes)
            {
                // Force-promote: leave only the trailing segment as the still-changing
                // partial, so a long tail cannot keep growing while unmatched.
                matched = Math.Max(matched, segments.Count - 1);
            }

            var committedText = "";

            if (matched > 0)
            {
                for (var i = 0; i < matched; i++)
                    committedText += segments[i].Text + " ";

                // Advance the cut to the audio the remaining segments describe; when the
                // whole tail was promoted, cut at the end of the given audio instead.
                var newCommitted = matched < segments.Count
                    ? _committedBytes + ((int)(segments[matched].StartSeconds * BytesPerSecond) & ~1)
                    : _committedBytes + tailLength;

                // Math.Max keeps the cut from moving backwards if a segment reports a negative
                // start.
                _committedBytes = Math.Max(_committedBytes, newCommitted);
                // Trimming immediately keeps the invariant that _pcm starts at a segment boundary
                // for the next tick's tail-local timings.
                TrimCommitted();

                // The kept segments become the baseline for matching on the next tick, whose tail
                // begins where they begin.
                _previousSegments = segments.Skip(matched).ToList();
            }
            else
            {
                // With nothing promoted, the whole result becomes the baseline that the next tick
                // must reproduce.
                _previousSegments = segments;
            }

            // The visible partial mirrors exactly the audio still buffered.
            var interim = string.Join(" ", _previousSegments.Select(s => s.Text));

            await SendAsync(committedText.Trim(), interim, isFinal);
        }

        /// <summary>Comparison key: letters and digits only, case-folded.</summary>
        private static string Normalize(string text)
        {
            // A null text normalizes to an empty key, so two null or punctuation-only segments
            // compare as equal.
            var chars = text is null ? [] : text.Where(char.IsLetterOrDigit).ToArray();
            return new string(chars).ToLowerInvariant();
        }

        private async Task SendAsync(string finalDelta, string interim, bool isFinal)
        {
            try
            {
                await _hub.Clients.Client(ConnectionId).SendAsync(
                    "speechStreamResult",
                    new { streamId = Id, finalDelta, interim, isFinal });
            }
            catch (Exception ex)
            {
                // Send failures are logged and swallowed, so a closed client connection never
                // fails a tick or the final flush.
                _logger.LogError(ex, "Failed to send a speech stream event");
            }
        }

        public void Dispose()
        {
            using (_bufferLock.EnterScope())
            {
                // Appends that arrive after disposal still add to the cleared list; clearing here
                // only releases what was buffered.
                _pcm.Clear();
                _committedBytes = 0;
            }
        }
    }
}

/// <param name="StartSeconds">Segment start, tail-local before <c>CommitAsync</c> shifts it.</param>
/// <param name="EndSeconds">Segment end, in the same time base as <paramref name="StartSeconds"/>.</param>
/// <param name="Text">The segment text.</param>
public sealed record WhisperSegment(float StartSeconds, float EndSeconds, string Text);
