using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Agent.Tests.Integrations;

/// <summary>
/// The proxy's protocol conversions, called on its port the way the claude CLI calls it, with the
/// model stand-in as the upstream: what reaches the upstream, what comes back and what is logged.
/// </summary>
[Collection("server")]
public class ProxyConversionTests(ServerFixture server)
{
    /// <summary>
    /// Each request takes the next number as its chat id, so a query for that chat id's log rows
    /// returns only that request's rows.
    /// </summary>
    private static int _nextChatId = 900_000;

    [Fact]
    public async Task Anthropic_usage_is_gathered_from_message_start_and_message_delta()
    {
        var (response, log) = await ProxyAsync("anthropic", Body("Say hello to the proxy"));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // Keeps only the SSE data lines and drops the six characters of "data: " before parsing
        // each JSON payload.
        var events = response.Body.Split('\n').Where(l => l.StartsWith("data: ")).Select(l => JsonDocument.Parse(l[6..]).RootElement).ToList();
        var input = events.Single(e => e.GetProperty("type").GetString() == "message_start").GetProperty("message").GetProperty("usage").GetProperty("input_tokens").GetInt32();
        var output = events.Single(e => e.GetProperty("type").GetString() == "message_delta").GetProperty("usage").GetProperty("output_tokens").GetInt32();
        // The log must hold the input count from message_start and the output count from
        // message_delta, and their sum as the total.
        Assert.Equal(input, log.GetProperty("promptTokens").GetInt32());
        Assert.Equal(output, log.GetProperty("completionTokens").GetInt32());
        Assert.Equal(input + output, log.GetProperty("totalTokens").GetInt32());
    }

    [Fact]
    public async Task Openai_requests_go_to_chat_completions_with_usage_asked_for_in_the_stream()
    {
        var (response, log) = await ProxyAsync("openai", Body("Count my words please"));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The "data: {" prefix skips data lines whose payload is not a JSON object. Exactly one
        // chunk may carry usage.
        var usage = response.Body.Split('\n').Where(l => l.StartsWith("data: {"))
            .Select(l => JsonDocument.Parse(l[6..]).RootElement).Single(e => e.TryGetProperty("usage", out _)).GetProperty("usage");
        Assert.Equal(usage.GetProperty("prompt_tokens").GetInt32(), log.GetProperty("promptTokens").GetInt32());
        Assert.Equal(usage.GetProperty("completion_tokens").GetInt32(), log.GetProperty("completionTokens").GetInt32());
        Assert.Equal("Injected stream_options for usage tracking → " + StandIns.ModelServerUrl + "/v1/chat/completions",
            log.GetProperty("conversionLog").GetString());
    }

    [Fact]
    public async Task Openai_usage_is_recorded_when_the_stream_flag_is_the_last_property()
    {
        // The anonymous type's properties are serialized in the order they are declared, so
        // "stream": true comes last in the body. The test checks that the proxy still sees the
        // stream flag in that position and records usage.
        var body = JsonSerializer.Serialize(new { model = "m", max_tokens = 200, messages = new[] { new { role = "user", content = "Count my words please" } }, stream = true });

        var (response, log) = await ProxyAsync("openai", body);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.True(log.GetProperty("promptTokens").GetInt32() > 0);
        Assert.True(log.GetProperty("completionTokens").GetInt32() > 0);
    }

    [Fact]
    public async Task Anthropic_deepseek_requests_have_text_after_tool_results_moved_to_a_message_of_its_own()
    {
        // The last user turn holds a tool_result followed by a text block in the same message.
        var body = JsonSerializer.Serialize(new
        {
            model = "m", max_tokens = 200, stream = true,
            messages = new object[]
            {
                new { role = "user", content = "List the files" },
                new { role = "assistant", content = new object[] { new { type = "tool_use", id = "t1", name = "bash", input = new { command = "ls" } } } },
                new { role = "user", content = new object[] { new { type = "tool_result", tool_use_id = "t1", content = "a.txt" }, new { type = "text", text = "Now sum up" } } }
            }
        });

        var (response, log) = await ProxyAsync("anthropicdeepseek", body);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("event: message_start", response.Body);
        var text = string.Concat(response.Body.Split('\n').Where(l => l.StartsWith("data: "))
            .Select(l => JsonDocument.Parse(l[6..]).RootElement)
            .Select(e => e.TryGetProperty("delta", out var d) && d.TryGetProperty("text", out var t) ? t.GetString() : ""));
        Assert.StartsWith("You asked: \"Now sum up\"", text);
        Assert.Contains("split user message", log.GetProperty("conversionLog").GetString());
    }

