// Stand-in for the game server: story battles and element challenges (begin, trace pages, finish,
// abandon), settled from the server's own simulation (BattleSim).
using System;
using System.Linq;
using HotUpdate.Gameplay;

namespace GameServer
{
    public sealed partial class Account
    {
        /// <summary>The full simulation behind Battle.</summary>
        internal BattleSim Sim;
        internal long BattleStartedAt;
    }

    public sealed partial class GameLogic
    {
        const int PageLimit = 256;
        /// <summary>Share of the battle's length that must pass before battle.finish (0.5: played at ×2); tests may set 0.</summary>
        public float BattleWaitScale = .5f;
        string _gameplayHash, _skillsHash;
        string GameplayHash => _gameplayHash ??= CombatTraceValidation.Hash(ToJson(Config));
        string SkillsHash => _skillsHash ??= CombatTraceValidation.Hash(ToJson(Config.pets.Select(p => p.ability).ToArray()));

        [Command("battle.begin")]
        string BattleBegin(Ctx c)
        {
            var s = c.S; int id = s.selectedStage;
            var error = Busy(s) ? "pending_activity" : StageError(s, id);
            if (error != null) return error;
            int open = OpenSlots(s);
            var formation = s.formation.Select((p, slot) => slot < open ? p : -1).ToArray();
            if (formation.All(p => p < 0)) return "empty_formation";
            return Begin(c, id, 0, formation);
        }

        /// <summary>An element trial (id in stageId): the first owned pets of its element, two a lane.</summary>
        [Command("challenge.begin")]
        string ChallengeBegin(Ctx c)
        {
            var s = c.S; int id = c.Cmd.stageId;
            if (Config.challenges == null || id < 1 || id > Config.challenges.Length) return "invalid_challenge";
            if (!Cleared(s, 1)) return "challenge_locked";
            if (Busy(s)) return "pending_activity";
            var ch = Config.challenges[id - 1];
            var pets = Enumerable.Range(0, s.stages.Length).Where(p => s.stages[p] > 0 && Config.pets[p].element == ch.allyElement).Take(ch.lanes * 2).ToList();
            if (pets.Count == 0) return "need_element";
            return Begin(c, 0, id, Enumerable.Range(0, 6).Select(i => i < pets.Count ? pets[i] : -1).ToArray());
        }

        string Begin(Ctx c, int stageId, int challengeId, int[] formation)
        {
            var s = c.S; string id = c.Cmd.requestId;
            var snapshot = new BattleSnapshot
            {
                level = s.level, stageId = stageId, challengeId = challengeId, rulesVersion = 3, stages = (int[])s.stages.Clone(),
                formation = formation, config = Config, gameplayHash = GameplayHash, skillsHash = SkillsHash
            };
            var sim = Simulate(id, snapshot);
            s.pendingBattle = id;
            c.A.Battle = new RemoteBattle { id = id, snapshot = snapshot, trace = sim.Manifest, readyAt = c.Now + (long)Math.Ceiling(sim.LastTick * .05 * BattleWaitScale) };
            c.A.Sim = sim; c.A.BattleStartedAt = c.Now;
            return null;
        }

        /// <summary>Runs the battle of a snapshot; a full run is sealed into its trace.</summary>
        static BattleSim Simulate(string id, BattleSnapshot b, int stopTick = BattleSim.TickCap)
        {
            var config = b.config;
            var stage = b.challengeId > 0 ? config.challenges[b.challengeId - 1].ToStage() : config.Stage(b.stageId);
            var sim = new BattleSim(config, stage, b.challengeId > 0 ? stage.lanes : config.Lanes(b.stageId), b.level, b.stages, b.formation, stopTick);
            if (stopTick == BattleSim.TickCap) sim.Trace(id, b.gameplayHash, b.skillsHash);
            return sim;
        }

        static bool Pending(Ctx c) => Open(c.S.pendingBattle, c.Cmd.activityId, c.A.Battle?.id);

