namespace MiniAgent.Types;

/// <summary>
/// A content block holding base64-encoded image bytes and the MIME type needed to decode them.
/// </summary>
public class ImageContent : AgentContent
{
    public ImageContent() : base("image") { }
    /// <summary>
    /// The parameterless constructor leaves Data and MimeType null until they are set.
    /// </summary>
    public ImageContent(string data, string mimeType) : base("image")
    {
        Data = data;
        MimeType = mimeType;
    }

    public string Data { get; set; } = null!;
    public string MimeType { get; set; } = null!;
}
