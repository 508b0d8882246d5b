/*
 * Runs a second, in-process web server on a loopback port that relays message requests from local
 * clients to an upstream API chosen per model. For each request, ModelService is resolved in a
 * fresh DI scope to read the model's variables, which give the upstream base URL, the provider
 * type and an optional outbound HTTP proxy. A POST either goes whole to DeepSeekProtocolConverter
 * or passes through an IProtocolConverter, is sent upstream, and comes back streamed or buffered
 * while token usage is pulled out. Each message request that finds an endpoint is written to
 * ProxyDatabase as a ProxyRequestLog. Requests that report tokens are handed, without awaiting, to
 * the stats and broadcast services.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using Agent.Services.Proxy.Models;
using System.Diagnostics;
using Agent.Services.Proxy.Converters;
using Agent.Data;
using Agent.Services;
using System.Net;


namespace Agent.Services.Proxy;

/// <summary>
/// The host calls StartAsync and StopAsync; the bound port and running state are exposed through
/// IProxyPortProvider as Port and IsActive.
/// </summary>
public class ProxyServer : IHostedService, IProxyPortProvider
{
    /// <summary>
    /// Null until StartAsync builds the app; it stays null if the build throws, and then StopAsync
    /// does nothing.
    /// </summary>
    private WebApplication? _app;
    private readonly ProxyDatabase _proxyDatabase;
    private readonly IProxyStatsService _proxyStatsService;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<ProxyServer> _logger;
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Set only after a successful start, from the first bound URL; null means the proxy has no
    /// reachable port.
    /// </summary>
    private int? _port;
    /// <summary>
    /// Follows _port.HasValue through UpdateActiveStatus at the end of StartAsync; if start throws
    /// before that point, it stays false.
    /// </summary>
    private bool _isActive;

    public int? Port => _port;
    public bool IsActive => _isActive;

    public ProxyServer(ProxyDatabase proxyDatabase, IProxyStatsService proxyStatsService, IHttpClientFactory httpClientFactory, IServiceScopeFactory scopeFactory, ILogger<ProxyServer> logger)
    {
        _proxyDatabase = proxyDatabase;
        _proxyStatsService = proxyStatsService;
        _httpClientFactory = httpClientFactory;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Runs before the web app is built, so a failure here skips the whole server start and
            // is only logged by the catch below.
            _proxyDatabase.Initialize();

            // A WebApplication separate from the host's own, built with no command-line args.
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = Array.Empty<string>(),
                ContentRootPath = Directory.GetCurrentDirectory()
            });

            builder.WebHost.ConfigureKestrel(options =>
            {
                options.Listen(IPAddress.Loopback, 0);
            });

            // Clears the inner app's logging providers so its framework logs are not shown; this
            // class still logs through _logger.
            builder.Services.AddLogging(logging => logging.ClearProviders());

            _app = builder.Build();

            // The model name and chat id in the path choose the endpoint configuration and tag the
            // log; the path after them is what gets forwarded upstream.
            _app.MapPost("{modelName}/{chatId}/v1/messages", HandleProxyRequest);
            _app.MapGet("{modelName}/{chatId}/v1/models", HandleModelsRequest);

            await _app.StartAsync(cancellationToken);

            var urls = _app.Urls;
            if (urls.Any())
            {
                var url = urls.First();
                var uri = new Uri(url);
                _port = uri.Port;
                _logger.LogInformation("Internal proxy server started on port {Port}", _port);
            }
            else
            {
                _logger.LogWarning("Internal proxy server started but no URL was assigned");
            }

            UpdateActiveStatus();
        }
        catch (Exception ex)
        {
            // Start failures are swallowed so the host keeps running; Port stays null and IsActive
            // false.
            _logger.LogError(ex, "Failed to start internal proxy server");
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_app is not null)
        {
            _logger.LogInformation("Stopping internal proxy server on port {Port}", _port);
            // Stops and releases the inner app; _port and _isActive keep their values.
            await _app.DisposeAsync();
        }
    }



    private void UpdateActiveStatus()
    {
        _isActive = _port.HasValue;
    }

    /// <summary>
    /// Returns null when ModelService is not registered, when the model has no ANTHROPIC_BASE_URL,
    /// or when resolving throws; callers then answer 503.
    /// </summary>
    private ProxyEndpoint? ResolveFromModel(string modelName)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var modelService = scope.ServiceProvider.GetService<ModelService>();
            if (modelService is null) return null;

            var variables = modelService.ResolveVariables(modelName);
            // Defaults to Anthropic when the model sets no provider type (its AGENT_PROXY_TYPE
            // variable) or an empty one.
            var providerType = "anthropic";
            // The value is lowercased here; ParseProviderType also maps any unknown value to
            // Anthropic.
            if (variables.TryGetValue("AGENT_PROXY_TYPE", out var pt) && !string.IsNullOrEmpty(pt))
                providerType = pt.ToLowerInvariant();

            // This is the only URL variable read, so it is required whatever the provider type is.
            if (!variables.TryGetValue("ANTHROPIC_BASE_URL", out var urlStr) || string.IsNullOrEmpty(urlStr))
                return null;

            return new ProxyEndpoint
            {
                BaseUrl = urlStr.TrimEnd('/'),
                ProviderType = providerType,
                Name = "Model: " + modelName,
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to resolve model {ModelName}", modelName);
            return null;
        }
    }

    /// <summary>
    /// Lookup order: model HTTPS_PROXY, model HTTP_PROXY, process HTTPS_PROXY, then process
    /// HTTP_PROXY, returned as is and null when unset.
    /// </summary>
    private string? GetHttpProxy(string modelName)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var modelService = scope.ServiceProvider.GetService<ModelService>();
            if (modelService is not null)
            {
                var variables = modelService.ResolveVariables(modelName);
                if (variables.TryGetValue("HTTPS_PROXY", out var https) && !string.IsNullOrEmpty(https))
                    return https;
                if (variables.TryGetValue("HTTP_PROXY", out var http) && !string.IsNullOrEmpty(http))
                    return http;
            }
        }
        catch { }

        var envHttps = Environment.GetEnvironmentVariable("HTTPS_PROXY");
        if (!string.IsNullOrEmpty(envHttps))
            return envHttps;
        return Environment.GetEnvironmentVariable("HTTP_PROXY");
    }

    // ============================================
    // HANDLERS
    // ============================================

    private async Task HandleProxyRequest(HttpContext context, string modelName, int chatId)
    {
        // Timing covers endpoint resolution, conversion, the upstream call and writing the
        // response.
        var stopwatch = Stopwatch.StartNew();
        // The first 8 hex characters of a GUID ("N" format has no dashes), a short id for the log
        // row and warning messages.
        var requestId = Guid.NewGuid().ToString("N")[..8];
        var endpoint = ResolveFromModel(modelName);

        // No log row is written for a model without an endpoint.
        if (endpoint is null)
        {
            context.Response.StatusCode = 503;
            await context.Response.WriteAsync(Extensions.Translate("No API endpoint configured. Set ANTHROPIC_BASE_URL in your model."));
            return;
        }

        var log = new ProxyRequestLog
        {
            RequestId = requestId,
            ChatId = chatId,
            ModelName = modelName,
            Timestamp = DateTime.UtcNow,
            ProviderType = endpoint.ProviderType,
        };

        // Pre-resolve HTTP proxy from model variables + env vars so it's available in the catch block.
        string? httpProxyUrl = GetHttpProxy(modelName);

        try
        {
            // Makes the body seekable so it can be read to a string and then rewound to the start.
            context.Request.EnableBuffering();
            var requestBody = await new StreamReader(context.Request.Body).ReadToEndAsync();
            context.Request.Body.Position = 0;

            // SerializeHeaders leaves out Authorization and X-Api-Key.
            log.RequestHeaders = SerializeHeaders(context.Request.Headers);

            try
            {
                // Parsed only to fill Model and MessagesCount; a non-JSON body, or fields of
                // another JSON type that make GetString or GetArrayLength throw, leave those at
                // their defaults.
                using var doc = System.Text.Json.JsonDocument.Parse(requestBody);
                var root = doc.RootElement;
                if (root.TryGetProperty("model", out var mn))
                    log.Model = mn.GetString() ?? string.Empty;
                if (root.TryGetProperty("messages", out var msgs))
                    log.MessagesCount = msgs.GetArrayLength();
            }
            catch { }

            // Streaming is detected by text match on exactly "stream":true or "stream": true,
            // which selects the line-by-line path further down.
            log.IsStreaming = requestBody.Contains("\"stream\":true") || requestBody.Contains("\"stream\": true");

            var providerType = ParseProviderType(endpoint.ProviderType);

            // Both DeepSeek types skip the converter pipeline below; the DeepSeek handler sends
            // upstream and writes the response itself.
            if (providerType is ProviderType.DeepSeek or ProviderType.AnthropicDeepSeek)
            {
                await HandleDeepSeekRequest(context, endpoint, requestBody, log, chatId, providerType, stopwatch, httpProxyUrl);
                return;
            }

            // Convert request using protocol converter
            var converter = ResolveConverter(providerType);
            // log.Model comes from the parsed body and is empty if parsing failed.
            var (convertedBody, conversionLog) = converter.ConvertRequest(requestBody, log.Model);
            log.RequestBody = convertedBody;
            log.ConversionLog = conversionLog;

            // Build upstream URL using converter
            var path = context.Request.Path.Value ?? "";
            // E.g. "/claude/42/v1/messages" with prefix "/claude/42" leaves "/v1/messages", which
            // BuildUpstreamUrl joins to the base URL.
            var prefix = $"/{modelName}/{chatId}";
            if (path.StartsWith(prefix))
                path = path[prefix.Length..];

            var upstreamUrl = converter.BuildUpstreamUrl(endpoint.BaseUrl, path);
            log.ConversionLog += $" → {upstreamUrl}";

            // Create HTTP client with optional proxy for upstream requests.
            // The handler is disposed after the request completes.
            HttpMessageHandler? handlerToDispose = null;
            HttpClient httpClient;
            // A per-request handler is built when a proxy URL is set; new Uri throws on a
            // malformed value, which ends in the outer catch as a 502.
            if (!string.IsNullOrEmpty(httpProxyUrl))
            {
                var proxyUri = new Uri(httpProxyUrl);
                var handler = new HttpClientHandler
                {
                    Proxy = new WebProxy(proxyUri),
                    UseProxy = true
                };
                handlerToDispose = handler;
                httpClient = new HttpClient(handler);
            }
            else
            {
                // Without a proxy the named factory client is used; only the self-built handler is
                // disposed in finally.
                httpClient = _httpClientFactory.CreateClient("ProxyClient");
            }
            try
            {
                // With no client timeout, the only cancellation is context.RequestAborted, raised
                // when the client disconnects.
                httpClient.Timeout = Timeout.InfiniteTimeSpan;

                using var requestMessage = new HttpRequestMessage(HttpMethod.Post, upstreamUrl);
                var headersToForward = converter.GetHeadersToForward();
                // A header is copied only if the converter lists it and it is not Host or
                // Content-Length; StringContent supplies its own length.
                foreach (var header in context.Request.Headers)
                {
                    if (!header.Key.Equals("Host", StringComparison.OrdinalIgnoreCase) &&
                        !header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    {
                        if (headersToForward.Contains(header.Key))
                            requestMessage.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray());
                    }
                }

                requestMessage.Content = new StringContent(convertedBody, System.Text.Encoding.UTF8, "application/json");

                // ResponseHeadersRead returns once headers arrive, so the body can be relayed
                // while it is still arriving.
                using var response = await httpClient.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead, context.RequestAborted);

                log.StatusCode = (int)response.StatusCode;

                // Copy response headers
                CopyResponseHeaders(response, context.Response);
                // Headers and status are set before any body write, since they cannot change once
                // the response has started.
                context.Response.StatusCode = log.StatusCode;

                // Only a 200 streaming response is relayed line by line; an error reply to a
                // streaming request is read whole, so its body is logged and parsed below.
                if (log.IsStreaming && log.StatusCode == 200)
                {
                    await StreamResponseWithTokenExtraction(response, log, context, converter);
                }
                else
                {
                    // Read fully into memory, both for the log and for usage extraction.
                    var responseBody = await response.Content.ReadAsStringAsync(context.RequestAborted);
                    log.ResponseBody = responseBody;
                    log.ResponseHeaders = SerializeResponseHeaders(response.Headers, response.Content.Headers);

                    var usage = converter.ExtractUsage(responseBody);
                    if (usage is not null)
                    {
                        log.PromptTokens = usage.PromptTokens;
                        log.CompletionTokens = usage.CompletionTokens;
                        log.TotalTokens = usage.TotalTokens;
                        log.CacheReadTokens = usage.CacheReadTokens;
                        log.CacheWriteTokens = usage.CacheWriteTokens;
                    }

                    // The body is sent as received; the converter only reads usage from it.
                    await context.Response.WriteAsync(responseBody);
                }

                stopwatch.Stop();
                log.DurationMs = (int)stopwatch.ElapsedMilliseconds;

                // The message defaults to e.g. "HTTP 429" and is replaced by error.message from a
                // body like {"error":{"message":"..."}}; ErrorDetails gets the raw error object.
                if (log.StatusCode >= 400)
                {
                    log.IsError = true;
                    log.ErrorMessage = $"HTTP {log.StatusCode}";
                    if (!string.IsNullOrEmpty(log.ResponseBody))
                    {
                        try
                        {
                            using var errDoc = System.Text.Json.JsonDocument.Parse(log.ResponseBody);
                            var errRoot = errDoc.RootElement;
                            if (errRoot.TryGetProperty("error", out var err))
                            {
                                if (err.TryGetProperty("message", out var msg))
                                    log.ErrorMessage = msg.GetString() ?? log.ErrorMessage;
                                log.ErrorDetails = err.GetRawText();
                            }
                        }
                        catch { }
                    }
                }

                // One row per request, written after the response has been fully sent.
                _proxyDatabase.LogRequest(log);

                // Stats recording and broadcasting are not awaited, so the handler returns at
                // once; BroadcastRequestStatsAsync catches its own exceptions.
                if (log.TotalTokens > 0)
                    _ = BroadcastRequestStatsAsync(chatId, log);
            }
            finally
            {
                // Only the self-built handler is disposed; a factory client's handler is left to
                // the factory.
                handlerToDispose?.Dispose();
            }
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            log.DurationMs = (int)stopwatch.ElapsedMilliseconds;
            log.IsError = true;
            // Records whatever status the response had when the failure happened (200 if none was
            // set yet), before it is changed to 502 below.
            log.StatusCode = context.Response.StatusCode;
            log.ErrorMessage = ex.Message;
            log.ErrorDetails = ex.StackTrace ?? string.Empty;

            _logger.LogWarning(ex, "Proxy error for request {RequestId}", requestId);

            // Once streaming has begun, status and headers are already sent, so nothing more is
            // written and the client gets a cut-off stream.
            if (!context.Response.HasStarted)
            {
                context.Response.StatusCode = 502;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(System.Text.Json.JsonSerializer.Serialize(new
                {
                    error = new { type = "proxy_error", message = Extensions.Translate("Proxy error:") + " " + ex.Message }
                }));
            }

            // Failed requests are logged too, but never broadcast.
            _proxyDatabase.LogRequest(log);
        }
    }

    /// <summary>
    /// Gets the body already read by HandleProxyRequest; the converter writes the client response
    /// itself and returns token counts, which are copied into the log.
    /// </summary>
    private async Task HandleDeepSeekRequest(
        HttpContext context,
        ProxyEndpoint endpoint,
        string rawBody,
        ProxyRequestLog log,
        int chatId,
        ProviderType providerType,
        Stopwatch stopwatch,
        string? httpProxyUrl)
    {
        // Detect request format: if path contains /v1/messages, it's Anthropic format
        var isAnthropicFormat = context.Request.Path.Value?.Contains("/v1/messages") == true;

        // A new converter per request, given the database path, the client factory and the proxy
        // URL resolved for this model.
        var converter = new DeepSeekProtocolConverter(
            _scopeFactory.CreateScope().ServiceProvider.GetRequiredService<ILogger<DeepSeekProtocolConverter>>(),
            _proxyDatabase.DbPath)
        {
            HttpClientFactory = _httpClientFactory,
            HttpProxyUrl = httpProxyUrl
        };

        ProxyResult result;
        if (isAnthropicFormat)
        {
            result = await converter.ProxyAnthropicProtocolAsync(context, endpoint, rawBody, log.Model, context.RequestAborted);
        }
        else
        {
            result = await converter.ProxyOpenAiProtocolAsync(context, endpoint, rawBody, log.Model, context.RequestAborted);
        }

        stopwatch.Stop();
        log.DurationMs = (int)stopwatch.ElapsedMilliseconds;
        // The status is read from the response the converter wrote.
        log.StatusCode = context.Response.StatusCode;
        log.ConversionLog = result.ConversionLog;
        log.PromptTokens = result.PromptTokens;
        log.CompletionTokens = result.CompletionTokens;
        log.TotalTokens = result.TotalTokens;

        // Unlike the converter path, this path neither parses the error body nor records cache
        // token counts.
        if (log.StatusCode >= 400)
        {
            log.IsError = true;
            log.ErrorMessage = $"HTTP {log.StatusCode}";
        }

        _proxyDatabase.LogRequest(log);

        if (log.TotalTokens > 0)
            _ = BroadcastRequestStatsAsync(chatId, log);
    }

    /// <summary>
    /// Any type other than OpenAi, Anthropic included, gets the Anthropic converter; the DeepSeek
    /// types return earlier and never reach this.
    /// </summary>
    private IProtocolConverter ResolveConverter(ProviderType type)
    {
        if (type == ProviderType.OpenAi)
            return new OpenAiProtocolConverter();
        return new AnthropicProtocolConverter();
    }

    /// <summary>
    /// Null or unknown values, e.g. "gemini", map to Anthropic.
    /// </summary>
    private static ProviderType ParseProviderType(string? type) => type?.ToLowerInvariant() switch
    {
        "openai" => ProviderType.OpenAi,
        "deepseek" => ProviderType.DeepSeek,
        "anthropicdeepseek" => ProviderType.AnthropicDeepSeek,
        _ => ProviderType.Anthropic,
    };

    /// <summary>
    /// Relays a GET for the model list to the upstream, forwarding only Authorization and
    /// x-api-key; nothing is written to the database.
    /// </summary>
    private async Task HandleModelsRequest(HttpContext context, string modelName, int chatId)
    {
        var endpoint = ResolveFromModel(modelName);

        if (endpoint is null)
        {
            context.Response.StatusCode = 503;
            await context.Response.WriteAsync(Extensions.Translate("No API endpoint configured"));
            return;
        }

        try
        {
            HttpMessageHandler? handlerToDispose = null;
            HttpClient httpClient;

            var modelHttpProxy = GetHttpProxy(modelName);
            if (!string.IsNullOrEmpty(modelHttpProxy))
            {
                var proxyUri = new Uri(modelHttpProxy);
                var handler = new HttpClientHandler
                {
                    Proxy = new WebProxy(proxyUri),
                    UseProxy = true
                };
                handlerToDispose = handler;
                httpClient = new HttpClient(handler);
            }
            else
            {
                httpClient = _httpClientFactory.CreateClient("ProxyClient");
            }

            try
            {
                // Fixed 30-second limit; a timeout throws TaskCanceledException, which the catch
                // turns into a 502.
                httpClient.Timeout = TimeSpan.FromSeconds(30);

                var url = endpoint.BaseUrl.TrimEnd('/') + "/v1/models";
                using var requestMessage = new HttpRequestMessage(HttpMethod.Get, url);
                var auth = context.Request.Headers.Authorization.FirstOrDefault();
                if (!string.IsNullOrEmpty(auth))
                    requestMessage.Headers.TryAddWithoutValidation("Authorization", auth);
                if (context.Request.Headers.TryGetValue("x-api-key", out var xApiKey))
                    requestMessage.Headers.TryAddWithoutValidation("x-api-key", xApiKey.ToArray());

                using var response = await httpClient.SendAsync(requestMessage);
                var responseBody = await response.Content.ReadAsStringAsync();

                // The upstream status and body are passed through, always labelled as JSON.
                context.Response.StatusCode = (int)response.StatusCode;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(responseBody);
            }
            finally
            {
                handlerToDispose?.Dispose();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Proxy error fetching models");
            context.Response.StatusCode = 502;
            // The error body carries only a message field, without the type field the messages
            // route adds.
            await context.Response.WriteAsync(System.Text.Json.JsonSerializer.Serialize(new
            {
                error = new { message = Extensions.Translate("Proxy error:") + " " + ex.Message }
            }));
        }
    }

    /// <summary>
    /// Reads the upstream event stream one line at a time and forwards each line with a flush so
    /// the client gets events as they arrive, keeping a copy for the log.
    /// </summary>
    private async Task StreamResponseWithTokenExtraction(HttpResponseMessage response, ProxyRequestLog log, HttpContext context, IProtocolConverter converter)
    {
        var responseBuilder = new System.Text.StringBuilder();
        await using var responseStream = await response.Content.ReadAsStreamAsync(context.RequestAborted);

        var reader = new StreamReader(responseStream);
        // Set after CopyResponseHeaders, so it replaces any upstream Content-Type, and before the
        // first write.
        context.Response.ContentType = "text/event-stream";

        while (!reader.EndOfStream)
        {
            var line = await reader.ReadLineAsync(context.RequestAborted);
            if (line is null) break;

            // Only data lines other than the [DONE] marker go to the converter; its converted
            // chunk is discarded, and each reported usage overwrites the last, so the final counts
            // win.
            if (line.StartsWith("data: ") && line != "data: [DONE]")
            {
                var (_, sseUsage) = converter.ProcessStreamChunk(line, log.Model);
                if (sseUsage is not null)
                {
                    log.PromptTokens = sseUsage.PromptTokens;
                    log.CompletionTokens = sseUsage.CompletionTokens;
                    log.TotalTokens = sseUsage.TotalTokens;
                    log.CacheReadTokens = sseUsage.CacheReadTokens;
                    log.CacheWriteTokens = sseUsage.CacheWriteTokens;
                }
            }

            // Blank lines that separate events come back from ReadLineAsync as empty strings and
            // are forwarded as well.
            await context.Response.WriteAsync(line + "\n");
            await context.Response.Body.FlushAsync();

            // AppendLine uses Environment.NewLine, so the logged copy can differ in line endings
            // from what was sent.
            responseBuilder.AppendLine(line);
        }

        log.ResponseBody = responseBuilder.ToString();
        log.ResponseHeaders = SerializeResponseHeaders(response.Headers, response.Content.Headers);
    }

    /// <summary>
    /// Runs unawaited; stats are recorded first, then a fresh scope is used for the broadcast,
    /// which is skipped if EventBroadcastService is not registered.
    /// </summary>
    private async Task BroadcastRequestStatsAsync(int chatId, ProxyRequestLog log)
    {
        try
        {
            await _proxyStatsService.RecordRequestStatsAsync(log);

            using var scope = _scopeFactory.CreateScope();
            var broadcastService = scope.ServiceProvider.GetService<EventBroadcastService>();
            if (broadcastService is not null)
                await broadcastService.BroadcastProxyRequestLogged(chatId, log);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to broadcast proxy request stats for chat {ChatId}", chatId);
        }
    }

    private static void CopyResponseHeaders(HttpResponseMessage from, HttpResponse to)
    {
        // Connection-level headers and Server are not copied; the inner server sets its own.
        var excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "transfer-encoding",
            "connection",
            "keep-alive",
            "server"
        };

        foreach (var header in from.Headers)
        {
            // TryAdd leaves a header untouched if the name is already present.
            if (!excluded.Contains(header.Key))
                to.Headers.TryAdd(header.Key, header.Value.ToArray());
        }

        foreach (var header in from.Content.Headers)
        {
            if (!excluded.Contains(header.Key))
                to.Headers.TryAdd(header.Key, header.Value.ToArray());
        }
    }

    /// <summary>
    /// Credential headers are dropped before the text is stored in the log.
    /// </summary>
    private static string SerializeHeaders(IHeaderDictionary headers)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var h in headers.Where(h =>
            !h.Key.Equals("Authorization", StringComparison.OrdinalIgnoreCase) &&
            !h.Key.Equals("X-Api-Key", StringComparison.OrdinalIgnoreCase)))
        {
            // Each header becomes one line such as "Accept: a, b".
            sb.AppendLine($"{h.Key}: {string.Join(", ", h.Value.Count > 0 ? h.Value.ToArray() : [])}");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Unlike SerializeHeaders, nothing is filtered; the upstream response and content headers are
    /// all kept, one "Name: values" line each.
    /// </summary>
    private static string SerializeResponseHeaders(
        System.Net.Http.Headers.HttpResponseHeaders responseHeaders,
        System.Net.Http.Headers.HttpContentHeaders contentHeaders)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var h in responseHeaders)
        {
            sb.AppendLine($"{h.Key}: {string.Join(", ", h.Value.ToArray())}");
        }
        foreach (var h in contentHeaders)
        {
            sb.AppendLine($"{h.Key}: {string.Join(", ", h.Value.ToArray())}");
        }
        return sb.ToString();
    }
}
