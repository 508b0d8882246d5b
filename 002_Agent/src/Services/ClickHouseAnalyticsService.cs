/*
 * Pushes per-chat token, cost and timing totals into a ClickHouse table named chat_analytics, and
 * reads back the newest updated_at per project so callers can sync incrementally. Table operations
 * go through one lazily built client whose database comes from the connection string's Database=
 * entry, or else from the settings. InitializeDatabaseAsync first connects without a database to
 * create it, then creates the table and runs the environment-to-model column migration. The push
 * and query methods call EnsureTableExistsAsync first, so they also work when initialisation was
 * skipped. Inserts go through a retry helper driven by the MaxRetryCount and
 * RetryDelayMilliseconds settings.
 */
using System.Data;
using ClickHouse.Driver;
using ClickHouse.Driver.ADO;
using Agent.Data;
using Agent.Settings;
using Microsoft.Extensions.Logging;

namespace Agent.Services;

public class ClickHouseAnalyticsService : IClickHouseAnalyticsService
{
    private readonly ClickHouseSettings _settings;
    private readonly ILogger<ClickHouseAnalyticsService> _logger;
    /// <summary>
    /// Built on the first use of Client and reused after that; InitializeDatabaseAsync creates its
    /// own short-lived client for the database-creation step instead of using this one.
    /// </summary>
    private ClickHouseClient? _client;

    public ClickHouseAnalyticsService(ClickHouseSettings settings, ILogger<ClickHouseAnalyticsService> logger)
    {
        _settings = settings;
        _logger = logger;
    }

    /// <summary>
    /// Picks the database with GetDatabaseName; when the name is non-empty, it strips any Database=
    /// entry and appends the chosen one, otherwise it uses the raw connection string.
    /// </summary>
    private ClickHouseClient Client
    {
        get
        {
            if (_client == null)
            {
                var databaseName = GetDatabaseName();
                var connStr = string.IsNullOrEmpty(databaseName)
                    ? _settings.ConnectionString
                    : GetDefaultDatabaseConnectionString().TrimEnd(';') + ";Database=" + databaseName;
                _client = new ClickHouseClient(connStr);
            }
            return _client;
        }
    }

    /// <summary>
    /// Gets a connection string without database, for creating database first
    /// </summary>
    private string GetDefaultDatabaseConnectionString()
    {
        // Example: "Host=h;Database=a;" splits into "Host=h", "Database=a" and "", filtering
        // leaves "Host=h" and "", and joining gives "Host=h;", which Client trims and extends to
        // "Host=h;Database=a".
        var connStr = _settings.ConnectionString;
        // Remove Database parameter to connect to default database
        var parts = connStr.Split(';').Where(p => !p.TrimStart().StartsWith("Database=", StringComparison.OrdinalIgnoreCase));
        return string.Join(";", parts);
    }

    /// <summary>
    /// Extract database name from connection string
    /// </summary>
    private string GetDatabaseName()
    {
        // The first Database= entry in the connection string wins over the settings value; the key
        // is matched case-insensitively, but the value is returned as written, and an empty value
        // makes Client fall back to the raw string.
        var connStr = _settings.ConnectionString;
        var parts = connStr.Split(';');
        foreach (var part in parts)
        {
            var trimmed = part.Trim();
            if (trimmed.StartsWith("Database=", StringComparison.OrdinalIgnoreCase))
            {
                return trimmed.Substring("Database=".Length);
            }
        }
        return _settings.Database;
    }

    /// <summary>
    /// Initialize database and tables - create if they don't exist
    /// </summary>
    public async Task InitializeDatabaseAsync()
    {
        // On failure, the exception is logged here and rethrown as it is, so callers still see the
        // original error type.
        try
        {
            // First connect to default database to create our database
            var defaultConnectionString = GetDefaultDatabaseConnectionString();
            // Disposed when the method ends, after table creation, which goes through Client
            // instead and therefore lands in the named database.
            using var defaultClient = new ClickHouseClient(defaultConnectionString);
            var databaseName = GetDatabaseName();

            // Create database if it doesn't exist
            try
            {
                // IF NOT EXISTS makes repeated initialisation a no-op on the server.
                await defaultClient.ExecuteNonQueryAsync(
                    $"CREATE DATABASE IF NOT EXISTS {databaseName}");
                _logger.LogInformation("ClickHouse database '{Database}' initialized", databaseName);
            }
            catch (ClickHouseServerException ex) when (ex.ErrorCode == 81)
            {
                // Error code 81 gets its own log entry before it reaches the outer catch, which
                // logs it again.
                _logger.LogError(ex, "Insufficient permissions to create ClickHouse database");
                throw;
            }

            // Now switch to our database and create tables
            await CreateChatAnalyticsTableAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize ClickHouse database");
            throw;
        }
    }

