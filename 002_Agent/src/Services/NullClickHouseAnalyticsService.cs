using Agent.Data;

namespace Agent.Services;

/// <summary>
/// Registered when ClickHouse is not configured: pushes are dropped and nothing is known to be
/// pushed yet.
/// </summary>
public class NullClickHouseAnalyticsService : IClickHouseAnalyticsService
{
    public Task InitializeDatabaseAsync() => Task.CompletedTask;

    public Task PushChatAsync(string projectName, Chat chat) => Task.CompletedTask;

    public Task PushChatsBatchAsync(string projectName, IEnumerable<Chat> chats) => Task.CompletedTask;

    public Task<DateTime?> GetMaxUpdatedAtAsync(string projectName) => Task.FromResult<DateTime?>(null);
}
