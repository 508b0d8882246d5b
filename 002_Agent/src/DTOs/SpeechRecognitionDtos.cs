namespace Agent.DTOs;

public class SpeechRecognitionRequest
{
    /// <summary>
    /// Bound from a multipart form. It is nullable, so a request without the file still binds and
    /// the caller must check it.
    /// </summary>
    public IFormFile? AudioFile { get; set; }
    public string? ModelName { get; set; }
    public string? Language { get; set; }
}

public class SpeechRecognitionResponse
{
    public bool Success { get; set; }
    public string Text { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
    public string ModelUsed { get; set; } = string.Empty;
    public long ProcessingTimeMs { get; set; }
}