    private async Task CreateChatAnalyticsTableAsync()
    {
        // IF NOT EXISTS leaves an existing table's schema untouched, which is why the migration
        // below runs afterwards. Each push appends a row, and plain MergeTree does not merge
        // duplicates, so one chat_id can hold several rows with different updated_at values.
        // event_date is left out of inserts so its DEFAULT derives it from updated_at.
        const string createTableSql = @"
            CREATE TABLE IF NOT EXISTS chat_analytics (
                event_date Date DEFAULT toDate(updated_at),
                updated_at DateTime,
                project_name LowCardinality(String),
                chat_id UInt64,
                title String DEFAULT '',
                model LowCardinality(String) DEFAULT '',
                created_at DateTime DEFAULT now(),
                input_tokens UInt64 DEFAULT 0,
                output_tokens UInt64 DEFAULT 0,
                cache_write_tokens UInt64 DEFAULT 0,
                cache_read_tokens UInt64 DEFAULT 0,
                total_cost Float64 DEFAULT 0,
                input_cost Float64 DEFAULT 0,
                output_cost Float64 DEFAULT 0,
                cache_write_cost Float64 DEFAULT 0,
                cache_read_cost Float64 DEFAULT 0,
                processing_time_ms UInt64 DEFAULT 0,
                prompts UInt64 DEFAULT 0,
                message_count UInt32 DEFAULT 0,
                commits UInt32 DEFAULT 0,
                agentic_input_tokens UInt64 DEFAULT 0,
                agentic_output_tokens UInt64 DEFAULT 0,
                agentic_cache_write_tokens UInt64 DEFAULT 0,
                agentic_cache_read_tokens UInt64 DEFAULT 0,
                agentic_total_cost Float64 DEFAULT 0,
                agentic_total_input_cost Float64 DEFAULT 0,
                agentic_total_output_cost Float64 DEFAULT 0,
                agentic_total_cache_write_cost Float64 DEFAULT 0,
                agentic_total_cache_read_cost Float64 DEFAULT 0,
                agentic_processing_time_ms UInt64 DEFAULT 0,
                agentic_message_count UInt32 DEFAULT 0
            ) ENGINE = MergeTree()
            PARTITION BY toYYYYMM(updated_at)
            ORDER BY (project_name, updated_at, chat_id)
            SETTINGS index_granularity = 8192";

        await Client.ExecuteNonQueryAsync(createTableSql);
        _logger.LogInformation("ClickHouse table 'chat_analytics' created successfully");

        // This runs on every table-creation path, including the one triggered by
        // EnsureTableExistsAsync.
        await MigrateEnvironmentColumnToModelAsync();
    }

    /// <summary>
    /// Forward-migrate older deployments that had an <c>environment</c> column
    /// on chat_analytics (renamed to <c>model</c>); preserves the existing
    /// per-project analytics rows. Tries <c>ALTER TABLE ... RENAME COLUMN</c> first;
    /// if that fails, falls back to <c>ADD COLUMN model ... DEFAULT ''</c>, copies values via
    /// <c>ALTER TABLE ... UPDATE model = environment</c>, and leaves the original column
    /// behind. Idempotent: skips if <c>model</c> already exists.
    /// </summary>
    private async Task MigrateEnvironmentColumnToModelAsync()
    {
        // Any failure here is logged as a warning and swallowed, so a failed migration never stops
        // initialisation or a push.
        try
        {
            var hasEnvironment = await ColumnExistsAsync("environment");
            var hasModel = await ColumnExistsAsync("model");

            // A table created by the statement above already has model and no environment column,
            // so it returns here.
            if (!hasEnvironment || hasModel)
            {
                return;
            }

            try
            {
                await Client.ExecuteNonQueryAsync(
                    "ALTER TABLE chat_analytics RENAME COLUMN environment TO model");
                _logger.LogInformation("Renamed chat_analytics.environment column to model");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "ClickHouse RENAME COLUMN failed, falling back to add-column + copy for chat_analytics.model");
                await Client.ExecuteNonQueryAsync(
                    "ALTER TABLE chat_analytics ADD COLUMN IF NOT EXISTS model LowCardinality(String) DEFAULT ''");
                // ALTER ... UPDATE requires a WHERE clause in ClickHouse, so 1 = 1 selects every
                // row. The environment column is kept.
                await Client.ExecuteNonQueryAsync(
                    "ALTER TABLE chat_analytics UPDATE model = environment WHERE 1 = 1");
                _logger.LogInformation("Copied chat_analytics.environment values into the model column");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to migrate chat_analytics.environment column to model");
        }
    }

