using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Screen ray → ground point.
    ///
    /// A physics raycast is tried first. When it misses and a sky-island field is
    /// attached, <see cref="TryPickGroundPoint(Ray, TerrainHeightField, out Vector3)"/>
    /// marches the ray against the sampled terrain height instead; without one it
    /// falls back to the y = 0 ground plane.
    /// </summary>
    public static class TerrainPicker
    {
        public const float MaxRayDistance = 500f;

        public static bool TryPickGroundPoint(Ray ray, out Vector3 worldPoint)
        {
            if (Physics.Raycast(ray, out RaycastHit hit, MaxRayDistance))
            {
                worldPoint = hit.point;
                return true;
            }

            return TryIntersectGroundPlane(ray, out worldPoint);
        }

        public static bool TryPickGroundPoint(Ray ray, TerrainHeightField field, out Vector3 worldPoint)
        {
            // Without sky islands the flat-grid picker is used, whose fallback is the y = 0 plane.
            if (field == null || field.SkyIslands == null)
                return TryPickGroundPoint(ray, out worldPoint);

            if (Physics.Raycast(ray, out RaycastHit hit, MaxRayDistance))
            {
                worldPoint = hit.point;
                return true;
            }

            // A physics miss over sky islands is resolved by marching the sampled terrain instead.
            return TryMarchToSurface(ray, field, out worldPoint);
        }

        /// <summary>
        /// March along the ray, probing <see cref="TerrainHeightField.SampleHeight(Vec2)"/>,
        /// and refine the first above-to-below crossing by bisection.
        /// </summary>
        public static bool TryMarchToSurface(Ray ray, TerrainHeightField field, out Vector3 worldPoint)
        {
            // Positive when the point on the ray is above the terrain, zero or negative at or
            // below it.
            float Gap(float t)
            {
                Vector3 p = ray.origin + ray.direction * t;
                return p.y - field.SampleHeight(new Vec2(p.x, p.z));
            }

            float prev = 0f;
            if (Gap(prev) <= 0f)
            {
                worldPoint = ray.origin; // Origin already at or below the surface.
                return true;
            }

            const float step = 0.25f;
            // A 0.25 step can skip terrain features thinner than the step; the ray is checked only
            // up to MaxRayDistance.
            for (float t = step; t <= MaxRayDistance; t += step)
            {
                if (Gap(t) > 0f)
                {
                    prev = t;
                    continue;
                }

                float lo = prev, hi = t;
                // Twenty halvings shrink the 0.25 bracket to about 2.4e-7 world units.
                for (int i = 0; i < 20; i++)
                {
                    float mid = 0.5f * (lo + hi);
                    if (Gap(mid) > 0f) lo = mid; else hi = mid;
                }

                // Hi is always at or below the surface, so the result never lies above the ground.
                worldPoint = ray.origin + ray.direction * hi;
                return true;
            }

            worldPoint = default;
            return false;
        }

        public static bool TryIntersectGroundPlane(Ray ray, out Vector3 worldPoint)
        {
            worldPoint = default;
            // A horizontal ray never reaches the plane.
            if (Mathf.Approximately(ray.direction.y, 0f)) return false;
            float t = -ray.origin.y / ray.direction.y;
            // A plane behind the origin counts as a miss.
            if (t < 0f) return false;
            worldPoint = ray.origin + ray.direction * t;
            return true;
        }
    }
}
