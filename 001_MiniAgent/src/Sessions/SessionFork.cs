namespace MiniAgent.Sessions;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using MiniAgent.Types;

/// <summary>
/// Forks an existing session file into a new session file in the same
/// directory, copying the source up to — but excluding — the opening user
/// message of a matched conversation turn, or through the end of that turn.
/// </summary>
/// <remarks>
/// <para>
/// A *turn* starts at a user message (a string <c>content</c>, or a
/// <c>content</c> array whose <c>text</c> blocks are concatenated) and runs up
/// to the line before the next user message. The target turn is identified by
/// its <em>exact</em> user text and a 0-based occurrence index, counted over
/// earlier user messages with that same exact text from the file's start.
/// </para>
/// <para>
/// The latest control-state line of each kind (model change, thinking level
/// change, system prompt) that lies at or after the cut is appended after the
/// copied lines, so the fork carries the source's latest state.
/// </para>
/// <para>
/// Copied lines are written verbatim. Malformed lines and lines without a
/// type are skipped.
/// </para>
/// </remarks>
public static class SessionFork
{
    private const string FileExtension = ".jsonl";

    /// <summary>
    /// These entries set state rather than conversation. The latest one of each kind is kept even
    /// when the cut would drop it.
    /// </summary>
    private static readonly string[] ControlStateTypes =
    [
        "model_change",
        "thinking_level_change",
        "system_prompt",
    ];

