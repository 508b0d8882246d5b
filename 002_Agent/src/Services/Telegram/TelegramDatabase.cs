/*
 * Persists links between Telegram chats and Cyririo chats, plus per-user Telegram sessions, in a
 * SQLite file through one shared connection. InitializeAsync must run first. It opens the
 * connection, creates both tables and their indexes, and adds columns missing from older files.
 * Every other public method sends its SQL through ExecuteAsync or QuerySingleAsync, which
 * dereference that connection. Both helpers hold a one-slot semaphore for the whole command, so
 * concurrent callers take turns. Timestamps are stored as round-trip "o" strings and parsed back
 * when rows become TelegramChatMapping or TelegramUserSession objects.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Agent.Services.Telegram;

/// <summary>
/// Database for Telegram chat mappings and user sessions.
/// Stores mapping between Telegram chat IDs, Cyririo chat IDs, and user settings.
/// Uses Microsoft.Data.Sqlite.
/// </summary>
public class TelegramDatabase : IDisposable
{
    private readonly string _dbPath;
    /// <summary>
    /// Null until InitializeAsync opens it. Every command uses this one connection until Dispose
    /// closes it.
    /// </summary>
    private SqliteConnection? _connection;
    /// <summary>
    /// Initial and maximum count of one, so at most one command or reader uses the connection at a
    /// time.
    /// </summary>
    private readonly SemaphoreSlim _dbLock = new(1, 1);

    /// <summary>
    /// Only stores the path; nothing touches the file until InitializeAsync runs.
    /// </summary>
    public TelegramDatabase(string dbPath)
    {
        _dbPath = dbPath;
    }

    /// <summary>
    /// Initialize the database and create tables if they don't exist.
    /// </summary>
    public async Task InitializeAsync()
    {
        // The path goes into the connection string as given. With Microsoft.Data.Sqlite's default
        // open mode, a missing file is created on open.
        _connection = new SqliteConnection($"Data Source={_dbPath}");
        await _connection.OpenAsync();

        // Create tables
        await ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS TelegramChatMappings (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                TelegramChatId INTEGER NOT NULL,
                CyririoChatId INTEGER NOT NULL,
                ReplyMessageId INTEGER,
                CreatedAt TEXT NOT NULL,
                UpdatedAt TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_mappings_telegram ON TelegramChatMappings(TelegramChatId);
            CREATE INDEX IF NOT EXISTS idx_mappings_cyririo ON TelegramChatMappings(CyririoChatId);

            CREATE TABLE IF NOT EXISTS TelegramUserSessions (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                TelegramUserId INTEGER NOT NULL UNIQUE,
                ActiveChatId INTEGER NOT NULL,
                SelectedSkill TEXT NOT NULL DEFAULT '',
                UpdatedAt TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_sessions_user ON TelegramUserSessions(TelegramUserId);
        ");

        // Migration: add per-chat/session selections on databases created
        // before these columns existed. Non-critical: ignore errors (already exists).
        await TryAddColumnAsync("TelegramUserSessions", "SelectedSkill", "TEXT NOT NULL DEFAULT ''");
        // A freshly created mapping table lacks these two columns, so these ALTERs are what add
        // them. The session ALTER above fails because SelectedSkill is already in its CREATE
        // TABLE, and that failure is swallowed.
        await TryAddColumnAsync("TelegramChatMappings", "SelectedSkill", "TEXT NOT NULL DEFAULT ''");
        await TryAddColumnAsync("TelegramChatMappings", "SelectedModel", "TEXT NOT NULL DEFAULT ''");
    }

    /// <summary>
    /// SQLite parameters cannot name tables or columns, so both go straight into the statement
    /// text. SQLite only accepts an added NOT NULL column that has a non-null default, hence the
    /// DEFAULT '' definitions. The catch discards every exception, so any failure leaves the schema
    /// as it was and initialization carries on.
    /// </summary>
    private async Task TryAddColumnAsync(string table, string column, string definition)
    {
        try
        {
            await ExecuteAsync($"ALTER TABLE {table} ADD COLUMN {column} {definition}");
        }
        catch
        {
            // Column already exists; ignore.
        }
    }

    /// <summary>
    /// Save or update a chat mapping.
    /// </summary>
    public async Task SaveMappingAsync(TelegramChatMapping mapping)
    {
        // The insert names no Id, and TelegramChatMappings has no unique column besides Id.
        // REPLACE therefore finds no conflict, and each call appends a new row. The getters below
        // pick the row with the latest UpdatedAt.
        const string sql = @"
            INSERT OR REPLACE INTO TelegramChatMappings (TelegramChatId, CyririoChatId, ReplyMessageId, SelectedSkill, SelectedModel, CreatedAt, UpdatedAt)
            VALUES (@TelegramChatId, @CyririoChatId, @ReplyMessageId, @SelectedSkill, @SelectedModel, @CreatedAt, @UpdatedAt)";
        // A null ReplyMessageId is sent as DBNull.Value so it is stored as SQL NULL. A null skill
        // or model becomes an empty string to fit the NOT NULL columns, and both dates go in as
        // "o" text.
        await ExecuteAsync(sql,
            new SqliteParameter("@TelegramChatId", mapping.TelegramChatId),
            new SqliteParameter("@CyririoChatId", mapping.CyririoChatId),
            new SqliteParameter("@ReplyMessageId", (object?)mapping.ReplyMessageId ?? DBNull.Value),
            new SqliteParameter("@SelectedSkill", mapping.SelectedSkill ?? ""),
            new SqliteParameter("@SelectedModel", mapping.SelectedModel ?? ""),
            new SqliteParameter("@CreatedAt", mapping.CreatedAt.ToString("o")),
            new SqliteParameter("@UpdatedAt", mapping.UpdatedAt.ToString("o")));
    }

    /// <summary>
    /// Get mapping by Telegram chat ID (most recent one if multiple exist).
    /// </summary>
    public async Task<TelegramChatMapping?> GetMappingByTelegramChatIdAsync(long telegramChatId)
    {
        // UpdatedAt is compared as text. "o" strings written from the same DateTime kind sort in
        // time order, so DESC with LIMIT 1 yields the most recently touched of several rows for
        // one Telegram chat.
        const string sql = @"
            SELECT Id, TelegramChatId, CyririoChatId, ReplyMessageId, SelectedSkill, SelectedModel, CreatedAt, UpdatedAt
            FROM TelegramChatMappings WHERE TelegramChatId = @TelegramChatId
            ORDER BY UpdatedAt DESC LIMIT 1";
        return await QuerySingleAsync(sql, MapChatMapping,
            new SqliteParameter("@TelegramChatId", telegramChatId));
    }

    /// <summary>
    /// Get mapping by Cyririo chat ID.
    /// </summary>
    public async Task<TelegramChatMapping?> GetMappingByCyririoChatIdAsync(int cyririoChatId)
    {
        // Same newest-first rule, keyed on the Cyririo side. Several Telegram chats may point at
        // one Cyririo chat, and only one row comes back.
        const string sql = @"
            SELECT Id, TelegramChatId, CyririoChatId, ReplyMessageId, SelectedSkill, SelectedModel, CreatedAt, UpdatedAt
            FROM TelegramChatMappings WHERE CyririoChatId = @CyririoChatId
            ORDER BY UpdatedAt DESC LIMIT 1";
        return await QuerySingleAsync(sql, MapChatMapping,
            new SqliteParameter("@CyririoChatId", cyririoChatId));
    }

    /// <summary>
    /// Ordinals 0 to 7 follow the column order of both mapping SELECTs, so a change to either
    /// column list must be mirrored here. DateTime.Parse with default styles turns a UTC "o" string
    /// ending in Z into local time.
    /// </summary>
    private static TelegramChatMapping MapChatMapping(SqliteDataReader reader) => new()
    {
        Id = reader.GetInt32(0),
        TelegramChatId = reader.GetInt64(1),
        CyririoChatId = reader.GetInt32(2),
        ReplyMessageId = reader.IsDBNull(3) ? null : reader.GetInt32(3),
        SelectedSkill = reader.IsDBNull(4) ? "" : reader.GetString(4),
        SelectedModel = reader.IsDBNull(5) ? "" : reader.GetString(5),
        CreatedAt = DateTime.Parse(reader.GetString(6)),
        UpdatedAt = DateTime.Parse(reader.GetString(7))
    };

    /// <summary>
    /// Update Cyririo chat ID for a mapping (when chat is finally created in Cyririo).
    /// </summary>
    public async Task UpdateCyririoChatIdAsync(int mappingId, int cyririoChatId)
    {
        // Setting UpdatedAt to now makes this row the one the by-chat getters return next. An Id
        // that matches nothing updates zero rows without error, because ExecuteAsync discards the
        // affected count.
        const string sql = @"
            UPDATE TelegramChatMappings SET CyririoChatId = @CyririoChatId, UpdatedAt = @UpdatedAt
            WHERE Id = @Id";
        await ExecuteAsync(sql,
            new SqliteParameter("@CyririoChatId", cyririoChatId),
            new SqliteParameter("@UpdatedAt", DateTime.UtcNow.ToString("o")),
            new SqliteParameter("@Id", mappingId));
    }

    /// <summary>
    /// Update the per-chat skill + model selection for a mapping.
    /// </summary>
    public async Task UpdateMappingSettingsAsync(int mappingId, string selectedSkill, string selectedModel)
    {
        // Null arguments are stored as empty strings, the same value the model class uses for
        // "any" skill and default model.
        const string sql = @"
            UPDATE TelegramChatMappings
            SET SelectedSkill = @SelectedSkill, SelectedModel = @SelectedModel, UpdatedAt = @UpdatedAt
            WHERE Id = @Id";
        await ExecuteAsync(sql,
            new SqliteParameter("@SelectedSkill", selectedSkill ?? ""),
            new SqliteParameter("@SelectedModel", selectedModel ?? ""),
            new SqliteParameter("@UpdatedAt", DateTime.UtcNow.ToString("o")),
            new SqliteParameter("@Id", mappingId));
    }

    /// <summary>
    /// Update Telegram reply anchor for a mapping (current turn root).
    /// </summary>
    public async Task UpdateMappingReplyAnchorAsync(int mappingId, int? replyMessageId)
    {
        // Passing null clears the anchor to SQL NULL. This also refreshes UpdatedAt, so this row
        // becomes the newest for its chats.
        const string sql = @"
            UPDATE TelegramChatMappings SET ReplyMessageId = @ReplyMessageId, UpdatedAt = @UpdatedAt
            WHERE Id = @Id";
        await ExecuteAsync(sql,
            new SqliteParameter("@ReplyMessageId", (object?)replyMessageId ?? DBNull.Value),
            new SqliteParameter("@UpdatedAt", DateTime.UtcNow.ToString("o")),
            new SqliteParameter("@Id", mappingId));
    }

    /// <summary>
    /// Delete a mapping.
    /// </summary>
    public async Task DeleteMappingAsync(int mappingId)
    {
        // Removes only the row with this Id. Other rows for the same Telegram chat stay and become
        // the next candidates for the getters.
        const string sql = "DELETE FROM TelegramChatMappings WHERE Id = @Id";
        await ExecuteAsync(sql, new SqliteParameter("@Id", mappingId));
    }

    /// <summary>
    /// Save or update user session.
    /// </summary>
    public async Task SaveUserSessionAsync(TelegramUserSession session)
    {
        // TelegramUserId is UNIQUE, so for a known user REPLACE deletes the old row and inserts a
        // new one. The new row gets a fresh autoincrement Id rather than keeping session.Id.
        const string sql = @"
            INSERT OR REPLACE INTO TelegramUserSessions (TelegramUserId, ActiveChatId, SelectedSkill, UpdatedAt)
            VALUES (@TelegramUserId, @ActiveChatId, @SelectedSkill, @UpdatedAt)";
        await ExecuteAsync(sql,
            new SqliteParameter("@TelegramUserId", session.TelegramUserId),
            new SqliteParameter("@ActiveChatId", session.ActiveChatId),
            new SqliteParameter("@SelectedSkill", session.SelectedSkill ?? ""),
            new SqliteParameter("@UpdatedAt", session.UpdatedAt.ToString("o")));
    }

    /// <summary>
    /// Get user session.
    /// </summary>
    public async Task<TelegramUserSession?> GetUserSessionAsync(long telegramUserId)
    {
        // At most one row can match because TelegramUserId is unique; no match yields null.
        const string sql = @"
            SELECT Id, TelegramUserId, ActiveChatId, SelectedSkill, UpdatedAt
            FROM TelegramUserSessions WHERE TelegramUserId = @TelegramUserId";
        return await QuerySingleAsync(sql, reader => new TelegramUserSession
        {
            Id = reader.GetInt32(0),
            TelegramUserId = reader.GetInt64(1),
            ActiveChatId = reader.GetInt32(2),
            SelectedSkill = reader.IsDBNull(3) ? "" : reader.GetString(3),
            UpdatedAt = DateTime.Parse(reader.GetString(4))
        }, new SqliteParameter("@TelegramUserId", telegramUserId));
    }

    /// <summary>
    /// Execute a SQL command.
    /// </summary>
    private async Task ExecuteAsync(string sql, params SqliteParameter[] parameters)
    {
        // Released in the finally block even when the command throws, so a failed statement cannot
        // leave the semaphore taken.
        await _dbLock.WaitAsync();
        try
        {
            // The null-forgiving operator means a call before InitializeAsync throws
            // NullReferenceException here, and the finally still releases the lock.
            await using var command = _connection!.CreateCommand();
            command.CommandText = sql;
            foreach (var param in parameters)
            {
                command.Parameters.Add(param);
            }
            // The affected-row count is discarded. Microsoft.Data.Sqlite runs every statement in a
            // multi-statement text, which the schema script in InitializeAsync relies on.
            await command.ExecuteNonQueryAsync();
        }
        finally
        {
            _dbLock.Release();
        }
    }

    /// <summary>
    /// Execute a SQL query and return a single result.
    /// </summary>
    private async Task<T?> QuerySingleAsync<T>(string sql, Func<SqliteDataReader, T> map, params SqliteParameter[] parameters)
    {
        await _dbLock.WaitAsync();
        try
        {
            await using var command = _connection!.CreateCommand();
            command.CommandText = sql;
            foreach (var param in parameters)
            {
                command.Parameters.Add(param);
            }

            // The reader is disposed before the lock is released, so the next command never starts
            // while a reader is still open on the connection.
            await using var reader = await command.ExecuteReaderAsync();
            // Only the first row is mapped. With no rows the result is default, which is null for
            // the reference types mapped here.
            if (await reader.ReadAsync())
            {
                return map(reader);
            }
            return default;
        }
        finally
        {
            _dbLock.Release();
        }
    }

    /// <summary>
    /// Before InitializeAsync the connection is null, so only the semaphore is disposed.
    /// </summary>
    public void Dispose()
    {
        _connection?.Close();
        _connection?.Dispose();
        _dbLock?.Dispose();
    }
}

/// <summary>
/// Maps a Telegram chat to a Cyririo chat.
/// </summary>
public class TelegramChatMapping
{
    /// <summary>
    /// Assigned by SQLite and taken by the Update and Delete methods. SaveMappingAsync does not
    /// write it.
    /// </summary>
    public int Id { get; set; }
    public long TelegramChatId { get; set; }
    /// <summary>
    /// Stored NOT NULL; UpdateCyririoChatIdAsync can replace it on an existing row.
    /// </summary>
    public int CyririoChatId { get; set; }
    /// <summary>
    /// Null means no reply anchor and maps to SQL NULL in both directions.
    /// </summary>
    public int? ReplyMessageId { get; set; }
    /// <summary>Selected skill id for this chat ("" = any).</summary>
    public string SelectedSkill { get; set; } = "";
    /// <summary>Selected model id ("" = default).</summary>
    public string SelectedModel { get; set; } = "";
    /// <summary>
    /// Both defaults are taken in UTC when the object is built, and SaveMappingAsync writes
    /// whatever these hold.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Stores user session with currently selected chat.
/// </summary>
public class TelegramUserSession
{
    /// <summary>
    /// Not written by SaveUserSessionAsync. It matches the stored row only on objects returned by
    /// GetUserSessionAsync.
    /// </summary>
    public int Id { get; set; }
    public long TelegramUserId { get; set; }
    /// <summary>
    /// Stored NOT NULL and written as given; nothing here checks that it names an existing mapping.
    /// </summary>
    public int ActiveChatId { get; set; }
    /// <summary>Selected skill id for this user's session ("" = any).</summary>
    public string SelectedSkill { get; set; } = "";
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
