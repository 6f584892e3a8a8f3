// Stand-in for the Unity engine: cameras, lights, materials, shaders, textures, meshes and mesh colliders (state only, plus ray tests).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>How a camera clears its target.</summary>
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    /// <summary>Kind of light.</summary>
    public enum LightType { Directional = 1, Point = 2 }

    /// <summary>Render texture pixel format.</summary>
    public enum RenderTextureFormat { ARGB32 }

    /// <summary>A camera: keeps its settings and projects points (nothing is drawn).</summary>
    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public bool orthographic;
        public float orthographicSize = 5f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public float depth;
        public int cullingMask = -1;
        public bool allowHDR = true;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture;

        /// <summary>The first enabled camera tagged MainCamera on an active scene object.</summary>
        public static Camera main
        {
            get
            {
                foreach (var go in EngineLoop.SceneObjects())
                    if (go.tag == "MainCamera" && go.activeInHierarchy)
                        foreach (var c in go._components)
                            if (c is Camera cam && cam.enabled) return cam;
                return null;
            }
        }

        /// <summary>Viewport point (0..1 across the view, z = distance in front of the camera).</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var t = transform;
            var v = Quaternion.Inverse(t.rotation) * (position - t.position);
            float aspect = targetTexture != null ? (float)targetTexture.width / targetTexture.height : (float)Screen.width / Screen.height;
            // Half the view height at distance 1 (perspective) or in world units (orthographic).
            float h = orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float scale = orthographic ? 1f : (Math.Abs(v.z) < 1e-6f ? 1e-6f : v.z);
            return new Vector3(0.5f + v.x / scale / (2f * h * aspect), 0.5f + v.y / scale / (2f * h), v.z);
        }
    }

    /// <summary>A light: keeps its settings.</summary>
    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float intensity = 1f;
        public int cullingMask = -1;
    }

    /// <summary>A named shader.</summary>
    public sealed class Shader : Object
    {
        private Shader() { }

        public bool isSupported => true;

        /// <summary>The shader of that name.</summary>
        public static Shader Find(string name) => string.IsNullOrEmpty(name) ? null : new Shader { name = name };
    }

    /// <summary>A material: a shader and named colors.</summary>
    public sealed class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }

        public Shader shader { get; }

        public Color GetColor(string name) => _colors.TryGetValue(name, out var c) ? c : new Color(0f, 0f, 0f, 0f);

        public void SetColor(string name, Color value) => _colors[name] = value;
    }

    /// <summary>A texture a camera renders into: a size.</summary>
    public sealed class RenderTexture : Object
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; }

        public int height { get; }

        public bool Create() => true;

        public void Release() { }
    }

    /// <summary>Triangle mesh: vertices and triangle indices.</summary>
    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];

        public int[] triangles { get; set; } = new int[0];
    }

    /// <summary>A collider shaped by a mesh; rays hit its triangles (both faces) in world space.</summary>
    public sealed class MeshCollider : Component
    {
        public bool enabled { get; set; } = true;

        public Mesh sharedMesh { get; set; }

        /// <summary>Nearest hit of the ray within maxDistance.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            var mesh = sharedMesh;
            if (mesh == null || !enabled) return false;
            var verts = mesh.vertices;
            var tris = mesh.triangles;
            var world = new Vector3[verts.Length];
            for (int i = 0; i < verts.Length; i++) world[i] = transform.TransformPoint(verts[i]);
            float best = maxDistance;
            bool found = false;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = world[tris[i]], b = world[tris[i + 1]], c = world[tris[i + 2]];
                if (HitTriangle(ray, a, b, c, out float t) && t <= best)
                {
                    best = t;
                    found = true;
                    hitInfo = new RaycastHit(ray.GetPoint(t), t);
                }
            }
            return found;
        }

        /// <summary>Möller–Trumbore ray/triangle test.</summary>
        private static bool HitTriangle(Ray ray, Vector3 a, Vector3 b, Vector3 c, out float t)
        {
            t = 0f;
            Vector3 e1 = b - a, e2 = c - a, p = Vector3.Cross(ray.direction, e2);
            float det = Vector3.Dot(e1, p);
            if (Math.Abs(det) < 1e-8f) return false;
            float inv = 1f / det;
            Vector3 s = ray.origin - a;
            float u = Vector3.Dot(s, p) * inv;
            if (u < 0f || u > 1f) return false;
            Vector3 q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(ray.direction, q) * inv;
            if (v < 0f || u + v > 1f) return false;
            t = Vector3.Dot(e2, q) * inv;
            return t >= 0f;
        }
    }

    /// <summary>Where a ray hit a collider.</summary>
    public struct RaycastHit
    {
        internal RaycastHit(Vector3 point, float distance)
        {
            this.point = point;
            this.distance = distance;
        }

        public Vector3 point { get; }

        public float distance { get; }
    }

    /// <summary>Physics scene calls (transforms are always in sync here).</summary>
    public static class Physics
    {
        public static void SyncTransforms() { }
    }
}
