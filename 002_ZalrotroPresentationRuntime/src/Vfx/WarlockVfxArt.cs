using System.Collections.Generic;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Shared art lookup for every warlock VFX: resolves the <c>zalrotro/&lt;file&gt;</c> path
    /// through <see cref="VfxStatusArt.TryResolveSprite"/>, requesting
    /// <see cref="VfxArtSet.Redrawn"/>. Bundle folders group the files per effect.
    /// </summary>
    public static class WarlockVfxArt
    {
        /// <summary>Relative Resources path for a warlock VFX file in the flat zalrotro folder.</summary>
        public static string RelativePath(string fileName)
        {
            // Every warlock file is looked up in one flat zalrotro folder; the folder argument is
            // passed separately.
            return "zalrotro/" + fileName;
        }

        /// <summary>
        /// Resolves a sprite with the requested pivot.
        /// </summary>
        public static Sprite TryResolve(string folder, string fileName, Vector2 pivot,
            out bool isNoArtMarker)
        {
            return VfxStatusArt.TryResolveSprite(folder, RelativePath(fileName),
                VfxArtSet.Redrawn, pivot, out isNoArtMarker);
        }

        /// <summary>Centre-pivot convenience overload.</summary>
        public static Sprite TryResolve(string folder, string fileName, out bool isNoArtMarker)
        {
            return TryResolve(folder, fileName, new Vector2(0.5f, 0.5f), out isNoArtMarker);
        }

        /// <summary>
        /// Every (Folder, FileName) pair listed across the eight art sets below, in declaration
        /// order per set.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> AllFiles()
        {
            foreach (string f in Spellbolt.All) yield return new KeyValuePair<string, string>(Spellbolt.Folder, f);
            foreach (string f in Frostlock.All) yield return new KeyValuePair<string, string>(Frostlock.Folder, f);
            foreach (string f in Overcharge.All) yield return new KeyValuePair<string, string>(Overcharge.Folder, f);
            foreach (string f in Mudsnare.All) yield return new KeyValuePair<string, string>(Mudsnare.Folder, f);
            foreach (string f in Unweave.All) yield return new KeyValuePair<string, string>(Unweave.Folder, f);
            foreach (string f in Barrier.All) yield return new KeyValuePair<string, string>(Barrier.Folder, f);
            foreach (string f in Truesight.All) yield return new KeyValuePair<string, string>(Truesight.Folder, f);
            foreach (string f in Unearth.All) yield return new KeyValuePair<string, string>(Unearth.Folder, f);
        }

        /// <summary>Spellbolt ("bolt" backline cast).</summary>
        public static class Spellbolt
        {
            public const string Folder = "spellbolt";
            public const string BoltFire = "bolt_fire.png";
            public const string BoltWater = "bolt_water.png";
            public const string BoltWind = "bolt_wind.png";
            public const string BoltEarth = "bolt_earth.png";
            public const string ImpactFire0 = "impact_fire_0.png";
            public const string ImpactFire1 = "impact_fire_1.png";
            public const string ImpactWater0 = "impact_water_0.png";
            public const string ImpactWater1 = "impact_water_1.png";
            public const string ImpactWind0 = "impact_wind_0.png";
            public const string ImpactWind1 = "impact_wind_1.png";
            public const string ImpactEarth0 = "impact_earth_0.png";
            public const string ImpactEarth1 = "impact_earth_1.png";

            /// <summary>
            /// All must list every constant above so AllFiles covers the whole set.
            /// </summary>
            public static readonly string[] All =
            {
                BoltFire, BoltWater, BoltWind, BoltEarth,
                ImpactFire0, ImpactFire1, ImpactWater0, ImpactWater1, ImpactWind0, ImpactWind1,
                ImpactEarth0, ImpactEarth1
            };
        }

        /// <summary>Frostlock ("lock" target status).</summary>
        public static class Frostlock
        {
            public const string Folder = "frostlock";
            public const string IceShard = "ice_shard.png";
            public const string FrostBurst0 = "frost_burst_0.png";
            public const string FrostBurst1 = "frost_burst_1.png";
            public const string IceClimb = "ice_climb.png";
            public const string IceCasingClear = "ice_casing_clear.png";
            public const string FrostMistRing = "frost_mist_ring.png";

            public static readonly string[] All =
                { IceShard, FrostBurst0, FrostBurst1, IceClimb, IceCasingClear, FrostMistRing };
        }

        /// <summary>Overcharge ("up" status).</summary>
        public static class Overcharge
        {
            public const string Folder = "overcharge";
            public const string RuneRing = "rune_ring.png";
            public const string Rune0 = "rune_0.png";
            public const string Rune1 = "rune_1.png";
            public const string Rune2 = "rune_2.png";
            public const string Arc0 = "arc_0.png";
            public const string Arc1 = "arc_1.png";
            public const string Arc2 = "arc_2.png";
            public const string SurgeBurst = "surge_burst.png";

            public static readonly string[] All =
                { RuneRing, Rune0, Rune1, Rune2, Arc0, Arc1, Arc2, SurgeBurst };
        }

        /// <summary>Mudsnare ("snare" target status).</summary>
        public static class Mudsnare
        {
            public const string Folder = "mudsnare";
            public const string Patch = "mud_patch.png";
            public const string Bubble0 = "bubble_0.png";
            public const string Bubble1 = "bubble_1.png";
            public const string BubblePop = "bubble_pop.png";
            public const string RippleRing = "ripple_ring.png";

            public static readonly string[] All =
                { Patch, Bubble0, Bubble1, BubblePop, RippleRing };
        }

        /// <summary>Unweave ("weave" target status).</summary>
        public static class Unweave
        {
            public const string Folder = "unweave";
            public const string Sigil = "sigil.png";
            public const string Swirl = "swirl.png";
            public const string FlashStar = "flash_star.png";
            public const string TornEdge = "torn_edge.png";
            public const string Mote0 = "mote_0.png";
            public const string Mote1 = "mote_1.png";

            public static readonly string[] All = { Sigil, Swirl, FlashStar, TornEdge, Mote0, Mote1 };
        }

        /// <summary>Barrier ("block" self-status).</summary>
        public static class Barrier
        {
            public const string Folder = "barrier";
            public const string BaseRing = "base_ring.png";
            public const string BlockFlash = "block_flash.png";
            public const string RuneCircle = "rune_circle.png";

            public static readonly string[] All = { BaseRing, BlockFlash, RuneCircle };
        }

        /// <summary>
        /// Truesight ("true" status) — eye_sigil plus the pulse_ring, border_strip and
        /// gold_sparkle cells.
        /// </summary>
        public static class Truesight
        {
            public const string Folder = "truesight";
            public const string EyeSigil = "eye_sigil.png";
            public const string PulseRing = "pulse_ring.png";
            public const string BorderStrip = "border_strip.png";
            public const string GoldSparkle = "gold_sparkle.png";

            public static readonly string[] All =
                { EyeSigil, PulseRing, BorderStrip, GoldSparkle };
        }

        /// <summary>
        /// Unearth ("uncover" target status) — crack and rubble fields, crack glow, spike
        /// variants 0–3 and the two dust layers.
        /// </summary>
        public static class Unearth
        {
            public const string Folder = "unearth";
            public const string CrackField = "crack_field.png";
            public const string RubbleField = "rubble_field.png";
            public const string CrackGlow = "crack_glow.png";
            public const string Spike0 = "spike_0.png";
            public const string Spike1 = "spike_1.png";
            public const string Spike2 = "spike_2.png";
            public const string Spike3 = "spike_3.png";
            public const string Dust0 = "dust_0.png";
            public const string Dust1 = "dust_1.png";

            public static readonly string[] All =
                {
                    CrackField, RubbleField, CrackGlow,
                    Spike0, Spike1, Spike2, Spike3, Dust0, Dust1
                };
        }
    }

    /// <summary>
    /// One warlock VFX sprite layer, art-backed or a procedural marker when the art is missing.
    /// Owns only which sprite, which material, and how to place it flat or facing the camera.
    /// </summary>
    public sealed class WarlockVfxLayer
    {
        /// <summary>Which material a layer draws with.</summary>
        public enum Blend
        {
            Alpha,          // alpha blend
            AlphaOnTop,     // alpha blend, overlay material
            Additive,       // additive glow
            AdditiveOnTop   // additive glow, overlay material
        }

        public SpriteRenderer Renderer { get; private set; }
        public bool Procedural { get; private set; }
        public bool Flat { get; private set; }
        public bool BottomAnchored { get; private set; }
        public bool Additive { get; private set; }

        /// <summary>Resolves the shared material for a blend mode.</summary>
        public static Material MaterialFor(Blend blend)
        {
            // The OnTop blends use overlay materials; plain Alpha and any unknown value fall back
            // to the shared default material.
            switch (blend)
            {
                case Blend.AlphaOnTop:
                    return VfxStatusArt.GetOverlayMaterial(VfxStatusArt.ArtBlendKind.Alpha);
                case Blend.Additive:
                    return GroundFootprintMarker.GetSharedAdditiveMaterial();
                case Blend.AdditiveOnTop:
                    return VfxStatusArt.GetOverlayMaterial(VfxStatusArt.ArtBlendKind.Additive);
                default:
                    return GroundFootprintMarker.GetSharedDefaultMaterial();
            }
        }

        public static bool IsAdditive(Blend blend)
        {
            return blend == Blend.Additive || blend == Blend.AdditiveOnTop;
        }

        /// <summary>
        /// Creates one layer under <paramref name="parent"/>, falling back to the visible
        /// <see cref="VfxStatusArt.NoArtMarkerColor"/> procedural marker when the art is missing.
        /// The layer starts hidden.
        /// </summary>
        public static WarlockVfxLayer Create(string name, Transform parent, string folder,
            string fileName, Blend blend, bool flat = false, bool bottomAnchored = false, int sortingOrder = 0,
            float pivotY = 0f)
        {
            // Bottom-anchored layers put the sprite's own pivot at pivotY.
            Vector2 pivot = bottomAnchored ? new Vector2(0.5f, pivotY) : new Vector2(0.5f, 0.5f);
            // isNoArtMarker is not used here; a null sprite alone picks the procedural path.
            Sprite sprite = WarlockVfxArt.TryResolve(folder, fileName, pivot, out bool isNoArtMarker);
            var layer = new WarlockVfxLayer
            {
                Procedural = sprite == null,
                Flat = flat,
                BottomAnchored = bottomAnchored,
                Additive = IsAdditive(blend)
            };
            if (sprite != null)
            {
                Material mat = MaterialFor(blend);
                layer.Renderer = flat
                    ? GroundFootprintMarker.CreateWithSprite(name, parent, sprite,
                        Color.white, mat)
                    : GroundFootprintMarker.CreateUnrotatedWithSprite(name, parent, sprite,
                        Color.white, mat);
            }
            else
            {
                // The missing-art marker always alpha-blends, keeping only the overlay choice, so
                // it stays visibly colored even for additive layers.
                Material mat = MaterialFor((blend == Blend.AlphaOnTop
                        || blend == Blend.AdditiveOnTop)
                    ? Blend.AlphaOnTop
                    : Blend.Alpha);
                layer.Renderer = flat
                    ? GroundFootprintMarker.Create(name, parent, VfxStatusArt.NoArtMarkerColor, mat)
                    : GroundFootprintMarker.CreateUnrotated(name, parent,
                        VfxStatusArt.NoArtMarkerColor, mat);
            }

            // Layers start disabled; PlaceFlat or PlaceBillboard enables them with a positive
            // fade.
            layer.Renderer.sortingOrder = sortingOrder;
            layer.Renderer.enabled = false;
            return layer;
        }

        /// <summary>
        /// Creates one layer from an already-resolved sprite. Renderer/material/orientation
        /// wiring is identical to Create's art-backed path.
        /// </summary>
        public static WarlockVfxLayer CreateFromSprite(string name, Transform parent, Sprite sprite,
            Blend blend, bool flat, bool bottomAnchored, int sortingOrder)
        {
            var layer = new WarlockVfxLayer
            {
                Procedural = false,
                Flat = flat,
                BottomAnchored = bottomAnchored,
                Additive = IsAdditive(blend)
            };
            Material mat = MaterialFor(blend);
            layer.Renderer = flat
                ? GroundFootprintMarker.CreateWithSprite(name, parent, sprite, Color.white, mat)
                : GroundFootprintMarker.CreateUnrotatedWithSprite(name, parent, sprite, Color.white,
                    mat);
            layer.Renderer.sortingOrder = sortingOrder;
            layer.Renderer.enabled = false;
            return layer;
        }

        /// <summary>
        /// Tint for a layer at the given fade: the marker color with faded alpha for procedural
        /// layers, faded RGB at full alpha for additive layers, white with faded alpha otherwise.
        /// </summary>
        public static Color TintFor(bool procedural, bool additive, float fade)
        {
            // Fade is clamped to 0–1, so tints never exceed full strength or go negative.
            fade = Mathf.Clamp01(fade);
            if (procedural)
            {
                Color c = VfxStatusArt.NoArtMarkerColor;
                // Procedural fallback keeps the marker's own color, fading its alpha.
                return new Color(c.r, c.g, c.b, c.a * fade);
            }
            if (additive)
            {
                // Fade additive layers by scaling their RGB toward black while keeping
                // alpha opaque.
                return new Color(fade, fade, fade, 1f);
            }
            return new Color(1f, 1f, 1f, fade);
        }

        /// <summary>
        /// Exact position the next <see cref="PlaceBillboard"/> call writes. For a
        /// bottom-anchored procedural layer the anchor point is lifted half its own height along
        /// the view's up axis, so the centre-pivoted quad's bottom edge sits at the anchor.
        /// </summary>
        public static Vector3 BillboardPosition(Vector3 anchorPoint, Vector3 camUp,
            float heightCells, bool procedural, bool bottomAnchored)
        {
            // Only procedural bottom-anchored layers need the lift; art-backed ones already carry
            // their bottom pivot in the sprite.
            if (!(procedural && bottomAnchored))
                return anchorPoint;
            // Example: height 2 cells lifts the centre 1 cell along camera up.
            return anchorPoint + camUp * (0.5f * heightCells);
        }

        public void SetFade(float fade)
        {
            Renderer.color = TintFor(Procedural, Additive, fade);
        }

        public void Hide()
        {
            if (Renderer != null) Renderer.enabled = false;
        }

        /// <summary>
        /// Flat on the ground plane, centred on <paramref name="position"/>, spinning about the
        /// world up axis by <paramref name="yawDegrees"/>, with a square footprint of
        /// <paramref name="sideCells"/>. Hidden when <paramref name="fade"/> is not positive.
        /// </summary>
        public void PlaceFlat(Vector3 position, float sideCells, float fade,
            float yawDegrees = 0f)
        {
            // The renderer is disabled before any placement, so zero or negative fade leaves the
            // transform untouched.
            Renderer.enabled = fade > 0f;
            if (fade <= 0f) return;
            Transform t = Renderer.transform;
            t.position = position;
            // The 90° pitch lays the quad on the ground; the yaw is negated and applied after it
            // so it spins about world up.
            t.rotation = Quaternion.Euler(0f, -yawDegrees, 0f)
                * Quaternion.Euler(90f, 0f, 0f);
            t.localScale = new Vector3(sideCells, sideCells, 1f);
            SetFade(fade);
        }

        /// <summary>
        /// Upright billboard facing the camera, placed at <see cref="BillboardPosition"/>.
        /// <paramref name="rollDegrees"/> spins about the view's forward axis. Hidden when
        /// <paramref name="fade"/> is not positive.
        /// </summary>
        public void PlaceBillboard(Vector3 anchorPoint, Quaternion camRotation, float widthCells,
            float heightCells, float fade, float rollDegrees = 0f)
        {
            Renderer.enabled = fade > 0f;
            if (fade <= 0f) return;
            Transform t = Renderer.transform;
            Vector3 camUp = camRotation * Vector3.up;
            t.position = BillboardPosition(anchorPoint, camUp, heightCells, Procedural,
                BottomAnchored);
            // The roll is applied in camera space, so the quad stays facing the view while it
            // spins.
            t.rotation = camRotation * Quaternion.Euler(0f, 0f, rollDegrees);
            t.localScale = new Vector3(widthCells, heightCells, 1f);
            SetFade(fade);
        }

        /// <summary>
        /// Pixel aspect ratio (width / height) of this layer's assigned sprite rect —
        /// 1 for procedural layers, missing renderers or sprites, or a zero-height rect.
        /// </summary>
        public float Aspect
        {
            get
            {
                // The negated comparison also maps a NaN height to 1.
                if (Procedural || Renderer == null || Renderer.sprite == null) return 1f;
                Vector2 rect = Renderer.sprite.rect.size;
                if (!(rect.y > 0f)) return 1f;
                return rect.x / rect.y;
            }
        }

        /// <summary>
        /// Width divided by the given aspect; returns the width unchanged for a degenerate
        /// aspect.
        /// </summary>
        public static float FitWidth(float widthCells, float aspect)
        {
            // Aspects at or below 0.0001, or NaN, leave the width unchanged rather than dividing
            // by near zero.
            if (!(aspect > 0.0001f)) return widthCells;
            return widthCells / aspect;
        }

        /// <summary>
        /// <see cref="PlaceBillboard"/> with the width fitted to this layer's sprite aspect.
        /// </summary>
        public void PlaceBillboardFitted(Vector3 anchorPoint, Quaternion camRotation,
            float widthCells, float heightCells, float fade, float rollDegrees = 0f)
        {
            // Example: a 2:1 sprite with width 1 gets width 0.5 here.
            PlaceBillboard(anchorPoint, camRotation, FitWidth(widthCells, Aspect), heightCells,
                fade, rollDegrees);
        }

        /// <summary>
        /// Rendered extent (cells) of this layer = |localScale| × sprite bounds size (1×1 if the
        /// renderer has no sprite). Zero when the layer is disabled.
        /// </summary>
        public Vector2 RenderedSize()
        {
            return RenderedSize(Renderer);
        }

        /// <summary>
        /// Same extent computation applied to a bare renderer.
        /// </summary>
        public static Vector2 RenderedSize(SpriteRenderer renderer)
        {
            // Disabled layers report zero so hidden layers add no extent.
            if (renderer == null || !renderer.enabled) return Vector2.zero;
            Vector3 scale = renderer.transform.localScale;
            Vector2 spriteSize = renderer.sprite != null
                ? (Vector2)renderer.sprite.bounds.size
                : Vector2.one;
            return new Vector2(spriteSize.x * Mathf.Abs(scale.x),
                spriteSize.y * Mathf.Abs(scale.y));
        }
    }
}
