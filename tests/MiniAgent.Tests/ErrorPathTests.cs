/*
 * Drives runs into failure and checks how each one ends: a failed reply stops the run with an
 * error and no retry, an unknown provider fails the whole prompt, and a reply cut at the output
 * limit ends with Length but keeps its text.
 */
using MiniAgent.Types;
using Xunit;

namespace MiniAgent.Tests;

/// <summary>Provider and configuration failures a run can end in.</summary>
[Collection("model server")]
public sealed class ErrorPathTests(ModelServerFixture server) : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temp workspace, which
    /// Dispose removes.
    /// </summary>
    private readonly Workspace ws = new(server);

    public void Dispose() => ws.Dispose();

    /// <summary>
    /// In Workspace's models.json, nokey has no apiKey and odd names api bogus; anth/m1 is fully
    /// configured.
    /// </summary>
    [Theory]
    [InlineData("nokey/m1", "No API key")]
    [InlineData("odd/m1", "Unknown api: bogus")]
    [InlineData("anth/m1", "400: ")]
    public async Task Failed_reply_ends_the_run_without_retry(string model, string error)
    {
        var result = await ws.Prompt($"fail: 400 1\n{Guid.NewGuid()}", model);

        var reply = (AssistantMessage)result.Messages[^1];
        Assert.Equal(StopReason.Error, reply.StopReason);
        Assert.Contains(error, reply.ErrorMessage);
        Assert.Empty(ws.Retries);
    }

    [Fact]
    public async Task Unknown_model_fails_the_prompt()
    {
        var result = await ws.Prompt("hello", "ghost/m1");

        Assert.False(result.Success);
        Assert.Contains("ghost", result.ErrorMessage);
    }

    [Fact]
    public async Task Reply_cut_by_the_output_limit_keeps_its_text()
    {
        var options = ws.Options("anth/plain");
        // Only three output tokens are allowed, so the answer to the long prompt has to stop at
        // the limit.
        options.MaxOutputTokens = 3;
        using var session = ws.Open(options);

        var result = await session.PromptAsync("please answer with a sentence that is clearly longer than three tokens");

        var reply = (AssistantMessage)result.Messages[^1];
        Assert.Equal(StopReason.Length, reply.StopReason);
        Assert.Null(reply.ErrorMessage);
        Assert.StartsWith("You asked:", Workspace.Text(reply));
    }
}
