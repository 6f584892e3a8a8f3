/*
 * Replays a recorded skill-slice trace, a JSON text asset, on scene views, pooled particle effects
 * and sounds. Restart parses and checks the document and resets each view from its initial
 * entries. Consume then applies every event whose tick time has been reached by the clock, and
 * Render turns the resulting view state into visibility, labels, animator poses and effect
 * positions. Advance, called from Update with unscaled time, moves the clock by speed-scaled
 * seconds, and SetPlayback pauses playback or switches between 1x and 2x. Effects are tracked by
 * generation-stamped leases, so a handle to a pooled system that has since been reused does
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace HotUpdate.Gameplay
{
    /// <summary>Played-mode player for the C++ isolated-skill trace.</summary>
    public sealed class SkillSlicePlayer : MonoBehaviour
    {
        /// <summary>
        /// Inspector references plus runtime state filled from the trace; start, release and end
        /// are tick numbers, and impact is the normalized Attack-clip point reached at release.
        /// </summary>
        [Serializable] public sealed class View {
            public int id; public Transform root; public Transform muzzle; public Animator animator; public TextMesh label;
            /// <summary>
            /// hp, maxHp and shield keep the trace's thousandths; Render divides by 1000 for
            /// display.
            /// </summary>
            [NonSerialized] public int hp, maxHp, shield, cast, start, release, end, lastMove;
            [NonSerialized] public bool casting, dead, moving;
            [NonSerialized] public float idleClock;
            [Range(0, 1)] public float impact = .5f;
        }
        /// <summary>
        /// next grows without bound and is taken modulo the instance count, so the oldest instance
        /// is reused first; each pool needs at least one instance.
        /// </summary>
        [Serializable] public sealed class Pool { public ParticleSystem[] instances; [NonSerialized] public int next; }
        /// <summary>
        /// generation marks which acquisition owns ps; once Effect hands the same system out again,
        /// older leases stop matching _generations and count as stale.
        /// </summary>
        private sealed class Lease { public ParticleSystem ps; public int generation; }
        /// <summary>
        /// born and arrival are clock seconds that Render interpolates between.
        /// </summary>
        private sealed class Shot { public Lease lease; public View target; public Vector3 start; public float born, arrival; }

        [SerializeField] private TextAsset _trace;
        [SerializeField] private View[] _views;
        [SerializeField] private Pool[] _effects; // charge, projectile, FireCat hit, RockBall hit, shield
        [SerializeField] private AudioClip[] _clips;
        [SerializeField] private AudioSource[] _voices;
        [SerializeField] private bool _autoPlay = true;
        [SerializeField] private EnemyCombatPresentation _enemyFeedback;
        [SerializeField] private TextMesh _status;
        /// <summary>
        /// _charges is keyed by cast id and _shields by entity id.
        /// </summary>
        private readonly Dictionary<int,Lease> _charges = new Dictionary<int,Lease>();
        private readonly Dictionary<int,Lease> _shields = new Dictionary<int,Lease>();
        /// <summary>
        /// Latest generation for each leased particle system; Stop removes an entry and Clear
        /// empties the map.
        /// </summary>
        private readonly Dictionary<ParticleSystem,int> _generations = new Dictionary<ParticleSystem,int>();
        private readonly List<Shot> _shots = new List<Shot>();
        private JArray _events;
        private JObject _document;
        private int _cursor, _generation, _voice;
        /// <summary>
        /// Cast that started each voice slot's current clip, 0 when the sound has no cast, so
        /// EndCharge can silence just that cast's charge sound.
        /// </summary>
        private int[] _voiceCasts;
        private float _clock, _speed = 1;
        private bool _paused, _loaded;

        public bool Finished { get; private set; }
        public int ConsumedEvents => _cursor;
        public int EventCount => _events?.Count ?? 0;
        public int PlayedSounds { get; private set; }
        public int ActiveShots => _shots.Count;
        public int ActiveCharges => _charges.Count;
        public int ActiveShields => _shields.Count;
        public float Clock => _clock;
        public View[] Views => _views;
        /// <summary>
        /// Reads the trace's own flag instead of deriving the result from view state.
        /// </summary>
        public bool Won => (bool)_document["won"];

        /// <summary>
        /// Checks each final entry against its view: hp and shield exactly, z within 0.0001 after
        /// converting thousandths (2500 must sit at 2.5), and dead equal to hp &lt;= 0 or exited.
        /// Returns false when no trace is parsed.
        /// </summary>
        public bool FinalStateMatches => _document != null && ((JArray)_document["final"]).All(t => {
            var v = Find((int)t["id"]);
            return v.hp == (int)t["hp"] && v.shield == (int)t["shield"] && Mathf.Abs(v.root.localPosition.z - (int)t["z"] / 1000f) < .0001f
                && v.dead == ((int)t["hp"] <= 0 || (bool?)t["exited"] == true);
        });

        /// <summary>
        /// Throws instead of returning null, so a trace naming an unconfigured entity fails during
        /// Restart or Consume.
        /// </summary>
        View Find(int id) => Array.Find(_views, v => v.id == id) ?? throw new InvalidOperationException("Missing trace entity " + id);
        private void OnEnable(){ PrototypeClientPrefs.AudioPreferencesChanged += AudioChanged; if(_autoPlay) Restart(); }
        /// <summary>
        /// Marking the trace unloaded stops Update from advancing until Restart runs again.
        /// </summary>
        private void OnDisable(){ PrototypeClientPrefs.AudioPreferencesChanged -= AudioChanged; Clear(); _loaded = false; }
        /// <summary>
        /// Only turning sound off takes effect at once; turning it back on does not resume stopped
        /// voices.
        /// </summary>
        private void AudioChanged(){ if(!PrototypeClientPrefs.Sfx) foreach(var v in _voices) v.Stop(); }

        public void Restart() {
            Clear();
            _document = JObject.Parse(_trace.text);
            // Accepts only schema 1 slice traces with 50 ms ticks; Render's 20 ticks per second
            // depends on this.
            if ((int)_document["schema"] != 1 || (string)_document["kind"] != "isolated_skill_slice" || (int)_document["tickMs"] != 50)
                throw new InvalidOperationException("Unsupported skill trace");
            _events = (JArray)_document["events"];
            int last = -1;
            for (int i = 0; i < _events.Count; i++) {
                // seq must equal the index and ticks must not decrease, because Consume stops at
                // the first event in the future.
                int t = (int)_events[i]["tick"]; if ((int)_events[i]["seq"] != i || t < last) throw new InvalidOperationException("Unordered trace");
                last = t;
            }
            foreach (var s in (JArray)_document["initial"]) {
                var v = Find((int)s["id"]);
                // lastMove of -100 puts the last move far in the past, so Render's two-tick walk
                // window starts closed.
                v.hp = (int)s["hp"]; v.maxHp = (int)s["maxHp"]; v.shield = (int)s["shield"]; v.cast = 0; v.lastMove = -100;
                v.casting = v.dead = v.moving = false; v.idleClock = 0; v.root.gameObject.SetActive(true);
                v.root.localPosition = new Vector3(PrototypeBattle.LaneX((int)s["lane"]), 0, (int)s["z"] / 1000f);
                // Animator speed 0 freezes its own clock; Render sets each pose with Play and a
                // normalized time, then calls Update(0).
                if (v.animator != null) { v.animator.enabled = true; v.animator.speed = 0; v.animator.Rebind(); v.animator.Update(0); }
            }
            // _voiceCasts is rebuilt to match the voice count, which Sound indexes with the same
            // slot.
            _cursor = 0; _clock = 0; _paused = false; _speed = 1; Finished = false; PlayedSounds = 0; _voiceCasts = new int[_voices.Length]; _loaded = true;
            _enemyFeedback?.ResetPlayback();
            // Consuming at clock 0 applies every tick-0 event, so the first rendered frame already
            // shows them.
            Consume(); Render();
        }

        private void Clear() {
            if (_effects != null) foreach (var p in _effects) foreach (var e in p.instances) if (e != null) e.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (_voices != null) foreach (var v in _voices) if (v != null) v.Stop();
            _charges.Clear(); _shots.Clear(); _shields.Clear(); _generations.Clear();
            _enemyFeedback?.ResetPlayback();
        }
        /// <summary>
        /// A lease is current only while its system still maps to its generation; a null lease
        /// never is.
        /// </summary>
        private bool Current(Lease lease) { return lease != null && _generations.TryGetValue(lease.ps, out var g) && g == lease.generation; }
        /// <summary>
        /// Does nothing for stale leases, so it never stops a recycled system that now serves
        /// another effect.
        /// </summary>
        private void Stop(Lease lease) { if (!Current(lease)) return; lease.ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); _generations.Remove(lease.ps); }

        /// <summary>
        /// Takes the next pool instance, stops and moves it, matches the playback speed, stamps a
        /// new generation and plays it. Hit effects discard the returned lease; it stays in
        /// _generations until the instance is reused or cleared.
        /// </summary>
        private Lease Effect(int kind, Vector3 position) {
            var pool = _effects[kind];
            var ps = pool.instances[pool.next++ % pool.instances.Length];
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ps.transform.position = position;
            foreach (var d in ps.GetComponentsInChildren<ParticleSystem>()) { var main = d.main; main.simulationSpeed = _speed; }
            var lease = new Lease { ps = ps, generation = ++_generation };
            _generations[ps] = lease.generation;
            ps.Play(true);
            // Each looping child system emits one particle at once, in addition to its normal
            // emission.
            foreach (var d in ps.GetComponentsInChildren<ParticleSystem>()) if (d.main.loop) d.Emit(1);
            return lease;
        }

        /// <summary>
        /// Skipped when sound is off or playback is paused. Slots are reused round-robin, and
        /// volume is split across voices, so 4 voices play at .175 each.
        /// </summary>
        private void Sound(int kind, int cast = 0) {
            if (!PrototypeClientPrefs.Sfx || _paused) return;
            int p = _voice++ % _voices.Length;
            var v = _voices[p]; v.Stop(); v.clip = _clips[kind]; v.pitch = 1; v.volume = .7f / _voices.Length;
            _voiceCasts[p] = cast; v.Play(); PlayedSounds++;
        }

        /// <summary>
        /// Stops the cast's charge effect and any voice still playing the charge clip (_clips[0])
        /// for that cast; other clips from the cast keep playing.
        /// </summary>
        private void EndCharge(int cast) {
            if (_charges.TryGetValue(cast, out var lease)) { Stop(lease); _charges.Remove(cast); }
            for (int i = 0; i < _voices.Length; i++)
                if (_voiceCasts[i] == cast && _voices[i].clip == _clips[0]) _voices[i].Stop();
        }

        public void SetPlayback(bool paused, float speed) {
            if (speed != 1 && speed != 2) throw new ArgumentOutOfRangeException(nameof(speed));
            if (_paused == paused && _speed == speed) return;
            foreach (var pool in _effects) foreach (var ps in pool.instances) {
                foreach (var d in ps.GetComponentsInChildren<ParticleSystem>()) { var main = d.main; main.simulationSpeed = speed; }
                // Pausing pauses every pool instance; resuming only restarts instances that are
                // still alive, so finished effects do not replay.
                if (paused && !_paused) ps.Pause(true); else if (!paused && _paused && ps.IsAlive(true)) ps.Play(true);
            }
            if (paused != _paused) foreach (var v in _voices) { if (paused) v.Pause(); else v.UnPause(); }
            _enemyFeedback?.SetPlayback(paused, speed);
            // Render runs even while paused, so the status text shows the new state.
            _paused = paused; _speed = speed; if (_loaded) Render();
        }

        /// <summary>
        /// Unscaled delta keeps playback independent of Time.timeScale.
        /// </summary>
        private void Update(){ if(_loaded) Advance(Time.unscaledDeltaTime); }

        public void Advance(float seconds) {
            if (seconds < 0 || float.IsNaN(seconds) || float.IsInfinity(seconds)) throw new ArgumentOutOfRangeException(nameof(seconds));
            if (!_loaded || _paused || Finished) return;
            // At 2x, a 0.05 s frame advances the clock 0.1 s, which is two 50 ms ticks.
            _clock += seconds * _speed;
            Consume();
            Render();
        }

        private void Consume() {
            // A small epsilon keeps events that fall on the current frame's
            // boundary from slipping to the next frame.
            while (_cursor < _events.Count && (int)_events[_cursor]["tick"] * PrototypeBattle.Step <= _clock + 1e-5f) {
                var e = (JObject)_events[_cursor++];
                var kind = (string)e["kind"]; _ = (string)e["skill"];
                // Events without a cast use 0.
                int cast = (int?)e["cast"] ?? 0;
                var source = e["source"] != null ? Find((int)e["source"]) : null;
                var target = e["target"] != null ? Find((int)e["target"]) : null;
                float sourceTime = (int)e["tick"] * PrototypeBattle.Step;
                // Events applied 0.15 s or more after their own time still update state but skip
                // one-shot effects and sounds. For example, an event at 1.00 s that is consumed at
                // clock 1.20 is not live.
                bool live = _clock - sourceTime < .15f;
                switch (kind) {
                    case "cast_start": source.cast = cast; source.start = (int)e["tick"]; source.release = (int)e["release"]; source.end = (int)e["end"]; source.casting = true;
                        // Only entity 1 gets the charge effect and charge sound.
                        if (source.id == 1 && live) { _charges[cast] = Effect(0, source.muzzle.position); Sound(0, cast); }
                        break;
                    case "release": EndCharge(cast); if (source.id == 1 && live) Sound(1); break;
                    // Clears casting only if the ending cast is still the source's current one, so
                    // ending an older cast never interrupts a newer one.
                    case "cancel": case "cast_end": EndCharge(cast); if (source.cast == cast) source.casting = false; break;
                    // moving and lastMove drive Render's two-tick walk window.
                    case "move": { var p = target.root.localPosition; p.z = (int)e["z"] / 1000f; target.root.localPosition = p; target.moving = true; target.lastMove = (int)e["tick"]; break; }
                    // A projectile whose arrival has already passed is skipped. born is the event
                    // time, so a late shot starts part way along its arc.
                    case "projectile": { float arrival = (int)e["arrival"] * PrototypeBattle.Step; if (arrival > _clock) {
                        var start = source.muzzle.position; _shots.Add(new Shot { lease = Effect(1, start), target = target, start = start, born = sourceTime, arrival = arrival }); } break; }
                    case "hit":
                        // The trace carries absolute hp and shield values, not deltas.
                        target.hp = (int)e["hp"]; target.shield = (int)e["shield"];
                        if (live) {
                            // Entity 1 uses the FireCat hit pool, entity 0 the RockBall pool, and
                            // any other source goes to enemy feedback with points converted to
                            // this transform's space plus whether the amount was zero.
                            if (source.id == 1) { Effect(2, target.muzzle.position); Sound(2); }
                            else if (source.id == 0) { Effect(3, target.muzzle.position); Sound(3); }
                            else _enemyFeedback?.Play(new PrototypeBattle.CombatCue(PrototypeBattle.CueKind.EnemyAttack, 0,
                                    transform.InverseTransformPoint(target.muzzle.position), Vector3.back, (int)e["amount"] == 0,
                                    transform.InverseTransformPoint(source.muzzle.position)), true);
                        }
                        // Drops the shield visual once a hit brings the shield to zero.
                        if (target.shield <= 0 && _shields.TryGetValue(target.id, out var hit)) { Stop(hit); _shields.Remove(target.id); }
                        break;
                    case "shield": {
                        target.shield = (int)e["shield"];
                        if (_shields.TryGetValue(target.id, out var old)) Stop(old);
                        // A new visual appears only if the shield outlives the clock. Otherwise
                        // the stopped old lease stays in the map, and Render skips it as not
                        // current.
                        if ((int)e["expires"] * PrototypeBattle.Step > _clock) { _shields[target.id] = Effect(4, target.muzzle.position); if (live) Sound(4); }
                        break;
                    }
                    case "shield_expired": target.shield = 0; if (_shields.TryGetValue(target.id, out var ends)) { Stop(ends); _shields.Remove(target.id); } break;
                    case "death": case "exit":
                        // Ends whatever cast the target had running, including its charge effect
                        // and charge sound.
                        target.dead = true; if (kind == "death") target.hp = 0; target.casting = false; EndCharge(target.cast);
                        if (_shields.TryGetValue(target.id, out var close)) { Stop(close); _shields.Remove(target.id); }
                        break;
                    // Finished makes later Advance calls return early, and Clear drops all effects
                    // and sounds.
                    case "battle_end": Finished = true; Clear(); break;
                }
            }
        }

        private void Render() {
            foreach (var v in _views) {
                v.root.gameObject.SetActive(!v.dead);
                // Values are shown per thousand and rounded up, so hp 2300 of 5000 reads "3/5".
                if (v.label != null) v.label.text = (v.id == 0 ? "RockBall" : v.id == 1 ? "FireCat" : "Hornlet") + "  "
                    + Mathf.CeilToInt(v.hp/1000f) + "/" + Mathf.CeilToInt(v.maxHp/1000f) + (v.shield > 0 ? "  Shield " + Mathf.CeilToInt(v.shield/1000f) : "");
                if (v.animator == null || v.dead) continue;
                // 20 ticks per second matches the 50 ms tick enforced in Restart.
                float tick = _clock * 20, n;
                if (v.casting && tick < v.end) {
                    // start→release maps to 0..impact, and release→end maps to impact..1. With
                    // impact .5, start 10, release 14 and end 20, tick 12 gives .25 and tick 17
                    // gives .75. The result is clamped to 0..0.999.
                    n = tick < v.release ? Mathf.InverseLerp(v.start, v.release, tick) * v.impact : Mathf.Lerp(v.impact, 1, Mathf.InverseLerp(v.release, v.end, tick));
                    v.animator.Play("Attack", 0, Mathf.Clamp(n, 0, .999f));
                } else {
                    // Walking is shown only for ids 100 and up within two ticks of the last move;
                    // Idle and Walk loop once every 2 clock seconds.
                    bool walk = v.id >= 100 && v.moving && tick - v.lastMove < 2;
                    v.animator.SetInteger("Motion", walk ? 1 : 0);
                    v.animator.Play(walk ? "Walk" : "Idle", 0, _clock/2 % 1);
                }
                v.animator.Update(0);
            }
            // Each charge follows the muzzle of the view whose current cast matches its key.
            foreach (var pair in _charges) if (Current(pair.Value)) {
                var owner = _views.FirstOrDefault(x => x.cast == pair.Key); if (owner != null) pair.Value.ps.transform.position = owner.muzzle.position;
            }
            foreach (var pair in _shields) if (Current(pair.Value)) pair.Value.ps.transform.position = Find(pair.Key).muzzle.position;
            // Iterates backwards so RemoveAt does not skip entries.
            for (int i = _shots.Count - 1; i >= 0; i--) {
                var s = _shots[i];
                // A shot ends at arrival, when its target dies, or when its pooled system has been
                // reused.
                if (_clock >= s.arrival || s.target.dead || !Current(s.lease)) { Stop(s.lease); _shots.RemoveAt(i); continue; }
                float n = Mathf.InverseLerp(s.born, s.arrival, _clock);
                // Tracks the target's current muzzle and adds an arc that peaks one unit up at the
                // midpoint.
                s.lease.ps.transform.position = Vector3.Lerp(s.start, s.target.muzzle.position, n) + Vector3.up * Mathf.Sin(n*Mathf.PI);
            }
            if (_status != null) _status.text = "Skill slice  " + (_paused ? "Paused" : Finished ? (Won ? "Victory" : "Finished") : _speed + "x") + "  "
                + _clock.ToString("F2") + "s\nC++ trace / " + _cursor + " events";
        }
    }
}
