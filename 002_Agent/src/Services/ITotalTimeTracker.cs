/*
 * Tracks each chat's processing time by chat id. It raises OnTotalTimeUpdated with the chat id,
 * the total time and a flag.
 */
namespace Agent.Services;

public interface ITotalTimeTracker
{
    void StartProcessing(int chatId);
    void StopProcessing(int chatId);
    void EnsureProcessing(int chatId);
    void AddMessageProcessingTime(int chatId, long processingTimeMs);
    void LoadChatProcessingTimes(int chatId);
    TimeSpan GetTotalTime(int chatId);
    bool IsProcessing(int chatId);

    event Action<int, TimeSpan, bool> OnTotalTimeUpdated;
}
