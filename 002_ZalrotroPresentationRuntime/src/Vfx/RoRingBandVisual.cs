/*
 * Spawn builds a textured cylinder band under a new root and returns an ActiveRing record that
 * carries its timing and scale range. The caller then passes that record to Tick each frame, which
 * advances its clock and rescales the ring. IsFinished reports when delay plus duration have run,
 * and Destroy removes the root. The record's fields are the only state shared between these calls.
 */
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    // A ring band: a cylindrical tube mesh in the given tint, scale-animated from a start
    // fraction to an end fraction over its duration after an optional delay. Built from the
    // shared cast cylinder mesh and material.
    public static class RoRingBandVisual
    {
        /// <summary>
        /// Mutable per-ring state: Spawn fills the timing and scale fields and leaves Elapsed at
        /// zero, and only Tick advances it.
        /// </summary>
        public sealed class ActiveRing
        {
            public GameObject Root;
            public Transform RingTransform;
            public float Elapsed;
            public float DelaySeconds;
            public float DurationSeconds;
            public float StartScaleFraction;
            public float EndScaleFraction;
        }

        public static ActiveRing Spawn(
            Transform parent,
            Vector3 centerPosition,
            string extractionFolder,
            string relativePath,
            float bottomRadiusCells,
            float topRadiusCells,
            float heightCells,
            Color tint,
            bool additive,
            float delaySeconds,
            float durationSeconds,
            float startScaleFraction = 0.25f,
            float endScaleFraction = 1.0f)
        {
            Sprite sprite = VfxStatusArt.TryResolveSprite(extractionFolder, relativePath, out var artMissing);
            // When the sprite can't be resolved, the band falls back to the white texture, and
            // artMissing swaps the tint for the marker colour.
            Texture texture = sprite != null ? sprite.texture : Texture2D.whiteTexture;
            Color tintColor = artMissing ? VfxStatusArt.NoArtMarkerColor : tint;

            var root = new GameObject($"RingBand_{extractionFolder}");
            if (parent != null) root.transform.SetParent(parent, false);

            // The root sits half the band's height below the given centre.
            float pivotDropCells = heightCells * 0.5f;
            // Set after parenting, this is a world-space position, so the drop applies in world
            // units whatever the parent's transform.
            root.transform.position = centerPosition - Vector3.up * pivotDropCells;

            var ring = new GameObject("Ring");
            ring.transform.SetParent(root.transform, false);
            var filter = ring.AddComponent<MeshFilter>();
            filter.sharedMesh = CastCylinderMesh.GetOrBuild(bottomRadiusCells, topRadiusCells, heightCells, tintColor);
            var meshRenderer = ring.AddComponent<MeshRenderer>();
            meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            meshRenderer.receiveShadows = false;
            meshRenderer.sharedMaterial = CastCylinderMaterial.GetForTexture(texture, additive);

            // Applying the start scale here means the ring shows its start size before the first
            // Tick, matching what Tick holds during the delay.
            ring.transform.localScale = Vector3.one * startScaleFraction;

            return new ActiveRing
            {
                Root = root,
                RingTransform = ring.transform,
                DelaySeconds = delaySeconds,
                DurationSeconds = durationSeconds,
                StartScaleFraction = startScaleFraction,
                EndScaleFraction = endScaleFraction,
            };
        }

        // The scale rides the duration clock after the delay; a zero duration jumps to the
        // end scale.
        public static void Tick(ActiveRing ring, float deltaTime)
        {
            ring.Elapsed += deltaTime;
            // Example: delay 0.2, duration 0.4, scales 0.25 to 1. At Elapsed 0.4, timeSinceDelay
            // is 0.2, progress is 0.5 and the scale is 0.625. Before the delay ends,
            // timeSinceDelay is negative and the start scale holds.
            float timeSinceDelay = ring.Elapsed - ring.DelaySeconds;
            float progress = ring.DurationSeconds > 0f
                ? Mathf.Clamp01(Mathf.Max(0f, timeSinceDelay) / ring.DurationSeconds)
                : 1f;
            float scaleFraction = timeSinceDelay < 0f
                ? ring.StartScaleFraction
                : Mathf.Lerp(ring.StartScaleFraction, ring.EndScaleFraction, progress);
            ring.RingTransform.localScale = Vector3.one * scaleFraction;
        }

        public static bool IsFinished(ActiveRing ring)
        {
            // With a zero duration this turns true as soon as the delay has elapsed.
            return ring.Elapsed >= ring.DelaySeconds + ring.DurationSeconds;
        }

        public static void Destroy(ActiveRing ring)
        {
            // Destroying the root takes the Ring child with it. The shared mesh and material
            // assets are left in place.
            if (ring.Root != null) Object.Destroy(ring.Root);
        }
    }
}
