// Stand-in for the Unity engine: UnityEngine.Networking (UnityWebRequest over HttpClient) and the stand-in network setting.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Stand-in only: the network layer of the engine stand-in. Host names listed in STANDIN_HOSTS
    /// (e.g. <c>api.example=127.0.0.1,other=127.0.0.1</c>, read at each connect) go to the given
    /// address, other names resolve as usual; a server certificate is accepted when its chain is
    /// valid or when its subject is exactly <c>CN=GameServer Stand-in</c>. No proxy is used.
    /// </summary>
    public static class StandInNetwork
    {
        public static SocketsHttpHandler CreateHandler()
        {
            var handler = new SocketsHttpHandler { UseProxy = false, ConnectCallback = ConnectAsync };
            handler.SslOptions.RemoteCertificateValidationCallback = (sender, certificate, chain, errors) =>
                errors == SslPolicyErrors.None || certificate?.Subject == "CN=GameServer Stand-in";
            return handler;
        }

        private static async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext context, CancellationToken token)
        {
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                await socket.ConnectAsync(MapHost(context.DnsEndPoint.Host), context.DnsEndPoint.Port, token).ConfigureAwait(false);
                return new NetworkStream(socket, true);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }

        private static string MapHost(string host)
        {
            var setting = Environment.GetEnvironmentVariable("STANDIN_HOSTS");
            if (string.IsNullOrEmpty(setting)) return host;
            foreach (var entry in setting.Split(','))
            {
                int eq = entry.IndexOf('=');
                if (eq > 0 && string.Equals(entry.Substring(0, eq).Trim(), host, StringComparison.OrdinalIgnoreCase))
                    return entry.Substring(eq + 1).Trim();
            }
            return host;
        }
    }

    /// <summary>An HTTP request sent on a background task; the frame loop sees it finish through isDone.</summary>
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";

        /// <summary>
        /// Unity's UnityWebRequest.Result also has a DataProcessingError member. No outcome here
        /// ever reports a handler failing to process the data it received.
        /// </summary>
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        private static readonly Lazy<HttpClient> _client = new Lazy<HttpClient>(() => new HttpClient(StandInNetwork.CreateHandler()) { Timeout = Timeout.InfiniteTimeSpan });
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private CancellationTokenSource _cancel;
        private volatile bool _done, _aborted;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; }

        public string method { get; }

        /// <summary>Seconds before the request is given up; 0 waits for ever.</summary>
        public int timeout { get; set; }

        public UploadHandlerRaw uploadHandler { get; set; }

        public DownloadHandlerBuffer downloadHandler { get; set; }

        public bool isDone => _done;

        public Result result { get; private set; } = Result.InProgress;

        public long responseCode { get; private set; }

        public string error { get; private set; }

        public void SetRequestHeader(string name, string value) => _headers[name] = value;

        /// <summary>
        /// This stub starts the request again on each call. Unity throws an
        /// InvalidOperationException when SendWebRequest is called on a request that was already
        /// sent.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            _cancel = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            HttpRequestMessage message;
            try { message = BuildMessage(); }
            catch (Exception)
            {
                Finish(Result.ConnectionError, "Cannot resolve destination host");
                return new UnityWebRequestAsyncOperation(this);
            }
            var token = _cancel.Token;
            Task.Run(() => RunAsync(message, token));
            return new UnityWebRequestAsyncOperation(this);
        }

        private HttpRequestMessage BuildMessage()
        {
            var message = new HttpRequestMessage(new HttpMethod(method), new Uri(url, UriKind.Absolute));
            if (uploadHandler != null)
            {
                message.Content = new ByteArrayContent(uploadHandler.data ?? Array.Empty<byte>());
                message.Content.Headers.TryAddWithoutValidation("Content-Type", "application/octet-stream");
            }
            foreach (var pair in _headers)
            {
                if (message.Headers.TryAddWithoutValidation(pair.Key, pair.Value)) continue;
                if (message.Content == null) continue;
                message.Content.Headers.Remove(pair.Key);
                message.Content.Headers.TryAddWithoutValidation(pair.Key, pair.Value);
            }
            return message;
        }

        private async Task RunAsync(HttpRequestMessage message, CancellationToken token)
        {
            try
            {
                using (message)
                using (var response = await _client.Value.SendAsync(message, token).ConfigureAwait(false))
                {
                    var body = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                    responseCode = (long)response.StatusCode;
                    downloadHandler?.Receive(body);
                    if (responseCode >= 400) Finish(Result.ProtocolError, "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase);
                    else Finish(Result.Success, null);
                }
            }
            catch (OperationCanceledException)
            {
                Finish(Result.ConnectionError, _aborted ? "Request aborted" : "Request timeout");
            }
            catch (Exception e)
            {
                Finish(Result.ConnectionError, Describe(e));
            }
        }

        private static string Describe(Exception e)
        {
            for (var inner = e; inner != null; inner = inner.InnerException)
            {
                if (inner is AuthenticationException) return "Unable to complete SSL connection";
                if (inner is SocketException s && (s.SocketErrorCode == SocketError.HostNotFound || s.SocketErrorCode == SocketError.NoData))
                    return "Cannot resolve destination host";
            }
            return "Cannot connect to destination host";
        }

        private void Finish(Result outcome, string message)
        {
            if (_done) return;
            error = message;
            result = outcome;
            _done = true;
        }

        /// <summary>Aborts a request still in flight.</summary>
        public void Dispose()
        {
            if (_cancel == null || _done) return;
            _aborted = true;
            _cancel.Cancel();
        }
    }

    /// <summary>The operation SendWebRequest returns; a coroutine yielding it waits for the request.</summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        private readonly UnityWebRequest _request;

        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { _request = request; }

        public override bool isDone => _request.isDone;
    }

    /// <summary>Sends the given bytes as the body (as application/octet-stream unless a Content-Type header is set).</summary>
    public sealed class UploadHandlerRaw
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }

        public byte[] data { get; }
    }

    /// <summary>Keeps a response body (also on an error status) in memory.</summary>
    public sealed class DownloadHandlerBuffer
    {
        private volatile byte[] _data;

        /// <summary>The body as UTF-8 text ("" before anything arrived).</summary>
        public string text => _data == null ? "" : Encoding.UTF8.GetString(_data);

        internal void Receive(byte[] body) => _data = body;
    }
}
