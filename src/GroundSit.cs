/*
 * Finds the ground height under a world XZ point by casting rays straight down against mesh
 * colliders, either under a given root or across the whole scene. The point and three nearby
 * offsets are tried first against colliders with "ground" in their own or an ancestor's name, then
 * against all colliders. The first offset that hits wins, and the fallback is returned when
 * nothing hits.
 */
using UnityEngine;

namespace HotUpdate
{
    public static class GroundSit
    {
        private const float RayStartY = 80f;
        private const float RayLength = 160f;

        public static float Height(Vector3 xz, Transform searchRoot = null, float fallback = 0f)
        {
            // Pushes transforms moved this frame to physics first, so the raycasts see current
            // positions.
            Physics.SyncTransforms();
            MeshCollider[] cols = Collect(searchRoot);
            Vector3[] samples = { Vector3.zero, new Vector3(0.35f, 0f, 0.35f), new Vector3(-0.35f, 0f, 0.35f), new Vector3(0.35f, 0f, -0.35f) };
            foreach (Vector3 offset in samples)
                if (TryHit(cols, xz + offset, true, out float hit)) return hit;
            foreach (Vector3 offset in samples)
                if (TryHit(cols, xz + offset, false, out float hit)) return hit;
            return fallback;
        }

        private static bool TryHit(MeshCollider[] cols, Vector3 xz, bool groundOnly, out float y)
        {
            // The ray starts at y=80 and is 160 long, so it covers surfaces from 80 down to -80.
            var ray = new Ray(new Vector3(xz.x, RayStartY, xz.z), Vector3.down);
            float best = float.MaxValue;
            y = 0f;
            bool found = false;
            foreach (var col in cols)
            {
                if (col == null || !col.enabled) continue;
                if (groundOnly && !IsGroundCollider(col)) continue;
                // Among several hits the smallest distance, meaning the highest surface, wins. y
                // stays 0 when found is false.
                if (col.Raycast(ray, out RaycastHit hit, RayLength) && hit.distance < best)
                {
                    best = hit.distance;
                    y = hit.point.y;
                    found = true;
                }
            }
            return found;
        }

        private static MeshCollider[] Collect(Transform searchRoot)
        {
            // GetComponentsInChildren without includeInactive skips inactive children.
            if (searchRoot != null) return searchRoot.GetComponentsInChildren<MeshCollider>();
            return Object.FindObjectsByType<MeshCollider>(FindObjectsSortMode.None);
        }

        private static bool IsGroundCollider(MeshCollider col)
        {
            // Walks from the collider up through every parent. A case-insensitive "ground"
            // anywhere in a name, such as "Playground_Floor", matches.
            for (Transform t = col.transform; t != null; t = t.parent)
                if (t.name.IndexOf("ground", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
    }
}
