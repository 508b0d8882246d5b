/*
 * Shape that deploy.yml is read into: a root class mapping deploy names to entries, and one flat
 * entry class that carries every key either method can use. Which keys matter depends on Method.
 * Collections are declared nullable, while string and number keys carry initial values.
 * DeploySettingsService turns these entries into the typed and flat configurations.
 */
namespace Agent.Services.Deploy;

/// <summary>
/// Root of deploy.yml: deploy name → entry under the "deploy" key (camelCase keys).
/// </summary>
public class DeployYml
{
    /// <summary>
    /// Keyed by deploy name. Each name later keys the managers in DeployService and the per-deploy
    /// files.
    /// </summary>
    public Dictionary<string, DeployConfigurationYml> Deploy { get; set; } = new();
}

/// <summary>
/// One deploy.yml entry: the common keys, those of the debug method and those of the docker method.
/// </summary>
public class DeployConfigurationYml
{
    /// <summary>
    /// Nullable, so an entry can leave the key out.
    /// </summary>
    public string? Os { get; set; }
    /// <summary>
    /// Selects which configuration class the entry becomes, such as "debug" or "docker".
    /// </summary>
    public string Method { get; set; }
    public string Path { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
    public int Delay { get; set; }
    public int Timeout { get; set; }
    public string Watch { get; set; } = string.Empty;
    public bool ShallowCopy { get; set; }
    public string? Url { get; set; }
    public Dictionary<string, string>? Env { get; set; }
    /// <summary>
    /// Declared as a list of strings, separately from the Env dictionary above.
    /// </summary>
    public List<string>? Environment { get; set; }
    public List<string>? Errors { get; set; }
    public List<string>? Warnings { get; set; }
    public string? StartSound { get; set; }
    public string? EndSound { get; set; }
    /// <summary>
    /// The same 1.0 as DeployConfiguration.SoundVolume.
    /// </summary>
    public double SoundVolume { get; set; } = 1.0;

    /// <summary>
    /// From here on are the docker-method keys. Debug entries leave them at their initial values.
    /// </summary>
    public string Host { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string SshKeyPath { get; set; } = string.Empty;

    /// <summary>The ssh default, so an entry without sshPort adds no -p option.</summary>
    public int SshPort { get; set; } = 22;

    public string ImageName { get; set; } = string.Empty;
    public string ContainerName { get; set; } = string.Empty;
    public string DockerfilePath { get; set; } = string.Empty;
    public string BuildContext { get; set; } = string.Empty;
    /// <summary>
    /// These maps, Networks and ExcludePaths are nullable like the common collections above, unlike
    /// the non-null defaults in DockerDeployConfiguration.
    /// </summary>
    public Dictionary<string, string>? BuildArgs { get; set; }
    public Dictionary<string, string>? EnvironmentVariables { get; set; }
    public Dictionary<string, string>? PortMappings { get; set; }
    public Dictionary<string, string>? VolumeMappings { get; set; }
    public List<string>? Networks { get; set; }
    public bool PullLatestImage { get; set; }
    public bool RemoveExistingContainer { get; set; }
    public string HealthCheckPath { get; set; } = string.Empty;
    public int HealthCheckInterval { get; set; }
    public int HealthCheckRetries { get; set; }
    public string LocalSourcePath { get; set; } = string.Empty;
    public string RemoteWorkDir { get; set; } = string.Empty;
    public List<string>? ExcludePaths { get; set; }
}
