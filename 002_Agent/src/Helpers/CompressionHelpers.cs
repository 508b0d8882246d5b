using System.IO.Compression;
using System.Text.Json;

namespace Agent.Helpers;

public static class CompressionHelpers
{
    /// <summary>
    /// Gzip-compress a UTF-8 string and encode the bytes as Base64.
    /// </summary>
    public static string GzipBase64(string utf8Json)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(utf8Json);
        using var inputStream = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the gzip stream is disposed; disposing it
        // first flushes the gzip footer, so ToArray must come after this block.
        using (var gzip = new GZipStream(inputStream, CompressionLevel.SmallestSize, leaveOpen: true))
        {
            gzip.Write(bytes, 0, bytes.Length);
        }
        return Convert.ToBase64String(inputStream.ToArray());
    }

    /// <summary>
    /// Serialize an object to JSON and gzip + Base64-encode the result.
    /// </summary>
    public static string SerializeGzipBase64<T>(T value, JsonSerializerOptions options)
    {
        // Serialization uses the caller's options, so property naming follows whatever the caller
        // passes.
        var json = JsonSerializer.Serialize(value, options);
        return GzipBase64(json);
    }
}
