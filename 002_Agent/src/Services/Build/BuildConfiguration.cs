namespace Agent.Services.Build;

/// <summary>
/// One build entry of build.yml as read from the file (camelCase keys). A build has a
/// <see cref="Command"/> run in <see cref="Path"/>, or a <see cref="Prompt"/> sent to a chat.
/// </summary>
public class BuildConfigurationYml
{
    public string Path { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;

    /// <summary>Seconds to wait after a trigger before the build starts.</summary>
    public int Delay { get; set; }

    /// <summary>Seconds a run may take; 0 means no limit.</summary>
    public int Timeout { get; set; }

    /// <summary>
    /// Comma-separated triggers: <c>chat</c> (a finished chat), names of other builds (their
    /// completion), or paths relative to the project root (file changes).
    /// </summary>
    public string Watch { get; set; } = string.Empty;

    public List<string>? Errors { get; set; }
    public List<string>? Warnings { get; set; }
    public string? CommandOutput { get; set; }
    public List<string>? Ignore { get; set; }
    public List<BuildReplacement>? Replacements { get; set; }
    public List<string>? StopStrings { get; set; }
    public string? Prompt { get; set; }
    public string? ChatTitle { get; set; }
    public string? OutputFile { get; set; }
    public string? Display { get; set; }
    public string? Autofix { get; set; }
    public string? StartSound { get; set; }
    public string? EndSound { get; set; }
    public string? ErrorSound { get; set; }
    public string? WarningSound { get; set; }
    public string? SuccessSound { get; set; }
    public double SoundVolume { get; set; } = 1.0;
}

/// <summary>
/// A regex replacement applied to every output line before the parser rules are matched.
/// </summary>
public class BuildReplacement
{
    public string Pattern { get; set; } = string.Empty;
    public string Replacement { get; set; } = string.Empty;
}

/// <summary>
/// A build as used at run time: the build.yml values with defaults filled in, plus the chat of a
/// running prompt build.
/// </summary>
public class BuildConfiguration
{
    public string Path { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
    public int Delay { get; set; }
    public int Timeout { get; set; }
    public string Watch { get; set; } = string.Empty;
    public List<string> Errors { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    public string CommandOutput { get; set; } = string.Empty;
    public List<string> Ignore { get; set; } = new();
    public List<BuildReplacement> Replacements { get; set; } = new();
    public List<string> StopStrings { get; set; } = new();
    public string Prompt { get; set; } = string.Empty;
    public string ChatTitle { get; set; } = string.Empty;
    public string OutputFile { get; set; } = string.Empty;
    public string Display { get; set; } = "always";
    public string Autofix { get; set; } = "always";
    public string StartSound { get; set; } = string.Empty;
    public string EndSound { get; set; } = string.Empty;
    public string ErrorSound { get; set; } = string.Empty;
    public string WarningSound { get; set; } = string.Empty;
    public string SuccessSound { get; set; } = string.Empty;
    public double SoundVolume { get; set; } = 1.0;

    /// <summary>A build with a prompt runs in a chat instead of a shell.</summary>
    public bool IsChatBuild => !string.IsNullOrWhiteSpace(Prompt);

    /// <summary>Chat of the running prompt build; null when none runs.</summary>
    public string? ChatId { get; set; }
}
