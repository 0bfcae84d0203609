using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using GuiTestStudio.Services;
using Xunit;

namespace GuiTestStudio.Tests;

/// <summary>Sets ANTHROPIC_API_KEY and ANTHROPIC_BASE_URL (process-wide) in this class only; restores them after each test.</summary>
public class AiServiceTests : IDisposable
{
    private readonly string? _oldKey = Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY");
    private readonly string? _oldUrl = Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", _oldKey);
        Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", _oldUrl);
    }

    [Fact]
    public async Task VerifySendsModelInstructionAndPngAndReadsAFailedVerdict()
    {
        // A free port for the local stand-in of the Messages API.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        string? body = null;
        Task serve = Task.Run(async () =>
        {
            HttpListenerContext ctx = await server.GetContextAsync();
            using (var reader = new StreamReader(ctx.Request.InputStream))
                body = await reader.ReadToEndAsync();
            byte[] reply = Encoding.UTF8.GetBytes("""
                {"id":"msg_1","type":"message","role":"assistant","model":"claude-test",
                 "content":[{"type":"text","text":"NICHT BESTANDEN\nDer Speichern-Knopf fehlt."}],
                 "stop_reason":"end_turn","stop_sequence":null,"usage":{"input_tokens":10,"output_tokens":5}}
                """);
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = reply.Length;
            await ctx.Response.OutputStream.WriteAsync(reply);
            ctx.Response.Close();
        });

        Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", $"http://127.0.0.1:{port}");
        Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", "test-key");
        var store = new ProjectStore();
        store.Settings.AnthropicApiKeyProtected = "";
        store.Settings.AiModel = "claude-test";
        using var shot = new Bitmap(8, 8);

        AiVerdict verdict = await new AiService(store).VerifyAsync(shot, "Der Speichern-Knopf ist sichtbar.", CancellationToken.None);
        await serve;

        Assert.False(verdict.Passed);
        Assert.Equal("Der Speichern-Knopf fehlt.", verdict.Reason);
        using JsonDocument request = JsonDocument.Parse(body!);
        Assert.Equal("claude-test", request.RootElement.GetProperty("model").GetString());
        JsonElement[] content = request.RootElement.GetProperty("messages")[0].GetProperty("content").EnumerateArray().ToArray();
        JsonElement source = content.Single(c => c.GetProperty("type").GetString() == "image").GetProperty("source");
        Assert.Equal("image/png", source.GetProperty("media_type").GetString());
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, Convert.FromBase64String(source.GetProperty("data").GetString()!)[..4]);
        Assert.Contains(content, c => c.GetProperty("type").GetString() == "text"
                                      && c.GetProperty("text").GetString()!.Contains("Der Speichern-Knopf ist sichtbar."));
    }

    [Fact]
    public void WithoutAnyKeyItIsNotConfigured()
    {
        Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", null);
        var store = new ProjectStore();
        store.Settings.AnthropicApiKeyProtected = "";

        Assert.False(new AiService(store).IsConfigured);
    }
}
