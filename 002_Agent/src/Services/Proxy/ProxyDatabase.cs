/*
 * Keeps a local SQLite store of proxied request logs plus a small key-value cache of reasoning
 * text, and answers the queries used to browse them. Initialize must run first: it creates the
 * schema, renames a legacy column, builds indexes and starts a 24-hour purge timer, and every
 * write or cache call returns quietly until then. Each operation opens its own short-lived
 * connection to the same file. Writes, the purge and cache lookups are serialized through one
 * lock, while the log queries run without it. Failures are logged as warnings and turned into
 * empty or null results instead of being thrown.
 */
using Agent.Services.Proxy.Models;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace Agent.Services.Proxy;

/// <summary>
/// Database service for proxy request logs and reasoning cache.
/// Uses SQLite for local storage with automatic table creation.
/// </summary>
public class ProxyDatabase : IDisposable
{
    /// <summary>
    /// Resolved once in the constructor and reused by every connection string, so all methods hit
    /// the same file.
    /// </summary>
    private readonly string _dbPath;
    /// <summary>
    /// Receives the warnings that every public method writes in place of throwing.
    /// </summary>
    private readonly ILogger<ProxyDatabase> _logger;
    /// <summary>
    /// Serializes initialization, inserts, the purge and the reasoning cache calls. The log query
    /// methods do not take it.
    /// </summary>
    private readonly Lock _writeLock = new();
    /// <summary>
    /// Becomes true only after the tables exist. The write and cache methods check it inside the
    /// lock, so calls made before Initialize are dropped rather than failing on missing tables.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Created by Initialize and stopped by Dispose. It stays null if Initialize never ran, which
    /// is why Dispose uses null-conditional calls.
    /// </summary>
    private System.Timers.Timer? _cleanupTimer;

    /// <summary>
    /// Only computes the file path. No connection is opened and no schema is created until
    /// Initialize is called.
    /// </summary>
    public ProxyDatabase(
        ILogger<ProxyDatabase> logger,
        ProjectSettingsService projectSettingsService)
    {
        var projectRoot = projectSettingsService.GetProjectRoot();
        _dbPath = BrandService.GetConfigFilePath(projectRoot, "proxy.db");
        _logger = logger;
    }

    /// <summary>
    /// The path to the database file.
    /// </summary>
    public string DbPath => _dbPath;

    /// <summary>
    /// Initialize the database and create tables if they don't exist.
    /// </summary>
    public void Initialize()
    {
        // A fast exit without taking the lock. The second check inside the lock stops two threads
        // that both passed here from creating the schema twice.
        if (_initialized)
            return;

        // The lock is held while the schema is created, so a LogRequest waiting on the same lock
        // only runs once the tables exist.
        lock (_writeLock)
        {
            if (_initialized)
                return;

            _logger.LogInformation("Initializing proxy database at {DbPath}", _dbPath);

            // ReadWriteCreate creates the database file if it is missing. Cache=Shared lets
            // connections in this process share one SQLite cache.
            using var connection = new SqliteConnection($"Data Source={_dbPath};Cache=Shared;Mode=ReadWriteCreate");
            connection.Open();

            // The flag is set only after CreateTables returns. An exception there leaves
            // _initialized false and propagates out of Initialize.
            CreateTables(connection);
            _initialized = true;
        }

        // Start cleanup timer (runs every 24 hours)
        _cleanupTimer = new System.Timers.Timer(TimeSpan.FromHours(24).TotalMilliseconds);
        // The timer's Elapsed event fires on a thread-pool thread and repeats by default, so the
        // purge runs about once a day for the life of this object.
        _cleanupTimer.Elapsed += OnCleanupTimerElapsed;
        // Timer setup sits outside the lock and after _initialized is set, so the purges it
        // triggers pass the initialized check in CleanupOldLogs.
        _cleanupTimer.Start();

        // Run initial cleanup
        Task.Run(CleanupOldLogs);

        // Runs only on the first successful call, because later calls return at the fast check
        // above.
        _logger.LogInformation("Proxy database initialized at {DbPath}", _dbPath);
    }

