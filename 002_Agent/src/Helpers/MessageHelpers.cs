using System.Text.Json;
using System.Text.RegularExpressions;
using Agent.Data;
using Agent.Services;
using Agent.Services.AgentBackends;

namespace Agent.Helpers;

public static class MessageHelpers {
    private static readonly Regex ChineseCharacterRegex = new Regex(@"[\u4e00-\u9fff]", RegexOptions.Compiled);

    /// <summary>
    /// Determines if a message should be filtered from display.
    /// Returns true if the message should NOT be rendered.
    /// </summary>
    public static bool ShouldNotRenderMessage(ChatMessage message, SettingsService? settingsService = null) {
        // Check if message filtering is enabled - if disabled, show all messages
        var allSettings = settingsService?.GetAllSettings();
        // Filtering defaults to on when no settings service is given or the setting is absent.
        var isFilteringEnabled = settingsService?.GetBoolSetting("messageFiltering", allSettings, defaultValue: true) ?? true;
        if (!isFilteringEnabled)
            return false; // Don't filter anything

        // Filter out empty assistant messages FIRST (before checking rendered types)
        if (message == null || message.MessageType == null) {
            return true;
        }

        // A null or missing message type counts as hidden above, so this lowercase is safe to run
        // here.
        var raw = message.MessageType.ToLower();
        // Assistant messages with neither content nor thinking are hidden before the type check,
        // even though "assistant" is a rendered type.
        if (message.Content is AssistantMessageContent { } assistantContent && string.IsNullOrWhiteSpace(assistantContent.Content)
            && string.IsNullOrWhiteSpace(assistantContent.Thinking)) {
            return true;
        }

        // Tool uses with no name or empty input are hidden; other types fall through to the
        // allow-list.
        if (raw == "tooluse" || raw == "tool") {
            if (message.Content is ToolUseContent toolUse && ShouldHideToolUse(toolUse)) {
                return true;
            }
        }

        var shouldNotRender = !RenderedMessageTypes.Contains(raw);

        return shouldNotRender;
    }

    /// <summary>
    /// Returns true if the message is a status notification, i.e. its raw JSON payload has "type":"status".
    /// </summary>
    public static bool IsStatusMessage(ChatMessage message) {
        var raw = message?.Raw;
        // A cheap substring test skips JSON parsing for payloads that cannot be status messages.
        if (string.IsNullOrEmpty(raw) || raw.IndexOf("\"status\"", StringComparison.OrdinalIgnoreCase) < 0) {
            return false;
        }
        try {
            using var doc = JsonDocument.Parse(raw);
            // GetString throws InvalidOperationException if "type" is not a string; only
            // JsonException is caught here.
            if (doc.RootElement.TryGetProperty("type", out var typeProp) && typeProp.GetString() == "status") {
                return true;
            }
        } catch (JsonException) {
            // malformed content is fine to ignore here
        }
        return false;
    }

    static bool ShouldHideToolUse(ToolUseContent toolUse) {
        if (toolUse == null || String.IsNullOrEmpty(toolUse.Name)) {
            return true;
        }

        // Some tools legitimately have empty input.
        if (ToolCanonicalizer.AllowsEmptyInput(ToolCanonicalizer.NormalizeName(toolUse.Name))) {
            return false;
        }

        if (toolUse.Name == "TodoWrite") {
            return ShouldHideTodoWriteToolUse(toolUse);
        }

        if (toolUse.Input == null || toolUse.Input.Count == 0) {
            return true;
        }

        // Only show tool use messages that have actual input content
        foreach (var value in toolUse.Input.Values) {
            if (value != null) {
                var valueStr = value.ToString()?.Trim();
                if (!string.IsNullOrEmpty(valueStr)) {
                    return false; // Found non-empty content, don't filter this message
                }
            }
        }

        return true; // All values are empty, filter this message
    }

    static bool ShouldHideTodoWriteToolUse(ToolUseContent toolUse) {
        // TodoWrite tool uses are hidden when they carry no todos
        if (toolUse.Input == null || !toolUse.Input.TryGetValue("todos", out var todos)) {
            return true;
        }

        if (todos is List<object> todoList) {
            return todoList.Count == 0;
        }

        if (todos is JsonElement todoElement && todoElement.ValueKind == JsonValueKind.Array) {
            return todoElement.GetArrayLength() == 0;
        }

        return string.IsNullOrEmpty(todos.ToString()?.Trim());
    }

    /// <summary>
    /// Checks if the given text contains Chinese characters (CJK Unified Ideographs)
    /// </summary>
    /// <param name="text">The text to check</param>
    /// <returns>True if the text contains Chinese characters, false otherwise</returns>
    public static bool ContainsChineseCharacters(string? text) {
        if (string.IsNullOrWhiteSpace(text)) {
            return false;
        }

        // Chinese Unicode ranges:
        // CJK Unified Ideographs: U+4E00–U+9FFF
        // Using compiled regex for better performance
        return ChineseCharacterRegex.IsMatch(text);
    }

    /// <summary>
    /// Compared case-insensitively; any type not listed here is hidden by ShouldNotRenderMessage.
    /// </summary>
    private static readonly HashSet<string> RenderedMessageTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
        "userinput",
        "output",
        "result",
        "assistant",
        "claude",
        "tool",
        "error",
        "tooluse",
        "toolresult",
        "thinking",
        "permissionrequest"
    };
}
