/*
 * Maps a repo name to a root folder, then resolves every path through GetFullPath, which refuses
 * results outside that root. Listings and trees return forward-slash paths relative to the root,
 * in the DTO types. Read operations throw not-found exceptions. Change operations run through Run,
 * which turns an out-of-root UnauthorizedAccessException into a failed response; other exceptions
 * propagate. Every response message is passed through Translate. GitIgnoreParser instances are
 * created once per root and reused by the listing methods.
 */
using System.IO.Compression;
using Agent.DTOs;
using Microsoft.AspNetCore.StaticFiles;

namespace Agent.Services;

/// <summary>
/// File operations inside a repo root ("project" = the project root, "skills" = its
/// .claude/skills). Every path is relative to that root and may not leave it; listings, trees and
/// folder token counts skip .git and whatever the repo's .gitignore files exclude.
/// </summary>
public class FilesService : IFilesService
{
    private readonly ILogger<FilesService> _logger;
    private readonly ILogger<GitIgnoreParser> _gitIgnoreLogger;
    private readonly ProjectSettingsService _projectSettingsService;
    /// <summary>
    /// Keyed by root path and kept for the life of the service. Access is serialized by locking the
    /// dictionary itself.
    /// </summary>
    private readonly Dictionary<string, GitIgnoreParser> _gitIgnoreParsers = new();
    /// <summary>
    /// Maps a file extension to a MIME type for downloads.
    /// </summary>
    private readonly FileExtensionContentTypeProvider _contentTypes = new();

    public FilesService(ILogger<FilesService> logger, ILogger<GitIgnoreParser> gitIgnoreLogger, ProjectSettingsService projectSettingsService)
    {
        _logger = logger;
        _gitIgnoreLogger = gitIgnoreLogger;
        _projectSettingsService = projectSettingsService;
    }

    public string GetWorkspaceRoot() => _projectSettingsService.GetProjectRoot();

    /// <summary>
    /// Repos.Project, an empty string and null all select the project root. Any other value throws
    /// ArgumentException rather than returning a failed response.
    /// </summary>
    public string GetRootPathForRepo(string repo) => repo switch
    {
        Repos.Project or "" or null => GetWorkspaceRoot(),
        "skills" => Path.Combine(GetWorkspaceRoot(), ".claude", "skills"),
        _ => throw new ArgumentException($"Unknown repo: {repo}")
    };

    /// <summary>
    /// Resolves a relative path under the root; a result outside the root throws
    /// UnauthorizedAccessException.
    /// </summary>
    public string GetFullPath(string relativePath, string? rootPath = null)
    {
        // Leading slashes are stripped so "/src" stays relative. Example: with root "/work/app",
        // "../app-old/x" resolves to "/work/app-old/x". That fails the check against "/work/app/"
        // because a separator is appended, so a sibling folder whose name merely begins the same
        // way is rejected.
        var root = Path.GetFullPath(rootPath ?? GetWorkspaceRoot()).TrimEnd(Path.DirectorySeparatorChar);
        var fullPath = Path.GetFullPath(Path.Combine(root, (relativePath ?? string.Empty).TrimStart('/', '\\'))).TrimEnd(Path.DirectorySeparatorChar);
        // The root itself is allowed, so "" or "." selects it.
        if (fullPath != root && !fullPath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new UnauthorizedAccessException($"Path '{relativePath}' is outside the repository");
        }
        return fullPath;
    }

    public Task<FileListResponseDto> GetFilesAsync(string path, string repo = Repos.Project)
    {
        var root = GetRootPathForRepo(repo);
        var fullPath = GetFullPath(path, root);
        if (!Directory.Exists(fullPath))
        {
            throw new DirectoryNotFoundException($"Folder '{path}' not found");
        }

        // ToRelative gives "" for the root itself.
        var response = new FileListResponseDto { Path = ToRelative(root, fullPath) };
        response.Items.AddRange(VisibleEntries(root, fullPath).Select(e => ToItem<FileItemDto>(root, e)));
        return Task.FromResult(response);
    }

    public Task<FileTreeResponseDto> GetFileTreeAsync(string targetPath, string repo = Repos.Project)
    {
        var root = GetRootPathForRepo(repo);
        var fullPath = GetFullPath(targetPath, root);
        if (!Directory.Exists(fullPath))
        {
            throw new DirectoryNotFoundException($"Folder '{targetPath}' not found");
        }

        return Task.FromResult(new FileTreeResponseDto { Path = ToRelative(root, fullPath), Children = BuildTree(root, fullPath) });
    }

