/*
 * Contract for reading, editing, transferring and measuring files and folders under a root chosen
 * by a repo key. Every async operation defaults that key to Repos.Project. Mutating calls report
 * back through FileOperationResponseDto. Downloads return an open stream together with the file
 * name and content type to send it under.
 */
using Agent.DTOs;

namespace Agent.Services;

public interface IFilesService
{
    Task<FileListResponseDto> GetFilesAsync(string path, string repo = Repos.Project);
    Task<FileTreeResponseDto> GetFileTreeAsync(string targetPath, string repo = Repos.Project);
    Task<string> GetFileContentAsync(string path, string repo = Repos.Project);
    Task<FileOperationResponseDto> SaveFileContentAsync(string path, string content, string repo = Repos.Project);
    Task<FileOperationResponseDto> CreateFolderAsync(string parentPath, string name, string repo = Repos.Project);
    Task<FileOperationResponseDto> RenameItemAsync(string oldPath, string newName, string repo = Repos.Project);
    Task<FileOperationResponseDto> MoveItemAsync(string oldPath, string newPath, string repo = Repos.Project);
    Task<FileOperationResponseDto> CopyItemAsync(string oldPath, string newPath, string repo = Repos.Project);
    Task<FileOperationResponseDto> DeleteItemAsync(string path, string repo = Repos.Project);
    Task<FileOperationResponseDto> UploadFilesAsync(string parentPath, Microsoft.AspNetCore.Http.IFormFileCollection files, string repo = Repos.Project);
    Task<FileOperationResponseDto> ExtractArchiveAsync(string parentPath, Microsoft.AspNetCore.Http.IFormFileCollection archives, string repo = Repos.Project);
    Task<(Stream Stream, string FileName, string ContentType)> DownloadFileAsync(string path, string repo = Repos.Project);
    /// <summary>
    /// A whole folder comes back as one stream, with its own file name and content type.
    /// </summary>
    Task<(Stream Stream, string FileName, string ContentType)> DownloadFolderAsync(string path, string repo = Repos.Project);
    Task<long> GetFolderSizeAsync(string path, string repo = Repos.Project);
    string GetRootPathForRepo(string repo);
    /// <summary>
    /// The optional rootPath lets a caller resolve a relative path against a root other than the
    /// default, such as one returned by GetRootPathForRepo.
    /// </summary>
    string GetFullPath(string relativePath, string? rootPath = null);
    string GetWorkspaceRoot();
}
