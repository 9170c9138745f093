using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Render-side half of the VFX art swap: resolves an effect file in the active art set to a decoded,
    /// compressed texture and wraps it in a sprite, with one overlay material per blend kind.
    /// </summary>
    public static class VfxStatusArt
    {
        private static readonly Dictionary<(string, float, float), Sprite> Cache = new Dictionary<(string, float, float), Sprite>();
        private static readonly Dictionary<string, Texture2D> TextureCache = new Dictionary<string, Texture2D>();
        private static readonly Vector2 DefaultPivot = new Vector2(0.5f, 0.5f);

        public static readonly Color NoArtMarkerColor = new Color(0.95f, 0f, 0.85f, 0.85f);

        /// <summary>
        /// Two overlay shaders + materials, one per blend kind: the additive one for
        /// <see cref="ArtBlendKind.Additive"/>, the alpha one for everything else. Each material is built once
        /// and reused; a missing shader throws.
        /// </summary>
        public static Material GetOverlayMaterial(VfxStatusArt.ArtBlendKind kind)
        {
            if (kind == VfxStatusArt.ArtBlendKind.Additive)
            {
                if (_additiveMaterial != null)
                {
                    return _additiveMaterial;
                }

                // Found by shader name. A shader only referenced by name may be stripped from a
                // build unless it is included some other way.
                Shader additiveShader = Shader.Find("Zalrotro/IceCasingOverlayAdditive");
                if (additiveShader == null)
                {
                    throw new InvalidOperationException("VfxStatusArt: Shaders/IceCasingOverlayAdditive.shader not found.");
                }

                // The material is built once and shared by every caller, so a property set on it
                // by one caller is seen by all.
                _additiveMaterial = new Material(additiveShader) { name = "Zalrotro_OnUnitOverlayAdditive" };
                return _additiveMaterial;
            }

            if (_alphaMaterial != null)
            {
                return _alphaMaterial;
            }

            Shader alphaShader = Shader.Find("Zalrotro/IceCasingOverlay");
            if (alphaShader == null)
            {
                throw new InvalidOperationException("VfxStatusArt: Shaders/IceCasingOverlay.shader not found.");
            }

            _alphaMaterial = new Material(alphaShader) { name = "Zalrotro_OnUnitOverlayAlpha" };
            return _alphaMaterial;
        }

        public static Sprite TryResolveSprite(string extractionFolder, string relativeFilePath, out bool isNoArtMarker)
        {
            return TryResolveSprite(extractionFolder, relativeFilePath, DefaultPivot, out isNoArtMarker);
        }

        /// <summary>
        /// Resolves against the player's selected art set.
        /// </summary>
        public static Sprite TryResolveSprite(string extractionFolder, string relativeFilePath, Vector2 pivot, out bool isNoArtMarker)
        {
            return TryResolveSprite(
                extractionFolder,
                relativeFilePath,
                VfxArtSetService.SelectedArtSet,
                pivot,
                out isNoArtMarker);
        }

        /// <summary>
        /// Loads the effect file from the given art set (see <see cref="VfxArtSetService"/>) and wraps it in a
        /// sprite. <paramref name="pivot"/> is the normalized pivot; callers anchoring art to a point must pass
        /// the pivot that matches that anchor. Returns null when the file is missing (with
        /// <paramref name="isNoArtMarker"/> taken from the resolver) or fails to load (with it set); the caller
        /// then shows its procedural marker.
        /// </summary>
        public static Sprite TryResolveSprite(string extractionFolder, string relativeFilePath, VfxArtSet artSet, Vector2 pivot, out bool isNoArtMarker)
        {
            VfxArtSetService.Result resolved = VfxArtSetService.Resolve(extractionFolder, relativeFilePath, artSet);
            isNoArtMarker = resolved.IsNoArtMarker;
            // A missing file leaves isNoArtMarker exactly as the resolver reported it. Only load
            // failures force it to true.
            if (!resolved.Found)
            {
                return null;
            }

            // Key by the resolved path, so each art set's file gets its own sprite.
            var key = (resolved.ResolvedPath, pivot.x, pivot.y);
            // The pivot is part of the key, so the same file anchored two ways gets two sprites
            // sharing one texture.
            if (Cache.TryGetValue(key, out Sprite cached) && cached != null)
            {
                return cached;
            }

            try
            {
                Texture2D texture = GetTexture(resolved, extractionFolder);
                if (texture == null)
                {
                    // The file exists but did not decode.
                    isNoArtMarker = true;
                    return null;
                }

                // pixelsPerUnit = texture height makes the quad one model unit tall; aspect ratio is preserved.
                Stopwatch create = Stopwatch.StartNew();
                var sprite = Sprite.Create(
                    texture,
                    new Rect(0f, 0f, texture.width, texture.height),
                    pivot,
                    pixelsPerUnit: texture.height);
                // The name only carries the folder, so sprites from different files in one folder
                // share a name.
                sprite.name = "Zalrotro_VfxStatusArtSprite_" + extractionFolder;
                Cache[key] = sprite;
                if (Debug.isDebugBuild && create.Elapsed.TotalMilliseconds >= 2.0)
                {
                    Debug.Log(string.Format(
                        "VfxStatusArt: sprite {0}|{1}|pivot {2:F3},{3:F3} {4}x{5} in {6:F1} ms at frame {7}",
                        extractionFolder,
                        RelativeTo(resolved.ResolvedPath, extractionFolder),
                        pivot.x,
                        pivot.y,
                        texture.width,
                        texture.height,
                        create.Elapsed.TotalMilliseconds,
                        Time.frameCount));
                }

                return sprite;
            }
            catch (Exception e)
            {
                Debug.LogWarning("VfxStatusArt: failed to load '" + resolved.ResolvedPath + "' — falling back to the procedural marker. " + e.Message);
                isNoArtMarker = true;
                return null;
            }
        }

        private static Texture2D GetTexture(VfxArtSetService.Result result, string extractionFolder)
        {
            // The texture cache is per resolved path and independent of pivot, so both sprite
            // variants reuse one decode.
            if (TextureCache.TryGetValue(result.ResolvedPath, out Texture2D cachedTexture) && cachedTexture != null)
            {
                return cachedTexture;
            }

            Stopwatch decodeClock = Stopwatch.StartNew();
            byte[] bytes;
            // The decode clock starts before the read, so LongestDecodeMs includes file I/O as
            // well as decoding.
            if (!VfxArtSetService.TryReadBytes(result, out bytes))
            {
                return null;
            }

            // Only these folders' textures get a mip chain.
            bool useMipChain = extractionFolder == "water-fire"
                || extractionFolder == "cinder-loom";
            // The 2x2 size is a placeholder. LoadImage resizes the texture to the image's real
            // size.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, useMipChain)
            {
                name = "Zalrotro_VfxStatusArt_" + extractionFolder,
            };

            // A failed decode destroys the texture, so nothing half-built reaches the cache.
            if (!ImageConversion.LoadImage(texture, bytes))
            {
                UnityEngine.Object.Destroy(texture);
                return null;
            }

            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            // This runs before the texture is cached, so every cached texture is already keyed,
            // compressed and no longer readable.
            FinishForGpu(texture);
            TextureCache[result.ResolvedPath] = texture;
            // Remember the slowest decode this session and its file.
            float decodeMs = (float)decodeClock.Elapsed.TotalMilliseconds;
            if (decodeMs > LongestDecodeMs)
            {
                LongestDecodeMs = decodeMs;
                LongestDecodePath = result.ResolvedPath;
            }

            // Release builds still log any decode of at least 8 ms.
            if (Debug.isDebugBuild || decodeMs >= 8f)
            {
                Debug.Log(string.Format(
                    "VfxStatusArt: decoded {0}|{1}|{2} {3}x{4} in {5:F1} ms (get {6:F1}, key {7:F1}, compress {8:F1}) at frame {9}",
                    extractionFolder,
                    RelativeTo(result.ResolvedPath, extractionFolder),
                    result.ResolvedPath.Contains("Redrawn") ? "redrawn" : "ro",
                    texture.width,
                    texture.height,
                    decodeMs,
                    LastGetMs, LastKeyMs, LastCompressMs,
                    Time.frameCount));
            }

            return texture;
        }

        private static string RelativeTo(string path, string folder)
        {
            path = path.Replace('\\', '/');
            int i = path.LastIndexOf("/" + folder + "/", StringComparison.Ordinal);
            // Returns the part after the last "/folder/". For "a/b/fire/x/y.png" with folder
            // "fire" this gives "x/y.png". A path without the folder comes back whole.
            return i >= 0 ? path.Substring(i + folder.Length + 2) : path;
        }

        /// <summary>Slowest texture decode this session and which file; reset by <see cref="ClearCache"/>.</summary>
        public static float LongestDecodeMs { get; private set; }
        public static string LongestDecodePath { get; private set; }
        // Timings of the last decode's CPU phases: pixel read, color key, compression.
        private static float LastGetMs;
        private static float LastKeyMs;
        private static float LastCompressMs;

        /// <summary>
        /// Front-loads one effect file into the decoded-texture cache so a later draw does not pay the decode.
        /// Returns false when the file is missing or does not decode.
        /// </summary>
        public static bool PrewarmFile(string extractionFolder, string relativeFilePath, VfxArtSet artSet)
        {
            VfxArtSetService.Result resolved = VfxArtSetService.Resolve(extractionFolder, relativeFilePath, artSet);
            if (!resolved.Found)
            {
                return false;
            }

            try
            {
                // GetTexture fills the per-path TextureCache, so later TryResolveSprite calls for this file
                // skip the decode.
                return GetTexture(resolved, extractionFolder) != null;
            }
            catch (Exception e)
            {
                Debug.LogWarning("VfxStatusArt: prewarm of '" + resolved.ResolvedPath + "' failed. " + e.Message);
                return false;
            }
        }

        // Magenta key, pad to 4x4 blocks, upload, compress, then drop the CPU copy.
        private static void FinishForGpu(Texture2D texture)
        {
            var phase = Stopwatch.StartNew();
            Color32[] pixels = texture.GetPixels32();
            LastGetMs = (float)phase.Elapsed.TotalMilliseconds;
            ApplyMagentaColorKey(pixels);
            LastKeyMs = (float)phase.Elapsed.TotalMilliseconds - LastGetMs;
            // Block compression needs 4x4-aligned sizes; the pixels are stretched to the aligned size rather
            // than padded, so no blank border appears.
            int width = texture.width, height = texture.height;
            // Rounds each side up to a multiple of 4, for example 130x97 becomes 132x100.
            int alignedWidth = (width + 3) & ~3, alignedHeight = (height + 3) & ~3;
            if (alignedWidth != width || alignedHeight != height)
            {
                pixels = Stretch(pixels, width, height, alignedWidth, alignedHeight);
                // Reinitialize discards the pixels, so the stretched buffer is written back by the
                // SetPixels32 below.
                texture.Reinitialize(alignedWidth, alignedHeight);
            }
            texture.SetPixels32(pixels);
            // Mips are generated before Compress, so any mip chain is compressed together with the
            // base level.
            texture.Apply(updateMipmaps: texture.mipmapCount > 1);
            var stage = Stopwatch.StartNew();
            texture.Compress(highQuality: true);
            LastCompressMs = (float)stage.Elapsed.TotalMilliseconds;
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        }

        // Bilinear resample (source row centers); edge pixels clamp-replicate so compression
        // padding never straddles an art/blank seam.
        internal static Color32[] Stretch(Color32[] src, int w, int h, int nw, int nh)
        {
            var dst = new Color32[nw * nh];
            for (int y = 0; y < nh; y++)
            {
                // Texel-center mapping. For h=97 and nh=100, row 0 samples source row 0 after the
                // clamp, and the last row clamps to row 96.
                float sy = Mathf.Clamp((y + 0.5f) * h / nh - 0.5f, 0f, h - 1);
                int y0 = (int)sy, y1 = Mathf.Min(y0 + 1, h - 1); float fy = sy - y0;
                for (int x = 0; x < nw; x++)
                {
                    float sx = Mathf.Clamp((x + 0.5f) * w / nw - 0.5f, 0f, w - 1);
                    int x0 = (int)sx, x1 = Mathf.Min(x0 + 1, w - 1); float fx = sx - x0;
                    Color32 bottom = Color32.Lerp(src[y0 * w + x0], src[y0 * w + x1], fx);
                    Color32 top = Color32.Lerp(src[y1 * w + x0], src[y1 * w + x1], fx);
                    dst[y * nw + x] = Color32.Lerp(bottom, top, fy);
                }
            }
            return dst;
        }

        /// <summary>
        /// Keys the art's magenta matte to transparent: anything red-dominant with r &gt;= 20, |r-b| &lt;= 12 and
        /// g &lt;= 0.35·r.
        /// </summary>
        private static void ApplyMagentaColorKey(Color32[] pixels)
        {
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 pixel = pixels[i];
                // Example: (200, 30, 190) is keyed, since 30 <= 70 and |200-190| <= 12. (200, 80,
                // 190) is kept, because 80 > 70.
                if (pixel.r >= 20
                    && Mathf.Abs(pixel.r - pixel.b) <= 12
                    && pixel.g <= pixel.r * 0.35f)
                {
                    // The keyed texel is zeroed in RGB as well as alpha, so bilinear filtering and
                    // mips do not bleed magenta into edges.
                    pixels[i] = new Color32(0, 0, 0, 0);
                }
            }
        }

        /// <summary>
        /// Destroys every decoded sprite/texture, empties both caches and clears the other VFX art caches.
        /// Runs on scene unload: the caches outlive the scene they were decoded for, and with domain reload
        /// disabled the static fields survive Play Mode sessions while their native objects do not.
        /// Safe to call when the caches are empty.
        /// </summary>
        public static void ClearCache()
        {
            // Sprites are destroyed before their textures. The textures are owned by TextureCache,
            // not by the sprites.
            foreach (Sprite sprite in Cache.Values)
            {
                DestroyAny(sprite);
            }

            foreach (Texture2D texture in TextureCache.Values)
            {
                DestroyAny(texture);
            }

            Cache.Clear();
            TextureCache.Clear();
            VfxPrewarmQueue.Clear();
            LongestDecodeMs = 0f;
            LongestDecodePath = null;
            WaterFireSprites.Clear();

            CinderStrikeVisualsController.ClearArtCache();
            VfxSilhouetteMask.ClearCache();
            VfxOnUnitRim.ClearCache();
            SongFloorVisual.ClearCache();
            NirvanaWindupLayers.ClearCache();
            CastCylinderMaterial.ClearCache();
            KyrieBubbleSprites.ClearCache();
            BarrierDomeSprites.ClearCache();
            RoStrContentGeometry.ClearCache();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void HookSceneUnload()
        {
            // Remove before add so repeated initialization cannot stack duplicate handlers.
            SceneManager.sceneUnloaded -= OnSceneUnloaded;
            SceneManager.sceneUnloaded += OnSceneUnloaded;
        }

        private static void OnSceneUnloaded(Scene _)
        {
            ClearCache();
        }

        /// <summary>
        /// Also destroys the sprite's texture. Do not use this on sprites from this cache, since
        /// their textures are shared through TextureCache.
        /// </summary>
        internal static void DestroySprite(ref Sprite sprite)
        {
            if (sprite == null)
            {
                sprite = null;
                return;
            }

            DestroyAny(sprite.texture);
            DestroyAny(sprite);
            sprite = null;
        }

        internal static void DestroyAny(UnityEngine.Object obj)
        {
            if (obj == null)
            {
                return;
            }

            // Destroy is deferred and only allowed in play mode. Edit mode needs DestroyImmediate.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(obj);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(obj);
            }
        }

        private static Material _alphaMaterial;
        private static Material _additiveMaterial;

        public enum ArtBlendKind
        {
            Alpha = 0,
            Additive = 1,
        }
    }

    public static class VfxStrPlaybackClock
    {
        public static int FrameIndex(
            double elapsedSeconds,
            IReadOnlyList<double> frameDelaysSeconds,
            bool loop)
        {
            // Zero frames, or delays that are all zero or negative, always give frame 0.
            if (frameDelaysSeconds == null || frameDelaysSeconds.Count == 0)
            {
                return 0;
            }

            double total = TotalDurationSeconds(frameDelaysSeconds);
            if (total <= 0d)
            {
                return 0;
            }

            double elapsed = elapsedSeconds < 0d ? 0d : elapsedSeconds;
            // Without looping, time past the end clamps to the total. Since the frame test is
            // strict, this falls through to the last frame.
            double sampleSeconds = loop ? Modulo(elapsed, total) : Math.Min(elapsed, total);
            double accumulated = 0d;
            for (int i = 0; i < frameDelaysSeconds.Count; i++)
            {
                // Negative delays count as 0, so such frames are skipped and never returned while
                // time advances.
                double delay = Math.Max(0d, frameDelaysSeconds[i]);
                accumulated += delay;
                // Each delay is an exclusive duration: the frame ends once the sample reaches its end.
                if (sampleSeconds < accumulated)
                {
                    return i;
                }
            }

            // Reached only when the sample equals the total, as in a non-looping run that has
            // finished.
            return frameDelaysSeconds.Count - 1;
        }

        public static double TotalDurationSeconds(IReadOnlyList<double> frameDelaysSeconds)
        {
            if (frameDelaysSeconds == null)
            {
                return 0d;
            }

            double total = 0d;
            foreach (double delay in frameDelaysSeconds)
            {
                total += Math.Max(0d, delay);
            }

            return total;
        }

        public static IReadOnlyList<double> UniformFrameDelays(int frameCount, double frameDelaySeconds)
        {
            var delays = new double[Math.Max(0, frameCount)];
            for (int i = 0; i < delays.Length; i++)
            {
                delays[i] = frameDelaySeconds;
            }

            return delays;
        }

        private static double Modulo(double value, double modulus)
        {
            // The C# % keeps the dividend's sign, so this wraps negatives. Elapsed is already
            // clamped to 0 or more here, so it is only a guard.
            double result = value % modulus;
            return result < 0d ? result + modulus : result;
        }
    }
}