    private async Task<bool> ColumnExistsAsync(string columnName)
    {
        // Counts rows in system.columns for the session's current database, which is the one
        // Client connected to.
        var count = await Client.ExecuteScalarAsync(
            $"SELECT count() FROM system.columns WHERE database = currentDatabase() AND table = 'chat_analytics' AND name = '{EscapeSqlString(columnName)}'");
        // Convert.ToInt64 accepts whatever numeric type the driver returns for count().
        return Convert.ToInt64(count) > 0;
    }

    /// <summary>
    /// Convert a Chat entity to a dictionary row for ClickHouse
    /// </summary>
    private Dictionary<string, object> ChatToRow(string projectName, Chat chat)
    {
        // The keys double as the insert column list, so each key must match a chat_analytics
        // column exactly. A null Model is stored as "default", while the column's own default is
        // an empty string.
        return new Dictionary<string, object>
        {
            ["updated_at"] = chat.UpdatedAt,
            ["project_name"] = projectName,
            ["chat_id"] = (ulong)chat.Id,
            ["title"] = chat.Title ?? "",
            ["model"] = chat.Model ?? "default",
            ["created_at"] = chat.CreatedAt,

            // Main token counters (cumulative)
            ["input_tokens"] = (ulong)chat.TotalInputTokens,
            ["output_tokens"] = (ulong)chat.TotalOutputTokens,
            ["cache_write_tokens"] = (ulong)chat.TotalCacheWriteTokens,
            ["cache_read_tokens"] = (ulong)chat.TotalCacheReadTokens,

            // Cost counters
            ["total_cost"] = chat.TotalCost,
            ["input_cost"] = chat.TotalInputCost,
            ["output_cost"] = chat.TotalOutputCost,
            ["cache_write_cost"] = chat.TotalCacheWriteCost,
            ["cache_read_cost"] = chat.TotalCacheReadCost,

            // Processing time
            ["processing_time_ms"] = (ulong)chat.TotalProcessingTimeMs,

            // Prompts and messages
            ["prompts"] = (ulong)chat.Prompts,
            ["message_count"] = (uint)chat.MessageCount,

            // Commits
            ["commits"] = (uint)chat.Commits,

            // Agentic (subagent) tokens and costs
            ["agentic_input_tokens"] = (ulong)chat.AgenticInputTokens,
            ["agentic_output_tokens"] = (ulong)chat.AgenticOutputTokens,
            ["agentic_cache_write_tokens"] = (ulong)chat.AgenticCacheWriteTokens,
            ["agentic_cache_read_tokens"] = (ulong)chat.AgenticCacheReadTokens,
            ["agentic_total_cost"] = chat.AgenticTotalCost,
            ["agentic_total_input_cost"] = chat.AgenticTotalInputCost,
            ["agentic_total_output_cost"] = chat.AgenticTotalOutputCost,
            ["agentic_total_cache_write_cost"] = chat.AgenticTotalCacheWriteCost,
            ["agentic_total_cache_read_cost"] = chat.AgenticTotalCacheReadCost,
            ["agentic_processing_time_ms"] = (ulong)chat.AgenticTotalProcessingTimeMs,
            ["agentic_message_count"] = (uint)chat.AgenticMessageCount
        };
    }

