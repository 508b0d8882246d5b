namespace Agent.Services;

public static class AgentPaths
{
    /// <summary>
    /// All roots below are recomputed on every read, not cached.
    /// </summary>
    public static string Home =>
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public static string ChatsRoot => Path.Combine(Home, "chats");

    public static string AuthRoot => Path.Combine(Home, "auth");

    /// <summary>
    /// Backing folder for the DataProtection key ring.
    /// </summary>
    public static string DataProtectionRoot => Path.Combine(AuthRoot, "dataprotection");

    /// <summary>
    /// JWT signing key file for the current brand.
    /// </summary>
    public static string JwtKeyPath
        => Path.Combine(AuthRoot, BrandService.Current.CurrentBrand.BrandName.ToLower(), "jwt.key");

    /// <summary>
    /// Shared temp root.
    /// </summary>
    public static string TempRoot => Path.Combine(Path.GetTempPath(), "agent");

    public static string WhisperRoot => Path.Combine(TempRoot, "whisper");

    public static string FasterWhisperRoot => Path.Combine(TempRoot, "faster-whisper");

    public static string DeployRoot => Path.Combine(TempRoot, "deploy");
}
