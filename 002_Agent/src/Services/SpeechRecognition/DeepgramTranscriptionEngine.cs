using System.Net.Http.Headers;
using System.Text.Json;

namespace Agent.Services.SpeechRecognition;

/// <summary>
/// Speech recognition through Deepgram's pre-recorded audio API: the raw audio is the request
/// body, and the endpoint is the full listen URL.
/// </summary>
public class DeepgramTranscriptionEngine : ITranscriptionEngine
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<DeepgramTranscriptionEngine> _logger;

    public DeepgramTranscriptionEngine(
        IHttpClientFactory httpClientFactory,
        ILogger<DeepgramTranscriptionEngine> logger)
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

        // Endpoint must not already carry a query string, since "?" is appended. For example,
        // model "nova-2" with no language gives "<endpoint>?model=nova-2&detect_language=true".
        var url = options.Endpoint + "?model=" + Uri.EscapeDataString(options.Model) +
                  (string.IsNullOrEmpty(options.Language)
                      ? "&detect_language=true"
                      : "&language=" + Uri.EscapeDataString(options.Language));
        using var client = _httpClientFactory.CreateClient(TranscriptionHttp.HttpClientName);
        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        // Uses the "Token" scheme rather than "Bearer".
        request.Headers.Authorization = new AuthenticationHeaderValue("Token", options.ApiKey);
        request.Content = TranscriptionHttp.CreateAudioContent(audio, contentType);

        using var response = await TranscriptionHttp.SendAsync(
            client, request, TranscriptionHttp.GetHost(options.Endpoint), _logger, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        // Takes the first alternative of the first channel; a null transcript yields "". Missing
        // keys, short arrays or wrong kinds all map to the same unexpected-response error.
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.GetProperty("results").GetProperty("channels")[0]
                .GetProperty("alternatives")[0].GetProperty("transcript").GetString() ?? "";
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or IndexOutOfRangeException or InvalidOperationException)
        {
            throw TranscriptionHttp.UnexpectedResponse();
        }
    }
}