    /// <summary>
    /// Forks <paramref name="sourceFile"/> at the selected turn.
    /// </summary>
    /// <param name="sourceFile">Path to an existing session file.</param>
    /// <param name="userText">
    /// Exact (ordinal, case-sensitive) text of the turn's opening user message,
    /// for string and array content alike.
    /// </param>
    /// <param name="occurrence">
    /// 0-based index of the user message with <paramref name="userText"/> to
    /// anchor on, counted from the start of the file.
    /// </param>
    /// <param name="keepTargetTurn">
    /// When <see langword="false"/>, the fork keeps only what precedes the
    /// matched turn's user message. When <see langword="true"/>, the fork also
    /// keeps the matched turn's user message and every subsequent line of that
    /// turn.
    /// </param>
    /// <param name="warning">
    /// Optional diagnostic callback for skipped lines, invoked once per line,
    /// in file order.
    /// </param>
    /// <exception cref="FileNotFoundException">
    /// <paramref name="sourceFile"/> does not exist.
    /// </exception>
    /// <exception cref="InvalidOperationException">
    /// No user message with the exact text and the requested occurrence index
    /// is present.
    /// </exception>
    /// <exception cref="IOException">
    /// The destination file already exists, the source is not a valid session,
    /// or the destination cannot be written.
    /// </exception>
    /// <returns>The forked file path and the new session's GUID.</returns>
    public static ForkResult Fork(
        string sourceFile,
        string userText,
        int occurrence,
        bool keepTargetTurn,
        Action<string>? warning = null)
    {
        var source = Path.GetFullPath(sourceFile);
        if (!File.Exists(source))
        {
            throw new FileNotFoundException($"Session file not found: {source}", source);
        }

        var file = ReadSource(source, warning);

        // The anchor indexes Entries, which excludes the header and blank, malformed or typeless
        // lines, so it is not a file line number.
        var anchor = FindAnchor(file.Entries, userText, occurrence);
        if (anchor < 0)
        {
            throw new InvalidOperationException(
                $"Session fork anchor not found in {source}: no user message occurrence {occurrence} " +
                $"with the exact text \"{userText}\"");
        }

        // cut is where the copied segment ends — exclusive.
        var cut = keepTargetTurn ? EndOfTurn(file.Entries, anchor) : anchor;

        // Control-state lines to append after the copied segment, tagged with their source index
        // for ordering.
        var kept = new List<(int Index, string Line)>();
        foreach (var type in ControlStateTypes)
        {
            // Searches the whole file, so only the last line of each kind is considered. For
            // example, with model_change at 3 and 9: cut 5 appends line 9, cut 10 appends nothing
            // because 9 is already copied. A model_change at 6 is lost in both cases.
            var index = LastTypeIndex(file.Entries, file.Entries.Count, type);
            if (index >= 0 && index >= cut)
            {
                kept.Add((index, file.Entries[index].Line));
            }
        }

        // Restores source order among appended lines, since ControlStateTypes order is unrelated
        // to file order.
        kept.Sort((left, right) => left.Index.CompareTo(right.Index));

        var directory = Path.GetDirectoryName(source) ?? string.Empty;
        // The "<timestamp>_<id>.jsonl" name is what SessionLocator.ResolveById matches by id.
        var newId = Guid.NewGuid().ToString("N");
        var newFile = Path.Combine(
            directory,
            $"{DateTime.UtcNow.ToString("yyyyMMddTHHmmss", CultureInfo.InvariantCulture)}_{newId}{FileExtension}");

        // A fresh header carries the new id and the source's cwd (null if the source header had
        // none).
        var header = JsonSerializer.Serialize(
            new SessionHeader
            {
                Id = newId,
                Timestamp = SessionTimestamp.Now(),
                Cwd = file.Cwd,
            },
            MiniAgentJson.Options);

        // CreateNew throws instead of overwriting an existing file. Readers may open the file
        // while it is written.
        using var stream = new FileStream(newFile, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        // No BOM, so the header line begins directly with '{'.
        using var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        writer.Write(header);
        // A bare '\n' keeps line endings the same on every platform, unlike WriteLine.
        writer.Write('\n');
        // Lines are copied verbatim, keeping their original ids and parentIds.
        for (var i = 0; i < cut; i++)
        {
            writer.Write(file.Entries[i].Line);
            writer.Write('\n');
        }

        foreach (var entry in kept)
        {
            writer.Write(entry.Line);
            writer.Write('\n');
        }

        writer.Flush();

        // KeptLines counts entry lines only, not the header.
        return new ForkResult { ForkedFile = newFile, SessionId = newId, KeptLines = cut + kept.Count };
    }

    private static SourceFile ReadSource(string fullPath, Action<string>? warning)
    {
        string? cwd = null;
        var hasHeader = false;
        var entries = new List<EntryLine>();

        // ReadWrite sharing lets a session still open for appending be read.
        using (var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var reader = new StreamReader(stream))
        {
            var lineNumber = 0;

            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                lineNumber++;

                // Blank lines are skipped without a warning but still counted, so warnings cite
                // physical line numbers.
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                JsonDocument document;
                try
                {
                    document = JsonDocument.Parse(line);
                }
                catch (JsonException error)
                {
                    warning?.Invoke($"{fullPath} line {lineNumber}: skipping malformed entry ({error.Message})");
                    continue;
                }

                using (document)
                {
                    var root = document.RootElement;
                    if (root.ValueKind != JsonValueKind.Object ||
                        !TryGetString(root, "type", out var type))
                    {
                        if (warning != null)
                        {
                            warning($"{fullPath} line {lineNumber}: skipping entry without a type");
                        }

                        continue;
                    }

                    // The first header wins. Later ones are warned about and dropped.
                    if (type == "session")
                    {
                        if (hasHeader)
                        {
                            if (warning != null)
                            {
                                warning($"{fullPath} line {lineNumber}: ignoring duplicate session header");
                            }

                            continue;
                        }

                        hasHeader = true;
                        cwd = GetString(root, "cwd");

                        continue;
                    }

                    // Any typed entry before a header rejects the file. Malformed or typeless
                    // lines before it only produce warnings.
                    if (!hasHeader)
                    {
                        throw new InvalidDataException(
                            $"Session file is not a valid pi session, first entry type is \"{type}\": {fullPath}");
                    }

                    string? userText = null;
                    // Only user-role messages get UserText, and turn boundaries and anchoring
                    // depend on it.
                    if (type == "message" && TryGetUserText(root, out var text))
                    {
                        userText = text;
                    }

                    entries.Add(new EntryLine(line, type, userText));
                }
            }

            // Reached for empty files and files with no valid header line.
            if (!hasHeader)
            {
                throw new InvalidDataException(
                    $"Session file is not a valid pi session, no session header: {fullPath}");
            }

            return new SourceFile(cwd, entries);
        }
    }

