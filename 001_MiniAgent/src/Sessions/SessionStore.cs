using System.Globalization;
using System.Text;
using System.Text.Json;
using MiniAgent.Providers;
using MiniAgent.Types;

namespace MiniAgent.Sessions;

/// <summary>
/// Chat history persistence in pi's session format: a JSONL file where the first entry is a
/// <c>SessionHeader</c> and every later line is a <c>SessionEntry</c> chained through
/// parentId.
/// </summary>
public class SessionStore : IDisposable
{
    private const string FileExtension = ".jsonl";
    private const string SessionDirectoryName = "agent-sessions";

    // Pi's compactionSummaryPrefix/Suffix: the summary message a compaction entry collapses the
    // history into when the context is rebuilt.
    private const string SummaryMessagePrefix =
        "The conversation history before this point was compacted into the following summary:\n\n<summary>\n";

    private const string SummaryMessageSuffix = "\n</summary>";

    /// <summary>
    /// Append order, including entries adopted from an existing file; the last item supplies the
    /// parent id for the next append.
    /// </summary>
    private readonly List<SessionEntry> entries = [];
    private readonly List<AgentMessage> messages = [];
    private readonly List<SessionEntry> contextEntries = [];
    /// <summary>
    /// Ids already in use, so that a generated id never collides with one read from the file or
    /// appended earlier.
    /// </summary>
    private readonly HashSet<string> entryIds = [];
    private (string Provider, string Model)? lastModel;
    private string? lastThinkingLevel;
    private string? lastSystemPrompt;
    private StreamWriter? writer;
    private bool disposed;

    /// <summary>
    /// A null cwd becomes an empty string, so the Cwd property never returns null.
    /// </summary>
    private SessionStore(string sessionFile, string sessionId, string cwd)
    {
        SessionFile = sessionFile;
        SessionId = sessionId;
        Cwd = cwd ?? string.Empty;
    }

    /// <summary>The full path of the JSONL session file.</summary>
    public string SessionFile { get; }

    /// <summary>The uuid4-hex session id from the header.</summary>
    public string SessionId { get; }

    /// <summary>The cwd recorded in the session header.</summary>
    public string Cwd { get; }

    /// <summary>Every non-header entry, in order.</summary>
    public IReadOnlyList<SessionEntry> Entries => entries;

    /// <summary>Messages that make up the current model context, compactions applied.</summary>
    public IReadOnlyList<AgentMessage> Messages => messages;

    /// <summary>The entry each <see cref="Messages"/> item came from (the summary entry for a
    /// compaction summary message).</summary>
    public IReadOnlyList<SessionEntry> ContextEntries => contextEntries;

    /// <summary>The last recorded provider+model (model_change or assistant message), if any.</summary>
    public (string Provider, string Model)? LastModel => lastModel;

    /// <summary>The last recorded thinking level, if any.</summary>
    public string? LastThinkingLevel => lastThinkingLevel;

    /// <summary>The last recorded system prompt, if any.</summary>
    public string? LastSystemPrompt => lastSystemPrompt;

    /// <summary>The <c>agent-sessions</c> folder under the configured root.</summary>
    public static string ResolveDefaultDirectory(IReadOnlyDictionary<string, string>? variables = null) =>
        Path.Combine(MiniAgentConfig.ResolveRoot(variables), SessionDirectoryName);

    /// <summary>
    /// Starts a new session file in <paramref name="directory"/> (created if missing) whose
    /// name is <c>{timestamp}_{sessionId}.jsonl</c>, and writes pi's session header.
    /// </summary>
    public static SessionStore Create(string directory, string cwd)
    {
        Directory.CreateDirectory(directory);

        var id = Guid.NewGuid().ToString("N");
        // A sortable UTC timestamp in invariant culture, so file names list in creation order
        // whatever the machine's locale.
        var timestamp = DateTime.UtcNow.ToString("yyyyMMddTHHmmss", CultureInfo.InvariantCulture);
        var store = new SessionStore(Path.Combine(directory, $"{timestamp}_{id}{FileExtension}"), id, cwd);
        var header = new SessionHeader { Id = id, Timestamp = SessionTimestamp.Now(), Cwd = cwd };
        // The header is always the first line, which Open requires before any entry.
        store.Write(JsonSerializer.Serialize(header, MiniAgentJson.Options));
        return store;
    }

