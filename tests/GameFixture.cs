// Base of the job tests: one game server stand-in in-process, a clean scene and PlayerPrefs file per test, boot and player helpers.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using AOT.Boot;
using GameServer;
using HotUpdate.Gameplay;
using HotUpdate.Net;
using HotUpdate.UI;
using TMPro;
using UnityEngine;
using Xunit.Sdk;
using Object = UnityEngine.Object;

namespace HotUpdate.Tests
{
    /// <summary>
    /// Job tests derive from this: each test starts from a clean scene and its own PlayerPrefs file, boots
    /// through <see cref="Host.Boot"/> against the shared server stand-in (127.0.0.1, reached as api.example)
    /// and acts as a player through <see cref="Host.Console"/>.
    /// </summary>
    public abstract class GameFixture : IDisposable
    {
        private static StandInServer _server;
        private static bool _running;
        private static int _port;
        private readonly string _prefs = Path.Combine(Path.GetTempPath(), "hotupdate-job-" + Guid.NewGuid().ToString("N") + ".json");
        private readonly List<string> _log = new List<string>();
        private Action<BootContext> _configure;

        /// <summary>The screen (<see cref="Host.Console.Screen"/>) at each GameNet status change, for texts a frame overwrites.</summary>
        protected readonly List<string> Seen = new List<string>();

        protected GameFixture()
        {
            Environment.SetEnvironmentVariable("STANDIN_HOSTS", "api.example=127.0.0.1");
            Environment.SetEnvironmentVariable("STANDIN_PLAYERPREFS", _prefs);
            EngineLoop.ResetScene();
            if (!_running) StartServer();
            Server.ReplyFilter = null;
            Server.GameEndpointsMissing = false;
            Server.Logic.ClockOffset = 0;
            Application.logMessageReceived += OnLog;
        }

        public virtual void Dispose()
        {
            Application.logMessageReceived -= OnLog;
            EngineLoop.ResetScene();
            File.Delete(_prefs);
        }

        protected static StandInServer Server => _server;
        protected static int Port => _port;
        protected BootContext Ctx { get; private set; }
        protected static GameNet Net => Find<GameNet>();
        protected static PrototypeFlow Flow => Find<PrototypeFlow>();
        /// <summary>The signed-in player's account on the server.</summary>
        protected static Account Me => Server.Logic.Find(Net.Session.Pid);
        protected static string Screen => Host.Console.Screen();
        protected static string PageName => Host.Console.Page()?.name;
        /// <summary>Engine log lines of this test.</summary>
        protected List<string> Log { get { lock (_log) return _log.ToList(); } }

        /// <summary>Starts the server stand-in (again on the same port, with the same accounts, after <see cref="StopServer"/>).</summary>
        protected static void StartServer()
        {
            _server = Task.Run(() => StandInServer.StartAsync(_port, null, _server?.Logic)).GetAwaiter().GetResult();
            _port = _server.Port;
            _running = true;
        }

        protected static void StopServer()
        {
            _running = false;
            Task.Run(() => _server.StopAsync()).GetAwaiter().GetResult();
        }

        /// <summary>Boots like the engine (package Art, a context for the server, Entry.Start) and runs frames until GameNet is bound.</summary>
        protected void Start(Action<BootContext> configure = null)
        {
            _configure = configure;
            Ctx = new BootContext { AppVersion = "1.0.0", ResVersion = "1", HttpBase = "https://api.example:" + _port, WsUrlTemplate = "wss://api.example:" + _port + "/ws" };
            configure?.Invoke(Ctx);
            Host.Boot.Start(Ctx);
            WaitFor(() => Net != null, 10);
            Net.OnStatus += _ => Seen.Add(Screen);
        }

        /// <summary>Boots and waits for the home screen: main UI ready, socket connected, game state read.</summary>
        protected void Home(Action<BootContext> configure = null)
        {
            Start(configure);
            WaitFor(() => Ctx.MainUiReady && Flow != null && Flow.Game != null && !Flow.IsBusy && Net.Status.EndsWith("connected", StringComparison.Ordinal));
        }

        /// <summary>Closes the client (clean scene) and boots it again on the same PlayerPrefs to the home screen.</summary>
        protected void Restart()
        {
            EngineLoop.ResetScene();
            Home(_configure);
        }

        /// <summary>Runs frames until the condition holds; fails after the real-time limit with the screen and the last log lines.</summary>
        protected void WaitFor(Func<bool> done, double seconds = 20, [CallerArgumentExpression("done")] string what = null)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed.TotalSeconds > seconds)
                    throw new XunitException("Timed out after " + seconds + " s waiting for " + what + "\n--- screen ---\n" + Screen
                        + "\n--- log ---\n" + string.Join("\n", Log.TakeLast(15)));
                Frame();
            }
        }

        /// <summary>Runs frames for the given real seconds.</summary>
        protected static void RunFor(double seconds)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds) Frame();
        }

        protected static void Frame()
        {
            EngineLoop.RunFrame();
            Thread.Sleep(1);
        }

        /// <summary>Clicks the active, interactable button of that name, as a player taps it.</summary>
        protected static void Click(string name)
        {
            if (!Host.Console.Click(name)) throw new XunitException("No active, interactable " + name + " on\n" + Screen);
        }

        /// <summary>The text of the active TMP text of that name (dialog first, then the page, then the rest of the UI), or null.</summary>
        protected static string Text(string name)
        {
            var ui = UiManager.Instance;
            foreach (var scope in new[] { Host.Console.Dialog(), Host.Console.Page(), ui != null ? ui.gameObject : null })
            {
                var text = scope != null ? scope.GetComponentsInChildren<TextMeshProUGUI>(false).FirstOrDefault(t => t.name == name) : null;
                if (text != null) return text.text;
            }
            return null;
        }

        protected void WaitText(string name, string part, double seconds = 20) =>
            WaitFor(() => Text(name)?.Contains(part) == true, seconds, name + " containing " + part);

        /// <summary>The UI object of that name, active or not, or null.</summary>
        protected static GameObject Node(string name)
        {
            var ui = UiManager.Instance;
            return ui == null ? null : ui.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name)?.gameObject;
        }

        protected static T Find<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();

        private void OnLog(string condition, string stackTrace, LogType type)
        {
            lock (_log) _log.Add(type == LogType.Log ? condition : "[" + type + "] " + condition);
        }
    }
}
