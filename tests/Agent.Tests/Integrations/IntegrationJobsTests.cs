/*
 * Runs the integration jobs through the server against stub services. A text file dropped in the
 * watched disk folder turns into a chat whose transcript comes back, a claude-code turn is logged
 * and counted by the LLM proxy, and speech is recognised both one-shot over HTTP and streamed over
 * the hub. The speech tests switch the engine through SettingsService before posting audio. The
 * streaming test turns a spoken WAV into raw PCM with ffmpeg and sends it in chunks.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Agent.Services;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Agent.Tests.Integrations;

/// <summary>
/// The integrations' jobs through the running server: Yandex Disk remote control, one-shot and
/// streamed speech recognition, and the LLM proxy that claude-code turns go through.
/// </summary>
[Collection("server")]
public class IntegrationJobsTests(ServerFixture server)
{
    [Fact]
    public async Task A_txt_dropped_on_the_disk_becomes_a_chat_whose_transcript_comes_back()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        await StandIns.UseStubModelAsync(server, client);
        await YandexDiskQueueTests.SettleAsync();

        File.WriteAllText(Path.Combine(StandIns.DiskFolder, "disk-job.txt"), "Describe the disk job\nin two lines\n");

        // The chat folder is identified by the copy of the dropped file inside it. The folder's
        // name is the chat id, which is parsed further down.
        var folder = await StandIns.WaitForAsync(() => Task.FromResult(YandexDiskQueueTests.ChatFolders()
            .FirstOrDefault(f => File.Exists(Path.Combine(f, "disk-job.txt")))), what: "the chat folder");
        var transcript = await StandIns.WaitForAsync(() => Task.FromResult(YandexDiskQueueTests.Transcript(folder, "disk-job.md")),
            what: "the transcript");
        Assert.Contains("You asked: \"Describe the disk job", transcript);
        // Once the job has picked the file up, it must be gone from the disk folder.
        Assert.False(File.Exists(Path.Combine(StandIns.DiskFolder, "disk-job.txt")));

        var chat = await client.GetFromJsonAsync<JsonElement>("/api/chat/" + int.Parse(Path.GetFileName(folder)));
        // The chat's title is the first line of the dropped file.
        Assert.Equal("Describe the disk job", chat.GetProperty("title").GetString());
        Assert.Equal(StandIns.ModelName, chat.GetProperty("model").GetString());
    }

    [Fact]
    public async Task A_claude_code_turn_goes_through_the_proxy_into_its_logs_and_stats()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        await StandIns.UseStubModelAsync(server, client);
        var status = await client.GetFromJsonAsync<JsonElement>("/api/proxy/status");
        Assert.True(status.GetProperty("enabled").GetBoolean());

        // The remote API starts the turn; it is on only while an API key is configured.
        var apiKey = Environment.GetEnvironmentVariable("AGENT_API_KEY");
        // The key's hash is in AGENT_API_KEY only while the chat is created. The previous value is
        // put back in finally, so other tests see the variable as it was.
        Environment.SetEnvironmentVariable("AGENT_API_KEY", ServerFixture.Sha256("remote-key"));
        int chatId;
        try
        {
            using var remote = server.Factory.CreateClient();
            remote.DefaultRequestHeaders.Add("X-API-Key", "remote-key");
            var created = await remote.PostAsJsonAsync("/api/remote/chats", new { title = "Proxy turn", model = StandIns.ModelName, prompt = "Count these four words" });
            chatId = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("chatId").GetInt32();
        }
        finally
        {
            Environment.SetEnvironmentVariable("AGENT_API_KEY", apiKey);
        }

        var log = (await StandIns.WaitForAsync(async () =>
        {
            var logs = await client.GetFromJsonAsync<JsonElement>("/api/proxy/logs?chatId=" + chatId);
            // Returning null keeps WaitForAsync polling until the proxy has logged a request for
            // this chat; the first entry is then used.
            return logs.GetArrayLength() > 0 ? (JsonElement?)logs[0] : null;
        }, what: "the proxy log")).Value;
        Assert.Equal("anthropic", log.GetProperty("providerType").GetString());
        Assert.Equal(200, log.GetProperty("statusCode").GetInt32());
        Assert.True(log.GetProperty("isStreaming").GetBoolean());
        // Both token counts must be positive, which shows that usage was read from the streamed
        // response.
        Assert.True(log.GetProperty("promptTokens").GetInt32() > 0 && log.GetProperty("completionTokens").GetInt32() > 0);

        var detail = await client.GetFromJsonAsync<JsonElement>("/api/proxy/logs/" + log.GetProperty("requestId").GetString());
        Assert.Contains("Count these four words", detail.GetProperty("requestBody").GetString());
        // The conversion log must name the stub model server's messages endpoint, showing where
        // the proxy sent the request.
        Assert.Contains(StandIns.ModelServerUrl + "/v1/messages", detail.GetProperty("conversionLog").GetString());
        Assert.Contains("event: message_stop", detail.GetProperty("responseBody").GetString());

        var chats = await client.GetFromJsonAsync<JsonElement>("/api/proxy/chats");
        var stats = chats.EnumerateArray().Single(c => c.GetProperty("chatId").GetInt32() == chatId);
        // Exactly one proxied request is counted for the chat, so its prompt-token total must
        // equal that single log's count.
        Assert.Equal(1, stats.GetProperty("requestCount").GetInt32());
        Assert.Equal(log.GetProperty("promptTokens").GetInt32(), stats.GetProperty("totalPromptTokens").GetInt32());
    }

    /// <summary>
    /// Each case gives the engine name, the path appended to the speech service URL, and the model
    /// the result must report. The custom engine reports an empty model.
    /// </summary>
    [Theory]
    [InlineData("custom", "/v1", "")]
    [InlineData("deepgram", "/v1/listen", "nova-3")]
    [InlineData("elevenlabs", "/v1/speech-to-text", "scribe_v1")]
    public async Task A_spoken_wav_transcribes_through_each_external_engine(string provider, string path, string model)
    {
        using var client = await server.CreateAuthorizedClientAsync();
        await UseSpeechEngineAsync(provider, StandIns.SpeechApiUrl + path, "speech-key");
        // Speak returns a WAV and its length in seconds. The expected text uses that length with
        // two decimals in invariant culture, so 2.5 gives "2 utterances in 2.50 seconds".
        var (wav, seconds) = StandIns.Speak("Open the settings page. Then save the file.");

        var result = await TranscribeAsync(client, wav);

        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
        Assert.StartsWith("2 utterances in " + seconds.ToString("0.00", CultureInfo.InvariantCulture) + " seconds",
            result.GetProperty("text").GetString());
        Assert.Equal(model, result.GetProperty("modelUsed").GetString());
    }

    [Fact]
    public async Task An_engine_failure_comes_back_as_an_unsuccessful_result_not_an_error_status()
    {
        using var client = await server.CreateAuthorizedClientAsync();
        var (wav, _) = StandIns.Speak("Hello");

        await UseSpeechEngineAsync("custom", StandIns.SpeechApiUrl + "/v1", "");
        // TranscribeAsync requires a success status, so an engine failure must still come back as
        // HTTP 200 with success false. An empty key produces the missing-key message.
        var missingKey = await TranscribeAsync(client, wav);
        Assert.False(missingKey.GetProperty("success").GetBoolean());
        Assert.Contains("API key is not configured", missingKey.GetProperty("errorMessage").GetString());

        await UseSpeechEngineAsync("custom", StandIns.SpeechApiUrl + "/v1", "speech-key");
        // Bytes that are not audio make the upstream service answer 400, and that status is
        // reported inside errorMessage.
        var upstream = await TranscribeAsync(client, "not audio"u8.ToArray());
        Assert.False(upstream.GetProperty("success").GetBoolean());
        Assert.Contains("(HTTP 400)", upstream.GetProperty("errorMessage").GetString());
    }

    [Fact]
    public async Task Speech_streamed_over_the_hub_comes_back_as_final_text()
    {
        // The install script must exit with 0 before any streaming starts.
        using (var install = Process.Start("sh", Path.Combine(StandIns.Stubs, "FasterWhisper", "install.sh")))
        {
            await install.WaitForExitAsync();
            Assert.Equal(0, install.ExitCode);
        }
        var pcm = ToPcm16k(StandIns.Speak("One two three. Four five six.").Wav);

        var connection = await server.ConnectHubAsync();
        var finalText = "";
        var done = new TaskCompletionSource();
        connection.On<JsonElement>("speechStreamResult", result =>
        {
            // finalDelta pieces are appended in the order they arrive, and the isFinal event
            // completes the wait below.
            finalText += result.GetProperty("finalDelta").GetString();
            if (result.GetProperty("isFinal").GetBoolean()) done.TrySetResult();
        });

        var streamId = await connection.InvokeAsync<string?>("StartSpeechStream", "en", "ggml-base.bin");
        Assert.NotNull(streamId);
        // Sends 16000-byte chunks, each half a second of 16 kHz 16-bit mono audio, with 100 ms
        // between them. The last chunk holds whatever is left, so 40000 bytes go as 16000, 16000
        // and 8000.
        for (var offset = 0; offset < pcm.Length; offset += 16000)
        {
            await connection.InvokeAsync("AppendSpeechChunk", streamId, pcm[offset..Math.Min(pcm.Length, offset + 16000)]);
            await Task.Delay(100);
        }
        await connection.InvokeAsync("StopSpeechStream", streamId);

        // WhenAny with a 30 s delay bounds the wait, and the assertion fails if the final result
        // has not arrived by then.
        Assert.Same(done.Task, await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromSeconds(30))));
        // The final text must consist of exactly two "utterance of N.NN seconds" phrases.
        Assert.Matches(@"^(utterance of \d\.\d\d seconds ?){2}$", finalText.Trim());
        await connection.DisposeAsync();
    }

    /// <summary>
    /// Writes the three speech settings straight through SettingsService, so the next transcribe
    /// call uses them.
    /// </summary>
    private async Task UseSpeechEngineAsync(string provider, string endpoint, string key)
    {
        var settings = server.Factory.Services.GetRequiredService<SettingsService>();
        await settings.SetSettingAsync("speechRecognitionProvider", provider);
        await settings.SetSettingAsync("speechApiEndpoint", endpoint);
        await settings.SetSettingAsync("speechApiKey", key);
    }

    private static async Task<JsonElement> TranscribeAsync(HttpClient client, byte[] wav)
    {
        using var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(wav);
        file.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        // AudioFile is the form field name under which the transcribe route receives the upload.
        form.Add(file, "AudioFile", "speech.wav");
        var response = await client.PostAsync("/api/SpeechRecognition/transcribe", form);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>16 kHz mono 16-bit PCM, what the front end streams, made from a WAV with ffmpeg.</summary>
    private static byte[] ToPcm16k(byte[] wav)
    {
        var info = new ProcessStartInfo("ffmpeg", "-nostdin -loglevel error -i pipe:0 -f s16le -ac 1 -ar 16000 pipe:1")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false
        };
        using var ffmpeg = Process.Start(info)!;
        var output = new MemoryStream();
        // Reading stdout starts before stdin is written, because ffmpeg can stall on a full output
        // pipe while input is still being written. Closing stdin then marks the end of input so
        // that ffmpeg can finish.
        var reading = ffmpeg.StandardOutput.BaseStream.CopyToAsync(output);
        ffmpeg.StandardInput.BaseStream.Write(wav);
        ffmpeg.StandardInput.Close();
        reading.Wait();
        ffmpeg.WaitForExit();
        return output.ToArray();
    }
}
