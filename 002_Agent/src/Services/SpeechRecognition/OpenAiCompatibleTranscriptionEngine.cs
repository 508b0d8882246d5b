/*
 * Sends audio to an OpenAI-compatible transcription endpoint as a multipart form POST with a
 * bearer key. Both key and endpoint must be set, otherwise an exception from TranscriptionHttp is
 * thrown before any request; sending, error handling and reading the text out of the reply body go
 * through TranscriptionHttp helpers.
 */
using System.Net.Http.Headers;

namespace Agent.Services.SpeechRecognition;

/// <summary>
/// Speech recognition through any OpenAI-compatible audio transcription API (OpenAI, Groq,
/// or a self-hosted Whisper endpoint). Needs an API key and an endpoint — there is no
/// model download to perform.
/// </summary>
public class OpenAiCompatibleTranscriptionEngine : ITranscriptionEngine
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<OpenAiCompatibleTranscriptionEngine> _logger;

    public OpenAiCompatibleTranscriptionEngine(
        IHttpClientFactory httpClientFactory,
        ILogger<OpenAiCompatibleTranscriptionEngine> logger)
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

        // Trailing slashes are trimmed so an endpoint ending in "/v1/" and one ending in "/v1"
        // both produce "/v1/audio/transcriptions".
        var url = options.Endpoint.TrimEnd('/') + "/audio/transcriptions";
        using var client = _httpClientFactory.CreateClient("speech-transcription");

        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", options.ApiKey);
        using var form = new MultipartFormDataContent();
        form.Add(TranscriptionHttp.CreateAudioContent(audio, contentType), "file", fileName);
        // The model value is sent as given; no check is made that it is set.
        form.Add(new StringContent(options.Model), "model");
        // Omitting language lets the provider auto-detect.
        if (!string.IsNullOrEmpty(options.Language))
            form.Add(new StringContent(options.Language), "language");
        request.Content = form;

        using var response = await TranscriptionHttp.SendAsync(
            client, request, TranscriptionHttp.GetHost(options.Endpoint), _logger, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        return TranscriptionHttp.ReadTextField(body);
    }
}
