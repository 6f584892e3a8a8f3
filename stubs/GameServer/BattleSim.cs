// Stand-in for the game server: the battle simulation behind a combat trace. It plays the lane
// rules of PrototypeBattle (rules 2) at 50 ms ticks in fixed-point thousandths and records every
// event the client replays; the outcome is this simulation's.
using System;
using System.Collections.Generic;
using System.Linq;
using HotUpdate.Gameplay;
using Newtonsoft.Json;

namespace GameServer
{
    /// <summary>One battle simulated from its inputs to its end (or to a stop tick), with its trace and outcome.</summary>
    public sealed class BattleSim
    {
        /// <summary>The last tick a trace may reach (below 120 s at 20 ticks a second).</summary>
        public const int TickCap = 2399;
        static readonly JsonSerializerSettings EventJson = new JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore };

        sealed class Unit
        {
            public int Id, Art, Lane, Slot, Tier, Z, Cooldown, SkillCooldown, ShieldEnds, SlowEnds, Skills, Slow = 10000, LastMove = -100;
            public long Hp, MaxHp, Shield, Damage, Healing, Absorbed;
            public float Attack;
            public bool Spawned, Exited, Boss;
            public bool Alive => Spawned && !Exited && Hp > 0;
        }

        readonly PrototypeConfig _c;
        readonly StageConfig _stage;
        readonly List<Unit> _heroes = new List<Unit>(), _enemies = new List<Unit>();
        readonly List<CombatEvent> _events = new List<CombatEvent>();
        readonly CombatUnit[] _initial;
        int _tick, _cast, _spawned;

        public int Durability, Defeated, LastTick;
        public bool Won;
        public readonly int[] Leaks = new int[3];
        /// <summary>Set by <see cref="Trace"/>: the manifest and each event's JSON in order.</summary>
        public CombatTraceManifest Manifest;
        public string[] Json;

        /// <summary>Simulates a battle of the open slots of <paramref name="formation"/> (lanes × 2) on a stage.</summary>
        public BattleSim(PrototypeConfig config, StageConfig stage, int lanes, int level, int[] stages, int[] formation, int stopTick = TickCap)
        {
            _c = config; _stage = stage; Durability = stage.durability;
            var save = new PrototypeSave { level = level, stages = stages };
            for (int slot = 0; slot < lanes * 2; slot++)
            {
                int p = formation[slot];
                if (p < 0) continue;
                float growth = config.Growth(save, p);
                long hp = Milli(config.pets[p].hp * growth);
                _heroes.Add(new Unit { Id = p, Art = p, Slot = slot, Lane = slot / 2, Z = slot % 2 == 0 ? 0 : -2000, Tier = stages[p], Hp = hp, MaxHp = hp, Attack = config.pets[p].attack * growth, Spawned = true });
            }
            for (int i = 0; i < PrototypeBattle.TotalEnemies; i++)
            {
                var e = config.enemies[stage.enemyIds[i]];
                long hp = Milli((e.hp + i * e.hpStep) * stage.hpScale);
                _enemies.Add(new Unit { Id = 100 + i, Art = e.id, Lane = stage.enemyLanes[i], Z = 11000, Hp = hp, MaxHp = hp, Boss = e.boss });
            }
            _initial = Units();
            Run(Math.Min(stopTick, Math.Min(TickCap, Ticks(stage.timeout))));
        }

        static long Milli(float value) => (long)Math.Round(value * 1000.0);
        static int Ticks(float seconds) => (int)Math.Ceiling(seconds * 20 - 1e-4);
        float Damage(float amount, int source, int target, float defense) => _stage.elementsEnabled ? _c.Damage(amount, source, target, defense) : amount;

        CombatEvent Add(string kind, int tick, int source, int target, int cast = 0, string skill = null)
        {
            var e = new CombatEvent { kind = kind, tick = tick, source = source, target = target, cast = cast, skill = skill };
            _events.Add(e);
            return e;
        }

        /// <summary>An attack or ability landing now: a wind-up before it, a release (and a flight when ranged), an end after.</summary>
        int Cast(Unit u, string skill, int target, bool ranged)
        {
            int t = _tick, release = ranged ? Math.Max(0, t - 3) : t, start = Math.Min(release, Math.Max(Math.Max(0, u.LastMove + 1), release - 4)), id = ++_cast;
            var begin = Add("cast_start", start, u.Id, target, id, skill); begin.release = release; begin.end = t + 4;
            Add("release", release, u.Id, target, id, skill);
            Add("cast_end", t + 4, u.Id, target, id, skill);
            return id;
        }

