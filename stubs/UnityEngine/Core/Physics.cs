// Stand-in for the Unity engine (it can't be had here): colliders and ray casts against them, holding only what the client calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
    }

    public class Collider : Component
    {
        bool m_enabled = true;
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        // Ray test in world space; the default tests the collider's world bounds.
        internal virtual bool RaycastWorld(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (!bounds.IntersectRay(ray, out float d) || d > maxDistance) return false;
            // The normal is always the reversed ray direction. Unity reports the surface normal at
            // the hit point.
            hit = new RaycastHit { point = ray.GetPoint(d), normal = -ray.direction, distance = d };
            return true;
        }

        // Local-space box test shared by box-shaped colliders.
        internal bool RaycastLocalBox(Ray ray, float maxDistance, Vector3 center, Vector3 size, out RaycastHit hit)
        {
            hit = default;
            var m = transform.localToWorldMatrix; var inv = m.inverse;
            var o = inv.MultiplyPoint3x4(ray.origin);
            var dir = inv.MultiplyVector(ray.direction);
            var local = new Ray(o, dir);
            var b = new Bounds(center, size);
            if (!b.IntersectRay(local, out float dl)) return false;
            var p = m.MultiplyPoint3x4(local.GetPoint(dl));
            float d = Vector3.Distance(ray.origin, p);
            if (d > maxDistance) return false;
            // As in the default RaycastWorld, the normal is the reversed ray direction rather than
            // the normal of the box face that was hit.
            hit = new RaycastHit { point = p, normal = -ray.direction, distance = d };
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds { get { var b = new Bounds(transform.TransformPoint(center), Vector3.zero); var e = size * 0.5f; for (int i = 0; i < 8; i++) b.Encapsulate(transform.TransformPoint(center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z))); return b; } }
        internal override bool RaycastWorld(Ray ray, float maxDistance, out RaycastHit hit) => RaycastLocalBox(ray, maxDistance, center, size, out hit);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        float WorldRadius { get { var s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); } }
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * (2f * WorldRadius));
        internal override bool RaycastWorld(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            var c = transform.TransformPoint(center); float r = WorldRadius;
            var oc = ray.origin - c; float b = Vector3.Dot(oc, ray.direction), q = oc.sqrMagnitude - r * r, disc = b * b - q;
            if (disc < 0f) return false;
            // When the origin lies inside the sphere, the nearer root is negative, so the exit
            // point is taken and a hit is reported. Unity's ray casts do not detect colliders that
            // contain the ray origin.
            float s = Mathf.Sqrt(disc), t = -b - s; if (t < 0f) t = -b + s;
            if (t < 0f || t > maxDistance) return false;
            var p = ray.GetPoint(t);
            hit = new RaycastHit { point = p, normal = (p - c).normalized, distance = t };
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        Vector3 Size { get { var s = new Vector3(radius * 2f, radius * 2f, radius * 2f); s[direction] = Mathf.Max(height, radius * 2f); return s; } }
        public override Bounds bounds { get { var b = new Bounds(transform.TransformPoint(center), Vector3.zero); var e = Size * 0.5f; for (int i = 0; i < 8; i++) b.Encapsulate(transform.TransformPoint(center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z))); return b; } }
        /// <summary>
        /// The capsule is tested as its enclosing box, so rays that pass just beside the rounded
        /// ends still hit. Unity tests the rounded shape.
        /// </summary>
        internal override bool RaycastWorld(Ray ray, float maxDistance, out RaycastHit hit) => RaycastLocalBox(ray, maxDistance, center, Size, out hit);
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public override Bounds bounds
        {
            get
            {
                var verts = sharedMesh != null ? sharedMesh.vertices : null;
                if (verts == null || verts.Length == 0) return new Bounds(transform.position, Vector3.zero);
                var b = new Bounds(transform.TransformPoint(verts[0]), Vector3.zero);
                foreach (var v in verts) b.Encapsulate(transform.TransformPoint(v));
                return b;
            }
        }
        internal override bool RaycastWorld(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (sharedMesh == null) return false;
            var verts = sharedMesh.vertices; var tris = sharedMesh.triangles;
            if (verts == null || tris == null) return false;
            var m = transform.localToWorldMatrix;
            var w = new Vector3[verts.Length];
            for (int i = 0; i < verts.Length; i++) w[i] = m.MultiplyPoint3x4(verts[i]);
            float best = float.PositiveInfinity; Vector3 bestN = default;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                var a = w[tris[i]]; var b = w[tris[i + 1]]; var c = w[tris[i + 2]];
                var e1 = b - a; var e2 = c - a; var pv = Vector3.Cross(ray.direction, e2); float det = Vector3.Dot(e1, pv);
                // Only the size of det is checked, so triangles facing either way are hit. Unity's
                // mesh ray casts skip back faces unless Physics.queriesHitBackfaces is set.
                if (Mathf.Abs(det) < 1e-9f) continue;
                float inv = 1f / det; var tv = ray.origin - a; float u = Vector3.Dot(tv, pv) * inv;
                if (u < 0f || u > 1f) continue;
                var qv = Vector3.Cross(tv, e1); float v = Vector3.Dot(ray.direction, qv) * inv;
                if (v < 0f || u + v > 1f) continue;
                float t = Vector3.Dot(e2, qv) * inv;
                if (t >= 0f && t < best) { best = t; bestN = Vector3.Cross(e1, e2).normalized; }
            }
            if (best > maxDistance) return false;
            hit = new RaycastHit { point = ray.GetPoint(best), normal = bestN, distance = best };
            return true;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public static bool queriesHitTriggers { get; set; } = true;

        static IEnumerable<RaycastHit> AllHits(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            foreach (var c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && (q == QueryTriggerInteraction.Ignore || q == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers)) continue;
                if (c.RaycastWorld(ray, maxDistance, out var hit)) yield return hit;
            }
        }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default; bool any = false;
            foreach (var h in AllHits(ray, maxDistance, layerMask, queryTriggerInteraction))
                if (!any || h.distance < hitInfo.distance) { hitInfo = h; any = true; }
            return any;
        }
    }
}
