// Stand-in for the Unity engine: Animator (parameters, current state and speed; no clips are sampled).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    /// <summary>A parameter the animator's controller declares.</summary>
    [Serializable]
    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
        public int defaultInt;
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

        public bool IsName(string name) => name == _name || name == "Base Layer." + _name;
    }

    /// <summary>
    /// Keeps its controller's parameters, the state last played and its speed. Setting a parameter
    /// the controller does not declare does nothing, as in the engine.
    /// </summary>
    public class Animator : Behaviour
    {
        [SerializeField] private AnimatorControllerParameter[] _parameters = new AnimatorControllerParameter[0];
        [SerializeField] private bool _applyRootMotion;
        [NonSerialized] private readonly Dictionary<string, float> _values = new Dictionary<string, float>();
        [NonSerialized] private float _speed = 1f;
        [NonSerialized] private string _state = "";
        [NonSerialized] private float _normalizedTime;

        /// <summary>The controller's parameters (settable in the stand-in so an asset can declare them).</summary>
        public AnimatorControllerParameter[] parameters
        {
            get => (AnimatorControllerParameter[])_parameters.Clone();
            set { _parameters = value ?? new AnimatorControllerParameter[0]; _values.Clear(); }
        }

        public bool applyRootMotion { get => _applyRootMotion; set => _applyRootMotion = value; }

        public float speed { get => _speed; set => _speed = value; }

        public void SetInteger(string name, int value) => Set(name, value, AnimatorControllerParameterType.Int);

        public int GetInteger(string name) => (int)Get(name);

        public bool GetBool(string name) => Get(name) != 0;

        public void SetTrigger(string name) => Set(name, 1, AnimatorControllerParameterType.Trigger);

        public void ResetTrigger(string name) => Set(name, 0, AnimatorControllerParameterType.Trigger);

        /// <summary>Enters the state at the normalized time (negative infinity keeps the current time).</summary>
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            if (_state != stateName || !float.IsNegativeInfinity(normalizedTime)) _normalizedTime = float.IsNegativeInfinity(normalizedTime) ? 0 : normalizedTime;
            _state = stateName;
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

        private AnimatorControllerParameter Find(string name)
        {
            foreach (var p in _parameters)
                if (p != null && p.name == name) return p;
            return null;
        }

        private void Set(string name, float value, AnimatorControllerParameterType type)
        {
            var p = Find(name);
            if (p != null && p.type == type) _values[name] = value;
        }

        private float Get(string name)
        {
            var p = Find(name);
            if (p == null) return 0;
            if (_values.TryGetValue(name, out var value)) return value;
            return p.type == AnimatorControllerParameterType.Int ? p.defaultInt : 0;
        }
    }
}