        void Hit(Unit hero, Unit enemy, float amount, int cast, string skill, bool ranged)
        {
            if (ranged && _tick > 0) Add("projectile", Math.Max(0, _tick - 3), hero.Id, enemy.Id, cast, skill).arrival = _tick;
            long dealt = Math.Min(enemy.Hp, Milli(Damage(amount, _c.pets[hero.Art].element, _stage.element, _c.enemies[enemy.Art].defense)));
            hero.Damage += dealt; enemy.Hp -= dealt;
            var e = Add("hit", _tick, hero.Id, enemy.Id, cast, skill); e.amount = (int)dealt; e.hp = (int)enemy.Hp;
            if (enemy.Hp > 0) return;
            Defeated++;
            Add("death", _tick, hero.Id, enemy.Id).defeated = Defeated;
        }

        /// <summary>Living enemies in the hero's lane within range, nearest first.</summary>
        List<Unit> Targets(Unit hero, float range) =>
            _enemies.Where(e => e.Alive && e.Lane == hero.Lane && e.Z - hero.Z <= Milli(range)).OrderBy(e => e.Z).ThenBy(e => e.Id).ToList();

        void Ability(Unit h)
        {
            var a = _c.pets[h.Art].ability; float value = a.Value(h.Tier);
            string skill = "pet" + h.Art + ".ability";
            if (a.kind == "shield")
            {
                int cast = Cast(h, skill, h.Id, false);
                h.Shield = Math.Max(h.Shield, Milli(value)); h.ShieldEnds = _tick + Ticks(a.Duration(h.Tier));
                var e = Add("shield", _tick, h.Id, h.Id, cast, skill); e.shield = (int)h.Shield; e.amount = (int)Milli(value); e.expires = h.ShieldEnds;
            }
            else if (a.kind == "heal")
            {
                Unit ally = null;
                foreach (var x in _heroes)
                    if (x.Hp > 0 && x.Hp < x.MaxHp && Math.Abs(PrototypeBattle.LaneX(x.Lane) - PrototypeBattle.LaneX(h.Lane)) <= a.Radius(h.Tier) * 3 &&
                        Math.Abs(x.Z - h.Z) <= Milli(a.range) && (ally == null || (double)x.Hp / x.MaxHp < (double)ally.Hp / ally.MaxHp)) ally = x;
                if (ally == null) return;
                long heal = Math.Min(Milli(value), ally.MaxHp - ally.Hp);
                ally.Hp += heal; h.Healing += heal;
                int cast = Cast(h, skill, ally.Id, false);
                var e = Add("heal", _tick, h.Id, ally.Id, cast, skill); e.amount = (int)heal; e.hp = (int)ally.Hp;
            }
            else
            {
                var targets = Targets(h, a.range);
                if (targets.Count == 0) return;
                bool ranged = _c.pets[h.Art].range > 2;
                if (a.kind == "slow")
                {
                    var target = targets[0];
                    float factor = target.Boss ? 1 - (1 - value) * a.bossControlScale : value;
                    target.Slow = Math.Min(target.Slow, (int)Math.Round(factor * 10000)); target.SlowEnds = Math.Max(target.SlowEnds, _tick + Ticks(a.Duration(h.Tier)));
                    int cast = Cast(h, skill, target.Id, false);
                    var e = Add("slow", _tick, h.Id, target.Id, cast, skill); e.factor = target.Slow; e.expires = target.SlowEnds;
                }
                else
                {
                    int cast = Cast(h, skill, targets[0].Id, ranged);
                    for (int i = 0; i < Math.Min(a.Targets(h.Tier), targets.Count); i++) Hit(h, targets[i], h.Attack * value, cast, skill, ranged);
                }
            }
            h.SkillCooldown = Ticks(a.cooldown); h.Skills++;
        }

