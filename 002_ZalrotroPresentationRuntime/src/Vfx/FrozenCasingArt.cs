/*
 * Holds stateless helpers for the frozen casing. It picks an art source from the effective art
 * set, measures a sprite's mesh extent, and scales and offsets a sprite so it fills a box standing
 * on the origin. It also reads per-stage sprites with bounds checks and maps normalized time to a
 * shatter frame with size and alpha boosts taken from fixed tables.
 */
namespace Zalrotro.Presentation.Runtime.Vfx
{
    using System;
    using UnityEngine;

    public static class FrozenCasingArt
    {
        public enum Source
        {
            ArtSetResolved,
            StormGustCasing,
        }

        /// <summary>
        /// Only the Redrawn set selects StormGustCasing; every other art set selects
        /// ArtSetResolved.
        /// </summary>
        public static Source SourceFor(VfxArtSet effectiveSet)
            => effectiveSet == VfxArtSet.Redrawn
                ? Source.StormGustCasing
                : Source.ArtSetResolved;

        /// <summary>
        /// Resolves the selected art set again on each call, so the result follows the current
        /// selection.
        /// </summary>
        public static Source CurrentSource()
            => SourceFor(VfxArtSetService.ResolveEffectiveArtSet(VfxArtSetService.SelectedArtSet));

        /// <summary>
        /// Multiplied by the per-frame size entry. For example, frame 5 gives 1.8 × 1.9 = 3.42.
        /// </summary>
        public const float ShatterFrameBaseSizeBoost = 1.8f;

        /// <summary>
        /// Both tables are indexed by frame and have six entries. Any frame past the sixth uses a
        /// factor of 1.
        /// </summary>
        private static readonly float[] ShatterFrameSizeBoost =
            { 1.0f, 1.0f, 1.0f, 1.1f, 1.5f, 1.9f };
        private static readonly float[] ShatterFrameAlphaBoost =
            { 1.0f, 1.0f, 1.0f, 1.0f, 2.5f, 8.8f };

        public readonly struct ShatterFrame
        {
            public readonly int Index;
            public readonly float SizeBoost;
            public readonly float AlphaBoost;

            public ShatterFrame(int index, float sizeBoost, float alphaBoost)
            {
                Index = index;
                SizeBoost = sizeBoost;
                AlphaBoost = alphaBoost;
            }
        }

        /// <summary>
        /// Takes the min and max of the sprite's mesh vertices in local units. With no vertices it
        /// falls back to the sprite bounds, and for a null sprite it returns a unit rect centered
        /// on the origin.
        /// </summary>
        public static Rect OpaqueExtent(Sprite sprite)
        {
            if (sprite == null) return new Rect(-0.5f, -0.5f, 1f, 1f);
            Vector2[] verts = sprite.vertices;
            if (verts == null || verts.Length == 0)
            {
                Bounds b = sprite.bounds;
                return new Rect(b.min.x, b.min.y, b.size.x, b.size.y);
            }
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            foreach (Vector2 v in verts)
            {
                if (v.x < minX) minX = v.x;
                if (v.y < minY) minY = v.y;
                if (v.x > maxX) maxX = v.x;
                if (v.y > maxY) maxY = v.y;
            }
            return new Rect(minX, minY, maxX - minX, maxY - minY);
        }

        /// <summary>
        /// Scales the extent to the box and shifts it so its horizontal center sits at x = 0 and
        /// its bottom at y = 0. For example, with x from -0.3 to 0.1, y from -0.2 to 0.6 and a 1×2
        /// box, the scale is 2.5 on both axes and the position is (0.25, 0.5). An extent with zero
        /// or negative width or height is replaced by the unit rect.
        /// </summary>
        public static void FitToBox(Rect opaqueExtent, float widthCells, float heightCells,
            out Vector3 localScale, out Vector3 localPosition)
        {
            Rect e = opaqueExtent.width > 0f && opaqueExtent.height > 0f
                ? opaqueExtent
                : new Rect(-0.5f, -0.5f, 1f, 1f);
            float sx = widthCells / e.width;
            float sy = heightCells / e.height;
            localScale = new Vector3(sx, sy, 1f);
            localPosition = new Vector3(-e.center.x * sx, -e.yMin * sy, 0f);
        }

        /// <summary>
        /// Returns false with a null sprite when the array is null, the stage is out of range, or
        /// that slot is empty.
        /// </summary>
        public static bool TryStageSprite(Sprite[] stageSprites, int stage, out Sprite sprite)
        {
            if (stageSprites != null && stage >= 0 && stage < stageSprites.Length
                                     && stageSprites[stage] != null)
            {
                sprite = stageSprites[stage];
                return true;
            }
            sprite = null;
            return false;
        }

        /// <summary>
        /// Clamps t to 0..1 and takes floor(t × frameCount), clamped so that t = 1 maps to the last
        /// frame. For example, t = 0.7 with 6 frames gives index 4, size 1.8 × 1.5 = 2.7 and alpha
        /// 2.5. When frameCount ≤ 0 it returns index 0, the base size and alpha 1.
        /// </summary>
        public static ShatterFrame ShatterFrameFor(float t, int frameCount)
        {
            if (frameCount <= 0)
            {
                return new ShatterFrame(0, ShatterFrameBaseSizeBoost, 1f);
            }
            int index = Mathf.Clamp(Mathf.FloorToInt(Mathf.Clamp01(t) * frameCount),
                0, frameCount - 1);
            float sizeBoost = ShatterFrameBaseSizeBoost
                              * (index < ShatterFrameSizeBoost.Length
                                    ? ShatterFrameSizeBoost[index]
                                    : 1f);
            float alphaBoost = index < ShatterFrameAlphaBoost.Length
                ? ShatterFrameAlphaBoost[index]
                : 1f;
            return new ShatterFrame(index, sizeBoost, alphaBoost);
        }
    }
}
