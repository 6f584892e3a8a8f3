// Stand-in for the Unity engine: ParticleSystem, LineRenderer, TextMesh (state only, nothing is drawn).
using System;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear }

    /// <summary>
    /// A particle effect that keeps its play state: alive after Play until stopped (paused counts as
    /// alive). No particles are simulated. The withChildren calls reach the child systems.
    /// </summary>
    public class ParticleSystem : Component
    {
        /// <summary>The main module: a view onto the system's settings (speed and color change nothing here).</summary>
        public struct MainModule
        {
            private readonly ParticleSystem _system;

            internal MainModule(ParticleSystem system) { _system = system; }

            public bool loop => _system.loop;

            public float simulationSpeed { set { } }

            public Color startColor { set { } }
        }

        [NonSerialized] private bool _playing, _paused;

        public MainModule main => new MainModule(this);

        /// <summary>Stand-in only: main.loop, settable by name for the asset loader.</summary>
        public bool loop { get; set; }

        public bool isPlaying => _playing && !_paused;

        public bool isPaused => _paused;

        public void Play(bool withChildren = true) => Each(withChildren, s => { s._playing = true; s._paused = false; });

        public void Pause(bool withChildren = true) => Each(withChildren, s => s._paused = s._playing);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => Each(withChildren, s => s._playing = s._paused = false);

        public bool IsAlive(bool withChildren = true)
        {
            if (!withChildren) return _playing;
            foreach (var s in GetComponentsInChildren<ParticleSystem>(true))
                if (s._playing) return true;
            return false;
        }

        public void Emit(int count) { }

        private void Each(bool withChildren, Action<ParticleSystem> action)
        {
            if (!withChildren) { action(this); return; }
            foreach (var s in GetComponentsInChildren<ParticleSystem>(true)) action(s);
        }
    }

    /// <summary>A line through a list of points (the points are not kept: nothing is drawn); it can be switched off.</summary>
    public class LineRenderer : Component
    {
        public bool enabled { get; set; } = true;

        public int positionCount { get; set; } = 2;

        public void SetPosition(int index, Vector3 position) { }
    }

    /// <summary>Text drawn in the world.</summary>
    public class TextMesh : Component
    {
        public string text { get; set; } = "";
    }
}
