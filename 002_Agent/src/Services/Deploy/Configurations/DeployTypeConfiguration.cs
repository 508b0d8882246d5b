namespace Agent.Services.Deploy.Configurations;

/// <summary>
/// Base of the per-method deploy configurations built from deploy.yml; Type is the method name.
/// </summary>
public abstract class DeployTypeConfiguration
{
    public abstract string Type { get; }
    public int Timeout { get; set; }
    public List<string> Errors { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}

/// <summary>
/// A deploy run as a local command (method "debug").
/// </summary>
public class DebugDeployConfiguration : DeployTypeConfiguration
{
    public override string Type => "debug";
    public string Path { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
    public int Delay { get; set; }
    public string Watch { get; set; } = string.Empty;
    public bool ShallowCopy { get; set; }
    public string Url { get; set; } = string.Empty;
    public Dictionary<string, string> Env { get; set; } = new();
}

/// <summary>
/// A container started on a remote host over ssh (method "docker").
/// </summary>
public class DockerDeployConfiguration : DeployTypeConfiguration
{
    public override string Type => "docker";
    public string Host { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string SshKeyPath { get; set; } = string.Empty;
    public int SshPort { get; set; } = 22;
    public string ImageName { get; set; } = string.Empty;
    public string ContainerName { get; set; } = string.Empty;
    public string DockerfilePath { get; set; } = string.Empty;
    public string BuildContext { get; set; } = string.Empty;
    public Dictionary<string, string> BuildArgs { get; set; } = new();
    public Dictionary<string, string> EnvironmentVariables { get; set; } = new();

    /// <summary>Container port (or a name such as "http") → host port.</summary>
    public Dictionary<string, string> PortMappings { get; set; } = new();

    /// <summary>Host path → container path.</summary>
    public Dictionary<string, string> VolumeMappings { get; set; } = new();

    public List<string> Networks { get; set; } = new();

    /// <summary>docker run --restart value; deploy.yml has no key for it, so it stays empty.</summary>
    public string RestartPolicy { get; set; } = string.Empty;

    public bool PullLatestImage { get; set; }
    public bool RemoveExistingContainer { get; set; }
    public string HealthCheckPath { get; set; } = string.Empty;
    public int HealthCheckInterval { get; set; }
    public int HealthCheckRetries { get; set; }
    public string LocalSourcePath { get; set; } = string.Empty;
    public string RemoteWorkDir { get; set; } = string.Empty;
    public List<string> ExcludePaths { get; set; } = new();
}
