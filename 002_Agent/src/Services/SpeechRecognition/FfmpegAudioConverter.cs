/*
 * Makes ffmpeg available on demand and uses it to convert audio into 16 kHz mono 16-bit PCM WAV.
 * TryGetInstalledPath finds and caches the binary; EnsureAvailableAsync installs it through
 * apt-get under a gate with a cooldown after failures, and TryGetInstalledPath must succeed before
 * any conversion runs. ConvertToWav16kAsync spools a stream into a temp file and passes it to
 * ConvertFileToWav16kAsync, which always deletes its input file and returns the output as a stream
 * that deletes its file when closed. RunProcessAsync runs every command with a timeout and
 * collects both output streams for error messages.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using Agent.Services.AgentBackends;
using Microsoft.Extensions.Logging;

namespace Agent.Services.SpeechRecognition;

public class FfmpegAudioConverter
{
    private const string FfmpegBinary = "ffmpeg";
    private static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan ConvertTimeout = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan FailureRetryCooldown = TimeSpan.FromMinutes(10);

    private readonly ILogger<FfmpegAudioConverter> _logger;
    private readonly EventBroadcastService _eventBroadcast;
    /// <summary>
    /// Cached only once a path is found; misses are not cached, so an install made later is still
    /// picked up.
    /// </summary>
    private string? _ffmpegPath;
    /// <summary>
    /// Default MinValue makes the first cooldown check pass.
    /// </summary>
    private DateTime _lastFailedAttemptUtc;
    private readonly SemaphoreSlim _installGate = new(1, 1);

    public FfmpegAudioConverter(
        EventBroadcastService eventBroadcast,
        ILogger<FfmpegAudioConverter> logger)
    {
        _eventBroadcast = eventBroadcast;
        _logger = logger;
    }

    /// <summary>
    /// Locates an already installed ffmpeg through the backend binary locator.
    /// </summary>
    public string? TryGetInstalledPath()
    {
        // Once found, the path is never looked up again, even if the binary is later removed.
        if (_ffmpegPath != null) return _ffmpegPath;

        var executable = BackendBinaryLocator.OsExecutableName(FfmpegBinary);
        BackendBinaryLocator.TryFind(null, executable, out var found);
        if (found != null) _ffmpegPath = found;
        return found;
    }

    /// <summary>
    /// Installs ffmpeg the first time it is actually needed instead of carrying it
    /// in the image. Returns true when ffmpeg is available afterwards.
    /// </summary>
    public async Task<bool> EnsureAvailableAsync()
    {
        // Checked before the gate so the common case takes no lock; the check is repeated inside
        // because another caller may have just finished installing.
        if (TryGetInstalledPath() != null) return true;
        if (OperatingSystem.IsWindows()) return false;

        await _installGate.WaitAsync();
        try
        {
            if (TryGetInstalledPath() != null) return true;
            // After a failed install, every call within ten minutes returns false without running
            // apt-get again.
            if (DateTime.UtcNow - _lastFailedAttemptUtc < FailureRetryCooldown) return false;

            var installed = await InstallAsync();
            if (!installed)
            {
                _lastFailedAttemptUtc = DateTime.UtcNow;
                return false;
            }
            // Even a successful install counts only if the locator then finds the binary.
            return TryGetInstalledPath() != null;
        }
        finally
        {
            _installGate.Release();
        }
    }

    private async Task<bool> InstallAsync()
    {
        _logger.LogInformation("ffmpeg not found, installing it on demand via apt-get");
        await _eventBroadcast.BroadcastFfmpegInstallingAsync(true);
        try
        {
            var (updated, _) = await RunProcessAsync(
                AptCommand(), ["update"], InstallTimeout, "apt-get update");
            // A failed package list update is tolerated because the install may still succeed from
            // the existing lists.
            if (!updated)
                _logger.LogWarning("apt-get update failed, trying the ffmpeg install anyway");

            var (installed, installError) = await RunProcessAsync(
                AptCommand(), ["install", "-y", "--no-install-recommends", FfmpegBinary],
                InstallTimeout, "apt-get install");
            if (installed && TryGetInstalledPath() != null)
            {
                _logger.LogInformation("ffmpeg installed on demand at {Path}", _ffmpegPath);
                return true;
            }

            _logger.LogError("On-demand ffmpeg install failed: {Error}", installError);
            return false;
        }
        finally
        {
            await _eventBroadcast.BroadcastFfmpegInstallingAsync(false);
        }
    }

    /// <summary>
    /// Root runs apt-get directly; other users go through sudo -n, which fails at once instead of
    /// waiting for a password prompt that nobody can answer.
    /// </summary>
    private static (string file, string[] args) AptCommand()
    {
        var system = Environment.UserName == "root";
        return system ? ("apt-get", Array.Empty<string>()) : ("sudo", new[] { "-n", "apt-get" });
    }

    public async Task<Stream?> ConvertToWav16kAsync(Stream audio)
    {
        // GetTempFileName creates an empty file, which is then overwritten with the whole input
        // stream.
        var tempInputPath = Path.GetTempFileName();
        try
        {
            await using (var inputStream = File.Create(tempInputPath))
            {
                await audio.CopyToAsync(inputStream);
            }

            // Ownership of the temp input passes to ConvertFileToWav16kAsync, which deletes it in
            // every case; the catch below only deletes it when the copy itself failed.
            return await ConvertFileToWav16kAsync(tempInputPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to convert audio stream to WAV with ffmpeg");
            TryDelete(tempInputPath);
            return null;
        }
    }

    /// <summary>
    /// Deletes inputPath on every path, including when ffmpeg is missing, so callers must not reuse
    /// the file afterwards.
    /// </summary>
    public async Task<Stream?> ConvertFileToWav16kAsync(string inputPath)
    {
        var ffmpegPath = TryGetInstalledPath();
        if (ffmpegPath == null)
        {
            TryDelete(inputPath);
            return null;
        }

        var tempOutputPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.wav");

        try
        {
            // -nostdin stops ffmpeg from reading this process's stdin, -y overwrites the output
            // path, -vn drops any video stream, and the rest resamples to 16000 Hz, mixes down to
            // one channel and writes signed 16-bit little-endian PCM.
            var args = new[]
            {
                "-nostdin",
                "-hide_banner",
                "-loglevel", "error",
                "-y",
                "-i", inputPath,
                "-vn",
                "-ar", "16000",
                "-ac", "1",
                "-c:a", "pcm_s16le",
                tempOutputPath
            };

            var (ok, error) = await RunProcessAsync(
                (ffmpegPath, Array.Empty<string>()), args, ConvertTimeout, FfmpegBinary);
            // DeleteOnClose removes the WAV once the caller disposes the stream, so the caller
            // owns cleanup by disposing it.
            if (ok)
                return new FileStream(tempOutputPath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose);

            _logger.LogError("ffmpeg audio conversion failed: {Error}", error);
            TryDelete(tempOutputPath);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to convert audio file to WAV with ffmpeg");
            TryDelete(tempOutputPath);
            return null;
        }
        finally
        {
            TryDelete(inputPath);
        }
    }

    private async Task<(bool Ok, string? Error)> RunProcessAsync(
        (string file, string[] prefixArgs) command, string[] args,
        TimeSpan timeout, string label)
    {
        var output = new StringBuilder();
        try
        {
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = command.file,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            // Prefix arguments come first, so the sudo case runs "sudo -n apt-get update".
            foreach (var arg in command.prefixArgs.Concat(args))
                process.StartInfo.ArgumentList.Add(arg);

            // Both streams are read through events into one buffer, so neither pipe can fill and
            // stall the child while it runs.
            process.OutputDataReceived += (_, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data)) output.AppendLine(e.Data);
            };
            process.ErrorDataReceived += (_, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data)) output.AppendLine(e.Data);
            };

            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            using var cts = new CancellationTokenSource(timeout);
            try
            {
                await process.WaitForExitAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                KillProcess(process);
                // After a timeout the process tree is killed and given up to five seconds to exit
                // before returning.
                return (false, $"{label} timed out after {timeout.TotalMinutes:0} minutes");
            }

            return process.ExitCode == 0
                ? (true, null)
                : (false, $"{label} exited with code {process.ExitCode}: {Tail(output)}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to run {File} {Args}", command.file, string.Join(' ', args));
            return (false, ex.Message);
        }
    }

    private static void KillProcess(Process process)
    {
        try
        {
            process.Kill(true);
            process.WaitForExit(5000);
        }
        catch
        {
            // Already gone, or process management is restricted.
        }
    }

    private static string Tail(StringBuilder output)
    {
        var text = output.ToString().TrimEnd();
        // Keeps the last 1500 characters, so 2000 characters of output become "..." followed by
        // the final 1500.
        return text.Length > 1500 ? "..." + text[^1500..] : text;
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // Temp files are best-effort cleanup.
        }
    }
}
