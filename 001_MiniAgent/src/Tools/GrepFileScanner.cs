/*
 * Scans one file for grep, reading 16K-char blocks into a pooled buffer and splitting lines on \n,
 * \r\n or a lone \r. Lines that span blocks are assembled in a growable carry array. Each line
 * goes through ProcessLine, which feeds pending after-context first, then tests the match
 * delegate, then updates a sliding queue of before-context. Scanning stops once maxMatches is
 * reached and every group's after-context is filled.
 */
using System.Buffers;
using System.Text;
using System.Text.RegularExpressions;

namespace MiniAgent.Tools;

/// <summary>
/// Line-at-a-time file scan shared by every grep output mode. Matched lines and context
/// lines are stored as already-truncated display strings — rendered exactly once per
/// displayed line — rather than buffering whole files, so memory stays bounded by
/// maxMatches plus the context window.
/// </summary>
internal sealed class GrepFileScanner
{
    private const int BufferChars = 16 * 1024;

    private readonly GrepLineMatcher matches;
    private readonly int contextLines;
    private readonly int maxMatches;

    public GrepFileScanner(GrepLineMatcher matches, int contextLines, int maxMatches)
    {
        this.matches = matches;
        this.contextLines = contextLines;
        this.maxMatches = maxMatches;
    }