    /// <summary>
    /// Only exact ordinal matches are counted. For texts "a", "b", "a", occurrence 1 returns index
    /// 2. A negative occurrence never matches.
    /// </summary>
    private static int FindAnchor(List<EntryLine> entries, string userText, int occurrence)
    {
        var seen = 0;
        for (var index = 0; index < entries.Count; index++)
        {
            if (entries[index].UserText is { } text && string.Equals(text, userText, StringComparison.Ordinal))
            {
                if (seen == occurrence)
                {
                    return index;
                }

                seen++;
            }
        }

        return -1;
    }

    // A turn ends just before the next user message; when no user message
    // follows, EndOfTurn returns entries.Count.
    private static int EndOfTurn(List<EntryLine> entries, int anchorIndex)
    {
        // Starts past the anchor so the anchor does not end its own turn. For example, with user
        // messages at 0 and 4, EndOfTurn(0) is 4.
        var index = anchorIndex + 1;
        // A user message with empty text (an array with no text blocks) still has non-null
        // UserText and ends the turn.
        while (index < entries.Count && entries[index].UserText == null)
        {
            index++;
        }

        return index;
    }

    /// <summary>
    /// Returns -1 when no entry of that type exists below limit.
    /// </summary>
    private static int LastTypeIndex(List<EntryLine> entries, int limit, string type)
    {
        for (var index = limit - 1; index >= 0; index--)
        {
            if (entries[index].Type == type)
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Extracts text from a user message's <c>content</c> — string content or
    /// the concatenated <c>text</c> of every object block of type
    /// <c>"text"</c> (other block types are skipped). Returns
    /// <see langword="false"/> for malformed entries and non-user roles.
    /// </summary>
    private static bool TryGetUserText(JsonElement root, out string userText)
    {
        // Set only to satisfy the out parameter. Callers use it only when this returns true.
        userText = null!;
        if (!root.TryGetProperty("message", out var message) ||
            message.ValueKind != JsonValueKind.Object ||
            GetString(message, "role") != "user" ||
            !message.TryGetProperty("content", out var content))
        {
            return false;
        }

        switch (content.ValueKind)
        {
            case JsonValueKind.String:
                userText = content.GetString()!;
                return true;
            case JsonValueKind.Array:
                var builder = new StringBuilder();
                foreach (var element in content.EnumerateArray())
                {
                    if (element.ValueKind == JsonValueKind.Object &&
                        GetString(element, "type") == "text" &&
                        element.TryGetProperty("text", out var textValue) &&
                        textValue.ValueKind == JsonValueKind.String)
                    {
                        // Blocks are joined with no separator: ["ab", "c"] gives "abc", which is
                        // what userText must equal.
                        builder.Append(textValue.GetString());
                    }
                }

                userText = builder.ToString();
                return true;
            default:
                return false;
        }
    }

    private static string? GetString(JsonElement root, string name)
        => root.ValueKind == JsonValueKind.Object &&
           root.TryGetProperty(name, out var value) &&
           value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static bool TryGetString(JsonElement root, string name, out string value)
    {
        value = GetString(root, name)!;
        return value is not null;
    }

    /// <summary>Result of <see cref="Fork(string, string, int, bool, Action{string}?)"/>.</summary>
    public sealed class ForkResult
    {
        public string ForkedFile { get; init; } = null!;

        public string SessionId { get; init; } = null!;

        /// <summary>
        /// Copied entries plus appended control-state lines, header excluded.
        /// </summary>
        public int KeptLines { get; init; }
    }

    private sealed class SourceFile
    {
        public SourceFile(string? cwd, List<EntryLine> entries)
        {
            Cwd = cwd;
            Entries = entries;
        }

        public string? Cwd { get; }

        public List<EntryLine> Entries { get; }
    }

    /// <summary>
    /// Line holds the raw text so it can be copied verbatim. UserText is set only for user
    /// messages.
    /// </summary>
    private sealed class EntryLine
    {
        public EntryLine(string line, string type, string? userText)
        {
            Line = line;
            Type = type;
            UserText = userText;
        }

        public string Line { get; }

        public string Type { get; }

        public string? UserText { get; }
    }
}
