using Agent;
using Whisper.net;
using Whisper.net.Ggml;
using NAudio.Wave;
using Microsoft.Extensions.Logging;
using Agent.Services.SpeechRecognition;

namespace Agent.Services;

/// <summary>
/// Caches one WhisperFactory per model name and hands out per-model gates. One gate serialises
/// loading and another serialises inference, so different models can load or run in parallel while
/// each model works one request at a time.
/// </summary>
public class SpeechRecognitionService
{
    private readonly ILogger<SpeechRecognitionService> _logger;
    /// <summary>
    /// The factory, gate and path maps are plain dictionaries, only touched under _lockObject.
    /// </summary>
    private readonly Dictionary<string, WhisperFactory> _modelFactories = new();
    private readonly Dictionary<string, SemaphoreSlim> _modelLoadGates = new();
    private readonly Dictionary<string, SemaphoreSlim> _modelProcessGates = new();
    private readonly Lock _lockObject = new();
    private readonly FfmpegAudioConverter _ffmpeg;
    private readonly FasterWhisperTranscriber _fasterWhisper;
    private readonly EventBroadcastService _eventBroadcast;
    private readonly Dictionary<string, string> _modelPaths;
    private readonly string _modelsDirectory;

    public SpeechRecognitionService(ILogger<SpeechRecognitionService> logger, FfmpegAudioConverter ffmpeg, FasterWhisperTranscriber fasterWhisper, EventBroadcastService eventBroadcast)
    {
        _logger = logger;
        _ffmpeg = ffmpeg;
        _fasterWhisper = fasterWhisper;
        _eventBroadcast = eventBroadcast;
        _modelPaths = new Dictionary<string, string>();

        // Simple directory approach - just use AgentWhisperRoot
        _modelsDirectory = AgentPaths.WhisperRoot;
        // Any failure here is logged and swallowed, so the service always constructs even when the
        // directory cannot be created.
        InitializeModelsDirectory();
    }

    private void InitializeModelsDirectory()
    {
        try
        {
            Extensions.CreateDirectory(_modelsDirectory);
            MigrateLegacyModels();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create Whisper models directory");
        }
    }