    [Fact]
    public async Task An_upstream_error_is_relayed_and_logged_as_an_error()
    {
        var (response, log) = await ProxyAsync("anthropic", Body("fail: 529 1"));

        Assert.Equal((HttpStatusCode)529, response.StatusCode);
        Assert.True(log.GetProperty("isError").GetBoolean());
        Assert.Equal(529, log.GetProperty("statusCode").GetInt32());
        Assert.Equal("Simulated failure 529", log.GetProperty("errorMessage").GetString());
    }

    [Fact]
    public async Task A_model_without_a_base_url_gets_503_and_no_log()
    {
        // This test does not use ProxyAsync, because that helper registers a model and waits for a
        // log row. Here there is neither.
        using var client = await server.CreateAuthorizedClientAsync();
        var port = (await client.GetFromJsonAsync<JsonElement>("/api/proxy/status")).GetProperty("port").GetInt32();
        using var proxy = new HttpClient();
        var response = await proxy.PostAsync($"http://127.0.0.1:{port}/no-such-model/{++_nextChatId}/v1/messages",
            new StringContent(Body("hello"), Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
        // The request is refused with 503, and no log row is written for its chat id.
        Assert.Equal(0, (await client.GetFromJsonAsync<JsonElement>("/api/proxy/logs?chatId=" + _nextChatId)).GetArrayLength());
    }

    /// <summary>
    /// Builds a minimal streaming Messages request with a single user turn.
    /// </summary>
    private static string Body(string prompt) =>
        JsonSerializer.Serialize(new { model = "m", max_tokens = 200, stream = true, messages = new[] { new { role = "user", content = prompt } } });

    /// <summary>Sends one request through the proxy for a model of the given provider type and returns the reply and its log row.</summary>
    private async Task<((HttpStatusCode StatusCode, string Body) Response, JsonElement Log)> ProxyAsync(string providerType, string body)
    {
        using var client = await server.CreateAuthorizedClientAsync();
        var model = "proxy-" + providerType;
        (await client.PostAsJsonAsync("/api/models/" + model, new
        {
            variables = new[] { "ANTHROPIC_BASE_URL=" + StandIns.ModelServerUrl, "AGENT_PROXY_TYPE=" + providerType }
        })).EnsureSuccessStatusCode();
        var port = (await client.GetFromJsonAsync<JsonElement>("/api/proxy/status")).GetProperty("port").GetInt32();
        var chatId = Interlocked.Increment(ref _nextChatId);

        using var proxy = new HttpClient();
        // The proxy path is /{model}/{chatId}/v1/messages, which tells the proxy both the model
        // and the chat the request belongs to.
        using var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{port}/{model}/{chatId}/v1/messages")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        // The API key is sent in both header styles, along with an anthropic-version header.
        request.Headers.Add("x-api-key", "model-key");
        request.Headers.Add("Authorization", "Bearer model-key");
        request.Headers.Add("anthropic-version", "2023-06-01");
        var response = await proxy.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();

        // The log row is written once the reply has gone out.
        var logs = (await StandIns.WaitForAsync(async () =>
        {
            var rows = await client.GetFromJsonAsync<JsonElement>("/api/proxy/logs?chatId=" + chatId);
            return rows.GetArrayLength() > 0 ? rows : (JsonElement?)null;
        }, 10, "the proxy log row")).Value;
        // One request must produce exactly one log row.
        Assert.Equal(1, logs.GetArrayLength());
        // The row is fetched again by its requestId. That detail supplies the token counts,
        // conversionLog and error fields the tests read.
        var detail = await client.GetFromJsonAsync<JsonElement>("/api/proxy/logs/" + logs[0].GetProperty("requestId").GetString());
        return ((response.StatusCode, text), detail);
    }
}
