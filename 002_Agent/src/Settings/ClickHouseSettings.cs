namespace Agent.Settings;

/// <summary>
/// Connection to the ClickHouse analytics server, read from the "ClickHouse" configuration section
/// (for example the environment variable ClickHouse__ConnectionString). An empty ConnectionString
/// means ClickHouse is not configured. A Database= inside ConnectionString wins over Database.
/// </summary>
public class ClickHouseSettings
{
    public string ConnectionString { get; set; } = string.Empty;
    public string Database { get; set; } = "default";
    public int BatchSize { get; set; } = 1000;
    public int MaxRetryCount { get; set; } = 3;
    public int RetryDelayMilliseconds { get; set; } = 1000;
}
