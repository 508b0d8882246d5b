using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Agent.Services.Proxy.Models;
using Microsoft.Data.Sqlite;

namespace Agent.Services.Proxy.Reasoning;

/// <summary>
/// Keeps the reasoning_content of assistant replies in the proxy database's reasoning_cache
/// table, so a later request that sends the same assistant turn without it can have it restored.
/// Keys are hashes of the conversation scope and the assistant message.
/// </summary>
public class ReasoningCache
{
    private readonly string _dbPath;
    private readonly int _ttlSeconds;

    public ReasoningCache(string dbPath, int ttlSeconds)
    {
        _dbPath = dbPath;
        _ttlSeconds = ttlSeconds;
    }

    public string? LookupForMessage(ChatMessage message, string scope)
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT reasoning FROM reasoning_cache WHERE key = @key AND created_at >= @cutoff LIMIT 1;";
        cmd.Parameters.AddWithValue("@key", ReasoningCacheKeys.MessageKey(message, scope));
        cmd.Parameters.AddWithValue("@cutoff", Now() - _ttlSeconds);
        return cmd.ExecuteScalar() as string;
    }

    public void Store(ChatMessage message, string scope, string reasoning)
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            INSERT OR REPLACE INTO reasoning_cache (key, reasoning, message_json, created_at)
            VALUES (@key, @reasoning, @message_json, @created_at);
        """;
        cmd.Parameters.AddWithValue("@key", ReasoningCacheKeys.MessageKey(message, scope));
        cmd.Parameters.AddWithValue("@reasoning", reasoning);
        cmd.Parameters.AddWithValue("@message_json", JsonSerializer.Serialize(message));
        cmd.Parameters.AddWithValue("@created_at", Now());
        cmd.ExecuteNonQuery();
    }

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection($"Data Source={_dbPath};Cache=Shared;Mode=ReadWriteCreate");
        connection.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "CREATE TABLE IF NOT EXISTS reasoning_cache (key TEXT PRIMARY KEY, reasoning TEXT NOT NULL, message_json TEXT, created_at REAL NOT NULL);";
        cmd.ExecuteNonQuery();
        return connection;
    }

    private static double Now() => (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
}

public static class ReasoningCacheKeys
{
    /// <summary>
    /// The scope of a conversation: its namespace plus its first system and user messages, so
    /// the same assistant text in another conversation gets another key.
    /// </summary>
    public static string ConversationScope(List<ChatMessage> messages, string cacheNamespace)
    {
        var first = messages.Where(m => m.Role is "system" or "user").Take(2)
            .Select(m => m.Role + ":" + ContentText(m.Content));
        return Hash(cacheNamespace + "\n" + string.Join("\n", first));
    }

    /// <summary>
    /// An assistant message is known by its text and its tool calls.
    /// </summary>
    public static string MessageKey(ChatMessage message, string scope)
    {
        var toolCalls = message.ToolCalls == null
            ? ""
            : string.Join("|", message.ToolCalls.Select(t => t.Function?.Name + "(" + t.Function?.Arguments + ")"));
        return Hash(scope + "\n" + ContentText(message.Content) + "\n" + toolCalls);
    }

    private static string ContentText(object? content) => content switch
    {
        null => "",
        string text => text.Trim(),
        JsonElement { ValueKind: JsonValueKind.String } element => element.GetString()!.Trim(),
        JsonElement element => element.GetRawText(),
        _ => content.ToString() ?? ""
    };

    private static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
