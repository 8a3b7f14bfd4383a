// Stand-in of the add-on's web service: pairing codes and bearer tokens over HTTPS, the bridge
// WebSocket (hello, ping/pong, closes 4401/4409/4426) and each account's copy groups and limits,
// kept in memory and changed by the edit frames the add-on sends.
using System.Globalization;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace BridgeServer;

public sealed class StandInServer : IDisposable
{
    public const string DefaultAccount = "demo";
    const string Stale = "It was changed more recently elsewhere";

    sealed class Conn
    {
        public WebSocket Ws;
        public string Account;
        public bool Closed;
        public SemaphoreSlim SendLock = new(1, 1);
        public CancellationTokenSource Cts = new();
    }

    // Leaves Ctrl+C and SIGTERM to the process instead of the host.
    sealed class NoLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken ct) => Task.CompletedTask;
        public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
    }

    readonly object gate = new();
    readonly Dictionary<string, string> codes = new(), tokens = new();   // code or token -> account; null: used
    readonly Dictionary<string, JsonObject> configs = new();        // account -> its config frame
    readonly Dictionary<string, double> limitsEditedAt = new();    // account/acct -> edited_at
    readonly List<Conn> conns = new();
    readonly List<string> frames = new();
    WebApplication app;
    string minVersion;
    int groupCount;

    public static string CertFile => Path.Combine(AppContext.BaseDirectory, "cert.pem");
    public int Port { get; private set; }
    public string BaseUrl => "https://127.0.0.1:" + Port + "/";
    // Every text frame received, pings included.
    public event Action<string> Received;
    public string[] Frames { get { lock (gate) return frames.ToArray(); } }
    public void ClearFrames() { lock (gate) frames.Clear(); }

    // Port 0 picks a free port; Port then tells which.
    public void Start(int port, string minAddonVersion = null)
    {
        minVersion = string.IsNullOrWhiteSpace(minAddonVersion) ? null : minAddonVersion.Trim();
        // Kestrel on Linux uses the key only after a re-import.
        using var pem = X509Certificate2.CreateFromPemFile(CertFile, Path.Combine(AppContext.BaseDirectory, "key.pem"));
        var cert = X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.Services.AddSingleton<IHostLifetime, NoLifetime>();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(cert)));
        app = builder.Build();
        app.UseWebSockets();
        app.Run(Handle);
        app.StartAsync().Wait();
        Port = new Uri(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First()).Port;
    }

    public string IssueCode(string account = null)
    {
        lock (gate)
        {
            string code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 7);
            codes[code] = string.IsNullOrWhiteSpace(account) ? DefaultAccount : account.Trim();
            return code;
        }
    }

    // To the account's sockets (null: all); returns how many. Refuses config frames.
    public int Send(string json, string account = null)
    {
        var f = Parse(json);
        if (f == null || Str(f["t"]) == "config") throw new ArgumentException("Only a JSON object, and never a config");
        var to = Targets(account);
        Task.WaitAll(to.Select(c => SendTo(c, json)).ToArray());
        return to.Count;
    }

    public int Resync(string account = null) => Send("{\"t\":\"resync\"}", account);

    // Forgets the account's tokens (null: all) and closes its sockets with 4401.
    public void Revoke(string account = null)
    {
        lock (gate)
            foreach (var kv in tokens.Where(kv => account == null || kv.Value == account).ToList()) tokens.Remove(kv.Key);
        Task.WaitAll(Targets(account).Select(c => SendTo(c, "Pairing revoked", 4401)).ToArray());
    }

    // Aborts the account's sockets (null: all) with no close frame.
    public void Drop(string account = null) => Targets(account).ForEach(Abort);

    public void Stop()
    {
        if (app == null) return;
        lock (gate) conns.ToList().ForEach(Abort);
        app.StopAsync().Wait(5000);
        app.DisposeAsync().AsTask().Wait();
        app = null;
    }

    public void Dispose() => Stop();

    Task Handle(HttpContext ctx)
    {
        string bridge = ctx.Request.Query["bridge"];
        if (bridge == "pair_claim" && HttpMethods.IsPost(ctx.Request.Method)) return PairClaim(ctx);
        if (bridge == "ws" && ctx.WebSockets.IsWebSocketRequest) return Socket(ctx);
        ctx.Response.StatusCode = 404;
        return Task.CompletedTask;
    }

    async Task PairClaim(HttpContext ctx)
    {
        var body = Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync());
        string code = (Str(body?["code"]) ?? "").Trim().ToUpperInvariant(), error = null;
        var reply = new JsonObject();
        lock (gate)
        {
            if (code.Length == 0) error = "No pairing code was given";
            else if (!codes.TryGetValue(code, out var account)) error = "Unknown pairing code";
            else if (account == null) error = "This pairing code was already used";
            else
            {
                codes[code] = null;
                string token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
                tokens[token] = account;
                reply["token"] = token;
            }
        }
        if (error != null) reply["error"] = error;
        ctx.Response.StatusCode = error == null ? 200 : error.StartsWith("Unknown") ? 404 : 400;
        ctx.Response.ContentType = "application/json";
        await ctx.Response.WriteAsync(reply.ToJsonString());
    }

    async Task Socket(HttpContext ctx)
    {
        string auth = ctx.Request.Headers.Authorization;
        string token = auth != null && auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth.Substring(7).Trim() : "";
        var c = new Conn { Ws = await ctx.WebSockets.AcceptWebSocketAsync() };
        List<Conn> older = new();
        lock (gate)
        {
            tokens.TryGetValue(token, out c.Account);
            if (c.Account != null) older = Targets(c.Account);
            conns.Add(c);
        }
        if (c.Account == null) await SendTo(c, "Unknown or revoked token", 4401);
        foreach (var o in older) await SendTo(o, "Another install connected to this account", 4409);

        var buf = new byte[16384];
        var msg = new MemoryStream();
        try
        {
            while (true)
            {
                var r = await c.Ws.ReceiveAsync(buf.AsMemory(), c.Cts.Token);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    await SendTo(c, "", 1000);
                    break;
                }
                msg.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                string text = Encoding.UTF8.GetString(msg.GetBuffer(), 0, (int)msg.Length);
                msg.SetLength(0);
                await OnFrame(c, text);
            }
        }
        catch (Exception e) when (e is WebSocketException || e is OperationCanceledException) { }
        lock (gate) conns.Remove(c);
        c.Ws.Dispose();
    }

    async Task OnFrame(Conn c, string text)
    {
        lock (gate) frames.Add(text);
        Received?.Invoke(text);
        if (c.Closed || c.Account == null) return;
        if (text == "ping") { await SendTo(c, "pong"); return; }
        var f = Parse(text);
        string t = Str(f?["t"]);
        if (t == "hello")
        {
            string v = Str(f["addon_version"]) ?? "";
            if (minVersion != null && Ver(v) < Ver(minVersion))
            {
                await SendTo(c, "This add-on is '" + v + "'; version " + minVersion + " or later is required", 4426);
                return;
            }
            await SendTo(c, "{\"t\":\"resync\"}");
        }
        else if (t is "group_save" or "group_delete" or "limits_save" or "limits_delete")
            await SendTo(c, Edit(c.Account, t, f));
        else if (t != "config_request") return;
        await SendTo(c, ConfigJson(c.Account));
    }

    List<Conn> Targets(string account)
    {
        lock (gate) return conns.FindAll(c => !c.Closed && c.Account != null && (account == null || c.Account == account));
    }

    // With a close code, text is the reason, and the socket is aborted if not ended within 5 s.
    static async Task SendTo(Conn c, string text, int closeCode = 0)
    {
        if (closeCode != 0) c.Closed = true;
        await c.SendLock.WaitAsync();
        try
        {
            if (closeCode == 0 && c.Ws.State == WebSocketState.Open)
                await c.Ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, c.Cts.Token);
            else if (closeCode != 0 && c.Ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                await c.Ws.CloseOutputAsync((WebSocketCloseStatus)closeCode, text.Length > 120 ? text.Substring(0, 120) : text, default);
                c.Cts.CancelAfter(5000);
            }
        }
        catch (Exception) { }
        finally { c.SendLock.Release(); }
    }

    static void Abort(Conn c)
    {
        c.Closed = true;
        c.Cts.Cancel();
        c.Ws.Abort();
    }

    JsonObject ConfigOf(string account)
    {
        if (!configs.TryGetValue(account, out var c))
            configs[account] = c = new JsonObject { ["t"] = "config", ["groups"] = new JsonArray(), ["limits"] = new JsonObject() };
        return c;
    }

    string ConfigJson(string account)
    {
        lock (gate) return ConfigOf(account).ToJsonString();
    }

    // Checks and stores one edit and returns its edit_result frame.
    string Edit(string account, string t, JsonObject f)
    {
        string error, acct = Str(f["acct"]) ?? "", key = account + "/" + acct;
        double at = Num(f["edited_at"]);
        lock (gate)
        {
            var groups = (JsonArray)ConfigOf(account)["groups"];
            var limits = (JsonObject)ConfigOf(account)["limits"];
            if (t == "group_save") error = SaveGroup(groups, f["group"] as JsonObject);
            else if (t == "group_delete") error = DeleteGroup(groups, Str(f["group_id"]) ?? "", Str(f["leader"]) ?? "", at);
            else if (acct.Length == 0) error = "Limits need an account";
            else if (limitsEditedAt.TryGetValue(key, out var prev) && at < prev) error = Stale;
            else if (t == "limits_delete") error = limits.Remove(acct) ? null : "No limits are set for " + acct;
            else if (f["rules"] is not JsonObject rules) error = "The frame has no rules";
            else
            {
                limits[acct] = rules.DeepClone();
                limitsEditedAt[key] = double.IsNaN(at) ? NowMs() : at;
                error = null;
            }
        }
        return new JsonObject { ["t"] = "edit_result", ["req"] = Str(f["req"]) ?? "", ["ok"] = error == null,
                                ["stale"] = error == Stale, ["error"] = error ?? "" }.ToJsonString();
    }

    // Stored groups carry copy_on = enabled, active true and pro false; followers carry on = enabled.
    string SaveGroup(JsonArray groups, JsonObject g)
    {
        string leader = Str(g?["leader"]) ?? "", id = Str(g?["group_id"]) ?? "";
        if (leader.Length == 0) return "A group needs a leader account";
        var old = id.Length > 0 ? groups.FirstOrDefault(x => Str(x["group_id"]) == id) : null;
        if (groups.Any(x => x != old && Str(x["leader"]) == leader)) return leader + " already leads another group";
        double at = Num(g["edited_at"]);
        if (old != null && at < Num(old["edited_at"])) return Stale;
        if (id.Length == 0) id = "g" + ++groupCount;
        var s = (JsonObject)g.DeepClone();
        s["group_id"] = id;
        s["copy_on"] = Bool(g["enabled"]);
        s["enabled"] = Bool(g["enabled"]);
        s["active"] = true;
        s["pro"] = false;
        if (double.IsNaN(at)) s["edited_at"] = NowMs();
        if (s["followers"] is not JsonArray followers) s["followers"] = followers = new JsonArray();
        foreach (var fo in followers.OfType<JsonObject>())
        {
            fo["on"] = Bool(fo["enabled"]);
            fo["enabled"] = Bool(fo["enabled"]);
        }
        if (old != null) groups[groups.IndexOf(old)] = s;
        else groups.Add(s);
        return null;
    }

    static string DeleteGroup(JsonArray groups, string id, string leader, double at)
    {
        var old = groups.FirstOrDefault(x => id.Length > 0 ? Str(x["group_id"]) == id : Str(x["leader"]) == leader);
        if (old == null) return "No such group";
        if (at < Num(old["edited_at"])) return Stale;
        groups.Remove(old);
        return null;
    }

    // Null for anything but a JSON object; Count reads the keys, so duplicate keys fail here.
    static JsonObject Parse(string text)
    {
        try { return JsonNode.Parse(text ?? "") is JsonObject o && o.Count >= 0 ? o : null; }
        catch (Exception) { return null; }
    }

    static string Str(JsonNode n) => n is JsonValue v && v.TryGetValue(out string s) ? s : null;
    static double Num(JsonNode n) => n is JsonValue v && v.TryGetValue(out double d) ? d : double.NaN;
    // As the add-on reads "enabled": missing is true, anything but true is false.
    static bool Bool(JsonNode n) => n == null || (n is JsonValue v && v.TryGetValue(out bool b) && b);
    static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    // Up to four dotted numbers; a missing or unreadable part counts as 0.
    static Version Ver(string v)
    {
        var p = (v + ".0.0.0").Split('.').Select(s => int.TryParse(s, NumberStyles.None, null, out var n) ? n : 0).ToArray();
        return new Version(p[0], p[1], p[2], p[3]);
    }
}
