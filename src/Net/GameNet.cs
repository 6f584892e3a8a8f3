/*
 * Drives the client connection in two stages. RunGuestFlow gets a per-device guest account over
 * HTTP through AuthApi.EnsureAccount and stores the token and pid in Session. ConnectWs then opens
 * a WsClient on the URL template filled with those values. Bind should run before
 * StartGuestSession so the resolved endpoints are the ones used. Update ticks the socket every
 * frame, and that tick delivers all socket events. The flags _started, _authenticating and
 * _maintenance block re-entry, and once maintenance is set, reconnects and new sessions are
 * refused.
 */
using System;
using System.Collections;
using AOT.Boot;
using UnityEngine;

namespace HotUpdate.Net
{
    /// <summary>游戏客户端的 Net 适配层。两阶段：auth(HTTP) -> ws(WSS)。</summary>
    public sealed class GameNet : MonoBehaviour
    {
        /// <summary>
        /// These are public fields that can be set in the Inspector. Bind overwrites them from the
        /// boot context and then validates them.
        /// </summary>
        public string HttpBase = AuthApi.DefaultHttpBase;
        public string WsUrlTemplate = AuthApi.DefaultWsTemplate;

        public SessionData Session { get; private set; }
        public WsClient Socket { get; private set; }
        public string Status { get; private set; } = "idle";

        public event Action<SessionData> OnAuthed;
        public event Action OnWsReady;
        public event Action<string> OnStatus;
        public event Action<string> OnWsMessage;
        public event Action<string> OnWsDisconnected;
        public event Action<int> OnReconnecting;
        public event Action<string> OnMaintenance;
        public event Action<string> OnLoginFailed;

        public void RenewSession()
        {
            // The call is ignored while an auth request is in flight, so a second guest flow
            // cannot run alongside the first one.
            if (_maintenance || _authenticating) return;
            // A ConnectWs still waiting on the old socket is stopped with it, as it would read the
            // null Socket.
            StopAllCoroutines();
            Socket?.Dispose();
            Socket = null;
            Session = null;
            // _started must be cleared, because StartGuestSession returns at once while it is set.
            _started = false;
            StartGuestSession();
        }

        BootContext _boot;
        bool _started;
        bool _maintenance;
        /// <summary>
        /// Set after the first HandleConnected. Later connects report "ws reconnected" instead.
        /// </summary>
        bool _everConnected;
        bool _authenticating;
        /// <summary>
        /// ResolveRemoteEndpoint compares against this path to recognise the platform's default
        /// WebSocket entry.
        /// </summary>
        const string WsPath = "/ws";

        /// <summary>从引导上下文读取 HTTP/WS 地址，补齐 token 占位符，并回写解析后的地址。</summary>
        public void Bind(BootContext boot)
        {
            _boot = boot;
            if (_boot == null) return;
            if (!string.IsNullOrEmpty(_boot.HttpBase)) HttpBase = _boot.HttpBase;
            if (!string.IsNullOrEmpty(_boot.WsUrlTemplate))
            {
                var ws = _boot.WsUrlTemplate;
                if (!ws.Contains("{token}"))
                    ws = ws.Contains("?")
                        ? ws + (ws.EndsWith("?") || ws.EndsWith("&") ? "token={token}" : "&token={token}")
                        : ws + "?pid={pid}&token={token}";
                WsUrlTemplate = ws;
            }

            // 非远程地址或平台默认入口回落到内置地址。
            HttpBase = ResolveRemoteEndpoint(HttpBase, "https", AuthApi.DefaultHttpBase);
            WsUrlTemplate = ResolveRemoteEndpoint(WsUrlTemplate, "wss", AuthApi.DefaultWsTemplate);
            // The resolved values are written back so other readers of the boot context see the
            // same endpoints.
            _boot.HttpBase = HttpBase;
            _boot.WsUrlTemplate = WsUrlTemplate;
        }

        public static string ResolveRemoteEndpoint(string value, string scheme, string fallback)
        {
            if (Uri.TryCreate(value, UriKind.Absolute, out var uri)
                && uri.Scheme == scheme && !uri.IsLoopback
                && !uri.Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)
                && !(uri.IsDefaultPort && uri.Host.Equals("portal.example", StringComparison.OrdinalIgnoreCase)
                    && ((scheme == "https" && uri.AbsolutePath == "/")
                    || (scheme == "wss" && uri.AbsolutePath == WsPath))))
                return value;
            return fallback;
        }

        public void StartGuestSession()
        {
            // This guard limits it to one guest flow until auth fails or RenewSession clears the
            // flag.
            if (_started) return;
            _started = true;
            StartCoroutine(RunGuestFlow());
        }

        public void RequestReconnect()
        {
            if (_maintenance) return;
            // Without a valid session, the call falls back to the full guest flow instead of a
            // socket reconnect.
            if (Session == null || !Session.IsValid) { StartGuestSession(); return; }
            SetStatus("手动重连…");
            // ForceReconnect reuses the socket's stored URL, so it reconnects with the token from
            // the last ConnectWs.
            if (Socket != null) { Socket.AutoReconnect = true; Socket.ForceReconnect(); return; }
            StartCoroutine(ConnectWs());
        }

