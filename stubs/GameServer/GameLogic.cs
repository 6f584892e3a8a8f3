// Stand-in for the game server: accounts, game state, command dispatch and replies, in memory.
//
// Dispatch pattern (for every GameLogic.*.cs file): a command is an instance method of this
// partial class marked [Command("action")] with the signature `string Name(Ctx c)`; it returns
// null for success or an error code that PrototypeFlow.Reason knows. The constructor finds the
// methods by reflection, so a new file only adds methods. Before each handler runs, the state is
// refreshed by every [Refresh] method (`void Name(Account a, long now)`), the revision is checked
// (unless [Command(..., Revision = false)]) and a copy of the state is kept: a handler may change
// c.S freely and return an error, and the copy is restored. The revision rises by one whenever a
// request changed the state. Handlers fill c.Result (created on first use with the requestId),
// or c.Reply.rank/friends; pending activities go in Account.Shot/Battle/Fish (attached to every
// reply while the state names them); c.Custom replaces the whole reply (e.g. a CombatPageReply).
// Everything runs under one lock.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using HotUpdate.Gameplay;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace GameServer
{
    /// <summary>Marks a command handler: <c>string Handler(Ctx c)</c>, error code or null.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandAttribute : Attribute
    {
        public CommandAttribute(string action) { Action = action; }
        public string Action { get; }
        /// <summary>False skips the stale-revision check (e.g. trace pages).</summary>
        public bool Revision { get; set; } = true;
    }

    /// <summary>Marks a state refresh run before every request: <c>void Refresh(Account a, long now)</c>.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RefreshAttribute : Attribute { }

    /// <summary>One player: credentials, tokens, the save and the server-side activity records.</summary>
    public sealed partial class Account
    {
        public long Pid;
        public string Username, Name;
        internal string PasswordHash, Salt;
        internal readonly HashSet<string> Tokens = new HashSet<string>();
        public PrototypeSave State;
        /// <summary>UTC+8 day number of the last daily reset.</summary>
        public long DayIndex;
        public RemoteShot Shot;
        public RemoteBattle Battle;
        public FishSession Fish;
        public PrototypeResult LastBattleResult, LastCaptureResult;
        internal readonly Dictionary<string, string> Replies = new Dictionary<string, string>();
        internal readonly Queue<string> ReplyOrder = new Queue<string>();
    }

    /// <summary>The request being handled.</summary>
    public sealed class Ctx
    {
        public Account A;
        public PrototypeCommand Cmd;
        public JObject Raw;
        public long Now;
        public PrototypeReply Reply;
        /// <summary>When set, sent instead of the PrototypeReply.</summary>
        public object Custom;
        public PrototypeSave S => A.State;
        public PrototypeResult Result => Reply.result ?? (Reply.result = new PrototypeResult { id = Cmd.requestId });
    }

    /// <summary>The game rules of the stand-in server over the accounts kept in memory.</summary>
    public sealed partial class GameLogic
    {
        const int StoredReplies = 64;
        static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new FieldsOnly(), NullValueHandling = NullValueHandling.Ignore
        };
        readonly object _gate = new object();
        readonly Dictionary<long, Account> _accounts = new Dictionary<long, Account>();
        readonly Dictionary<string, Account> _byName = new Dictionary<string, Account>();
        readonly Dictionary<string, Account> _byToken = new Dictionary<string, Account>();
        readonly Dictionary<string, (Func<Ctx, string> Run, bool Revision)> _commands = new Dictionary<string, (Func<Ctx, string>, bool)>();
        readonly List<Action<Account, long>> _refreshers = new List<Action<Account, long>>();
        long _nextPid = 10001;

        public PrototypeConfig Config { get; }
        /// <summary>Random source of captures and the like; tests may replace it with a seeded one.</summary>
        public Random Rng = new Random();
        /// <summary>Seconds added to the wall clock (tests move time with it).</summary>
        public long ClockOffset;
        public long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds() + ClockOffset;

        public GameLogic(string configPath = null)
        {
            Config = LoadConfig(configPath);
            foreach (var m in typeof(GameLogic).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).OrderBy(m => m.Name, StringComparer.Ordinal))
            {
                var command = m.GetCustomAttribute<CommandAttribute>();
                if (command != null) _commands.Add(command.Action, ((Func<Ctx, string>)m.CreateDelegate(typeof(Func<Ctx, string>), this), command.Revision));
                if (m.GetCustomAttribute<RefreshAttribute>() != null) _refreshers.Add((Action<Account, long>)m.CreateDelegate(typeof(Action<Account, long>), this));
            }
        }

        /// <summary>Reads and checks a balance file (default: config.json beside the server).</summary>
        public static PrototypeConfig LoadConfig(string path = null)
        {
            path ??= new[] { AppContext.BaseDirectory, Path.GetDirectoryName(typeof(GameLogic).Assembly.Location) }
                .Select(d => Path.Combine(d, "config.json")).FirstOrDefault(File.Exists) ?? "config.json";
            var config = JsonConvert.DeserializeObject<PrototypeConfig>(File.ReadAllText(path), JsonSettings);
            if (!PrototypeConfig.Valid(config)) throw new InvalidDataException("config.json fails PrototypeConfig.Valid: " + path);
            return config;
        }

        /// <summary>JSON of public instance fields, as the engine's JsonUtility reads them.</summary>
        public static string ToJson(object value) => JsonConvert.SerializeObject(value, JsonSettings);
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, JsonSettings);
        static T Clone<T>(T value) => FromJson<T>(ToJson(value));

        public Account Find(long pid) { lock (_gate) return _accounts.TryGetValue(pid, out var a) ? a : null; }

        /// <summary>Changes an account's state under the lock (tests); the revision rises when it changed.</summary>
        public void Edit(long pid, Action<PrototypeSave> change)
        {
            lock (_gate)
            {
                var a = _accounts[pid]; var before = ToJson(a.State); var next = FromJson<PrototypeSave>(before);
                change(next);
                if (!PrototypeGame.Valid(next)) throw new InvalidOperationException("edit makes an invalid state");
                a.State = next;
                if (ToJson(next) != before) next.revision++;
            }
        }

        /// <summary>Invalidates every token of the account, so its next request gets 401.</summary>
        public void RevokeTokens(long pid)
        {
            lock (_gate)
            {
                var a = _accounts[pid];
                foreach (var t in a.Tokens) _byToken.Remove(t);
                a.Tokens.Clear();
            }
        }

        public Account Register(string username, string password, out string token, out string error)
        {
            token = null; error = null;
            if (!GoodCredential(username) || !GoodCredential(password)) { error = "invalid_credentials"; return null; }
            lock (_gate)
            {
                if (_byName.ContainsKey(username)) { error = "username_taken"; return null; }
                var now = Now; var salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                var a = new Account { Pid = _nextPid++, Username = username, Salt = salt, PasswordHash = Hash(salt, password), DayIndex = Day(now) };
                a.Name = "探险家" + a.Pid;
                a.State = NewState(now);
                _accounts.Add(a.Pid, a); _byName.Add(username, a);
                token = Issue(a);
                return a;
            }
        }

        public Account Login(string username, string password, out string token)
        {
            token = null;
            lock (_gate)
            {
                if (username == null || password == null || !_byName.TryGetValue(username, out var a) || Hash(a.Salt, password) != a.PasswordHash) return null;
                token = Issue(a);
                return a;
            }
        }

        public Account Authenticate(string token)
        {
            lock (_gate) return token != null && _byToken.TryGetValue(token, out var a) ? a : null;
        }

        static bool GoodCredential(string s) => !string.IsNullOrEmpty(s) && s.Length <= 128;
        static string Hash(string salt, string password) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(salt + ":" + password)));
        string Issue(Account a)
        {
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            a.Tokens.Add(token); _byToken.Add(token, a);
            return token;
        }

        /// <summary>UTC+8 day number of a unix time.</summary>
        public long Day(long unix) => (unix + Config.daily.utcOffsetSeconds) / 86400;
        /// <summary>Unix time of the next UTC+8 midnight.</summary>
        public long NextReset(long unix) => (Day(unix) + 1) * 86400 - Config.daily.utcOffsetSeconds;

        PrototypeSave NewState(long now)
        {
            int pets = Config.pets.Length;
            var s = new PrototypeSave
            {
                schema = 14, revision = 1, balls = Config.economy.initialBalls, ballRecoveryUnix = now,
                stages = new int[pets], shards = new int[pets], formation = new[] { 0, 1, -1, -1, -1, -1 },
                clearedStages = new int[Config.stages.Length], selectedStage = 1,
                campLayout = new[] { -1, -1, -1 }, decorations = new int[3], restPet = 0,
                dailyDay = 1, signinDays = 1, dailyProgress = new int[3], dailyClaimed = new int[3], signinClaimed = new int[7],
                shopBought = new int[3], chests = new int[3], challengeBadges = new int[5], challengeBestMs = new int[5], challengeRankAt = new int[5],
                friendIds = new int[0], friendIn = new int[0], friendOut = new int[0], friendBlocked = new int[0], giftSent = new int[0], giftFrom = new int[0],
                treasureSeen = new int[0],
                mails = Config.mail.initial.Select(m => new PrototypeMail { mailId = m.mailId, title = m.title, body = m.body, sentAt = now, expiresAt = now + Config.mail.lifetimeSeconds, reward = Clone(m.reward) }).ToArray()
            };
            s.stages[0] = 1; s.stages[1] = 1;
            return s;
        }

        /// <summary>GET /game/state: the refreshed state in a full reply.</summary>
        public string ReadState(Account a) { lock (_gate) return Run(a, new PrototypeCommand(), null); }

        /// <summary>POST /game/command: the reply JSON, or null when the body is not a command.</summary>
        public string Execute(Account a, string body)
        {
            JObject raw; PrototypeCommand cmd;
            try { raw = JObject.Parse(body); cmd = raw.ToObject<PrototypeCommand>(JsonSerializer.Create(JsonSettings)); }
            catch (Exception) { return null; }
            if (cmd == null || string.IsNullOrEmpty(cmd.requestId) || string.IsNullOrEmpty(cmd.action)) return null;
            if (cmd.activityId == "") cmd.activityId = null;
            if (cmd.mailId == "") cmd.mailId = null;
            lock (_gate)
            {
                if (a.Replies.TryGetValue(cmd.requestId, out var stored))
                {
                    var replay = JObject.Parse(stored); replay["replayed"] = true;
                    return replay.ToString(Formatting.None);
                }
                var json = Run(a, cmd, raw);
                a.Replies[cmd.requestId] = json; a.ReplyOrder.Enqueue(cmd.requestId);
                while (a.ReplyOrder.Count > StoredReplies) a.Replies.Remove(a.ReplyOrder.Dequeue());
                return json;
            }
        }

        /// <summary>Refreshes the state, runs the command (none when raw is null: a state read) and builds the reply.</summary>
        string Run(Account a, PrototypeCommand cmd, JObject raw)
        {
            var c = new Ctx { A = a, Cmd = cmd, Raw = raw, Now = Now, Reply = new PrototypeReply { ok = true, action = cmd.action } };
            var error = Update(a, c.Now, () => raw == null ? null : Handle(c));
            if (error != null) c.Reply = new PrototypeReply { action = cmd.action, error = error };
            return ToJson(c.Custom ?? Finish(c));
        }

        /// <summary>Runs the command's handler; on an error the state and activity records are put back.</summary>
        string Handle(Ctx c)
        {
            var a = c.A; var cmd = c.Cmd;
            if (!_commands.TryGetValue(cmd.action, out var handler)) return "unknown_action";
            if (handler.Revision && cmd.revision != a.State.revision) return "stale_revision";
            var keep = ToJson(a.State);
            var records = (a.Shot, a.Battle, a.Sim, a.Fish, a.LastBattleResult, a.LastCaptureResult);
            string error;
            try { error = handler.Run(c); }
            catch (Exception e) { Console.Error.WriteLine("[GameServer] " + cmd.action + " failed: " + e); error = "server_error"; }
            if (error == null && !PrototypeGame.Valid(a.State)) { Console.Error.WriteLine("[GameServer] " + cmd.action + " made an invalid state"); error = "server_error"; }
            if (error != null)
            {
                a.State = FromJson<PrototypeSave>(keep);
                (a.Shot, a.Battle, a.Sim, a.Fish, a.LastBattleResult, a.LastCaptureResult) = records;
                c.Custom = null;
            }
            return error;
        }

        /// <summary>Refreshes the account, runs act on it and raises the revision by one when the state changed.</summary>
        string Update(Account a, long now, Func<string> act)
        {
            var before = ToJson(a.State);
            foreach (var r in _refreshers) r(a, now);
            var error = act();
            if (ToJson(a.State) != before) a.State.revision++;
            return error;
        }

        /// <summary>Fills the parts every reply carries: state, config, statuses and open activities.</summary>
        PrototypeReply Finish(Ctx c)
        {
            var r = c.Reply; var s = c.A.State;
            r.serverTime = c.Now; r.state = s; r.config = Config; r.configVersion = Config.version;
            if (c.A.Shot?.id == s.pendingShot) r.shot = c.A.Shot;
            if (c.A.Battle?.id == s.pendingBattle) r.battle = c.A.Battle;
            if (c.A.Fish?.id == s.pendingFish) r.fish = c.A.Fish;
            r.lastBattleResult = c.A.LastBattleResult; r.lastCaptureResult = c.A.LastCaptureResult;
            r.capture = CaptureStatus(s);
            r.daily = new DailyStatus { day = s.dailyDay, resetAt = NextReset(c.Now) };
            r.rewards = new RewardsStatus { dailyClaimed = s.chestDailyClaimed };
            return r;
        }

        // ---- helpers shared by the command files ----

        /// <summary>Whether the command's activity is the open one the state names and the server recorded.</summary>
        static bool Open(string pending, string activity, string record) => !string.IsNullOrEmpty(pending) && activity == pending && record == pending;
        /// <summary>True while a shot, battle or fishing round is open.</summary>
        public static bool Busy(PrototypeSave s) => !string.IsNullOrEmpty(s.pendingShot) || !string.IsNullOrEmpty(s.pendingBattle) || !string.IsNullOrEmpty(s.pendingFish);
        /// <summary>Whether 1-based stage <paramref name="stage"/> is cleared (0 = always).</summary>
        public static bool Cleared(PrototypeSave s, int stage) => stage <= 0 || s.clearedStages[stage - 1] == 1;
        public static int ClearedCount(PrototypeSave s) => s.clearedStages.Count(x => x == 1);
        static bool Owned(PrototypeSave s, int pet) => pet >= 0 && pet < s.stages.Length && s.stages[pet] > 0;
        /// <summary>Why story stage <paramref name="id"/> cannot be played, or null.</summary>
        string StageError(PrototypeSave s, int id) => id < 1 || id > Config.stages.Length ? "invalid_stage" : id > s.UnlockedStage ? "stage_locked" : null;
        /// <summary>One step of daily task <paramref name="task"/>, up to its target.</summary>
        void Progress(PrototypeSave s, int task) => s.dailyProgress[task] = Math.Min(Config.daily.tasks[task].target, s.dailyProgress[task] + 1);
        /// <summary>Adds a reward to the state and returns a copy of it for the result.</summary>
        public static StageReward Grant(PrototypeSave s, StageReward r)
        {
            s.coins += r.coins; s.candy += r.candy; s.balls += r.balls; s.tickets += r.tickets;
            return Clone(r);
        }
        /// <summary>Spends one ball; leaving a full stack restarts the recovery clock.</summary>
        public void SpendBall(PrototypeSave s, long now)
        {
            if (s.balls >= Config.economy.ballCap) s.ballRecoveryUnix = now;
            s.balls--;
        }

        sealed class FieldsOnly : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type type) =>
                type.GetFields(BindingFlags.Instance | BindingFlags.Public).Where(f => !f.IsDefined(typeof(NonSerializedAttribute))).Cast<MemberInfo>().ToList();
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization serialization)
            {
                var p = base.CreateProperty(member, serialization);
                p.Readable = p.Writable = true;
                return p;
            }
        }
    }
}
