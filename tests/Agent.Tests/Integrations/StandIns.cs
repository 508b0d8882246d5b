using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using Agent.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Agent.Tests.Integrations;

/// <summary>
/// The loopback stand-ins (stubs/) for the integrations' outside hosts, one process each for the
/// test run. The Yandex Disk one starts with the test module, before the server fixture, since the
/// disk monitor reads its settings when the server starts.
/// </summary>
internal static class StandIns
{
    public const string DiskToken = "disk-token";
    public const string ModelName = "integrations-stub";

    public static readonly string Stubs = FindStubs();
    public static string DiskRoot { get; private set; } = "";
    public static string DiskFolder => Path.Combine(DiskRoot, "app", "Yandex.Disk");

    private static readonly Lazy<string> ModelServer = new(() => Start("ModelServer/model_server.py"));
    private static readonly Lazy<string> SpeechServer = new(() => Start("SpeechApi/speech_api.py"));
    public static string ModelServerUrl => ModelServer.Value;
    public static string SpeechApiUrl => SpeechServer.Value;

    [ModuleInitializer]
    internal static void StartDisk()
    {
        DiskRoot = Directory.CreateTempSubdirectory("yandex-disk-").FullName;
        var url = Start("YandexDisk/yandex_disk.py", "--root", DiskRoot, "--token", DiskToken);
        Environment.SetEnvironmentVariable("AGENT_YANDEX_DISK_TOKEN", DiskToken);
        Environment.SetEnvironmentVariable("AGENT_YANDEX_DISK_API_URL", url + "/v1/disk");
        Environment.SetEnvironmentVariable("AGENT_YANDEX_DISK_POLL_INTERVAL", "1");
    }

    /// <summary>Starts a stand-in script on a free port and returns its base URL.</summary>
    private static string Start(string script, params string[] args)
    {
        var info = new ProcessStartInfo("python3") { RedirectStandardOutput = true, UseShellExecute = false };
        info.ArgumentList.Add(Path.Combine(Stubs, script));
        info.ArgumentList.Add("--port");
        info.ArgumentList.Add("0");
        foreach (var arg in args) info.ArgumentList.Add(arg);
        var process = Process.Start(info)!;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { process.Kill(); } catch { } };
        var line = process.StandardOutput.ReadLine() ?? throw new InvalidOperationException(script + " did not start");
        return line["listening ".Length..];
    }

    /// <summary>
    /// A model whose claude-code turns go through the proxy to the model stand-in, made the
    /// selected one, with the claude stand-in first on PATH.
    /// </summary>
    public static async Task UseStubModelAsync(ServerFixture server, HttpClient client, string proxyType = "anthropic")
    {
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        var claude = Path.Combine(Stubs, "claude");
        if (!path.StartsWith(claude + Path.PathSeparator))
            Environment.SetEnvironmentVariable("PATH", claude + Path.PathSeparator + path);
        (await client.PostAsJsonAsync("/api/models/" + ModelName, new
        {
            variables = new[]
            {
                "AGENT_BACKEND=claude-code", "ANTHROPIC_BASE_URL=" + ModelServerUrl, "ANTHROPIC_API_KEY=model-key",
                "AGENT_PROXY_TYPE=" + proxyType
            }
        })).EnsureSuccessStatusCode();
        await server.Factory.Services.GetRequiredService<SettingsService>().SetSettingAsync("selectedModel", ModelName);
    }

    /// <summary>Polls until the condition holds, failing after the timeout.</summary>
    public static async Task<T> WaitForAsync<T>(Func<Task<T?>> probe, int seconds = 30, string what = "the condition")
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var value = await probe();
            if (value is not null and not false) return value;
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Timed out waiting for " + what);
            await Task.Delay(250);
        }
    }

    /// <summary>A spoken WAV made with espeak-ng, and its length in seconds read from its header.</summary>
    public static (byte[] Wav, double Seconds) Speak(string text)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("speech-").FullName, "speech.wav");
        using (var espeak = Process.Start("espeak-ng", new[] { "-w", path, text })!) espeak.WaitForExit();
        var wav = File.ReadAllBytes(path);
        var byteRate = BitConverter.ToInt32(wav, 28);
        var dataSize = BitConverter.ToInt32(wav, 40);
        return (wav, (double)dataSize / byteRate);
    }

    private static string FindStubs()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var stubs = Path.Combine(dir.FullName, "stubs");
            if (Directory.Exists(Path.Combine(stubs, "YandexDisk"))) return stubs;
        }
        throw new DirectoryNotFoundException("stubs/ not found above " + AppContext.BaseDirectory);
    }
}
