// Stand-in for the Unity engine: AudioSource, AudioClip, AudioListener (state only, nothing is heard).
using System;

namespace UnityEngine
{
    /// <summary>A named sound asset (a blank placeholder here).</summary>
    public class AudioClip : Object
    {
    }

    /// <summary>Base of the audio components; a script base here so that playOnAwake sees OnEnable.</summary>
    public abstract class AudioBehaviour : MonoBehaviour
    {
    }

    /// <summary>
    /// Keeps what the scripts set and read: isPlaying is true after Play until Stop or Pause (there
    /// is no clock, so a clip never ends by itself); playOnAwake plays on each enable.
    /// </summary>
    public class AudioSource : AudioBehaviour
    {
        [SerializeField] private AudioClip _clip;
        [SerializeField] private bool _loop;
        [SerializeField] private bool _playOnAwake = true;
        [SerializeField] private float _volume = 1f;
        [SerializeField] private float _pitch = 1f;
        [NonSerialized] private bool _playing, _paused;

        public AudioClip clip { get => _clip; set => _clip = value; }

        public bool loop { get => _loop; set => _loop = value; }

        public bool playOnAwake { get => _playOnAwake; set => _playOnAwake = value; }

        public float volume { get => _volume; set => _volume = Mathf.Clamp01(value); }

        public float pitch { get => _pitch; set => _pitch = value; }

        public bool isPlaying => _playing && !_paused;

        /// <summary>Stand-in only: the clip of the last PlayOneShot call.</summary>
        public AudioClip lastOneShot { get; private set; }

        /// <summary>Stand-in only: how many PlayOneShot calls played a clip.</summary>
        public int oneShotCount { get; private set; }

        private void OnEnable()
        {
            if (_playOnAwake) Play();
        }

        private void OnDisable() => Stop();

        /// <summary>Plays the clip from its start; without a clip or while disabled nothing plays.</summary>
        public void Play()
        {
            _paused = false;
            _playing = _clip != null && isActiveAndEnabled;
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

    /// <summary>The listener; its static volume scales every sound.</summary>
    public class AudioListener : Behaviour
    {
        private static float _volume = 1f;

        static AudioListener()
        {
            EngineLoop.Resetting += () => _volume = 1f;
        }

        public static float volume { get => _volume; set => _volume = Mathf.Clamp01(value); }
    }
}
