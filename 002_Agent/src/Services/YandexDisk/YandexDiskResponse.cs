using System.Text.Json.Serialization;

namespace Agent.Services.YandexDisk;

/// <summary>
/// Embedded stays null when the body has no "_embedded" object; ListResourcesAsync then returns an
/// empty list rather than null.
/// </summary>
public class ResourcesResponse
{
    [JsonPropertyName("_embedded")]
    public EmbeddedResources? Embedded { get; set; }
}

public class EmbeddedResources
{
    [JsonPropertyName("items")]
    public List<DiskResource> Items { get; set; } = new();
}

public class UploadUrlResponse
{
    [JsonPropertyName("href")]
    public string? Href { get; set; }

    [JsonPropertyName("method")]
    public string? Method { get; set; }
}

public class DownloadUrlResponse
{
    [JsonPropertyName("href")]
    public string? Href { get; set; }
}

public class OperationResponse
{
    [JsonPropertyName("href")]
    public string? Href { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }
}
