/*
 * Speech recognition settings with fixed camelCase JSON names. The provider defaults to "whisper",
 * and the endpoint, key and API model default to empty strings. Because the only constructor takes
 * parameters, System.Text.Json deserializes through it, matching the parameters to the same-named
 * properties without regard to case.
 */
using System.Text.Json.Serialization;

namespace Agent.Models.SignalR;

public class SpeechRecognitionSettings
{
    [JsonPropertyName("speechRecognitionProvider")]
    public string SpeechRecognitionProvider { get; set; } = "whisper";

    [JsonPropertyName("speechApiEndpoint")]
    public string SpeechApiEndpoint { get; set; } = "";

    [JsonPropertyName("speechApiKey")]
    public string SpeechApiKey { get; set; } = "";

    [JsonPropertyName("speechApiModel")]
    public string SpeechApiModel { get; set; } = "";

    /// <summary>
    /// Fills only these four properties. The provider, endpoint, key and API model keep their
    /// defaults unless set afterwards or read from JSON.
    /// </summary>
    public SpeechRecognitionSettings(string whisperModel, string language, bool autoDetectLanguage, bool enableSpeechRecognition)
    {
        WhisperModel = whisperModel;
        Language = language;
        AutoDetectLanguage = autoDetectLanguage;
        EnableSpeechRecognition = enableSpeechRecognition;
    }

    [JsonPropertyName("whisperModel")]
    public string WhisperModel { get; set; }

    [JsonPropertyName("language")]
    public string Language { get; set; }

    [JsonPropertyName("autoDetectLanguage")]
    public bool AutoDetectLanguage { get; set; }

    [JsonPropertyName("enableSpeechRecognition")]
    public bool EnableSpeechRecognition { get; set; }
}
