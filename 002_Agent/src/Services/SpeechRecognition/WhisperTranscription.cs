/*
 * Carries a transcription result: its full text, a language that may be null, and its segments.
 */
using System.Collections.Generic;

namespace Agent.Services.SpeechRecognition;

public sealed record WhisperTranscription(
    string Text,
    string? Language,
    List<WhisperSegment> Segments);
