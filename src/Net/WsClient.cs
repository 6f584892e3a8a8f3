/*
 * Wraps a browser WebSocket that is reached through WebSocketBridge integer handles. All work
 * happens in Tick. Tick starts any reconnect that is due, polls up to 100 bridge events and turns
 * them into state changes and events, enforces a 15-second connect deadline, and then sends up to
 * 100 queued texts while connected. A _browserSocket of 0 means there is no live handle.
 */
using System;
using System.Collections.Concurrent;
using AOT.Boot;

namespace HotUpdate.Net
{
    /// <summary>通过浏览器 WebSocket 桥接的客户端，断线后按指数退避自动重连。</summary>
    public sealed class WsClient : IDisposable
    {
        readonly ConcurrentQueue<string> _inbox = new ConcurrentQueue<string>();
        /// <summary>
        /// Outgoing text waits here until the socket is Connected. A disconnect empties it, so
        /// queued text is dropped instead of being sent on the next connection.
        /// </summary>
        readonly ConcurrentQueue<string> _outbox = new ConcurrentQueue<string>();
        /// <summary>
        /// -1 means no reconnect is scheduled. Otherwise it holds the realtimeSinceStartup time at
        /// which TickBrowser reconnects.
        /// </summary>
        float _reconnectAt = -1f;
        int _browserSocket;
        float _connectDeadline;
        int _reconnectAttempt;
        bool _manualClose;

        public WsState State { get; private set; }
        public string LastError { get; private set; }
        public bool AutoReconnect { get; set; } = true;
        public float KeepAliveSeconds { get; set; } = 20f;

        public event Action OnConnected;
        public event Action<string> OnDisconnected;
        public event Action<string> OnMessage;
        public event Action<int> OnReconnecting;

        string _url;

        public void Connect(string url)
        {
            _url = url;
            // Resetting the attempt count makes the new connection start as Connecting and
            // restarts backoff at its shortest delay.
            _manualClose = false;
            _reconnectAttempt = 0;
            StartBrowserConnection();
        }

        public void ForceReconnect()
        {
            if (string.IsNullOrEmpty(_url)) return;
            _manualClose = false;
            AutoReconnect = true;
            _reconnectAttempt = 0;
            StartBrowserConnection();
        }

        public void SendText(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            _outbox.Enqueue(text);
        }

        public void Close()
        {
            // _manualClose stops a pending reconnect in TickBrowser and stops BrowserDisconnected
            // from scheduling one. Close does not raise OnDisconnected.
            _manualClose = true;
            AutoReconnect = false;
            ReleaseBrowserSocket();
            _reconnectAt = -1f;
            State = WsState.Disconnected;
        }

        public void Tick()
        {
            TickBrowser();
            while (_inbox.TryDequeue(out var msg))
                OnMessage?.Invoke(msg);
        }

        void ReleaseBrowserSocket()
        {
            if (_browserSocket != 0)
                WebSocketBridge.AIGame_WsDispose(_browserSocket);
            _browserSocket = 0;
        }

        void StartBrowserConnection()
        {
            ReleaseBrowserSocket();
            _reconnectAt = -1f;
            LastError = null;
            // A connection started while _reconnectAttempt is above 0 reports Reconnecting instead
            // of Connecting.
            State = _reconnectAttempt > 0 ? WsState.Reconnecting : WsState.Connecting;
            _connectDeadline = UnityEngine.Time.realtimeSinceStartup + 15f;
            _browserSocket = WebSocketBridge.AIGame_WsCreate(_url);
            // A zero handle means the bridge could not create a socket. It is handled as an
            // immediate disconnect, so a retry is scheduled when reconnecting is allowed.
            if (_browserSocket == 0) BrowserDisconnected("WebSocket bridge unavailable");
        }

        void BrowserDisconnected(string reason)
        {
            ReleaseBrowserSocket();
            LastError = reason;
            State = WsState.Disconnected;
            while (_outbox.TryDequeue(out _)) { }
            _reconnectAt = -1f;
            if (!_manualClose && AutoReconnect)
            {
                _reconnectAttempt++;
                // The delay is min(30, 2^min(5, attempt)) seconds. Attempts 1 to 4 wait 2, 4, 8
                // and 16 seconds. From attempt 5 on, 32 is capped to 30.
                _reconnectAt = UnityEngine.Time.realtimeSinceStartup + Math.Min(30, 1 << Math.Min(5, _reconnectAttempt));
            }
            OnDisconnected?.Invoke(reason);
            // OnReconnecting fires only when a retry was scheduled, and always after
            // OnDisconnected.
            if (_reconnectAt >= 0f) OnReconnecting?.Invoke(_reconnectAttempt);
        }

        void TickBrowser()
        {
            if (_reconnectAt >= 0f && UnityEngine.Time.realtimeSinceStartup >= _reconnectAt)
            { _reconnectAt = -1f; if (!_manualClose && AutoReconnect) StartBrowserConnection(); }
            int handle = _browserSocket;
            // The loop stops once _browserSocket changes, so events from a handle that was
            // released or replaced during a callback are not processed. The cap of 100 limits the
            // work done per frame.
            for (int i = 0; handle != 0 && handle == _browserSocket && i < 100; i++)
            {
                var evt = WebSocketBridge.AIGame_WsPoll(handle);
                if (string.IsNullOrEmpty(evt)) break;
                // The first character selects the event kind and the rest is the payload. An open
                // resets the attempt count, so the next drop starts backoff at 2 seconds.
                if (evt[0] == 'O') { State = WsState.Connected; _reconnectAttempt = 0; LastError = null; OnConnected?.Invoke(); }
                else if (evt[0] == 'M') OnMessage?.Invoke(evt.Substring(1));
                else if (evt[0] == 'E' || evt[0] == 'C') BrowserDisconnected(evt.Substring(1));
            }
            // The deadline only applies while a handle exists and has not opened. It was set 15
            // seconds after StartBrowserConnection.
            if (_browserSocket != 0 && State != WsState.Connected && UnityEngine.Time.realtimeSinceStartup >= _connectDeadline)
                BrowserDisconnected("WebSocket connection timed out");
            // Text is only sent while Connected, at most 100 items per Tick. The rest waits for
            // the next frame.
            for (int sent = 0; _browserSocket != 0 && State == WsState.Connected && sent < 100 && _outbox.TryDequeue(out var text); sent++)
                WebSocketBridge.AIGame_WsSend(_browserSocket, text);
        }

        public void Dispose()
        {
            Close();
        }
    }
}