    /// <summary>
    /// Push chat analytics data to ClickHouse
    /// </summary>
    public async Task PushChatAsync(string projectName, Chat chat)
    {
        try
        {
            // Table checks run outside the retry helper, so only the insert itself is retried.
            await EnsureTableExistsAsync();

            var row = ChatToRow(projectName, chat);

            // The returned count only satisfies the generic signature; nothing reads it.
            await ExecuteWithRetryAsync(async () =>
            {
                // Values are looked up key by key, so each value lines up with its column name
                // whatever order the dictionary enumerates in.
                var columnNames = row.Keys.ToList();
                var values = new List<object[]>
                {
                    columnNames.Select(col => row[col]).ToArray()
                };
                
                await Client.InsertBinaryAsync("chat_analytics", columnNames, values);
                return 1;
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to push chat {ChatId} to ClickHouse", chat.Id);
            throw;
        }
    }

    /// <summary>
    /// Push multiple chat analytics records in batch
    /// </summary>
    public async Task PushChatsBatchAsync(string projectName, IEnumerable<Chat> chats)
    {
        // Materialised once so the count, the empty check and the row conversion all see the same
        // items; an empty input returns before any server call.
        var chatList = chats.ToList();
        if (!chatList.Any())
        {
            return;
        }

        try
        {
            await EnsureTableExistsAsync();

            var rows = chatList.Select(chat => ChatToRow(projectName, chat)).ToList();

            // Process in batches
            for (var i = 0; i < rows.Count; i += _settings.BatchSize)
            {
                var batch = rows.Skip(i).Take(_settings.BatchSize).ToList();
                
                await ExecuteWithRetryAsync(async () =>
                {
                    // Get column names from the first row
                    var columnNames = batch.First().Keys.ToList();
                    
                    // Convert rows to values arrays in the correct order
                    var values = batch.Select(row => columnNames.Select(col => row[col]).ToArray()).ToList();
                    
                    await Client.InsertBinaryAsync("chat_analytics", columnNames, values);
                    return batch.Count;
                });
            }

            _logger.LogInformation("Pushed {Count} chats to ClickHouse for project {Project}", 
                chatList.Count, projectName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to push batch of {Count} chats to ClickHouse", chatList.Count);
            throw;
        }
    }

    /// <summary>
    /// Get the maximum updated_at timestamp for a project (for incremental sync)
    /// </summary>
    public async Task<DateTime?> GetMaxUpdatedAtAsync(string projectName)
    {
        try
        {
            await EnsureTableExistsAsync();

            // The project name is escaped before being embedded in the literal.
            var result = await Client.ExecuteScalarAsync(
                $"SELECT max(updated_at) FROM chat_analytics WHERE project_name = '{EscapeSqlString(projectName)}'");
            
            if (result == null)
            {
                return null;
            }

            var maxDateTime = (DateTime)result;
            // Mark as UTC since ClickHouse returns a naive DateTime but we know it's UTC (we always push UTC)
            return DateTime.SpecifyKind(maxDateTime, DateTimeKind.Utc);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get max updated_at for project {Project}", projectName);
            // Every failure yields null, so a caller cannot tell a query error from a project with
            // no rows.
            return null;
        }
    }

    /// <summary>
    /// Ensure the chat_analytics table exists
    /// </summary>
    private async Task EnsureTableExistsAsync()
    {
        // A missing table triggers the full create path, which also runs the column migration.
        var result = await Client.ExecuteScalarAsync("EXISTS TABLE chat_analytics");
        // ClickHouse can return string "1" or numeric 1 depending on the version
        var exists = result is string str
                     ? str == "1"
                     : Convert.ToInt32(result) == 1;
        if (!exists)
        {
            await CreateChatAnalyticsTableAsync();
        }
    }

    /// <summary>
    /// Runs the operation up to MaxRetryCount times, with a delay between attempts but not after
    /// the last one. Example: with 3 attempts and a 500 ms delay, attempts start at about 0, 500
    /// and 1000 ms, then an exception wrapping the last failure is thrown. With a count of 0 or
    /// less, nothing runs, and the thrown exception has no inner exception.
    /// </summary>
    private async Task<T> ExecuteWithRetryAsync<T>(Func<Task<T>> operation)
    {
        Exception? lastException = null;
        
        for (int attempt = 0; attempt < _settings.MaxRetryCount; attempt++)
        {
            try
            {
                return await operation();
            }
            catch (Exception ex)
            {
                lastException = ex;
                _logger.LogWarning(ex, "ClickHouse operation failed (attempt {Attempt}/{MaxRetry})", 
                    attempt + 1, _settings.MaxRetryCount);
                
                if (attempt < _settings.MaxRetryCount - 1)
                {
                    await Task.Delay(_settings.RetryDelayMilliseconds);
                }
            }
        }
        
        throw new Exception($"ClickHouse operation failed after {_settings.MaxRetryCount} attempts", lastException);
    }

    private static string EscapeSqlString(string value)
    {
        // Backslashes are doubled before quotes are escaped, so the backslashes added for quotes
        // are not doubled again. For example, O'Brien becomes O\'Brien, a\b becomes a\\b, and null
        // becomes an empty string.
        return (value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
    }
}
