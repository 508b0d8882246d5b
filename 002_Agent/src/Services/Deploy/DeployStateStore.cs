using System.Text.Json;

namespace Agent.Services.Deploy;

/// <summary>
/// Persists a deploy's intended running state as a <see cref="DeployStateRecord"/> JSON file
/// under <see cref="AgentPaths.DeployRoot"/>, so it outlives a restart of the agent.
/// </summary>
public class DeployStateStore
{
    private readonly ILogger<DeployStateStore> _logger;

    public DeployStateStore(ILogger<DeployStateStore> logger)
    {
        _logger = logger;
    }

    public void WriteRunning(string name)
    {
        try
        {
            Directory.CreateDirectory(AgentPaths.DeployRoot);
            var record = new DeployStateRecord { Name = name, Running = true, StartedAtUtc = DateTime.UtcNow };
            File.WriteAllText(Path.Combine(AgentPaths.DeployRoot, $"{name}.state.json"), JsonSerializer.Serialize(record));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to write deploy state for {DeployName}", name);
        }
    }
}
