using Agent.Models;
using System.Text.Json;

namespace Agent.Services.License;

/// <summary>
/// Holds the most recent licence status in memory; callers read the cached value and it changes
/// only through LoadLicense or UpdateLicense.
/// </summary>
public class LicenseService
{
    private readonly ILogger<LicenseService> _logger;
    private LicenseStatus _cachedStatus;

    public LicenseService(ILogger<LicenseService> logger)
    {
        _logger = logger;
        // Until LoadLicense runs the status reports invalid and expired.
        _cachedStatus = new LicenseStatus
        {
            IsValid = false,
            License = null,
            ErrorMessage = Extensions.Translate("License not loaded", null, null),
            DaysRemaining = 0,
            IsTrial = false,
            IsExpired = true,
            IsPerpetual = false,
            IsService = false,
            IsCompany = false
        };
    }

    public void LoadLicense(string workspacePath)
    {
        // The source may be a file path or the licence text itself; a path is detected by
        // File.Exists below.
        var licenseSource = ResolveLicenseSource(workspacePath);

        if (string.IsNullOrEmpty(licenseSource))
        {
            _cachedStatus = new LicenseStatus
            {
                IsValid = false,
                License = null,
                ErrorMessage = Extensions.Translate("No license file found. Place a license key in license.txt, pass --license argument, or set AGENT_LICENSE environment variable to license key or license key file path.", null, null),
                DaysRemaining = 0,
                IsTrial = false,
                IsExpired = true,
                IsPerpetual = false,
                IsService = false,
                IsCompany = false
            };
            LogStatus();
            return;
        }

        // If source is a file path, read its content
        if (File.Exists(licenseSource))
        {
            try
            {
                licenseSource = File.ReadAllText(licenseSource).Trim();
            }
            catch (Exception ex)
            {
                // The error message then includes the path, since licenseSource still holds it
                // when reading fails.
                _logger.LogWarning(ex, "Failed to read license file: {Path}", licenseSource);
                _cachedStatus = new LicenseStatus
                {
                    IsValid = false,
                    License = null,
                    ErrorMessage = Extensions.Translate("Failed to read license file: {rawLicense}", null,
                        new Dictionary<string, string> { ["rawLicense"] = licenseSource }),
                    DaysRemaining = 0,
                    IsTrial = false,
                    IsExpired = true,
                    IsPerpetual = false,
                    IsService = false,
                    IsCompany = false
                };
                LogStatus();
                return;
            }
        }

        // Now parse the raw license string (could be from file or env var)
        var (license, isValid, errorMessage) = LicenseSerializer.DeserializeAndVerify(licenseSource);

        if (!isValid || license == null)
        {
            _cachedStatus = new LicenseStatus
            {
                IsValid = false,
                License = null,
                ErrorMessage = Extensions.Translate(errorMessage, null, null),
                DaysRemaining = 0,
                IsTrial = false,
                IsExpired = true,
                IsPerpetual = false,
                IsService = false,
                IsCompany = false
            };
            LogStatus();
            return;
        }

        // Product ID check: if the license specifies products, ensure this
        // product is among them. An empty/null product list is treated as
        // a wildcard for backward compatibility.
        if (!CoversThisProduct(license))
        {
            // A product mismatch keeps the parsed licence but marks it invalid and not expired.
            _cachedStatus = new LicenseStatus
            {
                IsValid = false,
                License = license,
                ErrorMessage = GetProductMismatchError(),
                DaysRemaining = 0,
                IsTrial = false,
                IsExpired = false,
                IsPerpetual = false,
                IsService = false,
                IsCompany = false
            };
            LogStatus();
            return;
        }

        // License is valid — check expiration
        var now = DateTime.UtcNow;
        var isPerpetual = license.EndDate == null;
        // EndDate.Value is safe here because isPerpetual short-circuits when EndDate is null.
        var isExpired = !isPerpetual && license.EndDate.Value < now;
        // Days truncates, so under 24 hours left reports 0; an expired licence gets a negative
        // count.
        var daysRemaining = isPerpetual
            ? int.MaxValue
            : (license.EndDate.Value - now).Days;

        var licenseType = license.LicenseType?.Trim() ?? "";
        // Unknown licence types leave all three type flags false.
        _cachedStatus = new LicenseStatus
        {
            IsValid = !isExpired,
            License = license,
            ErrorMessage = isExpired
                ? Extensions.Translate("License has expired", null, null)
                : "",
            DaysRemaining = daysRemaining,
            IsTrial = string.Equals(licenseType, "Trial", StringComparison.OrdinalIgnoreCase),
            IsExpired = isExpired,
            IsPerpetual = isPerpetual,
            IsService = string.Equals(licenseType, "Service", StringComparison.OrdinalIgnoreCase),
            IsCompany = string.Equals(licenseType, "Company", StringComparison.OrdinalIgnoreCase)
        };

        LogStatus();
    }

