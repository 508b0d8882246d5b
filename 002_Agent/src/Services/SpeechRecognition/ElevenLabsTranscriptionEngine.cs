namespace Agent.Services.SpeechRecognition;

/// <summary>
/// Speech recognition through ElevenLabs' speech-to-text API: a multipart upload to the full
/// endpoint URL, keyed by the xi-api-key header.
/// </summary>
public class ElevenLabsTranscriptionEngine : ITranscriptionEngine
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<ElevenLabsTranscriptionEngine> _logger;

    public ElevenLabsTranscriptionEngine(
        IHttpClientFactory httpClientFactory,
        ILogger<ElevenLabsTranscriptionEngine> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public async Task<string> TranscribeAsync(
        Stream audio, string contentType, string fileName,
        TranscriptionOptions options, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(options.ApiKey))
            throw TranscriptionHttp.MissingKey();
        if (string.IsNullOrWhiteSpace(options.Endpoint))
            throw TranscriptionHttp.EndpointNotConfigured();

        using var client = _httpClientFactory.CreateClient(TranscriptionHttp.HttpClientName);
        using var request = new HttpRequestMessage(HttpMethod.Post, options.Endpoint);
        // The key goes in the xi-api-key header, not Authorization.
        request.Headers.Add("xi-api-key", options.ApiKey);
        using var form = new MultipartFormDataContent();
        // The audio part is named "file" and carries the caller's file name.
        form.Add(TranscriptionHttp.CreateAudioContent(audio, contentType), "file", fileName);
        // model_id is always sent. language_code is omitted when no language is set.
        form.Add(new StringContent(options.Model), "model_id");
        if (!string.IsNullOrEmpty(options.Language))
            form.Add(new StringContent(options.Language), "language_code");
        request.Content = form;

        using var response = await TranscriptionHttp.SendAsync(
            client, request, TranscriptionHttp.GetHost(options.Endpoint), _logger, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        // Extracting the text field from the body is left to TranscriptionHttp.
        return TranscriptionHttp.ReadTextField(body);
    }
}
