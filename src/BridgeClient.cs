using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NinjaTrader.Cbi;
using NinjaTrader.Core;

namespace NinjaTrader.NinjaScript.AddOns.MibeVoBridge
{
    /// <summary>Client lifecycle. Invariants:
    /// 1. Paired with no valid token NEVER reconnects (close 4401 -> NotPaired).
    /// 2. At most one socket; reconnect backs off exponentially, capped at 30s.
    /// 3. Every connection opens with a hello; a resync request is answered with a full snapshot.
    /// 4. The user can Stop / Unpair at any time.
    /// 5. Network I/O runs on worker tasks, not the NT8 dispatcher thread.</summary>
    public sealed class BridgeClient : IDisposable
    {
        public const int    Protocol     = 1;
        public const string AddOnVersion = "0.8.1";
        // Pings go out every SilenceLimitSeconds / 3 (15s).
        const int SilenceLimitSeconds = 45;

        readonly BridgeSettings settings;
        /// <summary>
        /// Bounded at 1000 frames. TryAdd without a timeout returns false when the queue is full,
        /// and the frame is dropped rather than blocking the caller.
        /// </summary>
        readonly BlockingCollection<string> outbox = new BlockingCollection<string>(new ConcurrentQueue<string>(), 1000);
        readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        CancellationTokenSource cts;
        ClientWebSocket ws;
        /// <summary>
        /// Written by the receive loop and read by the ping loop on other tasks, so it is only
        /// touched through Interlocked to keep the 64-bit value whole.
        /// </summary>
        long lastHeardTicks;        // last frame of ANY kind from the DO (pong, ping, or text)

        // Set by MibeVoBridgeAddOn.
        public Func<string> SnapshotProvider;           // full { snapshot } frame
        public Func<List<string>> HistoryProvider;      // execution_report frames, on resync
        internal OrderExecutor Executor;
        public LocalCopier Local;                       // local multi-account copier (optional)

        public event Action<BridgeStatus, string> StatusChanged;      // status, detail
        public event Action<string, bool, bool, string> EditResult;   // req, ok, stale, error

        public BridgeStatus Status { get; private set; }

        public BridgeClient(BridgeSettings settings)
        {
            this.settings = settings;
            // The OR adds TLS 1.2 to whatever the process already allows. It is process-wide and
            // does not replace existing protocols.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // Construction never connects. A stored token only moves the client to Stopped until
            // Start is called.
            Status = BridgeSettings.LoadToken() == null ? BridgeStatus.NotPaired : BridgeStatus.Stopped;
        }

        /// <summary>
        /// The handler is copied to a local so an unsubscribe between the null check and the call
        /// cannot throw. Handlers run on whichever thread calls this, usually a worker task.
        /// </summary>
        void SetStatus(BridgeStatus s, string detail)
        {
            Status = s;
            var ev = StatusChanged;
            if (ev != null) ev(s, detail ?? "");
        }

        /// <summary>Queue a frame for the DO. Silently dropped when not connected:
        /// frames are live data, stale ones are useless after a reconnect.</summary>
        public void Send(string frame)
        {
            if (Status != BridgeStatus.Connected) return;   // live data: stale frames are useless
            outbox.TryAdd(frame);
        }

        // ---- pairing --------------------------------------------------------

