/*
 * Names repo keys; Project is the default for file and token-count calls.
 */
namespace Agent.Services;

public static class Repos
{
    public const string Project = "project";
}
