/*
 * Turns plain text, one file or a whole folder into a token count. The file and folder methods
 * fetch text through the files service and pass each piece to CountTokensAsync, and the folder
 * method sums the results.
 */
using Agent.DTOs;
using Microsoft.ML.Tokenizers;

namespace Agent.Services;

/// <summary>
/// Counts tokens with the cl100k_base encoding. Folder counts add up the files the file tree
/// shows (so .gitignore applies) and skip files that look binary.
/// </summary>
public class TokenCounterService : ITokenCounterService
{
    /// <summary>
    /// Lazy builds the tokenizer once, on the first count, and every instance shares it.
    /// </summary>
    private static readonly Lazy<Tokenizer> Encoding = new(() => TiktokenTokenizer.CreateForModel("gpt-4"));

    private readonly IFilesService _filesService;

    public TokenCounterService(IFilesService filesService)
    {
        _filesService = filesService;
    }

    /// <summary>
    /// Null or empty text gives 0 without touching the tokenizer. The work runs synchronously and
    /// is wrapped in a completed task.
    /// </summary>
    public Task<int> CountTokensAsync(string content) =>
        Task.FromResult(string.IsNullOrEmpty(content) ? 0 : Encoding.Value.CountTokens(content));

    public async Task<int> CountTokensInFileAsync(string path, string repo = Repos.Project)
    {
        return await CountTokensAsync(await _filesService.GetFileContentAsync(path, repo));
    }

    public async Task<int> CountTokensInFolderAsync(string path, string repo = Repos.Project)
    {
        var tree = await _filesService.GetFileTreeAsync(path, repo);
        var root = _filesService.GetRootPathForRepo(repo);
        var total = 0;
        foreach (var file in Flatten(tree.Children))
        {
            // The tree path is resolved against the repo root and the file is read straight from
            // disk.
            var content = await File.ReadAllTextAsync(_filesService.GetFullPath(file.Path, root));
            // A NUL character marks the file as binary, so it adds nothing to the total.
            if (!content.Contains('\0'))
            {
                total += await CountTokensAsync(content);
            }
        }
        return total;
    }

    /// <summary>
    /// Only leaf nodes, those whose Children is null, come out. A tree of b.cs plus folder C
    /// holding d.cs yields b.cs and d.cs, and a folder with an empty list yields nothing.
    /// </summary>
    private static IEnumerable<FileTreeNodeDto> Flatten(List<FileTreeNodeDto> nodes) =>
        nodes.SelectMany(n => n.Children == null ? new[] { n } : Flatten(n.Children));
}
