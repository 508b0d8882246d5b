using Agent.Data;
using Agent.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Agent.Tests.Backends;

/// <summary>
/// The fake CLIs of this area (stubs/kimi, stubs/cmd, stubs/reasonix, stubs/pi with its omp link, and the
/// DeepSeek Harness runtime stubs/dsh-jsonrpc-agent) and the chats the tests run them on.
/// </summary>
public static class Stand
{
    public static readonly string StubsDir = FindStubsDir();

    private static string FindStubsDir()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "stubs", "pi", "pi"))) return Path.Combine(dir.FullName, "stubs");
        }
        throw new DirectoryNotFoundException("stubs/ not found above " + AppContext.BaseDirectory);
    }

    /// <summary>Points the backends at the fake CLIs and the ready-made runtime directory.</summary>
    public static void UseFakeClis()
    {
        Environment.SetEnvironmentVariable("KIMI_CODE_PATH", Path.Combine(StubsDir, "kimi", "kimi"));
        Environment.SetEnvironmentVariable("COMMAND_CODE_PATH", Path.Combine(StubsDir, "cmd", "cmd"));
        Environment.SetEnvironmentVariable("REASONIX_PATH", Path.Combine(StubsDir, "reasonix", "reasonix"));
        Environment.SetEnvironmentVariable("PI_PATH", Path.Combine(StubsDir, "pi", "pi"));
        Environment.SetEnvironmentVariable("OMP_PATH", Path.Combine(StubsDir, "pi", "omp"));
        Environment.SetEnvironmentVariable("DSH_RUNTIME_DIR", Path.Combine(StubsDir, "dsh-jsonrpc-agent", "runtime"));
    }

    /// <summary>A new chat on a models.yml model that selects <paramref name="backend"/>.</summary>
    public static int NewChat(ServerFixture server, string backend)
    {
        UseFakeClis();
        var name = "be2-" + Guid.NewGuid().ToString("N")[..8];
        server.Factory.Services.GetRequiredService<ModelService>().CreateOrUpdateModel(name,
            new List<string> { "AGENT_BACKEND=" + backend, "MODEL=stub/model", "DEEPSEEK_API_KEY=stub-key" }, null);
        return server.Factory.Services.GetRequiredService<ChatService>().CreateChat(new Chat { Title = name, Model = name });
    }
}
