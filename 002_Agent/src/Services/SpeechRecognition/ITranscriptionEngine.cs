using System.Text.Json.Serialization;

namespace Agent.Services.SpeechRecognition;

/// <summary>
/// Pluggable transcription backend. Two engines (local whisper.net, cloud OpenAI Whisper) share this
/// seam so the http endpoint and telegram flow stay oblivious of which one answers.
/// </summary>
public interface ITranscriptionEngine
{
    /// <summary>Transcribes one audio clip. Ogg Opus is the native Telegram voice container.</summary>
    Task<string> TranscribeAsync(Stream audio, string contentType, string fileName,
        TranscriptionOptions options, CancellationToken ct);
}

/// <summary>
/// Lets callers tell a bad key apart from a missing one, a timeout and an upstream failure.
/// </summary>
public enum TranscriptionErrorKind { InvalidKey, MissingKey, Timeout, Upstream }
