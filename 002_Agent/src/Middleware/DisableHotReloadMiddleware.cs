/*
 * Lets /_framework, /_blazor and websocket upgrade requests through untouched. It answers /_vs
 * paths with an empty 404 and never calls later middleware for them. For any other request it adds
 * two marker headers and removes X-SourceMap before continuing.
 */
using Microsoft.AspNetCore.Http;

namespace Agent.Middleware;

public class DisableHotReloadMiddleware
{
    private readonly ILogger<DisableHotReloadMiddleware> _logger;
    private readonly RequestDelegate _next;

    public DisableHotReloadMiddleware(RequestDelegate next, ILogger<DisableHotReloadMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var path = context.Request.Path;

        // NEVER intercept dotnet watch / Blazor framework paths — let them pass through to other middleware
        if (path.StartsWithSegments("/_framework") ||
            path.StartsWithSegments("/_blazor") ||
            (context.Request.Headers.ContainsKey("Upgrade") &&
             context.Request.Headers["Upgrade"] == "websocket"))
        {
            await _next(context);
            return;
        }

        // The response body stays empty, and the pipeline stops here.
        if (path.StartsWithSegments("/_vs"))
        {
            _logger.LogInformation("Hot reload request detected and blocked: {Path}", path);
            context.Response.StatusCode = 404;
            return;
        }

        // Set before _next because response headers can no longer be changed once later middleware
        // starts the response. Removing X-SourceMap only affects a header already present at this
        // point, not one added further down.
        context.Response.Headers["X-HotReload-Disabled"] = "true";
        context.Response.Headers["X-Disable-Browser-Refresh"] = "true";
        context.Response.Headers.Remove("X-SourceMap");

        await _next(context);
    }
}
