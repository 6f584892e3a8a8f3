// Stand-in for the Unity engine: Animator (parameters, current state and speed; no clips are sampled).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Int = 3, Trigger = 9 }

    /// <summary>A parameter the animator's controller declares.</summary>
    [Serializable]
    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }

    /// <summary>The state an animator layer is in.</summary>
    public struct AnimatorStateInfo
    {
        private readonly string _name;

        internal AnimatorStateInfo(string name, float normalizedTime)
        {
            _name = name;
            this.normalizedTime = normalizedTime;
        }

        public float normalizedTime { get; }

        public bool IsName(string name) => name == _name;
    }

    /// <summary>
    /// Keeps its controller's parameters, the state last played and its speed. Setting a parameter
    /// the controller does not declare does nothing, as in the engine.
    /// </summary>
    public class Animator : Behaviour
    {
        [SerializeField] private AnimatorControllerParameter[] _parameters = new AnimatorControllerParameter[0];
        [NonSerialized] private readonly Dictionary<string, int> _values = new Dictionary<string, int>();
        [NonSerialized] private string _state = "";
        [NonSerialized] private float _normalizedTime;

        /// <summary>The controller's parameters (settable in the stand-in so an asset can declare them).</summary>
        public AnimatorControllerParameter[] parameters
        {
            get => (AnimatorControllerParameter[])_parameters.Clone();
            set { _parameters = value ?? new AnimatorControllerParameter[0]; _values.Clear(); }
        }

        public bool applyRootMotion { get; set; }

        [field: NonSerialized] public float speed { get; set; } = 1f;

        public void SetInteger(string name, int value) => Set(name, value, AnimatorControllerParameterType.Int);

        public int GetInteger(string name) => Array.Exists(_parameters, p => p != null && p.name == name) && _values.TryGetValue(name, out var value) ? value : 0;

        public void SetTrigger(string name) => Set(name, 1, AnimatorControllerParameterType.Trigger);

        public void ResetTrigger(string name) => Set(name, 0, AnimatorControllerParameterType.Trigger);

        /// <summary>Enters the state at the normalized time.</summary>
        public void Play(string stateName, int layer, float normalizedTime)
        {
            _state = stateName;
            _normalizedTime = normalizedTime;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo(_state, _normalizedTime);

        /// <summary>Applies the pose of the current state; no clip lengths exist here, so time does not advance.</summary>
        public void Update(float deltaTime)
        {
        }

        /// <summary>Back to the default state with the parameters at their defaults.</summary>
        public void Rebind()
        {
            _values.Clear();
            _state = "";
            _normalizedTime = 0;
        }

        private void Set(string name, int value, AnimatorControllerParameterType type)
        {
            if (Array.Exists(_parameters, p => p != null && p.name == name && p.type == type)) _values[name] = value;
        }
    }
}