    private void MigrateLegacyModels()
    {
        try
        {
            // Files are moved only when no file of the same name exists in the models directory.
            // Files that clash stay behind, which keeps the legacy folder from being deleted.
            var legacyDir = Path.Combine(Path.GetTempPath(), "code", "whisper");
            if (!Directory.Exists(legacyDir)) return;

            var movedCount = 0;
            foreach (var file in Directory.GetFiles(legacyDir))
            {
                var destPath = Path.Combine(_modelsDirectory, Path.GetFileName(file));
                if (!File.Exists(destPath))
                {
                    File.Move(file, destPath);
                    movedCount++;
                }
            }

            // The folder is deleted only once it is completely empty, with no files and no
            // subfolders.
            if (Directory.GetFiles(legacyDir).Length == 0 &&
                Directory.GetDirectories(legacyDir).Length == 0)
            {
                Directory.Delete(legacyDir);
            }

            if (movedCount > 0)
            {
                _logger.LogInformation("Moved {Count} whisper model files to {Path}",
                    movedCount, _modelsDirectory);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not migrate whisper models from temp/code/whisper");
        }
    }

    /// <summary>
    /// Returns true only when a file that passes ValidateModelAsync, or a freshly downloaded one,
    /// sits under the model name. Every failure, including timeouts, is reported as false and never
    /// thrown.
    /// </summary>
    public async Task<bool> EnsureModelDownloadedAsync(string modelName = "ggml-base.bin", bool forceRedownload = false)
    {
        try
        {
            // Check if we already have this model path in memory
            string? existingPath;
            lock (_lockObject) _modelPaths.TryGetValue(modelName, out existingPath);
            if (File.Exists(existingPath) && !forceRedownload)
            {
                // Validate existing model before using it
                if (await ValidateModelAsync(existingPath))
                {
                    return true;
                }
                else
                {
                    // A cached path that fails validation is deleted and forgotten, so the on-disk
                    // check below runs next.
                    await DeleteModelFileAsync(existingPath);
                    lock (_lockObject) _modelPaths.Remove(modelName);
                }
            }


            var modelPath = Path.Combine(_modelsDirectory, modelName);

            // Check if model already exists and is valid (unless forcing redownload)
            if (File.Exists(modelPath) && !forceRedownload)
            {
                // Validate existing model before using it
                if (await ValidateModelAsync(modelPath))
                {
                    lock (_lockObject) _modelPaths[modelName] = modelPath;
                    return true;
                }
                else
                {
                    await DeleteModelFileAsync(modelPath);
                }
            }


            // Ensure directory exists
            Extensions.CreateDirectory(_modelsDirectory);
            
            // Always use unique temporary filename to prevent any conflicts
            var tempDownloadPath = Path.Combine(_modelsDirectory, $"{Path.GetFileNameWithoutExtension(modelName)}_{Guid.NewGuid()}.bin");
            
            try
            {
                // Add timeout for download
                using var downloadCts = new CancellationTokenSource(TimeSpan.FromMinutes(10));
                
                // The token is not passed here, so the 10-minute limit only covers copying the
                // stream, not opening it.
                var modelStream = await WhisperGgmlDownloader.Default.GetGgmlModelAsync(GetGgmlType(modelName));
                
                try
                {
                    using var fileWriter = File.OpenWrite(tempDownloadPath);
                    
                    // Create a task for the copy operation
                    var copyTask = modelStream.CopyToAsync(fileWriter, 8192, downloadCts.Token);
                    var monitoringToken = downloadCts.Token;
                    
                    // Monitor progress in background
                    _ = Task.Run(async () =>
                    {
                        long lastSize = 0;
                        int noProgressCount = 0;
                        const int maxNoProgress = 5; // 5 checks without progress = stuck
                        
                        while (!copyTask.IsCompleted && !monitoringToken.IsCancellationRequested)
                        {
                            // When the token fires, this throws inside a discarded task, so the
                            // exception is never observed.
                            await Task.Delay(2000, monitoringToken);
                            if (File.Exists(tempDownloadPath))
                            {
                                var currentSize = new FileInfo(tempDownloadPath).Length;
                                if (currentSize != lastSize)
                                {
                                    lastSize = currentSize;
                                    noProgressCount = 0;
                                }
                                else
                                {
                                    noProgressCount++;
                                    if (noProgressCount >= maxNoProgress)
                                    {
                                        // Stuck for too long, break from monitoring
                                        break;
                                    }
                                }
                            }
                        }
                    }, monitoringToken);
                    
                    // Wait for the copy operation
                    try
                    {
                        await copyTask;
                    }
                    catch (OperationCanceledException)
                    {
                        throw new TimeoutException("Download timed out or was cancelled for " + modelName);
                    }
                    
                    // Wait a bit to ensure download is fully complete
                    await Task.Delay(100);
                    
                    // Ensure download is complete
                    await fileWriter.FlushAsync();
                    // The writer must be closed before the size check and the move, because
                    // File.Move fails while the handle is still open.
                    fileWriter.Close(); // Explicitly close the file
                
                    // Validate the downloaded file
                    var fileInfo = new FileInfo(tempDownloadPath);
                    
                    // Expected file sizes (approximate)
                    var expectedSizes = new Dictionary<string, long>
                    {
                        ["tiny"] = 40894464,    // ~39MB
                        ["base"] = 77594624,    // ~74MB  
                        ["small"] = 255852544,  // ~244MB
                        ["medium"] = 806354944, // ~769MB
                        ["large"] = 1625292800,  // ~1.5GB
                        ["turbo"] = 848297984   // ~809MB
                    };
                    
                    // This only strips "ggml-" and ".bin", so a name such as "ggml-large-v3.bin"
                    // becomes "large-v3". That key is not in the table, so the size check is
                    // skipped for it.
                    var modelSize = modelName.Replace("ggml-", "").Replace(".bin", "");
                    if (expectedSizes.TryGetValue(modelSize, out var expectedSize))
                    {
                        // A file is rejected only if it is below both 90% and 50% of the expected
                        // size, so in practice the cutoff is 50%. For "base", expected 77594624, a
                        // file under 38797312 bytes is rejected.
                        var minAcceptableSize = expectedSize * 0.1;
                        
                        if (fileInfo.Length < expectedSize - minAcceptableSize && fileInfo.Length < expectedSize * 0.5)
                        {
                            await DeleteModelFileAsync(tempDownloadPath);
                            return false;
                        }
                    }
                    
                    // Move to final location
                    if (File.Exists(modelPath))
                    {
                        // Deleting first is required because File.Move without overwrite throws
                        // when the target already exists.
                        await DeleteModelFileAsync(modelPath);
                    }
                    File.Move(tempDownloadPath, modelPath);
                    
                    lock (_lockObject) _modelPaths[modelName] = modelPath;
                    
                    return true;
                }
                finally
                {
                    if (modelStream != null) await modelStream.DisposeAsync();
                }
            }
            catch (Exception)
            {
                if (File.Exists(tempDownloadPath))
                {
                    try
                    {
                        await DeleteModelFileAsync(tempDownloadPath);
                    }
                    catch
                    {
                        /* ignore cleanup errors */
                    }
                }
                return false;
            }
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Best-effort delete that never throws. It can take well over a minute in the worst case:
    /// three 1 s GC passes, then up to 8 attempts with backoff. When the file cannot be deleted, it
    /// falls back to moving or renaming it.
    /// </summary>
    private async Task DeleteModelFileAsync(string modelPath)
    {
        try
        {
            // The factory cache is keyed by the full model name passed in, such as
            // "ggml-base.bin", but this key has the extension stripped. For those names the lookup
            // will not match a cached factory.
            var modelName = Path.GetFileNameWithoutExtension(modelPath);

            // Dispose specific WhisperFactory for this model
            await DisposeModelFactoryAsync(modelName);

            // Extended cleanup and wait for file release (especially important for large models)
            
            for (int i = 0; i < 3; i++)
            {
                // Forcing collection and finalizers gives native handles held by already-disposed
                // factories a chance to close before the delete is tried.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                await Task.Delay(1000);
            }
            
            
            // Multiple deletion attempts with longer waits for large models
            bool deleted = false;
            int attempts = 0;
            const int maxAttempts = 8;
            
            while (attempts < maxAttempts && !deleted)
            {
                try
                {
                    if (File.Exists(modelPath))
                    {
                        // Check if file is locked before attempting deletion
                        if (IsFileLocked(modelPath))
                        {
                            attempts++;
                            
                            // Progressive backoff: 2s, 4s, 8s, then 10s max
                            var waitTime = Math.Min(2000 * Math.Pow(2, attempts - 1), 10000);
                            await Task.Delay((int)waitTime);
                            continue;
                        }
                        
                        File.Delete(modelPath);
                        deleted = true;
                    }
                    else
                    {
                        deleted = true;
                    }
                }
                catch (IOException) when (attempts < maxAttempts - 1)
                {
                    attempts++;
                    
                    // File might be locked, wait longer
                    await Task.Delay(Math.Min(1000 * attempts, 8000));
                }
                catch (UnauthorizedAccessException) when (attempts < maxAttempts - 1)
                {
                    attempts++;
                    
                    await Task.Delay(Math.Min(2000 * attempts, 10000));
                }
            }
            
            // If still locked, try alternative approaches
            if (!deleted && File.Exists(modelPath))
            {
                
                // First try: move to temp location instead of delete (bypasses locks)
                try
                {
                    // Moving the file out of the models directory frees its name for the next
                    // download even when it cannot be deleted. A move on the same volume can
                    // succeed where a delete is refused.
                    var tempPath = Path.Combine(Path.GetTempPath(), $"corrupted_whisper_{Guid.NewGuid()}.bin");
                    File.Move(modelPath, tempPath);
                    deleted = true;
                }
                catch (Exception)
                {
                    // Second try: rename with backup extension
                    try
                    {
                        var backupPath = modelPath + ".backup." + DateTime.Now.ToString("yyyyMMddHHmmss");
                        File.Move(modelPath, backupPath);
                        deleted = true;
                    }
                    catch (Exception)
                    {
                        // Leave file - better to have multiple model files than crash
                    }
                }
            }

        }
        catch (Exception)
        {
            // Don't throw - file might be locked and will be replaced later
        }
    }

    /// <summary>
    /// Opens the file with FileShare.None as a probe. Any IO or access error counts as locked,
    /// which includes missing-permission cases as well as open handles.
    /// </summary>
    private bool IsFileLocked(string filePath)
    {
        try
        {
            using var stream = File.Open(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (IOException)
        {
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
    }

    /// <summary>
    /// The file passes only if it exists, is at least 1 MiB, starts with the expected magic number
    /// and can be loaded by WhisperFactory. The full native load makes this expensive for large
    /// models.
    /// </summary>
    private async Task<bool> ValidateModelAsync(string modelPath)
    {
        try
        {
            if (!File.Exists(modelPath))
                return false;

            var fileInfo = new FileInfo(modelPath);
            if (fileInfo.Length < 1_048_576) // Less than 1MB is definitely corrupted
                return false;

            // Try to validate the file format
            using var fileStream = File.OpenRead(modelPath);
            using var reader = new BinaryReader(fileStream);
            
            var header = reader.ReadBytes(4);
            if (header.Length < 4)
                return false;

            // BitConverter uses machine byte order, so this comparison assumes a little-endian
            // host.
            var magic = BitConverter.ToUInt32(header, 0);
            
            // Check for whisper.cpp's "ggml" signature, the header its model loader requires
            if (magic != 0x67676d6c)
            {
                return false;
            }

            // Try to actually load it with WhisperFactory to validate it works
            fileStream.Position = 0;
            try
            {
                await Task.Run(() =>
                {
                    using var testFactory = WhisperFactory.FromPath(modelPath);
                });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Matching is by substring and in this order, so "turbo" is tested before "large".
    /// </summary>
    private GgmlType GetGgmlType(string modelName)
    {
        var name = modelName.ToLower();
        
        if (name.Contains("tiny")) return GgmlType.Tiny;
        if (name.Contains("base")) return GgmlType.Base;
        if (name.Contains("small")) return GgmlType.Small;
        if (name.Contains("medium")) return GgmlType.Medium;
        if (name.Contains("turbo")) return GgmlType.LargeV3Turbo;
        if (name.Contains("large")) return GgmlType.LargeV3;
        
        return GgmlType.Base; // Default fallback
    }

    private SemaphoreSlim GetModelGate(Dictionary<string, SemaphoreSlim> gates, string modelName)
    {
        lock (_lockObject)
        {
            if (!gates.TryGetValue(modelName, out var gate))
            {
                gate = new SemaphoreSlim(1, 1);
                gates[modelName] = gate;
            }

            return gate;
        }
    }

    /// <summary>
    /// Returns the cached factory or loads one under the per-model load gate. The double check
    /// after acquiring the gate stops callers that queued up from each loading the model again.
    /// Returns null on any failure.
    /// </summary>
    private async Task<WhisperFactory?> GetWhisperFactoryAsync(string modelName = "ggml-base.bin")
    {
        // Fast path: factory already cached.
        lock (_lockObject)
        {
            if (_modelFactories.TryGetValue(modelName, out var cached))
            {
                return cached;
            }
        }

        // Slow path: about to download and/or load the model. Surface this so the UI can disable the
        // whisper toggle and show a progress hint instead of appearing broken.
        await _eventBroadcast.BroadcastModelLoadingAsync(true);
        var loadGate = GetModelGate(_modelLoadGates, modelName);
        await loadGate.WaitAsync();
        try
        {
            // Double-check under lock - another caller may have loaded it while we waited.
            lock (_lockObject)
            {
                if (_modelFactories.TryGetValue(modelName, out var cached))
                {
                    return cached;
                }
            }

            // Ensure model is downloaded first
            var modelReady = await EnsureModelDownloadedAsync(modelName);
            if (!modelReady)
            {
                return null;
            }

            string? modelPath;
            lock (_lockObject) _modelPaths.TryGetValue(modelName, out modelPath);
            if (modelPath == null)
            {
                modelPath = Path.Combine(_modelsDirectory, modelName);
                if (!File.Exists(modelPath))
                {
                    return null;
                }
            }

            // Create factory with enhanced validation and retry logic
            WhisperFactory factory;
            var attempts = 0;
            const int maxAttempts = 2;
            
            // On a WhisperModelLoadException the file is deleted and downloaded again once. A
            // second failure gives up. Any other exception returns null straight away, with no
            // retry.
            while (true)
            {
                try
                {
                    factory = WhisperFactory.FromPath(modelPath);
                    
                    // Test factory by creating a processor (validates the model works)
                    using var testProcessor = factory!.CreateBuilder()
                        .WithLanguage("auto")
                        .Build();
                    break; // Success - exit the retry loop
                }
                catch (WhisperModelLoadException) // Model loading specific exception
                {
                    attempts++;
                    
                    
                    if (attempts >= maxAttempts)
                    {
                        _logger.LogError($"Failed to create Whisper factory after {maxAttempts} attempts for model: {modelPath}");
                        return null;
                    }
                    
                    // Clean up corrupted model and factory
                    await DisposeModelFactoryAsync(modelName);
                    
                    // Delete the corrupted model file permanently
                    if (File.Exists(modelPath))
                    {
                        await DeleteModelFileAsync(modelPath);
                    }
                    
                    lock (_lockObject) _modelPaths.Remove(modelName);
                    
                    // Try to re-download the model
                    var redownloadSuccess = await EnsureModelDownloadedAsync(modelName, forceRedownload: true);
                    if (!redownloadSuccess)
                    {
                        return null;
                    }
                    
                    // Update model path after re-download
                    lock (_lockObject) _modelPaths.TryGetValue(modelName, out modelPath);
                    if (modelPath == null)
                    {
                        modelPath = Path.Combine(_modelsDirectory, modelName);
                    }
                }
                catch (Exception)
                {
                    return null;
                }
            }

            // Store factory for reuse
            lock (_lockObject)
            {
                // Double-check if factory was created by another thread
                if (!_modelFactories.TryAdd(modelName, factory))
                {
                    // Another thread created it first, dispose ours and use theirs
                    factory.Dispose();
                }

                // Returns the cached instance, so a caller always gets the same factory object as
                // every other caller for that model.
                return _modelFactories[modelName];
            }
        }
        finally
        {
            loadGate.Release();
            await _eventBroadcast.BroadcastModelLoadingAsync(false);
        }
    }

    /// <summary>
    /// Removal happens only when Dispose succeeds. If Dispose throws, the failed factory stays in
    /// the cache.
    /// </summary>
    private async Task DisposeModelFactoryAsync(string modelName)
    {
        lock (_lockObject)
        {
            if (_modelFactories.TryGetValue(modelName, out var factory))
            {
                try
                {
                    factory.Dispose();
                    _modelFactories.Remove(modelName);
                }
                catch (Exception)
                {
                }
            }
        }
        
        // Small delay to allow file handles to be released
        await Task.Delay(100);
    }

    public async Task<bool> PreloadModelAsync(string modelName = "ggml-base.bin")
    {
        try
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            // Try faster-whisper first if it's ready
            if (await _fasterWhisper.EnsureReadyAsync(modelName))
            {
                stopwatch.Stop();
                _logger.LogInformation("faster-whisper {ModelName} preload took {ElapsedMs} ms", modelName, stopwatch.ElapsedMilliseconds);
                return true;
            }

            // Fall back to whisper.net
            if (!await EnsureModelDownloadedAsync(modelName))
            {
                return false;
            }

            var factory = await GetWhisperFactoryAsync(modelName);
            stopwatch.Stop();

            _logger.LogInformation("Whisper model {ModelName} preload took {ElapsedMs} ms", modelName, stopwatch.ElapsedMilliseconds);
            
            return factory != null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to preload speech model {ModelName}", modelName);
            return false;
        }
    }

    /// <summary>
    /// The stream must be seekable because Position is reset first. Returns null on any failure,
    /// and returns an empty string when recognition produces no text.
    /// </summary>
    public async Task<string?> TranscribeAudioAsync(Stream audioStream, string modelName, string language)
    {
        try
        {
            // Reset stream position to beginning
            audioStream.Position = 0;
            
            // Resample the WAV input to 16kHz
            var resampledStream = await ResampleTo16kHzAsync(audioStream);
            if (resampledStream == null)
            {
                return null;
            }

            try
            {
                // Try faster-whisper first if available
                var fasterWhisperResult = await TryTranscribeWithFasterWhisperAsync(resampledStream, modelName, language);
                // An empty string from faster-whisper is a valid result and does not trigger the
                // whisper.net fallback; only null does.
                if (fasterWhisperResult != null) return fasterWhisperResult;

                // Fall back to whisper.net
                var factory = await GetWhisperFactoryAsync(modelName);
                if (factory == null)
                {
                    return null;
                }

                // 'auto' = no language hint in whisper.cpp
                var languageTag = string.IsNullOrWhiteSpace(language) ? "auto" : language;

                // Create processor per request
                using var processor = factory.CreateBuilder()
                    .WithLanguage(languageTag)
                    .Build();

                // WhisperFactory + WhisperProcessor are not re-entrant - concurrent ProcessAsync calls
                // corrupt the shared whisper context and crash the native library with
                // STATUS_STACK_BUFFER_OVERRUN. Serialize inference per model.
                var processGate = GetModelGate(_modelProcessGates, modelName);
                await processGate.WaitAsync();
                try
                {
                    var transcription = new List<string>();

                    await foreach (var result in processor.ProcessAsync(resampledStream))
                    {
                        if (!string.IsNullOrWhiteSpace(result.Text))
                        {
                            transcription.Add(result.Text);
                        }
                    }

                    return string.Join(" ", transcription).Trim();
                }
                finally
                {
                    processGate.Release();
                }
            }
            finally
            {
                await resampledStream.DisposeAsync();
            }

        }
        catch (Exception)
        {
            return null;
        }
    }

    private async Task<string?> TryTranscribeWithFasterWhisperAsync(Stream wavStream, string modelName, string language)
    {
        try
        {
            if (!await _fasterWhisper.EnsureReadyAsync(modelName)) return null;

            using var ms = new MemoryStream();
            await wavStream.CopyToAsync(ms);
            // Rewinding keeps the stream usable by the whisper.net fallback if faster-whisper
            // fails or returns null.
            wavStream.Position = 0;
            return await _fasterWhisper.TranscribeAsync(ms.ToArray(), modelName, language);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "faster-whisper transcription failed, falling back to whisper.net");
            return null;
        }
    }

    public async Task<Stream?> ConvertWebMToWavStreamAsync(Stream webmStream)
    {
        try
        {
            // Prefer redistributable FFmpeg when available.
            var ffmpegAvailable = await _ffmpeg.EnsureAvailableAsync();
            if (ffmpegAvailable)
            {
                return await _ffmpeg.ConvertToWav16kAsync(webmStream);
            }

            // Create temporary files for the conversion process
            var tempWebMPath = Path.GetTempFileName();
            var tempWavPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.wav");
            
            try
            {
                // Save WebM data to temp file
                await using (var fileStream = File.Create(tempWebMPath))
                {
                    await webmStream.CopyToAsync(fileStream);
                }
                
                // Convert WebM to WAV using MediaFoundationReader (Windows-only)
                using var reader = new MediaFoundationReader(tempWebMPath);
                WaveFileWriter.CreateWaveFile(tempWavPath, reader);
                
                // Return the converted WAV in memory, so the temp files can go
                return new MemoryStream(await File.ReadAllBytesAsync(tempWavPath));
            }
            finally
            {
                // Clean up temp files; the reader is closed by now
                if (File.Exists(tempWebMPath)) File.Delete(tempWebMPath);
                if (File.Exists(tempWavPath)) File.Delete(tempWavPath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to convert WebM to WAV stream");
            return null;
        }
    }

    /// <summary>
    /// This only checks that the file exists. It does not validate it and ignores the in-memory
    /// path cache.
    /// </summary>
    public bool IsModelAvailable(string modelName = "ggml-base.bin")
    {
        var modelPath = Path.Combine(_modelsDirectory, modelName);
        return File.Exists(modelPath);
    }

    public long GetModelSize(string modelName = "ggml-base.bin")
    {
        var modelPath = Path.Combine(_modelsDirectory, modelName);
        if (!File.Exists(modelPath))
            return 0;

        return new FileInfo(modelPath).Length;
    }

    /// <summary>
    /// Returns a readable WAV stream at 16 kHz, or null if the input cannot be parsed as WAV. Input
    /// that is already 16 kHz is returned as-is, whatever its bit depth or channel count.
    /// </summary>
    private async Task<Stream?> ResampleTo16kHzAsync(Stream audioStream)
    {
        try
        {
            var tempInputPath = Path.GetTempFileName();
            var tempOutputPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.wav");
            
            try
            {
                await using var fileInput = File.Create(tempInputPath);
                await audioStream.CopyToAsync(fileInput);
                await fileInput.FlushAsync();
                fileInput.Close();
                
                // Read the original audio to detect format and convert if needed
                using var reader = new WaveFileReader(tempInputPath);
                
                // If already 16kHz PCM, return directly
                if (reader.WaveFormat.SampleRate == 16000)
                {
                    // The reader still holds tempInputPath open here. Reading it depends on the
                    // reader's file share mode allowing a second reader.
                    return new MemoryStream(await File.ReadAllBytesAsync(tempInputPath));
                }

                // If ffmpeg is available (bundled or on PATH), prefer its higher-quality resampler.
                if (_ffmpeg.TryGetInstalledPath() != null)
                {
                    // This is checked only after the input has already been parsed as WAV, so
                    // ffmpeg is used here for resampling, not for format detection.
                    return await _ffmpeg.ConvertFileToWav16kAsync(tempInputPath);
                }
                
                // Use NAudio's resampler as fallback for 16kHz conversion
                var targetFormat = new WaveFormat(16000, reader.WaveFormat.Channels);
                using var resampler = new MediaFoundationResampler(reader, targetFormat);
                
                // Write resampled audio to output file
                WaveFileWriter.CreateWaveFile(tempOutputPath, resampler);
                
                // Return the converted audio in memory, so the temp files can go
                return new MemoryStream(await File.ReadAllBytesAsync(tempOutputPath));
            }
            finally
            {
                // Clean up temp files; the reader is closed by now
                if (File.Exists(tempInputPath)) File.Delete(tempInputPath);
                if (File.Exists(tempOutputPath)) File.Delete(tempOutputPath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to resample audio to 16kHz");
            return null;
        }
    }

    /// <summary>
    /// This only releases cached factories. Gates and temp files are left alone, and the class does
    /// not declare IDisposable, so nothing calls this automatically.
    /// </summary>
    public void Dispose()
    {
        // Clean up WhisperFactory instances
        lock (_lockObject)
        {
            foreach (var factory in _modelFactories.Values)
            {
                try
                {
                    factory?.Dispose();
                }
                catch (Exception)
                {
                }
            }
            _modelFactories.Clear();
        }
    }
}
