using System.Data.Common;
using System.Text.Json;
using Agent.Helpers;
using Microsoft.Data.Sqlite;
using NHibernate.Cfg;
using NHibernate.Tool.hbm2ddl;
using Npgsql;

namespace Agent.Data.NHibernate;

/// <summary>
/// Schema work at start: NHibernate's schema update (tables, id sequences or generator tables),
/// the indexes the queries rely on, and data fixes over existing rows.
/// </summary>
public static class SchemaUpdateHelper
{
    /// <summary>
    /// These indexes are not created by NHibernate's schema update. IF NOT EXISTS makes each run
    /// after the first a no-op, and the unquoted lower-case names read the same on SQLite and
    /// PostgreSQL.
    /// </summary>
    private static readonly string[] CustomIndexes =
    {
        "CREATE INDEX IF NOT EXISTS IX_ChatMessages_ChatId ON chatmessages (chatid)",
        "CREATE INDEX IF NOT EXISTS IX_MessageQueues_ChatId ON messagequeues (chatid)",
        "CREATE INDEX IF NOT EXISTS IX_Commits_ChatId ON commits (chatid)",
        "CREATE INDEX IF NOT EXISTS IX_Commits_Hash ON commits (hash)",
        "CREATE INDEX IF NOT EXISTS IX_Chats_ParentChatId ON chats (parentchatid)"
    };

    /// <summary>
    /// Accepts a PostgreSQL DSN, a SQLite connection string or a bare SQLite file path.
    /// </summary>
    private static bool IsPostgres(string connectionString) =>
        connectionString.StartsWith("Host=") || connectionString.StartsWith("Server=") || connectionString.Contains("postgresql");

    /// <summary>
    /// A value with no '=' is taken as a SQLite file path, e.g. "agent.db" becomes "Data
    /// Source=agent.db". PostgreSQL DSNs and SQLite connection strings pass unchanged.
    /// </summary>
    private static string Normalize(string connectionString) =>
        IsPostgres(connectionString) || connectionString.Contains('=') ? connectionString : "Data Source=" + connectionString;

    private static DbConnection OpenConnection(string connectionString)
    {
        connectionString = Normalize(connectionString);
        DbConnection connection = IsPostgres(connectionString)
            ? new NpgsqlConnection(connectionString)
            : new SqliteConnection(connectionString);
        connection.Open();
        return connection;
    }

    public static Configuration CreateConfiguration(string connectionString) =>
        NHibernateSessionProvider.CreateConfiguration(Normalize(connectionString), IsPostgres(connectionString));

    /// <summary>
    /// Returns false when the update finished with errors; they are logged.
    /// </summary>
    public static Task<bool> UpdateSchemaAsync(Configuration configuration, ILogger logger, string connectionString, CancellationToken cancellationToken)
    {
        // SchemaUpdate is synchronous, so it runs on the pool. The token only keeps a
        // not-yet-started update from running; it cannot stop one in progress.
        return Task.Run(() =>
        {
            var update = new SchemaUpdate(configuration);
            // Each statement is logged and applied (doUpdate true). Failing statements are
            // collected in Exceptions rather than thrown, so the method reports them through its
            // result.
            update.Execute(sql => logger.LogDebug("Schema update: {Sql}", sql), true);
            foreach (var exception in update.Exceptions)
                logger.LogError(exception, "Schema update error");
            return update.Exceptions.Count == 0;
        }, cancellationToken);
    }

