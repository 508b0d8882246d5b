using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Extensions.Logging;
namespace Agent.Controllers;

/// <summary>
/// Issues 90-day HMAC-SHA256 tokens for three sign-in paths: manager password, brand-configured
/// login, and the SSO proxy. All three share one key from the JWT persistence service, so a token
/// from any path passes validation alike.
/// </summary>
[ApiController]
[Route("api/[controller]")]
public class AuthController : ControllerBase
{
    // Flag to track if using default credentials - exposed as internal field
    internal static bool IsUsingDefaultCredentials = false;

    private readonly Services.IJwtPersistenceService _jwtService;
    private readonly ILogger<AuthController> _logger;
    private readonly Services.BrandService _brandService;

    public AuthController(ILogger<AuthController> logger, IConfiguration configuration, Services.IJwtPersistenceService jwtService, Services.BrandService brandService)
    {
        _logger = logger;
        _jwtService = jwtService;
        _brandService = brandService;
    }

    /// <summary>
    /// Only the exact "Bearer " prefix (case-sensitive, one space) is accepted; any other scheme,
    /// or a missing header, yields null and validation answers 401.
    /// </summary>
    private string? GetTokenFromRequest()
    {
        string? authHeader = HttpContext.Request.Headers["Authorization"].FirstOrDefault();
        if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer "))
            return authHeader.Substring("Bearer ".Length).Trim();
        return null;
    }

    /// <summary>
    /// Output is lowercase hex, 64 characters. The stored hashes are lowercased before comparison,
    /// so configured values may be in either case, but must be unsalted SHA-256 of the UTF-8
    /// password.
    /// </summary>
    private string ComputeSha256Hash(string input)
    {
        using (var sha256 = System.Security.Cryptography.SHA256.Create())
        {
            byte[] bytes = Encoding.UTF8.GetBytes(input);
            byte[] hashBytes = sha256.ComputeHash(bytes);
            return Convert.ToHexString(hashBytes).ToLowerInvariant();
        }
    }

