/*
 * Turns a stream of combat events into particle effects, beam lines, sounds and animator poses for
 * a replayed battle. Play is called once per event with the current playback time and reacts by
 * event kind, starting pooled effects and voices. Render is called each frame to move charge,
 * shield and projectile effects with their units and to retire bursts whose time is up. Animate
 * poses one animator directly from tick times. Each effect instance is handed out as a Lease
 * stamped with a generation number, so a pooled instance that a later call reuses silently
 * invalidates older holders. ResetPlayback, which runs on enable and disable, and the battle_end
 * event both empty all tracking state, while SetPlayback applies pause and speed to every pooled
 * instance and voice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HotUpdate.Gameplay
{
    public sealed class BattleSkillPresentation : MonoBehaviour
    {
        /// <summary>
        /// Handle to one pooled particle system as of one Effect call. It counts as live only while
        /// its generation still matches the entry for that system in _generations.
        /// </summary>
        private sealed class Lease
        {
            public ParticleSystem ps;
            public int generation;
            public LineRenderer[] lines;
        }

        /// <summary>
        /// A projectile in flight. born and arrival are in seconds (ticks times
        /// PrototypeBattle.Step), and target is the unit whose current position Render steers
        /// toward.
        /// </summary>
        private sealed class Shot
        {
            public Lease lease;
            public int target;
            public Vector3 start;
            public float born, arrival;
        }

        /// <summary>
        /// Charge effect kept in _charges under its cast id. owner is the caster, used to follow
        /// its position and to look up its profile's charge sound.
        /// </summary>
        private sealed class Charge
        {
            public Lease lease;
            public int owner;
        }

        /// <summary>
        /// Round-robin set of reusable instances for one effect kind. next only grows and is taken
        /// modulo the instance count, so when every instance is busy the oldest play is recycled.
        /// </summary>
        [Serializable]
        public sealed class Pool
        {
            public ParticleSystem[] instances;
            [NonSerialized] public int next;
        }

        /// <summary>
        /// Per-pet indices into _effects and _clips, looked up by the event's source index. A
        /// negative sound index, chargeEffect or releaseEffect skips that part.
        /// </summary>
        [Serializable]
        public sealed class Profile
        {
            public int pet, chargeEffect, projectileEffect, hitEffect, abilityEffect, releaseEffect;
            public int chargeSound, launchSound, hitSound, abilitySound;
        }
        [SerializeField] private Pool[] _effects;
        public int EffectKinds { get { return _effects == null ? 0 : _effects.Length; } }
        public int ProfileCount { get { return _profiles == null ? 0 : _profiles.Length; } }
        [SerializeField] private AudioClip[] _clips;
        [SerializeField] private AudioSource[] _voices;
        [SerializeField] private float[] _petImpacts, _enemyImpacts;
        [SerializeField] private Profile[] _profiles;
        [SerializeField] private bool[] _groundEffects;
        [SerializeField] private float[] _effectLifetimes;
        public int PlayedSounds { get; private set; }
        public int PlayedEffects { get; private set; }
        public int ActiveShots { get { return _shots.Count; } }
        public int ActiveCharges { get { return _charges.Count; } }
        public int ActiveShields { get { return _shields.Count; } }
        public int ActiveBeams { get { return _flashes.Count; } }
        public int[] EffectPlays { get; private set; }
        public int[] SoundPlays { get; private set; }
        /// <summary>
        /// Current generation of each pooled system that has a live lease. Removing an entry makes
        /// every lease on that system stale.
        /// </summary>
        private readonly Dictionary<ParticleSystem, int> _generations = new Dictionary<ParticleSystem, int>();
        private readonly Dictionary<int, Charge> _charges = new Dictionary<int, Charge>();
        private readonly Dictionary<int, Lease> _shields = new Dictionary<int, Lease>();
        private readonly List<Shot> _shots = new List<Shot>();
        private readonly List<(Lease lease, float end)> _flashes = new List<(Lease, float)>();
        /// <summary>
        /// _castTargets keeps each cast's target from cast_start so that release can aim.
        /// _castSounds holds the (cast, clip) pairs already played.
        /// </summary>
        private readonly Dictionary<int, int> _castTargets = new Dictionary<int, int>();
        private readonly HashSet<(int, int)> _castSounds = new HashSet<(int, int)>();
        private int _generation, _voice;
        /// <summary>
        /// Cast id that started the sound on each voice, read by EndCharge so it cuts only that
        /// cast's charge clip.
        /// </summary>
        private int[] _voiceCasts;
        private bool _paused;
        private float _speed = 1;

        private void OnEnable() { PrototypeClientPrefs.AudioPreferencesChanged += AudioChanged; ResetPlayback(); }
        private void OnDisable() { PrototypeClientPrefs.AudioPreferencesChanged -= AudioChanged; ResetPlayback(); }
        private void AudioChanged()
        {
            // Turning sound effects off silences every voice at once. Turning them back on resumes
            // nothing; later Sound calls simply play again.
            if (!PrototypeClientPrefs.Sfx) foreach (var voice in _voices) voice.Stop();
        }

        public void ResetPlayback()
        {
            if (_effects != null)
                foreach (var pool in _effects) foreach (var ps in pool.instances) ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (_voices != null) foreach (var voice in _voices) voice.Stop();
            _charges.Clear(); _shields.Clear(); _shots.Clear(); _flashes.Clear(); _castTargets.Clear(); _castSounds.Clear();
            _generations.Clear();
            // Line renderers are separate components from the particle system, so they are
            // switched off explicitly.
            if (_effects != null)
                foreach (var pool in _effects) foreach (var ps in pool.instances)
                        foreach (var line in ps.GetComponentsInChildren<LineRenderer>()) line.enabled = false;
            // Counters are rebuilt to match the current array sizes.
            _voiceCasts = new int[_voices == null ? 0 : _voices.Length];
            EffectPlays = new int[_effects == null ? 0 : _effects.Length];
            SoundPlays = new int[_clips == null ? 0 : _clips.Length];
            _paused = false; _speed = 1; PlayedEffects = PlayedSounds = 0;
        }

        private bool Current(Lease lease)
        {
            return lease != null && _generations.TryGetValue(lease.ps, out var generation) && generation == lease.generation;
        }

        private void Stop(Lease lease)
        {
            // A stale lease is ignored, so it cannot stop an instance that a newer Effect call now
            // owns.
            if (!Current(lease)) return;
            lease.ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            foreach (var line in lease.lines) line.enabled = false;
            _generations.Remove(lease.ps);
        }

        private Lease Effect(int kind, Vector3 position, Color? color = null)
        {
            var pool = _effects[kind];
            // Example: with 3 instances and next at 4, instance 1 is chosen and next becomes 5.
            // Whatever instance 1 was playing is cleared at once.
            var ps = pool.instances[pool.next++ % pool.instances.Length];
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ps.transform.position = position; ps.transform.rotation = Quaternion.identity;
            var particles = ps.GetComponentsInChildren<ParticleSystem>();
            for (var i = 0; i < particles.Length; i++)
            {
                // Each sub-system starts at the current playback speed. A given color tints every
                // sub-system's start color.
                var main = particles[i].main; main.simulationSpeed = _speed;
                if (color.HasValue) main.startColor = color.Value;
            }
            // The incremented counter makes this lease the only current one for ps.
            var lease = new Lease { ps = ps, generation = ++_generation, lines = ps.GetComponentsInChildren<LineRenderer>() };
            foreach (var line in lease.lines) line.enabled = false;
            _generations[ps] = lease.generation;
            ps.Play(true);
            particles = ps.GetComponentsInChildren<ParticleSystem>();
            for (var i = 0; i < particles.Length; i++)
                if (particles[i].main.loop) particles[i].Emit(1);
            PlayedEffects++; EffectPlays[kind]++;
            return lease;
        }

        private void Sound(int id, int cast = 0)
        {
            // The sound is skipped for a negative id, while paused, or with sound effects off. For
            // a positive cast id a clip already played for that cast is skipped as well, because
            // the pair can be added only once.
            if (id < 0 || _paused || !PrototypeClientPrefs.Sfx || cast > 0 && !_castSounds.Add((cast, id))) return;
            // Voices are taken round-robin, cutting whatever the chosen voice was playing. Volume
            // is split so all voices together reach .3, for example .075 each with 4 voices.
            var index = _voice++ % _voices.Length; var voice = _voices[index]; voice.Stop(); voice.clip = _clips[id]; voice.pitch = 1;
            voice.volume = .3f / _voices.Length; _voiceCasts[index] = cast; voice.Play(); PlayedSounds++; SoundPlays[id]++;
        }

        private void EndCharge(int cast)
        {
            AudioClip clip = null;
            // If the cast has no charge, clip stays null and no voice is stopped.
            if (_charges.TryGetValue(cast, out var charge)) { Stop(charge.lease); _charges.Remove(cast); var sound = _profiles[charge.owner].chargeSound; if (sound >= 0) clip = _clips[sound]; }
            // Only this cast's voices still holding its owner's charge clip are cut. Its other
            // sounds play out.
            for (var i = 0; i < _voices.Length; i++) if (clip != null && _voiceCasts[i] == cast && _voices[i].clip == clip) _voices[i].Stop();
        }

        /// <summary>
        /// Maps an element number to a projectile tint. 0 and any unlisted number give white.
        /// </summary>
        private static Color Element(int element)
        {
            switch (element)
            {
                case 1: return new Color(1, .32f, .04f);
                case 2: return new Color(.4f, 1, .28f);
                case 3: return new Color(.8f, .7f, .4f);
                case 4: return new Color(1, .9f, .2f);
                case 5: return new Color(.3f, .85f, 1);
                default: return Color.white;
            }
        }

        private Lease Burst(int kind, Vector3 position, float time, Vector3? source = null)
        {
            // Ground effects are placed just above this object's height instead of at the unit's
            // height.
            if (_groundEffects[kind]) position.y = transform.position.y + .06f;
            var lease = Effect(kind, position);
            foreach (var beam in lease.lines)
            {
                var from = source ?? position;
                var to = position;
                var localFrom = lease.ps.transform.InverseTransformPoint(from);
                var direction = lease.ps.transform.InverseTransformVector(to - from);
                // Horizontal perpendicular for the zigzag. A near-vertical or zero-length beam
                // uses local right instead.
                var side = Vector3.Cross(direction.normalized, Vector3.up);
                if (side.sqrMagnitude < .1f) side = Vector3.right;
                for (var i = 0; i < beam.positionCount; i++)
                {
                    var t = i / (float)(beam.positionCount - 1);
                    // End points lie on the line and inner points alternate sides by .1. With 5
                    // points, t runs 0, .25, .5, .75, 1 and the offsets are 0, -.1, +.1, -.1, 0.
                    // Without a source, both ends sit at position.
                    beam.SetPosition(i, localFrom + direction * t + side * (i == 0 || i == beam.positionCount - 1 ? 0 : (i % 2 == 0 ? 1 : -1) * .1f));
                }
                beam.enabled = true;
            }
            // The burst lives until time plus its kind's lifetime, and Render then stops it.
            _flashes.Add((lease, time + _effectLifetimes[kind]));
            return lease;
        }

        public void Play(CombatEvent e, float time, Func<int, Vector3> point, PrototypeConfig config)
        {
            // An event whose tick lies .15 s or more behind the playback time is not fresh.
            // Charges, bursts and most sounds start only for fresh events. Shields and projectiles
            // are instead gated on whether they outlast the current time.
            var fresh = time - e.tick * PrototypeBattle.Step < .15f;
            // Only sources that index config.pets count as pets. Any other source gets no profile
            // and element 0.
            var pet = e.source >= 0 && e.source < config.pets.Length;
            var element = pet ? config.pets[e.source].element : 0;
            var profile = pet ? _profiles[e.source] : null;
            var ability = e.skill != null && e.skill.EndsWith(".ability", StringComparison.Ordinal);
            if (e.kind == "cast_start")
            {
                // Stored for every cast_start, so a later release can aim at the target.
                _castTargets[e.cast] = e.target;
                if (pet && profile.chargeEffect >= 0 && fresh)
                {
                    _charges[e.cast] = new Charge { owner = e.source, lease = Effect(profile.chargeEffect, point(e.source)) };
                    Sound(profile.chargeSound, e.cast);
                }
            }
            else if (e.kind == "release")
            {
                // The charge ends even for a stale release.
                EndCharge(e.cast);
                if (pet && fresh)
                {
                    Sound(profile.launchSound, e.cast);
                    if (ability && profile.releaseEffect >= 0)
                    {
                        var released = Burst(profile.releaseEffect, point(e.source), time);
                        if (_castTargets.TryGetValue(e.cast, out var target))
                        {
                            var direction = point(target) - point(e.source);
                            // The release effect faces the target. A near-zero offset keeps the
                            // identity rotation set by Effect.
                            if (direction.sqrMagnitude > .001f) released.ps.transform.rotation = Quaternion.LookRotation(direction);
                        }
                    }
                }
            }
            else if (e.kind == "cancel" || e.kind == "cast_end")
            {
                EndCharge(e.cast);
                _castTargets.Remove(e.cast);
            }
            else if (e.kind == "projectile" && pet && e.arrival * PrototypeBattle.Step > time)
            {
                // Starts only while arrival is still ahead of the playback time, tinted by the
                // caster's element.
                _shots.Add(new Shot { lease = Effect(profile.projectileEffect, point(e.source), Element(element)), target = e.target, start = point(e.source), born = e.tick * PrototypeBattle.Step, arrival = e.arrival * PrototypeBattle.Step });
            }
            else if (e.kind == "hit")
            {
                if (pet && fresh)
                {
                    Burst(profile.hitEffect, point(e.target), time, point(e.source));
                    Sound(profile.hitSound, e.cast);
                }
                // A hit that leaves no shield removes the target's shield effect, whoever the
                // attacker was.
                if (e.shield <= 0 && _shields.TryGetValue(e.target, out var gone)) { Stop(gone); _shields.Remove(e.target); }
            }
            else if (e.kind == "shield")
            {
                // The old shield is stopped first. If no new one starts, its stale entry stays,
                // but Render and Stop ignore it.
                if (_shields.TryGetValue(e.target, out var old)) Stop(old);
                if (pet && e.expires * PrototypeBattle.Step > time)
                {
                    _shields[e.target] = Effect(profile.abilityEffect, point(e.target));
                    if (fresh) Sound(profile.abilitySound, e.cast);
                }
            }
            else if ((e.kind == "heal" || e.kind == "slow") && pet && fresh)
            {
                Burst(profile.abilityEffect, point(e.target), time);
                Sound(profile.abilitySound, e.cast);
            }
            else if (e.kind == "shield_expired" || e.kind == "death" || e.kind == "exit")
            {
                if (_shields.TryGetValue(e.target, out var shield)) { Stop(shield); _shields.Remove(e.target); }
                // Keys are copied with ToArray because EndCharge removes entries from _charges
                // inside the loop.
                foreach (var cast in _charges.Where(x => x.Value.owner == e.target).Select(x => x.Key).ToArray()) EndCharge(cast);
            }
            else if (e.kind == "battle_end") ClearLeases();
        }

        private void ClearLeases()
        {
            // Clears the same state as ResetPlayback but keeps the counters, the pause flag and
            // the speed.
            foreach (var pool in _effects) foreach (var ps in pool.instances) ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            foreach (var voice in _voices) voice.Stop();
            foreach (var pool in _effects)
                foreach (var ps in pool.instances)
                    foreach (var line in ps.GetComponentsInChildren<LineRenderer>()) line.enabled = false;
            _charges.Clear(); _shields.Clear(); _shots.Clear(); _flashes.Clear(); _castTargets.Clear(); _castSounds.Clear(); _generations.Clear();
        }

        public void Render(float time, Func<int, Vector3> point, Func<int, bool> alive)
        {
            // The loop runs backwards so RemoveAt skips nothing. A flash is dropped when its time
            // is up or its instance was reused.
            for (var i = _flashes.Count - 1; i >= 0; i--) if (time >= _flashes[i].end || !Current(_flashes[i].lease)) { Stop(_flashes[i].lease); _flashes.RemoveAt(i); }
            foreach (var c in _charges.Values) if (Current(c.lease)) c.lease.ps.transform.position = point(c.owner);
            foreach (var s in _shields) if (Current(s.Value)) s.Value.ps.transform.position = point(s.Key);
            for (var i = _shots.Count - 1; i >= 0; i--)
            {
                var shot = _shots[i];
                // A shot ends at arrival, when its target is no longer alive, or when its instance
                // was reused.
                if (time >= shot.arrival || !alive(shot.target) || !Current(shot.lease)) { Stop(shot.lease); _shots.RemoveAt(i); continue; }
                var t = Mathf.InverseLerp(shot.born, shot.arrival, time);
                // The path runs from the fixed start to the target's current position, with a sine
                // hump one unit high at the midpoint. For example, t = .5 adds +1 on y.
                shot.lease.ps.transform.position = Vector3.Lerp(shot.start, point(shot.target), t) + Vector3.up * Mathf.Sin(t * Mathf.PI);
            }
        }

        public void SetPlayback(bool paused, float speed)
        {
            // With nothing changed, the walk over every pool is skipped.
            if (_paused == paused && _speed == speed) return;
            foreach (var pool in _effects)
                foreach (var ps in pool.instances)
                {
                    foreach (var particle in ps.GetComponentsInChildren<ParticleSystem>()) { var main = particle.main; main.simulationSpeed = speed; }
                    // Pausing and resuming act only on a change. On resume only systems still
                    // alive are played, so finished ones stay stopped.
                    if (paused && !_paused) ps.Pause(true);
                    else if (!paused && _paused && ps.IsAlive(true)) ps.Play(true);
                }
            if (paused != _paused) foreach (var voice in _voices) if (paused) voice.Pause(); else voice.UnPause();
            _paused = paused;
            _speed = speed;
        }

        public void Animate(Animator animator, bool pet, int art, float time, int start, int release, int end, bool moving)
        {
            if (animator == null || !animator.isActiveAndEnabled) return;
            // Animator speed is 0, so the pose comes only from Play at an explicit normalized time
            // followed by Update(0).
            animator.speed = 0; animator.ResetTrigger("Attack");
            // Converts seconds to ticks at 20 per second.
            var tick = time * 20;
            var impacts = pet ? _petImpacts : _enemyImpacts;
            // The attack pose applies only while a start is set, release follows start, and end
            // has not yet passed.
            if (start >= 0 && release > start && tick < end)
            {
                var impact = impacts[art];
                // Wind-up maps to 0..impact and follow-through maps to impact..1. Example with
                // start 10, release 20, end 40 and impact .4: tick 15 gives .2, and tick 30 gives
                // .7.
                var normalizedTime = tick < release
                    ? Mathf.InverseLerp(start, release, tick) * impact
                    : Mathf.Lerp(impact, 1, Mathf.InverseLerp(release, end, tick));
                // Clamped below 1 so the pose stays inside the clip.
                animator.Play("Attack", 0, Mathf.Clamp(normalizedTime, 0, .999f));
            }
            else
            {
                animator.SetInteger("Motion", moving ? 1 : 0);
                // Walk and idle repeat every 2 seconds of playback time.
                animator.Play(moving ? "Walk" : "Idle", 0, time / 2 % 1);
            }
            animator.Update(0);
        }
    }
}
