using System.Collections.Generic;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Sprite resolution + cache for the water/fire runtime cast VFX. Sprites resolve
    /// through WaterFireArt.TryResolve; a whole-file sprite is cached per (file, pivot) and a
    /// 4x4 cell split per file.
    /// </summary>
    public static class WaterFireSprites
    {
        /// <summary>
        /// Keyed on the pivot components as well, so the same file at two pivots gives two sprites.
        /// </summary>
        private static readonly Dictionary<(string, float, float), Sprite> Single
            = new Dictionary<(string, float, float), Sprite>();

        // One 4x4 cell split per source file.
        private static readonly Dictionary<string, Sprite[]> CellSets = new Dictionary<string, Sprite[]>();

        private static readonly HashSet<string> Logged = new HashSet<string>();

        /// <summary>
        /// Resolve a flat zalrotro water/fire file at the requested pivot (centre by default),
        /// or null when absent. Cached per file and pivot.
        /// </summary>
        public static Sprite Get(string file, Vector2? pivot = null)
        {
            if (string.IsNullOrEmpty(file)) return null;
            Vector2 p = pivot ?? new Vector2(0.5f, 0.5f);
            var key = (file, p.x, p.y);
            // A cached entry that has become null is rebuilt rather than returned.
            if (Single.TryGetValue(key, out Sprite cached) && cached != null) return cached;
            Sprite src = Resolve(file);
            if (src == null) return null;
            var tex = src.texture;
            // pixelsPerUnit is the texture height, so the sprite is one unit tall at any
            // resolution.
            var sprite = Sprite.Create(tex,
                new Rect(0f, 0f, tex.width, tex.height),
                p, tex.height);
            sprite.name = "WaterFire_" + file;
            Single[key] = sprite;
            return sprite;
        }

        /// <summary>
        /// 4x4 cell split of a file, r*4+c cell order. Centre pivot per cell.
        /// Null when the file is absent.
        /// </summary>
        public static Sprite[] Cells(string file)
        {
            // The set is reused only when it is complete and its first sprite still exists;
            // otherwise all 16 are rebuilt.
            if (CellSets.TryGetValue(file, out Sprite[] cached) && cached != null
                && cached.Length == 16 && cached[0] != null)
                return cached;
            Sprite src = Resolve(file);
            if (src == null) return null;
            var tex = src.texture;
            // Integer division drops any leftover pixels on the right and top edges.
            int cw = tex.width / 4;
            int ch = tex.height / 4;
            var half = new Vector2(0.5f, 0.5f);
            var cells = new Sprite[16];
            for (int r = 0; r < 4; ++r)
            {
                for (int c = 0; c < 4; ++c)
                {
                    // Rect origin is bottom-left, so row 0 is the texture's bottom row;
                    // pixelsPerUnit cw makes each cell one unit wide.
                    cells[r * 4 + c] = Sprite.Create(tex,
                        new Rect(c * cw, r * ch, cw, ch), half, cw);
                    cells[r * 4 + c].name = string.Format("WaterFire_{0}_{1}_{2}", file, c, r);
                }
            }
            return CellSets[file] = cells;
        }

        /// <summary>
        /// Drops all cached sprites and the missing-file log memory.
        /// </summary>
        public static void Clear()
        {
            Single.Clear();
            CellSets.Clear();
            // Clearing Logged lets a still-missing file warn again after a Clear.
            Logged.Clear();
        }

        // Resolves the file; logs once per missing file so a missing asset is visible
        // without a warning on every cast.
        private static Sprite Resolve(string file)
        {
            bool ignored;
            Sprite found = WaterFireArt.TryResolve(file, out ignored);
            if (found == null)
            {
                if (Logged.Add(file))
                    Debug.LogWarning("WaterFireSprites: Redrawn art '" + file + "' missing; procedural fallback in use.");
                return null;
            }
            // per-texture sampling setup
            var tex = found.texture;
            if (tex != null)
            {
                // These settings change the shared texture asset, so every user of that texture is
                // affected.
                tex.filterMode = FilterMode.Trilinear;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.anisoLevel = 4;
            }
            return found;
        }
    }
}
