/*
 * Logs a start entry and a finish entry for each request whose path is under /api/analytics, and
 * passes every other request straight on. Each entry holds the method, the path and the query
 * string, with any api_key value masked. The finish entry also holds the status code and the
 * elapsed milliseconds. It is written in a finally block, so it still appears when later
 * middleware throws.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;

namespace Agent.Middleware;

public class AnalyticsLoggingMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<AnalyticsLoggingMiddleware> _logger;

    public AnalyticsLoggingMiddleware(
        RequestDelegate next,
        ILogger<AnalyticsLoggingMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // Matching is by whole segment: "/api/analytics/daily" is logged, but "/api/analyticsX" is
        // not.
        if (!context.Request.Path.StartsWithSegments("/api/analytics"))
        {
            await _next(context);
            return;
        }

        var method = context.Request.Method;
        var path = context.Request.Path.Value ?? "/";
        var query = context.Request.QueryString.HasValue
            ? RedactApiKey(context.Request.QueryString.Value ?? "")
            : "";
        var stopwatch = Stopwatch.StartNew();

        _logger.LogInformation(
            "Analytics request started: {Method} {Path}{Query}",
            method,
            path,
            query);

        try
        {
            await _next(context);
        }
        finally
        {
            _logger.LogInformation(
                "Analytics request finished: {Method} {Path}{Query} -> {StatusCode} in {ElapsedMs} ms",
                method,
                path,
                query,
                context.Response.StatusCode,
                stopwatch.ElapsedMilliseconds);
        }
    }

    private static string RedactApiKey(string query)
    {
        // The match ignores case and keeps the "?api_key=" or "&api_key=" prefix through $1,
        // replacing only the value up to the next "&". For example, "?x=1&API_KEY=abc&y=2" becomes
        // "?x=1&API_KEY=***&y=2".
        return Regex.Replace(query, "(?i)([?&]api_key=)[^&]*", "$1***");
    }
}
