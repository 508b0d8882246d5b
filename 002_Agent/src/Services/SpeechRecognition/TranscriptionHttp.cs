/*
 * Turns outgoing transcription HTTP calls into either a successful response or a classified
 * TranscriptionEngineException, and builds the shared exceptions and audio content the engines
 * use. SendAsync is the central step: a timeout maps to Timeout, a connection failure to Upstream,
 * 401 or 403 to InvalidKey, and any other non-success status to Upstream with that status
 * attached. On every failure path the response is disposed before throwing. A successful response
 * is returned open for the caller to read and dispose. ReadTextField then pulls the text out of a
 * JSON body, or throws UnexpectedResponse.
 */
using System.Net;
using System.Text.Json;

namespace Agent.Services.SpeechRecognition;

/// <summary>
/// Endpoint resolution, key presence, request timeout, and error mapping shared by the
/// external-API transcription engines; each engine builds the request and parses its own response.
/// </summary>
internal static class TranscriptionHttp
{
    /// <summary>Named <see cref="HttpClient"/> shared by the external-API transcription engines.</summary>
    public const string HttpClientName = "speech-transcription";

    /// <summary>
    /// Only this factory uses the MissingKey kind; EndpointNotConfigured and UnexpectedResponse
    /// share Upstream, so callers can tell those two apart only by message.
    /// </summary>
    public static TranscriptionEngineException MissingKey() => new(
        TranscriptionErrorKind.MissingKey,
        "API key is not configured for the selected speech recognition engine".Translate());

    public static TranscriptionEngineException EndpointNotConfigured() => new(
        TranscriptionErrorKind.Upstream,
        "Speech recognition API endpoint is not configured".Translate());

    public static TranscriptionEngineException UnexpectedResponse() => new(
        TranscriptionErrorKind.Upstream,
        "Speech recognition provider returned an unexpected response".Translate());

    public static StreamContent CreateAudioContent(Stream audio, string? contentType)
    {
        var content = new StreamContent(audio);
        // Added without validation so a value the typed header parser would reject still goes
        // through; a blank type leaves the header unset.
        if (!string.IsNullOrWhiteSpace(contentType))
            content.Headers.TryAddWithoutValidation("Content-Type", contentType);

        // Only seekable streams expose Length, so for other streams the content length stays
        // unset.
        if (audio.CanSeek)
            content.Headers.ContentLength = audio.Length;

        return content;
    }

    /// <summary>Host of <paramref name="endpoint"/> for logging, falling back to the raw value.</summary>
    public static string GetHost(string endpoint) =>
        Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) ? uri.Host : endpoint;

    /// <summary>
    /// Sends the request, mapping connection failures, timeouts, and error statuses to
    /// <see cref="TranscriptionEngineException"/>. The caller owns the returned response and
    /// must dispose it.
    /// </summary>
    public static async Task<HttpResponseMessage> SendAsync(
        HttpClient client,
        HttpRequestMessage request,
        string endpointHost,
        ILogger logger,
        CancellationToken ct)
    {
        HttpResponseMessage response;
        try
        {
            response = await client.SendAsync(request, ct);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only a cancellation the caller did not request counts as a timeout; if ct was
            // cancelled, the OperationCanceledException propagates unchanged.
            throw new TranscriptionEngineException(
                TranscriptionErrorKind.Timeout,
                "Recognition request timed out".Translate());
        }
        catch (HttpRequestException ex)
        {
            logger.LogWarning(ex, "Speech transcription request to {Host} failed to connect", endpointHost);
            // The connection error is logged here but not attached as the inner exception, so only
            // the log keeps its details.
            throw new TranscriptionEngineException(
                TranscriptionErrorKind.Upstream,
                "Could not reach the speech recognition provider".Translate());
        }

        // 401 and 403 are both treated as a rejected key, and their body is neither read nor
        // logged.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            logger.LogWarning("Speech transcription request to {Host} returned {Status} (key rejected)", endpointHost, (int)response.StatusCode);
            // Disposed here because on failure the caller never receives the response to dispose
            // it.
            response.Dispose();
            throw new TranscriptionEngineException(
                TranscriptionErrorKind.InvalidKey,
                "The speech recognition provider rejected the configured API key".Translate(),
                (int)response.StatusCode);
        }

        if (!response.IsSuccessStatusCode)
        {
            // Read before disposal, since the body cannot be read afterwards.
            var body = await ReadBodyAsync(response);
            logger.LogWarning("Speech transcription request to {Host} returned {Status}: {Body}", endpointHost, (int)response.StatusCode, body);
            response.Dispose();
            throw new TranscriptionEngineException(
                TranscriptionErrorKind.Upstream,
                "Speech recognition provider returned an error (HTTP {status})".Translate(
                    null,
                    new Dictionary<string, string> { ["status"] = ((int)response.StatusCode).ToString() }),
                (int)response.StatusCode);
        }

        logger.LogInformation("Speech transcription request to {Host} returned {Status}", endpointHost, (int)response.StatusCode);
        return response;
    }

    /// <summary>Reads the top-level <c>text</c> field of a transcription JSON response.</summary>
    public static string ReadTextField(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A JSON null text yields an empty string; a missing property or malformed JSON falls
            // through to UnexpectedResponse.
            if (doc.RootElement.TryGetProperty("text", out var textEl))
                return textEl.GetString() ?? "";
        }
        catch (JsonException)
        {
            // Fall through to UnexpectedResponse.
        }

        throw UnexpectedResponse();
    }

    private static async Task<string> ReadBodyAsync(HttpResponseMessage response)
    {
        try
        {
            var body = await response.Content.ReadAsStringAsync(CancellationToken.None);
            // Capped for logging: an 800-character body keeps its first 500 characters.
            if (body.Length > 500)
                body = body[..500];

            // Line breaks become spaces so the logged body stays on one line.
            return body.Replace("\r", " ").Replace("\n", " ");
        }
        catch (Exception)
        {
            // Any read failure yields an empty body, so the status error is still thrown.
            return string.Empty;
        }
    }
}
