/*
 * Sets up the analytics database, pushes a project's chats singly or in batches, and reads their
 * newest update time.
 */
using Agent.Data;

namespace Agent.Services;

public interface IClickHouseAnalyticsService
{
    Task InitializeDatabaseAsync();
    Task PushChatAsync(string projectName, Chat chat);
    Task PushChatsBatchAsync(string projectName, IEnumerable<Chat> chats);
    Task<DateTime?> GetMaxUpdatedAtAsync(string projectName);
}
