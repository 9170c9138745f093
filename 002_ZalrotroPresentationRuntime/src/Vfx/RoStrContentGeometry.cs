using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// The painted footprint of an RO-art STR flipbook, measured once per source and cached.
    /// </summary>
    public static class RoStrContentGeometry
    {
        /// <summary>Lower bound of the reported content fraction.</summary>
        private const float MinContentFraction = 0.12f;

        /// <summary>Pixels whose luminance is at or below this value count as empty.</summary>
        private const float LuminanceThreshold = 12f;

        /// <summary>
        /// Keyed by extraction folder plus first frame path; entries live until ClearCache, and the
        /// dictionary has no locking.
        /// </summary>
        private static readonly Dictionary<string, Geometry> Cache = new Dictionary<string, Geometry>();

        /// <summary>
        /// Measures (or returns the cached measurement of) the painted content of a flipbook.
        /// </summary>
        /// <param name="extractionFolder">Extraction root; null/empty yields the identity.</param>
        /// <param name="framePaths">The RO_ORIGINAL PNG frame paths, in playback order.</param>
        public static Geometry ForFlipbook(string extractionFolder, IReadOnlyList<string> framePaths)
        {
            // Any missing input gives Geometry.Identity without touching the cache.
            if (string.IsNullOrEmpty(extractionFolder) || framePaths == null || framePaths.Count == 0)
            {
                return Geometry.Identity;
            }

            // Only the first frame identifies the flipbook, so two lists that share a first path
            // share one cached result.
            var key = extractionFolder + "|" + framePaths[0];
            if (Cache.TryGetValue(key, out var hit))
            {
                return hit;
            }

            var computed = Compute(extractionFolder, framePaths);
            // Identity results are cached too, so a source that failed once is not reread until
            // ClearCache.
            Cache[key] = computed;
            return computed;
        }

        private static Geometry Compute(string extractionFolder, IReadOnlyList<string> framePaths)
        {
            var found = false;
            var minX = int.MaxValue;
            var minY = int.MaxValue;
            var maxX = int.MinValue;
            var maxY = int.MinValue;
            var canvasWidth = 0;
            var canvasHeight = 0;

            // The frame with the greatest luminance mass is reported as the peak frame.
            var peakFrameIndex = 0;
            // Starts below zero so the first measured frame always becomes the peak, even with a
            // tiny mass.
            var peakMass = -1d;

            for (var i = 0; i < framePaths.Count; i++)
            {
                // Missing, unreadable or undecodable frames are skipped and never count toward the
                // box or the peak index.
                var resolved = VfxArtSetService.Resolve(extractionFolder, framePaths[i], VfxArtSet.RoOriginal);
                if (!resolved.Found)
                {
                    continue;
                }

                Texture2D texture = null;
                try
                {
                    if (!VfxArtSetService.TryReadBytes(resolved, out var bytes))
                    {
                        continue;
                    }

                    // The 2x2 size is a placeholder; LoadImage replaces it with the decoded image
                    // size.
                    texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: false);
                    if (!ImageConversion.LoadImage(texture, bytes))
                    {
                        // Every texture made here is destroyed before the next frame, including on
                        // decode failure and exceptions.
                        UnityEngine.Object.DestroyImmediate(texture);
                        continue;
                    }
                }
                catch (Exception)
                {
                    if (texture != null)
                    {
                        UnityEngine.Object.DestroyImmediate(texture);
                    }
                    continue;
                }

                // Canvas size is taken from the last decoded frame, so frames are assumed to share
                // one canvas size.
                canvasWidth = texture.width;
                canvasHeight = texture.height;
                if (ReadBounds(texture, out var x0, out var y0, out var x1, out var y1, out var mass))
                {
                    found = true;
                    minX = Mathf.Min(minX, x0);
                    minY = Mathf.Min(minY, y0);
                    maxX = Mathf.Max(maxX, x1);
                    maxY = Mathf.Max(maxY, y1);
                    if (mass > peakMass)
                    {
                        peakMass = mass;
                        peakFrameIndex = i;
                    }
                }

                UnityEngine.Object.DestroyImmediate(texture);
            }

            // A flipbook whose pixels are all at or below the threshold is reported as the whole
            // centred canvas.
            if (!found || canvasWidth == 0 || canvasHeight == 0)
            {
                return Geometry.Identity;
            }

            // The content's longer side is measured against the canvas's longer side.
            var width = maxX - minX;
            // Box edges are exclusive (x1 = last x + 1), so the difference is the pixel span.
            var height = maxY - minY;
            // Example: a 60x40 box on a 200x100 canvas gives 60/200 = 0.3; a 10-pixel box gives
            // 0.05, raised to 0.12.
            var contentFraction = Mathf.Clamp(Mathf.Max(width, height) / (float)Mathf.Max(canvasWidth, canvasHeight), MinContentFraction, 1f);
            // Example: minX 70, maxX 130 on a 200-wide canvas gives a pivot x of 100/200 = 0.5.
            var pivotX = (minX + maxX) / 2.0f / canvasWidth;
            // Pivot y is measured from the bottom row, matching the bottom-up box.
            var pivotY = (minY + maxY) / 2.0f / canvasHeight;
            var pivot = new Vector2(pivotX, pivotY);

            return new Geometry(contentFraction, pivot, peakFrameIndex);
        }

        /// <summary>
        /// Luminance content box plus mass. Mass is taken over the same pixels that form the box, so
        /// pixels at or below the threshold contribute to neither.
        /// </summary>
        private static bool ReadBounds(Texture2D texture, out int x0, out int y0, out int x1, out int y1, out double luminanceMass)
        {
            // GetPixels32() returns rows bottom-up, so the box is in bottom-up coordinates.
            var pixels = texture.GetPixels32();
            var width = texture.width;
            var height = texture.height;

            // Starts inverted so the first bright pixel sets all four edges.
            x0 = width;
            y0 = height;
            x1 = 0;
            y1 = 0;
            var any = false;
            luminanceMass = 0;

            for (var y = 0; y < height; y++)
            {
                var row = y * width;
                for (var x = 0; x < width; x++)
                {
                    var p = pixels[row + x];
                    // Rec. 601 luma weights on 0-255 channels, so the 12 threshold is on that
                    // scale; alpha is ignored.
                    var luma = p.r * 0.299f + p.g * 0.587f + p.b * 0.114f;
                    if (luma <= LuminanceThreshold)
                    {
                        continue;
                    }
                    any = true;
                    luminanceMass += luma;
                    if (x < x0) x0 = x;
                    if (y < y0) y0 = y;
                    // Right and top edges are stored one past the last bright pixel.
                    if (x + 1 > x1) x1 = x + 1;
                    if (y + 1 > y1) y1 = y + 1;
                }
            }

            return any;
        }

        /// <summary>Drops all cached measurements.</summary>
        public static void ClearCache()
        {
            Cache.Clear();
        }

        /// <summary>
        /// The painted bounding box of an RO-art flipbook, as fractions of its canvas.
        /// </summary>
        public readonly struct Geometry
        {
            /// <summary>Fraction of the canvas the content spans on its longer axis
            /// (max(width, height) / max(canvas width, canvas height)), clamped to [0.12, 1].</summary>
            public readonly float ContentFraction;

            /// <summary>Centre of the union content box as a unit position inside the canvas.</summary>
            public readonly Vector2 Pivot;

            /// <summary>Zero-based frame whose painted mass is greatest.</summary>
            public readonly int PeakFrameIndex;

            public Geometry(float contentFraction, Vector2 pivot, int peakFrameIndex)
            {
                ContentFraction = contentFraction;
                Pivot = pivot;
                PeakFrameIndex = peakFrameIndex;
            }

            /// <summary>Whole canvas, centred; returned when nothing could be measured.</summary>
            public static readonly Geometry Identity = new Geometry(1f, new Vector2(0.5f, 0.5f), 0);
        }
    }
}
