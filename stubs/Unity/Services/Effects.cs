// Stand-in for the Unity engine: ParticleSystem, Renderer, LineRenderer, TextMesh (state only, nothing is drawn).
using System;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    /// <summary>
    /// A particle effect that keeps its play state: alive after Play until stopped (paused counts as
    /// alive); Emit and Clear count particles. The withChildren calls reach the child systems.
    /// </summary>
    public class ParticleSystem : Component
    {
        /// <summary>The main module: a view onto the system's settings.</summary>
        public struct MainModule
        {
            private readonly ParticleSystem _system;

            internal MainModule(ParticleSystem system) { _system = system; }

            public bool loop { get => _system._loop; set => _system._loop = value; }

            public float simulationSpeed { get => _system._simulationSpeed; set => _system._simulationSpeed = value; }

            public Color startColor { get => _system._startColor; set => _system._startColor = value; }
        }

        [SerializeField] private bool _loop;
        [SerializeField] private float _simulationSpeed = 1f;
        [SerializeField] private Color _startColor = Color.white;
        [NonSerialized] private bool _playing, _paused;
        [NonSerialized] private int _particleCount;

        public MainModule main => new MainModule(this);

        /// <summary>Stand-in only: main.loop, settable by name for the asset loader.</summary>
        public bool loop { get => _loop; set => _loop = value; }

        public bool isPlaying => _playing && !_paused;

        public bool isPaused => _paused;

        public int particleCount => _particleCount;

        public void Play() => Play(true);

        public void Play(bool withChildren) => Each(withChildren, s => { s._playing = true; s._paused = false; });

        public void Pause() => Pause(true);

        public void Pause(bool withChildren) => Each(withChildren, s => s._paused = s._playing);

        public void Stop() => Stop(true);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) =>
            Each(withChildren, s =>
            {
                s._playing = s._paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s._particleCount = 0;
            });

        public void Clear() => Clear(true);

        public void Clear(bool withChildren) => Each(withChildren, s => s._particleCount = 0);

        public bool IsAlive() => IsAlive(true);

        public bool IsAlive(bool withChildren)
        {
            if (!withChildren) return _playing;
            foreach (var s in GetComponentsInChildren<ParticleSystem>(true))
                if (s._playing) return true;
            return false;
        }

        public void Emit(int count) => _particleCount += Math.Max(0, count);

        private void Each(bool withChildren, Action<ParticleSystem> action)
        {
            if (!withChildren || gameObject == null) { action(this); return; }
            foreach (var s in GetComponentsInChildren<ParticleSystem>(true)) action(s);
        }
    }

    /// <summary>Base of the drawn components; it can be switched off.</summary>
    public class Renderer : Component
    {
        [SerializeField] private bool _enabled = true;

        public bool enabled { get => _enabled; set => _enabled = value; }
    }

    /// <summary>A line through a list of points.</summary>
    public class LineRenderer : Renderer
    {
        [SerializeField] private Vector3[] _positions = new Vector3[2];

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;

        public Vector3 GetPosition(int index) => _positions[index];
    }

    /// <summary>Text drawn in the world.</summary>
    public class TextMesh : Component
    {
        [SerializeField] private string _text = "";

        public string text { get => _text; set => _text = value; }
    }
}
