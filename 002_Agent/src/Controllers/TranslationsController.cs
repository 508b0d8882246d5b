/*
 * Returns the current brand details to the frontend in one GET that AllowAnonymous lets callers
 * reach without signing in. For locales other than en-US, it also returns the raw content of the
 * translation file.
 */
using Agent.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;

namespace Agent.Controllers;

[ApiController]
[Route("api/translations")]
public class TranslationsController : ControllerBase
{
    private readonly ILogger<TranslationsController> _logger;
    private readonly BrandService _brandService;

    public TranslationsController(ILogger<TranslationsController> logger, BrandService brandService)
    {
        _logger = logger;
        _brandService = brandService;
    }

    /// <summary>
    /// Get translations for frontend
    /// </summary>
    [HttpGet]
    [AllowAnonymous]
    public IActionResult GetTranslations()
    {
        try
        {
            var brand = _brandService.CurrentBrand;
            string rawJson = "";
            // en-US returns before any file read, so rawFile is always an empty string for that
            // locale.
            if (brand.Locale == "en-US")
            {
                return Ok(new
                {
                    brand = new { brandName = brand.BrandName, productName = brand.ProductName, exeName = brand.ExeName, folderName = brand.FolderName, envPrefix = brand.EnvPrefix, websiteDomain = brand.WebsiteDomain, locale = brand.Locale, documentationBase = brand.DocumentationBase },
                    rawFile = rawJson
                });
            }

            // Any failure while reading the file is ignored and leaves rawFile empty, so a missing
            // or unreadable translation file does not fail the request.
            try { rawJson = TranslationService.Current.GetRawTranslationFileContent(); } catch { }
            return Ok(new
            {
                brand = new { brandName = brand.BrandName, productName = brand.ProductName, exeName = brand.ExeName, folderName = brand.FolderName, envPrefix = brand.EnvPrefix, websiteDomain = brand.WebsiteDomain, locale = brand.Locale, documentationBase = brand.DocumentationBase },
                rawFile = rawJson
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get translations");
            return StatusCode(500, new { error = "Failed to load translations".Translate() });
        }
    }
}