    /// <summary>
    /// Reads an existing session file, ignoring empty and malformed lines (and, when
    /// <paramref name="warning"/> is given, reporting them). Throws when the file is unreadable
    /// as a session, i.e. missing, missing the first-line header, or containing any entry
    /// before the first valid header.
    /// </summary>
    public static SessionStore Open(string path, Action<string>? warning = null)
    {
        var fullPath = Path.GetFullPath(path);
        if (!File.Exists(fullPath))
            throw new FileNotFoundException("Session file not found: " + fullPath, fullPath);

        SessionHeader? header = null;
        var parsed = new List<SessionEntry>();

        var lineNumber = 0;
        foreach (var line in File.ReadLines(fullPath))
        {
            lineNumber++;
            if (string.IsNullOrWhiteSpace(line))
                continue;

            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(line);
            }
            catch (JsonException ex)
            {
                warning?.Invoke($"{fullPath} line {lineNumber}: skipping malformed entry ({ex.Message})");
                continue;
            }

            // Disposes the parsed document on every path out of this block, including the continue
            // statements and the throw.
            using (document)
            {
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object || !TryGetString(root, "type", out var type))
                {
                    // Pi skips entries without a string type silently (its isSessionHeaderOrEntry
                    // guard), but a malformed line already gets a warning above, so a valid-JSON
                    // entry without a type reads as a data error in a file the store owns.
                    if (warning is not null)
                        warning($"{fullPath} line {lineNumber}: skipping entry without a type");
                    continue;
                }

                // Only the first header defines the session; later ones are ignored and never
                // reach the entry list.
                if (type == "session")
                {
                    if (header is null)
                        header = ReadHeader(root, fullPath);
                    else if (warning is not null) // pi drops duplicate headers silently
                        warning($"{fullPath} line {lineNumber}: ignoring duplicate session header");
                    continue;
                }

                // Any typed entry before a header makes the whole file invalid, even though
                // malformed lines before it were only skipped.
                if (header is null)
                    throw new InvalidDataException("Session file is not a valid pi session, first entry type is \"" +
                        type + "\": " + fullPath);

                try
                {
                    var entry = root.Deserialize<SessionEntry>(MiniAgentJson.Options);
                    // A JSON null never reaches this point, because the root was already checked
                    // to be an object.
                    if (entry is not null)
                        parsed.Add(entry);
                }
                catch (JsonException ex)
                {
                    // A malformed line after the header is skipped with a warning; only the
                    // missing header is fatal (pi's loadEntriesFromFile).
                    if (warning is not null)
                        warning($"{fullPath} line {lineNumber}: {ex.Message}");
                }
            }
        }

        if (header is null)
            throw new InvalidDataException("Session file is not a valid pi session, no session header: " + fullPath);

        // A session truncated mid-append can lack its final newline; the next append must not
        // concatenate its line onto that partial entry.
        RepairTrailingNewline(fullPath);

        // Entries are adopted in file order, so the parent fallback and the context tracking
        // replay the history as it was written.
        var store = new SessionStore(fullPath, header.Id, header.Cwd);
        foreach (var entry in parsed)
            store.Adopt(entry);
        return store;
    }

    /// <summary>
    /// Appends a new entry. <see cref="SessionEntry.ParentId"/> is always set to the current
    /// last entry's id (or <c>null</c> for the first one), matching pi's append operations; a
    /// missing id/timestamp is filled in.
    /// </summary>
    public void Append(SessionEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (disposed)
            throw new ObjectDisposedException(nameof(SessionStore));

        // An id or timestamp that the caller supplies is kept as it is; only an empty value is
        // generated.
        if (string.IsNullOrEmpty(entry.Id))
            entry.Id = SessionEntryId.Next(entryIds);
        if (string.IsNullOrEmpty(entry.Timestamp))
            entry.Timestamp = SessionTimestamp.Now();
        // Overwrites any parent id the caller set, so appended entries always form a linear chain.
        entry.ParentId = entries.Count > 0 ? entries[^1].Id : null;

        entries.Add(entry);
        // The entry is added to memory before the write; if the write throws, memory already holds
        // an entry that the file lacks.
        entryIds.Add(entry.Id);
        Track(entry);
        Write(JsonSerializer.Serialize(entry, typeof(SessionEntry), MiniAgentJson.Options));
    }

    public void Dispose()
    {
        if (disposed)
            return;
        // Setting the flag first makes a second Dispose call a no-op, and Append then throws.
        disposed = true;
        writer?.Dispose();
    }

    /// <summary>Keeps an entry read from an existing file as-is, filling a missing parent chain.</summary>
    private void Adopt(SessionEntry entry)
    {
        if (string.IsNullOrEmpty(entry.Id))
            entry.Id = SessionEntryId.Next(entryIds);
        // Unlike Append, an explicit parent id read from the file is kept; only a null one is
        // linked to the previous entry.
        entry.ParentId ??= entries.Count > 0 ? entries[^1].Id : null;
        entries.Add(entry);
        entryIds.Add(entry.Id);
        Track(entry);
    }

    /// <summary>Updates the context-shaping state for an entry that carries a message, model
    /// change, thinking level, system prompt or compaction.</summary>
    private void Track(SessionEntry entry)
    {
        switch (entry)
        {
            // A message entry with a null message changes nothing here.
            case SessionMessageEntry { Message: { } message }:
                messages.Add(message);
                contextEntries.Add(entry);
                // An assistant message counts as a model choice only when it names both the
                // provider and the model.
                if (message is AssistantMessage { Provider: { } provider, Model: { } modelId })
                    lastModel = (provider, modelId);
                break;
            case ModelChangeEntry modelChange:
                lastModel = (modelChange.Provider, modelChange.ModelId);
                break;
            case ThinkingLevelChangeEntry thinking:
                lastThinkingLevel = thinking.ThinkingLevel;
                break;
            case SystemPromptEntry systemPrompt:
                lastSystemPrompt = systemPrompt.Prompt;
                break;
            // A later compaction discards the view that an earlier one built, because
            // RebuildContextView starts by clearing.
            case SessionCompactionEntry compaction:
                RebuildContextView(compaction);
                break;
        }
    }

    /// <summary>
    /// Pi's buildSessionContext compaction branch: the summary message, then every message from
    /// the kept boundary onward, older entries already in the view dropped.
    /// </summary>
    private void RebuildContextView(SessionCompactionEntry compaction)
    {
        // Entries read before this compaction are dropped from the view; entries read after it are
        // added again by Track.
        messages.Clear();
        contextEntries.Clear();

        messages.Add(
            new UserMessage(SummaryMessagePrefix + compaction.Summary + SummaryMessageSuffix)
            {
                // The compaction entry's recorded time, i.e. when the compaction happened.
                Timestamp = SummaryTimestamp(compaction.Timestamp),
            });
        contextEntries.Add(compaction);

        var keeping = false;
        // Track runs after the entry has been added, so this index finds the compaction itself;
        // only earlier entries are scanned.
        var compactionIndex = entries.IndexOf(compaction);
        for (var index = 0; index < compactionIndex; index++)
        {
            var entry = entries[index];
            // If no earlier entry has this id, nothing is kept and the context holds only the
            // summary.
            if (entry.Id == compaction.FirstKeptEntryId)
                keeping = true;
            if (!keeping)
                continue;
            if (entry is SessionMessageEntry { Message: { } message })
            {
                messages.Add(message);
                contextEntries.Add(entry);
            }
        }
    }

    /// <summary>
    /// Pi's summary timestamp rule: <c>new Date(entry.timestamp).getTime()</c>, parseable ISO
    /// strings only; anything else falls back to <see cref="DateTimeOffset.UtcNow"/>.
    /// </summary>
    private static long SummaryTimestamp(string isoTimestamp) =>
        DateTimeOffset.TryParse(isoTimestamp, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed.ToUnixTimeMilliseconds()
            : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>Writes one line through the append handle, opened lazily on the first write.</summary>
    private void Write(string line)
    {
        // FileShare.Read lets other readers open the file while the handle is held open for
        // further appends.
        writer ??= new StreamWriter(
            new FileStream(SessionFile, FileMode.Append, FileAccess.Write, FileShare.Read),
            new UTF8Encoding(false));
        writer.Write(line);
        writer.Write('\n'); // pi's session-manager terminates JSONL lines with LF everywhere
        // The flush after each line puts every entry on disk one by one, which limits a crash to
        // losing at most the partial last line.
        writer.Flush();
    }

    /// <summary>
    /// Adds a <c>\n</c> when the file does not end with one, so an appended entry never
    /// concatenates onto a partial final entry left by a crash mid-append.
    /// </summary>
    private static void RepairTrailingNewline(string path)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
        // An empty file has no last byte to seek back to.
        if (file.Length == 0)
            return;
        file.Seek(-1, SeekOrigin.End);
        if (file.ReadByte() == '\n')
            return;
        // After ReadByte the position is already at the end; seeking there again keeps the intent
        // explicit.
        file.Seek(0, SeekOrigin.End);
        file.WriteByte((byte)'\n');
    }

    /// <summary>
    /// Reads the header fields by name rather than through the shared deserializer: a line that
    /// must become the header is identified by its <c>type</c>, so malformed header fields are
    /// ordinary data errors.
    /// </summary>
    private static SessionHeader ReadHeader(JsonElement root, string fullPath)
    {
        if (!TryGetString(root, "id", out var id))
            throw new InvalidDataException("Session header has no session id: " + fullPath);
        return new SessionHeader
        {
            Id = id,
            Timestamp = GetString(root, "timestamp"),
            Cwd = GetString(root, "cwd"),
        };
    }

    private static string? GetString(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object &&
        root.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static bool TryGetString(JsonElement root, string name, out string value)
    {
        // The null-forgiving operator is tolerated because callers read value only when the method
        // returns true.
        value = GetString(root, name)!;
        return value is not null;
    }
}
