using System.IO;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace Agent.Services;

/// <summary>
/// Centralized service for JWT key persistence across Docker restarts.
/// Ensures single source of truth for JWT key generation and verification.
/// Priority: JWT_SECRET_KEY env var > configuration > saved key file > generate new
/// </summary>
public class JwtPersistenceService : IJwtPersistenceService
{
	private readonly IConfiguration _configuration;
	private readonly ILogger<JwtPersistenceService> _logger;
	private string? _cachedJwtKey;

	public JwtPersistenceService(ILogger<JwtPersistenceService> logger, IConfiguration configuration)
	{
		_logger = logger;
		_configuration = configuration;
	}

	/// <summary>
	/// Ensures JWT key is available and persisted across restarts
	/// </summary>
	/// <returns>The JWT secret key to use</returns>
	public string GetOrCreateJwtKey()
	{
		// Return cached key if already loaded
		if (!string.IsNullOrEmpty(_cachedJwtKey))
		{
			return _cachedJwtKey;
		}

		// 1. First, check environment variable (highest priority - for Docker deployment)
		var envJwtKey = Environment.GetEnvironmentVariable("JWT_SECRET_KEY");
		// Keys shorter than 32 characters are skipped silently and the next source is tried, not
		// rejected with an error.
		if (!string.IsNullOrEmpty(envJwtKey) && envJwtKey.Length >= 32)
		{
			_logger.LogInformation("Using JWT key from JWT_SECRET_KEY environment variable");
			_cachedJwtKey = envJwtKey;
			return _cachedJwtKey;
		}

		// 2. Check configuration
		var configJwtKey = _configuration["Jwt:SecretKey"];
		if (!string.IsNullOrEmpty(configJwtKey) && configJwtKey.Length >= 32)
		{
			_logger.LogInformation("Using JWT key from configuration");
			_cachedJwtKey = configJwtKey;
			return _cachedJwtKey;
		}

		// 3. Try to load from saved key file
		try
		{
			var keyFile = AgentPaths.JwtKeyPath
			              ?? throw new InvalidOperationException("Failed to resolve the JWT key path");

			// Migrate a key file left in the legacy temp directory by an older build
			MigrateLegacyJwtKey(keyFile);

			// Ensure directory exists
			var directory = Path.GetDirectoryName(keyFile);
			if (!string.IsNullOrEmpty(directory))
			{
				Directory.CreateDirectory(directory);
			}

			// Check if saved key file exists
			if (File.Exists(keyFile))
			{
				var savedKey = File.ReadAllText(keyFile);
				if (!string.IsNullOrEmpty(savedKey) && savedKey.Length >= 32)
				{
					_logger.LogInformation("Loaded persistent JWT key from: {KeyFile}", keyFile);
					_cachedJwtKey = savedKey;
					return _cachedJwtKey;
				}
				else
				{
					_logger.LogWarning("Existing JWT key at {KeyFile} is invalid, regenerating...", keyFile);
				}
			}

			// 4. Generate new key and save it
			var newJwtKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
			File.WriteAllText(keyFile, newJwtKey);

			File.SetAttributes(keyFile, FileAttributes.Archive);

			// Verify the key was actually written
			var verifyKey = File.ReadAllText(keyFile);
			// A read-back mismatch throws and is rewrapped by the catch below, so startup fails
			// rather than using a key that would not survive restart.
			if (verifyKey != newJwtKey)
			{
				_logger.LogError("JWT key verification failed - key read back doesn't match written key");
				throw new InvalidOperationException("Failed to persist JWT key");
			}

			_logger.LogInformation("Generated new persistent JWT key at: {KeyFile}", keyFile);
			_cachedJwtKey = newJwtKey;
			return _cachedJwtKey;
		}
		catch (Exception ex)
		{
			// Any failure past the configuration sources, including migration errors that escape
			// or an unresolved key path, ends up as this single InvalidOperationException.
			_logger.LogError(ex, "Failed to create persistent JWT key");
			throw new InvalidOperationException(
				"Failed to create or load JWT key. Set JWT_SECRET_KEY environment variable or ensure the temp directory is writable.",
				ex);
		}
	}

	/// <summary>
	/// Force early JWT key generation (call this at app startup to ensure key exists)
	/// </summary>
	public void EnsureJwtKeyExists()
	{
		GetOrCreateJwtKey();
	}

	/// <summary>
	/// Keys were kept under temp/&lt;Brand&gt;/code by older builds; move an existing one to the
	/// current key path so sessions survive the upgrade.
	/// </summary>
	private void MigrateLegacyJwtKey(string keyFile)
	{
		try
		{
			// Never overwrites an existing key at the current path, so an older legacy copy cannot
			// replace the key already in use.
			if (string.IsNullOrEmpty(keyFile) || File.Exists(keyFile))
			{
				return;
			}

			var legacyFile = Path.Combine(Path.GetTempPath(), BrandService.Current.CurrentBrand.BrandName.ToLower(), "code",
				"jwt.key");
			if (!File.Exists(legacyFile))
			{
				return;
			}

			var directory = Path.GetDirectoryName(keyFile);
			if (!string.IsNullOrEmpty(directory))
			{
				Directory.CreateDirectory(directory);
			}

			File.Move(legacyFile, keyFile);
			_logger.LogInformation("Moved legacy JWT key from {Path} to {Target}", legacyFile, keyFile);
		}
		catch (Exception ex)
		{
			// Migration failures are only logged; the caller then generates a new key, which
			// invalidates existing tokens.
			_logger.LogWarning(ex, "Could not migrate legacy JWT key from temp/{Brand}/code",
				BrandService.Current.CurrentBrand.BrandName.ToLower());
		}
	}
}