    public static async Task CreateCustomIndexesAsync(string connectionString, ILogger logger, CancellationToken cancellationToken)
    {
        await using var connection = OpenConnection(connectionString);
        // Each statement runs as its own command. The first one that throws stops the loop, and
        // the indexes after it are not created.
        foreach (var sql in CustomIndexes)
        {
            await using var command = connection.CreateCommand();
            command.CommandText = sql;
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        logger.LogInformation("Custom indexes ensured");
    }

    /// <summary>
    /// No data migration is pending for the current schema.
    /// </summary>
    public static Task RunDataMigrationsAsync(string connectionString, ILogger logger, CancellationToken cancellationToken)
    {
        logger.LogInformation("No data migrations to run");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Attributes each chat to the skill its messages first loaded through the Skill tool, the
    /// rule ChatService applies as messages arrive, re-derived over every stored message.
    /// </summary>
    public static async Task<(int chatsProcessed, int chatsUpdated, int chatsAffected, int insertedRelations, int deletedRelations)>
        BackfillChatSkillsFromScratchAsync(string databasePath, ILogger logger)
    {
        await using var connection = OpenConnection(databasePath);
        // Maps each chat id to its stored skill, or null for NULL. A chat missing from this map is
        // never updated.
        var skills = new Dictionary<int, string?>();
        await using (var select = connection.CreateCommand())
        {
            select.CommandText = "SELECT id, skill FROM chats";
            await using var reader = await select.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                skills[reader.GetInt32(0)] = reader.IsDBNull(1) ? null : reader.GetString(1);
        }

        var firstLoaded = new Dictionary<int, string>();
        await using (var select = connection.CreateCommand())
        {
            // The LIKE only pre-filters; SkillOfToolCall makes the real check. NULL contentjson
            // never matches, so GetString below always gets a value. The ordering makes the first
            // Skill call kept per chat the one with the lowest message id.
            select.CommandText = "SELECT chatid, contentjson FROM chatmessages WHERE contentjson LIKE @pattern ORDER BY chatid, id";
            AddParameter(select, "@pattern", "%\"$type\":\"toolUse\"%");
            await using var reader = await select.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var chatId = reader.GetInt32(0);
                // Only a chat's first resolved skill counts. Tool uses of other tools, or ones
                // that resolve to None, do not stop the search. Content that is not valid JSON
                // throws and ends the backfill.
                if (firstLoaded.ContainsKey(chatId)) continue;
                var skill = SkillOfToolCall(reader.GetString(1));
                if (skill != null) firstLoaded[chatId] = skill;
            }
        }

        var updated = 0;
        foreach (var (chatId, skill) in firstLoaded)
        {
            // Chats with no Skill call keep their stored skill, since nothing is ever cleared.
            // Equal values are skipped, so a second run updates 0 rows.
            if (!skills.TryGetValue(chatId, out var stored) || stored == skill) continue;
            await using var update = connection.CreateCommand();
            update.CommandText = "UPDATE chats SET skill = @skill WHERE id = @id";
            AddParameter(update, "@skill", skill);
            AddParameter(update, "@id", chatId);
            updated += await update.ExecuteNonQueryAsync();
        }

        logger.LogInformation("Chat skills backfill: {Processed} chats, {Affected} with a loaded skill, {Updated} updated",
            skills.Count, firstLoaded.Count, updated);
        // Order is all chats, rows updated, chats with a loaded skill. The relation counts are
        // always 0 here.
        return (skills.Count, updated, firstLoaded.Count, 0, 0);
    }

    /// <summary>
    /// Null unless "name" is "Skill" (any case) and input.skill is a JSON string that does not
    /// resolve to ChatSkills.None. The result is cut to 255 characters, so a 300-character value
    /// keeps its first 255.
    /// </summary>
    private static string? SkillOfToolCall(string contentJson)
    {
        using var document = JsonDocument.Parse(contentJson);
        var root = document.RootElement;
        if (!root.TryGetProperty("name", out var name) || !string.Equals(name.GetString(), "Skill", StringComparison.OrdinalIgnoreCase) ||
            !root.TryGetProperty("input", out var input) || !input.TryGetProperty("skill", out var value) || value.ValueKind != JsonValueKind.String)
            return null;
        var skill = ChatSkills.Resolve(value.GetString());
        if (skill == ChatSkills.None) return null;
        return skill.Length > 255 ? skill[..255] : skill;
    }

    private static void AddParameter(DbCommand command, string name, object value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        command.Parameters.Add(parameter);
    }
}
