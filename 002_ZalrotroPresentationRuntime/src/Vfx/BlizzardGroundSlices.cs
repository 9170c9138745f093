using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Source rectangles for slicing the blizzard ground texture into per-cell pieces.
    /// </summary>
    public static class BlizzardGroundSlices
    {
        /// <summary>
        /// Source rect (sprite-local pixels, bottom-left origin) for a ground slice "cell offset from the body centre".
        /// spriteWorldSizeCells is the world size, in cells, the texture spans. <paramref name="yStretch" /> is the
        /// view's depth compression: the slice height is the slice width divided by it. Returns Rect.zero when
        /// clipping leaves no positive-area slice (never negative or flipped).
        /// </summary>
        public static Rect RectFor(Vector2Int cellOffsetFromCentre, float spriteWorldSizeCells, int textureSizePx,
            float yStretch = 1f)
        {
            if (spriteWorldSizeCells <= 0f || textureSizePx <= 0) return Rect.zero;
            // Pixels per cell: a 512 px texture spanning 4 cells gives 128 px per cell.
            float w = textureSizePx / spriteWorldSizeCells;
            // A non-positive yStretch falls back to 1 rather than dividing by zero or flipping the
            // slice.
            float h = w / (yStretch > 0f ? yStretch : 1f);
            float mid = textureSizePx * 0.5f;
            // The slice is centred on its cell. Offset (0,0) covers mid ± w/2, so with 512 px and
            // 4 cells it spans 192–320.
            float x0 = mid + (cellOffsetFromCentre.x - 0.5f) * w;
            float y0 = mid + (cellOffsetFromCentre.y - 0.5f) * h;
            float x1 = x0 + w;
            float y1 = y0 + h;
            // Clip to the texture bounds; slices partly off the texture shrink instead of sampling
            // outside it.
            x0 = Mathf.Max(0f, x0);
            y0 = Mathf.Max(0f, y0);
            x1 = Mathf.Min(textureSizePx, x1);
            y1 = Mathf.Min(textureSizePx, y1);
            // Slices thinner than 0.01 px count as empty, so fully off-texture cells return
            // Rect.zero.
            if (x1 - x0 <= 0.01f ||
                y1 - y0 <= 0.01f)
                return Rect.zero;
            return new Rect(x0, y0, x1 - x0, y1 - y0);
        }
    }
}
