/*
 * Turns combat cues into pooled particle bursts, each with an optional sound from a shared set of
 * audio voices. Play maps a cue to one or two effect indices and calls Burst for each. Burst
 * reuses pool instances in turn and places them relative to this object. It may also take a voice
 * in turn and rebalance the volume of every playing voice. SetPlayback and ResetPlayback share
 * _paused and _speed, so bursts started later get the current speed and Play does nothing while
 * paused. Enabling or disabling the component resets playback and subscribes or unsubscribes from
 * audio preference changes.
 */
using UnityEngine;
using static HotUpdate.Gameplay.PrototypeBattle;

namespace HotUpdate.Gameplay
{
    /// <summary>Pooled particle bursts and voice-limited combat sounds for enemy encounters.</summary>
    public sealed class EnemyCombatPresentation : MonoBehaviour
    {
        /// <summary>
        /// One effect kind's pre-placed instances. The running counter next is not serialized, so
        /// it starts at zero and is used modulo the instance count.
        /// </summary>
        [System.Serializable]
        public sealed class EffectPool
        {
            public ParticleSystem[] instances;
            [System.NonSerialized] public int next;
        }

        /// <summary>
        /// Indexed by the effect kind that Play chooses. _clips uses the same index, so each kind
        /// has its own sound.
        /// </summary>
        [SerializeField] private EffectPool[] _effects;
        [SerializeField] private AudioClip[] _clips;
        [SerializeField] private AudioSource[] _voices;
        /// <summary>
        /// Total volume shared out among all voices playing at once.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float _mixBudget = 0.7f;
        [SerializeField, Range(0f, 1f)] private float _voiceVolume = 0.4f;
        /// <summary>
        /// Unscaled time at which each effect index last started a sound. The eight entries cover
        /// indices 0 to 7, the kinds Play can produce.
        /// </summary>
        private readonly float[] _lastSound = new float[8];
        /// <summary>
        /// Running counter that picks the next voice in turn.
        /// </summary>
        private int _voice;
        private float _speed = 1f;
        private bool _paused;

        /// <summary>Number of particle bursts played since the last reset.</summary>
        public int PlayedEffects { get; private set; }

        /// <summary>
        /// Counts only sounds that actually started. Bursts that were muted, throttled or played
        /// without sound are not counted.
        /// </summary>
        public int PlayedSounds { get; private set; }

        public int EffectCount => _effects?.Length ?? 0;

        public AudioClip Clip(int index)
        {
            return _clips[index];
        }

        public int VoiceCount => _voices?.Length ?? 0;

        /// <summary>
        /// Resetting on enable means a re-enabled component starts unpaused at speed 1 with zeroed
        /// counters.
        /// </summary>
        private void OnEnable()
        {
            PrototypeClientPrefs.AudioPreferencesChanged += ApplyAudio;
            ResetPlayback();
        }

        private void OnDisable()
        {
            PrototypeClientPrefs.AudioPreferencesChanged -= ApplyAudio;
            ResetPlayback();
        }

        private void ApplyAudio()
        {
            // Turning sound effects off cuts voices that are already playing. Turning them back on
            // does not restart anything.
            if (!PrototypeClientPrefs.Sfx)
            {
                foreach (var voice in _voices) voice.Stop();
            }
        }

