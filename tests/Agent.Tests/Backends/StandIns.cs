using System.Diagnostics;
using System.Runtime.CompilerServices;
using Agent.Data;
using Agent.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Agent.Tests.Backends;

/// <summary>
/// The stand-ins of this area (stubs/claude, stubs/codex, stubs/opencode, stubs/quota-server) and the
/// chats and models the tests run them through.
/// </summary>
public static class StandIns
{
    public static readonly string StubsDir = FindStubsDir();

    // Looked up above this source file (the build may sit outside the repository).
    private static string FindStubsDir([CallerFilePath] string sourceFile = "")
    {
        for (var dir = new DirectoryInfo(Path.GetDirectoryName(sourceFile)!); dir != null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "stubs", "quota-server", "quota-server.js"))) return Path.Combine(dir.FullName, "stubs");
        }
        throw new DirectoryNotFoundException("stubs/ not found above " + sourceFile);
    }

    /// <summary>Points the backends and the login services at the fake CLIs.</summary>
    public static void UseFakeClis()
    {
        Environment.SetEnvironmentVariable("AGENT_CLAUDE_PATH", Path.Combine(StubsDir, "claude", "claude"));
        Environment.SetEnvironmentVariable("CODEX_PATH", Path.Combine(StubsDir, "codex", "codex"));
        Environment.SetEnvironmentVariable("OPENCODE_PATH", Path.Combine(StubsDir, "opencode", "opencode"));
        var codexDir = Path.Combine(StubsDir, "codex");
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (!path.StartsWith(codexDir)) Environment.SetEnvironmentVariable("PATH", codexDir + Path.PathSeparator + path);
    }

    /// <summary>A models.yml model with these variables and a new chat on it.</summary>
    public static int NewChat(ServerFixture server, params string[] variables)
    {
        var name = "be1-" + Guid.NewGuid().ToString("N")[..8];
        server.Factory.Services.GetRequiredService<ModelService>().CreateOrUpdateModel(name, variables.ToList(), null);
        return server.Factory.Services.GetRequiredService<ChatService>().CreateChat(new Chat { Title = name, Model = name });
    }

    public static string NewModel(ServerFixture server, params string[] variables)
    {
        var name = "be1-" + Guid.NewGuid().ToString("N")[..8];
        server.Factory.Services.GetRequiredService<ModelService>().CreateOrUpdateModel(name, variables.ToList(), null);
        return name;
    }
}

/// <summary>stubs/quota-server on a free loopback port, with the four base-URL settings pointing at it.</summary>
public sealed class QuotaServer : IDisposable
{
    private readonly Process _process;
    public string BaseUrl { get; }

    public QuotaServer()
    {
        var psi = new ProcessStartInfo("node") { RedirectStandardOutput = true, UseShellExecute = false };
        psi.ArgumentList.Add(Path.Combine(StandIns.StubsDir, "quota-server", "quota-server.js"));
        _process = Process.Start(psi)!;
        BaseUrl = _process.StandardOutput.ReadLine()!.Split(' ').Last();
        foreach (var setting in new[] { "AGENT_CHATGPT_BASE_URL", "AGENT_CODEX_AUTH_BASE_URL", "AGENT_OPENCODE_GO_BASE_URL", "AGENT_COMMANDCODE_API_ORIGIN" })
            Environment.SetEnvironmentVariable(setting, BaseUrl);
    }

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }
}