        public void NotifyMaintenance(string message)
        {
            if (_maintenance) return;
            _maintenance = true;
            // Closing with auto-reconnect off keeps the socket down. ConnectWs, RequestReconnect
            // and RenewSession all return early while _maintenance is set.
            if (Socket != null) { Socket.AutoReconnect = false; Socket.Close(); }
            SetStatus("maintenance");
            OnMaintenance?.Invoke(message ?? "服务器维护中");
        }

        IEnumerator RunGuestFlow()
        {
            _authenticating = true;
            SetStatus("auth…");

            var deviceId = DeviceId.GetOrCreate();
            // The username comes from the persisted device id and the password from the secret kept
            // beside it, so a device always maps to the same guest account.
            var username = "guest_" + deviceId;
            var password = DeviceId.Password(deviceId);

            AuthResponse auth = null;
            string err = null;
            yield return AuthApi.EnsureAccount(HttpBase, username, password, (r, e) => { auth = r; err = e; });
            // The flag is cleared before the result check, so RenewSession works again whether
            // auth succeeded or failed.
            _authenticating = false;
            if (auth == null || string.IsNullOrEmpty(auth.token))
            {
                // Clearing _started lets a later StartGuestSession retry after a failure.
                _started = false;
                SetStatus("登录服务连接失败，请重试");
                Debug.LogError("[GameNet] auth failed: " + err);
                OnLoginFailed?.Invoke(err);
                yield break;
            }

            // IsValid also needs Pid > 0, so a token that comes with pid 0 is accepted here, but
            // ConnectWs then stops at "no session".
            Session = new SessionData { Username = username, Token = auth.token, Pid = auth.pid, DeviceId = deviceId };
            Debug.Log($"[GameNet] authed pid={Session.Pid} user={username}");
            OnAuthed?.Invoke(Session);
            SetStatus($"authed pid={Session.Pid}");

            yield return ConnectWs();
        }

        IEnumerator ConnectWs()
        {
            if (_maintenance) yield break;
            if (Session == null || !Session.IsValid)
            {
                SetStatus("no session");
                yield break;
            }

            SetStatus("ws connecting…");
            // The previous socket is closed before the new one replaces it. The new socket's
            // events only fire inside Tick, which Update calls on Socket.
            Socket?.Dispose();
            Socket = new WsClient();
            Socket.AutoReconnect = true;
            Socket.OnConnected += HandleConnected;
            Socket.OnDisconnected += HandleDisconnected;
            Socket.OnReconnecting += a => { SetStatus("ws reconnecting #" + a); OnReconnecting?.Invoke(a); };
            Socket.OnMessage += msg =>
            {
                Debug.Log("[GameNet] << " + msg);
                OnWsMessage?.Invoke(msg);
            };
            Socket.Connect(Session.BuildWsUrl(WsUrlTemplate));

            // Waits up to 15 seconds of unscaled time, so Time.timeScale does not stretch it, for
            // Connected or Disconnected. The state only changes through Update's Tick, which runs
            // between these yields.
            float t = 0f;
            while (t < 15f && Socket.State != WsState.Connected && Socket.State != WsState.Disconnected)
            {
                t += Time.unscaledDeltaTime;
                yield return null;
            }
            // This only reports status. Any reconnects scheduled by WsClient carry on after this
            // coroutine ends.
            if (Socket.State == WsState.Connected) SetStatus("ws connected");
            else if (Socket.State == WsState.Disconnected && !string.IsNullOrEmpty(Socket.LastError))
                SetStatus("ws fail: " + Socket.LastError);
            else if (Socket.State != WsState.Connected)
                SetStatus($"ws state={Socket.State}");
        }

        void HandleConnected()
        {
            if (_maintenance) return;
            // _everConnected is read before it is set, so the first connect reports "ws
            // connected".
            SetStatus(_everConnected ? "ws reconnected" : "ws connected");
            _everConnected = true;
            // WsClient sets State to Connected before raising OnConnected, so the queued hello
            // goes out in the send loop of the same Tick.
            SendHello();
            OnWsReady?.Invoke();
        }

        void HandleDisconnected(string reason)
        {
            SetStatus("ws down: " + reason);
            OnWsDisconnected?.Invoke(reason ?? "closed");
        }

        void SendHello()
        {
            if (Socket == null || Session == null) return;
            // The values are inserted as they are. For example, app "1.0", res "5" and pid 42 give
            // {"op":"hello","proto":1,"app":"1.0","res":"5","pid":42}. A null _boot leaves both
            // versions empty.
            Socket.SendText($"{{\"op\":\"hello\",\"proto\":1,\"app\":\"{_boot?.AppVersion}\",\"res\":\"{_boot?.ResVersion}\",\"pid\":{Session.Pid}}}");
        }

        /// <summary>
        /// Tick is the only thing that polls the bridge, raises socket events and sends queued
        /// text.
        /// </summary>
        void Update() => Socket?.Tick();

        void OnDestroy()
        {
            // Disposing closes the socket and turns off its auto-reconnect.
            Socket?.Dispose();
            Socket = null;
        }

        void SetStatus(string s)
        {
            Status = s;
            Debug.Log("[GameNet] " + s);
            OnStatus?.Invoke(s);
        }
    }
}
