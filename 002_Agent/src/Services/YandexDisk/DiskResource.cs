using System.Text.Json.Serialization;

namespace Agent.Services.YandexDisk;

/// <summary>
/// Represents a resource (file or directory) on Yandex.Disk.
/// </summary>
public class DiskResource
{
    /// <summary>
    /// Resource name.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Full path on the disk (e.g., "disk:/folder/file.txt").
    /// </summary>
    public string Path { get; set; }

    /// <summary>
    /// Resource type: "file" or "dir".
    /// </summary>
    public string Type { get; set; }

    /// <summary>
    /// File size in bytes (null for directories).
    /// </summary>
    public long? Size { get; set; }

    /// <summary>
    /// Last modified time.
    /// </summary>
    public DateTime? Modified { get; set; }

    /// <summary>
    /// MIME media type (e.g., "application/pdf").
    /// </summary>
    public string MediaType { get; set; }
}