        /// <summary>A page of at most 256 trace events from cursor, with the payload's SHA-256.</summary>
        [Command("battle.events", Revision = false)]
        string BattleEvents(Ctx c)
        {
            string id = c.Cmd.activityId;
            if (!Pending(c)) return "activity_missing";
            var sim = c.A.Sim; string trace = sim.Manifest.traceId;
            int cursor = (int?)c.Raw["cursor"] ?? 0, limit = Math.Clamp((int?)c.Raw["limit"] ?? PageLimit, 1, PageLimit), total = sim.Json.Length;
            if ((string)c.Raw["traceId"] != trace || cursor < 0 || cursor >= total) return "invalid_combat_trace";
            int next = Math.Min(total, cursor + limit);
            string payload = "[" + string.Join(",", sim.Json, cursor, next - cursor) + "]";
            c.Custom = new CombatPageReply
            {
                ok = true,
                page = new CombatPage { activityId = id, traceId = trace, cursor = cursor, nextCursor = next, total = total, payload = payload, sha256 = CombatTraceValidation.Hash(payload) }
            };
            return null;
        }

        [Command("battle.finish")]
        string BattleFinish(Ctx c)
        {
            if (!Pending(c)) return "activity_missing";
            if (c.Now < c.A.Battle.readyAt) return "activity_not_ready";
            Settle(c, c.A.Sim, false);
            return null;
        }

        /// <summary>Ends the battle with no reward; the report covers the ticks played out by now at ×1.</summary>
        [Command("battle.abandon")]
        string BattleAbandon(Ctx c)
        {
            if (!Pending(c)) return "activity_missing";
            var full = c.A.Sim;
            long reached = Math.Max(1, (c.Now - c.A.BattleStartedAt) * 20);
            Settle(c, reached >= full.LastTick ? full : Simulate(c.A.Battle.id, c.A.Battle.snapshot, (int)reached), true);
            return null;
        }

        void Settle(Ctx c, BattleSim sim, bool abandoned)
        {
            var s = c.S; var b = c.A.Battle; var snap = b.snapshot; var r = c.Result;
            r.id = b.id; r.won = sim.Won && !abandoned; r.durability = sim.Durability; r.defeated = sim.Defeated; r.duration = sim.LastTick * .05f;
            r.stageId = snap.stageId; r.challengeId = snap.challengeId; r.stats = sim.Stats(); r.leaks = (int[])sim.Leaks.Clone();
            r.reward = new StageReward();
            if (!abandoned) Progress(s, 1);
            if (snap.challengeId > 0)
            {
                int i = snap.challengeId - 1, ms = sim.LastTick * 50; var ch = Config.challenges[i];
                if (r.won && s.challengeBadges[i] == 0)
                {
                    s.challengeBadges[i] = 1; s.shards[ch.shardsPet] += ch.shards;
                    r.firstClear = true; r.shards = ch.shards; r.reward = Grant(s, ch.reward);
                }
                if (r.won && (s.challengeBestMs[i] == 0 || ms < s.challengeBestMs[i]))
                {
                    s.challengeBestMs[i] = ms; s.challengeRankAt[i] = (int)c.Now; r.improved = true;
                }
                r.bestMs = s.challengeBestMs[i];
            }
            else if (r.won)
            {
                s.cleared = true;
                if (s.clearedStages[snap.stageId - 1] == 0)
                {
                    s.clearedStages[snap.stageId - 1] = 1; s.storyRankAt = (int)c.Now;
                    r.firstClear = true; r.reward = Grant(s, Config.Stage(snap.stageId).reward);
                    var drop = Config.rewards?.stageDrops?.FirstOrDefault(d => d.stageId == snap.stageId);
                    if (drop != null) { s.chests[drop.chest]++; r.chest = drop.chest; r.count = 1; }
                }
            }
            s.pendingBattle = null; s.lastBattle = b.id;
            c.A.Battle = null; c.A.Sim = null; c.A.LastBattleResult = r;
        }
    }
}
