namespace MiniAgent.Tools;

using System.Text.Json;

/// <summary>
/// Shared JSON helpers for tool input schemas.
/// </summary>
internal static class ToolSchemas
{
    /// <summary>
    /// Parses a JSON object literal and returns its root element as an owning
    /// clone, so the parsed document's buffer can be freed independently of
    /// any caller-held element.
    /// </summary>
    public static JsonElement Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        // Without Clone, the returned element would read from a document that is disposed when
        // this method returns.
        return document.RootElement.Clone();
    }
}
