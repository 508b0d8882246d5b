namespace Agent.Services;

/// <summary>
/// Called when the configuration file is changed.
/// </summary>
/// <param name="fileName">The configuration file name.</param>
public delegate void ConfigurationFileChangedHandler(string fileName);
