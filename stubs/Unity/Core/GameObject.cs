// Stand-in for the Unity engine: GameObject (components, activity, tags, component lookups).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A node of the scene (or of an asset) holding components; the first component is its Transform.</summary>
    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> _components = new List<Component>();
        [NonSerialized] internal bool _activeSelf = true;
        [NonSerialized] internal bool _asset;

        public GameObject(string name) : this(name, false) { }

        internal GameObject(string name, bool rectTransform)
        {
            this.name = name;
            var t = rectTransform ? new RectTransform() : new Transform();
            t._gameObject = this;
            _components.Add(t);
            EngineLoop.Register(this);
        }

        public Transform transform => (Transform)_components[0];

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (var t = transform; t != null; t = t._parent)
                    if (!t._gameObject._activeSelf) return false;
                return true;
            }
        }

        /// <summary>True unless this object or an ancestor is an asset.</summary>
        internal bool InScene
        {
            get
            {
                for (var t = transform; t != null; t = t._parent)
                    if (t._gameObject._asset) return false;
                return true;
            }
        }

        /// <summary>
        /// Any string is stored. Unity rejects a tag that is not defined in its tag manager.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        /// <summary>
        /// Any int is kept. Unity only accepts layers 0 to 31 and reports an error otherwise.
        /// </summary>
        public int layer { get; set; }

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            EngineLoop.RefreshTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var c = AttachComponent(componentType);
            if (c is MonoBehaviour mb) EngineLoop.Refresh(mb);
            return c;
        }

        /// <summary>Adds a component without lifecycle calls.</summary>
        internal Component AttachComponent(Type type)
        {
            if (type == typeof(RectTransform) || type == typeof(Transform))
            {
                if (type == typeof(RectTransform) && !(transform is RectTransform)) transform.ReplaceWith(new RectTransform());
                return transform;
            }
            // RequireComponent and DisallowMultipleComponent are not honored here, so duplicates
            // are added and required components are not. Unity applies both attributes in
            // AddComponent.
            var c = (Component)Activator.CreateInstance(type, true);
            c._gameObject = this;
            _components.Add(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in _components)
                if (c is T t) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in _components)
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in _components)
                if (c is T t) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        /// <summary>Components of this object and its descendants, depth first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            if (includeInactive || activeInHierarchy) Collect(this, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            foreach (var c in go._components)
                if (c is T t) list.Add(t);
            foreach (var child in go.transform._children)
                if (includeInactive || child._gameObject._activeSelf) Collect(child._gameObject, includeInactive, list);
        }
    }
}