    /// <summary>
    /// Returns one group per matched line with its context lines. Returns null for an unreadable
    /// file or one containing NUL, which counts as binary.
    /// </summary>
    public List<GrepMatchGroup>? Scan(string absolutePath, string displayPath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var buffer = ArrayPool<char>.Shared.Rent(BufferChars);
        try
        {
            // The partial line carried across blocks, grown only when it outgrows its capacity.
            var carry = Array.Empty<char>();
            var carryLength = 0;

            // Before-context of the next match, and matches still collecting after-context.
            Queue<(int Number, string Text)>? preceding = null;
            List<(GrepMatchGroup Group, int Remaining)>? pending = null;
            var lineNumber = 1;
            var matchCount = 0;
            var binary = false;
            List<GrepMatchGroup>? result = null;

            // Once the match cap is hit and no group still awaits after-context, the rest of the
            // file is never read.
            bool FileDone() => binary || (matchCount >= maxMatches && (pending == null || pending.Count == 0));

            void CompleteLine(ReadOnlySpan<char> tail)
            {
                // With an empty carry the line lies wholly in the current block and is processed
                // in place without copying.
                if (carryLength == 0)
                {
                    ProcessLine(tail);
                    return;
                }

                AppendToCarry(tail);
                ProcessLine(carry.AsSpan(0, carryLength));
                carryLength = 0;
            }

            void ProcessLine(ReadOnlySpan<char> line)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (line.Contains('\0'))
                {
                    binary = true;
                    // Clearing the result discards matches already found, so a NUL anywhere before
                    // the stop point rejects the whole file.
                    result = null;
                    return;
                }

                if (pending != null)
                {
                    for (var i = 0; i < pending.Count; i++)
                    {
                        var (group, remaining) = pending[i];
                        if (remaining > 0)
                        {
                            RenderLine(group, lineNumber, isMatch: false, line);
                            pending[i] = (group, remaining - 1);
                        }
                    }

                    // Groups with complete after-context drop out; FileDone waits for this list to
                    // empty.
                    pending.RemoveAll(entry => entry.Remaining == 0);
                }

                // After maxMatches, later lines are not tested, only rendered as after-context for
                // groups still pending.
                if (matchCount < maxMatches && matches(line))
                {
                    matchCount++;
                    result ??= new List<GrepMatchGroup>();
                    var group = new GrepMatchGroup();
                    if (preceding != null)
                    {
                        foreach (var (number, text) in preceding)
                        {
                            RenderLine(group, number, isMatch: false, text);
                        }
                    }
                    RenderLine(group, lineNumber, isMatch: true, line);
                    result.Add(group);

                    if (contextLines > 0)
                    {
                        pending ??= new List<(GrepMatchGroup Group, int Remaining)>();
                        pending.Add((group, contextLines));
                    }
                }
                if (contextLines > 0 && matchCount < maxMatches)
                {
                    preceding ??= new Queue<(int Number, string Text)>();
                    preceding.Enqueue((lineNumber, line.ToString()));
                    while (preceding.Count > contextLines)
                    {
                        preceding.Dequeue();
                    }
                }

                lineNumber++;
            }

            void RenderLine(GrepMatchGroup group, int number, bool isMatch, ReadOnlySpan<char> text)
            {
                // Each displayed line is truncated once, here, with its truncation flag kept next
                // to the text.
                var (rendered, wasTruncated) = OutputTruncator.TruncateLine(text.ToString(), 500);
                group.Lines.Add(($"{displayPath}{(isMatch ? ":" : "-")}{number}{(isMatch ? ": " : "- ")}{rendered}", wasTruncated));
            }

            void AppendToCarry(ReadOnlySpan<char> span)
            {
                if (carryLength + span.Length > carry.Length)
                {
                    // Capacity at least doubles from BufferChars, so a very long line costs
                    // amortized linear copying.
                    var grown = new char[Math.Max(BufferChars, carry.Length * 2)];
                    carry.AsSpan(0, carryLength).CopyTo(grown);
                    carry = grown;
                }

                span.CopyTo(carry.AsSpan(carryLength));
                carryLength += span.Length;
            }

            using var reader = new StreamReader(absolutePath, Encoding.UTF8);
            int read;
            // A \r ending a block is only a line terminator once we know the next block does
            // not start with \n, so the file tail is always staged into the carry first —
            // checking blocks in isolation would double-count CRLF lines spanning a boundary.
            var crPending = false;
            while (!FileDone() && (read = reader.ReadBlock(buffer, 0, BufferChars)) > 0)
            {
                int position = 0;
                // A \r held back from the previous block ends that line now, and a \n opening this
                // block is skipped as the rest of the same CRLF.
                if (crPending)
                {
                    crPending = false;
                    CompleteLine(ReadOnlySpan<char>.Empty);
                    position = buffer[0] == '\n' ? 1 : 0;
                }

                ReadOnlySpan<char> chunk = buffer.AsSpan(position, read - position);

                while (position < read && !FileDone())
                {
                    var index = chunk.IndexOfAny('\r', '\n');
                    if (index < 0)
                    {
                        // No terminator remains in this block, so its rest waits in the carry for
                        // the next block.
                        AppendToCarry(chunk);
                        break;
                    }

                    if (chunk[index] == '\n')
                    {
                        CompleteLine(chunk[..index]);
                        position += index + 1;
                    }
                    else if (index + 1 < chunk.Length)
                    {
                        CompleteLine(chunk[..index]);
                        // A \r followed by \n is consumed as one terminator; a lone \r ends the
                        // line by itself.
                        position += index + (chunk[index + 1] == '\n' ? 2 : 1);
                    }
                    else
                    {
                        AppendToCarry(chunk[..index]);
                        crPending = true;
                        break;
                    }

                    chunk = buffer.AsSpan(position, read - position);
                }
            }

            // If the scan did not stop early, the remaining carry is processed as the last line,
            // even when it is empty after a final newline.
            if (!FileDone())
            {
                if (crPending)
                {
                    CompleteLine(ReadOnlySpan<char>.Empty);
                }

                ProcessLine(carry.AsSpan(0, carryLength));
            }

            // A text file with no matches also yields null, because result is only created on the
            // first match.
            return binary ? null : result;
        }
        catch (Exception exception) when (exception is not OperationCanceledException and not RegexMatchTimeoutException)
        {
            // Read and decode errors yield null like a binary file, while cancellation and regex
            // timeouts propagate to the caller.
            return null;
        }
        finally
        {
            // The rented buffer returns to the pool on every exit, including cancellation.
            ArrayPool<char>.Shared.Return(buffer);
        }
    }
}

internal sealed class GrepMatchGroup
{
    /// <summary>
    /// Lines are in display order: before-context, the match, then after-context.
    /// </summary>
    public List<(string Text, bool Truncated)> Lines { get; } = new();
}
