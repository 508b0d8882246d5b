/*
 * Turns a tool's path argument into a normalized absolute path. It expands a leading ~ first, then
 * joins a relative path to the working directory, and finally calls GetFullPath.
 */
namespace MiniAgent.Tools;

using System;
using System.IO;

/// <summary>
/// Path resolution shared by the tools: expands a leading "~" and resolves
/// relative paths against the given working directory.
/// </summary>
internal static class ToolPaths
{
    public static string Resolve(string path, string workingDirectory)
    {
        // A null path becomes empty, so it resolves to the working directory itself.
        path = ExpandHome(path) ?? string.Empty;
        // An empty working directory falls back to the process's current directory.
        workingDirectory = string.IsNullOrEmpty(workingDirectory) ? Directory.GetCurrentDirectory() : workingDirectory;
        var absolute = Path.IsPathRooted(path) ? path : Path.Combine(workingDirectory, path);
        return Path.GetFullPath(absolute);
    }

    private static string? ExpandHome(string? path)
    {
        if (path == "~")
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }

        if (path is not null && (path.StartsWith("~/", StringComparison.Ordinal) || path.StartsWith("~\\", StringComparison.Ordinal)))
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Drops the two-character prefix; for example "~/src" with home /home/u gives
            // /home/u/src.
            return Path.Combine(home, path[2..]);
        }

        return path;
    }
}
