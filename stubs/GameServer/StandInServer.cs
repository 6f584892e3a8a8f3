// Stand-in for the game server: Kestrel https + wss on 127.0.0.1 with a self-signed certificate,
// the sign-in, state and command endpoints, and the game socket with maintenance pushes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    /// <summary>A <c>hello</c> received on the game socket.</summary>
    public sealed class HelloMessage
    {
        /// <summary>Pid of the socket's session, and the pid and versions the client sent.</summary>
        public long SessionPid, Pid;
        public string App, Res;
    }

    /// <summary>The running server: start it, push maintenance, read what reached it, stop it.</summary>
    public sealed class StandInServer : IAsyncDisposable
    {
        readonly WebApplication _app;
        readonly CancellationTokenSource _stop = new CancellationTokenSource();
        readonly ConcurrentDictionary<Peer, byte> _sockets = new ConcurrentDictionary<Peer, byte>();
        readonly List<HelloMessage> _hellos = new List<HelloMessage>();

        /// <summary>Accounts, state and rules; pass it to another StartAsync to keep the accounts across a restart.</summary>
        public GameLogic Logic { get; }
        public int Port { get; private set; }
        public string HttpBase => "https://127.0.0.1:" + Port;
        /// <summary>Sockets open now.</summary>
        public int SocketCount => _sockets.Count;
        public IReadOnlyList<HelloMessage> Hellos { get { lock (_hellos) return _hellos.ToList(); } }
        /// <summary>Test hook: gets (command body, reply JSON) and returns the JSON to send, or null to drop the connection (a lost reply).</summary>
        public Func<string, string, string> ReplyFilter;
        /// <summary>Test hook: /game/state and /game/command answer 404 while set.</summary>
        public bool GameEndpointsMissing;

        StandInServer(int port, GameLogic logic)
        {
            Logic = logic;
            var certificate = MakeCertificate();
            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.ClearProviders();
            builder.Services.AddSingleton<IHostLifetime, QuietLifetime>();
            builder.WebHost.UseKestrelHttpsConfiguration();
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, o => o.UseHttps(certificate)));
            _app = builder.Build();
            _app.UseWebSockets();
            _app.MapPost("/register", c => Auth(c, true));
            _app.MapPost("/login", c => Auth(c, false));
            _app.MapGet("/game/state", c => Game(c, null));
            _app.MapPost("/game/command", async c => await Game(c, await Body(c)));
            _app.Map("/ws", GameSocket);
        }

        /// <summary>Starts on 127.0.0.1 (port 0 = a free port), with the given balance file or accounts.</summary>
        public static async Task<StandInServer> StartAsync(int port = 0, string configPath = null, GameLogic logic = null)
        {
            var server = new StandInServer(port, logic ?? new GameLogic(configPath));
            await server._app.StartAsync();
            server.Port = new Uri(server._app.Urls.First()).Port;
            return server;
        }

        /// <summary>Pushes <c>{"op":"maintenance","message":…}</c> to every open socket.</summary>
        public void BroadcastMaintenance(string message)
        {
            var text = new JObject { ["op"] = "maintenance", ["message"] = message ?? "" }.ToString(Formatting.None);
            Task.WaitAll(_sockets.Keys.Select(s => s.SendAsync(text)).ToArray(), 5000);
        }

        public async Task StopAsync()
        {
            if (_stop.IsCancellationRequested) return;
            await Task.WhenAll(_sockets.Keys.Select(s => s.CloseAsync()));
            _stop.Cancel();
            foreach (var s in _sockets.Keys) s.Ws.Abort();
            await _app.StopAsync();
            await _app.DisposeAsync();
        }

        public async ValueTask DisposeAsync() => await StopAsync();

        static X509Certificate2 MakeCertificate()
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=GameServer Stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("api.example"); names.AddDnsName("localhost"); names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
        }

        static async Task<string> Body(HttpContext c)
        {
            using var reader = new StreamReader(c.Request.Body, Encoding.UTF8);
            return await reader.ReadToEndAsync();
        }

        static Task Send(HttpContext c, int status, string json)
        {
            c.Response.StatusCode = status;
            c.Response.ContentType = "application/json; charset=utf-8";
            return c.Response.WriteAsync(json);
        }

        static Task Error(HttpContext c, int status, string error) => Send(c, status, new JObject { ["error"] = error }.ToString(Formatting.None));

        async Task Auth(HttpContext c, bool register)
        {
            string username, password;
            try { var body = JObject.Parse(await Body(c)); username = (string)body["username"]; password = (string)body["password"]; }
            catch (Exception) { await Error(c, 400, "bad_request"); return; }
            string token, error = null;
            var account = register ? Logic.Register(username, password, out token, out error) : Logic.Login(username, password, out token);
            if (account == null) { await Error(c, error == "username_taken" ? 409 : register ? 400 : 401, error ?? "invalid_credentials"); return; }
            await Send(c, 200, new JObject { ["token"] = token, ["pid"] = account.Pid }.ToString(Formatting.None));
        }

        Task Game(HttpContext c, string body)
        {
            var header = c.Request.Headers.Authorization.ToString();
            var account = header.StartsWith("Bearer ", StringComparison.Ordinal) ? Logic.Authenticate(header.Substring(7).Trim()) : null;
            if (GameEndpointsMissing) return Error(c, 404, "not_found");
            if (account == null) return Error(c, 401, "unauthorized");
            var json = body == null ? Logic.ReadState(account) : Logic.Execute(account, body);
            if (json == null) return Error(c, 400, "bad_request");
            var filter = ReplyFilter;
            if (body != null && filter != null && (json = filter(body, json)) == null) { c.Abort(); return Task.CompletedTask; }
            return Send(c, 200, json);
        }

        async Task GameSocket(HttpContext c)
        {
            if (!c.WebSockets.IsWebSocketRequest) { await Error(c, 400, "websocket_required"); return; }
            var account = Logic.Authenticate(c.Request.Query["token"]);
            if (account == null || c.Request.Query["pid"] != account.Pid.ToString()) { await Error(c, 401, "unauthorized"); return; }
            var socket = new Peer(await c.WebSockets.AcceptWebSocketAsync());
            _sockets[socket] = 0;
            try
            {
                var buffer = new byte[8192]; var text = new MemoryStream();
                while (socket.Ws.State == WebSocketState.Open)
                {
                    var part = await socket.Ws.ReceiveAsync(buffer, _stop.Token);
                    if (part.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.Ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
                        break;
                    }
                    text.Write(buffer, 0, part.Count);
                    if (!part.EndOfMessage) continue;
                    Received(account.Pid, Encoding.UTF8.GetString(text.ToArray()));
                    text.SetLength(0);
                }
            }
            catch (Exception) { socket.Ws.Abort(); }
            finally { _sockets.TryRemove(socket, out _); }
        }

        void Received(long sessionPid, string text)
        {
            JObject message;
            try { message = JObject.Parse(text); } catch (Exception) { return; }
            if ((string)message["op"] != "hello") return;
            var hello = new HelloMessage
            {
                SessionPid = sessionPid, Pid = (long?)message["pid"] ?? 0, App = (string)message["app"], Res = (string)message["res"]
            };
            lock (_hellos) _hellos.Add(hello);
        }

        /// <summary>Leaves Ctrl+C and SIGTERM to the process (the host's console lifetime would swallow them).</summary>
        sealed class QuietLifetime : IHostLifetime
        {
            public Task WaitForStartAsync(CancellationToken token) => Task.CompletedTask;
            public Task StopAsync(CancellationToken token) => Task.CompletedTask;
        }

        sealed class Peer
        {
            public readonly WebSocket Ws;
            readonly SemaphoreSlim _send = new SemaphoreSlim(1, 1);
            public Peer(WebSocket ws) { Ws = ws; }
            public async Task SendAsync(string text)
            {
                await _send.WaitAsync();
                try { await Ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None); }
                catch (Exception) { }
                finally { _send.Release(); }
            }
            public async Task CloseAsync()
            {
                await _send.WaitAsync();
                try { await Ws.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "服务器已关闭", new CancellationTokenSource(1000).Token); }
                catch (Exception) { }
                finally { _send.Release(); }
            }
        }
    }
}
