/*
 * Keeps the chat label list in a YAML file and serves it through an in-memory cache. GetAsync
 * rereads the file only when its write time has moved past the one recorded at the last read or
 * write, and seeds default labels when the file is missing. Every change goes through
 * WriteLabelsAsync, which refuses to write when the file's MD5 no longer matches the hash the
 * caller loaded, writes through a temporary file and refreshes the cache. Create, update and
 * delete load via GetAsync, validate, edit the list in place and pass the loaded hash back as the
 * expected one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Agent.Models;
using Agent;
using YamlDotNet.Serialization;

namespace Agent.Services;

public class ChatLabelsService
{
    private readonly ILogger<ChatLabelsService> _logger;
    private readonly IconsService _iconsService;
    private readonly string _labelsYmlPath;
    private readonly IDeserializer _yamlDeserializer;
    private readonly ISerializer _yamlSerializer;
    private readonly Lock _cacheLock = new();
    /// <summary>
    /// Labels being null marks the cache as empty, the state after construction and after
    /// ClearCache.
    /// </summary>
    private (LabelsYml? Labels, string Md5, bool FileExists) _cachedResponse;
    private DateTime _lastCacheUpdate = DateTime.MinValue;
    /// <summary>
    /// Holds the file's LastWriteTimeUtc as seen at the last successful read or write, not the
    /// clock time of the read, so GetAsync can tell whether the file changed since.
    /// </summary>
    private DateTime _lastFileReadTime = DateTime.MinValue;

    public ChatLabelsService(
        ILogger<ChatLabelsService> logger,
        ProjectSettingsService projectSettingsService,
        IconsService iconsService)
    {
        _logger = logger;
        _iconsService = iconsService;

        var projectRoot = projectSettingsService.GetProjectRoot();
        _labelsYmlPath = BrandService.GetConfigFilePath(projectRoot, "labels.yml");

        // Keys are mapped between underscore style in YAML and the C# property names, and unknown
        // keys are ignored rather than failing the parse.
        _yamlDeserializer = new DeserializerBuilder()
            .WithNamingConvention(YamlDotNet.Serialization.NamingConventions.UnderscoredNamingConvention.Instance)
            .IgnoreUnmatchedProperties()
            .Build();

        _yamlSerializer = new SerializerBuilder()
            .WithNamingConvention(YamlDotNet.Serialization.NamingConventions.UnderscoredNamingConvention.Instance)
            .ConfigureDefaultValuesHandling(YamlDotNet.Serialization.DefaultValuesHandling.OmitNull)
            .Build();
    }

    /// <summary>
    /// Returns the labels, the MD5 of the text they came from and whether the file existed; in the
    /// result Labels.Labels and its Items are never null.
    /// </summary>
    public async Task<(LabelsYml? Labels, string Md5, bool FileExists)> GetAsync()
    {
        var fileInfo = new FileInfo(_labelsYmlPath);
        var now = DateTime.UtcNow;

        using (_cacheLock.EnterScope())
        {
            // A hit needs all four: something cached, the file present, a write time at most 100
            // ms past the recorded one, and a cache store newer than that recorded time. Example:
            // recorded 12:00:00.000, a file stamped 12:00:00.080 still hits, one stamped
            // 12:00:00.150 forces a reread.
            if (_cachedResponse.Labels != null &&
                fileInfo.Exists &&
                fileInfo.LastWriteTimeUtc <= _lastFileReadTime.AddMilliseconds(100) &&
                _lastCacheUpdate > _lastFileReadTime)
            {
                _logger.LogDebug("Returning cached labels");
                return _cachedResponse;
            }
        }

        // Stays empty when reading or parsing fails, and an empty expected hash makes
        // WriteLabelsAsync skip its check.
        var md5 = string.Empty;
        LabelsYml labels;

        if (fileInfo.Exists)
        {
            try
            {
                var content = await File.ReadAllTextAsync(_labelsYmlPath);
                md5 = CalculateMd5Hash(content);
                labels = _yamlDeserializer.Deserialize<LabelsYml>(content);
                _lastFileReadTime = fileInfo.LastWriteTimeUtc;
                _logger.LogDebug("Loaded labels.yml from disk with MD5: {Md5}", md5);
            }
            catch (Exception ex)
            {
                // Read and parse errors are logged and replaced by an empty label set, which is
                // cached like a good result.
                _logger.LogError(ex, "Failed to parse labels.yml, using empty state");
                labels = new LabelsYml();
            }
        }
        else
        {
            _logger.LogInformation("labels.yml not found at {Path}, seeding default labels", _labelsYmlPath);
            // A missing file is seeded with the defaults without a hash check, and the write
            // result, whose third element is true, is returned.
            return await WriteLabelsAsync(CreateDefaultLabels(), "");
        }

        // Filled in because callers use Labels.Labels.Items with no null checks, even for a file
        // with an empty labels section.
        labels.Labels ??= new LabelsSettings();
        labels.Labels.Items ??= new List<LabelItem>();

        var response = (labels, md5, fileInfo.Exists);
        using (_cacheLock.EnterScope())
        {
            _cachedResponse = response;
            _lastCacheUpdate = now;
        }
        return response;
    }

    /// <summary>
    /// Saves labels and returns them with the hash of the written text and true. A non-empty
    /// expectedMd5 hashes the file on disk first and throws InvalidOperationException on mismatch
    /// before anything is written; an empty one, or a missing file, skips the check.
    /// </summary>
    public async Task<(LabelsYml Labels, string Md5, bool FileCreated)> WriteLabelsAsync(
        LabelsYml labels,
        string expectedMd5 = "")
    {
        var fileInfo = new FileInfo(_labelsYmlPath);

        if (!string.IsNullOrEmpty(expectedMd5) && fileInfo.Exists)
        {
            var currentContent = await File.ReadAllTextAsync(_labelsYmlPath);
            var currentMd5 = CalculateMd5Hash(currentContent);
            if (currentMd5 != expectedMd5)
            {
                _logger.LogWarning(
                    "MD5 mismatch during labels write. Expected: {Expected}, Actual: {Actual}",
                    expectedMd5,
                    currentMd5);
                throw new InvalidOperationException(
                    "Labels were modified by another process. Please reload and try again.");
            }
        }

        var directory = Path.GetDirectoryName(_labelsYmlPath);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var content = _yamlSerializer.Serialize(labels);
        var newMd5 = CalculateMd5Hash(content);

        // The full text goes to a .tmp sibling first, so the real file is only replaced once the
        // new content is on disk.
        var tempPath = _labelsYmlPath + ".tmp";
        await File.WriteAllTextAsync(tempPath, content, Encoding.UTF8);

        // The two-argument File.Move throws when the target exists, so the old file is removed
        // first.
        if (fileInfo.Exists)
        {
            File.Delete(_labelsYmlPath);
        }

        File.Move(tempPath, _labelsYmlPath);

        _logger.LogInformation("Wrote labels.yml with MD5: {Md5}", newMd5);

        var response = (labels, newMd5, true);
        using (_cacheLock.EnterScope())
        {
            _cachedResponse = response;
            _lastCacheUpdate = DateTime.UtcNow;
            // Recording the new file's own write time lets the next GetAsync serve this cached
            // copy until something else writes the file.
            _lastFileReadTime = File.GetLastWriteTimeUtc(_labelsYmlPath);
        }
        return response;
    }

    /// <summary>
    /// Adds a label, trying at most twice. If the first write throws InvalidOperationException,
    /// such as a hash mismatch, the cache is cleared and load, validate and add run again against
    /// the current file; a second failure propagates. Validation errors throw at once on either
    /// pass.
    /// </summary>
    public async Task<(LabelsYml Labels, string Md5, bool FileCreated)> CreateLabelAsync(
        string name,
        string icon,
        string color)
    {
        for (var attempt = 0; ; attempt++)
        {
            var settings = await GetAsync();
            var labels = settings.Labels!;
            var validationError = ValidateLabel(
                name,
                icon,
                color,
                labels.Labels.Items.Select(i => i.Name));

            if (validationError != null)
            {
                throw new InvalidOperationException(validationError);
            }

            labels.Labels.Items.Add(new LabelItem
            {
                Name = name.Trim(),
                Icon = icon.Trim().ToLowerInvariant(),
                Color = NormalizeHexColor(color)
            });

            try
            {
                return await WriteLabelsAsync(labels, settings.Md5);
            }
            catch (InvalidOperationException) when (attempt == 0)
            {
                // Clearing makes the next pass reread the file instead of reusing the cached
                // object, which already holds the item added above.
                ClearCache();
            }
        }
    }

    /// <summary>
    /// Changes the first label whose name matches case-insensitively, or returns null if none does.
    /// The caller's expectedMd5 is checked when given, otherwise the hash from this load, and there
    /// is no retry.
    /// </summary>
    public async Task<(LabelsYml Labels, string Md5, bool FileCreated)?> UpdateLabelAsync(
        string name,
        string newName,
        string icon,
        string color,
        string expectedMd5 = "")
    {
        var settings = await GetAsync();
        var labels = settings.Labels!;
        var label = labels.Labels.Items.FirstOrDefault(
            l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));

        if (label == null)
        {
            return null;
        }

        // Passing the label's current name excludes it from the duplicate check, so keeping the
        // name or changing only its case passes.
        var validationError = ValidateLabel(
            newName,
            icon,
            color,
            labels.Labels.Items.Select(l => l.Name),
            label.Name);

        if (validationError != null)
        {
            throw new InvalidOperationException(validationError);
        }

        label.Name = newName.Trim();
        label.Icon = icon.Trim().ToLowerInvariant();
        label.Color = NormalizeHexColor(color);

        return await WriteLabelsAsync(labels, string.IsNullOrEmpty(expectedMd5) ? settings.Md5 : expectedMd5);
    }

    public async Task<(LabelsYml Labels, string Md5, bool FileCreated)?> DeleteLabelAsync(
        string name,
        string expectedMd5 = "")
    {
        var settings = await GetAsync();
        var labels = settings.Labels!;
        var label = labels.Labels.Items.FirstOrDefault(
            l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));

        if (label == null)
        {
            return null;
        }

        labels.Labels.Items.Remove(label);
        return await WriteLabelsAsync(labels, string.IsNullOrEmpty(expectedMd5) ? settings.Md5 : expectedMd5);
    }

    /// <summary>
    /// Returns the first failing rule's message, or null: name of 1 to 50 characters after
    /// trimming, no other name equal ignoring case, an icon the icons service accepts, then a #RGB
    /// or #RRGGBB color.
    /// </summary>
    internal string? ValidateLabel(
        string name,
        string icon,
        string color,
        IEnumerable<string> existingNames,
        string? excludeName = null)
    {
        var trimmedName = (name ?? string.Empty).Trim();

        if (trimmedName.Length < 1 || trimmedName.Length > 50)
        {
            return "Name must be 1-50 characters";
        }

        // Example: editing "Starred" to "starred" passes since that name is excluded, while
        // renaming "error" to "Starred" fails.
        if (existingNames.Any(n =>
            !string.Equals(n, excludeName, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(n, trimmedName, StringComparison.OrdinalIgnoreCase)))
        {
            return "Label with this name already exists";
        }

        var trimmedIcon = (icon ?? string.Empty).Trim();
        if (!_iconsService.IsValid(trimmedIcon))
        {
            return "Invalid icon name";
        }

        if (!IsValidHexColor(color))
        {
            return "Invalid color";
        }

        return null;
    }

    private static LabelsYml CreateDefaultLabels()
    {
        // Russian locale (RU brand) gets Russian label names; everything else gets English.
        var isRu = BrandService.Current.CurrentBrand.Locale == "ru-RU";
        return new LabelsYml
        {
            Labels = new LabelsSettings
            {
                Version = "1.0",
                Items = new List<LabelItem>
                {
                    new() { Name = isRu ? "важное" : "starred", Icon = "star", Color = "#f59e0b" },
                    new() { Name = isRu ? "внимание" : "warning", Icon = "warning", Color = "#eab308" },
                    new() { Name = isRu ? "ошибка" : "error", Icon = "error", Color = "#ef4444" },
                    new() { Name = isRu ? "отлично" : "success", Icon = "check_circle", Color = "#22c55e" },
                    new() { Name = isRu ? "вопрос" : "question", Icon = "help", Color = "#3b82f6" }
                }
            }
        };
    }

    /// <summary>
    /// Four characters are read as #RGB and each digit doubled, e.g. "#abc" becomes "#aabbcc"; any
    /// other input is only trimmed and lowercased, e.g. "#F59E0B" becomes "#f59e0b".
    /// </summary>
    internal static string NormalizeHexColor(string color)
    {
        var trimmed = (color ?? string.Empty).Trim();
        if (trimmed.Length == 4)
        {
            // Expand #RGB to #RRGGBB.
            return "#" + new string(trimmed.Skip(1).Select(c => new string(c, 2)).SelectMany(x => x).ToArray());
        }
        return trimmed.ToLowerInvariant();
    }

    /// <summary>
    /// Accepts only '#' followed by exactly three or six hex digits in either case.
    /// </summary>
    private static bool IsValidHexColor(string? color)
    {
        if (string.IsNullOrEmpty(color))
        {
            return false;
        }

        if (color.StartsWith("#"))
        {
            if (color.Length == 7 || color.Length == 4)
            {
                return color.Skip(1).All(c => char.IsDigit(c) || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'));
            }
        }
        return false;
    }

    private static string CalculateMd5Hash(string content)
    {
        using var md5 = MD5.Create();
        var bytes = Encoding.UTF8.GetBytes(content);
        var hash = md5.ComputeHash(bytes);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// The recorded write time is kept, but a null cached Labels is enough to make the next
    /// GetAsync read the file.
    /// </summary>
    public void ClearCache()
    {
        using (_cacheLock.EnterScope())
        {
            _cachedResponse = default;
            _lastCacheUpdate = DateTime.MinValue;
            _logger.LogDebug("Labels cache cleared");
        }
    }
}