        public void ResetPlayback()
        {
            if (_effects != null)
            {
                foreach (var pool in _effects)
                    foreach (var effect in pool.instances) effect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            if (_voices != null)
                foreach (var voice in _voices) voice.Stop();
            // Setting -100 puts every index far outside the 0.075 s throttle window, so the first
            // sound of each kind always plays.
            for (int i = 0; i < _lastSound.Length; i++) _lastSound[i] = -100;
            _paused = false;
            _speed = 1f;
            PlayedSounds = PlayedEffects = 0;
        }

        /// <summary>Keeps FX and voices locked to the battle clock, including slow motion.</summary>
        public void SetPlayback(bool paused, float speed)
        {
            // Returns at once when neither the pause state nor the speed changed, so calling this
            // every frame costs little.
            if (_paused == paused && Mathf.Approximately(_speed, speed)) return;
            bool respeed = !Mathf.Approximately(_speed, speed);
            _speed = speed;
            foreach (var pool in _effects) foreach (var effect in pool.instances)
            {
                // Simulation speed is set on each system separately, so every child system gets it
                // as well as the root.
                if (respeed) foreach (var part in effect.GetComponentsInChildren<ParticleSystem>())
                {
                    var main = part.main;
                    main.simulationSpeed = speed;
                }
                // Acts only on transitions. On resume, only effects still alive are played again,
                // so bursts that already finished do not restart.
                if (paused && !_paused) effect.Pause();
                else if (!paused && _paused && effect.IsAlive()) effect.Play();
            }
            if (paused != _paused) foreach (var voice in _voices) { if (paused) voice.Pause(); else voice.UnPause(); }
            // Assigned last because the branches above compare the new pause state with the old
            // one.
            _paused = paused;
        }

        public void Play(CombatCue cue, bool sound = true)
        {
            if (_paused || _effects == null) return;
            // An EnemyAttack uses its Type clamped to 0..4 and plays at the attacker. Any other cue plays 5
            // if Type is below 2, or 6 otherwise. An EnemyAttack also adds an impact at the target, facing
            // back toward the attacker: 7 if shielded, otherwise 5. So at least 8 pools are
            // required.
            int kind = cue.Kind == CueKind.EnemyAttack ? Mathf.Clamp(cue.Type, 0, 4)
                     : cue.Type >= 2 ? 6 : 5;
            // Example: an EnemyAttack with Type 9 bursts kind 4 at AttackPosition, and a shielded
            // one then bursts kind 7 at Position facing -Direction. A non-attack cue with Type 3
            // bursts only kind 6 at Position.
            Burst(kind, cue.Kind == CueKind.EnemyAttack ? cue.AttackPosition : cue.Position, cue.Direction, sound);
            if (cue.Kind == CueKind.EnemyAttack) Burst(cue.Shield ? 7 : 5, cue.Position, -cue.Direction, sound);
        }

        private void Burst(int index, Vector3 position, Vector3 direction, bool sound)
        {
            var pool = _effects[index];
            // With three instances, successive calls use 0, 1, 2, 0 and so on. An instance that is
            // still playing is cleared and reused.
            var particle = pool.instances[pool.next++ % pool.instances.Length];
            particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // Cue positions are local to this object and are converted to world space here.
            particle.transform.position = transform.TransformPoint(position);
            particle.transform.rotation = Quaternion.LookRotation(direction);
            foreach (var part in particle.GetComponentsInChildren<ParticleSystem>())
            {
                var main = part.main;
                // New bursts pick up the current battle speed so they match effects already
                // running.
                main.simulationSpeed = _speed;
            }
            particle.Play();
            PlayedEffects++;
            // The sound throttle uses unscaled time, so slow motion does not stretch the 75 ms
            // window. The burst itself still counts in PlayedEffects.
            if (!sound || !PrototypeClientPrefs.Sfx || Time.unscaledTime - _lastSound[index] < 0.075f) return;
            _lastSound[index] = Time.unscaledTime;
            // Takes voices in turn and stops the chosen one before giving it the new clip.
            var voice = _voices[_voice++ % _voices.Length];
            voice.Stop();
            voice.clip = _clips[index];
            voice.Play();
            PlayedSounds++;
            int audible = 0;
            foreach (var candidate in _voices) if (candidate.isPlaying) audible++;
            // Example: with _voiceVolume 0.4 and budget 0.7, one audible voice gets 0.4 and three
            // get 0.7 / 3 ≈ 0.233. Max keeps the divisor at least 1.
            float gain = Mathf.Min(_voiceVolume, _mixBudget / Mathf.Max(1, audible));
            foreach (var candidate in _voices) if (candidate.isPlaying) candidate.volume = gain;
        }
    }
}
