// Stand-in for the Unity engine: AudioSource, AudioClip, AudioListener (state only, nothing is heard).
using System;

namespace UnityEngine
{
    /// <summary>A named sound asset (a blank placeholder here).</summary>
    public class AudioClip : Object
    {
    }

    /// <summary>
    /// Keeps what the scripts set and read: isPlaying is true after Play until Stop or Pause (there
    /// is no clock, so a clip never ends by itself); playOnAwake plays on each enable. A script
    /// here so that playOnAwake sees OnEnable.
    /// </summary>
    public class AudioSource : MonoBehaviour
    {
        [SerializeField] private float _volume = 1f;
        [NonSerialized] private bool _playing, _paused;

        public AudioClip clip { get; set; }

        public bool loop { get; set; }

        public bool playOnAwake { get; set; } = true;

        public float volume { get => _volume; set => _volume = Mathf.Clamp01(value); }

        public float pitch { get; set; } = 1f;

        public bool isPlaying => _playing && !_paused;

        /// <summary>Stand-in only: the clip of the last PlayOneShot call.</summary>
        public AudioClip lastOneShot { get; private set; }

        /// <summary>Stand-in only: how many PlayOneShot calls played a clip.</summary>
        public int oneShotCount { get; private set; }

        private void OnEnable()
        {
            if (playOnAwake) Play();
        }

        private void OnDisable() => Stop();

        /// <summary>Plays the clip from its start; without a clip or while disabled nothing plays.</summary>
        public void Play()
        {
            _paused = false;
            _playing = clip != null && isActiveAndEnabled;
        }

        public void PlayOneShot(AudioClip clip)
        {
            if (clip == null || !isActiveAndEnabled) return;
            lastOneShot = clip;
            oneShotCount++;
        }

        public void Stop() => _playing = _paused = false;

        public void Pause()
        {
            if (_playing) _paused = true;
        }

        public void UnPause() => _paused = false;
    }

    /// <summary>The listener's static volume, which scales every sound.</summary>
    public static class AudioListener
    {
        private static float _volume = 1f;

        static AudioListener()
        {
            EngineLoop.Resetting += () => _volume = 1f;
        }

        public static float volume { get => _volume; set => _volume = Mathf.Clamp01(value); }
    }
}
