using System.Text.RegularExpressions;
using NHibernate;
using NHibernate.Criterion;
using Agent.Data;
using Agent.Data.NHibernate;

namespace Agent.Services;

/// <summary>
/// One-shot copy of every row from a SQLite database into the currently-configured database
/// (PostgreSQL or SQLite). Source rows are read with a separate <see cref="IStatelessSession"/>
/// and inserted into the destination unmodified - same Ids, timestamps and versions - using
/// <see cref="ISession.Replicate"/> with <see cref="ReplicationMode.Overwrite"/>, so the
/// <c>IDENTITY</c> generator is bypassed and references are preserved.
/// </summary>
public class DatabaseMigrationService
{
    // Tables that use a real NHibernate identity generator.
    private static readonly string[] TablesWithIdGenerators =
        { "chats", "chatmessages", "commits", "messagequeues", "permissions", "databasesettings" };

    /// <summary>
    /// {0} is the resolved source file path. Mode=ReadWrite fails rather than creating a missing
    /// file, and Default Timeout waits up to 5 s on a locked file (Microsoft.Data.Sqlite has no
    /// BusyTimeout keyword; it retries a busy file until the command timeout).
    /// </summary>
    private const string SourceConnStringTemplate =
        "Data Source={0};Cache=Shared;Mode=ReadWrite;foreign keys=true;Default Timeout=5";
    /// <summary>
    /// Rows read and flushed per round trip. The session is also cleared after each batch, which
    /// bounds memory use.
    /// </summary>
    private const int BatchSize = 500;
    private readonly ISessionProvider _sessionProvider;
    private readonly ProjectSettingsService _projectSettings;
    private readonly ILogger<DatabaseMigrationService> _logger;

    public DatabaseMigrationService(
        ISessionProvider sessionProvider,
        ProjectSettingsService projectSettings,
        ILogger<DatabaseMigrationService> logger)
    {
        _sessionProvider = sessionProvider;
        _projectSettings = projectSettings;
        _logger = logger;
    }

    public MigrateInfo GetInfo()
    {
        var defaultSqlitePath = _projectSettings.GetDefaultSqlitePath();
        var (dbType, currentSqlitePath) = ResolveCurrentDb();
        var desc = dbType == "postgres" ? "PostgreSQL" : (currentSqlitePath ?? "SQLite");
        // The comparison ignores case, so paths that differ only in letter case count as the same
        // file.
        var sameLocation = dbType == "sqlite" && currentSqlitePath != null
                           && string.Equals(defaultSqlitePath, currentSqlitePath, StringComparison.OrdinalIgnoreCase);
        return new MigrateInfo
        {
            DefaultSqlitePath = defaultSqlitePath,
            DefaultSqliteExists = File.Exists(defaultSqlitePath),
            CurrentDbType = dbType,
            CurrentSqlitePath = currentSqlitePath,
            CurrentDbDescription = desc,
            DefaultSameLocation = sameLocation
        };
    }

    /// <summary>Resolve + validate a candidate source file without copying. Returns the resolved path,
    /// whether it equals the current SQLite DB, and whether the file exists.</summary>
    public (string ResolvedPath, bool IsCurrent, bool Exists) ValidateSource(string? sourcePath)
    {
        var resolved = ResolveSourcePath(sourcePath);
        var (dbType, currentSqlitePath) = ResolveCurrentDb();
        var isCurrent = dbType == "sqlite" && currentSqlitePath != null
                        && string.Equals(resolved, currentSqlitePath, StringComparison.OrdinalIgnoreCase);
        return (resolved, isCurrent, File.Exists(resolved));
    }