    // Constant-time token comparison so the SSO proxy token can't be
    // probed by response-time analysis.
    private static bool SsoTokenMatches(string provided, string expected)
    {
        // FixedTimeEquals returns false at once when lengths differ, so only the content
        // comparison is constant-time. A null on either side compares as empty.
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(provided ?? ""),
            Encoding.UTF8.GetBytes(expected ?? ""));
    }

    /// <summary>
    /// The key bytes come from ASCII encoding of the stored key; validation must encode the same
    /// way or signatures will not match. The "/" audience must equal ValidAudiences in
    /// ValidateToken.
    /// </summary>
    private string GenerateJwtToken(string login, string role = "User") {
        var tokenHandler = new JwtSecurityTokenHandler();
        var jwtKey = _jwtService.GetOrCreateJwtKey();
        var key = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(jwtKey));
        var tokenDescriptor = new SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity(new[] {
                new Claim(ClaimTypes.Name, login),
                new Claim(ClaimTypes.Role, role)
            }),
            Expires = DateTime.UtcNow.AddDays(90),
            SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.HmacSha256),
            Audience = "/",
        };
        var token = tokenHandler.CreateToken(tokenDescriptor);
        return tokenHandler.WriteToken(token);
    }

    [HttpPost("login")]
    [AllowAnonymous]
    public IActionResult Login([FromBody] LoginRequest request)
    {
        try
        {
            // Check for manager password first
            string? managerPasswordHash = Environment.GetEnvironmentVariable("MANAGER_PASSWORD");
            
            // The manager path is taken only when MANAGER_PASSWORD is set and the login is exactly
            // "manager". With the variable unset, a "manager" login falls through to the brand
            // credentials check.
            if (!string.IsNullOrEmpty(managerPasswordHash) && request.Login == "manager")
            {
                // Check if manager password matches
                string providedPasswordHash = ComputeSha256Hash(request.Password);
                if (providedPasswordHash == managerPasswordHash.ToLowerInvariant())
                {
                    var managerToken = GenerateJwtToken("manager", "Manager");
                    // 7776000 seconds is 90 × 86400, matching Expires in GenerateJwtToken; change
                    // both together.
                    return Ok(new { token = managerToken, expiresIn = 7776000 });
                }
                else
                {
                    // Manager password set but login failed. We deliberately do NOT
                    // fall through to the brand env vars here: the operator has
                    // already chosen the manager-password path.
                    _logger.LogWarning("Failed manager login attempt");
                    return Unauthorized(new { error = "Invalid credentials".Translate() });
                }
            }

            // Brand-prefixed env vars hold the credentials. If either is
            // missing, authentication is not configured — refuse login and
            // tell the operator to supply real credentials.
            string? expectedLogin = _brandService.GetEnvVar("LOGIN");
            string? expectedPasswordHash = _brandService.GetEnvVar("PASSWORD");

            // Empty counts as unset, so an empty password-hash variable blocks every non-manager
            // login with 400 rather than 401.
            if (string.IsNullOrEmpty(expectedLogin) || string.IsNullOrEmpty(expectedPasswordHash))
            {
                return BadRequest(new {
                    error = "Authentication is not configured. Set AGENT_LOGIN and AGENT_PASSWORD environment variables.".Translate(null, new Dictionary<string, string> {
                        ["prefix"] = _brandService.CurrentBrand.EnvPrefix
                    })
                });
            }

            // Compute the SHA256 hash of the provided password
            string computedHash = ComputeSha256Hash(request.Password);

            // Validate against real credentials
            if (request.Login != expectedLogin || computedHash != expectedPasswordHash.ToLowerInvariant())
            {
                // Logs the submitted login verbatim, including on failed attempts.
                _logger.LogWarning("Failed login attempt for user: {Login}", request.Login);
                return Unauthorized(new { error = "Invalid credentials".Translate() });
            }

            // Generate JWT token
            var token = GenerateJwtToken(expectedLogin, "User");

            // The token subject is the configured login, which the check above has already made
            // equal to the request login.
            return Ok(new { token = token, expiresIn = 7776000 }); // 90 days in seconds
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during login");
            return StatusCode(500, new { error = "Internal server error".Translate() });
        }
    }

    // SSO login: a reverse proxy that has authenticated the user injects a
    // shared token (X-SSO-Token, must equal SSO_PROXY_TOKEN) plus the SSO
    // identity in the Remote-User / Remote-Groups headers. If the token and
    // SSO_PROXY_TOKEN are both set and the token matches, mint a real JWT
    // (same as a normal /login) so the rest of the API treats the request
    // exactly like a password login. Trust model is "reverse proxy adds the
    // header"; SSO_PROXY_TOKEN is the secret that authenticates the proxy itself.
    [HttpGet("sso-login")]
    [AllowAnonymous]
    public IActionResult SsoLogin()
    {
        string? expectedToken = Environment.GetEnvironmentVariable("SSO_PROXY_TOKEN");
        if (string.IsNullOrEmpty(expectedToken))
        {
            // SSO_PROXY_TOKEN unset → this instance is not configured for SSO.
            return NotFound();
        }

        // A missing header becomes an empty string. Because expectedToken is non-empty here, the
        // comparison then fails.
        string providedToken = Request.Headers["X-SSO-Token"].FirstOrDefault() ?? "";
        if (!SsoTokenMatches(providedToken, expectedToken))
        {
            return Unauthorized();
        }

        // Remote-User is checked only after the proxy token matches, so a forged identity header
        // without the secret never reaches token creation.
        string sub = (Request.Headers["Remote-User"].FirstOrDefault() ?? "").Trim();
        if (string.IsNullOrEmpty(sub))
        {
            return Unauthorized();
        }

        // Membership in the "manager" group maps to the Manager role;
        // everything else is a regular User.
        string groupsHeader = Request.Headers["Remote-Groups"].FirstOrDefault() ?? "";
        // Example: "admins, Manager ,," splits to ["admins","Manager"], and the case-insensitive
        // match gives the Manager role.
        var groups = groupsHeader.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        string role = groups.Any(g => string.Equals(g, "manager", StringComparison.OrdinalIgnoreCase))
            ? "Manager"
            : "User";

        var token = GenerateJwtToken(sub, role);
        return Ok(new { token = token, expiresIn = 7776000 });
    }

    // Report whether backend is using default credentials
    [HttpGet("credential-status")]
    [AllowAnonymous]
    public IActionResult GetCredentialStatus()
    {
        // Reports the static flag as it stands. In this controller nothing else sets it, so it
        // stays false unless other code assigns it.
        return Ok(new { isUsingDefaultCredentials = IsUsingDefaultCredentials, source = "code" });
    }

    // Validates whether the token in the Authorization header is valid
    [HttpPost("validate")]
    [AllowAnonymous]
    public IActionResult ValidateToken()
    {
        var token = GetTokenFromRequest();
        if (string.IsNullOrEmpty(token))
            return Unauthorized(new { error = "No token provided".Translate() });

        try
        {
            var tokenHandler = new JwtSecurityTokenHandler();
            var jwtKey = _jwtService.GetOrCreateJwtKey();
            var keyBytes = Encoding.ASCII.GetBytes(jwtKey);
            var key = new SymmetricSecurityKey(keyBytes);

            // ClockSkew zero means a token is rejected the moment it expires, with no grace
            // period. The issuer is not set at creation, which is why it is not validated.
            var validationParameters = new TokenValidationParameters
            {
                ValidateIssuerSigningKey = true,
                IssuerSigningKey = key,
                ValidateIssuer = false,
                ValidateAudience = true,
                ValidAudiences = new List<string>() { "/" },
                ClockSkew = TimeSpan.Zero,
                RequireExpirationTime = true,
            };

            tokenHandler.ValidateToken(token, validationParameters, out SecurityToken validatedToken);

            // The reported user is always the configured login, not the token's name claim. SSO
            // and manager tokens therefore report that same value, or "" when it is unset.
            string login = _brandService.GetEnvVar("LOGIN") ?? "";
            return Ok(new { valid = true, user = login });
        }
        catch (SecurityTokenValidationException ex)
        {
            _logger.LogError(ex, "Token validation failed");
            // Token expiry and signature failures derive from SecurityTokenValidationException and
            // land here with 401. A malformed token string can throw a different exception type
            // and fall to the 500 branch.
            return Unauthorized(new { error = "Invalid token".Translate(), details = ex.Message });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during token validation");
            return StatusCode(500, new { error = "Validation error".Translate(), details = ex.Message });
        }
    }
}

public class LoginRequest {
    public string Login { get; set; } = "";
    public string Password { get; set; } = "";
}