    /// <summary>
    /// Runs in three steps whose order matters: create tables, migrate the legacy column, then
    /// build indexes. The model_name index cannot be built on a database that still has the old
    /// column name.
    /// </summary>
    private static void CreateTables(SqliteConnection connection)
    {
        using var cmd = connection.CreateCommand();
        // IF NOT EXISTS makes the script safe to rerun on every start. It does not add columns to
        // an older request_logs table, so the migration below handles the renamed one.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS request_logs (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                request_id TEXT NOT NULL,
                timestamp TEXT NOT NULL,
                chat_id INTEGER NULL,
                model_name TEXT,
                model TEXT,
                provider_type TEXT,
                prompt_tokens INTEGER DEFAULT 0,
                completion_tokens INTEGER DEFAULT 0,
                total_tokens INTEGER DEFAULT 0,
                cache_read_tokens INTEGER DEFAULT 0,
                cache_write_tokens INTEGER DEFAULT 0,
                duration_ms INTEGER DEFAULT 0,
                is_streaming INTEGER DEFAULT 0,
                is_error INTEGER DEFAULT 0,
                status_code INTEGER DEFAULT 0,
                error_message TEXT,
                error_details TEXT,
                messages_count INTEGER DEFAULT 0,
                request_headers TEXT,
                request_body TEXT,
                response_headers TEXT,
                response_body TEXT,
                conversion_log TEXT
            );