    /// <summary>Copy rows from a SQLite source into the configured destination. Idempotent (upserts
    /// by Id), so it can be re-run safely even against a populated target.</summary>
    public MigrateResult Migrate(string? sourcePath, IProgress<MigrateProgress>? progress = null)
    {
        // Checks run before any connection opens: copying a file onto itself is refused, and a
        // missing source throws FileNotFoundException.
        var resolved = ResolveSourcePath(sourcePath);
        var (dbType, currentSqlitePath) = ResolveCurrentDb();
        var isPostgres = dbType == "postgres";
        if (!isPostgres && currentSqlitePath != null
            && string.Equals(resolved, currentSqlitePath, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Source and target are the same database; migration skipped to avoid data duplication.".Translate());
        if (!File.Exists(resolved))
            throw new FileNotFoundException("SQLite database file not found.".Translate(), resolved);

        _logger.LogInformation("Starting SQLite migration from {Source} into {Target}", resolved, isPostgres ? "PostgreSQL" : "SQLite");

        var result = new MigrateResult();
        using var sourceFactory = new NHibernateSessionProvider(string.Format(SourceConnStringTemplate, resolved));
        using var src = sourceFactory.OpenStatelessSession();
        LogSourceCounts(src);

        using var tgt = _sessionProvider.OpenSession();
        // With manual flush, writes go out only at the explicit Flush in each batch, so no
        // auto-flush fires mid-batch while references are being set.
        tgt.FlushMode = FlushMode.Manual;
        using var tx = tgt.BeginTransaction();
        try
        {
            // Parents before children.
            result.Chats = CopyEntities<Chat>(src, tgt, FixChat, "Chat", progress);
            result.ChatMessages = CopyEntities<ChatMessage>(src, tgt, FixChatMessage, "ChatMessage", progress);
            result.Commits = CopyEntities<Commit>(src, tgt, FixCommit, "Commit", progress);
            result.MessageQueues = CopyEntities<MessageQueue>(src, tgt, FixMessageQueue, "MessageQueue", progress);
            result.Permissions = CopyEntities<Permission>(src, tgt, FixNoOp<Permission>, "Permission", progress);
            result.DatabaseSettings = CopyEntities<DatabaseSetting>(src, tgt, FixNoOp<DatabaseSetting>, "DatabaseSetting", progress);

            // Align identity generators (PostgreSQL bigserial sequences / SQLite high-low tables)
            // so future inserts don't collide with the copied ids.
            AdvanceSequences(tgt, isPostgres);
            // The whole copy, including the sequence advance, commits as one transaction, so a
            // failure leaves the destination unchanged.
            tx.Commit();
        }
        catch
        {
            try { tx.Rollback(); } catch { /* already rolled back */ }
            throw;
        }
        // Cached entities from before the copy would be stale after the overwrite, so they are
        // evicted.
        _sessionProvider.EvictAll();

        _logger.LogInformation(
            "Migration complete: chats={Chats}, messages={Messages}, commits={Commits}, messageQueues={MessageQueues}, permissions={Permissions}, databaseSettings={DatabaseSettings}",
            result.Chats, result.ChatMessages, result.Commits, result.MessageQueues, result.Permissions, result.DatabaseSettings);
        return result;
    }

    /// <summary>
    /// Runs the synchronous copy on a thread-pool thread. Progress is reported from that thread.
    /// </summary>
    public Task<MigrateResult> MigrateAsync(string? sourcePath, IProgress<MigrateProgress>? progress = null)
        => Task.Run(() => Migrate(sourcePath, progress));

    private string ResolveSourcePath(string? sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath))
            throw new InvalidOperationException("No SQLite database path provided.".Translate());
        var p = sourcePath.Trim();
        // A relative path is joined to the project root before being normalised, so "data/x.db"
        // gives "<root>/data/x.db".
        if (!Path.IsPathRooted(p)) p = Path.Combine(_projectSettings.GetProjectRoot(), p);
        return Path.GetFullPath(p);
    }

    private (string Type, string? SqlitePath) ResolveCurrentDb()
    {
        var dbPath = _projectSettings.GetDatabasePath();
        if (IsPostgres(dbPath)) return ("postgres", null);
        // Takes the value after "Data Source=" up to the next ';'. A string with '=' but no Data
        // Source falls back to the whole string.
        var file = dbPath.Contains('=')
            ? (Regex.Match(dbPath, @"Data Source=([^;]+)", RegexOptions.IgnoreCase) is var m && m.Success ? m.Groups[1].Value.Trim() : dbPath)
            : dbPath;
        if (!Path.IsPathRooted(file)) file = Path.Combine(_projectSettings.GetProjectRoot(), file);
        return ("sqlite", Path.GetFullPath(file));
    }

    private static bool IsPostgres(string s) => s.StartsWith("Host=") || s.StartsWith("Server=") || s.Contains("postgresql");

