namespace Agent.Services;

/// <summary>
/// Service for persisting JWT secret key to configuration
/// </summary>
public interface IJwtPersistenceService
{
    /// <summary>
    /// Gets or creates the JWT secret key from configuration
    /// </summary>
    /// <returns>The JWT secret key</returns>
    string GetOrCreateJwtKey();

    /// <summary>
    /// Ensures the JWT secret key exists in configuration
    /// </summary>
    void EnsureJwtKeyExists();
}
