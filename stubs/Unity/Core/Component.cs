// Stand-in for the Unity engine: Component, Behaviour and MonoBehaviour (scripts, coroutines).
using System;
using System.Collections;

namespace UnityEngine
{
    /// <summary>A part attached to a GameObject.</summary>
    public class Component : Object
    {
        [NonSerialized] internal GameObject _gameObject;

        public GameObject gameObject => _gameObject;

        public Transform transform => _gameObject?.transform;

        public override string name { get => _gameObject != null ? _gameObject.name : base.name; set { if (_gameObject != null) _gameObject.name = value; } }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();

        public Component GetComponent(Type type) => _gameObject.GetComponent(type);

        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    /// <summary>A component that can be enabled; toggling a script calls OnEnable/OnDisable.</summary>
    public class Behaviour : Component
    {
        internal bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb) EngineLoop.Refresh(mb);
            }
        }

        public bool isActiveAndEnabled => _enabled && !_destroyed && _gameObject != null && _gameObject.activeInHierarchy && _gameObject.InScene;
    }

    /// <summary>Base of scripts: lifecycle messages found by name, coroutines.</summary>
    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool _awoken, _enabledCalled, _started;

        /// <summary>
        /// Only the IEnumerator overload exists here. Unity also starts a coroutine from a method
        /// name string and has StopCoroutine.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);

        public void StopAllCoroutines() => EngineLoop.StopCoroutines(this);
    }
}
