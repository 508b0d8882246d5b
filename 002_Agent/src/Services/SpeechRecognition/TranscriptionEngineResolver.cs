
namespace Agent.Services.SpeechRecognition;

/// <summary>
/// Resolves an external transcription provider id into a ready-to-use engine plus its
/// endpoint/key/model/language, read from settings with the provider's preset as fallback.
/// </summary>
public class TranscriptionEngineResolver
{
    /// <summary>Provider presets, keyed by engine id: default endpoint and default model.</summary>
    internal static readonly Dictionary<string, (string Endpoint, string Model)> Presets = new()
    {
        ["openai"]     = ("https://api.openai.com/v1",  "gpt-4o-mini-transcribe"),
        ["groq"]       = ("https://api.groq.com/openai/v1", "whisper-large-v3-turbo"),
        ["openrouter"] = ("https://openrouter.ai/api/v1", "openai/whisper-large-v3-turbo"),
        ["deepgram"]   = ("https://api.deepgram.com/v1/listen", "nova-3"),
        ["elevenlabs"] = ("https://api.elevenlabs.io/v1/speech-to-text", "scribe_v1"),
    };

    /// <summary>OpenAI-compatible engines: routed to the multipart engine.</summary>
    private static readonly HashSet<string> OpenAiCompatibleProviders = ["openai", "groq", "openrouter", "custom"];

    /// <summary>
    /// Endpoint, model and key are re-read from settings on every resolve, so changes apply to the
    /// next request without a restart.
    /// </summary>
    private readonly SettingsService _settingsService;
    private readonly OpenAiCompatibleTranscriptionEngine _openAiCompatibleEngine;
    private readonly DeepgramTranscriptionEngine _deepgramEngine;
    private readonly ElevenLabsTranscriptionEngine _elevenLabsEngine;

    public TranscriptionEngineResolver(
        SettingsService settingsService,
        OpenAiCompatibleTranscriptionEngine openAiCompatibleEngine,
        DeepgramTranscriptionEngine deepgramEngine,
        ElevenLabsTranscriptionEngine elevenLabsEngine)
    {
        _settingsService = settingsService;
        _openAiCompatibleEngine = openAiCompatibleEngine;
        _deepgramEngine = deepgramEngine;
        _elevenLabsEngine = elevenLabsEngine;
    }

    /// <summary>
    /// Whether a speech engine id is handled by the external-API engines: the OpenAI-compatible
    /// ones plus every engine that has a preset.
    /// </summary>
    public static bool IsExternalProvider(string providerId) =>
        OpenAiCompatibleProviders.Contains(providerId) || Presets.ContainsKey(providerId);

    /// <summary>
    /// Reads the endpoint/key/model settings, falls back to the preset of
    /// <paramref name="providerId"/> for the endpoint and model when the stored value is empty,
    /// and returns the matching engine together with the resolved options.
    /// </summary>
    /// <param name="providerId">A preset id, or one of <c>custom|openai|groq|openrouter|deepgram|elevenlabs</c>.</param>
    /// <param name="language">
    /// <c>"auto"</c> and the empty string both mean <i>detect automatically</i> (translated to an
    /// empty <c>Options.Language</c>); anything else is passed through as a hint.
    /// </param>
    public async Task<ResolvedTranscriptionEngine> ResolveAsync(string providerId, string language)
    {
        var endpoint = (await _settingsService.GetSettingAsync("speechApiEndpoint"))?.ToString()?.Trim() ?? "";
        var model = (await _settingsService.GetSettingAsync("speechApiModel"))?.ToString()?.Trim() ?? "";
        var apiKey = (await _settingsService.GetSettingAsync("speechApiKey"))?.ToString()?.Trim() ?? "";

        // For a provider without a preset, such as custom, this gives a default tuple whose fields
        // are null, hence the ?? "" fallbacks below.
        var preset = Presets.GetValueOrDefault(providerId);

        // Stored settings take precedence; the preset is used only when the stored value is empty
        // or whitespace.
        if (string.IsNullOrEmpty(endpoint)) endpoint = preset.Endpoint ?? "";
        if (string.IsNullOrEmpty(model)) model = preset.Model ?? "";

        ITranscriptionEngine engine;
        // The custom provider has no preset, so its endpoint and model come only from settings and
        // may remain empty.
        if (OpenAiCompatibleProviders.Contains(providerId))
            engine = _openAiCompatibleEngine;
        else if (providerId == "deepgram")
            engine = _deepgramEngine;
        else
            engine = _elevenLabsEngine;

        return new ResolvedTranscriptionEngine
        {
            ProviderId = providerId,
            Engine = engine,
            Options = new TranscriptionOptions
            {
                Endpoint = endpoint,
                ApiKey = apiKey,
                Model = model,
                Language = language == "auto" ? "" : language ?? "",
            },
        };
    }
}
