/*
 * Tests the local API server as it runs before any engine exists. xUnit makes a new instance per
 * test, so each test gets a fresh Licence and ApiServer from the constructor and disposes both
 * afterwards. The server's GateJson is seeded from the licence. Clients connect over a WebSocket
 * that carries the server's token in the query string. The tests check refused handshakes, the
 * first message, commands reaching HostCommand, the api.json file and the icon route.
 */
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using SoundManager.Api;
using SoundManager.Core;
using Xunit;

namespace SoundManager.Tests;

/// <summary>The API as App starts it before the licence allows use: no engine, the gate first.</summary>
public sealed class ApiServerTests : IDisposable
{
    readonly Licence licence;
    readonly ApiServer api;

    public ApiServerTests()
    {
        // Set first, before the Licence exists, so the licence server address points at a loopback
        // port.
        Environment.SetEnvironmentVariable("SOUNDMANAGER_SERVER", "http://127.0.0.1:" + FakeLicenceServer.FreePort());
        licence = new Licence();
        api = new ApiServer { GateJson = licence.Json() };
        api.Start();
    }

    public void Dispose() { api.Dispose(); licence.Dispose(); }

    async Task<ClientWebSocket> Connect(string? token = null, string? origin = null)
    {
        var ws = new ClientWebSocket();
        // Without this, HttpStatusCode would not hold the 403 of a refused handshake.
        ws.Options.CollectHttpResponseDetails = true;
        if (origin != null) ws.Options.SetRequestHeader("Origin", origin);
        try { await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{api.Port}/ws?token={token ?? api.Token}"), default); }
        catch (WebSocketException) { }
        return ws;
    }

    static async Task<string> Receive(ClientWebSocket ws)
    {
        var buf = new byte[64 * 1024];
        using var cts = new CancellationTokenSource(5000);
        // A single ReceiveAsync call: the whole message must arrive in one frame, within 64 KB and
        // 5 s.
        var r = await ws.ReceiveAsync(buf, cts.Token);
        return Encoding.UTF8.GetString(buf, 0, r.Count);
    }

    [Fact]
    public async Task WrongTokenOrForeignOriginIsRefused()
    {
        Assert.Equal(HttpStatusCode.Forbidden, (await Connect(token: "nope")).HttpStatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await Connect(origin: "https://elsewhere.example")).HttpStatusCode);
        // With the right token, both the UI's own origin and no Origin header at all are let in.
        Assert.Equal(WebSocketState.Open, (await Connect(origin: ApiServer.UiOrigin)).State);
        Assert.Equal(WebSocketState.Open, (await Connect()).State);
    }

    [Fact]
    public async Task NewClientGetsTheGateFirstAndCommandsReachTheHost()
    {
        var got = new TaskCompletionSource<(string, JsonElement)>();
        // TrySetResult keeps only the first command that reaches the host.
        api.HostCommand += (cmd, m) => got.TrySetResult((cmd, m));
        var ws = await Connect();
        Assert.Equal(api.GateJson, await Receive(ws));

        await ws.SendAsync(Encoding.UTF8.GetBytes("{\"cmd\":\"hello\",\"kind\":\"main\"}"), WebSocketMessageType.Text, true, default);
        await ws.SendAsync(Encoding.UTF8.GetBytes("{\"cmd\":\"profile.activate\",\"id\":\"p1\"}"), WebSocketMessageType.Text, true, default);
        var (cmd, msg) = await got.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // hello stays with the server; without an engine every other command goes to the host.
        Assert.Equal("profile.activate", cmd);
        Assert.Equal("p1", msg.GetProperty("id").GetString());
    }

    [Fact]
    public void ApiJsonNamesPortAndTokenUntilDispose()
    {
        var file = Path.Combine(Store.Dir, "api.json");
        using (var doc = JsonDocument.Parse(File.ReadAllText(file)))
        {
            Assert.Equal(api.Port, doc.RootElement.GetProperty("port").GetInt32());
            Assert.Equal(api.Token, doc.RootElement.GetProperty("token").GetString());
        }
        // api.json must be gone once the server is disposed; the class Dispose then runs on the
        // same server again.
        api.Dispose();
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task IconWithoutEngineIsNotFound()
    {
        using var http = new HttpClient();
        // Without an engine there are no icons to serve, whatever the app key.
        var res = await http.GetAsync($"http://127.0.0.1:{api.Port}/icon/chrome.exe");
        Assert.Equal(HttpStatusCode.NotFound, res.StatusCode);
    }
}
