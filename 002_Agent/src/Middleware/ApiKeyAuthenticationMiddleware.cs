/*
 * Checks an API key sent in the X-API-Key header against the API_KEY value from
 * BrandService.GetEnv, by comparing the lowercase SHA-256 hex of the supplied key with that value.
 * Paths under /api/remote are strict: they get a 503 when no value is configured and a 401 when
 * the key is missing or wrong. Paths in the extra prefix list also accept an api_key query
 * parameter. There, a matching key sets a principal with the Manager role and a wrong key gets a
 * 401. A missing key, or no configured value, lets the request continue without a principal. Every
 * other path passes through untouched.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Agent.Services;
using Microsoft.AspNetCore.Http;

namespace Agent.Middleware;

public class ApiKeyAuthenticationMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<ApiKeyAuthenticationMiddleware> _logger;
    private const string ApiKeyHeaderName = "X-API-Key";
    private const string RemoteApiPathPrefix = "/api/remote";

    public ApiKeyAuthenticationMiddleware(RequestDelegate next, ILogger<ApiKeyAuthenticationMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    /// <summary>
    /// Hashes the UTF-8 bytes and returns 64 lowercase hex characters. Callers lowercase the
    /// configured value too, so an uppercase hex value still matches.
    /// </summary>
    private static string ComputeSha256Hash(string input)
    {
        using var sha256 = SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(input);
        var hashBytes = sha256.ComputeHash(bytes);
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }

    /// <summary>
    /// Matched by whole segment. This is why "/api/skills-settings" is listed on its own:
    /// "/api/skills" does not cover it, just as "/api/chat" does not cover "/api/chats".
    /// </summary>
    private static readonly string[] ExtraApiKeyPathPrefixes =
    {
        "/api/chats",
        "/api/chat",
        "/svelteChatHub",
        "/api/skills",
        "/api/models",
        "/api/autofix",
        "/api/settings",
        "/api/skills-settings",
        "/api/git",
        "/api/MessageQueue",
        "/api/analytics",
        "/api/speechrecognition",
        "/api/chat-labels",
        "/api/files",
    };

    public async Task InvokeAsync(HttpContext context)
    {
        // The configured value is compared with the hash of the supplied key. It must therefore
        // hold the hex SHA-256 of the key, not the key itself.
        var apiKeySalt = BrandService.GetEnv("API_KEY");

        // Check if the path is under /api/remote
        if (context.Request.Path.StartsWithSegments(RemoteApiPathPrefix))
        {
            if (string.IsNullOrEmpty(apiKeySalt))
            {
                _logger.LogWarning("Remote API access attempted but API is disabled (no API key set)");
                context.Response.StatusCode = 503;
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.WriteAsync("{\"error\":\"Remote API is disabled\",\"message\":\"AGENT_API_KEY environment variable is not set\"}");
                return;
            }

            // Get API key from header
            var providedApiKey = context.Request.Headers[ApiKeyHeaderName].FirstOrDefault();
            // A missing header turns into "", which never equals the non-empty configured value.
            // So a missing key ends in the same 401 as a wrong key.
            var hashedApiKey = string.IsNullOrEmpty(providedApiKey) ? "" : ComputeSha256Hash(providedApiKey);

            // Validate the key against the configured hash
            if (hashedApiKey != apiKeySalt.ToLowerInvariant())
            {
                _logger.LogWarning("Remote API access attempted with invalid or missing API key from {RemoteIpAddress}",
                    context.Connection.RemoteIpAddress);
                context.Response.StatusCode = 401;
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.WriteAsync("{\"error\":\"Unauthorized\",\"message\":\"Invalid or missing API key\"}");
                return;
            }

            _logger.LogDebug("Remote API request authenticated successfully for {Path}", context.Request.Path);
        }
        else if (IsExtraApiKeyPath(context.Request.Path))
        {
            // When both are present, the header wins over the query parameter.
            var providedApiKey = context.Request.Headers[ApiKeyHeaderName].FirstOrDefault()
                                 ?? context.Request.Query["api_key"].FirstOrDefault();

            // With no key supplied, or no value configured, no principal is set and the request
            // goes on. Whatever authorization runs later decides what such a request may do.
            if (!string.IsNullOrEmpty(providedApiKey) && !string.IsNullOrEmpty(apiKeySalt))
            {
                var hashedApiKey = ComputeSha256Hash(providedApiKey);

                if (hashedApiKey == apiKeySalt.ToLowerInvariant())
                {
                    var apiKeyIdentity = new ClaimsIdentity("ApiKey");
                    apiKeyIdentity.AddClaim(new Claim(ClaimTypes.Name, "api-key"));
                    apiKeyIdentity.AddClaim(new Claim(ClaimTypes.Role, "Manager"));
                    // Replaces any principal already on the context for the rest of the pipeline.
                    context.User = new ClaimsPrincipal(apiKeyIdentity);

                    _logger.LogDebug("API-key authenticated request for {Path}", context.Request.Path);
                }
                else
                {
                    _logger.LogWarning("API-key access attempted with invalid key for {Path} from {RemoteIpAddress}",
                        context.Request.Path, context.Connection.RemoteIpAddress);
                    await WriteUnauthorizedAsync(context);
                    return;
                }
            }
        }

        // Reached by authenticated remote requests, by extra-prefix requests that matched or
        // carried no key, and by all other paths.
        await _next(context);
    }

    private static bool IsExtraApiKeyPath(PathString path)
    {
        foreach (var prefix in ExtraApiKeyPathPrefixes)
        {
            if (path.StartsWithSegments(prefix))
                return true;
        }
        return false;
    }

    private static async Task WriteUnauthorizedAsync(HttpContext context)
    {
        context.Response.StatusCode = 401;
        context.Response.ContentType = "application/json; charset=utf-8";
        await context.Response.WriteAsync("{\"error\":\"Unauthorized\",\"message\":\"Invalid or missing API key\"}");
    }
}
