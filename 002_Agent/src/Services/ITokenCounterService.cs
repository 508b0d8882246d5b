/*
 * Counts tokens in raw text, in one file, or across a folder within a repo root.
 */
namespace Agent.Services;

public interface ITokenCounterService
{
    Task<int> CountTokensAsync(string content);
    Task<int> CountTokensInFileAsync(string path, string repo = Repos.Project);
    Task<int> CountTokensInFolderAsync(string path, string repo = Repos.Project);
}
