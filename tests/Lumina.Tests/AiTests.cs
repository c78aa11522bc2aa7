using System.Net;
using System.Net.Sockets;
using Lumina.Core;
using Lumina.Stubs;

namespace Lumina.Tests;

/// <summary>AiClient's local path against the chat-completions stand-in on a free loopback port.</summary>
public class AiTests
{
    private static int FreePort()
    {
        // Port 0 lets the OS pick a free port. The listener is stopped so the local model can bind
        // it.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    private static Settings Local(int port) => new()
    {
        AiSource = "local", LlmEnabled = true, LlmEndpoint = $"http://127.0.0.1:{port}/v1/", LlmModel = "stub",
    };

    [Fact]
    public async Task ARewriteAndAnInlineLineComeBackFromTheLocalModel()
    {
        int port = FreePort();
        using var model = LocalModel.Start(port);
        var ai = new AiClient(Local(port), () => null);
        Assert.True(ai.Ready);
        Assert.False(ai.UsesCloud);

        var r = await ai.RunAsync(AiTask.Improve, "  hello   there,  friend ");
        // Runs of spaces are collapsed, the ends are trimmed, and the first letter is capitalized.
        Assert.Equal(new AiResult(true, "", "Hello there, friend", -1), r);
        var context = string.Join(' ', Enumerable.Range(1, 30).Select(i => "w" + i));
        var line = await ai.RunAsync(AiTask.InlineNextLine, context);
        // A context of w1..w30 gives back w15..w30, its last 16 words; case is ignored.
        Assert.Equal(string.Join(' ', Enumerable.Range(15, 16).Select(i => "w" + i)), line.Text, ignoreCase: true);

        var (ok, message) = await ai.TestAsync();
        Assert.True(ok, message);
        Assert.Contains("stub replied", message);
    }

    [Theory]
    [InlineData("")]
    [InlineData("localhost:11434/v1")]
    [InlineData("http://local host:11434/v1")]
    public async Task TestFailsWithAReasonOnAClosedPortOrAnEndpointThatIsNoAddress_AndNothingThrows(string endpoint)
    {
        var s = Local(FreePort());
        if (endpoint.Length > 0) s.LlmEndpoint = endpoint;
        var ai = new AiClient(s, () => null);
        var (ok, message) = await ai.TestAsync();
        Assert.False(ok);
        Assert.StartsWith("Couldn't connect", message);
        var r = await ai.RunAsync(AiTask.Shorten, "text");
        Assert.False(r.Ok);
        Assert.NotEmpty(r.Error);
    }

    [Fact]
    public void NotReadyWithTheLocalModelOffOrOnTheCloudWithoutAToken()
    {
        // The port does not matter here, as the local model is switched off.
        var s = Local(1);
        s.LlmEnabled = false;
        Assert.False(new AiClient(s, () => "token").Ready);
        s.AiSource = "lumina";
        Assert.False(new AiClient(s, () => null).Ready);
        Assert.True(new AiClient(s, () => "token").Ready);
        // The inline line is not among the labelled tasks.
        Assert.DoesNotContain(AiTask.InlineNextLine, AiClient.Labels.Keys);
    }
}
