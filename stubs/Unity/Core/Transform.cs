// Stand-in for the Unity engine: Transform and RectTransform (hierarchy, local/world space, UI rectangles), Screen.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Position, rotation, scale and place in the hierarchy.</summary>
    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform _parent;
        [NonSerialized] internal readonly List<Transform> _children = new List<Transform>();
        internal Vector3 _localPosition;
        internal Quaternion _localRotation = Quaternion.identity;
        internal Vector3 _localScale = Vector3.one;

        /// <summary>The transform whose space this one's local values are in (null: world/screen).</summary>
        internal virtual Transform SpaceParent => _parent;

        /// <summary>
        /// This property is read-only in this stub, whereas Unity's Transform.parent also has a
        /// setter that reparents while keeping the world position.
        /// </summary>
        public Transform parent => _parent;

        public int childCount => _children.Count;

        public Transform GetChild(int index) => _children[index];

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == _parent) return;
            for (var p = parent; p != null; p = p._parent)
                if (p == this) throw new InvalidOperationException("A transform cannot be parented to itself or its child.");
            var pos = position;
            var rot = rotation;
            var scale = lossyScale;
            AttachTo(parent);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                SetWorldScale(scale);
            }
            EngineLoop.RefreshTree(gameObject);
        }

        /// <summary>Moves this transform to the end of the parent's children, no lifecycle calls.</summary>
        internal void AttachTo(Transform parent)
        {
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
        }

        /// <summary>Puts another transform in this one's place (AddComponent of RectTransform).</summary>
        internal void ReplaceWith(Transform t)
        {
            t._gameObject = _gameObject;
            t._localPosition = _localPosition;
            t._localRotation = _localRotation;
            t._localScale = _localScale;
            t._parent = _parent;
            if (_parent != null) _parent._children[_parent._children.IndexOf(this)] = t;
            foreach (var c in _children) c._parent = t;
            t._children.AddRange(_children);
            _children.Clear();
            _gameObject._components[0] = t;
            _destroyed = true;
        }

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var c in t._children)
                    if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            var list = _parent._children;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }

        public virtual Vector3 localPosition { get => _localPosition; set => _localPosition = value; }

        public Quaternion localRotation { get => _localRotation; set => _localRotation = value.normalized; }

        public Vector3 localScale { get => _localScale; set => _localScale = value; }

        /// <summary>
        /// This property is read-only in this stub, whereas Unity's localEulerAngles also has a
        /// setter that sets localRotation from the angles.
        /// </summary>
        public Vector3 localEulerAngles => _localRotation.eulerAngles;

        public Vector3 position
        {
            get => TransformPoint(Vector3.zero);
            set => localPosition = SpaceParent == null ? value : SpaceParent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => SpaceParent == null ? _localRotation : SpaceParent.rotation * _localRotation;
            set => _localRotation = (SpaceParent == null ? value : Quaternion.Inverse(SpaceParent.rotation) * value).normalized;
        }

        /// <summary>
        /// The per-axis scales are multiplied without any rotation between levels; Unity derives
        /// lossyScale from the world rotation-and-scale matrix, so the two differ under rotated,
        /// non-uniformly scaled parents.
        /// </summary>
        public Vector3 lossyScale => SpaceParent == null ? _localScale : Vector3.Scale(SpaceParent.lossyScale, _localScale);

        internal void SetWorldScale(Vector3 scale)
        {
            var p = SpaceParent == null ? Vector3.one : SpaceParent.lossyScale;
            _localScale = new Vector3(Div(scale.x, p.x), Div(scale.y, p.y), Div(scale.z, p.z));
        }

        private static float Div(float a, float b) => b == 0f ? a : a / b;

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = localPosition + _localRotation * Vector3.Scale(_localScale, p);
            return SpaceParent == null ? local : SpaceParent.TransformPoint(local);
        }

        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var inParent = SpaceParent == null ? p : SpaceParent.InverseTransformPoint(p);
            return Unscale(Quaternion.Inverse(_localRotation) * (inParent - localPosition));
        }

        public Vector3 TransformVector(Vector3 v)
        {
            var local = _localRotation * Vector3.Scale(_localScale, v);
            return SpaceParent == null ? local : SpaceParent.TransformVector(local);
        }

        public Vector3 InverseTransformVector(Vector3 v)
        {
            var inParent = SpaceParent == null ? v : SpaceParent.InverseTransformVector(v);
            return Unscale(Quaternion.Inverse(_localRotation) * inParent);
        }

        private Vector3 Unscale(Vector3 v) => new Vector3(Div(v.x, _localScale.x), Div(v.y, _localScale.y), Div(v.z, _localScale.z));

        public void LookAt(Vector3 worldPosition)
        {
            var dir = worldPosition - position;
            if (dir.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(dir, Vector3.up);
        }
    }

    /// <summary>A UI transform: a rectangle placed by anchors, pivot, anchoredPosition and sizeDelta in the parent's rectangle.
    /// A RectTransform without a RectTransform parent is a root canvas covering the screen (its world space is screen pixels).</summary>
    public sealed class RectTransform : Transform
    {
        private bool IsRoot => !(_parent is RectTransform);

        internal override Transform SpaceParent => IsRoot ? null : _parent;

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchoredPosition { get; set; }

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        /// <summary>The rectangle in local space (origin at the pivot).</summary>
        public Rect rect
        {
            get
            {
                var size = IsRoot ? new Vector2(Screen.width, Screen.height)
                    : Vector2.Scale(((RectTransform)_parent).rect.size, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                var p = IsRoot ? new Vector2(pivot.x * Screen.width, pivot.y * Screen.height) : AnchorReference() + anchoredPosition;
                return new Vector3(p.x, p.y, _localPosition.z);
            }
            set
            {
                if (!IsRoot) anchoredPosition = new Vector2(value.x, value.y) - AnchorReference();
                _localPosition.z = value.z;
            }
        }

        /// <summary>Where anchoredPosition is measured from, in the parent's local space.</summary>
        private Vector2 AnchorReference()
        {
            var pr = ((RectTransform)_parent).rect;
            return pr.min + Vector2.Scale(pr.size, anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot));
        }
    }

    /// <summary>Screen hit tests for RectTransforms (world space of root canvases is screen pixels; the only canvases are
    /// screen-space overlays, whose camera is null).</summary>
    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var local) && rect.rect.Contains(local);

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null) return false;
            // The camera argument is ignored, and the screen point is taken as a world position at
            // the rectangle's depth; with a non-null camera, Unity casts a ray through it onto the
            // rectangle's plane and can return false.
            var p = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            localPoint = new Vector2(p.x, p.y);
            return true;
        }
    }

    /// <summary>The screen size: 1920x1080.</summary>
    public static class Screen
    {
        /// <summary>
        /// The size here is fixed at 1920x1080, whereas Unity reports the current window or display
        /// resolution.
        /// </summary>
        public static int width => 1920;

        public static int height => 1080;
    }
}
