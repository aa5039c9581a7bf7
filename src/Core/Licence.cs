using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace SoundManager.Core;

// The client half of the activation wire. The app asks the server once for a
// ticket, then keeps one stream open on which the server sends signed answers.
// Every answer carries the nonce of this exact request and a counter that has
// to be greater than the last one, so a recorded answer is refused. The
// credential is the private install key, bound to this user profile.

public sealed class Licence : IDisposable
{
    private readonly string server = Environment.GetEnvironmentVariable("SOUNDMANAGER_SERVER") ?? DefaultServer;

    private const string DefaultServer = "https://activation.example";
    private const string DefaultServerKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEQupP6Dmj3uiQJboI02hoLePLMQ6PPKljkt+T3xzN6dPTEGEDUz9A+eW/ezXDPVOjuq5mK+vu7YkaPj6RwLf5ig==";

    /// <summary>
    /// Verifies every server answer. Accept checks the signature before it reads any field of the
    /// lease.
    /// </summary>
    private readonly ECDsa serverKey = ECDsa.Create();
    private readonly ECDsa installKey;
    private readonly string installId;
    private readonly string publicKey;
    private readonly string device;

    // The connection. Timeout infinite, because the body is a stream; the
    // connect timeout bounds a dead server, and each request sets its own
    // read timeout.
    private readonly HttpClient http;
    private readonly CancellationTokenSource stop = new();

    // The lease is valid until leaseUntil on the process's own monotonic
    // clock, extended by every accepted answer. If no answer arrives before it
    // runs out, the state goes to offline. The counter is strictly monotone,
    // so an answer replayed from an earlier flight is refused.
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly Timer expiry;
    private long leaseUntil;            // clock.ElapsedMilliseconds
    private readonly object gate = new();

    private TaskCompletionSource<bool> wake = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public GateState State { get; private set; }
    public string Message { get; private set; } = "";
    public string Code { get; private set; } = "";
    public string InstallId => installId;
    public string Server => server;
    public UpdateInfo? Update { get; private set; }

    public event Action? Changed;