        void Run(int endTick)
        {
            var stage = _stage; bool finished;
            for (_tick = 1; ; _tick++)
            {
                int t = _tick;
                foreach (var e in _enemies)
                    if (e.Alive && e.Slow != 10000 && t >= e.SlowEnds) { e.Slow = 10000; Add("slow_expired", t, 0, e.Id); }
                if (_spawned < PrototypeBattle.TotalEnemies && t >= Ticks(_spawned / 3 * stage.waveGap + _spawned % 3 * stage.spawnGap))
                {
                    var e = _enemies[_spawned++]; e.Spawned = true;
                    var s = Add("spawn", t, 0, e.Id); s.id = e.Id; s.team = 1; s.art = e.Art; s.lane = e.Lane; s.z = e.Z; s.hp = (int)e.Hp; s.maxHp = (int)e.MaxHp; s.boss = e.Boss; s.spawned = true;
                }
                foreach (var h in _heroes)
                {
                    if (h.Shield > 0 && t >= h.ShieldEnds) { h.Shield = 0; Add("shield_expired", t, h.Id, h.Id); }
                    if (h.Hp <= 0) continue;
                    h.Cooldown--; h.SkillCooldown--;
                    if (h.SkillCooldown <= 0) Ability(h);
                    var pet = _c.pets[h.Art]; var targets = Targets(h, pet.range);
                    if (targets.Count == 0 || h.Cooldown > 0) continue;
                    string skill = "pet" + h.Art + ".attack";
                    Hit(h, targets[0], h.Attack, Cast(h, skill, targets[0].Id, pet.range > 2), skill, pet.range > 2);
                    h.Cooldown = Ticks(pet.cooldown);
                }
                foreach (var e in _enemies)
                {
                    if (!e.Alive) continue;
                    var data = _c.enemies[e.Art];
                    var guard = _heroes.Where(h => h.Hp > 0 && h.Lane == e.Lane).OrderBy(h => h.Slot).FirstOrDefault();
                    int stop = guard == null ? -4000 : guard.Z + 1000;
                    if (e.Z > stop)
                    {
                        e.Z = Math.Max(stop, e.Z - Math.Max(1, (int)Math.Round(data.speed * e.Slow / 200.0)));
                        e.LastMove = t;
                        Add("move", t, 0, e.Id).z = e.Z;
                    }
                    else if (guard != null)
                    {
                        if (--e.Cooldown > 0) continue;
                        long raw = Milli(Damage(data.attack * stage.attackScale, stage.element, _c.pets[guard.Art].element, 0)), absorbed = Math.Min(guard.Shield, raw);
                        guard.Shield -= absorbed; guard.Absorbed += absorbed; guard.Hp = Math.Max(0, guard.Hp - (raw - absorbed));
                        e.Cooldown = Ticks(data.cooldown);
                        string skill = "enemy" + e.Art + ".attack";
                        var hit = Add("hit", t, e.Id, guard.Id, Cast(e, skill, guard.Id, false), skill);
                        hit.amount = (int)(raw - absorbed); hit.absorbed = (int)absorbed; hit.hp = (int)guard.Hp; hit.shield = (int)guard.Shield;
                        if (guard.Hp <= 0) Add("death", t, e.Id, guard.Id);
                    }
                    else
                    {
                        Durability -= data.leak; Leaks[e.Lane]++; e.Exited = true; e.Hp = 0;
                        var x = Add("exit", t, 0, e.Id); x.lane = e.Lane; x.leaks = Leaks[e.Lane]; x.durability = Math.Max(0, Durability); x.exited = true;
                    }
                }
                finished = Durability <= 0 || t >= Ticks(stage.timeout) || t >= TickCap;
                Won = !finished && _spawned == PrototypeBattle.TotalEnemies && _enemies.All(e => !e.Alive);
                finished |= Won;
                if (finished || t >= endTick) break;
            }
            LastTick = _tick; Durability = Math.Max(0, Durability);
            if (finished) { var end = Add("battle_end", LastTick, 0, 0); end.won = Won; end.durability = Durability; end.defeated = Defeated; }
        }

        CombatUnit[] Units() => _heroes.Concat(_enemies).Select(u => new CombatUnit
        {
            id = u.Id, team = u.Id >= 100 ? 1 : 0, art = u.Art, lane = u.Lane, z = u.Z, hp = (int)u.Hp, maxHp = (int)u.MaxHp, shield = (int)u.Shield,
            tier = u.Tier, slot = u.Slot, slow = u.Id >= 100 ? u.Slow : 0, exited = u.Exited, spawned = u.Spawned, boss = u.Boss
        }).ToArray();

        /// <summary>Per-pet report: damage, healing, absorbed (whole units) and ability casts.</summary>
        public BattleHeroStats[] Stats() => _heroes.Select(h => new BattleHeroStats
        {
            pet = h.Art, slot = h.Slot, skills = h.Skills, damage = h.Damage / 1000f, healing = h.Healing / 1000f, absorbed = h.Absorbed / 1000f
        }).ToArray();

        /// <summary>Seals a finished run into its manifest and event JSON (seq in tick order, nothing past the last tick).</summary>
        public void Trace(string id, string gameplayHash, string skillsHash)
        {
            var events = _events.Where(e => e.tick <= LastTick).OrderBy(e => e.tick).ToArray();
            for (int i = 0; i < events.Length; i++) events[i].seq = i;
            Json = events.Select(e => JsonConvert.SerializeObject(e, EventJson)).ToArray();
            Manifest = new CombatTraceManifest
            {
                schema = 1, protocol = 1, logicVersion = 1, rulesVersion = 3, kind = "authoritative_battle", tickMs = 50,
                lastTick = LastTick, eventCount = Json.Length, traceId = CombatTraceValidation.Hash("trace:" + id),
                traceHash = CombatTraceValidation.Hash("[" + string.Join(",", Json) + "]"), gameplayHash = gameplayHash, skillsHash = skillsHash,
                initialDurability = _stage.durability, durability = Durability, defeated = Defeated, duration = LastTick * .05f, won = Won,
                initial = _initial, final = Units(), leaks = (int[])Leaks.Clone()
            };
        }
    }
}