    /// <summary>
    /// Recurses through the whole subtree with no depth limit. Ignored folders are filtered out
    /// first and never descended into.
    /// </summary>
    private List<FileTreeNodeDto> BuildTree(string root, string directory)
    {
        var nodes = new List<FileTreeNodeDto>();
        foreach (var entry in VisibleEntries(root, directory))
        {
            var node = ToItem<FileTreeNodeDto>(root, entry);
            if (entry is DirectoryInfo)
            {
                node.Children = BuildTree(root, entry.FullName);
            }
            nodes.Add(node);
        }
        return nodes;
    }

    public async Task<string> GetFileContentAsync(string path, string repo = Repos.Project)
    {
        var fullPath = GetFullPath(path, GetRootPathForRepo(repo));
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException($"File '{path}' not found", path);
        }
        return await File.ReadAllTextAsync(fullPath);
    }

    public async Task<FileOperationResponseDto> SaveFileContentAsync(string path, string content, string repo = Repos.Project)
    {
        var fullPath = GetFullPath(path, GetRootPathForRepo(repo));
        // Only an existing folder blocks the save. An existing file is overwritten, and missing
        // parent folders are created.
        if (Directory.Exists(fullPath))
        {
            return Fail("A folder with this name already exists");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        // Null content writes an empty file.
        await File.WriteAllTextAsync(fullPath, content ?? string.Empty);
        _logger.LogInformation("Saved file {Path} in repo {Repo}", path, repo);
        return Ok("File saved successfully");
    }

    public Task<FileOperationResponseDto> CreateFolderAsync(string parentPath, string name, string repo = Repos.Project)
    {
        return Run(() =>
        {
            // The name is validated before combining, so it cannot contain separators. parentPath
            // may still span several folders.
            if (!IsValidName(name))
            {
                return Fail("Invalid name");
            }

            var fullPath = GetFullPath(Path.Combine(parentPath ?? string.Empty, name), GetRootPathForRepo(repo));
            // Both a file and a folder of the same name block creation.
            if (Directory.Exists(fullPath) || File.Exists(fullPath))
            {
                return Fail("An item with this name already exists");
            }

            Directory.CreateDirectory(fullPath);
            return Ok("Folder created successfully");
        });
    }

    public Task<FileOperationResponseDto> RenameItemAsync(string oldPath, string newName, string repo = Repos.Project)
    {
        return Run(() =>
        {
            if (!IsValidName(newName))
            {
                return Fail("Invalid name");
            }

            var root = GetRootPathForRepo(repo);
            var source = GetFullPath(oldPath, root);
            // The new name stays in the source's folder. For example, "docs/a.md" renamed to
            // "b.md" targets "docs/b.md". A top-level "a.md" has an empty directory name, so it
            // targets "b.md" at the root.
            var target = GetFullPath(Path.Combine(Path.GetDirectoryName(ToRelative(root, source)) ?? string.Empty, newName), root);
            return MoveEntry(root, source, target, "Item renamed successfully");
        });
    }

    public Task<FileOperationResponseDto> MoveItemAsync(string oldPath, string newPath, string repo = Repos.Project)
    {
        return Run(() =>
        {
            var root = GetRootPathForRepo(repo);
            return MoveEntry(root, GetFullPath(oldPath, root), GetFullPath(newPath, root), "Item moved successfully");
        });
    }

    private FileOperationResponseDto MoveEntry(string root, string source, string target, string successMessage)
    {
        // Comparing against the normalized root blocks moving or renaming the root itself, such as
        // a path of "".
        if (source == Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar))
        {
            return Fail("The repository root cannot be changed");
        }
        if (!File.Exists(source) && !Directory.Exists(source))
        {
            return Fail("Item not found");
        }
        // Moves never overwrite. An existing target fails instead.
        if (File.Exists(target) || Directory.Exists(target))
        {
            return Fail("An item with this name already exists");
        }

        // Missing parent folders of the target are created, so a move can also create new folders.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        if (Directory.Exists(source))
        {
            Directory.Move(source, target);
        }
        else
        {
            File.Move(source, target);
        }
        return Ok(successMessage);
    }

    public Task<FileOperationResponseDto> CopyItemAsync(string oldPath, string newPath, string repo = Repos.Project)
    {
        return Run(() =>
        {
            var root = GetRootPathForRepo(repo);
            var source = GetFullPath(oldPath, root);
            var target = GetFullPath(newPath, root);
            if (!File.Exists(source) && !Directory.Exists(source))
            {
                return Fail("Item not found");
            }
            if (File.Exists(target) || Directory.Exists(target))
            {
                return Fail("An item with this name already exists");
            }
            // Separators are appended to both sides so "docs" vs "docs2" is not a false match. For
            // example, "docs" to "docs/copy" is refused, while "docs" to "docs2" is allowed.
            if (Directory.Exists(source) && (target + Path.DirectorySeparatorChar).StartsWith(source + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                return Fail("A folder cannot be copied into itself");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            if (File.Exists(source))
            {
                File.Copy(source, target);
            }
            else
            {
                CopyDirectory(source, target);
            }
            return Ok("Item copied successfully");
        });
    }

    /// <summary>
    /// Copies everything, .git and ignored files included, unlike the listings. File.Copy does not
    /// overwrite.
    /// </summary>
    private static void CopyDirectory(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(source))
        {
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
        }
        foreach (var directory in Directory.GetDirectories(source))
        {
            CopyDirectory(directory, Path.Combine(target, Path.GetFileName(directory)));
        }
    }

    public Task<FileOperationResponseDto> DeleteItemAsync(string path, string repo = Repos.Project)
    {
        return Run(() =>
        {
            // A blank path would resolve to the root, which the check below also refuses.
            if (string.IsNullOrWhiteSpace(path))
            {
                return Fail("Path is required");
            }

            var root = GetRootPathForRepo(repo);
            var fullPath = GetFullPath(path, root);
            if (fullPath == Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar))
            {
                return Fail("The repository root cannot be changed");
            }

            if (Directory.Exists(fullPath))
            {
                // Recursive, so the folder's contents are deleted too.
                Directory.Delete(fullPath, true);
            }
            else if (File.Exists(fullPath))
            {
                File.Delete(fullPath);
            }
            else
            {
                return Fail("Item not found");
            }
            return Ok("Item deleted successfully");
        });
    }

    /// <summary>
    /// Writes each file into the folder under its own name, replacing a file of that name.
    /// </summary>
    public async Task<FileOperationResponseDto> UploadFilesAsync(string parentPath, IFormFileCollection files, string repo = Repos.Project)
    {
        try
        {
            var directory = GetFullPath(parentPath, GetRootPathForRepo(repo));
            Directory.CreateDirectory(directory);
            foreach (var file in files)
            {
                // GetFileName drops any folder part the client sent, so "a/b.txt" is written as
                // "b.txt".
                var name = Path.GetFileName(file.FileName);
                if (!IsValidName(name))
                {
                    // Stops at the first invalid name. Files written earlier in the loop stay on
                    // disk.
                    return Fail("Invalid name");
                }

                // File.Create truncates an existing file of that name.
                await using var stream = File.Create(Path.Combine(directory, name));
                await file.CopyToAsync(stream);
            }
            // The count fills the {count} placeholder through Ok.
            return Ok("{count} file(s) uploaded successfully", files.Count);
        }
        catch (UnauthorizedAccessException ex)
        {
            // Only an out-of-root path is turned into a failure. Other IO errors propagate.
            return Fail(ex.Message);
        }
    }

    /// <summary>
    /// Unpacks each uploaded zip archive into the folder, replacing files of the same name.
    /// </summary>
    public async Task<FileOperationResponseDto> ExtractArchiveAsync(string parentPath, IFormFileCollection archives, string repo = Repos.Project)
    {
        try
        {
            var directory = GetFullPath(parentPath, GetRootPathForRepo(repo));
            Directory.CreateDirectory(directory);
            foreach (var archive in archives)
            {
                await using var stream = archive.OpenReadStream();
                // Each archive is read straight from the upload stream, without a temporary file.
                using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
                // ExtractToDirectory refuses entries that would land outside the folder.
                zip.ExtractToDirectory(directory, overwriteFiles: true);
            }
            return Ok("{count} archive(s) extracted successfully", archives.Count);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or InvalidDataException or IOException)
        {
            return Fail(ex.Message);
        }
    }

    public Task<(Stream Stream, string FileName, string ContentType)> DownloadFileAsync(string path, string repo = Repos.Project)
    {
        var fullPath = GetFullPath(path, GetRootPathForRepo(repo));
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException($"File '{path}' not found", path);
        }

        var fileName = Path.GetFileName(fullPath);
        // Unknown extensions fall back to application/octet-stream.
        var contentType = _contentTypes.TryGetContentType(fileName, out var type) ? type : "application/octet-stream";
        // The stream is returned open, and the caller must dispose it.
        return Task.FromResult<(Stream, string, string)>((File.OpenRead(fullPath), fileName, contentType));
    }

    /// <summary>
    /// Zips the folder (without .git) in memory.
    /// </summary>
    public Task<(Stream Stream, string FileName, string ContentType)> DownloadFolderAsync(string path, string repo = Repos.Project)
    {
        var fullPath = GetFullPath(path, GetRootPathForRepo(repo));
        if (!Directory.Exists(fullPath))
        {
            throw new DirectoryNotFoundException($"Folder '{path}' not found");
        }

        // The whole archive is built in memory before it is returned, so memory use grows with the
        // folder size.
        var buffer = new MemoryStream();
        // leaveOpen lets disposing the archive finish writing it while the buffer stays usable.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var file in Directory.EnumerateFiles(fullPath, "*", SearchOption.AllDirectories))
            {
                var entryName = Path.GetRelativePath(fullPath, file).Replace('\\', '/');
                // Skips .git at any depth; "sub/.git/config" is matched by the Contains check.
                // .gitignore rules are not applied here.
                if (entryName == ".git" || entryName.StartsWith(".git/") || entryName.Contains("/.git/"))
                {
                    continue;
                }
                zip.CreateEntryFromFile(file, entryName);
            }
        }
        // Rewound so the reader starts at the first byte.
        buffer.Position = 0;
        return Task.FromResult<(Stream, string, string)>((buffer, Path.GetFileName(fullPath) + ".zip", "application/zip"));
    }

    public Task<long> GetFolderSizeAsync(string path, string repo = Repos.Project)
    {
        var fullPath = GetFullPath(path, GetRootPathForRepo(repo));
        if (!Directory.Exists(fullPath))
        {
            throw new DirectoryNotFoundException($"Folder '{path}' not found");
        }
        // The sum is in bytes and counts every file, including .git and ignored ones.
        return Task.FromResult(new DirectoryInfo(fullPath).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length));
    }

    /// <summary>
    /// Folders first, then files, each by name; .git and ignored entries are left out.
    /// </summary>
    private IEnumerable<FileSystemInfo> VisibleEntries(string root, string directory)
    {
        var parser = GetGitIgnoreParser(root);
        // Folders are passed with a trailing slash, the gitignore form for a directory path.
        var entries = new DirectoryInfo(directory).EnumerateFileSystemInfos()
            .Where(e => e.Name != ".git")
            .Where(e => !parser.ShouldIgnoreFile(ToRelative(root, e.FullName) + (e is DirectoryInfo ? "/" : "")))
            .ToList();
        // Ordering ignores case and does not depend on culture.
        return entries.OfType<DirectoryInfo>().OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).Cast<FileSystemInfo>()
            .Concat(entries.OfType<FileInfo>().OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase));
    }

    private GitIgnoreParser GetGitIgnoreParser(string root)
    {
        // The lock covers lookup and insert, so concurrent requests create at most one parser per
        // root.
        lock (_gitIgnoreParsers)
        {
            if (!_gitIgnoreParsers.TryGetValue(root, out var parser))
            {
                parser = new GitIgnoreParser(root, _gitIgnoreLogger);
                _gitIgnoreParsers[root] = parser;
            }
            return parser;
        }
    }

    /// <summary>
    /// Generic so list items and tree nodes are built the same way. Size is null for folders.
    /// </summary>
    private static T ToItem<T>(string root, FileSystemInfo entry) where T : FileItemDto, new() => new()
    {
        Name = entry.Name,
        Path = ToRelative(root, entry.FullName),
        Type = entry is DirectoryInfo ? "directory" : "file",
        Size = entry is FileInfo file ? file.Length : null,
        LastModified = entry.LastWriteTimeUtc
    };

    private static string ToRelative(string root, string fullPath)
    {
        var relative = Path.GetRelativePath(root, fullPath).Replace('\\', '/');
        // Maps the root's "." to an empty path.
        return relative == "." ? string.Empty : relative;
    }

    /// <summary>
    /// Rejecting separators, NUL, "." and ".." keeps a name to a single entry in the given folder.
    /// </summary>
    private static bool IsValidName(string? name) =>
        !string.IsNullOrWhiteSpace(name) && name != "." && name != ".." && name.IndexOfAny(['/', '\\', '\0']) < 0;

    /// <summary>
    /// Runs synchronously and returns a completed task. Only UnauthorizedAccessException becomes a
    /// failure.
    /// </summary>
    private static Task<FileOperationResponseDto> Run(Func<FileOperationResponseDto> operation)
    {
        try
        {
            return Task.FromResult(operation());
        }
        catch (UnauthorizedAccessException ex)
        {
            return Task.FromResult(Fail(ex.Message));
        }
    }

    /// <summary>
    /// When a count is given, it is passed to Translate under the "count" key to fill the message's
    /// placeholder.
    /// </summary>
    private static FileOperationResponseDto Ok(string message, int? count = null) => new()
    {
        Success = true,
        Message = count == null ? message.Translate() : message.Translate(null, new Dictionary<string, string> { ["count"] = count.Value.ToString() })
    };

    /// <summary>
    /// Exception messages passed in are translated too.
    /// </summary>
    private static FileOperationResponseDto Fail(string message) => new() { Success = false, Message = message.Translate() };
}
