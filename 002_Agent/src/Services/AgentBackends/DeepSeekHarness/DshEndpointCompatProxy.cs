/*
 * Runs one in-process loopback web server that forwards requests to registered upstream base URLs
 * and rewrites streamed server-sent events on the way back. WrapAsync starts the server and the
 * shared HttpClient on first use, under a semaphore. It then gives each distinct upstream a key
 * and returns a local URL ending in that key. HandleCompatRequest maps the key back to its
 * upstream, copies the method, headers and body, and relays the status and headers. Event-stream
 * bodies go line by line through SanitizeEventLine, which uses CopyChoiceWithoutNullToolMembers
 * and CopyFunctionWithoutNullName to drop null id, type and function.name members.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Agent.Services.AgentBackends.DeepSeekHarness;

/// <summary>
/// Loopback proxy that patches DeepSeek API responses into the shape dsh's strict client expects.
/// 
/// DeepSeek's OpenAI-compatible SSE deltas can serialize absent tool-call members as JSON nulls
/// ("tool_calls":[{"id":null,"type":null,"function":{"name":null,...}}]), which dsh's streaming
/// client rejects. The proxy forwards every request (path, method, headers, body) to the real
/// upstream endpoint, and re-serializes each SSE `data:` event with the null tool-call id/type
/// and function.name removed. Dropping them leaves {"index":0,"function":{"arguments":"…"}}.
/// Non-stream responses pass through unchanged.
/// 
/// Each upstream gets a key; set dsh's baseUrl to this proxy's /&lt;key&gt; URL.
/// </summary>
public static class DshEndpointCompatProxy
{
    /// <summary>
    /// Serializes startup so that concurrent first callers create only one app and one client.
    /// </summary>
    private static readonly SemaphoreSlim StartGate = new(1, 1);
    /// <summary>
    /// Kept in step with KeyByUpstream: that map dedupes upstreams, and this one is what the
    /// request handler reads. Ordinal comparison means upstreams that differ only in letter case
    /// get separate keys.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> UpstreamByKey = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, string> KeyByUpstream = new(StringComparer.Ordinal);

    private static WebApplication _app;
    private static HttpClient _client;
    /// <summary>
    /// Overwritten by every WrapAsync call, so proxy log messages go to the most recent caller's
    /// logger.
    /// </summary>
    private static ILogger _logger;
    /// <summary>
    /// Incremented with Interlocked, so keys come out as dsh1, dsh2 and so on, never repeating
    /// within the process.
    /// </summary>
    private static int _nextKey;

    /// <summary>
    /// Start (or reuse) a loopback sanitizer forwarding to <paramref name="upstreamBaseUrl"/>;
    /// returns the proxy base URL for dsh's baseUrl setting.
    /// </summary>
    public static async Task<string> WrapAsync(string upstreamBaseUrl, ILogger logger)
    {
        // A blank upstream yields null instead of a proxy URL, and callers must handle that.
        if (string.IsNullOrWhiteSpace(upstreamBaseUrl))
            return null;
        // Trimming spaces and trailing slashes lets variants of one base URL share a key. It also
        // keeps the handler's upstream + path concatenation from producing a double slash.
        var upstream = upstreamBaseUrl.Trim().TrimEnd('/');
        _logger = logger;
        await StartGate.WaitAsync();
        try
        {
            if (_app == null)
            {
                var builder = WebApplication.CreateBuilder(new WebApplicationOptions
                {
                    Args = Array.Empty<string>(),
                    ContentRootPath = Directory.GetCurrentDirectory()
                });
                // Port 0 lets the OS pick a free port; the real port is read back from _app.Urls
                // afterwards.
                builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, 0));
                // Clearing providers silences the hosting framework's own logging; the proxy
                // reports only through _logger.
                builder.Services.AddLogging(logging => logging.ClearProviders());
                _app = builder.Build();
                // The first path segment is the upstream key and the rest is the upstream path.
                // Only POST, GET and DELETE are routed.
                _app.MapMethods("/{key}/{**path}", new[] { "POST", "GET", "DELETE" }, HandleCompatRequest);
                await _app.StartAsync();
                _client = new HttpClient(new SocketsHttpHandler
                {
                    PooledConnectionLifetime = TimeSpan.FromMinutes(10),
                    ConnectTimeout = TimeSpan.FromSeconds(30)
                });
                // No overall timeout, because a streamed completion can run for a long time;
                // ConnectTimeout still bounds connection setup.
                _client.Timeout = Timeout.InfiniteTimeSpan;
                _logger.LogInformation("dsh endpoint compat proxy started on {Urls}", string.Join(", ", _app.Urls));
            }
        }
        finally
        {
            StartGate.Release();
        }

        var port = new Uri(_app.Urls.First()).Port;
        // The factory records the reverse mapping before the key is returned, so the handler can
        // resolve the key as soon as the URL is handed out.
        var key = KeyByUpstream.GetOrAdd(upstream, _ =>
        {
            var newKey = "dsh" + Interlocked.Increment(ref _nextKey);
            UpstreamByKey[newKey] = upstream;
            return newKey;
        });
        return $"http://127.0.0.1:{port}/{key}";
    }

    private static async Task HandleCompatRequest(HttpContext context)
    {
        var key = context.Request.RouteValues["key"]?.ToString();
        // Unknown keys get a plain-text 404 instead of being forwarded anywhere.
        if (key == null || !UpstreamByKey.TryGetValue(key, out var upstream))
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            await context.Response.WriteAsync("Unknown dsh compat proxy upstream");
            return;
        }

        // Removes the key segment: with key dsh1, "/dsh1/chat/completions" plus "?x=1" becomes
        // upstream + "/chat/completions?x=1". QueryString is either empty or starts with '?'.
        var path = context.Request.Path.Value ?? "";
        var keyPrefix = "/" + key;
        if (path.StartsWith(keyPrefix, StringComparison.Ordinal))
            path = path[keyPrefix.Length..];
        var url = upstream + path + context.Request.QueryString;

        try
        {
            byte[] body = null;
            // The body is read only when there is a positive length or chunked encoding. A
            // bodiless GET therefore gets null content and sends no content headers.
            if (context.Request.ContentLength is > 0 || context.Request.Headers.ContainsKey("Transfer-Encoding"))
            {
                await using var buffer = new MemoryStream();
                await context.Request.Body.CopyToAsync(buffer);
                body = buffer.ToArray();
            }
            using var request = new HttpRequestMessage(new HttpMethod(context.Request.Method), url);
            // HttpContent.Headers only accepts content headers, and AddWithoutValidation silently
            // drops a header of the wrong category — keep content headers (Content-Type) on the
            // content, everything else on the request itself.
            request.Content = body == null ? null : new ByteArrayContent(body);
            if (request.Content != null && context.Request.ContentType != null)
                request.Content.Headers.TryAddWithoutValidation("Content-Type", context.Request.ContentType);
            foreach (var header in context.Request.Headers)
            {
                // Host would name the loopback proxy, and ByteArrayContent sets its own
                // Content-Length. Content-Type was already placed on the content. Dropping
                // Accept-Encoding keeps the caller's compression preferences from reaching
                // upstream, so the event stream arrives as readable text.
                if (header.Key.Equals("Host", StringComparison.OrdinalIgnoreCase)
                    || header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)
                    || header.Key.Equals("Connection", StringComparison.OrdinalIgnoreCase)
                    || header.Key.Equals("Accept-Encoding", StringComparison.OrdinalIgnoreCase)
                    || header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Headers the request rejects are retried as content headers; with no content they
                // are dropped.
                if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray()))
                    request.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray());
            }

            // ResponseHeadersRead returns once headers arrive, so events can be relayed while the
            // upstream is still sending.
            using var response = await _client.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead);
            context.Response.StatusCode = (int)response.StatusCode;
            // Framing headers are skipped because Kestrel frames the outgoing response itself and
            // sanitized events change the body length.
            foreach (var header in response.Headers.Concat(response.Content.Headers))
            {
                if (header.Key.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase)
                    || header.Key.Equals("Connection", StringComparison.OrdinalIgnoreCase)
                    || header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    continue;
                context.Response.Headers[header.Key] = header.Value.ToArray();
            }

            var contentType = response.Content.Headers.ContentType?.MediaType ?? "";
            // Matches text/event-stream; every other media type, including an absent one, takes
            // the buffered pass-through branch.
            if (contentType.Contains("event-stream", StringComparison.OrdinalIgnoreCase))
            {
                await StreamSanitizedAsync(response, context);
            }
            else
            {
                // Non-stream bodies pass through untouched.
                var bytes = await response.Content.ReadAsByteArrayAsync();
                // The whole non-stream body is held in memory before being written.
                await context.Response.Body.WriteAsync(bytes);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "dsh endpoint compat proxy failed to forward {Url}", url);
            // Once bytes have been sent, for example during a stream, the status can no longer
            // change, so the failure is only logged.
            if (!context.Response.HasStarted)
            {
                context.Response.StatusCode = StatusCodes.Status502BadGateway;
                await context.Response.WriteAsync("dsh endpoint compat proxy: " + ex.Message);
            }
        }
    }

    private static async Task StreamSanitizedAsync(HttpResponseMessage response, HttpContext context)
    {
        await using Stream stream = await response.Content.ReadAsStreamAsync();
        using var reader = new StreamReader(stream, Encoding.UTF8);
        while (true)
        {
            // ReadLineAsync strips the line terminator, and each line is re-emitted with "\n".
            // Blank lines pass through as empty lines, which keeps the event boundaries.
            var line = await reader.ReadLineAsync();
            if (line == null)
                break;
            var repaired = SanitizeEventLine(line);
            await context.Response.WriteAsync((repaired ?? line) + "\n");
            // Flushing after every line delivers each event to the client as soon as it is read.
            await context.Response.Body.FlushAsync();
        }
    }

    /// <summary>
    /// Re-serialize an SSE data event with the JSON-null tool-call members removed
    /// (id, type and function.name). Returns null when the line needs no change
    /// (non-data lines, "[DONE]", unparseable JSON, no choices array, or no such nulls).
    /// </summary>
    internal static string SanitizeEventLine(string line)
    {
        const string prefix = "data: ";
        // Only lines starting exactly with "data: ", space included, are candidates; "data:"
        // without the space passes unchanged.
        var payloadStart = line.StartsWith(prefix, StringComparison.Ordinal) ? prefix.Length : -1;
        if (payloadStart < 0 || line.Length == payloadStart) return null;
        var payload = line[payloadStart..];
        if (payload == "[DONE]") return null;
        JsonDocument document;
        // Any payload that is not valid JSON falls back to the original line.
        try { document = JsonDocument.Parse(payload); }
        catch (JsonException) { return null; }
        using (document)
        {
            if (!document.RootElement.TryGetProperty("choices", out var choices) || choices.ValueKind != JsonValueKind.Array)
                return null;
            var output = new MemoryStream();
            using (var writer = new Utf8JsonWriter(output))
            {
                var repaired = false;
                writer.WriteStartObject();
                // Top-level properties other than choices are copied in their original order.
                foreach (var property in document.RootElement.EnumerateObject())
                {
                    if (property.Name != "choices")
                    {
                        property.WriteTo(writer);
                        continue;
                    }
                    writer.WritePropertyName("choices");
                    writer.WriteStartArray();
                    // Every choice must be written to keep the array complete, so the loop cannot
                    // stop at the first repair; repaired only records whether any choice changed.
                    foreach (var choice in choices.EnumerateArray())
                        if (CopyChoiceWithoutNullToolMembers(writer, choice))
                            repaired = true;
                    writer.WriteEndArray();
                }
                writer.WriteEndObject();
                writer.Flush();
                // No change: return null so the caller passes the original line through verbatim
                // instead of emitting a byte-for-byte-different re-serialization.
                return repaired
                    ? prefix + Encoding.UTF8.GetString(output.ToArray())
                    : null;
            }
        }
    }

    private static bool CopyChoiceWithoutNullToolMembers(Utf8JsonWriter writer, JsonElement choice)
    {
        // A choice without a non-empty delta.tool_calls array is copied verbatim and reports no
        // change.
        if (choice.ValueKind != JsonValueKind.Object
            || !choice.TryGetProperty("delta", out var delta)
            || delta.ValueKind != JsonValueKind.Object
            || !delta.TryGetProperty("tool_calls", out var toolCalls)
            || toolCalls.ValueKind != JsonValueKind.Array
            || toolCalls.GetArrayLength() == 0)
        {
            choice.WriteTo(writer);
            return false;
        }
        var repaired = false;
        writer.WriteStartObject();
        foreach (var choiceProperty in choice.EnumerateObject())
        {
            if (choiceProperty.Name != "delta")
            {
                choiceProperty.WriteTo(writer);
                continue;
            }
            writer.WritePropertyName("delta");
            writer.WriteStartObject();
            foreach (var deltaProperty in delta.EnumerateObject())
            {
                if (deltaProperty.Name != "tool_calls")
                {
                    deltaProperty.WriteTo(writer);
                    continue;
                }
                writer.WritePropertyName("tool_calls");
                writer.WriteStartArray();
                foreach (var call in toolCalls.EnumerateArray())
                {
                    // Non-object call entries are copied verbatim, nothing dropped.
                    if (call.ValueKind != JsonValueKind.Object)
                    {
                        call.WriteTo(writer);
                        continue;
                    }
                    writer.WriteStartObject();
                    foreach (var callProperty in call.EnumerateObject())
                    {
                        // Only null values are dropped; a real id or type is copied. For example
                        // {"index":0,"id":null,"type":null,"function":{"name":null,"arguments":"x"}}
                        // becomes {"index":0,"function":{"arguments":"x"}}.
                        if (callProperty.Name == "id" && callProperty.Value.ValueKind == JsonValueKind.Null
                            || callProperty.Name == "type" && callProperty.Value.ValueKind == JsonValueKind.Null)
                        {
                            repaired = true;
                            continue;
                        }
                        // The helper writes the "function" property name itself. A non-object
                        // function value is not taken here and is copied by the generic WriteTo
                        // below.
                        if (callProperty.Name == "function" && callProperty.Value.ValueKind == JsonValueKind.Object)
                        {
                            if (CopyFunctionWithoutNullName(writer, callProperty.Value))
                                repaired = true;
                            continue;
                        }
                        callProperty.WriteTo(writer);
                    }
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            writer.WriteEndObject();
        }
        writer.WriteEndObject();
        // True when at least one call in this choice lost a member.
        return repaired;
    }

    private static bool CopyFunctionWithoutNullName(Utf8JsonWriter writer, JsonElement function)
    {
        // Both branches write the property name, because the caller skipped callProperty.WriteTo.
        // The method returns true only when name exists and is JSON null.
        if (!function.TryGetProperty("name", out var name) || name.ValueKind != JsonValueKind.Null)
        {
            writer.WritePropertyName("function");
            function.WriteTo(writer);
            return false;
        }
        writer.WritePropertyName("function");
        writer.WriteStartObject();
        foreach (var property in function.EnumerateObject())
        {
            // Only the null name is dropped; arguments and any other members are kept.
            if (property.Name == "name" && property.Value.ValueKind == JsonValueKind.Null)
                continue;
            property.WriteTo(writer);
        }
        writer.WriteEndObject();
        return true;
    }
}
