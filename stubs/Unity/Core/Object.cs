// Stand-in for the Unity engine: UnityEngine.Object (fake null, Destroy, Instantiate, Find).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Sort order for FindObjectsByType.</summary>
    public enum FindObjectsSortMode { None }

    /// <summary>Base of every engine object; a destroyed object compares equal to null.</summary>
    public class Object
    {
        [NonSerialized] private string _name = "";
        [NonSerialized] internal bool _destroyed;
        [NonSerialized] internal bool _destroyPending;

        /// <summary>Object name (a component shares its GameObject's name).</summary>
        public virtual string name { get => _name; set => _name = value ?? ""; }

        public override string ToString() => _destroyed ? "null" : name + " (" + GetType().FullName + ")";

        public override bool Equals(object other) => other is Object o ? this == o : other == null && _destroyed;

        public override int GetHashCode() => base.GetHashCode();

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a._destroyed, bNull = b is null || b._destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>Destroys at the end of the frame (OnDisable, OnDestroy, then null).</summary>
        public static void Destroy(Object obj) => EngineLoop.ScheduleDestroy(obj);

        /// <summary>
        /// Does nothing in this stub, unlike Unity, where it keeps the target's root GameObject
        /// alive across scene loads by moving it into a separate scene.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, true);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Cloner.Clone(original, parent, worldPositionStays);

        /// <summary>Active scene objects of type T (components, or GameObjects).</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (var go in EngineLoop.SceneObjects())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (var c in go._components)
                    if (c is T t) found.Add(t);
            }
            return found.ToArray();
        }
    }

    /// <summary>Instantiate's deep copy of a GameObject hierarchy and its serialized fields.</summary>
    internal static class Cloner
    {
        private static readonly Dictionary<Type, FieldInfo[]> _fields = new Dictionary<Type, FieldInfo[]>();

        internal static Object Clone(Object original, Transform parent, bool worldStays)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, null);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var root = CopyNode(srcGo, map);
            root.name = srcGo.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component c) CopyFields(c, (Component)pair.Value, map);
            var t = root.transform;
            if (worldStays)
            {
                t.position = srcGo.transform.position;
                t.rotation = srcGo.transform.rotation;
                t.SetWorldScale(srcGo.transform.lossyScale);
            }
            if (parent != null) t.SetParent(parent, worldStays);
            else EngineLoop.RefreshTree(root);
            return original is GameObject ? root : (Object)map[original];
        }

        private static GameObject CopyNode(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name, src.transform is RectTransform);
            map[src] = go;
            go._activeSelf = src._activeSelf;
            go.tag = src.tag;
            go.layer = src.layer;
            foreach (var c in src._components)
            {
                var copy = c is Transform ? go.transform : go.AttachComponent(c.GetType());
                map[c] = copy;
            }
            foreach (var child in src.transform._children)
            {
                var cgo = CopyNode(child.gameObject, map);
                cgo.transform.AttachTo(go.transform);
            }
            return go;
        }

        /// <summary>Copies serialized fields: scripts' public/[SerializeField] fields, engine types' fields.</summary>
        internal static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            foreach (var f in Fields(src.GetType()))
            {
                var v = f.GetValue(src);
                if (TryCopy(v, f.FieldType, map, out var copy)) f.SetValue(dst, copy);
            }
        }

        /// <summary>Copies a value of a serializable declared type; false leaves the clone's own value.</summary>
        private static bool TryCopy(object v, Type type, Dictionary<object, object> map, out object copy)
        {
            copy = v;
            if (!IsSerializable(type)) return false;
            if (v == null || v is string || v.GetType().IsPrimitive || v.GetType().IsEnum) return true;
            if (v is Object o)
            {
                if (map != null && map.TryGetValue(o, out var mapped)) copy = mapped;
                return true;
            }
            var vt = v.GetType();
            if (vt.IsValueType && vt.Assembly == typeof(Object).Assembly) return true;
            if (v is Array arr)
            {
                var et = vt.GetElementType();
                var na = Array.CreateInstance(et, arr.Length);
                for (int i = 0; i < arr.Length; i++)
                    if (TryCopy(arr.GetValue(i), et, map, out var e)) na.SetValue(e, i);
                copy = na;
                return true;
            }
            if (v is IList list && JsonUtility.IsList(vt))
            {
                var et = vt.GetGenericArguments()[0];
                var nl = (IList)Activator.CreateInstance(vt);
                foreach (var item in list)
                    nl.Add(TryCopy(item, et, map, out var e) ? e : null);
                copy = nl;
                return true;
            }
            var inst = Activator.CreateInstance(vt, true);
            CopyFields(v, inst, map);
            copy = inst;
            return true;
        }

        /// <summary>Types the engine serializes: primitives, enums, strings, engine objects, [Serializable] types (not the runtime's own), arrays and lists of them.</summary>
        private static bool IsSerializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && IsSerializable(t.GetElementType());
            if (JsonUtility.IsList(t)) return IsSerializable(t.GetGenericArguments()[0]);
            return !t.IsAbstract && !t.IsInterface && !typeof(Delegate).IsAssignableFrom(t) && t.Assembly != typeof(object).Assembly && t.IsDefined(typeof(SerializableAttribute), false)
                && (t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null);
        }

        private static FieldInfo[] Fields(Type type)
        {
            lock (_fields)
            {
                if (_fields.TryGetValue(type, out var list)) return list;
                var result = new List<FieldInfo>();
                var engine = typeof(Object).Assembly;
                for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                {
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                        if (t.Assembly == engine || f.IsPublic || f.IsDefined(typeof(SerializeField), false)) result.Add(f);
                    }
                }
                return _fields[type] = result.ToArray();
            }
        }
    }
}
