/*
 * Runs a lane battle in fixed 0.05-second steps. It either plays out its own combat rules or
 * replays a precomputed event trace. The constructor builds heroes from the game's formation. Tick
 * then goes to TickAuthoritative once LoadTrace has stored a trace, otherwise to TickLanes under
 * tower-defense rules or TickClassic for everything else. Every path changes the shared Heroes,
 * Enemies, Durability, Leaks and counters in place, and queues visual cues that a caller drains
 * with TryDequeueCue and TryDequeueSkillCue. Once Finished is set, later ticks do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HotUpdate.Gameplay
{
    public sealed class PrototypeBattle
    {
        /// <summary>
        /// Seconds advanced per Tick; in replay Time is recomputed as TraceTick times this value.
        /// </summary>
        public const float Step = 0.05f;
        public readonly string Id;
        /// <summary>
        /// The spawn schedule indexes Stage.enemyIds and Stage.enemyLanes with Spawned from 0 up to
        /// this count minus one, and the wave math groups spawns in threes.
        /// </summary>
        public const int TotalEnemies = 9;
        private readonly PrototypeConfig _config;
        private CombatEvent[] _trace;
        private CombatTraceManifest _manifest;
        private int _traceCursor;
        /// <summary>
        /// Drains cues first in, first out; returns false with a default cue when the queue is
        /// empty.
        /// </summary>
        public bool TryDequeueCue(out CombatCue cue)
        {
            if (_cues.Count > 0) { cue = _cues.Dequeue(); return true; }
            cue = default;
            return false;
        }
        /// <summary>
        /// Adds a per-index sine wobble to the lane x so enemies sharing a lane are spread apart;
        /// for Index 1 in lane 0, x is about 0.37.
        /// </summary>
        public static Vector3 EnemyPosition(Enemy e) =>
            new Vector3(LaneX(e.Lane) + Mathf.Sin(e.Index * 1.3f) * 0.38f, 0, e.Z);
        /// <summary>
        /// Places the hit effect higher for bosses and half a unit toward negative Z, pointing
        /// forward.
        /// </summary>
        private void HitCue(Enemy e) => _cues.Enqueue(new CombatCue(CueKind.EnemyHit, e.Type,
            EnemyPosition(e) + Vector3.up * (e.Boss ? 1.05f : .7f) + Vector3.back * .5f, Vector3.forward));
        /// <summary>
        /// Position is at the struck hero and AttackPosition at the enemy; the shield flag tells
        /// the viewer the strike was fully absorbed.
        /// </summary>
        private void StrikeCue(Enemy e, Hero h, bool shield = false) => _cues.Enqueue(
            new CombatCue(CueKind.EnemyAttack, e.Type, new Vector3(LaneX(h.Lane), .9f, h.Z - .5f),
                Vector3.back, shield, EnemyPosition(e) + new Vector3(0, e.Boss ? 1.05f : .8f, -.55f)));
        public float Time { get; private set; }
        public int Spawned { get; private set; }
        public int Defeated { get; private set; }
        /// <summary>
        /// Reads Stage.lanes only under tower-defense rules; the constructor uses this to decide
        /// how many formation slots to read.
        /// </summary>
        public int LaneCount => _config?.battleRules == BattleRules.TowerDefense ? Stage.lanes : 1;
        /// <summary>
        /// Lane 0 is centred, lane 1 is at -3, and any other lane value is placed at 3.
        /// </summary>
        public static float LaneX(int lane) => lane == 1 ? -3 : lane == 0 ? 0 : 3;
        public bool Finished { get; private set; }
        public bool Won { get; private set; }
        /// <summary>
        /// Spawned 0 to 3 gives wave 1, 4 to 6 gives wave 2, and 7 or more gives wave 3; for
        /// Spawned 5, (5-1)/3+1 = 2.
        /// </summary>
        public int Wave => Mathf.Min(3, (Mathf.Max(1, Spawned) - 1) / 3 + 1);
        public StageConfig Stage { get; }
        public int StageId { get; }
        public PrototypeConfig Config => _config;
        /// <summary>
        /// Uses the config's elemental formula only when the stage enables elements; otherwise the
        /// raw attack passes through and defense is ignored.
        /// </summary>
        private float Damage(float attack, int source, int target, float defense) =>
            Stage != null && Stage.elementsEnabled ? _config.Damage(attack, source, target, defense) : attack;
        private readonly Queue<CombatCue> _cues = new Queue<CombatCue>();
        public int Durability { get; private set; } = 10;
        public readonly List<Hero> Heroes = new List<Hero>();
        public readonly List<Enemy> Enemies = new List<Enemy>();
        /// <summary>
        /// One leak counter per lane, matching the three x positions LaneX can return.
        /// </summary>
        public readonly int[] Leaks = new int[3];
        private readonly Queue<CombatEvent> _skillCues = new Queue<CombatEvent>();
        /// <summary>
        /// _config and Stage must be assigned before the loop, because LaneCount reads both. Each
        /// formation slot i becomes a hero whose lane and depth come from i. Negative entries mark
        /// empty slots. Stats come from the static pet table when no config is given, and are
        /// scaled by growth either way.
        /// </summary>
        public PrototypeBattle(string id, PrototypeGame game, PrototypeConfig config = null,
            int stageId = 1, StageConfig stage = null)
        {
            if (string.IsNullOrEmpty(id)) throw new ArgumentException("Battle id required.");
            Id = id; _config = config; StageId = stageId;
            Stage = stage ?? config?.Stage(stageId);
            if (Stage != null) Durability = Stage.durability;
            for (var i = 0; i < LaneCount * 2; i++)
            {
                var p = game.State.formation[i];
                if (p < 0) continue;
                float growth = config == null ? game.Growth(p) : config.Growth(game.State, p);
                float hp = (config == null ? PrototypeGame.Pets[p].Hp : config.pets[p].hp) * growth;
                float atk = (config == null ? PrototypeGame.Pets[p].Attack : config.pets[p].attack) * growth;
                Heroes.Add(new Hero { Pet = p, Slot = i, Tier = game.State.stages[p], Hp = hp, MaxHp = hp, Attack = atk });
            }
        }
        public void Tick()
        {
            if (Authoritative) { TickAuthoritative(); return; }
            if (_config?.battleRules == BattleRules.TowerDefense) TickLanes();
            else TickClassic();
        }
        /// <summary>
        /// Keeps living enemies in the hero's lane that are no more than range ahead. Enemies
        /// behind the hero also pass this test. The list is sorted nearest first, with ties broken
        /// by spawn index so the choice stays deterministic.
        /// </summary>
        private List<Enemy> Targets(Hero hero, float range)
        {
            var result = Enemies.FindAll(e => e.Alive && e.Lane == hero.Lane &&
                e.Z - hero.Z <= range);
            result.Sort((a, b) => a.Z != b.Z ? a.Z.CompareTo(b.Z) : a.Index.CompareTo(b.Index));
            return result;
        }
        /// <summary>
        /// Only credits damage up to the enemy's remaining Hp; with 5 Hp left and 12 damage,
        /// DamageDealt grows by 5. Defeated counts the killing blow once, since Targets only
        /// returns living enemies.
        /// </summary>
        private void Hit(Hero hero, Enemy enemy, float amount)
        {
            float final = Damage(amount, _config.pets[hero.Pet].element, Stage.element,
                _config.enemies[enemy.Type].defense);
            hero.DamageDealt += Mathf.Min(enemy.Hp, final);
            enemy.Hp -= final; HitCue(enemy); enemy.Pulse = .2f; if (!enemy.Alive) Defeated++;
        }
        /// <summary>
        /// An ability that finds no ally or target returns before its cooldown is set, so it is
        /// retried every tick. Any kind other than shield, heal or slow deals damage.
        /// </summary>
        private void Ability(Hero hero)
        {
            if (hero.SkillCooldown > 0) return;
            var skill = _config.pets[hero.Pet].ability;
            float value = skill.Value(hero.Tier);
            hero.SkillTargetLane = hero.Lane; hero.SkillTargetZ = hero.Z;
            if (skill.kind == "shield")
            {
                // A new shield never lowers an existing larger one, but its duration is always
                // reset.
                hero.Shield = Mathf.Max(hero.Shield, value);
                hero.ShieldSeconds = skill.Duration(hero.Tier);
            }
            else if (skill.kind == "heal")
            {
                // Chooses the wounded living hero with the lowest Hp fraction. Lateral distance is
                // checked against the radius times 3, the spacing between lanes, and depth against
                // the skill's range. The caster itself can qualify.
                Hero ally = null;
                foreach (var h in Heroes)
                    if (h.Hp > 0 && h.Hp < h.MaxHp &&
                        Mathf.Abs(LaneX(h.Lane) - LaneX(hero.Lane)) <= skill.Radius(hero.Tier) * 3 &&
                        Mathf.Abs(h.Z - hero.Z) <= skill.range && (ally == null ||
                        h.Hp / h.MaxHp < ally.Hp / ally.MaxHp)) ally = h;
                if (ally == null) return;
                // Heals only the missing Hp; with value 30 and 12 missing, 12 is healed and
                // credited.
                float heal = Mathf.Min(value, ally.MaxHp - ally.Hp);
                ally.Hp += heal; hero.Healing += heal;
                hero.SkillTargetLane = ally.Lane; hero.SkillTargetZ = ally.Z;
            }
            else
            {
                var targets = Targets(hero, skill.range);
                if (targets.Count == 0) return;
                hero.SkillTargetZ = targets[0].Z;
                if (skill.kind == "slow")
                {
                    var target = targets[0];
                    // Bosses take a weakened slow. With value 0.5 and bossControlScale 0.5, the
                    // factor is 1-0.5*0.5 = 0.75. The stronger factor and the longer duration are
                    // kept.
                    float factor = target.Boss
                        ? 1 - (1 - value) * skill.bossControlScale : value;
                    target.SlowFactor = Mathf.Min(target.SlowFactor, factor);
                    target.SlowSeconds = Mathf.Max(target.SlowSeconds, skill.Duration(hero.Tier));
                    target.Pulse = .2f;
                }
                else for (var i = 0; i < Mathf.Min(skill.Targets(hero.Tier), targets.Count); i++)
                    Hit(hero, targets[i], hero.Attack * value);
            }
            hero.SkillCooldown = skill.cooldown; hero.SkillCasts++; hero.SkillPulse = .6f;
        }
        /// <summary>
        /// Order per tick: advance time, decay enemy timers, spawn at most one enemy, let heroes
        /// act, move enemies or let them strike, then check for the end.
        /// </summary>
        private void TickLanes()
        {
            if (Finished) return;
            Time += Step;
            foreach (var e in Enemies)
            {
                e.Pulse = Mathf.Max(0, e.Pulse - Step);
                e.SlowSeconds = Mathf.Max(0, e.SlowSeconds - Step);
                if (e.SlowSeconds <= 0) e.SlowFactor = 1;
            }
            // Spawned/3 is integer division, giving the wave index. With Spawned 4, waveGap 20 and
            // spawnGap 3, the enemy is due at 20 + 3 = 23 seconds.
            float due = Spawned / 3 * Stage.waveGap + (Spawned % 3) * Stage.spawnGap;
            if (Spawned < TotalEnemies && Time >= due)
            {
                int typeId = Stage.enemyIds[Spawned];
                var enemy = _config.enemies[typeId];
                // Enemy Hp grows by hpStep for each earlier spawn, then is scaled by the stage.
                float hp = (enemy.hp + Spawned * enemy.hpStep) * Stage.hpScale;
                Enemies.Add(new Enemy
                {
                    Index = Spawned, Type = typeId, Lane = Stage.enemyLanes[Spawned],
                    Boss = enemy.boss, Hp = hp, MaxHp = hp
                });
                Spawned++;
            }
            foreach (var h in Heroes)
            {
                h.Pulse = Mathf.Max(0, h.Pulse - Step); h.SkillPulse = Mathf.Max(0, h.SkillPulse - Step);
                h.ShieldSeconds = Mathf.Max(0, h.ShieldSeconds - Step);
                if (h.ShieldSeconds <= 0) h.Shield = 0;
                if (h.Hp <= 0) continue;
                // Cooldowns keep falling while no target is in range, so a hero fires as soon as
                // one appears. The ability is tried before the basic attack, so both can happen in
                // one tick.
                h.Cooldown -= Step; h.SkillCooldown -= Step; Ability(h);
                var targets = Targets(h, _config.pets[h.Pet].range);
                if (targets.Count == 0 || h.Cooldown > 0) continue;
                Hit(h, targets[0], h.Attack); h.Cooldown = _config.pets[h.Pet].cooldown;
                h.Pulse = .25f; h.TargetZ = targets[0].Z;
            }
            foreach (var enemy in Enemies)
            {
                if (!enemy.Alive) continue;
                var data = _config.enemies[enemy.Type];
                // The guard is the living hero in the enemy's lane with the lowest slot. A front
                // guard at Z 0 stops enemies at 1, and a lone back guard at Z -2 stops them at -1.
                // With no guard, enemies walk to -4.
                Hero guard = null;
                foreach (var h in Heroes)
                    if (h.Hp > 0 && h.Lane == enemy.Lane &&
                        (guard == null || h.Slot < guard.Slot)) guard = h;
                float stop = guard == null ? -4 : guard.Z + 1;
                enemy.Moving = enemy.Z > stop;
                // Movement is clamped to the stop point, so the enemy lands on it exactly and
                // starts attacking from the next tick.
                if (enemy.Z > stop)
                    enemy.Z = Mathf.Max(stop, enemy.Z - data.speed * enemy.SlowFactor * Step);
                else if (guard != null)
                {
                    enemy.Cooldown -= Step;
                    if (enemy.Cooldown <= 0)
                    {
                        float raw = Damage(data.attack * Stage.attackScale, Stage.element,
                            _config.pets[guard.Pet].element, 0);
                        // The shield absorbs first and only the remainder reaches Hp, which is
                        // floored at 0.
                        float absorbed = Mathf.Min(guard.Shield, raw);
                        guard.Shield -= absorbed; guard.Absorbed += absorbed;
                        guard.Hp = Mathf.Max(0, guard.Hp - (raw - absorbed));
                        enemy.Cooldown = data.cooldown; enemy.Pulse = .2f; enemy.Strikes++;
                        StrikeCue(enemy, guard, absorbed >= raw);
                    }
                }
                else { Durability -= data.leak; Leaks[enemy.Lane]++; enemy.Hp = 0; }
            }
            // A loss is checked before a win, so it takes precedence when both happen in the same
            // tick.
            if (Durability <= 0 || Time >= Stage.timeout)
            {
                Durability = Mathf.Max(0, Durability); Finished = true; Won = false;
            }
            else if (Spawned == TotalEnemies &&
                Enemies.TrueForAll(e => !e.Alive)) { Finished = true; Won = true; }
        }
        /// <summary>
        /// Single-lane rules that also run with a null config or Stage. Null-coalescing defaults
        /// then stand in for every stat, scripting nine enemies with the boss at index 8.
        /// </summary>
        private void TickClassic()
        {
            if (Finished) return;
            Time += Step;
            float due = Spawned / 3 * (Stage?.waveGap ?? 22) + (Spawned % 3) * (Stage?.spawnGap ?? 4);
            if (Spawned < TotalEnemies && Time >= due)
            {
                int legacyType = Stage == null ? (Spawned == 8 ? 4 : 0) : Stage.enemyIds[Spawned];
                var enemy = _config?.enemies[legacyType];
                // Fallback Hp is 60 plus 4 per spawn index, so index 5 gets 80, while index 8 gets
                // 200.
                float hp = enemy == null
                    ? (Spawned == 8 ? 200 : 60 + Spawned * 4)
                    : (enemy.hp + Spawned * enemy.hpStep) * Stage.hpScale;
                Enemies.Add(new Enemy { Index = Spawned, Type = legacyType,
                    Boss = enemy?.boss ?? Spawned == 8, Hp = hp, MaxHp = hp }); Spawned++;
            }
            foreach (var h in Heroes)
            {
                h.Pulse = Mathf.Max(0, h.Pulse - Step);
                if (h.Hp <= 0) continue;
                h.Cooldown -= Step; h.HealCooldown -= Step;
                var pet = _config?.pets[h.Pet];
                // Without config, only pet 2 heals.
                float heal = pet?.heal ?? (h.Pet == 2 ? 12 : 0);
                if (heal > 0 && h.HealCooldown <= 0)
                {
                    Hero ally = null;
                    // Classic healing has no range check: any wounded living hero with the lowest
                    // Hp fraction qualifies.
                    foreach (var p in Heroes)
                        if (p.Hp > 0 && p.Hp < p.MaxHp &&
                            (ally == null || p.Hp / p.MaxHp < ally.Hp / ally.MaxHp)) ally = p;
                    if (ally != null)
                    {
                        ally.Hp = Mathf.Min(ally.MaxHp, ally.Hp + heal);
                        h.HealCooldown = pet?.healCooldown ?? 1.5f;
                        h.Pulse = .25f; h.TargetZ = ally.Slot == 0 ? 0 : -2;
                    }
                }
                Enemy target = null;
                // Slot 0 stands at Z 0 and every other slot at -2; targeting here ignores lanes
                // and takes the nearest enemy in range.
                float heroZ = h.Slot == 0 ? 0 : -2;
                float range = pet?.range ?? (h.Pet == 0 ? 2 : 8);
                foreach (var e in Enemies)
                    if (e.Alive && e.Z - heroZ <= range && (target == null || e.Z < target.Z)) target = e;
                if (target == null || h.Cooldown > 0) continue;
                HitCue(target);
                target.Hp -= Damage(h.Attack, pet?.element ?? 0, Stage?.element ?? 0,
                    _config?.enemies[target.Type].defense ?? 0);
                target.Pulse = .2f;
                h.Cooldown = pet?.cooldown ?? (h.Pet == 1 ? .9f : 1.2f);
                h.Pulse = .25f; h.TargetZ = target.Z; if (!target.Alive) Defeated++;
            }
            foreach (var e in Enemies)
            {
                e.Pulse = Mathf.Max(0, e.Pulse - Step);
                if (!e.Alive) continue;
                var enemy = _config?.enemies[e.Type];
                Hero guard = null;
                // The guard is the lowest-slot living hero, and enemies stop at 1 in front of slot
                // 0 or at -1 otherwise.
                foreach (var p in Heroes) if (p.Hp > 0 && (guard == null || p.Slot < guard.Slot)) guard = p;
                float stop = guard == null ? -4 : (guard.Slot == 0 ? 1 : -1);
                e.Moving = e.Z > stop;
                if (e.Z > stop) e.Z = Mathf.Max(stop, e.Z - (enemy?.speed ?? .85f) * Step);
                else if (guard != null)
                {
                    e.Cooldown -= Step;
                    if (e.Cooldown <= 0)
                    {
                        guard.Hp = Mathf.Max(0, guard.Hp - Damage((enemy?.attack ?? (e.Index == 8 ? 14 : 8)) * (Stage?.attackScale ?? 1),
                            Stage?.element ?? 0, _config?.pets[guard.Pet].element ?? 0, 0));
                        e.Cooldown = enemy?.cooldown ?? 1; e.Pulse = .2f; e.Strikes++;
                        StrikeCue(e, guard, false);
                    }
                }
                else { Durability -= enemy?.leak ?? (e.Index == 8 ? 5 : 1); e.Hp = 0; }
            }
            if (Durability <= 0 || Time >= (Stage?.timeout ?? 120))
            {
                Durability = Mathf.Max(0, Durability); Finished = true; Won = false;
            }
            else if (Spawned == TotalEnemies &&
                Enemies.TrueForAll(e => !e.Alive)) { Finished = true; Won = true; }
        }
        /// <summary>
        /// Marks the battle as lost. Every tick path checks Finished first, so nothing advances
        /// afterwards.
        /// </summary>
        public void Abandon() { Finished = true; Won = false; }
        public bool Authoritative => _trace != null;
        public int TraceTick { get; private set; }
        public int TraceEventsConsumed => _traceCursor;
        public bool TryDequeueSkillCue(out CombatEvent cue)
        {
            if (_skillCues.Count>0){ cue=_skillCues.Dequeue(); return true; }
            cue=null; return false;
        }
        /// <summary>
        /// Validates the trace and resets all battle state, but keeps the existing Heroes. Each
        /// team-0 unit in the manifest overwrites the hero with matching pet and slot; Single
        /// throws when there is no match or more than one. Values are in thousandths, so hp 1500
        /// becomes 1.5. Events at tick 0 are applied immediately.
        /// </summary>
        public void LoadTrace(CombatTraceManifest manifest, CombatEvent[] events)
        {
            if (!CombatTraceValidation.Events(manifest, events)) throw new ArgumentException("Invalid authoritative trace");
            _trace=events; _manifest=manifest; _traceCursor=0; TraceTick=0; Time=0; Finished=Won=false; Spawned=Defeated=0;
            Durability=manifest.initialDurability; Enemies.Clear(); _cues.Clear(); _skillCues.Clear(); Array.Clear(Leaks,0,Leaks.Length);
            foreach(var u in manifest.initial.Where(u=>u.team==0))
            {
                var h=Heroes.Single(x=>x.Pet==u.art&&x.Slot==u.slot); h.Hp=u.hp/1000f; h.MaxHp=u.maxHp/1000f;
                h.Shield=u.shield/1000f; h.Tier=u.tier; h.SkillCasts=0;
                h.DamageDealt=h.Healing=h.Absorbed=0; h.CastStart=-1;
            }
            ConsumeAuthoritative();
        }
        /// <summary>
        /// Compares replayed state with the manifest's final units within small tolerances. Enemy
        /// ids are offset by 100, and exited enemies are expected at Hp 0. Slow is stored in
        /// ten-thousandths. Leaks must also match a non-null manifest array exactly.
        /// </summary>
        public bool TraceFinalStateMatches
        {
            get
            {
                if(!Authoritative||!Finished||Won!=_manifest.won||Durability!=_manifest.durability||Defeated!=_manifest.defeated) return false;
                foreach(var u in _manifest.final)
                {
                    if(u.team==0){var h=Heroes.SingleOrDefault(x=>x.Pet==u.art); if(h==null||Mathf.Abs(h.Hp-u.hp/1000f)>.001f||Mathf.Abs(h.Shield-u.shield/1000f)>.001f)return false;}
                    else if(u.spawned)
                    {var e=Enemies.SingleOrDefault(x=>x.Index==u.id-100); if(e==null||Mathf.Abs(e.Z-u.z/1000f)>.0001f||Mathf.Abs(e.Hp-(u.exited?0:u.hp/1000f))>.001f||Mathf.Abs(e.SlowFactor-u.slow/10000f)>.0001f)return false;}
                }
                return _manifest.leaks!=null&&Leaks.SequenceEqual(_manifest.leaks);
            }
        }
        private void TickAuthoritative()
        {
            // Time is recomputed from the tick count instead of accumulated, so it stays exactly
            // on the trace's grid.
            if(Finished)return; TraceTick++; Time=TraceTick*Step;
            foreach(var h in Heroes){h.Pulse=Mathf.Max(0,h.Pulse-Step);h.SkillPulse=Mathf.Max(0,h.SkillPulse-Step);}
            // SlowSeconds is derived from the expiry tick. Moving stays true only for the tick of
            // a move event and the one after it.
            foreach(var e in Enemies){e.Pulse=Mathf.Max(0,e.Pulse-Step);e.SlowSeconds=Mathf.Max(0,(e.SlowExpires-TraceTick)*Step);e.Moving=TraceTick-e.LastMoveTick<2;}
            ConsumeAuthoritative();
        }
        private void ConsumeAuthoritative()
        {
            // Applies every event due by the current tick in trace order; advancing the cursor
            // ensures each event is applied once.
            while(_traceCursor<_trace.Length&&_trace[_traceCursor].tick<=TraceTick)
            {
                var e=_trace[_traceCursor++];
                // Heroes are identified by pet id and enemies by id minus 100. These lookups run
                // before the event is applied, so a spawning enemy is not yet found.
                var hero=Heroes.FirstOrDefault(x=>x.Pet==e.target); var enemy=Enemies.FirstOrDefault(x=>x.Index==e.target-100);
                var src=Heroes.FirstOrDefault(x=>x.Pet==e.source);var srcEnemy=Enemies.FirstOrDefault(x=>x.Index==e.source-100);
                // Type, lane and boss come from the manifest's initial unit with the same id.
                if(e.kind=="spawn"){var u=_manifest.initial.Single(x=>x.id==e.target);Enemies.Add(new Enemy{Index=e.target-100,Type=u.art,Lane=u.lane,Boss=u.boss,Hp=e.hp/1000f,MaxHp=e.maxHp/1000f,Z=e.z/1000f});Spawned++;}
                else if(e.kind=="move"){enemy.Z=e.z/1000f;enemy.Moving=true;enemy.LastMoveTick=TraceTick;}
                else if(e.kind=="cast_start"){if(src!=null){src.CastStart=e.tick;src.CastRelease=e.release;src.CastEnd=e.end;if(e.skill.EndsWith(".ability",StringComparison.Ordinal))src.SkillCasts++;}else if(srcEnemy!=null){srcEnemy.CastStart=e.tick;srcEnemy.CastRelease=e.release;srcEnemy.CastEnd=e.end;}}
                else if(e.kind=="cancel"||e.kind=="cast_end"){if(src!=null)src.CastStart=-1;else if(srcEnemy!=null)srcEnemy.CastStart=-1;}
                else if(e.kind=="hit"){
                    // A hit of amount 0 on a hero is shown as a shielded strike.
                    if(hero!=null){hero.Hp=e.hp/1000f;hero.Shield=e.shield/1000f;hero.Absorbed+=e.absorbed/1000f;if(srcEnemy!=null){srcEnemy.Strikes++;StrikeCue(srcEnemy,hero,e.amount==0);}}
                    else if(enemy!=null){enemy.Hp=e.hp/1000f;enemy.Pulse=.2f;if(src!=null)src.DamageDealt+=e.amount/1000f;HitCue(enemy);}
                }
                else if(e.kind=="heal"){hero.Hp=e.hp/1000f;if(src!=null)src.Healing+=e.amount/1000f;}
                else if(e.kind=="shield"){hero.Shield=e.shield/1000f;}
                else if(e.kind=="shield_expired"){hero.Shield=0;}
                else if(e.kind=="slow"){enemy.SlowFactor=e.factor/10000f;enemy.SlowExpires=e.expires;enemy.SlowSeconds=(e.expires-TraceTick)*Step;}
                else if(e.kind=="slow_expired"){enemy.SlowFactor=1;enemy.SlowExpires=0;enemy.SlowSeconds=0;}
                else if(e.kind=="death"){if(hero!=null){hero.Hp=0;hero.CastStart=-1;}else if(enemy!=null){enemy.Hp=0;enemy.CastStart=-1;Defeated=e.defeated;}}
                else if(e.kind=="exit"){enemy.Hp=0;enemy.Pulse=0;Durability=e.durability;Leaks[e.lane]=e.leaks;}
                else if(e.kind=="battle_end"){Finished=true;Won=e.won;Durability=e.durability;Defeated=e.defeated;}
                // Heal and slow events flash the caster's skill pulse and aim it at the affected
                // unit, falling back to the caster's own position.
                if((e.kind=="heal"||e.kind=="slow")&&src!=null){src.SkillPulse=.6f;src.SkillTargetLane=hero?.Lane??enemy?.Lane??src.Lane;src.SkillTargetZ=hero?.Z??enemy?.Z??src.Z;}
                // Every event is queued here, not only skill events.
                _skillCues.Enqueue(e);
            }
        }
        /// <summary>
        /// Lane is Slot/2; even slots stand at Z 0 and odd slots behind at -2, so slot 3 is lane 1
        /// at Z -2. CastStart -1 means no cast is in progress.
        /// </summary>
        public sealed class Hero
        {
            public int Pet, Slot, Tier, SkillCasts, SkillTargetLane, CastRelease, CastEnd;
            public float Hp, MaxHp, Attack, Cooldown, HealCooldown, Pulse, TargetZ;
            public float SkillCooldown, SkillPulse, SkillTargetZ, Shield, ShieldSeconds;
            public float DamageDealt, Healing, Absorbed;
            public int Lane => Slot / 2;
            public float Z => Slot % 2 == 0 ? 0 : -2;
            public int CastStart=-1;
        }
        /// <summary>
        /// Enemies start at Z 11 and walk toward negative Z. A SlowFactor of 1 means full speed,
        /// and Alive is derived from Hp. LastMoveTick starts far back so a replayed enemy is not
        /// shown moving until its first move event.
        /// </summary>
        public sealed class Enemy
        {
            public int Index, Type, Lane, CastRelease, CastEnd, SlowExpires;
            public bool Boss;
            public float Hp, MaxHp, Cooldown, Pulse, SlowSeconds;
            public bool Moving;
            public int Strikes;
            public bool Alive => Hp > 0;
            public int CastStart=-1,LastMoveTick=-100;
            public float Z = 11, SlowFactor = 1;
        }
        /// <summary>
        /// When no attack position is given, AttackPosition falls back to Position.
        /// </summary>
        public readonly struct CombatCue
        {
            public readonly CueKind Kind;
            public readonly int Type;
            public readonly Vector3 Position;
            public readonly Vector3 Direction;
            public readonly Vector3 AttackPosition;
            public readonly bool Shield;
            public CombatCue(CueKind kind, int type, Vector3 position, Vector3 direction,
                bool shield = false, Vector3? attackPosition = null)
            { Kind = kind; Type = type; Position = position; Direction = direction; Shield = shield;
                AttackPosition = attackPosition ?? position; }
        }
        public enum CueKind { EnemyAttack, EnemyHit }
    }
}
