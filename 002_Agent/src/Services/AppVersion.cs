/*
 * Formats the entry assembly's version, or this assembly's version when there is no entry
 * assembly, as a dotted string computed once.
 */
using System.Reflection;

namespace Agent.Services;

/// <summary>
/// Backend runtime version, sourced from the entry assembly's version.
/// </summary>
public static class AppVersion
{
    private static string Read()
    {
        var version = (Assembly.GetEntryAssembly() ?? typeof(AppVersion).Assembly).GetName().Version;
        if (version is null || version.Major < 0) return "0.0";
        // When Build is -1 only two parts are shown, for example "2.1".
        if (version.Build < 0) return version.Major + "." + version.Minor;
        if (version.Revision <= 0) return version.Major + "." + version.Minor + "." + version.Build;
        return version.Major + "." + version.Minor + "." + version.Build + "." + version.Revision;
    }

    public static readonly string Current = Read();
}
