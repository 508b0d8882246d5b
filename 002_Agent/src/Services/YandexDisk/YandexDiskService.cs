using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Agent.Services.YandexDisk;

public class YandexDiskService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<YandexDiskService> _logger;
    private readonly bool _isEnabled;

    // AGENT_YANDEX_DISK_API_URL points the service at another host (e.g. a local stand-in).
    private readonly string BaseUrl = BrandService.GetEnv("YANDEX_DISK_API_URL") is { Length: > 0 } apiUrl
        ? apiUrl.TrimEnd('/')
        : "https://cloud-api.yandex.net/v1/disk";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false
    };

    public YandexDiskService(HttpClient httpClient, ILogger<YandexDiskService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;

        // The token is read once, at construction. Later changes to the variable have no effect
        // until a new instance is created.
        var token = Environment.GetEnvironmentVariable("AGENT_YANDEX_DISK_TOKEN");
        _isEnabled = !string.IsNullOrEmpty(token);

        if (_isEnabled)
        {
            _httpClient.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("OAuth", token);
            // HttpClient.Timeout applies to each attempt, so one retried call can run for well
            // over 30 s.
            _httpClient.Timeout = TimeSpan.FromSeconds(30);
            _logger.LogInformation("Yandex Disk service initialized with OAuth token");
        }
        else
        {
            _logger.LogInformation("Yandex Disk service disabled — AGENT_YANDEX_DISK_TOKEN not set");
        }
    }

    public bool IsEnabled => _isEnabled;

    /// <summary>
    /// A body holding both "error" and "message" keys is treated as an API error and yields
    /// default, even when the HTTP status was a success.
    /// </summary>
    private async Task<T?> ParseResponseAsync<T>(HttpResponseMessage response)
    {
        var json = await response.Content.ReadAsStringAsync();

        if (json.Contains("\"error\"", StringComparison.OrdinalIgnoreCase) &&
            json.Contains("\"message\"", StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogWarning("Yandex API error response: {Json}", json);
            return default;
        }

        return JsonSerializer.Deserialize<T>(json, JsonOptions);
    }

    /// <summary>
    /// Headers are copied because a sent HttpRequestMessage cannot be sent again. The content
    /// object is shared with the original, not copied.
    /// </summary>
    private static HttpRequestMessage CloneRequest(HttpRequestMessage request)
    {
        var clone = new HttpRequestMessage(request.Method, request.RequestUri) { Content = request.Content };
        foreach (var header in request.Headers)
            clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
        return clone;
    }

    /// <summary>
    /// Only 429 and non-success codes below 400 are retried. Any other status of 400 or above goes
    /// straight back to the caller. With the default maxRetries of 3, the waits are 1 s and then 2
    /// s, with no wait after the last attempt. Null means every attempt threw HttpRequestException.
    /// </summary>
    private async Task<HttpResponseMessage?> SendWithRetryAsync(HttpRequestMessage request, int maxRetries = 3)
    {
        var attempt = 1;
        var delay = TimeSpan.FromSeconds(1);

        while (attempt <= maxRetries)
        {
            try
            {
                var response = await _httpClient.SendAsync(attempt == 1 ? request : CloneRequest(request));

                if (response.IsSuccessStatusCode)
                    return response;

                if (response.StatusCode == HttpStatusCode.NotFound)
                    return response;

                // 5xx responses also land here, so server errors are returned after one attempt.
                if ((int)response.StatusCode >= 400 && response.StatusCode != HttpStatusCode.TooManyRequests)
                    return response;

                _logger.LogWarning("Yandex Disk API returned {StatusCode} (attempt {Attempt}/{MaxRetries})",
                    response.StatusCode, attempt, maxRetries);

                // The last retryable response is returned rather than null, so callers still see
                // its status code.
                if (attempt == maxRetries)
                    return response;

                await Task.Delay(delay);
                delay = TimeSpan.FromSeconds(delay.TotalSeconds * 2);
            }
            catch (HttpRequestException ex)
            {
                _logger.LogWarning(ex, "Yandex Disk API request failed (attempt {Attempt}/{MaxRetries})",
                    attempt, maxRetries);

                if (attempt == maxRetries)
                {
                    _logger.LogError(ex, "Yandex Disk API request failed after {MaxRetries} retries", maxRetries);
                    return null;
                }

                await Task.Delay(delay);
                delay = TimeSpan.FromSeconds(delay.TotalSeconds * 2);
            }

            attempt++;
        }

        return null;
    }

    public async Task<List<DiskResource>> ListResourcesAsync(string diskPath, int limit = 100)
    {
        // Every public operation returns an empty list, null or false without any network call
        // when no token is set.
        if (!_isEnabled)
            return new List<DiskResource>();

        try
        {
            var request = new HttpRequestMessage(HttpMethod.Get,
                $"{BaseUrl}/resources?path={Uri.EscapeDataString(diskPath)}&limit={limit}");

            var response = await SendWithRetryAsync(request);

            if (response is null || response.StatusCode == HttpStatusCode.NotFound)
                return new List<DiskResource>();

            var result = await ParseResponseAsync<ResourcesResponse>(response);
            return result?.Embedded?.Items ?? new List<DiskResource>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to list resources at {DiskPath}", diskPath);
            return new List<DiskResource>();
        }
    }

    /// <summary>
    /// Null covers four cases: disabled, missing, no link returned, or any failure. Callers cannot
    /// tell them apart.
    /// </summary>
    public async Task<string?> DownloadTextFileAsync(string diskPath)
    {
        if (!_isEnabled)
            return null;

        try
        {
            var request = new HttpRequestMessage(HttpMethod.Get,
                $"{BaseUrl}/resources/download?path={Uri.EscapeDataString(diskPath)}");

            var response = await SendWithRetryAsync(request);

            if (response is null || response.StatusCode == HttpStatusCode.NotFound)
                return null;

            var downloadResponse = await ParseResponseAsync<DownloadUrlResponse>(response);

            if (string.IsNullOrEmpty(downloadResponse?.Href))
            {
                _logger.LogWarning("No download URL returned for {DiskPath}", diskPath);
                return null;
            }

            // This fetch bypasses SendWithRetryAsync. A non-success status throws here and ends in
            // the catch, which returns null.
            var fileContent = await _httpClient.GetStringAsync(downloadResponse.Href);
            _logger.LogDebug("Downloaded text file from {DiskPath} ({Length} chars)", diskPath, fileContent.Length);
            return fileContent;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to download text file from {DiskPath}", diskPath);
            return null;
        }
    }

    public async Task<bool> UploadFileAsync(string diskPath, string content)
    {
        if (!_isEnabled)
            return false;

        try
        {
            var uploadRequest = new HttpRequestMessage(HttpMethod.Get,
                $"{BaseUrl}/resources/upload?path={Uri.EscapeDataString(diskPath)}&overwrite=true");

            var uploadResponse = await SendWithRetryAsync(uploadRequest);

            if (uploadResponse is null)
                return false;

            var uploadInfo = await ParseResponseAsync<UploadUrlResponse>(uploadResponse);

            if (string.IsNullOrEmpty(uploadInfo?.Href))
            {
                _logger.LogWarning("No upload URL returned for {DiskPath}", diskPath);
                return false;
            }

            // This is the second step. The body is PUT to the href returned by the first request,
            // sent as UTF-8 plain text.
            var putRequest = new HttpRequestMessage(HttpMethod.Put, uploadInfo.Href)
            {
                Content = new StringContent(content, Encoding.UTF8, "text/plain")
            };

            var putResponse = await SendWithRetryAsync(putRequest);

            if (putResponse is null || !putResponse.IsSuccessStatusCode)
            {
                _logger.LogWarning("Upload to {DiskPath} failed: {StatusCode}",
                    diskPath, putResponse?.StatusCode);
                return false;
            }

            _logger.LogDebug("Uploaded file to {DiskPath} ({Length} chars)", diskPath, content.Length);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to upload file to {DiskPath}", diskPath);
            return false;
        }
    }

    /// <summary>
    /// The path is split into segments, and each ancestor is created in turn. For example,
    /// "disk:/a/b" becomes PUTs for "disk:/a/" and then "disk:/a/b/". The first failed segment
    /// stops the walk and returns false.
    /// </summary>
    public async Task<bool> CreateFolderAsync(string diskPath)
    {
        if (!_isEnabled)
            return false;

        try
        {
            if (!diskPath.EndsWith("/"))
                diskPath += "/";

            // Parse root prefix ("disk:/" or "app:/") and create segments incrementally
            // (disk API requires each ancestor to exist before nesting more)
            var prefix = diskPath.StartsWith("app:/") ? "app:/" : "disk:/";
            var remainder = (diskPath.StartsWith(prefix) ? diskPath[prefix.Length..] : diskPath).Trim('/');
            var segments = remainder.Split('/');

            for (int i = 0; i < segments.Length; i++)
            {
                var sub = prefix + string.Join('/', segments[..(i + 1)]) + "/";
                var success = await CreateSingleFolderAsync(sub);
                if (!success)
                    return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create folder at {DiskPath}", diskPath);
            return false;
        }
    }

    private async Task<bool> CreateSingleFolderAsync(string diskPath)
    {
        var request = new HttpRequestMessage(HttpMethod.Put,
            $"{BaseUrl}/resources?path={Uri.EscapeDataString(diskPath)}");

        var response = await SendWithRetryAsync(request);

        if (response is null)
            return false;

        // 409 Conflict counts as success, so folders that already exist don't stop the walk.
        if (response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.Conflict)
        {
            _logger.LogDebug("Ensured folder exists: {DiskPath}", diskPath);
            return true;
        }

        _logger.LogWarning("Create folder failed for {DiskPath}: {StatusCode}",
            diskPath, response.StatusCode);
        return false;
    }

    /// <summary>
    /// Any non-success status or exhausted retry gives false, so a missing resource and a failed
    /// request look the same.
    /// </summary>
    public async Task<bool> ResourceExistsAsync(string diskPath)
    {
        if (!_isEnabled)
            return false;

        try
        {
            var request = new HttpRequestMessage(HttpMethod.Get,
                $"{BaseUrl}/resources?path={Uri.EscapeDataString(diskPath)}");

            var response = await SendWithRetryAsync(request);
            return response is not null && response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to check resource existence at {DiskPath}", diskPath);
            return false;
        }
    }

    public async Task<bool> DeleteResourceAsync(string diskPath, bool permanently = false)
    {
        if (!_isEnabled)
            return false;

        try
        {
            var request = new HttpRequestMessage(HttpMethod.Delete,
                $"{BaseUrl}/resources?path={Uri.EscapeDataString(diskPath)}&permanently={permanently.ToString().ToLower()}");

            var response = await SendWithRetryAsync(request);

            if (response is null)
                return false;

            // 404 counts as deleted, so removing an already missing resource reports success.
            if (response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.NoContent ||
                response.StatusCode == HttpStatusCode.NotFound)
            {
                _logger.LogDebug("Deleted resource at {DiskPath}", diskPath);
                return true;
            }

            _logger.LogWarning("Delete failed for {DiskPath}: {StatusCode}",
                diskPath, response.StatusCode);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete resource at {DiskPath}", diskPath);
            return false;
        }
    }

    /// <summary>
    /// The steps run in this order: download, upload, delete. The source is removed only after the
    /// copy exists. If the delete fails, the method still returns true, and the file is left at
    /// both paths.
    /// </summary>
    public async Task<bool> MoveTextFileAsync(string sourcePath, string destPath)
    {
        if (!_isEnabled)
            return false;

        try
        {
            var sourceContent = await DownloadTextFileAsync(sourcePath);

            if (sourceContent is null)
            {
                _logger.LogWarning("Cannot move: source file not found at {SourcePath}", sourcePath);
                return false;
            }

            var uploaded = await UploadFileAsync(destPath, sourceContent);

            if (!uploaded)
            {
                _logger.LogWarning("Cannot move: upload failed to {DestPath}", destPath);
                return false;
            }

            var deleted = await DeleteResourceAsync(sourcePath);

            if (!deleted)
            {
                _logger.LogWarning("Move completed but source cleanup failed: {SourcePath}", sourcePath);
            }

            _logger.LogInformation("Moved file from {SourcePath} to {DestPath}", sourcePath, destPath);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to move file from {SourcePath} to {DestPath}", sourcePath, destPath);
            return false;
        }
    }

    // ListFilesOnly and ListDirectoriesOnly helpers
    public async Task<List<DiskResource>> ListFilesOnlyAsync(string diskPath, int limit = 100)
    {
        var items = await ListResourcesAsync(diskPath, limit);
        return items.Where(r => r.Type == "file").OrderBy(r => r.Name).ToList();
    }

    public async Task<List<DiskResource>> ListDirectoriesOnlyAsync(string diskPath, int limit = 100)
    {
        var items = await ListResourcesAsync(diskPath, limit);
        return items.Where(r => r.Type == "dir").OrderBy(r => r.Name).ToList();
    }
}