    private int CopyEntities<T>(IStatelessSession src, ISession tgt, Action<T, ISession> fixReferences,
        string phase, IProgress<MigrateProgress>? progress) where T : class
    {
        // Paging by offset with ascending Id is stable because the source is only read. The loop
        // ends on the first short batch, so 1000 rows take three queries, the last returning 0.
        var copied = 0; int batch;
        do
        {
            var chunk = src.CreateCriteria<T>()
                .AddOrder(Order.Asc("Id"))
                .SetFirstResult(copied)
                .SetMaxResults(BatchSize)
                .List<T>();
            batch = chunk.Count;
            foreach (var e in chunk)
            {
                // Reference properties are rebuilt as proxies in the target session before
                // replicating, so foreign keys point at destination rows.
                fixReferences(e, tgt);
                // Overwrite upserts by Id, which keeps source Ids and makes a re-run replace
                // rather than duplicate.
                tgt.Replicate(e, ReplicationMode.Overwrite);
            }
            tgt.Flush();
            tgt.Clear();
            copied += batch;
            progress?.Report(new MigrateProgress { Phase = phase, Copied = copied });
        } while (batch == BatchSize);
        return copied;
    }

    private static void FixChat(Chat e, ISession tgt) =>
        e.ParentChat = e.ParentChatId.HasValue ? tgt.Load<Chat>(e.ParentChatId.Value) : null;
    private static void FixChatMessage(ChatMessage e, ISession tgt) =>
        e.Chat = e.ChatId > 0 ? tgt.Load<Chat>(e.ChatId) : null;
    private static void FixCommit(Commit e, ISession tgt) =>
        e.Chat = e.ChatId.HasValue && e.ChatId.Value > 0 ? tgt.Load<Chat>(e.ChatId.Value) : null;
    private static void FixMessageQueue(MessageQueue e, ISession tgt) =>
        e.Chat = e.ChatId > 0 ? tgt.Load<Chat>(e.ChatId) : null;
    private static void FixNoOp<T>(T e, ISession tgt) { }

    /// <summary>
    /// After a bulk-id copy, ensure that inserts driven by the real NHibernate identity generators
    /// don't collide with existing rows. PostgreSQL's default generator is a real <c>bigserial</c>
    /// sequence (<c>chats_id_seq</c>...); SQLite falls back to the high-low <c>_id_seq_table</c>.
    /// </summary>
    private void AdvanceSequences(ISession tgt, bool isPostgres)
    {
        foreach (var table in TablesWithIdGenerators)
        {
            var maxId = GetMaxId(tgt, table);
            // An empty table (MAX gives 0) leaves its generator untouched.
            if (maxId <= 0) continue;
            try
            {
                if (isPostgres)
                    tgt.CreateSQLQuery($"SELECT setval('{table}_id_seq', :max)").SetParameter("max", maxId).UniqueResult();
                else
                    // Push next_val past max.
                    tgt.CreateSQLQuery($"UPDATE {table}_id_seq_table SET next_val = :next").SetParameter("next", maxId + 1).ExecuteUpdate();
            }
            catch (Exception ex)
            {
                // Wrapped and rethrown so the outer catch rolls back the whole copy.
                throw new InvalidOperationException($"Could not advance id generator for {table} past max id {maxId}", ex);
            }
        }
    }

    private static int GetMaxId(ISession tgt, string table)
    {
        var v = tgt.CreateSQLQuery($"SELECT COALESCE(MAX(id), 0) FROM {table}").UniqueResult();
        // Convert.ToInt32 throws once the maximum id passes the Int32 range.
        return Convert.ToInt32(v);
    }

    /// <summary>
    /// Row counts are for logging only. Any failure is logged as a warning and the copy continues.
    /// </summary>
    private void LogSourceCounts(IStatelessSession src)
    {
        try
        {
            var counts = TablesWithIdGenerators.Select(t =>
                $"{t}={Convert.ToInt64(src.CreateSQLQuery($"SELECT COUNT(*) FROM {t}").UniqueResult())}");
            _logger.LogInformation("Source row counts: {Counts}", string.Join(", ", counts));
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Could not collect source row counts"); }
    }

    public class MigrateInfo
    {
        public string DefaultSqlitePath { get; set; }
        public bool DefaultSqliteExists { get; set; }
        public string CurrentDbType { get; set; }
        public string? CurrentSqlitePath { get; set; }
        public string CurrentDbDescription { get; set; }
        public bool DefaultSameLocation { get; set; }
    }

    public class MigrateResult
    {
        public int Chats { get; set; }
        public int ChatMessages { get; set; }
        public int Commits { get; set; }
        public int MessageQueues { get; set; }
        public int Permissions { get; set; }
        public int DatabaseSettings { get; set; }
    }

    public class MigrateProgress
    {
        public string Phase { get; set; }
        public int Copied { get; set; }
    }
}