    /// <summary>
    /// Resolve the raw license source string from multiple input sources
    /// in priority order: license.txt file, --license CLI arg,
    /// AGENT_LICENSE environment variable.
    /// Returns the license file path or license key string, or null if none found.
    /// </summary>
    private string ResolveLicenseSource(string workspacePath)
    {
        // 1. Check license.txt in workspace
        var brand = BrandService.Current.CurrentBrand;
        // A workspace file takes priority over the argument and environment, so a saved key
        // overrides them.
        var originalFile = Path.Combine(workspacePath, brand.FolderName, "license.txt");
        if (File.Exists(originalFile))
        {
            _logger.LogInformation("Loading license from: {Path}", originalFile);
            return originalFile;
        }

        // 2. Check --license CLI argument
        var licenseArg = BrandService.GetEnv("LICENSE_ARG");
        if (!string.IsNullOrEmpty(licenseArg))
        {
            _logger.LogInformation("Loading license from --license argument");
            return licenseArg;
        }

        // 3. Check AGENT_LICENSE environment variable
        var masterEnv = BrandService.GetEnv("LICENSE");
        if (!string.IsNullOrEmpty(masterEnv))
        {
            _logger.LogInformation("Loading license from AGENT_LICENSE environment variable");
            return masterEnv;
        }

        _logger.LogWarning("No license source found (checked license.txt, --license arg, AGENT_LICENSE env var)");
        return null;
    }

    /// <summary>
    /// Get the current license status.
    /// </summary>
    public LicenseStatus GetLicenseStatus()
    {
        return _cachedStatus;
    }

    /// <summary>
    /// Get license info (null if not loaded or invalid).
    /// </summary>
    public Agent.Models.License? GetLicense()
    {
        return _cachedStatus?.License;
    }

    /// <summary>
    /// Check if license is currently valid.
    /// </summary>
    public bool IsValid()
    {
        return _cachedStatus?.IsValid ?? false;
    }

    /// <summary>
    /// Update license from new license string or file path and save to license.txt.
    /// Accepts either a base64 license string or a path to a license file.
    /// </summary>
    public (bool success, string errorMessage, LicenseStatus status) UpdateLicense(
        string licenseData,
        string workspacePath)
    {
        if (string.IsNullOrWhiteSpace(licenseData))
        {
            return (false, Extensions.Translate("License data is empty", null, null), _cachedStatus);
        }

        // If input looks like a file path, read the file content
        var rawLicense = licenseData.Trim();
        // A trimmed input that names an existing file is read as the licence; otherwise it is
        // taken as the key itself.
        if (File.Exists(rawLicense))
        {
            try
            {
                rawLicense = File.ReadAllText(rawLicense).Trim();
            }
            catch (Exception ex)
            {
                return (false, Extensions.Translate("Failed to read file: {message}", null,
                    new Dictionary<string, string> { ["message"] = ex.Message }), _cachedStatus);
            }
        }

        // Validate the license
        var (license, isValid, errorMessage) = LicenseSerializer.DeserializeAndVerify(rawLicense);

        // On any failure the old status is returned unchanged and nothing is written.
        if (!isValid || license == null)
        {
            return (false, Extensions.Translate("Invalid license: {error}", null,
                new Dictionary<string, string> { ["error"] = errorMessage }), _cachedStatus);
        }

        // Product ID check: reject licenses that don't cover this product.
        // An empty/null product list is accepted as wildcard for backward compatibility.
        if (!CoversThisProduct(license))
        {
            return (false, GetProductMismatchError(), _cachedStatus);
        }

        // Save to license.txt
        var brand = BrandService.Current.CurrentBrand;
        var licenseDir = Path.Combine(workspacePath, brand.FolderName);
        Directory.CreateDirectory(licenseDir);

        var originalFile = Path.Combine(licenseDir, "license.txt");
        try
        {
            // Stores the licence text, never the path, so later loads read the key directly.
            File.WriteAllText(originalFile, rawLicense);
        }
        catch (Exception ex)
        {
            return (false, Extensions.Translate("Failed to write license file: {message}", null,
                new Dictionary<string, string> { ["message"] = ex.Message }), _cachedStatus);
        }

        // Reload
        LoadLicense(workspacePath);

        return (true, "", _cachedStatus);
    }

    private static bool CoversThisProduct(Agent.Models.License license)
    {
        var products = license.Products;
        // A null or empty product list matches every product.
        if (products == null || products.Count == 0)
            return true;

        var productName = BrandService.Current.CurrentBrand.BaseProductName;
        // Comparison trims entries and ignores case; null entries never match.
        return products.Any(p => string.Equals(p?.Trim(), productName, StringComparison.OrdinalIgnoreCase));
    }

    private static string GetProductMismatchError()
    {
        var productName = BrandService.Current.CurrentBrand.BaseProductName;
        return Extensions.Translate("License does not cover {product}", null,
            new Dictionary<string, string> { ["product"] = productName });
    }

    private void LogStatus()
    {
        if (_cachedStatus.IsValid)
        {
            var daysText = _cachedStatus.IsPerpetual
                ? "perpetual"
                : $"{_cachedStatus.DaysRemaining} days remaining";
            // The null-forgiving License is safe because every valid status is built with a
            // licence.
            _logger.LogInformation(
                "License valid: {Type}, Licensed to: {Name}, {Days}",
                _cachedStatus.License!.LicenseType,
                _cachedStatus.License.LicensedTo,
                daysText
            );
        }
        else
        {
            _logger.LogWarning("License INVALID: {Error}",
                _cachedStatus.ErrorMessage);
        }
    }
}
