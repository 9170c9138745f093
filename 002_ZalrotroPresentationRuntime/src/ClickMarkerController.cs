/*
 * Spawns short-lived square ground markers for clicks and fades each one out. ShowAt marks an
 * exact world point at sizeCells, and ShowAtCell marks a Cell's centre at walkSizeCells. Both go
 * through Spawn, which sets the height from the terrain and starts a fade coroutine on this
 * component. Each marker is parented under this transform and destroyed once lifetimeSeconds have
 * passed.
 */
using System.Collections;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    public sealed class ClickMarkerController : MonoBehaviour
    {
        private static readonly Color MarkerColor = new Color(1f, 1f, 1f, 0.85f);

        [Tooltip("Assigned by the editor scene-builder script. Used only to sample terrain height so the marker sits on the ground, not floating or sinking.")]
        public SimulationRunner? simulationRunner;

        [Tooltip("Height above the ground (world units = Cells) the marker sits at.")]
        public float heightAboveGround = 0.03f;

        [Tooltip("Side length (Cells) of the marker square.")]
        public float sizeCells = 0.45f;

        [Tooltip("Side length (Cells) of the walk marker, which sits on the destination Cell's centre.")]
        public float walkSizeCells = 0.9f;

        [Tooltip("How long the marker takes to fade out and disappear, in seconds.")]
        public float lifetimeSeconds = 0.35f;

        public void ShowAt(Vector3 worldPoint)
        {
            Spawn(worldPoint, GridWorldMapping.WorldToCell(worldPoint), sizeCells);
        }

        public SpriteRenderer ShowAtCell(Cell cell)
        {
            // The zero height is discarded in Spawn, which keeps only x and z and replaces y with
            // the terrain height.
            return Spawn(GridWorldMapping.CellCenterToWorld(cell, 0f), cell, walkSizeCells);
        }

        private SpriteRenderer Spawn(Vector3 worldPoint, Cell cell, float size)
        {
            // Height is sampled at the Cell containing the point, not at the exact point. Without
            // a runner, the marker sits at y = heightAboveGround.
            float groundY = simulationRunner != null ? simulationRunner.SampleTerrainHeight(cell) : 0f;
            var renderer = GroundFootprintMarker.Create("ClickMarker", transform, MarkerColor, GroundFootprintMarker.GetSharedDefaultMaterial());
            renderer.transform.position = new Vector3(worldPoint.x, groundY + heightAboveGround, worldPoint.z);
            renderer.transform.localScale = new Vector3(size, size, 1f);
            StartCoroutine(FadeAndDestroy(renderer));
            return renderer;
        }

        private IEnumerator FadeAndDestroy(SpriteRenderer renderer)
        {
            Color startColor = renderer.color;
            float elapsed = 0f;

            // The null check ends the loop early if the marker was already destroyed, for example
            // together with its parent.
            while (elapsed < lifetimeSeconds && renderer != null)
            {
                elapsed += Time.deltaTime;
                // Example: with a 0.85 start alpha, lifetimeSeconds 0.35 and 0.05 s frames, alpha
                // falls to about 0.73 after one frame. It reaches 0 on the seventh frame, after
                // which the loop exits and the marker is destroyed.
                float alpha = Mathf.Lerp(startColor.a, 0f, Mathf.Clamp01(elapsed / lifetimeSeconds));
                renderer.color = new Color(startColor.r, startColor.g, startColor.b, alpha);
                yield return null;
            }

            if (renderer != null)
            {
                Destroy(renderer.gameObject);
            }
        }
    }
}