    /// <summary>
    /// The install key has to be loaded before the id, because the id and the public key both come
    /// from its public half.
    /// </summary>
    public Licence()
    {
        const string prod = DefaultServerKey;
        serverKey.ImportSubjectPublicKeyInfo(Convert.FromBase64String(prod), out _);

        installKey = LoadInstallKey();
        var der = installKey.ExportSubjectPublicKeyInfo();
        publicKey = Convert.ToBase64String(der);
        // A SHA-256 is 64 hex chars and the id keeps the first 32. The same install key always
        // gives the same id.
        installId = Convert.ToHexString(SHA256.HashData(der)).ToLowerInvariant()[..32];
        device = DeviceHash();

        http = new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(10),
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
        }) { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"SoundManager/{Setup.Version}");

        // Checks once a second and only ever moves Ok to Offline. Blocked and Loading are left
        // alone, and so is an Ok whose lease is still running.
        expiry = new Timer(_ =>
        {
            if (State == GateState.Ok && clock.ElapsedMilliseconds > Interlocked.Read(ref leaseUntil))
                Set(GateState.Offline, Lang.T("Die Freigabe ist abgelaufen und der Server antwortet nicht.",
                    "The lease has run out and the server does not answer."), "offline");
        }, null, 1000, 1000);
    }

    /// <summary>
    /// Fire and forget. Run catches everything itself and leaves only when stop is cancelled.
    /// </summary>
    public void Start() => _ = Task.Run(Run);

    /// <summary>Stops the connection loop and releases the timer and the client.</summary>
    public void Dispose()
    {
        // Cancel first, so the loop reads its cancellation as a stop (and breaks) rather than as a
        // failed request.
        try { stop.Cancel(); expiry.Dispose(); http.Dispose(); } catch { }
    }

    /// <summary>
    /// Starts a check now instead of waiting out the back-off.
    /// </summary>
    public void Retry()
    {
        // Going from Offline to Loading shows that a check is running. Other states stay as they
        // are until an answer arrives.
        if (State == GateState.Offline) Set(GateState.Loading, "", "");
        // Takes the same lock as the swap in Run, so the completion lands on the task the loop is
        // waiting on or on the one it takes next.
        lock (gate) wake.TrySetResult(true);
    }

    // --- connection loop ---

    private async Task Run()
    {
        // Reset only after a successful hello. A server that grants the hello and then drops the
        // stream therefore reconnects after 2 s every time.
        var attempt = 0;
        while (!stop.IsCancellationRequested)
        {
            string? ticket = null;
            try
            {
                ticket = await Hello();
                attempt = 0;
                await Live(ticket);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
            catch (LeaseException e) { Fail(e.Message, "signature"); }
            catch (HttpRequestException e) when (e.StatusCode is { } code)
            {
                // The server answered, with a status we don't know. Treat it
                // like no answer — but never like a grant.
                Fail($"Der Server hat mit {(int)code} geantwortet.", "server");
            }
            catch (Exception) { Fail(Lang.T("Der Server ist nicht erreichbar.", "The server cannot be reached."), "offline"); }

            // Reconnect: 2, 4, 8, 15, 30 s, steady.
            var delay = Math.Min(30, attempt < 3 ? 2 << attempt : 15 * (attempt - 2));
            // With attempt 0, 1, 2 the wait is 2 << attempt = 2, 4, 8 s. Attempt 3 gives 15 s, 4
            // gives 30 s, and 5 would give 45 s, which is capped to 30.
            attempt++;
            Task w;
            lock (gate)
            {
                // A completed task would end every later wait at once. It is replaced so that only
                // a new Retry cuts the back-off short.
                if (wake.Task.IsCompleted) wake = new(TaskCreationOptions.RunContinuationsAsynchronously);
                w = wake.Task;
            }
            // When stop fires, the delay is cancelled, the wait ends, and the loop condition
            // exits.
            try { await Task.WhenAny(w, Task.Delay(delay * 1000, stop.Token)); }
            catch { }
        }
    }

    /// <summary>
    /// Failures never override Blocked, and never cut a running lease short. The expiry timer
    /// demotes Ok once the lease has run out.
    /// </summary>
    private void Fail(string message, string code)
    {
        if (State == GateState.Blocked) return; // a blocked message is the real one
        if (State == GateState.Ok && clock.ElapsedMilliseconds <= Interlocked.Read(ref leaseUntil))
            return; // the lease still holds; the reconnect keeps trying
        Set(GateState.Offline, message, code);
    }

    // --- hello: one round trip for the ticket ---

    /// <summary>Returns the ticket, or null when the server gives none.</summary>
    private async Task<string?> Hello()
    {
        // 16 random bytes make 32 hex chars. The signed answer has to echo this value.
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var body = JsonSerializer.SerializeToUtf8Bytes(new
        {
            id = installId, key = publicKey, dev = device,
            ver = Setup.Version, os = OsName(), n = nonce,
        });
        using var req = new HttpRequestMessage(HttpMethod.Post, server + "/api/v1/hello");
        req.Content = new ByteArrayContent(body);
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        // The signature covers these exact bytes. The same array is sent, because serializing
        // again could produce different bytes.
        req.Headers.Add("X-SM-Sig", Convert.ToBase64String(installKey.SignData(body, HashAlgorithmName.SHA256)));

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        // The 15 s bound covers the whole round trip, including reading the body.
        cts.CancelAfter(15_000);
        using var res = await http.SendAsync(req, cts.Token);
        res.EnsureSuccessStatusCode();
        // With after 0 the counter is checked only if the answer carries one.
        var resp = Accept(await res.Content.ReadAsStringAsync(cts.Token), nonce, after: 0);
        // A null ticket makes Live return at once, so the loop waits out the back-off and tries
        // hello again.
        return resp.TryGetProperty("k", out var k) ? k.GetString() : null;
    }

    // --- the stream: one answer per line ---

    private async Task Live(string? ticket)
    {
        if (ticket == null) return; // keep the lease, retry the hello
        // A fresh nonce per stream. Answers recorded from an earlier stream fail the nonce check.
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        cts.CancelAfter(20_000); // the first line has to arrive within this
        using var res = await http.GetAsync(
            server + "/api/v1/live?k=" + Uri.EscapeDataString(ticket) + "&n=" + nonce,
            HttpCompletionOption.ResponseHeadersRead, cts.Token);
        res.EnsureSuccessStatusCode();

        await using var stream = await res.Content.ReadAsStreamAsync(cts.Token);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        // Starts at 0, so the first answer on the stream needs c of 1 or more.
        long counter = 0;
        while (true)
        {
            // Each call replaces the previous deadline, so the 150 s restart with every line,
            // keepalive lines included.
            cts.CancelAfter(150_000); // 150 s without a line means the link is gone
            var line = await reader.ReadLineAsync(cts.Token);
            if (line == null) break; // server closed: reconnect / lease keeps running
            if (!line.StartsWith("data: ")) continue; // keepalive comments
            // Strips the six characters of "data: ".
            var parsed = Accept(line[6..], nonce, counter);
            // Accept has already proved this counter greater than the previous one.
            counter = parsed.GetProperty("c").GetInt64();
        }
    }

    /// <summary>Verifies one signed answer against this device, this request and the answer before it; extends the lease and returns the payload.</summary>
    private JsonElement Accept(string envelope, string nonce, long after)
    {
        JsonElement l;
        try
        {
            using var outer = JsonDocument.Parse(envelope);
            // A missing or null field throws here and is reported as unreadable, not as forged.
            var lease = Convert.FromBase64String(outer.RootElement.GetProperty("lease").GetString()!);
            var sig = Convert.FromBase64String(outer.RootElement.GetProperty("sig").GetString()!);
            if (!serverKey.VerifyData(lease, sig, HashAlgorithmName.SHA256))
                throw new LeaseException(Lang.T("Die Antwort des Servers ist nicht echt.", "The server's answer is not genuine."));
            using var doc = JsonDocument.Parse(lease);
            // Cloned because doc is disposed when this block ends.
            l = doc.RootElement.Clone();
        }
        catch (LeaseException) { throw; }
        catch (Exception) { throw new LeaseException(Lang.T("Die Antwort des Servers ist unlesbar.", "The server's answer cannot be read.")); }

        // An echo of this device and a fresh nonce, then a strictly greater
        // counter.
        if (l.GetProperty("id").GetString() != installId || l.GetProperty("n").GetString() != nonce)
            throw new LeaseException(Lang.T("Die Antwort des Servers gehört nicht zu dieser Installation.", "The server's answer does not belong to this installation."));
        if (after > 0 || l.TryGetProperty("c", out _))
            if (l.GetProperty("c").GetInt64() <= after)
                throw new LeaseException(Lang.T("Die Antwort des Servers ist veraltet.", "The server's answer is out of date."));

        // The ttl is in seconds and clamped: 5 gives a 30 s lease, 3600 gives 900 s.
        var ttl = Math.Clamp(l.GetProperty("ttl").GetInt32(), 30, 900);
        var msg = l.TryGetProperty("msg", out var mp) && mp.ValueKind == JsonValueKind.String ? mp.GetString()! : "";
        if (l.GetProperty("st").GetString() == "ok")
        {
            // Measured on the process stopwatch, so changing the wall clock neither extends nor
            // shortens the lease.
            Interlocked.Exchange(ref leaseUntil, clock.ElapsedMilliseconds + ttl * 1000L);
            Set(GateState.Ok, "", "");
        }
        else Set(GateState.Blocked, msg, "");
        ReadUpdate(l);
        return l;
    }

    /// <summary>
    /// No "up" object clears a shown update. The same version and required flag leave it untouched
    /// and fetch nothing.
    /// </summary>
    private void ReadUpdate(JsonElement lease)
    {
        string? v = null;
        if (lease.TryGetProperty("up", out var u) && u.ValueKind == JsonValueKind.Object)
            v = u.GetProperty("v").GetString();
        if (v == null)
        {
            if (Update != null)
            {
                Update = null;
                try { Changed?.Invoke(); } catch { }
            }
            return;
        }
        var req = u.TryGetProperty("req", out var r) && r.ValueKind == JsonValueKind.True;
        if (Update != null && Update.Version == v && Update.Required == req) return;
        var info = new UpdateInfo
        {
            Version = v,
            Url = u.GetProperty("url").GetString()!,
            Sha256 = u.GetProperty("sha").GetString()!,
            Size = u.GetProperty("size").GetInt64(),
            Required = req,
        };
        // Release notes come from the release feed; without them the update is announced anyway.
        _ = Task.Run(async () =>
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                cts.CancelAfter(15_000);
                using var doc = JsonDocument.Parse(await http.GetStringAsync(server + "/api/v1/releases", cts.Token));
                info.NotesJson = doc.RootElement.GetProperty("releases").GetRawText();
            }
            catch { }
            // Set only after the notes fetch has finished or failed, and Changed is raised from a
            // pool thread.
            Update = info;
            try { Changed?.Invoke(); } catch { }
        });
    }

    private void Set(GateState state, string message, string code)
    {
        lock (gate)
        {
            // Changed fires only on a real change, so repeated identical answers stay quiet.
            if (State == state && Message == message && Code == code) return;
            State = state; Message = message ?? ""; Code = code ?? "";
        }
        // Raised outside the lock. Handler exceptions are swallowed so they cannot break the
        // connection loop or the timer.
        try { Changed?.Invoke(); } catch { }
    }

    /// <summary>The current gate state as JSON.</summary>
    public string Json()
    {
        // Read once, so a concurrent replacement can't mix two updates in one answer.
        var up = Update;
        object? u = up == null ? null
            : new { v = up.Version, size = up.Size, req = up.Required,
                    notes = JsonSerializer.Deserialize<JsonElement>(up.NotesJson) };
        return JsonSerializer.Serialize(new
        {
            kind = "gate", state = State.ToString().ToLowerInvariant(),
            message = Message, code = Code,
            installId = installId[..8], lang = Lang.Current, ver = Setup.Version,
            update = u,
        });
    }

    // --- device facts ---

    /// <summary>The P-256 install key: a non-exportable CNG key where available, otherwise a DPAPI-protected file bound to this user profile.</summary>
    private static ECDsa LoadInstallKey()
    {
        // The sandbox gets its own key and so its own install id.
        var name = Store.Sandbox ? "SoundManager.Install.Sandbox" : "SoundManager.Install";
        try
        {
            var key = CngKey.Exists(name) ? CngKey.Open(name) :
                CngKey.Create(CngAlgorithm.ECDsaP256, name,
                    new CngKeyCreationParameters { ExportPolicy = CngExportPolicies.None, KeyUsage = CngKeyUsages.Signing });
            return new ECDsaCng(key);
        }
        catch
        {
            // Fallback when CNG fails: the key at rest is bound to this user
            // profile by DPAPI, so a copied file is useless.
            var path = Path.Combine(Store.Dir, "install.key");
            var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            try
            {
                if (File.Exists(path))
                {
                    // Unprotect succeeds only for the same Windows user, so a file copied to
                    // another profile fails.
                    ecdsa.ImportPkcs8PrivateKey(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser), out _);
                    return ecdsa;
                }
                Directory.CreateDirectory(Store.Dir);
                File.WriteAllBytes(path, ProtectedData.Protect(ecdsa.ExportPkcs8PrivateKey(), null, DataProtectionScope.CurrentUser));
            }
            catch { }
            // If reading or writing failed, the fresh key is returned. A key that was never stored
            // is different on the next start, and so is the id.
            return ecdsa;
        }
    }

    /// <summary>
    /// A hash of the MachineGuid in the 64-bit registry view, or of the
    /// machine name when that cannot be read. Only the hash leaves the device.
    /// </summary>
    private static string DeviceHash()
    {
        var raw = "";
        try
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            raw = key?.GetValue("MachineGuid") as string ?? "";
        }
        catch { }
        // The machine name is the fallback when no MachineGuid can be read.
        if (raw.Length == 0) raw = Environment.MachineName;
        // The prefix keeps this hash apart from other hashes of the same value. It keeps 40 of the
        // 64 hex chars.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("soundmanager-device-v1|" + raw))).ToLowerInvariant()[..40];
    }

    private static string OsName()
    {
        var v = Environment.OSVersion.Version;
        // Build 22000 and later reports as 11, for example build 22631 gives "Windows 11 22631".
        return "Windows " + (v.Build >= 22000 ? "11" : "10") + " " + v.Build;
    }

    private sealed class LeaseException : Exception
    {
        public LeaseException(string m) : base(m) { }
    }
}