            CREATE TABLE IF NOT EXISTS reasoning_cache (
                key TEXT PRIMARY KEY,
                reasoning TEXT NOT NULL,
                message_json TEXT NOT NULL,
                created_at REAL NOT NULL
            );
        """;
        // Two CREATE statements in one command text. Both run in this single call.
        cmd.ExecuteNonQuery();

        // Migration: rename environment_name column to model_name (for existing databases)
        try
        {
            // Gathers the current column names of request_logs so the rename happens only once, on
            // databases that still carry the old name.
            var columns = new List<string>();
            using var pragmaCmd = connection.CreateCommand();
            pragmaCmd.CommandText = "PRAGMA table_info(request_logs);";
            using var reader = pragmaCmd.ExecuteReader();
            while (reader.Read())
            {
                columns.Add(reader.GetString(1));
            }
            // The rename runs only when the old column exists and the new one does not. A fresh
            // database, or one already migrated, skips it.
            if (columns.Contains("environment_name", StringComparer.OrdinalIgnoreCase)
                && !columns.Contains("model_name", StringComparer.OrdinalIgnoreCase))
            {
                // RENAME COLUMN keeps the existing data.
                using var alterCmd = connection.CreateCommand();
                alterCmd.CommandText = "ALTER TABLE request_logs RENAME COLUMN environment_name TO model_name;";
                alterCmd.ExecuteNonQuery();
                using var dropIndexCmd = connection.CreateCommand();
                // Removes the index that belonged to the old column name. The new index on
                // model_name is created in the next step.
                dropIndexCmd.CommandText = "DROP INDEX IF EXISTS IX_request_logs_environment_name;";
                dropIndexCmd.ExecuteNonQuery();
            }
        }
        catch
        {
        }

        // Create indexes
        using var idxCmd = connection.CreateCommand();
        // Indexes cover the columns that the query methods filter or sort on: timestamp for
        // ordering and the purge cutoff, chat_id for chat views, model and model_name for filters,
        // and request_id for detail lookups.
        idxCmd.CommandText = """
            CREATE INDEX IF NOT EXISTS IX_request_logs_timestamp ON request_logs (timestamp);
            CREATE INDEX IF NOT EXISTS IX_request_logs_chat_id ON request_logs (chat_id);
            CREATE INDEX IF NOT EXISTS IX_request_logs_model_name ON request_logs (model_name);
            CREATE INDEX IF NOT EXISTS IX_request_logs_model ON request_logs (model);
            CREATE INDEX IF NOT EXISTS IX_request_logs_request_id ON request_logs (request_id);
        """;
        idxCmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Log a proxy request to the database.
    /// </summary>
    public void LogRequest(ProxyRequestLog log)
    {
        // Logging is best-effort. A failed insert is reported as a warning and never reaches the
        // proxy caller.
        try
        {
            lock (_writeLock)
            {
                // Requests logged before Initialize are silently discarded.
                if (!_initialized)
                    return;

                using var connection = new SqliteConnection($"Data Source={_dbPath};Cache=Shared;Mode=ReadWriteCreate");
                connection.Open();

                using var cmd = connection.CreateCommand();
                // The column list matches the CREATE TABLE, apart from the autoincrement id, which
                // SQLite assigns.
                cmd.CommandText = """
                    INSERT INTO request_logs (
                        request_id, timestamp, chat_id, model_name, model, provider_type,
                        prompt_tokens, completion_tokens, total_tokens,
                        cache_read_tokens, cache_write_tokens, duration_ms,
                        is_streaming, is_error, status_code, error_message, error_details,
                        messages_count, request_headers, request_body, response_headers,
                        response_body, conversion_log
                    ) VALUES (
                        @request_id, @timestamp, @chat_id, @model_name, @model, @provider_type,
                        @prompt_tokens, @completion_tokens, @total_tokens,
                        @cache_read_tokens, @cache_write_tokens, @duration_ms,
                        @is_streaming, @is_error, @status_code, @error_message, @error_details,
                        @messages_count, @request_headers, @request_body, @response_headers,
                        @response_body, @conversion_log
                    );
                """;

                cmd.Parameters.AddWithValue("@request_id", log.RequestId);
                // Stored as an ISO 8601 round-trip string. Range filters and the 30-day purge
                // compare these strings as text, so they depend on every timestamp using this same
                // format.
                cmd.Parameters.AddWithValue("@timestamp", log.Timestamp.ToString("o"));
                // A null chat id becomes SQL NULL. GetDistinctChats excludes these rows from chat
                // summaries.
                cmd.Parameters.AddWithValue("@chat_id", log.ChatId ?? (object)DBNull.Value);
                // Null and empty strings are both stored as NULL, and MapReaderToLog reads NULL
                // back as an empty string. A null property therefore comes back as "".
                cmd.Parameters.AddWithValue("@model_name", !string.IsNullOrEmpty(log.ModelName) ? log.ModelName : DBNull.Value);
                cmd.Parameters.AddWithValue("@model", log.Model);
                cmd.Parameters.AddWithValue("@provider_type", log.ProviderType);
                cmd.Parameters.AddWithValue("@prompt_tokens", log.PromptTokens);
                cmd.Parameters.AddWithValue("@completion_tokens", log.CompletionTokens);
                cmd.Parameters.AddWithValue("@total_tokens", log.TotalTokens);
                cmd.Parameters.AddWithValue("@cache_read_tokens", log.CacheReadTokens);
                cmd.Parameters.AddWithValue("@cache_write_tokens", log.CacheWriteTokens);
                cmd.Parameters.AddWithValue("@duration_ms", log.DurationMs);
                // Booleans are stored as 0 and 1. MapReaderToLog turns any non-zero value back
                // into true.
                cmd.Parameters.AddWithValue("@is_streaming", log.IsStreaming ? 1 : 0);
                cmd.Parameters.AddWithValue("@is_error", log.IsError ? 1 : 0);
                cmd.Parameters.AddWithValue("@status_code", log.StatusCode);
                cmd.Parameters.AddWithValue("@error_message", !string.IsNullOrEmpty(log.ErrorMessage) ? log.ErrorMessage : DBNull.Value);
                cmd.Parameters.AddWithValue("@error_details", !string.IsNullOrEmpty(log.ErrorDetails) ? log.ErrorDetails : DBNull.Value);
                cmd.Parameters.AddWithValue("@messages_count", log.MessagesCount);
                cmd.Parameters.AddWithValue("@request_headers", !string.IsNullOrEmpty(log.RequestHeaders) ? log.RequestHeaders : DBNull.Value);
                cmd.Parameters.AddWithValue("@request_body", !string.IsNullOrEmpty(log.RequestBody) ? log.RequestBody : DBNull.Value);
                cmd.Parameters.AddWithValue("@response_headers", !string.IsNullOrEmpty(log.ResponseHeaders) ? log.ResponseHeaders : DBNull.Value);
                cmd.Parameters.AddWithValue("@response_body", !string.IsNullOrEmpty(log.ResponseBody) ? log.ResponseBody : DBNull.Value);
                // The same null-or-empty-to-NULL rule applies to all the large text fields, so an
                // empty body costs no storage.
                cmd.Parameters.AddWithValue("@conversion_log", !string.IsNullOrEmpty(log.ConversionLog) ? log.ConversionLog : DBNull.Value);

                cmd.ExecuteNonQuery();
            }
        }
        catch (Exception ex)
        {
            // Uses the request id so a missing log row can be matched to this warning.
            _logger.LogWarning(ex, "Failed to log proxy request {RequestId}", log.RequestId);
        }
    }

    /// <summary>
    /// Query request logs with optional filters and pagination.
    /// </summary>
    public List<ProxyRequestLog> GetRequestLogs(
        int? chatId = null,
        string? model = null,
        string? modelName = null,
        DateTime? from = null,
        DateTime? to = null,
        bool? errorsOnly = null,
        int page = 1,
        int pageSize = 50)
    {
        try
        {
            // Builds the WHERE clause from only the filters that were supplied. Each value gets
            // its own numbered parameter, so user text never goes into the SQL text.
            var conditions = new List<string>();
            var parameters = new List<(string Name, object Value)>();
            var paramIndex = 0;

            if (chatId.HasValue)
            {
                // The counter increases only for filters that are present. With only model and
                // from set, the names are @p1 and @p2.
                paramIndex++;
                conditions.Add($"chat_id = @p{paramIndex}");
                parameters.Add(($"@p{paramIndex}", chatId.Value));
            }
            if (!string.IsNullOrEmpty(model))
            {
                paramIndex++;
                conditions.Add($"model LIKE @p{paramIndex}");
                // Wrapped in % wildcards for a substring match. Filtering on "gpt" also matches
                // "chatgpt-4o", and SQLite's LIKE ignores ASCII case by default.
                parameters.Add(($"@p{paramIndex}", $"%{model}%"));
            }
            if (!string.IsNullOrEmpty(modelName))
            {
                paramIndex++;
                // Unlike model, the model name filter is an exact equality match.
                conditions.Add($"model_name = @p{paramIndex}");
                parameters.Add(($"@p{paramIndex}", modelName));
            }
            if (from.HasValue)
            {
                paramIndex++;
                conditions.Add($"timestamp >= @p{paramIndex}");
                // The bound is formatted the same way as stored timestamps, so the >= and <=
                // comparisons work on strings.
                parameters.Add(($"@p{paramIndex}", from.Value.ToString("o")));
            }
            if (to.HasValue)
            {
                paramIndex++;
                conditions.Add($"timestamp <= @p{paramIndex}");
                parameters.Add(($"@p{paramIndex}", to.Value.ToString("o")));
            }
            // Only true adds the filter. Null or false both return successful and failed requests
            // alike.
            if (errorsOnly == true)
            {
                // A literal condition that needs no parameter, so paramIndex is not advanced.
                conditions.Add("is_error = 1");
            }

            // With no filters the clause is empty and the query returns every row, one page at a
            // time.
            var whereClause = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : "";
            // Pages are 1-based. For page 3 with pageSize 50, offset is 100, so rows 101 to 150
            // are returned.
            var offset = (page - 1) * pageSize;

            // pageSize and offset are ints, interpolated directly into the SQL. All user-supplied
            // text goes through parameters. The newest requests come first.
            var sql = $"""
                SELECT * FROM request_logs
                {whereClause}
                ORDER BY timestamp DESC
                LIMIT {pageSize} OFFSET {offset};
            """;

            // Any exception from building the query, opening the connection or mapping rows ends
            // in the catch below as an empty list.
            return ExecuteQuery(sql, parameters);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to query proxy request logs");
            // Callers cannot tell a failed query from one that matched no rows.
            return new List<ProxyRequestLog>();
        }
    }

    /// <summary>
    /// Get a single request log by request ID (exact match).
    /// </summary>
    public ProxyRequestLog? GetRequestLogDetail(string requestId)
    {
        try
        {
            // LIMIT 1 keeps the result to one row even if a request id was logged more than once.
            const string sql = "SELECT * FROM request_logs WHERE request_id = @request_id LIMIT 1;";
            var parameters = new List<(string Name, object Value)> { ("@request_id", requestId) };
            var logs = ExecuteQuery(sql, parameters);
            // Returns null both when no row matches and, through the catch, when the query fails.
            return logs.FirstOrDefault();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get proxy request log detail for {RequestId}", requestId);
            return null;
        }
    }

    /// <summary>
    /// Shared by the read methods that return full log rows. The SQL must select every column that
    /// MapReaderToLog reads by name, or GetOrdinal throws.
    /// </summary>
    private List<ProxyRequestLog> ExecuteQuery(string sql, List<(string Name, object Value)> parameters)
    {
        // Runs without _writeLock, so a read can happen at the same time as an insert or a purge.
        using var connection = new SqliteConnection($"Data Source={_dbPath};Cache=Shared;Mode=ReadWriteCreate");
        connection.Open();

        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;

        foreach (var (name, value) in parameters)
        {
            cmd.Parameters.AddWithValue(name, value);
        }

        var logs = new List<ProxyRequestLog>();
        // All rows are read into memory before the reader and connection are disposed at the end
        // of the method.
        using var reader = cmd.ExecuteReader();

        while (reader.Read())
        {
            // Each row is mapped immediately, while the reader is positioned on it.
            logs.Add(MapReaderToLog(reader));
        }

        return logs;
    }

    /// <summary>
    /// Looks up columns by name, so it does not depend on column order in SELECT *. NULL text
    /// becomes an empty string and NULL numbers become 0. A NULL chat id stays null.
    /// </summary>
    private static ProxyRequestLog MapReaderToLog(SqliteDataReader reader)
    {
        // is_streaming and is_error are read without NULL checks. LogRequest always supplies them,
        // and the table gives them a default of 0.
        return new ProxyRequestLog
        {
            Id = reader.GetInt64(reader.GetOrdinal("id")),
            RequestId = reader.GetString(reader.GetOrdinal("request_id")),
            Timestamp = DateTime.Parse(reader.GetString(reader.GetOrdinal("timestamp"))),
            ChatId = reader.IsDBNull(reader.GetOrdinal("chat_id")) ? null : reader.GetInt32(reader.GetOrdinal("chat_id")),
            ModelName = reader.IsDBNull(reader.GetOrdinal("model_name")) ? string.Empty : reader.GetString(reader.GetOrdinal("model_name")),
            Model = reader.IsDBNull(reader.GetOrdinal("model")) ? string.Empty : reader.GetString(reader.GetOrdinal("model")),
            ProviderType = reader.IsDBNull(reader.GetOrdinal("provider_type")) ? string.Empty : reader.GetString(reader.GetOrdinal("provider_type")),
            PromptTokens = reader.IsDBNull(reader.GetOrdinal("prompt_tokens")) ? 0 : reader.GetInt32(reader.GetOrdinal("prompt_tokens")),
            CompletionTokens = reader.IsDBNull(reader.GetOrdinal("completion_tokens")) ? 0 : reader.GetInt32(reader.GetOrdinal("completion_tokens")),
            TotalTokens = reader.IsDBNull(reader.GetOrdinal("total_tokens")) ? 0 : reader.GetInt32(reader.GetOrdinal("total_tokens")),
            CacheReadTokens = reader.IsDBNull(reader.GetOrdinal("cache_read_tokens")) ? 0 : reader.GetInt32(reader.GetOrdinal("cache_read_tokens")),
            CacheWriteTokens = reader.IsDBNull(reader.GetOrdinal("cache_write_tokens")) ? 0 : reader.GetInt32(reader.GetOrdinal("cache_write_tokens")),
            DurationMs = reader.IsDBNull(reader.GetOrdinal("duration_ms")) ? 0 : reader.GetInt32(reader.GetOrdinal("duration_ms")),
            IsStreaming = reader.GetInt32(reader.GetOrdinal("is_streaming")) != 0,
            IsError = reader.GetInt32(reader.GetOrdinal("is_error")) != 0,
            StatusCode = reader.IsDBNull(reader.GetOrdinal("status_code")) ? 0 : reader.GetInt32(reader.GetOrdinal("status_code")),
            ErrorMessage = reader.IsDBNull(reader.GetOrdinal("error_message")) ? string.Empty : reader.GetString(reader.GetOrdinal("error_message")),
            ErrorDetails = reader.IsDBNull(reader.GetOrdinal("error_details")) ? string.Empty : reader.GetString(reader.GetOrdinal("error_details")),
            MessagesCount = reader.IsDBNull(reader.GetOrdinal("messages_count")) ? 0 : reader.GetInt32(reader.GetOrdinal("messages_count")),
            RequestHeaders = reader.IsDBNull(reader.GetOrdinal("request_headers")) ? string.Empty : reader.GetString(reader.GetOrdinal("request_headers")),
            RequestBody = reader.IsDBNull(reader.GetOrdinal("request_body")) ? string.Empty : reader.GetString(reader.GetOrdinal("request_body")),
            ResponseHeaders = reader.IsDBNull(reader.GetOrdinal("response_headers")) ? string.Empty : reader.GetString(reader.GetOrdinal("response_headers")),
            ResponseBody = reader.IsDBNull(reader.GetOrdinal("response_body")) ? string.Empty : reader.GetString(reader.GetOrdinal("response_body")),
            ConversionLog = reader.IsDBNull(reader.GetOrdinal("conversion_log")) ? string.Empty : reader.GetString(reader.GetOrdinal("conversion_log")),
        };
    }

    /// <summary>
    /// Get distinct chats with aggregated stats.
    /// </summary>
    public List<ProxyChatSummary> GetDistinctChats(string? model = null, int page = 1, int pageSize = 50)
    {
        // Returns one summary row per chat id. Requests with no chat id are never counted.
        try
        {
            // This condition is always present, so the WHERE clause below is never empty.
            var conditions = new List<string> { "chat_id IS NOT NULL" };
            var parameters = new List<(string Name, object Value)>();
            var paramIndex = 0;

            if (!string.IsNullOrEmpty(model))
            {
                paramIndex++;
                // The subquery keeps every chat that has at least one request matching the model
                // text. The totals then cover all of that chat's requests, not only the matching
                // ones.
                conditions.Add($"chat_id IN (SELECT chat_id FROM request_logs WHERE model LIKE @p{paramIndex} GROUP BY chat_id)");
                parameters.Add(($"@p{paramIndex}", $"%{model}%"));
            }

            var whereClause = "WHERE " + string.Join(" AND ", conditions);
            // Uses the same 1-based paging as GetRequestLogs. Page 2 with size 50 skips 50 chats.
            var offset = (page - 1) * pageSize;

            // MAX(model_name) returns the greatest non-null name in text order. The model shown
            // comes from a separate lookup of the chat's newest request. Chats with the most
            // recent activity come first.
            var sql = $"""
                SELECT
                    chat_id,
                    MAX(model_name) as model_name,
                    COUNT(*) as request_count,
                    MIN(timestamp) as first_request,
                    MAX(timestamp) as last_request,
                    SUM(prompt_tokens) as total_prompt_tokens,
                    SUM(completion_tokens) as total_completion_tokens,
                    SUM(cache_read_tokens) as total_cache_read_tokens,
                    SUM(cache_write_tokens) as total_cache_write_tokens,
                    SUM(CASE WHEN is_error = 1 THEN 1 ELSE 0 END) as error_count
                FROM request_logs
                {whereClause}
                GROUP BY chat_id
                ORDER BY last_request DESC
                LIMIT {pageSize} OFFSET {offset};
            """;

            using var connection = new SqliteConnection($"Data Source={_dbPath};Cache=Shared;Mode=ReadWriteCreate");
            connection.Open();

            using var cmd = connection.CreateCommand();
            cmd.CommandText = sql;

            foreach (var (name, value) in parameters)
            {
                cmd.Parameters.AddWithValue(name, value);
            }

            var summaries = new List<ProxyChatSummary>();
            using var reader = cmd.ExecuteReader();

            while (reader.Read())
            {
                // Read first because it is needed both for the summary and for the latest-model
                // lookup.
                var chatId = reader.GetInt32(reader.GetOrdinal("chat_id"));
                summaries.Add(new ProxyChatSummary
                {
                    ChatId = chatId,
                    ModelName = reader.IsDBNull(reader.GetOrdinal("model_name")) ? string.Empty : reader.GetString(reader.GetOrdinal("model_name")),
                    RequestCount = reader.GetInt32(reader.GetOrdinal("request_count")),
                    FirstRequest = DateTime.Parse(reader.GetString(reader.GetOrdinal("first_request"))),
                    LastRequest = DateTime.Parse(reader.GetString(reader.GetOrdinal("last_request"))),
                    Model = GetLatestModelForChat(chatId),
                    TotalPromptTokens = reader.GetInt32(reader.GetOrdinal("total_prompt_tokens")),
                    TotalCompletionTokens = reader.GetInt32(reader.GetOrdinal("total_completion_tokens")),
                    TotalCacheReadTokens = reader.GetInt32(reader.GetOrdinal("total_cache_read_tokens")),
                    TotalCacheWriteTokens = reader.GetInt32(reader.GetOrdinal("total_cache_write_tokens")),
                    HasErrors = reader.GetInt32(reader.GetOrdinal("error_count")) > 0,
                });
            }

            return summaries;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to query distinct proxy chats");
            return new List<ProxyChatSummary>();
        }
    }

    /// <summary>
    /// Returns the model of the chat's request with the latest timestamp. It returns an empty
    /// string when the chat has no rows, the value is NULL, or the query fails.
    /// </summary>
    private string GetLatestModelForChat(int chatId)
    {
        try
        {
            using var connection = new SqliteConnection($"Data Source={_dbPath};Cache=Shared;Mode=ReadWriteCreate");
            connection.Open();

            using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT model FROM request_logs WHERE chat_id = @chat_id ORDER BY timestamp DESC LIMIT 1;";
            cmd.Parameters.AddWithValue("@chat_id", chatId);

            var result = cmd.ExecuteScalar();
            // ExecuteScalar gives null when there are no rows and DBNull when the value is NULL.
            // The as cast turns both into null, so both become an empty string.
            return result as string ?? string.Empty;
        }
        catch
        {
            // Errors are swallowed without a log entry, so one failed lookup does not drop the
            // chat from the summary list.
            return string.Empty;
        }
    }

    /// <summary>
    /// Get conversation messages for a specific chat.
    /// </summary>
    public List<ProxyRequestLog> GetChatMessages(int chatId, int page = 1, int pageSize = 50)
    {
        try
        {
            // Unlike the other list queries, LIMIT and OFFSET are bound as parameters here. The
            // oldest message comes first, so pages read in conversation order.
            var offset = (page - 1) * pageSize;
            var sql = """
                SELECT * FROM request_logs
                WHERE chat_id = @chat_id
                ORDER BY timestamp ASC
                LIMIT @page_size OFFSET @offset;
            """;

            var parameters = new List<(string Name, object Value)>
            {
                ("@chat_id", chatId),
                ("@page_size", pageSize),
                ("@offset", offset),
            };

            // Returns full rows, including headers and bodies, for each request in the chat.
            return ExecuteQuery(sql, parameters);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to query proxy chat messages for chat {ChatId}", chatId);
            return new List<ProxyRequestLog>();
        }
    }

    /// <summary>
    /// Cleanup old log entries (older than 30 days).
    /// </summary>
    public void CleanupOldLogs()
    {
        // Removes request logs older than 30 days and reasoning cache entries older than 7 days.
        // It is called once in the background by Initialize and then by the timer.
        try
        {
            // Holding the write lock keeps the deletes from running alongside inserts or cache
            // writes.
            lock (_writeLock)
            {
                if (!_initialized)
                    return;

                using var connection = new SqliteConnection($"Data Source={_dbPath};Cache=Shared;Mode=ReadWriteCreate");
                connection.Open();

                // The cutoff is a round-trip string compared as text against the stored
                // timestamps. It is computed from UTC time.
                var cutoff = DateTime.UtcNow.AddDays(-30).ToString("o");

                using var cmd = connection.CreateCommand();
                cmd.CommandText = "DELETE FROM request_logs WHERE timestamp < @cutoff;";
                cmd.Parameters.AddWithValue("@cutoff", cutoff);
                var deleted = cmd.ExecuteNonQuery();

                // Also cleanup old reasoning cache entries (older than 7 days)
                var cacheCutoff = (DateTime.UtcNow - TimeSpan.FromDays(7) - new DateTime(1970, 1, 1)).TotalSeconds;
                // The same command object is reused. Its text is replaced, and the new cutoff
                // parameter is added next to the one from the first delete.
                cmd.CommandText = "DELETE FROM reasoning_cache WHERE created_at < @cache_cutoff;";
                cmd.Parameters.AddWithValue("@cache_cutoff", cacheCutoff);
                var cacheDeleted = cmd.ExecuteNonQuery();

                // Logs only when rows were actually removed, so routine daily runs leave no entry.
                if (deleted > 0 || cacheDeleted > 0)
                {
                    _logger.LogInformation("Proxy cleanup: deleted {DeletedLogs} request logs, {DeletedCache} reasoning cache entries",
                        deleted, cacheDeleted);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to cleanup old proxy logs");
        }
    }

    /// <summary>
    /// Runs on a timer thread. CleanupOldLogs catches its own exceptions, so none escape into the
    /// timer.
    /// </summary>
    private void OnCleanupTimerElapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        CleanupOldLogs();
    }

    /// <summary>
    /// Store reasoning content for a content hash key.
    /// </summary>
    public void StoreReasoningContent(string key, string reasoning, string messageJson)
    {
        // Saves the reasoning text and the message JSON under a key, stamped with the current Unix
        // time.
        try
        {
            lock (_writeLock)
            {
                // Entries offered before Initialize are dropped, just as log requests are.
                if (!_initialized)
                    return;

                using var connection = new SqliteConnection($"Data Source={_dbPath};Cache=Shared;Mode=ReadWriteCreate");
                connection.Open();

                using var cmd = connection.CreateCommand();
                // key is the primary key, so storing an existing key replaces that row. This also
                // resets created_at and restarts its 7-day lifetime.
                cmd.CommandText = """
                    INSERT OR REPLACE INTO reasoning_cache (key, reasoning, message_json, created_at)
                    VALUES (@key, @reasoning, @message_json, @created_at);
                """;
                cmd.Parameters.AddWithValue("@key", key);
                cmd.Parameters.AddWithValue("@reasoning", reasoning);
                cmd.Parameters.AddWithValue("@message_json", messageJson);
                // Seconds since 1970-01-01 taken from UTC time, stored as REAL with a fractional
                // part.
                cmd.Parameters.AddWithValue("@created_at", (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds);

                cmd.ExecuteNonQuery();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to store reasoning content for key {Key}", key);
        }
    }

    /// <summary>
    /// Look up reasoning content by content hash key.
    /// </summary>
    public string? LookupReasoningContent(string key)
    {
        try
        {
            // This is a read, but it takes the write lock, so lookups wait behind inserts and
            // purges and never run alongside them.
            lock (_writeLock)
            {
                // Returns null until Initialize has run, the same result as a missing key.
                if (!_initialized)
                    return null;

                using var connection = new SqliteConnection($"Data Source={_dbPath};Cache=Shared;Mode=ReadWriteCreate");
                connection.Open();

                using var cmd = connection.CreateCommand();
                // There is no age filter. An entry older than 7 days is still returned until the
                // next purge removes it.
                cmd.CommandText = "SELECT reasoning FROM reasoning_cache WHERE key = @key LIMIT 1;";
                cmd.Parameters.AddWithValue("@key", key);

                var result = cmd.ExecuteScalar();
                // Returns null when the key is missing or when the query fails. Callers cannot
                // tell these cases apart.
                return result as string;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to lookup reasoning content for key {Key}", key);
            return null;
        }
    }

    /// <summary>
    /// Only the purge timer needs disposing, because every connection is opened and disposed within
    /// the method that uses it.
    /// </summary>
    public void Dispose()
    {
        _cleanupTimer?.Stop();
        _cleanupTimer?.Dispose();
    }
}
