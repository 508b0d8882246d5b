namespace Agent.Services.SpeechRecognition;

/// <summary>
/// Per-request options resolved from settings and the provider preset.
/// </summary>
public class TranscriptionOptions
{
    /// <summary>Base URL for the engine; the engine appends its own path (e.g. <c>/audio/transcriptions</c>).</summary>
    public string Endpoint { get; init; }

    /// <summary>
    /// May be empty; the key is read from settings only and has no preset fallback.
    /// </summary>
    public string ApiKey { get; init; }

    /// <summary>Default set by <see cref="TranscriptionEngineResolver"/> from that engine's preset.</summary>
    public string Model { get; init; }

    /// <summary>Empty string means auto-detect; anything else is passed through as a hint.</summary>
    public string Language { get; init; }
}

/// <summary>A transcription failure, classified by <see cref="Kind"/>.</summary>
public class TranscriptionEngineException : Exception
{
    public TranscriptionEngineException(
        TranscriptionErrorKind kind,
        string message,
        int? httpStatusCode = null,
        Exception? innerException = null)
        : base(message, innerException)
    {
        Kind = kind;
        // Null for failures without an HTTP response, such as timeouts, connection errors or a
        // missing key.
        HttpStatusCode = httpStatusCode;
    }

    public TranscriptionErrorKind Kind { get; }

    /// <summary>The upstream HTTP status, when the failure came from an HTTP response.</summary>
    public int? HttpStatusCode { get; }
}
