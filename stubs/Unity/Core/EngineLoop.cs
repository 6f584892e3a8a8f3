// Stand-in for the Unity engine: the frame loop, lifecycle messages, coroutines, Time and yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Stand-in only: drives frames (Start, Update, coroutines, LateUpdate, destroys) and clears the scene.</summary>
    public static class EngineLoop
    {
        /// <summary>
        /// Only these seven messages are ever sent. Unity also calls others, such as FixedUpdate
        /// and OnApplicationQuit, which no script receives here.
        /// </summary>
        private enum Msg { Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy }

        private static readonly string[] _msgNames = Enum.GetNames(typeof(Msg));
        private static readonly Dictionary<Type, MethodInfo[]> _methods = new Dictionary<Type, MethodInfo[]>();
        private static readonly List<GameObject> _objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> _scripts = new List<MonoBehaviour>();
        private static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        private static readonly List<Object> _pendingDestroy = new List<Object>();

        /// <summary>Raised by ResetScene so engine parts can clear their static state.</summary>
        internal static event Action Resetting;

        /// <summary>Makes a GameObject that is not in the scene (an asset): no lifecycle, not found, kept by ResetScene.</summary>
        public static GameObject CreateAssetObject(string name, bool rectTransform)
        {
            var go = new GameObject(name, rectTransform);
            go._asset = true;
            return go;
        }

        /// <summary>Runs one frame.</summary>
        public static void RunFrame()
        {
            Time.Advance();
            foreach (var s in _scripts.ToArray())
                if (!s._started && s.isActiveAndEnabled)
                {
                    s._started = true;
                    var result = Call(s, Msg.Start);
                    if (result is IEnumerator e) StartCoroutine(s, e);
                }
            foreach (var s in _scripts.ToArray())
                if (s._started && s.isActiveAndEnabled) Call(s, Msg.Update);
            foreach (var co in _coroutines.ToArray())
                if (!co.Done && co.Ready()) Step(co);
            foreach (var s in _scripts.ToArray())
                if (s._started && s.isActiveAndEnabled) Call(s, Msg.LateUpdate);
            FlushDestroys();
        }

        /// <summary>Destroys every scene object at once, clears coroutines and resets engine state.</summary>
        public static void ResetScene()
        {
            for (int pass = 0; pass < 3; pass++)
            {
                foreach (var go in _objects.ToArray())
                    if (!go._destroyed && go.transform._parent == null && go.InScene) DestroyNow(go);
                FlushDestroys();
            }
            foreach (var co in _coroutines) co.Done = true;
            _coroutines.Clear();
            Time.timeScale = 1f;
            Resetting?.Invoke();
        }

        internal static void Register(GameObject go) => _objects.Add(go);

        internal static IEnumerable<GameObject> SceneObjects()
        {
            foreach (var go in _objects.ToArray())
                if (!go._destroyed && go.InScene) yield return go;
        }

        /// <summary>Brings a script in line with its object's state: Awake, OnEnable, OnDisable, coroutine stop.</summary>
        internal static void Refresh(MonoBehaviour mb)
        {
            if (IsOn(mb) && !mb._awoken)
            {
                mb._awoken = true;
                _scripts.Add(mb);
                Call(mb, Msg.Awake);
            }
            bool on = IsOn(mb);
            if (on && mb._enabled && !mb._enabledCalled)
            {
                mb._enabledCalled = true;
                Call(mb, Msg.OnEnable);
            }
            else if ((!on || !mb._enabled) && mb._enabledCalled)
            {
                mb._enabledCalled = false;
                Call(mb, Msg.OnDisable);
            }
            if (!on) StopCoroutines(mb);
        }

        /// <summary>Refreshes every script in a subtree, depth first.</summary>
        internal static void RefreshTree(GameObject root)
        {
            foreach (var go in Subtree(root))
                foreach (var c in go._components.ToArray())
                    if (c is MonoBehaviour mb && !mb._destroyed) Refresh(mb);
        }

        private static bool IsOn(MonoBehaviour mb) =>
            !mb._destroyed && !mb._destroyPending && mb._gameObject != null && !mb._gameObject._destroyPending
            && mb._gameObject.activeInHierarchy && mb._gameObject.InScene;

        private static List<GameObject> Subtree(GameObject root)
        {
            var list = new List<GameObject>();
            void Walk(GameObject g)
            {
                list.Add(g);
                foreach (var child in g.transform._children.ToArray()) Walk(child.gameObject);
            }
            Walk(root);
            return list;
        }

        private static object Call(MonoBehaviour mb, Msg msg)
        {
            var m = Methods(mb.GetType())[(int)msg];
            if (m == null) return null;
            try { return m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return null;
        }

        private static MethodInfo[] Methods(Type type)
        {
            if (_methods.TryGetValue(type, out var found)) return found;
            var result = new MethodInfo[_msgNames.Length];
            for (int i = 0; i < result.Length; i++)
                for (var t = type; t != null && t != typeof(MonoBehaviour) && result[i] == null; t = t.BaseType)
                    result[i] = t.GetMethod(_msgNames[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return _methods[type] = result;
        }

        internal static void ScheduleDestroy(Object obj)
        {
            if (obj is null || obj._destroyed || obj._destroyPending) return;
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            obj._destroyPending = true;
            _pendingDestroy.Add(obj);
        }

        private static void FlushDestroys()
        {
            while (_pendingDestroy.Count > 0)
            {
                var obj = _pendingDestroy[0];
                _pendingDestroy.RemoveAt(0);
                DestroyNow(obj);
            }
        }

        private static void DestroyNow(Object obj)
        {
            if (obj._destroyed) return;
            obj._destroyPending = true;
            if (obj is GameObject go)
            {
                var tree = Subtree(go);
                foreach (var g in tree) g._destroyPending = true;
                var scripts = new List<MonoBehaviour>();
                foreach (var g in tree)
                    foreach (var c in g._components)
                        if (c is MonoBehaviour mb) scripts.Add(mb);
                foreach (var mb in scripts) Refresh(mb);
                foreach (var mb in scripts)
                    if (mb._awoken && !mb._destroyed) Call(mb, Msg.OnDestroy);
                go.transform.AttachTo(null);
                foreach (var g in tree)
                {
                    foreach (var c in g._components) Kill(c);
                    g._destroyed = true;
                    _objects.Remove(g);
                }
            }
            else if (obj is Component comp)
            {
                if (comp is MonoBehaviour mb)
                {
                    Refresh(mb);
                    if (mb._awoken) Call(mb, Msg.OnDestroy);
                }
                comp._gameObject?._components.Remove(comp);
                Kill(comp);
            }
            else obj._destroyed = true;
        }

        private static void Kill(Component c)
        {
            c._destroyed = true;
            if (c is MonoBehaviour mb)
            {
                _scripts.Remove(mb);
                StopCoroutines(mb);
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (owner._gameObject == null || !owner._gameObject.activeInHierarchy || !owner._gameObject.InScene || owner._destroyed)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(owner, routine);
            _coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            for (int i = _coroutines.Count - 1; i >= 0; i--)
            {
                var co = _coroutines[i];
                if (co.Owner == owner)
                {
                    co.Done = true;
                    _coroutines.RemoveAt(i);
                }
            }
        }

        /// <summary>Runs a coroutine until it waits; nested enumerators run in place.</summary>
        private static void Step(Coroutine co)
        {
            while (!co.Done)
            {
                var top = co.Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish(co);
                    return;
                }
                if (co.Done) return;
                if (!moved)
                {
                    co.Stack.Pop();
                    if (co.Stack.Count == 0) Finish(co);
                    continue;
                }
                var current = top.Current;
                co.Wait = current;
                co.WaitFrame = Time.frameCount;
                switch (current)
                {
                    case WaitForSecondsRealtime r: co.Due = Time.realtimeSinceStartupAsDouble + r.Seconds; return;
                    case AsyncOperation op: if (op.isDone) continue; return;
                    case Coroutine other: if (other.Done) continue; return;
                    case IEnumerator nested: co.Stack.Push(nested); continue;
                    default: return;
                }
            }
        }

        private static void Finish(Coroutine co)
        {
            co.Done = true;
            _coroutines.Remove(co);
        }
    }

    /// <summary>A running coroutine; yielding it waits until it ends.</summary>
    public sealed class Coroutine
    {
        internal readonly MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal object Wait;
        internal int WaitFrame;
        internal double Due;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Stack.Push(routine);
        }

        internal bool Ready()
        {
            switch (Wait)
            {
                case WaitForSecondsRealtime _: return Time.realtimeSinceStartupAsDouble >= Due;
                case AsyncOperation op: return op.isDone;
                case Coroutine other: return other.Done;
                default: return Time.frameCount > WaitFrame;
            }
        }
    }

    /// <summary>An engine operation that finishes later; subclasses say when it is done.</summary>
    public abstract class AsyncOperation
    {
        /// <summary>
        /// This class is abstract here and has only isDone. Unity's AsyncOperation is a concrete
        /// engine class that also has progress, priority and a completed event.
        /// </summary>
        public abstract bool isDone { get; }
    }

    /// <summary>Waits the given real seconds.</summary>
    public sealed class WaitForSecondsRealtime
    {
        /// <summary>
        /// This is a plain field read directly by Step and Ready. Unity's WaitForSecondsRealtime is
        /// a CustomYieldInstruction with a settable waitTime.
        /// </summary>
        internal readonly float Seconds;

        public WaitForSecondsRealtime(float time) { Seconds = time; }
    }

    /// <summary>Frame time: wall clock since start and scaled game time.</summary>
    public static class Time
    {
        /// <summary>
        /// The clock starts when the Time class is first initialized, not at process start. So
        /// realtimeSinceStartup here can lag Unity's, which counts from application launch.
        /// </summary>
        private static readonly Stopwatch _clock = Stopwatch.StartNew();
        private static double _lastFrame = -1;
        private static float _timeScale = 1f;

        public static float realtimeSinceStartup => (float)_clock.Elapsed.TotalSeconds;

        public static double realtimeSinceStartupAsDouble => _clock.Elapsed.TotalSeconds;

        public static float unscaledTime { get; private set; }

        public static float unscaledDeltaTime { get; private set; }

        public static float time { get; private set; }

        public static float deltaTime { get; private set; }

        public static int frameCount { get; private set; }

        public static float timeScale
        {
            get => _timeScale;
            set => _timeScale = value < 0f ? throw new ArgumentException("Time.timeScale is out of range.") : value;
        }

        internal static void Advance()
        {
            double now = _clock.Elapsed.TotalSeconds;
            double delta = _lastFrame < 0 ? 1.0 / 30 : now - _lastFrame;
            _lastFrame = now;
            unscaledTime = (float)now;
            unscaledDeltaTime = (float)delta;
            // Each frame's delta is capped at 0.1 s before timeScale is applied. Unity caps
            // deltaTime with Time.maximumDeltaTime, which defaults to a third of a second and can
            // be changed.
            deltaTime = (float)(Math.Min(delta, 0.1) * _timeScale);
            time += deltaTime;
            frameCount++;
        }
    }
}
