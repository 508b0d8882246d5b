/*
 * Accepts an uploaded audio file and returns its transcript, picking the path from the
 * speechRecognitionProvider setting. The public transcribe action checks the upload, normalizes
 * the provider name and sends the request either to the local Whisper pipeline or to an engine
 * from TranscriptionEngineResolver. Both paths share one stopwatch started at entry and close the
 * upload stream themselves. Model name and language come from the request first and from settings
 * otherwise. Separate actions report, preload and download Whisper model files, and every model
 * name is checked as a bare file name before it reaches SpeechRecognitionService.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Agent.Services;
using Agent.DTOs;

using System.Diagnostics;
namespace Agent.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class SpeechRecognitionController : ControllerBase
    {
        private readonly ILogger<SpeechRecognitionController> _logger;
        private readonly SpeechRecognitionService _speechRecognitionService;
        /// <summary>
        /// Turns an external provider name and a language into an engine plus its options; only the
        /// external path uses this instance, while the whisper path never touches it.
        /// </summary>
        private readonly Services.SpeechRecognition.TranscriptionEngineResolver _transcriptionEngineResolver;
        private readonly SettingsService _settingsService;

        public SpeechRecognitionController(
            SpeechRecognitionService speechRecognitionService,
            Services.SpeechRecognition.TranscriptionEngineResolver transcriptionEngineResolver,
            SettingsService settingsService,
            ILogger<SpeechRecognitionController> logger)
        {
            _speechRecognitionService = speechRecognitionService;
            _transcriptionEngineResolver = transcriptionEngineResolver;
            _settingsService = settingsService;
            _logger = logger;
        }

        /// <summary>
        /// Transcribe audio to text using Whisper.net or an external engine
        /// </summary>
        [HttpPost("transcribe")]
        public async Task<ActionResult<SpeechRecognitionResponse>> TranscribeAudio([FromForm] SpeechRecognitionRequest request)
        {
            // Started before any lookup, so ProcessingTimeMs covers settings reads, WebM
            // conversion, model download and recognition, not just the model run.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                // A missing file and a zero-byte upload are both rejected here, so the helpers
                // below can dereference AudioFile with the null-forgiving operator.
                if (request.AudioFile == null || request.AudioFile.Length == 0)
                {
                    return BadRequest(new SpeechRecognitionResponse
                    {
                        Success = false,
                        ErrorMessage = "No audio file provided".Translate()
                    });
                }

                _logger.LogInformation($"Received audio file: {request.AudioFile.FileName}, Size: {request.AudioFile.Length} bytes");

                // Resolve provider; "whisper" uses the local Whisper.net pipeline below,
                // anything else is dispatched to an external engine implementation.
                var providerStr = (await _settingsService.GetSettingAsync("speechRecognitionProvider"))?.ToString();
                // A null or blank setting falls back to "whisper", and other values are trimmed
                // and lower-cased, so " Whisper " also takes the local path.
                var provider = string.IsNullOrWhiteSpace(providerStr) ? "whisper" : providerStr.Trim().ToLowerInvariant();

                // "browser" is a known provider that transcribes outside this server, so a server
                // upload under it is a client error rather than an unknown engine.
                if (provider == "browser")
                {
                    return BadRequest(new SpeechRecognitionResponse
                    {
                        Success = false,
                        ErrorMessage = "This engine does not use server transcription".Translate()
                    });
                }

                if (provider == "whisper")
                {
                    return await TranscribeWithWhisperAsync(request, stopwatch);
                }

                // Any name that is neither "whisper", "browser" nor a provider the resolver
                // recognizes ends here with 400 and the name echoed in the message.
                if (!Services.SpeechRecognition.TranscriptionEngineResolver.IsExternalProvider(provider))
                {
                    return BadRequest(new SpeechRecognitionResponse
                    {
                        Success = false,
                        ErrorMessage = "Unknown speech recognition engine: {provider}".Translate(null, new Dictionary<string, string>
                        {
                            ["provider"] = provider
                        })
                    });
                }

                return await TranscribeWithExternalEngineAsync(request, provider, stopwatch);
            }
            catch (Services.SpeechRecognition.TranscriptionEngineException ex)
            {
                // Engine failures become HTTP 200 with Success false and the engine's own message,
                // so the client reads the reason from the body; only the kind and status are
                // logged.
                stopwatch.Stop();
                _logger.LogWarning(
                    "External speech transcription failed: kind={Kind} status={Status}",
                    ex.Kind,
                    ex.HttpStatusCode);
                return Ok(new SpeechRecognitionResponse
                {
                    Success = false,
                    ErrorMessage = ex.Message,
                    ProcessingTimeMs = stopwatch.ElapsedMilliseconds
                });
            }
            catch (Exception ex)
            {
                // Any other exception is logged in full but answered with a generic translated
                // message and status 500, so exception details stay out of the response.
                stopwatch.Stop();
                _logger.LogError(ex, "Error during speech transcription");

                return StatusCode(500, new SpeechRecognitionResponse
                {
                    Success = false,
                    ErrorMessage = "Internal server error during speech transcription".Translate(),
                    ProcessingTimeMs = stopwatch.ElapsedMilliseconds
                });
            }
        }

        /// <summary>
        /// Whisper.net path — converts WebM to WAV and runs the local Whisper model.
        /// The uploaded audio stream is disposed when the method finishes.
        /// </summary>
        private async Task<ActionResult<SpeechRecognitionResponse>> TranscribeWithWhisperAsync(
            SpeechRecognitionRequest request,
            System.Diagnostics.Stopwatch stopwatch)
        {
            // Opened before the try so that the finally block disposes it on every exit, including
            // the early BadRequest returns below.
            var audioStream = request.AudioFile!.OpenReadStream();
            try
            {
                var modelName = await ResolveWhisperModelNameAsync(request.ModelName);
                // Checked before conversion or download, so a name with a directory part such as
                // "../x.bin" never reaches the model file handling.
                if (!IsPlainFileName(modelName))
                {
                    return BadRequest(new SpeechRecognitionResponse
                    {
                        Success = false,
                        ErrorMessage = "Invalid model name".Translate()
                    });
                }

                var language = await ResolveLanguageAsync(request.Language);

                var processedStream = audioStream;

                // Only a ".webm" extension (any case) triggers conversion; every other upload is
                // handed to Whisper unchanged, whatever its real format.
                if (Path.GetExtension(request.AudioFile.FileName).ToLowerInvariant() == ".webm")
                {
                    _logger.LogInformation("Converting WebM to WAV format");
                    var conversionStopwatch = System.Diagnostics.Stopwatch.StartNew();
                    var convertedStream = await _speechRecognitionService.ConvertWebMToWavStreamAsync(audioStream);
                    conversionStopwatch.Stop();
                    _logger.LogInformation("WebM to WAV conversion took {ConversionMs} ms for {SizeBytes} bytes of input", conversionStopwatch.ElapsedMilliseconds, request.AudioFile.Length);

                    // A null result from the converter means the WebM could not be turned into
                    // WAV, and that is reported as a client error.
                    if (convertedStream == null)
                    {
                        return BadRequest(new SpeechRecognitionResponse
                        {
                            Success = false,
                            ErrorMessage = "Failed to convert WebM audio to WAV format".Translate()
                        });
                    }

                    processedStream = convertedStream;
                }

                // Runs after conversion, so a missing model may be fetched here; a false result
                // stops the request with 400 naming the model file.
                var modelReady = await _speechRecognitionService.EnsureModelDownloadedAsync(modelName);
                if (!modelReady)
                {
                    return BadRequest(new SpeechRecognitionResponse
                    {
                        Success = false,
                        ErrorMessage = "Failed to download Whisper model: {modelName}".Translate(null, new Dictionary<string, string>
                        {
                            ["modelName"] = modelName
                        })
                    });
                }

                var recognitionStopwatch = System.Diagnostics.Stopwatch.StartNew();
                var recognizedText = await _speechRecognitionService.TranscribeAudioAsync(processedStream, modelName, language);
                recognitionStopwatch.Stop();
                _logger.LogInformation("Whisper recognition took {RecognitionMs} ms with model {ModelName}", recognitionStopwatch.ElapsedMilliseconds, modelName);

                // Stopped before the blank check so that both the no-speech reply and the success
                // reply carry the same total time.
                stopwatch.Stop();

                // Whisper's BLANK_AUDIO marker counts the same as empty text: the reply is HTTP
                // 200 with Success false and still names the model used.
                if (string.IsNullOrWhiteSpace(recognizedText) ||
                    recognizedText.Contains("[BLANK_AUDIO]") ||
                    recognizedText.Contains("BLANK_AUDIO"))
                {
                    return Ok(new SpeechRecognitionResponse
                    {
                        Success = false,
                        ErrorMessage = "No speech detected in the audio".Translate(),
                        ModelUsed = modelName,
                        ProcessingTimeMs = stopwatch.ElapsedMilliseconds
                    });
                }

                return Ok(new SpeechRecognitionResponse
                {
                    Success = true,
                    Text = recognizedText,
                    ModelUsed = modelName,
                    ProcessingTimeMs = stopwatch.ElapsedMilliseconds
                });
            }
            finally
            {
                await audioStream.DisposeAsync();
            }
        }

        /// <summary>
        /// External-engine path. Passes the uploaded bytes through unchanged
        /// together with their content type and file name.
        /// </summary>
        private async Task<ActionResult<SpeechRecognitionResponse>> TranscribeWithExternalEngineAsync(
            SpeechRecognitionRequest request,
            string provider,
            System.Diagnostics.Stopwatch stopwatch)
        {
            // Unlike the whisper path, the raw upload is streamed to the engine with its original
            // content type and file name, and no conversion is done.
            var audioStream = request.AudioFile!.OpenReadStream();
            try
            {
                var language = await ResolveLanguageAsync(request.Language);
                var resolved = await _transcriptionEngineResolver.ResolveAsync(provider, language);
                // Passing RequestAborted lets a client disconnect cancel the engine call while it
                // is in progress.
                var transcript = await resolved.Engine.TranscribeAsync(
                    audioStream,
                    request.AudioFile.ContentType,
                    request.AudioFile.FileName,
                    resolved.Options,
                    HttpContext.RequestAborted);

                stopwatch.Stop();
                // A null transcript is returned as an empty string with Success true, and
                // ModelUsed reports the model from the resolved engine options.
                return Ok(new SpeechRecognitionResponse
                {
                    Success = true,
                    Text = transcript?.Trim() ?? "",
                    ModelUsed = resolved.Options.Model,
                    ProcessingTimeMs = stopwatch.ElapsedMilliseconds
                });
            }
            finally
            {
                await audioStream.DisposeAsync();
            }
        }

        /// <summary>
        /// Use the request override as given, otherwise build the "ggml-<id>.bin" model
        /// file name from the persisted whisperModel setting. Defaults to "base".
        /// </summary>
        private async Task<string> ResolveWhisperModelNameAsync(string? requestedModel)
        {
            // A non-blank request value is returned trimmed but otherwise as given, so it is not
            // wrapped in the ggml-/.bin pattern.
            var fromRequest = requestedModel?.Trim();
            if (!string.IsNullOrEmpty(fromRequest))
                return fromRequest;

            var storedModel = (await _settingsService.GetSettingAsync("whisperModel"))?.ToString();
            // Strips any existing prefix and suffix before rebuilding: "ggml-small.bin" and
            // "small" both give "ggml-small.bin", and an unset setting gives "ggml-base.bin".
            var cleaned = storedModel?
                .Replace("ggml-", "")
                .Replace(".bin", "");
            if (string.IsNullOrWhiteSpace(cleaned))
                cleaned = "base";
            return $"ggml-{cleaned}.bin";
        }

        /// <summary>
        /// Resolve the language hint to send to the model. Returns "auto" when
        /// auto-detection is enabled or no language is configured.
        /// </summary>
        private async Task<string> ResolveLanguageAsync(string? requestedLanguage)
        {
            var fromRequest = requestedLanguage?.Trim();
            if (!string.IsNullOrEmpty(fromRequest))
                return fromRequest;

            // Auto-detection is on unless the setting is explicitly false, so the stored language
            // is only consulted once it is turned off.
            var useAutoDetection = await _settingsService.GetBoolSettingAsync("autoDetectLanguage", true);
            if (useAutoDetection)
                return "auto";

            var configured = (await _settingsService.GetSettingAsync("language"))?.ToString();
            // Even with auto-detection off, a blank stored language still falls back to "auto".
            return string.IsNullOrWhiteSpace(configured) ? "auto" : configured;
        }

        /// <summary>
        /// A model name must be a bare file name without any directory part.
        /// </summary>
        private static bool IsPlainFileName(string? name)
        {
            // Accepts only a name that Path.GetFileName returns unchanged, with no slash of either
            // kind, not "." or "..", and not blank.
            return !string.IsNullOrWhiteSpace(name)
                && name != "." && name != ".."
                && name.IndexOfAny(new[] { '/', '\\' }) < 0
                && name == Path.GetFileName(name);
        }

        /// <summary>
        /// Get speech model status and information
        /// </summary>
        [HttpGet("models/status")]
        public ActionResult<object> GetModelStatus([FromQuery] string modelName = "ggml-base.bin")
        {
            // A short id is expanded: "base" gives "ggml-base.bin", and "ggml-base" (no .bin) is
            // stripped to "base" and rebuilt the same way.
            if (!modelName.StartsWith("ggml-") || !modelName.EndsWith(".bin"))
            {
                var cleanModelName = modelName.Replace("ggml-", "").Replace(".bin", "");
                modelName = $"ggml-{cleanModelName}.bin";
            }

            if (!IsPlainFileName(modelName))
            {
                return BadRequest(new { error = "Invalid model name".Translate() });
            }

            // These two lookups only read local model state; this action neither downloads nor
            // loads anything.
            var isAvailable = _speechRecognitionService.IsModelAvailable(modelName);
            var size = _speechRecognitionService.GetModelSize(modelName);

            // sizeMB uses 1024×1024 bytes per unit, so 157,286,400 bytes report as 150.0.
            return Ok(new
            {
                modelName,
                isAvailable,
                size,
                sizeMB = size / (1024.0 * 1024.0),
                supportedFormats = new[] { "webm", "wav", "mp3", "ogg" }
            });
        }

        /// <summary>
        /// Preload and cache an OpenAI Whisper model for faster transcription
        /// </summary>
        [HttpPost("models/preload")]
        public async Task<ActionResult<object>> PreloadModel([FromBody] ModelDownloadRequest request)
        {
            // A null body or null ModelName falls through to the whisperModel setting, so preload
            // warms the configured model by default.
            var modelName = await ResolveWhisperModelNameAsync(request?.ModelName);
            if (!IsPlainFileName(modelName))
            {
                return BadRequest(new { success = false, modelName });
            }

            var success = await _speechRecognitionService.PreloadModelAsync(modelName);

            return Ok(new
            {
                success,
                modelName
            });
        }

        /// <summary>
        /// Download an OpenAI Whisper model
        /// </summary>
        [HttpPost("models/download")]
        public async Task<ActionResult<object>> DownloadModel([FromBody] ModelDownloadRequest request)
        {
            try
            {
                // Only the null case gets the "ggml-base.bin" default; a given name is used
                // exactly as sent, without the ggml-/.bin expansion the status action applies.
                if (!IsPlainFileName(request.ModelName ?? "ggml-base.bin"))
                {
                    return BadRequest(new
                    {
                        success = false,
                        message = "Invalid model name".Translate()
                    });
                }

                var success = await _speechRecognitionService.EnsureModelDownloadedAsync(request.ModelName ?? "ggml-base.bin");

                // Size is looked up only after a successful download; on failure the reply carries
                // size 0 with success false and status 200.
                return Ok(new
                {
                    success,
                    modelName = request.ModelName ?? "ggml-base.bin",
                    size = success ? _speechRecognitionService.GetModelSize(request.ModelName ?? "ggml-base.bin") : 0
                });
            }
            catch (Exception ex)
            {
                // Unlike the transcribe action, the exception message itself is returned to the
                // caller.
                return StatusCode(500, new
                {
                    success = false,
                    message = ex.Message
                });
            }
        }
    }

    /// <summary>
    /// Body for the preload and download actions; a null ModelName makes preload use the
    /// whisperModel setting and download use "ggml-base.bin".
    /// </summary>
    public class ModelDownloadRequest
    {
        public string ModelName { get; set; }
    }
}
