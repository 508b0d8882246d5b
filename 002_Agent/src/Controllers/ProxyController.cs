/*
 * Serves authorized, read-only HTTP endpoints under api/proxy that report the proxy's listening
 * port and browse the request logs kept in ProxyDatabase. Each handler passes its route and query
 * values unchanged to one ProxyDatabase query and projects the returned records into anonymous
 * JSON objects with camelCase field names and ISO 8601 "o" timestamps. The endpoints differ in how
 * much of a record they expose: the log and chat lists carry counters only, while the per-chat
 * message view and the single-log detail add error text, bodies and the conversion log. The chat
 * list also prices each chat through PricingService from its summed token counts.
 */
using Agent;
using Agent.Services;
using Agent.Services.Proxy;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Agent.Controllers;

[ApiController]
[Route("api/proxy")]
[Authorize]
public class ProxyController : ControllerBase
{
    private readonly ProxyDatabase _proxyDatabase;
    /// <summary>
    /// Only this provider's nullable Port feeds the status endpoint; no other state is kept between
    /// requests.
    /// </summary>
    private readonly IProxyPortProvider _proxyPortProvider;
    private readonly PricingService _pricingService;

    public ProxyController(ProxyDatabase proxyDatabase, IProxyPortProvider proxyPortProvider, PricingService pricingService)
    {
        _proxyDatabase = proxyDatabase;
        _proxyPortProvider = proxyPortProvider;
        _pricingService = pricingService;
    }

    [HttpGet("status")]
    public IActionResult GetProxyStatus()
    {
        // Enabled is derived from whether Port has a value, so a null port gives enabled false and
        // port null in the same response.
        return Ok(new 
        { 
            enabled = _proxyPortProvider.Port.HasValue, 
            port = _proxyPortProvider.Port 
        });
    }

    [HttpGet("logs")]
    public IActionResult GetRequestLogs(
        [FromQuery] int? chatId = null,
        [FromQuery] string? model = null,
        [FromQuery] string? modelName = null,
        [FromQuery] DateTime? from = null,
        [FromQuery] DateTime? to = null,
        [FromQuery] bool? errorsOnly = null,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50)
    {
        // Every filter is optional and passed through as given; without query values, page
        // defaults to 1 and pageSize to 50.
        var logs = _proxyDatabase.GetRequestLogs(chatId, model, modelName, from, to, errorsOnly, page, pageSize);
        
        // The list projection leaves out error messages, headers and bodies, so list rows stay
        // small; the full record is fetched from logs/{requestId}.
        return Ok(logs.Select(l => new
        {
            requestId = l.RequestId,
            timestamp = l.Timestamp.ToString("o"),
            chatId = l.ChatId,
            modelName = l.ModelName,
            model = l.Model,
            providerType = l.ProviderType,
            promptTokens = l.PromptTokens,
            completionTokens = l.CompletionTokens,
            totalTokens = l.TotalTokens,
            cacheReadTokens = l.CacheReadTokens,
            cacheWriteTokens = l.CacheWriteTokens,
            durationMs = l.DurationMs,
            isStreaming = l.IsStreaming,
            isError = l.IsError,
            statusCode = l.StatusCode,
            messagesCount = l.MessagesCount
        }));
    }

    [HttpGet("chats")]
    public IActionResult GetDistinctChats(
        [FromQuery] string? model = null,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50)
    {
        // Chats are grouped by the database, optionally limited to one model, and paged with the
        // same 1 and 50 defaults as the log list.
        var chats = _proxyDatabase.GetDistinctChats(model, page, pageSize);

        // CalculateCostBreakdown takes cache-write tokens before cache-read tokens, the reverse of
        // the order the totals appear in this object, so the arguments must not be reordered to
        // match the properties.
        return Ok(chats.Select(c => new
        {
            chatId = c.ChatId,
            modelName = c.ModelName,
            requestCount = c.RequestCount,
            firstRequest = c.FirstRequest.ToString("o"),
            lastRequest = c.LastRequest.ToString("o"),
            model = c.Model,
            totalPromptTokens = c.TotalPromptTokens,
            totalCompletionTokens = c.TotalCompletionTokens,
            totalCacheReadTokens = c.TotalCacheReadTokens,
            totalCacheWriteTokens = c.TotalCacheWriteTokens,
            hasErrors = c.HasErrors,
            totalCost = _pricingService.CalculateCostBreakdown(
                    c.TotalPromptTokens, c.TotalCompletionTokens,
                    c.TotalCacheWriteTokens, c.TotalCacheReadTokens,
                    c.ModelName).TotalCost,
        }));
    }

    [HttpGet("chats/{chatId}/messages")]
    public IActionResult GetChatMessages(
        int chatId,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50)
    {
        // The chatId comes from the route, and paging works the same way as in the other list
        // endpoints.
        var messages = _proxyDatabase.GetChatMessages(chatId, page, pageSize);

        // This view is the only one here that also returns request and response headers next to
        // the bodies, errors and conversion log of every message.
        return Ok(messages.Select(m => new
        {
            requestId = m.RequestId,
            timestamp = m.Timestamp.ToString("o"),
            chatId = m.ChatId,
            modelName = m.ModelName,
            model = m.Model,
            providerType = m.ProviderType,
            promptTokens = m.PromptTokens,
            completionTokens = m.CompletionTokens,
            totalTokens = m.TotalTokens,
            cacheReadTokens = m.CacheReadTokens,
            cacheWriteTokens = m.CacheWriteTokens,
            durationMs = m.DurationMs,
            isStreaming = m.IsStreaming,
            isError = m.IsError,
            statusCode = m.StatusCode,
            errorMessage = m.ErrorMessage,
            errorDetails = m.ErrorDetails,
            messagesCount = m.MessagesCount,
            requestHeaders = m.RequestHeaders,
            requestBody = m.RequestBody,
            responseHeaders = m.ResponseHeaders,
            responseBody = m.ResponseBody,
            conversionLog = m.ConversionLog
        }));
    }

    [HttpGet("logs/{requestId}")]
    public IActionResult GetRequestLogDetail(string requestId)
    {
        var log = _proxyDatabase.GetRequestLogDetail(requestId);
        // An unknown requestId becomes a 404 whose error text passes through Translate.
        if (log == null)
        {
            return NotFound(new { error = "Request log not found".Translate() });
        }

        // The detail includes bodies and the conversion log but no header fields, unlike the
        // per-chat message view.
        return Ok(new
        {
            requestId = log.RequestId,
            timestamp = log.Timestamp.ToString("o"),
            chatId = log.ChatId,
            modelName = log.ModelName,
            model = log.Model,
            providerType = log.ProviderType,
            promptTokens = log.PromptTokens,
            completionTokens = log.CompletionTokens,
            totalTokens = log.TotalTokens,
            cacheReadTokens = log.CacheReadTokens,
            cacheWriteTokens = log.CacheWriteTokens,
            durationMs = log.DurationMs,
            isStreaming = log.IsStreaming,
            isError = log.IsError,
            statusCode = log.StatusCode,
            errorMessage = log.ErrorMessage,
            errorDetails = log.ErrorDetails,
            messagesCount = log.MessagesCount,
            requestBody = log.RequestBody,
            responseBody = log.ResponseBody,
            conversionLog = log.ConversionLog
        });
    }
}
