using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using SoundManager.Api;
using Xunit;

namespace SoundManager.Tests;

public class StreamDeckTests
{
    /// <summary>
    /// The plugin from the payload under the machine's Node, between a real ApiServer and a small
    /// Stream Deck stand-in: a key press reaches the host as profile.activate.
    /// </summary>
    [Fact]
    public async Task KeyPressActivatesTheChosenProfile()
    {
        var dir = TestSetup.TempDir();
        using (var zip = new ZipArchive(typeof(Setup).Assembly.GetManifestResourceStream("payload.zip")!))
            TestSetup.ExtractFolder(zip, "streamdeck/", dir);

        using var api = new ApiServer();
        var activated = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        api.HostCommand += (cmd, m) => { if (cmd == "profile.activate") activated.TrySetResult(m.GetProperty("id").GetString()); };
        api.Start();

        // The Stream Deck app's side: the plugin registers, gets a key with a profile, and the key is pressed.
        int port = FakeLicenceServer.FreePort();
        using var deck = new HttpListener();
        deck.Prefixes.Add($"http://127.0.0.1:{port}/");
        deck.Start();
        // Node 22 and later have the global WebSocket that Stream Deck's Node 24 gives; Node 20 needs the flag.
        var probe = Process.Start(new ProcessStartInfo("node", "-p \"typeof WebSocket\"") { RedirectStandardOutput = true })!;
        var flag = probe.StandardOutput.ReadToEnd().Trim() == "undefined" ? "--experimental-websocket" : "--no-warnings";
        var node = Process.Start(new ProcessStartInfo("node")
        {
            ArgumentList = { flag, Path.Combine(dir, "plugin.js"), "-port", port.ToString(),
                             "-pluginUUID", "P1", "-registerEvent", "registerPlugin", "-info", "{}" },
            Environment = { ["SOUNDMANAGER_DIR"] = SoundManager.Core.Store.Dir },
        })!;
        try
        {
            var ctx = await deck.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
            var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
            var buf = new byte[4096];
            var r = await ws.ReceiveAsync(buf, default);
            using (var reg = JsonDocument.Parse(Encoding.UTF8.GetString(buf, 0, r.Count)))
            {
                Assert.Equal("registerPlugin", reg.RootElement.GetProperty("event").GetString());
                Assert.Equal("P1", reg.RootElement.GetProperty("uuid").GetString());
            }
            async Task Send(string ev) => await ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new
            {
                @event = ev, action = "de.syrotor.soundmanager.profile", context = "K1",
                payload = new { settings = new { profileId = "p2" } },
            }), WebSocketMessageType.Text, true, default);
            await Send("willAppear");
            // Presses until the plugin has found SoundManager; earlier presses only show an alert.
            for (int i = 0; i < 40 && !activated.Task.IsCompleted; i++)
            {
                await Send("keyDown");
                await Task.WhenAny(activated.Task, Task.Delay(250));
            }
            Assert.Equal("p2", await activated.Task.WaitAsync(TimeSpan.FromSeconds(1)));
        }
        finally
        {
            try { node.Kill(); } catch { }
        }
    }
}
