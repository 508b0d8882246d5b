namespace Agent.Services.Proxy;

/// <summary>
/// Interface for accessing proxy port information.
/// Used by hub connections to provide proxy-related information to the frontend.
/// </summary>
public interface IProxyPortProvider
{
    /// <summary>
    /// Gets the API proxy port, or null if proxy is not active.
    /// </summary>
    int? Port { get; }

    /// <summary>
    /// Checks if the API proxy is currently active and running.
    /// </summary>
    bool IsActive { get; }
}
