/*
 * Runs a local WebSocket endpoint that exposes an AudioEngine to clients on the same machine.
 * Start binds the first free port, writes the port and token to api.json and starts accepting
 * connections. Each connection is checked for path, origin and token. It then receives the gate,
 * the engine state and any extra state before its receive loop begins. Incoming JSON commands go
 * to the attached engine, or are raised through HostCommand when no engine is attached or the
 * command is unknown. Engine state and level events are sent to every connected client through
 * Broadcast, and a per-client semaphore serializes the sends.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SoundManager.Audio;
using SoundManager.Core;

namespace SoundManager.Api;

/// <summary>Local WebSocket server: a client connects to 127.0.0.1:{port} with the token from the api.json file,
/// receives the state and can send commands.
/// Protocol: each text message is a JSON object with a "cmd" field.</summary>
public sealed class ApiServer : IDisposable
{
  /// <summary>
  /// Per-connection state. Gate serializes sends on one socket, because several broadcasts can
  /// target the same client at once and a WebSocket allows only one send in flight.
  /// </summary>
  sealed class Client
  {
    public WebSocket Ws = null!;
    /// <summary>
    /// Opt-in flag set by hello; Broadcast skips level messages for clients where this is false.
    /// </summary>
    public bool Levels;
    public readonly SemaphoreSlim Gate = new(1, 1);
    public string Kind = "ui";   // set by hello; default source of profile.activate
  }
  /// <summary>
  /// Keyed by a fresh Guid per connection, so Handle's finally removes exactly its own entry while
  /// broadcasts iterate the values concurrently.
  /// </summary>
  readonly ConcurrentDictionary<Guid, Client> clients = new();
  /// <summary>
  /// Cancelled by Dispose, which ends receive loops and pending sends.
  /// </summary>
  readonly CancellationTokenSource cts = new();
  /// <summary>
  /// Volatile because Attach may run on a different thread than the connection handlers.
  /// </summary>
  volatile AudioEngine? engine;

  /// <summary>
  /// 32 lowercase hex characters from 16 random bytes, generated per instance; clients learn it
  /// from api.json.
  /// </summary>
  public string Token { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
  /// <summary>
  /// Stays 0 until a bind succeeds; Start uses 0 to detect that every port failed.
  /// </summary>
  public int Port { get; private set; }

  /// <summary>Origin of the app's own UI; requests with any other Origin header are refused.</summary>
  public const string UiOrigin = "https://app.soundmanager";

  /// <summary>When set, sent first to every newly connected client.</summary>
  public volatile string? GateJson;
  /// <summary>
  /// Receives the command name and a cloned element that stays valid independently of any parsed
  /// document.
  /// </summary>
  public event Action<string, JsonElement>? HostCommand;
  /// <summary>Additional state sent to a new client right after the engine state.</summary>
  public Func<string?>? ExtraState;
  /// <summary>
  /// State changes are never dropped: their send waits for the client's gate.
  /// </summary>
  void OnEngineState(string json) => Broadcast(json, false);
  /// <summary>
  /// Level updates are droppable, so a client still busy with an earlier send skips this frame
  /// instead of queuing it.
  /// </summary>
  void OnEngineLevels(string json) => Broadcast(json, true);

  /// <summary>The engine can be replaced at runtime: state/levels follow it.</summary>
  public void Attach(AudioEngine? next)
  {
    // Unsubscribing the previous engine first stops a replaced engine from still feeding
    // broadcasts.
    if (engine is AudioEngine prev) { prev.StateChanged -= OnEngineState; prev.LevelsChanged -= OnEngineLevels; }
    engine = next;
    if (next != null) { next.StateChanged += OnEngineState; next.LevelsChanged += OnEngineLevels; }
  }

  /// <summary>
  /// Tries at most 20 ports and throws with the last bind error when none can be bound.
  /// </summary>
  public void Start()
  {
    Exception? bindError = null;
    // The first free local port in the range is used; api.json records which one.
    for (int p = 47821; p < 47841; p++)
    {
      var l = new HttpListener();
      // listener and Port are assigned only after l.Start succeeds, so a port that is already
      // taken just moves the loop on to the next number.
      try { l.Prefixes.Add($"http://127.0.0.1:{p}/"); l.Start(); listener = l; Port = p; }
      catch (Exception ex) { bindError = ex; try { l.Close(); } catch { } continue; }
      break;
    }
    if (Port == 0)
      throw new InvalidOperationException(Lang.T("Kein freier lokaler Port.", "No free local port."), bindError);
    // api.json is written only after binding, so it names the port actually in use; Dispose
    // deletes it again.
    Directory.CreateDirectory(Store.Dir);
    File.WriteAllText(Path.Combine(Store.Dir, "api.json"),
      JsonSerializer.Serialize(new { port = Port, token = Token }));
    _ = Task.Run(AcceptLoop);
  }

  HttpListener? listener;

  async Task AcceptLoop()
  {
    while (!cts.IsCancellationRequested)
    {
      HttpListenerContext ctx;
      // GetContextAsync throws once Dispose stops the listener, which ends the loop.
      try { ctx = await listener!.GetContextAsync(); }
      catch { break; }
      // Each request runs on its own task, so a long-lived WebSocket does not hold up further
      // accepts.
      _ = Task.Run(() => Handle(ctx));
    }
  }

  async Task Handle(HttpListenerContext ctx)
  {
    try
    {
      var path = ctx.Request.Url?.AbsolutePath ?? "";
      var origin = ctx.Request.Headers["Origin"];
      // App icons for the UI over plain HTTP GET.
      if (path.StartsWith("/icon/"))
      {
        // path[6..] drops the "/icon/" prefix and unescapes the rest, e.g. /icon/a%20b becomes "a
        // b".
        var icon = engine?.GetIcon(Uri.UnescapeDataString(path[6..]));
        if (icon == null) { ctx.Response.StatusCode = 404; ctx.Response.Close(); return; }
        ctx.Response.ContentType = "image/png";
        ctx.Response.Headers["Cache-Control"] = "max-age=3600";
        // Icon requests need no token; this header lets the UI origin read the image from script.
        ctx.Response.Headers["Access-Control-Allow-Origin"] = UiOrigin;
        await ctx.Response.OutputStream.WriteAsync(icon);
        ctx.Response.Close();
        return;
      }
      // External hosts send no Origin, the UI's WebView sends its own origin; both must present the token.
      var approvedOrigin = string.IsNullOrEmpty(origin) || origin == UiOrigin;
      // A wrong path, a plain HTTP request, a foreign Origin or a wrong token all receive the same
      // bare 403.
      if (path != "/ws" || !ctx.Request.IsWebSocketRequest || !approvedOrigin
          || ctx.Request.QueryString["token"] != Token)
      { ctx.Response.StatusCode = 403; ctx.Response.Close(); return; }

      var wsCtx = await ctx.AcceptWebSocketAsync(null);
      var client = new Client { Ws = wsCtx.WebSocket };
      var id = Guid.NewGuid();
      // Registered before the initial sends, so broadcasts raised meanwhile also reach this
      // client.
      clients[id] = client;
      try
      {
        // Gate first, before the state.
        if (GateJson != null) await Send(client, GateJson, false);
        var state = engine?.StateJson;
        if (state != null) await Send(client, state, false);
        // Extra state is sent only when engine state was sent, so it always follows the state it
        // extends.
        var extra = state != null ? ExtraState?.Invoke() : null;
        if (extra != null) await Send(client, extra, false);
        await ReceiveLoop(client);
      }
      finally
      {
        // Runs for both a normal close and an exception from the receive loop.
        clients.TryRemove(id, out _);
        try { client.Ws.Dispose(); } catch { }
      }
    }
    catch { try { ctx.Response.Abort(); } catch { } }
  }

  /// <summary>
  /// Collects frame fragments in ms until EndOfMessage, then parses the text and dispatches it.
  /// Malformed JSON or a throwing command is swallowed, so the connection stays open.
  /// </summary>
  async Task ReceiveLoop(Client c)
  {
    var buf = new byte[64 * 1024];
    var ms = new MemoryStream();
    while (c.Ws.State == WebSocketState.Open)
    {
      var r = await c.Ws.ReceiveAsync(buf, cts.Token);
      if (r.MessageType == WebSocketMessageType.Close) break;
      ms.Write(buf, 0, r.Count);
      // A message that grows past 4 MiB across fragments ends the loop and with it the connection.
      if (!r.EndOfMessage) { if (ms.Length > 4 * 1024 * 1024) break; continue; }   // No commands of megabyte size.
      // GetBuffer avoids a copy; only the first Length bytes are valid.
      var text = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
      // Resets the stream for the next message while keeping its capacity.
      ms.SetLength(0);
      try { using var doc = JsonDocument.Parse(text); Dispatch(c, doc.RootElement.Clone()); }
      catch { }
    }
  }

  async Task Send(Client c, string json, bool droppable)
  {
    if (c.Ws.State != WebSocketState.Open) return;
    // Droppable sends use Wait(0) and are skipped when another send holds the gate; other sends
    // wait their turn.
    if (droppable) { if (!c.Gate.Wait(0)) return; } else await c.Gate.WaitAsync();
    try { await c.Ws.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, cts.Token); }
    catch { }
    finally { c.Gate.Release(); }
  }

  /// <summary>
  /// Sends are not awaited, so one slow client does not delay the others.
  /// </summary>
  public void Broadcast(string json, bool levels)
  {
    foreach (var c in clients.Values)
      if (!levels || c.Levels) _ = Send(c, json, levels);
  }

  /// <summary>Sends an event object to all clients.</summary>
  public void BroadcastEvent(object evt) => Broadcast(JsonSerializer.Serialize(evt, Store.Json), false);

  // --- commands ---

  static string? S(JsonElement m, string name) =>
    m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
  /// <summary>
  /// Returns def when the property is missing or not a number, e.g. {"value":"0.5"} yields def
  /// because the value is a string.
  /// </summary>
  static float F(JsonElement m, string name, float def = 0)
  {
    if (!m.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Number) return def;
    return v.GetSingle();
  }
  /// <summary>
  /// Null means absent or not a boolean, which lets callers write ?? current value to keep a
  /// setting.
  /// </summary>
  static bool? B(JsonElement m, string name) =>
    m.TryGetProperty(name, out var v) && (v.ValueKind is JsonValueKind.True or JsonValueKind.False) ? v.GetBoolean() : null;

  void Dispatch(Client c, JsonElement m)
  {
    var cmd = S(m, "cmd");
    var key = S(m, "key");
    var id = S(m, "id");
    // Read once, so a concurrent Attach cannot switch engines in the middle of one command.
    var e = engine;

    // hello with the "levels" option: only clients that ask for it receive level meters.
    if (cmd == "hello")
    {
      // A repeated hello overwrites both fields, and a hello without levels turns level meters
      // off.
      c.Levels = B(m, "levels") ?? false;
      c.Kind = S(m, "kind") ?? "ui";
      return;
    }
    if (e == null)
    {
      // Without an engine every command goes to the host.
      if (cmd != null) HostCommand?.Invoke(cmd, m.Clone());
      return;
    }
    switch (cmd)
    {
      // value defaults to 1, so an app.volume message without a value sets full volume.
      case "app.volume": e.SetAppVolume(key!, F(m, "value", 1)); break;
      case "app.mute": e.SetAppMute(key!, B(m, "value") ?? false); break;
      // Defaults to true, so a bare mute.all mutes everything.
      case "mute.all": e.SetAllMute(B(m, "value") ?? true); break;

      case "app.toggleRoute":
      {
        var dev = S(m, "deviceId");
        // Toggles membership: an existing route to the device is removed, otherwise a new default
        // route is added.
        if (dev != null) e.EditApp(key!, r =>
        {
          var ex = r.Routes.FirstOrDefault(x => x.DeviceId == dev);
          if (ex != null) r.Routes.Remove(ex);
          else r.Routes.Add(new Route { DeviceId = dev });
        });
        break;
      }
      // Sets all output devices of an app in one go.
      case "app.setRoutes":
      {
        // Null entries are filtered and Distinct stops a repeated id from making two routes; a
        // missing or non-array deviceIds changes nothing.
        var ids = m.TryGetProperty("deviceIds", out var ar) && ar.ValueKind == JsonValueKind.Array
          ? ar.EnumerateArray().Select(x => x.GetString()).Where(x => x != null).Distinct().ToList() : null;
        if (ids == null) break;
        e.EditApp(key!, r =>
        {
          // Routes that stay in the set keep their settings.
          var keep = r.Routes.Where(x => ids.Contains(x.DeviceId)).ToList();
          // E.g. routes [A,B] with ids [B,C] become [B with its settings, new C].
          foreach (var dev in ids)
            if (keep.All(x => x.DeviceId != dev)) keep.Add(new Route { DeviceId = dev });
          r.Routes = keep;
        });
        break;
      }
      case "route.set":
      {
        var dev = S(m, "deviceId");
        e.EditApp(key!, r =>
        {
          var route = r.Routes.FirstOrDefault(x => x.DeviceId == dev);
          // Only edits existing routes; an unknown device leaves the app unchanged.
          if (route == null) return;
          // Presence alone decides: a non-number gain becomes 1 before clamping to 0..1.5, and
          // delayMs is truncated and clamped to 0..500, so 750.9 gives 500.
          if (m.TryGetProperty("gain", out _)) route.Gain = Math.Clamp(F(m, "gain", 1), 0, 1.5f);
          if (m.TryGetProperty("delayMs", out _)) route.DelayMs = Math.Clamp((int)F(m, "delayMs"), 0, 500);
        });
        break;
      }
      // Missing properties keep their value, so a partial edit (just the EQ) leaves the rest untouched.
      case "app.fx": e.EditApp(key!, r =>
      {
        r.EqOn = B(m, "eqOn") ?? r.EqOn;
        r.Mono = B(m, "mono") ?? r.Mono;
        r.Night = B(m, "night") ?? r.Night;
        r.Level = B(m, "level") ?? r.Level;
        r.Duck = B(m, "duck") ?? r.Duck;
        r.Voice = B(m, "voice") ?? r.Voice;
        if (m.TryGetProperty("preamp", out _)) r.Preamp = Math.Clamp(F(m, "preamp"), -12, 12);
        if (m.TryGetProperty("balance", out _)) r.Balance = Math.Clamp(F(m, "balance"), -1, 1);
        if (m.TryGetProperty("eq", out var ev) && ev.ValueKind == JsonValueKind.Array)
        {
          // Each band is clamped to ±12; an array of any length other than 10 is ignored.
          var eq = ev.EnumerateArray().Select(x => Math.Clamp(x.GetSingle(), -12f, 12f)).ToArray();
          if (eq.Length == 10) r.Eq = eq;
        }
      }); break;
      // Copies EQ and preamp from one app onto another.
      case "app.copyEq":
        // The EQ array is cloned so the target does not share it with the source; null when the
        // source app is unknown.
        var src = e.Query(cf => cf.Active.Apps.TryGetValue(key ?? "", out var a)
          ? (a.EqOn, (float[])a.Eq.Clone(), a.Preamp) : ((bool, float[], float)?)null);
        var to = S(m, "to");
        // Nothing changes when the source is unknown or "to" is missing.
        if (src is { } eq2 && to != null) e.EditApp(to, r =>
        { r.EqOn = eq2.Item1; r.Eq = eq2.Item2; r.Preamp = eq2.Item3; });
        break;
      // A missing key becomes "", so no null reaches Remove.
      case "app.forget": e.Mutate(cf => cf.Active.Apps.Remove(key ?? "")); break;
      case "device.volume": e.SetDeviceVolume(id!, F(m, "value", 1)); break;
      case "device.mute": e.SetDeviceMute(id!, B(m, "value") ?? false); break;
      case "global.set": e.SetGlobalDevice(id); break;
      case "global.cycle": e.CycleGlobalDevice(); break;

      // An explicit source in the message takes precedence over the Kind the client sent in hello.
      case "profile.activate": e.ActivateProfile(id!, S(m, "source") ?? c.Kind); break;
      case "profile.create": e.Mutate(cf =>
      {
        // The new profile copies the current state (its own copy of the apps) and is switched to.
        var p = JsonSerializer.Deserialize<Profile>(JsonSerializer.Serialize(cf.Active, Store.Json), Store.Json)!;
        // First 8 hex characters of a new Guid.
        p.Id = Guid.NewGuid().ToString("N")[..8];
        p.Name = string.IsNullOrWhiteSpace(S(m, "name")) ? "Neues Profil" : S(m, "name")!.Trim();
        p.Hotkey = null;   // Two profiles must not share a key.
        p.Apps = new(p.Apps, StringComparer.OrdinalIgnoreCase);   // App keys are case-insensitive.
        cf.Profiles.Add(p);
        cf.ActiveProfileId = p.Id;
      }); break;
      case "profile.rename": e.Mutate(cf =>
      {
        var p = cf.Profiles.FirstOrDefault(x => x.Id == id);
        var name = S(m, "name");
        // Blank names are ignored; other names are trimmed.
        if (p != null && !string.IsNullOrWhiteSpace(name)) p.Name = name.Trim();
      }); break;
      case "profile.hotkey": e.Mutate(cf =>
      {
        var p = cf.Profiles.FirstOrDefault(x => x.Id == id);
        // A missing or non-string hotkey clears it.
        if (p != null) p.Hotkey = S(m, "hotkey");
      }); break;
      case "profile.delete": e.Mutate(cf =>
      {
        // The last profile is never deleted.
        if (cf.Profiles.Count <= 1) return;
        cf.Profiles.RemoveAll(x => x.Id == id);
        // Automations that point at the deleted profile go with it, and the active id falls back
        // to the first remaining profile.
        cf.Automations.RemoveAll(a => a.ProfileId == id);
        if (cf.ActiveProfileId == id) cf.ActiveProfileId = cf.Profiles[0].Id;
      }); break;

      case "settings.set": e.Mutate(cf =>
      {
        var s = cf.Settings;
        s.Autostart = B(m, "autostart") ?? s.Autostart;
        s.StartMinimized = B(m, "startMinimized") ?? s.StartMinimized;
        s.PillOn = B(m, "pillOn") ?? s.PillOn;
        s.SwitchSound = B(m, "switchSound") ?? s.SwitchSound;
        s.OwnVolumeOsd = B(m, "ownVolumeOsd") ?? s.OwnVolumeOsd;
        s.TourDone = B(m, "tourDone") ?? s.TourDone;
        // The default applies only when the property is present but not a number; e.g. 20 becomes
        // 10 and 0.1 becomes 0.5.
        if (m.TryGetProperty("pillSeconds", out _)) s.PillSeconds = Math.Clamp(F(m, "pillSeconds", 2), 0.5f, 10);
        if (m.TryGetProperty("duckLevel", out _)) s.DuckLevel = Math.Clamp(F(m, "duckLevel", 0.3f), 0, 1);
        if (m.TryGetProperty("overlayHotkey", out _)) s.OverlayHotkey = S(m, "overlayHotkey");
        // Any other language value is ignored.
        if (S(m, "language") is { } lang && lang is "auto" or "de" or "en") s.Language = lang;
        // A present but null or non-string value clears the sink device.
        if (m.TryGetProperty("sinkDeviceId", out _)) s.SinkDeviceId = S(m, "sinkDeviceId");
        if (m.TryGetProperty("fallback", out var fv) && fv.ValueKind == JsonValueKind.Array)
          s.Fallback = fv.EnumerateArray().Select(x => x.GetString()).Where(x => x != null).ToList()!;
      }); break;

      case "automation.add":
      {
        var kind = S(m, "kind");
        var match = S(m, "match");
        var pid = S(m, "profileId");
        // kind, match and profileId must all be strings, otherwise nothing is added.
        if (kind == null || match == null || pid == null) break;
        e.Mutate(cf => cf.Automations.Add(new Automation { Kind = kind, Match = match, MatchName = S(m, "matchName"), ProfileId = pid }));
        break;
      }
      case "automation.toggle": e.Mutate(cf =>
      {
        var a = cf.Automations.FirstOrDefault(x => x.Id == id);
        // Without an "on" value the flag is flipped.
        if (a != null) a.On = B(m, "on") ?? !a.On;
      }); break;
      case "automation.delete": e.Mutate(cf => cf.Automations.RemoveAll(x => x.Id == id)); break;

      // Every other command goes to the host.
      default: if (cmd != null) HostCommand?.Invoke(cmd, m.Clone()); break;
    }
  }

  public void Dispose()
  {
    // Cancelling first ends receive loops and pending sends; stopping the listener ends
    // AcceptLoop, and deleting api.json removes the file Start wrote.
    cts.Cancel();
    try { listener?.Stop(); listener?.Close(); } catch { }
    try { File.Delete(Path.Combine(Store.Dir, "api.json")); } catch { }
  }
}
