/*
 * Exposes workspace file management over HTTP under api/files, for authenticated callers only.
 * Most actions take a relative path plus a repo code (default "project"), hand them to
 * IFilesService or ITokenCounterService, and turn the outcome into an HTTP result. Operations that
 * change the workspace get back a result object with a Success flag: false becomes 400 with that
 * object as the body, and true becomes 200. Exceptions are logged and mapped to a 500 carrying a
 * translated message, with some actions first turning UnauthorizedAccessException into 403 and
 * FileNotFoundException or DirectoryNotFoundException into 404. The listing action at the end
 * skips both services and reads the process's current directory directly.
 */
using Agent.DTOs;
using Agent.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Agent.Controllers
{
    /// <summary>
    /// [Authorize] on the class applies to every action below, so none of these routes can be
    /// reached anonymously; [ApiController] makes ASP.NET Core answer 400 on its own when model
    /// binding or validation fails, before an action body runs.
    /// </summary>
    [ApiController]
    [Route("api/files")]
    [Authorize]
    public class FilesController : ControllerBase
    {
        /// <summary>
        /// Handles all file work for every action except GetFilesList and the two token-count
        /// endpoints; SaveFile uses it and the token counter together.
        /// </summary>
        private readonly IFilesService _filesService;
        private readonly ILogger<FilesController> _logger;
        /// <summary>
        /// Used by GetTokenCount and GetFolderTokenCount with a path, and by SaveFile with raw text
        /// after a successful save.
        /// </summary>
        private readonly ITokenCounterService _tokenCounterService;

        public FilesController(
            ILogger<FilesController> logger,
            IFilesService filesService,
            WorkspaceService workspaceService,
            ITokenCounterService tokenCounterService)
        {
            _logger = logger;
            _filesService = filesService;
            _tokenCounterService = tokenCounterService;
        }

        /// <summary>
        /// Get files and folders at specified path
        /// </summary>
        /// <param name="path">Relative path from workspace root (optional, defaults to root)</param>
        /// <param name="repo">Repository code (defaults to project)</param>
        /// <returns>List of files and folders</returns>
        [HttpGet]
        public async Task<IActionResult> GetFiles([FromQuery] string path = "", [FromQuery] string repo = "project")
        {
            // Path and repo reach the service exactly as bound; if path is omitted it arrives as
            // an empty string. Any exception becomes a 500 whose body carries only the translated
            // message, while the exception details go to the log.
            try
            {
                var response = await _filesService.GetFilesAsync(path, repo);
                return Ok(response);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get files for path: {Path}, repo: {Repo}", path, repo);
                return StatusCode(500, new { error = Extensions.Translate("Failed to load files") });
            }
        }

        /// <summary>
        /// Get file tree structure for the entire workspace or specific path
        /// </summary>
        /// <param name="path">Starting path (optional)</param>
        /// <param name="repo">Repository code (defaults to project)</param>
        /// <returns>File tree structure</returns>
        [HttpGet("tree")]
        public async Task<IActionResult> GetFileTree([FromQuery] string path = "", [FromQuery] string repo = "project")
        {
            try
            {
                // Same contract as GetFiles: empty path by default, 200 with the service response,
                // and 500 for any exception.
                var response = await _filesService.GetFileTreeAsync(path, repo);
                return Ok(response);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get file tree for path: {Path}, repo: {Repo}", path, repo);
                return StatusCode(500, new { error = Extensions.Translate("Failed to load file tree") });
            }
        }

        /// <summary>
        /// Get file content for viewing
        /// </summary>
        /// <param name="path">Relative path from workspace root</param>
        /// <param name="repo">Repository code (defaults to project)</param>
        /// <returns>File content as plain text</returns>
        [HttpGet("content")]
        public async Task<IActionResult> GetFileContent([FromQuery] string path, [FromQuery] string repo = "project")
        {
            try
            {
                // Null, "" and whitespace-only values such as "   " all return 400 before the
                // service is called, so this action never passes a blank path on.
                if (string.IsNullOrWhiteSpace(path))
                {
                    return BadRequest(new { error = Extensions.Translate("Path is required") });
                }

                var content = await _filesService.GetFileContentAsync(path, repo);
                // A null result gives the same 404 status as FileNotFoundException below but with
                // a different message, so a client cannot tell "missing" from "unreadable" by
                // status code alone.
                if (content == null)
                {
                    return NotFound(new { error = Extensions.Translate("File not found or cannot be read") });
                }

                // The body is sent as raw UTF-8 text, not JSON: a file holding {"a":1} reaches the
                // client verbatim, not wrapped in an object.
                return Content(content, "text/plain; charset=utf-8");
            }
            catch (UnauthorizedAccessException ex)
            {
                // Logged at warning level rather than error, and answered with 403 instead of the
                // generic 500.
                _logger.LogWarning(ex, "Access denied to file: {Path}", path);
                return StatusCode(403, new { error = Extensions.Translate("Access denied") });
            }
            catch (FileNotFoundException ex)
            {
                // These specific handlers have to come before catch (Exception); the compiler
                // rejects a specific catch placed after the general one.
                _logger.LogWarning(ex, "File not found: {Path}", path);
                return NotFound(new { error = Extensions.Translate("File not found") });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get file content: {Path}", path);
                return StatusCode(500, new { error = Extensions.Translate("Failed to read file") });
            }
        }

        /// <summary>
        /// Create a new folder
        /// </summary>
        /// <param name="request">Folder creation request</param>
        /// <param name="repo">Repository code</param>
        /// <returns>Operation result</returns>
        [HttpPost("folder")]
        public async Task<IActionResult> CreateFolder([FromBody] CreateFolderRequestDto request, [FromQuery] string repo = "project")
        {
            try
            {
                // The controller does not validate ParentPath or Name itself; any rejection by the
                // service comes back as a result with Success false.
                var result = await _filesService.CreateFolderAsync(request.ParentPath, request.Name, repo);
                if (!result.Success)
                {
                    // Service-reported failures return the result object itself, while exceptions
                    // return { error }, so clients must handle two different error body shapes
                    // from this endpoint.
                    return BadRequest(result);
                }

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to create folder: {ParentPath}/{Name}, repo: {Repo}", request.ParentPath, request.Name, repo);
                return StatusCode(500, new { error = Extensions.Translate("Failed to create folder") });
            }
        }

        /// <summary>
        /// Rename file or folder
        /// </summary>
        /// <param name="request">Rename request</param>
        /// <param name="repo">Repository code</param>
        /// <returns>Operation result</returns>
        [HttpPut("rename")]
        public async Task<IActionResult> RenameItem([FromBody] RenameItemRequestDto request, [FromQuery] string repo = "project")
        {
            try
            {
                // Same Success-to-status mapping as CreateFolder: false gives 400 with the result
                // as body, true gives 200 with it.
                var result = await _filesService.RenameItemAsync(request.OldPath, request.NewName, repo);
                if (!result.Success)
                {
                    return BadRequest(result);
                }

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to rename item: {OldPath} to {NewName}, repo: {Repo}", request.OldPath, request.NewName, repo);
                return StatusCode(500, new { error = Extensions.Translate("Failed to rename item") });
            }
        }

        /// <summary>
        /// Move file or folder to new location
        /// </summary>
        /// <param name="request">Move request</param>
        /// <param name="repo">Repository code</param>
        /// <returns>Operation result</returns>
        [HttpPut("move")]
        public async Task<IActionResult> MoveItem([FromBody] MoveItemRequestDto request, [FromQuery] string repo = "project")
        {
            try
            {
                // Takes OldPath and NewPath from the body and maps the result exactly as
                // RenameItem does.
                var result = await _filesService.MoveItemAsync(request.OldPath, request.NewPath, repo);
                if (!result.Success)
                {
                    return BadRequest(result);
                }

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to move item: {OldPath} to {NewPath}, repo: {Repo}", request.OldPath, request.NewPath, repo);
                return StatusCode(500, new { error = Extensions.Translate("Failed to move item") });
            }
        }

        /// <summary>
        /// Copy file or folder to new location
        /// </summary>
        /// <param name="request">Copy request</param>
        /// <param name="repo">Repository code</param>
        /// <returns>Operation result</returns>
        [HttpPut("copy")]
        public async Task<IActionResult> CopyItem([FromBody] CopyItemRequestDto request, [FromQuery] string repo = "project")
        {
            try
            {
                // Routed as PUT like move and rename, so a POST to api/files/copy does not match
                // this action and endpoint routing answers 405.
                var result = await _filesService.CopyItemAsync(request.OldPath, request.NewPath, repo);
                if (!result.Success)
                {
                    return BadRequest(result);
                }

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to copy item: {OldPath} to {NewPath}, repo: {Repo}", request.OldPath, request.NewPath, repo);
                return StatusCode(500, new { error = Extensions.Translate("Failed to copy item") });
            }
        }

        /// <summary>
        /// Delete file or folder
        /// </summary>
        /// <param name="path">Relative path to delete</param>
        /// <param name="repo">Repository code</param>
        /// <returns>Operation result</returns>
        [HttpDelete]
        public async Task<IActionResult> DeleteItem([FromQuery] string path, [FromQuery] string repo = "project")
        {
            try
            {
                // The path comes from the query string, e.g. DELETE
                // api/files?path=docs/a.txt&repo=project. Unlike GetFileContent, there is no
                // blank-path check, so a missing path goes straight to the service.
                var result = await _filesService.DeleteItemAsync(path, repo);
                if (!result.Success)
                {
                    return BadRequest(result);
                }

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to delete item: {Path}, repo: {Repo}", path, repo);
                return StatusCode(500, new { error = Extensions.Translate("Failed to delete item") });
            }
        }

        /// <summary>
        /// Upload multiple files to specified folder
        /// </summary>
        /// <param name="parentPath">Target folder path (relative to workspace)</param>
        /// <param name="files">Files to upload</param>
        /// <param name="repo">Repository code (defaults to project)</param>
        /// <returns>Upload result</returns>
        [HttpPost("upload")]
        public async Task<IActionResult> UploadFiles([FromForm] string parentPath, [FromForm] IFormFileCollection files, [FromQuery] string repo = "project")
        {
            try
            {
                // Logged before any validation; the null-coalescing turns a null parentPath into
                // "NULL" and a null collection into a count of 0, so this log call cannot throw on
                // missing form fields.
                _logger.LogInformation("FilesController.UploadFiles called with parentPath: '{ParentPath}', files count: {FilesCount}, repo: {Repo}", parentPath ?? "NULL", files?.Count ?? 0, repo);

                // This rejection uses a { success, message } body rather than the { error } body
                // the catch block returns.
                if (files == null || files.Count == 0)
                {
                    return BadRequest(new { success = false, message = Extensions.Translate("No files provided") });
                }

                // A missing parentPath form field binds as null; it is replaced with an empty
                // string so the service never receives null from this action.
                if (parentPath == null)
                {
                    parentPath = string.Empty;
                }

                _logger.LogInformation("After null handling, parentPath: '{ParentPath}'", parentPath);

                // All files go to the service in one call, and one Success false result turns the
                // whole request into a 400.
                var result = await _filesService.UploadFilesAsync(parentPath, files, repo);
                if (!result.Success)
                {
                    return BadRequest(result);
                }

                return Ok(result);
            }
            catch (Exception ex)
            {
                // Here parentPath holds the normalized empty string if the null replacement above
                // already ran; an exception thrown earlier, such as during the first log call,
                // would still log the original value.
                _logger.LogError(ex, "Failed to upload files to: {ParentPath}, repo: {Repo}", parentPath, repo);
                return StatusCode(500, new { error = Extensions.Translate("Failed to upload files") });
            }
        }

        /// <summary>
        /// Download a file
        /// </summary>
        /// <param name="path">File path to download</param>
        /// <param name="repo">Repository code (defaults to project)</param>
        /// <returns>File stream</returns>
        [HttpGet("download")]
        public async Task<IActionResult> DownloadFile([FromQuery] string path, [FromQuery] string repo = "project")
        {
            try
            {
                // The stream, download name and content type all come from the service. Unlike
                // DownloadFolder, there is no blank-path check here.
                var (fileStream, fileName, contentType) = await _filesService.DownloadFileAsync(path, repo);
                // Passing a file name makes ASP.NET Core send a Content-Disposition attachment
                // header; the framework copies the stream into the response and disposes it
                // afterwards.
                return File(fileStream, contentType, fileName);
            }
            catch (FileNotFoundException ex)
            {
                // Only FileNotFoundException becomes 404. DirectoryNotFoundException is a separate
                // IOException subclass, so a missing parent folder ends in the 500 branch instead.
                _logger.LogWarning(ex, "File not found: {Path}, repo: {Repo}", path, repo);
                return NotFound(new { error = Extensions.Translate("File not found") });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to download file: {Path}, repo: {Repo}", path, repo);
                return StatusCode(500, new { error = Extensions.Translate("Failed to download file") });
            }
        }

        /// <summary>
        /// Upload and extract archived folder to specified location
        /// </summary>
        /// <param name="parentPath">Target folder path (relative to workspace) where archive will be extracted</param>
        /// <param name="files">Archive file to upload and extract</param>
        /// <param name="repo">Repository code (defaults to project)</param>
        /// <returns>Upload and extraction result</returns>
        [HttpPost("folder-upload")]
        public async Task<IActionResult> UploadArchive([FromForm] string parentPath, [FromForm] IFormFileCollection files, [FromQuery] string repo = "project")
        {
            try
            {
                // Same logging, empty-collection check and null-to-empty handling as UploadFiles,
                // without the second log line after normalization.
                _logger.LogInformation("FilesController.UploadArchive called with parentPath: '{ParentPath}', files count: {FilesCount}, repo: {Repo}", parentPath ?? "NULL", files?.Count ?? 0, repo);

                if (files == null || files.Count == 0)
                {
                    return BadRequest(new { success = false, message = Extensions.Translate("No files provided") });
                }

                if (parentPath == null)
                {
                    parentPath = string.Empty;
                }

                // The whole form-file collection goes to the service; success and failure map to
                // 200 and 400 the same way as the upload action.
                var result = await _filesService.ExtractArchiveAsync(parentPath, files, repo);
                if (!result.Success)
                {
                    return BadRequest(result);
                }

                return Ok(result);
            }
            catch (Exception ex)
            {
                // parentPath may be null here if the exception came before the normalization step.
                _logger.LogError(ex, "Failed to extract archive to: {ParentPath}, repo: {Repo}", parentPath, repo);
                return StatusCode(500, new { error = Extensions.Translate("Failed to extract archive") });
            }
        }


        /// <summary>
        /// Download a folder and its contents as an archive
        /// </summary>
        /// <param name="path">Relative path to the folder from workspace root</param>
        /// <param name="repo">Repository code (defaults to project)</param>
        /// <returns>File stream</returns>
        [HttpGet("folder-download")]
        public async Task<IActionResult> DownloadFolder([FromQuery] string path, [FromQuery] string repo = "project")
        {
            try
            {
                // Unlike DownloadFile, this action rejects a blank path with 400 before calling
                // the service.
                if (string.IsNullOrWhiteSpace(path))
                {
                    return BadRequest(new { error = Extensions.Translate("Path is required") });
                }

                // The service supplies the archive stream, name and content type as the same tuple
                // shape as DownloadFile, and the File result disposes the stream after sending it.
                var (fileStream, fileName, contentType) = await _filesService.DownloadFolderAsync(path, repo);
                return File(fileStream, contentType, fileName);
            }
            catch (DirectoryNotFoundException ex)
            {
                // Mirror of DownloadFile: here DirectoryNotFoundException maps to 404, while a
                // FileNotFoundException would land in the 500 branch.
                _logger.LogWarning(ex, "Folder not found: {Path}, repo: {Repo}", path, repo);
                return NotFound(new { error = Extensions.Translate("Folder not found") });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to download folder: {Path}, repo: {Repo}", path, repo);
                return StatusCode(500, new { error = Extensions.Translate("Failed to download folder") });
            }
        }

        /// <summary>
        /// Get the size of a folder
        /// </summary>
        /// <param name="path">Relative path to the folder from workspace root</param>
        /// <param name="repo">Repository code (defaults to project)</param>
        /// <returns>Folder size</returns>
        [HttpGet("folder-size")]
        public async Task<IActionResult> GetFolderSize([FromQuery] string path, [FromQuery] string repo = "project")
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    return BadRequest(new { error = Extensions.Translate("Path is required") });
                }

                // The number is wrapped as {"size": n}. No exception here is mapped to 404, so a
                // folder the service cannot find surfaces as a 500.
                var size = await _filesService.GetFolderSizeAsync(path, repo);
                return Ok(new { size });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get folder size: {Path}, repo: {Repo}", path, repo);
                return StatusCode(500, new { error = Extensions.Translate("Failed to get folder size") });
            }
        }

        /// <summary>
        /// Get the token count of a file
        /// </summary>
        /// <param name="path">Relative path to the file from workspace root</param>
        /// <param name="repo">Repository code (defaults to project)</param>
        /// <returns>Token count</returns>
        [HttpGet("token-count")]
        public async Task<IActionResult> GetTokenCount([FromQuery] string path, [FromQuery] string repo = "project")
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    return BadRequest(new { error = Extensions.Translate("Path is required") });
                }

                // The token service works from the path and repo itself; the count is returned as
                // {"tokenCount": n}, and any failure, including a missing file, becomes 500.
                var tokenCount = await _tokenCounterService.CountTokensInFileAsync(path, repo);
                return Ok(new { tokenCount });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get token count: {Path}, repo: {Repo}", path, repo);
                return StatusCode(500, new { error = Extensions.Translate("Failed to get token count") });
            }
        }

        /// <summary>
        /// Get the total token count of the files in a folder
        /// </summary>
        /// <param name="path">Relative path to the folder from workspace root</param>
        /// <param name="repo">Repository code (defaults to project)</param>
        /// <returns>Total token count</returns>
        [HttpGet("folder-token-count")]
        public async Task<IActionResult> GetFolderTokenCount([FromQuery] string path, [FromQuery] string repo = "project")
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    return BadRequest(new { error = Extensions.Translate("Path is required") });
                }

                // Same request and response shape as GetTokenCount, but the total covers the files
                // inside the folder.
                var tokenCount = await _tokenCounterService.CountTokensInFolderAsync(path, repo);
                return Ok(new { tokenCount });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get folder token count: {Path}, repo: {Repo}", path, repo);
                return StatusCode(500, new { error = Extensions.Translate("Failed to get folder token count") });
            }
        }

        /// <summary>
        /// Save file content
        /// </summary>
        /// <param name="request">Save file request</param>
        /// <param name="repo">Repository code</param>
        /// <returns>Operation result</returns>
        [HttpPost("save")]
        public async Task<IActionResult> SaveFile([FromBody] SaveFileRequestDto request, [FromQuery] string repo = "project")
        {
            try
            {
                // Only Path is checked; Content goes to the service unvalidated, so an empty or
                // null body text is the service's to accept or reject.
                if (string.IsNullOrWhiteSpace(request.Path))
                {
                    return BadRequest(new { error = Extensions.Translate("Path is required") });
                }

                var result = await _filesService.SaveFileContentAsync(request.Path, request.Content, repo);
                // A failed save returns here, before the token count below is computed, so
                // TokenCount is only set on results from successful saves.
                if (!result.Success)
                {
                    return BadRequest(result);
                }

                // Recalculate token count for the saved file
                result.TokenCount = await _tokenCounterService.CountTokensAsync(request.Content);

                // TokenCount is counted from the submitted request.Content in memory, not by
                // reading the stored file back, and it overwrites whatever value the service put
                // in the result.
                return Ok(result);
            }
            catch (UnauthorizedAccessException ex)
            {
                // Same 403 mapping as GetFileContent. If the request body failed to bind,
                // request.Path in these log calls would itself throw, so only a bound request
                // reaches them safely.
                _logger.LogWarning(ex, "Access denied to file: {Path}, repo: {Repo}", request.Path, repo);
                return StatusCode(403, new { error = Extensions.Translate("Access denied") });
            }
            catch (Exception ex)
            {
                // Any other failure, including one from the token count after a successful save,
                // becomes a 500, even though the file may already have been written.
                _logger.LogError(ex, "Failed to save file: {Path}, repo: {Repo}", request.Path, repo);
                return StatusCode(500, new { error = Extensions.Translate("Failed to save file") });
            }
        }

        /// <summary>
        /// Get list of files in current working directory
        /// </summary>
        /// <returns>List of files and folders with basic info</returns>
        [HttpGet("list")]
        public IActionResult GetFilesList()
        {
            try
            {
                // Declared as List<object> so it can hold the anonymous objects built below.
                var result = new List<object>();

                // Get current working directory
                var basePath = Directory.GetCurrentDirectory();
                // The base is the process's current working directory, not a repo or workspace
                // path, and no repo parameter applies. GetFileSystemEntries builds the full
                // top-level array first, and Take(50) only limits what is returned: with 120
                // entries, the first 50 in the file system's unsorted enumeration order come back.
                // If the directory does not exist, the response is an empty files array, not an
                // error.
                if (Directory.Exists(basePath))
                {
                    // Get all entries in the current directory, limited to 50
                    var entries = Directory.GetFileSystemEntries(basePath, "*", SearchOption.TopDirectoryOnly)
                        .Take(50)
                        .Select(entry =>
                        {
                            // path is the full absolute entry path, because the directory returned
                            // as the base is already absolute.
                            var name = Path.GetFileName(entry);
                            var path = entry;
                            // Anything that is not a directory is labeled "file".
                            var type = Directory.Exists(entry) ? "directory" : "file";
                            // Directories get null for size and lastModified. For files a FileInfo
                            // is built twice, and LastWriteTime is in local time, not UTC.
                            var size = System.IO.File.Exists(entry) ? new FileInfo(entry).Length : (long?)null;
                            var lastModified = System.IO.File.Exists(entry) ? new FileInfo(entry).LastWriteTime : (DateTime?)null;

                            return new
                            {
                                name,
                                path,
                                type,
                                size,
                                lastModified
                            };
                        })
                        .ToList();
                    // Adding the projected entries to the typed list keeps the response shape the
                    // same whether or not the directory existed.
                    result.AddRange(entries);
                }

                // The response body is { files: [...] } with name, path, type, size and
                // lastModified for each entry.
                return Ok(new { files = result });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get files list");
                return StatusCode(500, new { error = Extensions.Translate("Failed to load files") });
            }
        }
    }
}
