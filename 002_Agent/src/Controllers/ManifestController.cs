/*
 * Serves the web app manifest at the absolute path /manifest.json, outside the api routes and with
 * no Authorize attribute on the controller. The app name comes from ProjectSettingsService, and
 * every URL is built from the request's PathBase so the manifest stays correct when the app is
 * hosted under a sub-path. Icon entries are fixed sizes under /icons, and the 192, 512 and 1024
 * pixel ones are also marked maskable.
 */
using Agent.Services;
using Microsoft.AspNetCore.Mvc;

namespace Agent.Controllers;

[ApiController]
public class ManifestController : ControllerBase
{
    private readonly ProjectSettingsService _projectSettings;

    public ManifestController(ProjectSettingsService projectSettings)
    {
        _projectSettings = projectSettings;
    }

    [HttpGet("/manifest.json")]
    public IActionResult GetManifest()
    {
        var projectName = _projectSettings.GetProjectName();
        // Trimming avoids a double slash. For example, PathBase "/agent/" gives basePath "/agent"
        // and scope "/agent/", and no PathBase gives "" and "/".
        var basePath = Request.PathBase.HasValue ? Request.PathBase.Value.TrimEnd('/') : "";
        var scope = basePath + "/";

        // start_url and scope share the same value, so the installed app opens at the root of its
        // own sub-path.
        var manifest = new
        {
            name = projectName,
            short_name = projectName,
            description = projectName + " - AI-powered development environment",
            start_url = scope,
            display = "standalone",
            background_color = "#000000",
            theme_color = "#4a9eff",
            scope = scope,
            orientation = "any",
            icons = new[]
            {
                new { src = basePath + "/icons/icon-72x72.png", sizes = "72x72", type = "image/png", purpose = "any" },
                new { src = basePath + "/icons/icon-96x96.png", sizes = "96x96", type = "image/png", purpose = "any" },
                new { src = basePath + "/icons/icon-128x128.png", sizes = "128x128", type = "image/png", purpose = "any" },
                new { src = basePath + "/icons/icon-144x144.png", sizes = "144x144", type = "image/png", purpose = "any" },
                new { src = basePath + "/icons/icon-152x152.png", sizes = "152x152", type = "image/png", purpose = "any" },
                new { src = basePath + "/icons/icon-167x167.png", sizes = "167x167", type = "image/png", purpose = "any" },
                new { src = basePath + "/icons/icon-180x180.png", sizes = "180x180", type = "image/png", purpose = "any" },
                new { src = basePath + "/icons/icon-192x192.png", sizes = "192x192", type = "image/png", purpose = "any maskable" },
                new { src = basePath + "/icons/icon-384x384.png", sizes = "384x384", type = "image/png", purpose = "any" },
                new { src = basePath + "/icons/icon-512x512.png", sizes = "512x512", type = "image/png", purpose = "any maskable" },
                new { src = basePath + "/icons/icon-1024x1024.png", sizes = "1024x1024", type = "image/png", purpose = "any maskable" }
            }
        };

        // System.Text.Json keeps the anonymous property names exactly as written, such as
        // short_name and theme_color, which matches the manifest's snake_case keys.
        return Content(System.Text.Json.JsonSerializer.Serialize(manifest), "application/manifest+json");
    }
}