        /// <summary>Redeem a pairing code for a bridge token; saves it and starts connecting.
        /// Returns null on success, else a user-presentable error.</summary>
        public async Task<string> PairAsync(string code)
        {
            string body = "{\"code\":" + Json.Str(code) + ",\"install_id\":" + Json.Str(settings.InstallId) +
                          ",\"nt_version\":" + Json.Str(NtVersion()) + ",\"addon_version\":" + Json.Str(AddOnVersion) + "}";
            var req = (HttpWebRequest)WebRequest.Create(settings.BaseUrl + "?bridge=pair_claim");
            req.Method = "POST";
            req.ContentType = "application/json";
            req.Timeout = 15000;
            var bytes = Encoding.UTF8.GetBytes(body);
            int status; string resp;
            try
            {
                // Opening the request stream can connect, so a failure there is caught too.
                using (var s = await req.GetRequestStreamAsync().ConfigureAwait(false))
                    await s.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                using (var res = (HttpWebResponse)await req.GetResponseAsync().ConfigureAwait(false))
                using (var sr = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                { status = (int)res.StatusCode; resp = await sr.ReadToEndAsync().ConfigureAwait(false); }
            }
            catch (WebException e)
            {
                // Non-2xx replies arrive as WebException. The body is still read so the server's
                // error text can be shown. A null Response means no HTTP reply came back at all.
                var res = e.Response as HttpWebResponse;
                if (res == null) return "Couldn't reach MibeVo: " + e.Message;
                using (res)
                using (var sr = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                { status = (int)res.StatusCode; resp = sr.ReadToEnd(); }
            }
            string token = Json.ReadString(resp, "token");
            // A 200 without a token is still a failure. The server's "error" field is preferred
            // over the generic message.
            if (status != 200 || string.IsNullOrEmpty(token))
                return Json.ReadString(resp, "error") ?? ("Pairing failed (HTTP " + status + ")");
            // The token must be on disk before Start, because Start and the loop read it from
            // there.
            BridgeSettings.SaveToken(token);
            Start();
            return null;
        }

        public void Start()
        {
            // Stopping first cancels any running loop and aborts its socket, which keeps at most
            // one connection alive.
            Stop();
            if (BridgeSettings.LoadToken() == null) { SetStatus(BridgeStatus.NotPaired, ""); return; }
            cts = new CancellationTokenSource();
            var token = cts.Token;
            // The token is captured here, so a later Stop cancels only this loop.
            Task.Run(() => RunAsync(token));
        }

        public void Stop()
        {
            if (cts != null) { cts.Cancel(); cts = null; }
            try { if (ws != null) ws.Abort(); } catch { }
            // An unpaired client stays NotPaired instead of showing Stopped.
            if (Status != BridgeStatus.NotPaired) SetStatus(BridgeStatus.Stopped, "");
        }

        public void Unpair()
        {
            // The loop is cancelled before the token is deleted, so it cannot keep running on a
            // token that is being removed.
            Stop();
            BridgeSettings.ClearToken();
            SetStatus(BridgeStatus.NotPaired, "");
        }

        // ---- connection loop -------------------------------------------------

        async Task RunAsync(CancellationToken ct)
        {
            int backoff = 1;
            while (!ct.IsCancellationRequested)
            {
                // The token is reloaded on every attempt, so a token cleared elsewhere ends the
                // loop as NotPaired.
                string token = BridgeSettings.LoadToken();
                if (token == null) { SetStatus(BridgeStatus.NotPaired, ""); return; }
                // Backoff is already doubled before the next pass, so Connecting only appears on
                // the first attempt of a run.
                SetStatus(backoff == 1 ? BridgeStatus.Connecting : BridgeStatus.Reconnecting, "");
                int closeCode = 0;
                string closeReason = "";
                ClientWebSocket socket = null;
                try
                {
                    ws = socket = new ClientWebSocket();
                    ws.Options.SetRequestHeader("Authorization", "Bearer " + token);
                    ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                    var url = new Uri(settings.BaseUrl.Replace("https://", "wss://") + "?bridge=ws");
                    await ws.ConnectAsync(url, ct).ConfigureAwait(false);
                    // Reset on connect so the ping loop does not judge the new link by the old
                    // link's silence.
                    Interlocked.Exchange(ref lastHeardTicks, DateTime.UtcNow.Ticks);
                    // Stale outbound frames are worthless after a reconnect.
                    string drop;
                    // This drain runs before the status becomes Connected, so Send cannot add
                    // frames during it.
                    while (outbox.TryTake(out drop)) { }
                    SetStatus(BridgeStatus.Connected, "");
                    // Reset only after a successful connect. Failed connects keep doubling the
                    // delay.
                    backoff = 1;

                    // Greeting first.
                    await SendRaw(
                        "{\"t\":\"hello\",\"protocol\":" + Protocol + ",\"install_id\":" + Json.Str(settings.InstallId) +
                        ",\"nt_version\":" + Json.Str(NtVersion()) + ",\"addon_version\":" + Json.Str(AddOnVersion) + "}", ct)
                        .ConfigureAwait(false);

                    // Sender and pinger start only after the hello has gone out, so no queued
                    // frame can precede it.
                    using (var linked = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        var sender = Task.Run(() => SendLoop(linked.Token));   // SendLoop blocks in TryTake, so it starts on a worker rather than here
                        var pinger = PingLoop(linked.Token);
                        // This gets ct rather than the linked token. It ends on a close frame, or
                        // throws when the pinger aborts the socket, which lands in the generic
                        // catch and causes a reconnect.
                        var recv = await ReceiveLoop(ct).ConfigureAwait(false);   // returns when socket closes
                        closeCode = recv.Item1; closeReason = recv.Item2;
                        // Stops sender and pinger. Their cancellation exceptions are swallowed
                        // below.
                        linked.Cancel();
                        try { await Task.WhenAll(sender, pinger).ConfigureAwait(false); } catch { }
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (Exception e) { closeReason = e.Message; }
                finally
                {
                    // Only this pass's own socket is disposed and cleared: after a Start while
                    // connected, the field may already hold the next loop's socket.
                    try { if (socket != null) socket.Dispose(); } catch { }
                    Interlocked.CompareExchange(ref ws, null, socket);
                }

                // 4401 means the server revoked the pairing. The token is cleared so later Starts
                // stay NotPaired.
                if (closeCode == 4401)
                {
                    BridgeSettings.ClearToken();
                    SetStatus(BridgeStatus.NotPaired, "Unpaired from the MibeVo app");
                    return;
                }
                // The token is kept, so a manual Start can take the connection back.
                if (closeCode == 4409)
                {
                    SetStatus(BridgeStatus.Stopped, "Another NinjaTrader install is now connected to this MibeVo account");
                    return;
                }
                if (closeCode == 4426)
                {
                    // Add-on too old for the server. Never reconnects.
                    SetStatus(BridgeStatus.Stopped, "Update the MibeVo Bridge add-on: " + closeReason);
                    return;
                }
                // Every other close code, including 0 from errors or a silent drop, retries.
                SetStatus(BridgeStatus.Reconnecting, closeReason);
                try { await Task.Delay(TimeSpan.FromSeconds(backoff), ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                // Delays run 1, 2, 4, 8, 16, 30, 30... seconds.
                backoff = Math.Min(backoff * 2, 30);
            }
        }

        async Task<Tuple<int, string>> ReceiveLoop(CancellationToken ct)
        {
            // Messages larger than 16 KB span several receives and are joined in msg until
            // EndOfMessage.
            var buf = new byte[16384];
            var msg = new StringBuilder();
            // The decoder carries a character split across two receives over to the next one.
            var utf8 = Encoding.UTF8.GetDecoder();
            var chars = new char[Encoding.UTF8.GetMaxCharCount(buf.Length)];
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                var r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), ct).ConfigureAwait(false);
                if (r.MessageType == WebSocketMessageType.Close)
                    return Tuple.Create(ws.CloseStatus.HasValue ? (int)ws.CloseStatus.Value : 0, ws.CloseStatusDescription ?? "");
                // Every non-close chunk counts, including pong replies.
                Interlocked.Exchange(ref lastHeardTicks, DateTime.UtcNow.Ticks);   // any frame proves the link
                msg.Append(chars, 0, utf8.GetChars(buf, 0, r.Count, chars, 0));
                if (!r.EndOfMessage) continue;
                string text = msg.ToString();
                msg.Clear();
                if (text == "pong") continue;   // keepalive reply; nothing to parse
                Dictionary<string, object> frame;
                try { frame = Json.Obj(Json.Parse(text)); }
                catch (FormatException) { continue; }   // malformed frame: ignore, never drop the socket
                string kind = Json.GetStr(frame, "t");
                // This writes to the outbox directly, bypassing Send's Connected check. The
                // snapshot is queued before history so the server sees current state first.
                if (kind == "resync" && SnapshotProvider != null)
                {
                    // Server asked for a resync: re-state everything.
                    outbox.TryAdd(SnapshotProvider());
                    if (HistoryProvider != null)
                        foreach (var hist in HistoryProvider()) outbox.TryAdd(hist);
                    continue;
                }
                if (kind == "config")
                {
                    if (Local != null) Local.ApplyConfig(frame);
                    continue;
                }
                if (kind == "edit_result")
                {
                    var ev = EditResult;
                    if (ev != null)
                    {
                        object ok, stale;
                        frame.TryGetValue("ok", out ok);
                        frame.TryGetValue("stale", out stale);
                        // A missing or non-bool ok/stale reads as false, and a missing req/error
                        // reads as "".
                        ev(Json.GetStr(frame, "req") ?? "", ok is bool && (bool)ok,
                           stale is bool && (bool)stale, Json.GetStr(frame, "error") ?? "");
                    }
                    continue;
                }
                // Anything that is not a recognised command comes back null and is ignored.
                BridgeCommand cmd = frame == null ? null : BridgeCommand.From(frame);
                if (cmd != null && Executor != null)
                    // Worker thread, not the NT8 dispatcher.
                    Task.Run(async () =>
                    {
                        var error = await Executor.HandleAsync(cmd).ConfigureAwait(false);
                        if (error != null) outbox.TryAdd(error);
                    });
            }
            // Reached when the state leaves Open or ct is cancelled without a close frame. Code 0
            // leads to a reconnect.
            return Tuple.Create(0, "socket closed");
        }

        async Task SendLoop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                string frame;
                // The token ends the wait at once, so a loop stopped by a new Start never takes a
                // frame meant for the next connection.
                if (outbox.TryTake(out frame, 500, ct))
                    await SendRaw(frame, ct).ConfigureAwait(false);
            }
        }

        async Task PingLoop(CancellationToken ct)
        {
            // App-level liveness: a half-open TCP connection can stall ReceiveAsync
            // forever. Declare the link dead when the DO has been silent past the
            // limit, so the connection loop reconnects instead of hanging.
            while (!ct.IsCancellationRequested)
            {
                // 45 / 3 = 15 s. With last contact at t=0, checks happen at 15, 30 and 45 (not
                // over the limit), and the abort comes at 60, so detection takes 45-60 s.
                await Task.Delay(TimeSpan.FromSeconds(SilenceLimitSeconds / 3), ct).ConfigureAwait(false);
                var silence = DateTime.UtcNow - new DateTime(Interlocked.Read(ref lastHeardTicks), DateTimeKind.Utc);
                if (silence.TotalSeconds > SilenceLimitSeconds)
                {
                    // Abort makes the pending ReceiveAsync throw, which ends this connection's
                    // pass in RunAsync.
                    try { if (ws != null) ws.Abort(); } catch { }
                    return;
                }
                // Plain-text ping, queued behind any frames already waiting.
                outbox.TryAdd("ping");
            }
        }

        async Task SendRaw(string frame, CancellationToken ct)
        {
            var bytes = Encoding.UTF8.GetBytes(frame);
            // ClientWebSocket allows only one send at a time, and both the hello and SendLoop send
            // through here.
            await sendLock.WaitAsync(ct).ConfigureAwait(false);
            try { await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct).ConfigureAwait(false); }
            finally { sendLock.Release(); }
        }

        /// <summary>
        /// The NinjaTrader version is taken from the assembly that defines Account.
        /// </summary>
        static string NtVersion() { return typeof(Account).Assembly.GetName().Version.ToString(); }

        public void Dispose() { Stop(); }
    }
}
