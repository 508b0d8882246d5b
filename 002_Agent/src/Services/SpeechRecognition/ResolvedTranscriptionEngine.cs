namespace Agent.Services.SpeechRecognition;

/// <summary>
/// A resolved transcription engine for one recognition request, plus the
/// effective options that were used.
/// </summary>
public class ResolvedTranscriptionEngine
{
    /// <summary>
    /// The routing provider (for example <c>whisper-local</c>), not the underlying
    /// engine.
    /// </summary>
    public string ProviderId { get; init; } = null!;

    public ITranscriptionEngine Engine { get; init; } = null!;

    public TranscriptionOptions Options { get; init; } = null!;
}
