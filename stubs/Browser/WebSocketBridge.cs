// Stand-in for the page's WebSocket (the WebGL build's browser socket): a ClientWebSocket per handle.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.Networking;

namespace AOT.Boot
{
    /// <summary>
    /// The four socket calls of the page: events ("O" open, "M"+text, "E"+error, "C"+reason) queue
    /// on a background task and are handed out one at a time by <see cref="AIGame_WsPoll"/>.
    /// </summary>
    public static class WebSocketBridge
    {
        sealed class Socket
        {
            public readonly ClientWebSocket Ws = new ClientWebSocket();
            public readonly CancellationTokenSource Cts = new CancellationTokenSource();
            public readonly ConcurrentQueue<string> Events = new ConcurrentQueue<string>();
            public Task Sending = Task.CompletedTask;
        }

        static readonly ConcurrentDictionary<int, Socket> _sockets = new ConcurrentDictionary<int, Socket>();
        static int _lastHandle;

        /// <summary>Starts connecting to a ws/wss url; returns a handle &gt; 0, or 0 when the url cannot make a socket.</summary>
        public static int AIGame_WsCreate(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != "ws" && uri.Scheme != "wss")) return 0;
            var socket = new Socket();
            var handle = Interlocked.Increment(ref _lastHandle);
            _sockets[handle] = socket;
            _ = Task.Run(() => RunAsync(socket, uri));
            return handle;
        }

        /// <summary>The next queued event of the socket, or null when none is waiting.</summary>
        public static string AIGame_WsPoll(int handle)
        {
            return _sockets.TryGetValue(handle, out var socket) && socket.Events.TryDequeue(out var evt) ? evt : null;
        }

        /// <summary>Sends a text message in order; ignored unless the socket is open.</summary>
        public static void AIGame_WsSend(int handle, string text)
        {
            if (!_sockets.TryGetValue(handle, out var socket) || socket.Ws.State != WebSocketState.Open || text == null) return;
            var bytes = Encoding.UTF8.GetBytes(text);
            lock (socket) socket.Sending = SendAfter(socket.Sending, socket, bytes);
        }

        /// <summary>Closes the socket (a normal close when open) and forgets the handle.</summary>
        public static void AIGame_WsDispose(int handle)
        {
            if (!_sockets.TryRemove(handle, out var socket)) return;
            Task previous;
            lock (socket) previous = socket.Sending;
            _ = Task.Run(async () =>
            {
                try
                {
                    await previous;
                    if (socket.Ws.State == WebSocketState.Open || socket.Ws.State == WebSocketState.CloseReceived)
                        using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
                            await socket.Ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", timeout.Token);
                }
                catch (Exception)
                {
                }
                socket.Cts.Cancel();
                socket.Ws.Dispose();
            });
        }

        static async Task SendAfter(Task previous, Socket socket, byte[] bytes)
        {
            await previous;
            try
            {
                await socket.Ws.SendAsync(bytes, WebSocketMessageType.Text, true, socket.Cts.Token);
            }
            catch (Exception)
            {
                // A failed send breaks the socket; the receive loop reports it.
            }
        }

        static async Task RunAsync(Socket socket, Uri uri)
        {
            var ct = socket.Cts.Token;
            try
            {
                using (var invoker = new HttpMessageInvoker(StandInNetwork.CreateHandler()))
                    await socket.Ws.ConnectAsync(uri, invoker, ct);
                socket.Events.Enqueue("O");
                var buffer = new byte[16384];
                var message = new MemoryStream();
                while (true)
                {
                    var result = await socket.Ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        var reason = socket.Ws.CloseStatusDescription;
                        socket.Events.Enqueue("C" + (string.IsNullOrEmpty(reason) ? "closed " + (int?)socket.Ws.CloseStatus : reason));
                        return;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    if (result.MessageType == WebSocketMessageType.Text)
                        socket.Events.Enqueue("M" + Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                    message.SetLength(0);
                }
            }
            catch (Exception e) when (!ct.IsCancellationRequested)
            {
                var inner = e;
                while (inner.InnerException != null) inner = inner.InnerException;
                socket.Events.Enqueue("E" + (inner == e ? e.Message : e.Message + ": " + inner.Message));
            }
            catch (Exception)
            {
                // Disposed by the caller: nobody polls this socket any more.
            }
        }
    }
}
