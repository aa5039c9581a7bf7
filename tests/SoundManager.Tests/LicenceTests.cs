/*
 * Runs Licence against a local HTTP listener whose replies the test picks: a 403, a lease with an
 * unverifiable signature, no listener at all, and a retry during back-off. Start sets
 * SOUNDMANAGER_SERVER, builds the Licence, subscribes to Changed and then starts it, so every
 * reported state lands in a queue. The tests poll with TestSetup.Until because states arrive
 * asynchronously, and Hellos counts the attempts.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using SoundManager.Core;
using Xunit;

namespace SoundManager.Tests;

/// <summary>A licence endpoint of the test's own on 127.0.0.1; Answer decides each reply.</summary>
sealed class FakeLicenceServer : IDisposable
{
    readonly HttpListener listener = new();
    public readonly string Url;
    public int Hellos;
    /// <summary>
    /// Unless a test replaces it, every request is refused with status 403.
    /// </summary>
    public Action<HttpListenerResponse> Answer = r => r.StatusCode = 403;

    public FakeLicenceServer()
    {
        Url = "http://127.0.0.1:" + FreePort();
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        // The accept loop runs on the thread pool, so Hellos is bumped with Interlocked while
        // tests read it from their own thread.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                // Once Dispose stops the listener, the pending GetContextAsync throws, and the
                // loop ends here instead of faulting.
                try { ctx = await listener.GetContextAsync(); } catch { return; }
                if (ctx.Request.Url!.AbsolutePath == "/api/v1/hello") Interlocked.Increment(ref Hellos);
                Answer(ctx.Response);
                ctx.Response.Close();
            }
        });
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public void Dispose() { try { listener.Stop(); listener.Close(); } catch { } }
}

public class LicenceTests
{
    /// <summary>A licence pointed at the server, as App creates it, with every state it passed through.</summary>
    static (Licence licence, ConcurrentQueue<GateState> seen) Start(string server)
    {
        Environment.SetEnvironmentVariable("SOUNDMANAGER_SERVER", server);
        var licence = new Licence();
        var seen = new ConcurrentQueue<GateState>();
        // Subscribed before Start, so even the first transition is recorded.
        licence.Changed += () => seen.Enqueue(licence.State);
        licence.Start();
        return (licence, seen);
    }

    [Fact]
    public void RefusalGoesOfflineWithCodeServerAndJsonCarriesTheGate()
    {
        using var server = new FakeLicenceServer();
        Environment.SetEnvironmentVariable("SOUNDMANAGER_SERVER", server.Url);
        using var licence = new Licence();
        Assert.Equal(server.Url, licence.Server);
        using (var before = JsonDocument.Parse(licence.Json()))
            Assert.Equal("loading", before.RootElement.GetProperty("state").GetString());

        licence.Start();
        // With the default 403 answer, the licence ends Offline with code "server" and the status
        // in its message.
        TestSetup.Until(() => licence.State == GateState.Offline);
        Assert.Equal("server", licence.Code);
        Assert.Contains("403", licence.Message);

        using var doc = JsonDocument.Parse(licence.Json());
        var g = doc.RootElement;
        Assert.Equal("gate", g.GetProperty("kind").GetString());
        Assert.Equal("offline", g.GetProperty("state").GetString());
        Assert.Equal("server", g.GetProperty("code").GetString());
        // The gate JSON carries only the first eight characters of the install id.
        Assert.Equal(licence.InstallId[..8], g.GetProperty("installId").GetString());
        Assert.Equal(Lang.Current, g.GetProperty("lang").GetString());
        Assert.Equal(Setup.Version, g.GetProperty("ver").GetString());
        Assert.Equal(JsonValueKind.Null, g.GetProperty("update").ValueKind);
    }

    [Fact]
    public void BadSignatureIsNeverOk()
    {
        using var server = new FakeLicenceServer();
        // A well-formed answer that claims ok, signed by nobody.
        var lease = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"id\":\"x\",\"n\":\"y\",\"st\":\"ok\",\"ttl\":600,\"k\":\"t\"}"));
        var sig = Convert.ToBase64String(new byte[64]);
        server.Answer = r =>
        {
            var body = Encoding.UTF8.GetBytes($"{{\"lease\":\"{lease}\",\"sig\":\"{sig}\"}}");
            r.ContentType = "application/json";
            r.OutputStream.Write(body);
        };
        var (licence, seen) = Start(server.Url);
        using (licence)
        {
            TestSetup.Until(() => licence.Code == "signature");
            Assert.Equal(GateState.Offline, licence.State);
            // Checking the whole history, not just the final state, shows that Ok was never
            // reported, even briefly.
            Assert.DoesNotContain(GateState.Ok, seen);
        }
    }

    [Fact]
    public void NoServerGoesOffline()
    {
        // A port found free but with nothing bound to it, so the connection itself fails and the
        // code is "offline", not the "server" of a refusal.
        var (licence, _) = Start("http://127.0.0.1:" + FakeLicenceServer.FreePort());
        using (licence)
        {
            TestSetup.Until(() => licence.State == GateState.Offline);
            Assert.Equal("offline", licence.Code);
        }
    }

    [Fact]
    public void RetryFromOfflineShowsLoadingAndAsksAtOnce()
    {
        using var server = new FakeLicenceServer();
        var (licence, seen) = Start(server.Url);
        using (licence)
        {
            // The first failure waits 2 s, the second 4 s: Retry has to cut that short.
            TestSetup.Until(() => server.Hellos == 2 && licence.State == GateState.Offline, 8000);
            // Drained so that the next entry can only come from Retry.
            while (seen.TryDequeue(out _)) { }
            licence.Retry();
            // Retry must report Loading before it returns, or this dequeue finds nothing.
            Assert.True(seen.TryDequeue(out var first));
            Assert.Equal(GateState.Loading, first);
            // 1500 ms is well under the 4 s back-off still running, so a third hello within it
            // must be the one Retry triggered.
            TestSetup.Until(() => server.Hellos == 3, 1500);
        }
    }
}
