/*
 * Holds a lazily built table of CANTOR burst recipes, one per skill id, and the timing and
 * geometry functions that turn a layer spec, a copy index and a caster-time into brightness, size,
 * position and draw order. The first call to SkillIds or TryGet runs Ensure, which builds every
 * recipe through its Build method. Each Build method stacks layers made by the Sprite helper and
 * then tunes them field by field. The evaluation helpers share no state. Progress drives the
 * width, explicit-height and offset glides, and CopyAngle drives orbit placement, the near/far
 * verdict and sorting.
 */
using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using UnityEngine;
using static Zalrotro.Presentation.Runtime.Vfx.CantorBurstRecipes;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Every CANTOR burst's arrangement data: per layer the sprite, its anchor, sorting, timing,
    /// growth, orbit, drift, spin and fade, keyed by skill id. Sizes are fractions of the unit.
    /// </summary>
    public static class CantorBurstRecipes
    {
        // ---- SkillId keys ---------------------------------------------------

        public const string Heal = "heal";
        public const string Halo = "halo";
        public const string BlessedArms = "blessedArms";
        public const string QuickeningRite = "quickeningRite";
        public const string DivineHaste = "divineHaste";
        public const string WeightOfSin = "weightOfSin";
        public const string Deliverance = "deliverance";
        public const string DoublePenance = "doublePenance";
        public const string SanctifiedShield = "sanctifiedShield";

        // ---- Constants the VFX and the tests read alike -------------------

        /// <summary>The Deliverance hand's grown width (and the Deliverance recipe's width cap).</summary>
        public const float DeliveranceHandWidthCap = 2.6f;
        /// <summary>The Deliverance recipe's cast-space height cap.</summary>
        public const float DeliveranceHeightCap = 4.2f;
        /// <summary>The Halo rays' width cap, below <see cref="DeliveranceHandWidthCap"/>.</summary>
        public const float HaloWidthCap = 2.4f;
        /// <summary>Every other layer's width cap.</summary>
        public const float DefaultWidthCap = 1.8f;

        public const float SpanHandDrop = 0.15f;

        // ---- Weapon anchor offsets ----------------------------------------------

        /// <summary>Signed cells: the WEAPON arm's spans grow from this far outside the body.</summary>
        public const float WeaponSideX = 0.35f;
        /// <summary>Signed cells above the feet the WEAPON arm's spans grow from.</summary>
        public const float WeaponSideY = 0.45f;
        /// <summary>Cells above the head an overhead layer is held.</summary>
        public const float OverheadCells = 0.5f;

        // ---- Layer orbit vertical coefficient --------------------------------

        /// <summary>Coefficient on the vertical component of a layer's orbit offset: it flattens the
        /// orbit circle around the caster into an ellipse. Shared by every recipe's orbit-drawn layers.</summary>
        public const float OrbitVertical = 0.35f;

        /// <summary>
        /// Null until Ensure first runs; after that it holds every recipe and is never reassigned.
        /// </summary>
        private static Dictionary<string, CantorBurstRecipe> _recipes;

        /// <summary>SkillIds this registry builds.</summary>
        public static IEnumerable<string> SkillIds
        {
            get
            {
                // Builds the table on first use, so enumerating ids needs no prior setup.
                Ensure();
                // Returns the dictionary's live key collection rather than a copy; nothing in this
                // class adds or removes keys after Ensure, so the view stays stable.
                return _recipes.Keys;
            }
        }

        public static bool TryGet(string skillId, out CantorBurstRecipe recipe)
        {
            Ensure();
            // The null check matters because Dictionary.TryGetValue throws on a null key; a null
            // or unknown id reports false instead.
            if (skillId != null && _recipes.TryGetValue(skillId, out recipe)) return true;
            // TryGetValue already leaves recipe null on a miss, but the null-id path skips that
            // call, so the out parameter must be assigned here for both cases.
            recipe = null;
            return false;
        }

        // ---- Curated facts the tests share --------------------

        /// <summary>Deliverance's fingertip lift above the head anchor: the hand layers' offsets are
        /// shifted down by this much so the fingertips land on the head.</summary>
        public static float DeliveranceFingertipLift()
        {
            return 0.28169093f;
        }

        /// <summary>The curated gold.</summary>
        private static readonly Color HaloGold = new Color(1f, 0.82f, 0.35f, 1f);

        /// <summary>The Sanctified Shield link's width.</summary>
        public const float SanctifiedShieldLinkWidth = 1f;

        /// <summary>The Double Penance sigil's grown width.</summary>
        public const float DoublePenanceSigilWidth = 1.8f;

        /// <summary>The Double Penance sigil's height above the head.</summary>
        public const float DoublePenanceSigilHeight = 1.4f;

        /// <summary>
        /// Reports whether the batch dispelled one of three slow statuses from the given target.
        /// </summary>
        public static bool SlowStripped(IReadOnlyList<ISimEvent> batch, EntityId target)
        {
            // A null batch, like an empty one, means nothing was stripped.
            if (batch == null) return false;
            foreach (ISimEvent e in batch)
            {
                // Only expiries aimed at this target count; events of other types or for other
                // entities are skipped.
                if (!(e is StatusExpiredEvent s) || !s.TargetId.Equals(target)) continue;
                // A slow that ran out or ended any way other than a dispel does not count as
                // stripped.
                if (s.Reason != StatusExpireReason.Dispelled) continue;
                // Any one of the three slow ids is enough; the first match ends the scan.
                if (s.StatusId == "slowMove" || s.StatusId == "slowCast"
                    || s.StatusId == "slowAttack") return true;
            }
            return false;
        }


        /// <summary>Overall brightness for one copy at caster-time <paramref name="t"/>: linear fade in over
        /// <see cref="CantorLayerSpec.AlphaIn"/>, held, linear fade out to zero over the last
        /// <see cref="CantorLayerSpec.AlphaOut"/>, scaled by <see cref="CantorLayerSpec.AlphaMax"/>.
        /// Transparent outside the copy's window.</summary>
        public static float Alpha(CantorLayerSpec spec, int copy, float t)
        {
            // The window is asked of the spec per copy, so each copy fades on its own clock.
            float start = spec.LayerStart(copy);
            float end = spec.LayerEnd(copy);
            // End is exclusive, so at exactly LayerEnd this copy returns 0 while a layer whose
            // window starts at that second is already live.
            if (t < start || t >= end) return 0f;
            float local = t - start;
            float window = end - start;
            float a = 1f;
            // A zero AlphaIn skips the ramp, so the copy is at full strength on its first frame.
            if (spec.AlphaIn > 0f) a = Mathf.Min(a, Mathf.Clamp01(local / spec.AlphaIn));
            // Taking the minimum of both ramps means a window shorter than AlphaIn plus AlphaOut
            // never reaches 1. Example: window 0..0.18 with AlphaOut 0.12 at t = 0.12 gives (0.18
            // - 0.12) / 0.12 = 0.5.
            if (spec.AlphaOut > 0f) a = Mathf.Min(a, Mathf.Clamp01((window - local) / spec.AlphaOut));
            // Continuing the example with AlphaMax 0.9, the result is 0.45.
            return a * spec.AlphaMax;
        }

        /// <summary>Growth progress 0..1 for one copy at <paramref name="t"/> over
        /// <see cref="CantorLayerSpec.GrowSeconds"/> (default: whole duration).</summary>
        public static float Progress(CantorLayerSpec spec, int copy, float t)
        {
            // Measured from the copy's own start rather than the layer's StartSeconds.
            float start = spec.LayerStart(copy);
            // A positive GrowSeconds finishes growth early and then holds; otherwise growth spans
            // the layer's duration.
            float grow = spec.GrowSeconds > 0f ? spec.GrowSeconds : spec.DurationSeconds;
            // A zero or negative grow time yields 1, fully grown at once, and avoids dividing by
            // zero. Before the start the ratio is negative and clamps to 0. Example: GrowSeconds 1
            // at half a second after start gives 0.5.
            return grow <= 0f ? 1f : Mathf.Clamp01((t - start) / grow);
        }

        /// <summary>Spawn width of one copy at <paramref name="t"/>: <see cref="CantorLayerSpec.WidthStart"/>
        /// -> <see cref="CantorLayerSpec.WidthEnd"/> over <see cref="CantorLayerSpec.GrowSeconds"/> (default:
        /// whole duration), then held.</summary>
        public static float ContentWidth(CantorLayerSpec spec, int copy, float t)
        {
            // Width is linear in progress, so equal WidthStart and WidthEnd give a fixed width.
            // Example: Heal's ring, 0.96 to 1.6 over 1 s, is 1.28 at half a second.
            return Mathf.Lerp(spec.WidthStart, spec.WidthEnd, Progress(spec, copy, t));
        }

        /// <summary>Spawn height of one copy at <paramref name="t"/>, in unit fractions: the explicit
        /// height over the grow window when one is set, otherwise the aspect-locked height DERIVED from
        /// the width track.</summary>
        public static float ContentHeight(CantorLayerSpec spec, int copy, float t)
        {
            float progress = Progress(spec, copy, t);
            // An explicit height glides on its own track, which lets ribbons and columns stretch
            // tall while their width stays fixed.
            if (spec.HasExplicitHeight) return Mathf.Lerp(spec.HeightStart, spec.HeightEnd, progress);
            // Otherwise the height is locked to the width through the canvas: width over FractionX
            // gives canvas width, times CanvasAspect gives canvas height, times FractionY gives
            // content height. Heal's flash at width 1.4: 1.4 / 0.777 ≈ 1.802, times 1 times 0.801
            // ≈ 1.443. The 0.01 floor keeps a zero fraction from dividing by zero.
            return ContentWidth(spec, copy, t) / Mathf.Max(0.01f, spec.FractionX) * spec.CanvasAspect * spec.FractionY;
        }

        /// <summary>Canvas size (cast-space) for one copy at <paramref name="t"/>: the content size over the
        /// transparent headroom.</summary>
        public static float CanvasWidth(CantorLayerSpec spec, int copy, float t)
        { return ContentWidth(spec, copy, t) / Mathf.Max(0.01f, spec.FractionX); }

        /// <summary>
        /// Dividing content by its fraction adds the transparent margin back. For an aspect-locked
        /// layer this equals CanvasWidth times CanvasAspect, so CanvasAspect acts as canvas height
        /// over canvas width; in the Heal flash example both canvas sides come to about 1.802.
        /// </summary>
        public static float CanvasHeight(CantorLayerSpec spec, int copy, float t)
        { return ContentHeight(spec, copy, t) / Mathf.Max(0.01f, spec.FractionY); }

        /// <summary>Angle of one copy around the caster in a radial spec, degrees.</summary>
        public static float CopyAngle(CantorLayerSpec spec, int copy)
        {
            // Copies are spaced evenly around a full turn starting at AngleOffsetDegrees, and the
            // Max guard treats a Count of 0 as 1. The result is not wrapped to 360. Example:
            // Heal's first cross, offset 40 with Count 3, puts copies at 40, 160 and 280 degrees.
            return spec.AngleOffsetDegrees + 360f * copy / Mathf.Max(1, spec.Count);
        }

        /// <summary>One NEAR/FAR verdict, shared by <see cref="SortingFor"/> and the per-frame sort.</summary>
        public static bool IsNear(CantorLayerSpec spec, int copy)
        {
            // A negative sine means an angle between 180 and 360 degrees, where Offset places the
            // copy below its glide point on the flattened orbit; that lower side is treated as
            // near. In the Heal example only the copy at 280 degrees is near.
            return Mathf.Sin(CopyAngle(spec, copy) * Mathf.Deg2Rad) < 0f;
        }

        /// <summary>
        /// Returns the spec's fixed Sorting unless NearFarSorting is on. In that case near copies
        /// take 5 and far copies take -1, the same front and back orders the ribbon and chain
        /// layers use, so one radial layer splits between those two orders.
        /// </summary>
        public static int SortingFor(CantorLayerSpec spec, int copy)
        {
            if (!spec.NearFarSorting) return spec.Sorting;
            return IsNear(spec, copy) ? 5 : -1;
        }

        /// <summary>Offset of one copy at caster-time <paramref name="t"/>, unit fractions: the start..end glide
        /// plus the orbit around the anchor plus the mirror.</summary>
        public static Vector2 Offset(CantorLayerSpec spec, int copy, float t)
        {
            // One progress value drives both the glide and the orbit radius, so when GrowSeconds
            // is set both finish together and then hold.
            float progress = Progress(spec, copy, t);
            Vector2 off = Vector2.Lerp(spec.OffsetStart, spec.OffsetEnd, progress);
            // The orbit is applied only when either radius is positive; a layer with neither stays
            // on its glide path.
            if (spec.OrbitRadius > 0f || spec.OrbitRadiusEnd > 0f)
            {
                // A negative OrbitRadiusEnd holds the start radius; otherwise the radius glides.
                // Example: Divine Haste's chain bits, 0.3 to 1 at progress 0.5, orbit at 0.65.
                float r = spec.OrbitRadiusEnd >= 0f
                    ? Mathf.Lerp(spec.OrbitRadius, spec.OrbitRadiusEnd, progress)
                    : spec.OrbitRadius;
                float rad = CopyAngle(spec, copy) * Mathf.Deg2Rad;
                off.x += Mathf.Cos(rad) * r;
                // The vertical part is scaled by OrbitVertical, so a radius 0.65 copy at 270
                // degrees sits 0.2275 below the glide point rather than 0.65.
                off.y += Mathf.Sin(rad) * r * OrbitVertical;
            }
            // Mirroring comes after the orbit, so odd copies flip the whole horizontal offset
            // while the vertical is unchanged. Quickening Rite's crescent pair starts with copy 0
            // at x 0.4 and copy 1 at x -0.4.
            if (spec.MirrorOdd && (copy & 1) == 1) off.x = -off.x;
            return off;
        }

        /// <summary>A span's drawn HEAD at caster-time <paramref name="t"/>: it runs from
        /// <paramref name="from"/> to <paramref name="to"/> over <see cref="CantorLayerSpec.SpanDrawSeconds"/>
        /// with a smoothstep ease, then holds on the target.</summary>
        public static Vector3 SpanHead(
            CantorLayerSpec spec, int copy, Vector3 from, Vector3 to, float t)
        {
            // Draw time is SpanDrawSeconds rather than GrowSeconds. It is floored at 0.01 s, so a
            // zero draw time completes on the first frame instead of dividing by zero.
            float progress = Mathf.Clamp01((t - spec.LayerStart(copy)) / Mathf.Max(0.01f, spec.SpanDrawSeconds));
            // Smoothstep p * p * (3 - 2p) eases both ends and keeps the midpoint: p 0.5 maps to
            // 0.5, and p 0.25 maps to 0.15625.
            return Vector3.Lerp(from, to, progress * progress * (3f - 2f * progress));
        }

        /// <summary>A point travelling from <paramref name="from"/> to <paramref name="to"/> along a
        /// parabolic arc peaking <paramref name="arcCells"/> above the straight line.</summary>
        public static Vector3 TravelPoint(Vector3 from, Vector3 to, float progress, float arcCells)
        {
            // Progress is clamped, so callers may pass raw time ratios outside 0..1 and get the
            // end points.
            float p = Mathf.Clamp01(progress);
            // 4p(1 - p) is 0 at both ends and 1 at p 0.5, so the lift along world up peaks at
            // exactly arcCells. Example: arcCells 0.4 at p 0.25 lifts 0.4 * 4 * 0.25 * 0.75 = 0.3.
            return Vector3.Lerp(from, to, p) + Vector3.up * (arcCells * 4f * p * (1f - p));
        }

        /// <summary>The largest content width any sprite layer of <paramref name="recipe"/> reaches.</summary>
        public static float PeakContentWidth(CantorBurstRecipe recipe)
        {
            // Starts at 0, so a recipe with no sprite layers reports 0.
            float peak = 0f;
            foreach (CantorLayerSpec spec in recipe.Layers)
            {
                // Non-sprite layers such as Halo's aura card have no sprite size and are skipped.
                // Width is a straight lerp between its end values, so those two values bound every
                // width the layer reaches.
                if (spec.Kind == CantorLayerKind.Sprite)
                    peak = Mathf.Max(peak, spec.WidthStart, spec.WidthEnd);
            }
            return peak;
        }

        /// <summary>The largest content height any sprite layer of <paramref name="recipe"/> reaches.</summary>
        public static float PeakContentHeight(CantorBurstRecipe recipe)
        {
            // Starts at 0, so a recipe with no sprite layers reports 0.
            float peak = 0f;
            foreach (CantorLayerSpec spec in recipe.Layers)
            {
                // Explicit and derived heights are both linear in a progress that only rises with
                // time, so their extremes lie at the ends of the window. Copy 0 is sampled at
                // StartSeconds and just inside EndSeconds.
                if (spec.Kind == CantorLayerKind.Sprite)
                    peak = Mathf.Max(peak, ContentHeight(spec, 0, spec.StartSeconds),
                        ContentHeight(spec, 0, spec.EndSeconds - 0.0001f));
            }
            return peak;
        }

        /// <summary>
        /// Builds every recipe once. Entries go into a local dictionary that is stored in _recipes
        /// only when complete, so the null check at the top never passes a partly filled table.
        /// </summary>
        private static void Ensure()
        {
            if (_recipes != null) return;
            var recipes = new Dictionary<string, CantorBurstRecipe>();
            // Dictionary.Add throws on a repeated key, so each SkillId constant must be distinct.
            recipes.Add(Heal, BuildHeal());
            recipes.Add(Halo, BuildHalo());
            recipes.Add(BlessedArms, BuildBlessedArms());
            recipes.Add(QuickeningRite, BuildQuickeningRite());
            recipes.Add(DivineHaste, BuildDivineHaste());
            recipes.Add(WeightOfSin, BuildWeightOfSin());
            recipes.Add(Deliverance, BuildDeliverance());
            recipes.Add(DoublePenance, BuildDoublePenance());
            recipes.Add(SanctifiedShield, BuildSanctifiedShield());
            _recipes = recipes;
        }

        /// <summary>
        /// Shorthand for the fields every sprite layer sets. Here fx and fy are the FractionX and
        /// FractionY of the content within its canvas, aspect is CanvasAspect, and start and end
        /// bound the layer in caster seconds. All other fields keep their CantorLayerSpec defaults
        /// until the caller sets them.
        /// </summary>
        private static CantorLayerSpec Sprite(string name, string folder, string file, WarlockVfxLayer.Blend blend,
            CantorAnchor anchor, int sorting, float fx, float fy, float aspect, float start, float end)
        {
            return new CantorLayerSpec
            {
                Name = name, Folder = folder, File = file, Blend = blend, Anchor = anchor, Sorting = sorting,
                FractionX = fx, FractionY = fy, CanvasAspect = aspect, StartSeconds = start, EndSeconds = end
            };
        }

        private static CantorBurstRecipe BuildHeal()
        {
            // The skill id doubles as the asset folder, so changing the Heal key also changes
            // where these sprites are looked up.
            string folder = Heal;
            CantorBurstRecipe recipe = new CantorBurstRecipe { SkillId = Heal };

            // A quick chest flash over the first 0.18 s that fades out over its last 0.12 s.
            CantorLayerSpec flash = Sprite("Flash", folder, "heal_flash.png", WarlockVfxLayer.Blend.AdditiveOnTop,
                CantorAnchor.Chest, 5, 0.777f, 0.801f, 1f, 0f, 0.18f);
            flash.WidthStart = 0.6f;
            flash.WidthEnd = 1.4f;
            flash.AlphaOut = 0.12f;
            flash.AlphaMax = 0.9f;
            recipe.Layers.Add(flash);

            CantorLayerSpec ring = Sprite("Ring", folder, "heal_ring.png", WarlockVfxLayer.Blend.Alpha,
                CantorAnchor.Feet, -5, 0.895f, 0.863f, 1f, 0.1f, 1.8f);
            // Sorting -5 draws the ring beneath every -1 and 5 layer. It grows over 1 s and holds
            // its 1.6 width for the rest of its window.
            ring.Flat = true;
            ring.WidthStart = 0.96f;
            ring.WidthEnd = 1.6f;
            ring.GrowSeconds = 1f;
            ring.AlphaIn = 0.15f;
            ring.AlphaOut = 0.7f;
            ring.AlphaMax = 0.9f;
            recipe.Layers.Add(ring);

            // The back and front ribbons share window, grow time and height track, and differ in
            // width, sorting (-1 and 5) and strength, so they rise as one pair. Width is fixed,
            // and only the explicit height grows, from 0.05 to 2.8 over 1 s.
            CantorLayerSpec ribbonBack = Sprite("RibbonBack", folder, "heal_ribbon_back.png", WarlockVfxLayer.Blend.AlphaOnTop,
                CantorAnchor.Feet, -1, 0.727f, 0.91f, 2f, 0.1f, 1.8f);
            ribbonBack.BottomAnchored = true;
            ribbonBack.WidthStart = ribbonBack.WidthEnd = 1.6f;
            ribbonBack.HeightStart = 0.05f;
            ribbonBack.HeightEnd = 2.8f;
            ribbonBack.GrowSeconds = 1f;
            ribbonBack.AlphaIn = 0.1f;
            ribbonBack.AlphaOut = 0.7f;
            ribbonBack.AlphaMax = 0.85f;
            recipe.Layers.Add(ribbonBack);

            CantorLayerSpec ribbonFront = Sprite("RibbonFront", folder, "heal_ribbon_front.png", WarlockVfxLayer.Blend.AlphaOnTop,
                CantorAnchor.Feet, 5, 0.551f, 0.908f, 2f, 0.1f, 1.8f);
            ribbonFront.BottomAnchored = true;
            ribbonFront.WidthStart = ribbonFront.WidthEnd = 1.1f;
            ribbonFront.HeightStart = 0.05f;
            ribbonFront.HeightEnd = 2.8f;
            ribbonFront.GrowSeconds = 1f;
            ribbonFront.AlphaIn = 0.1f;
            ribbonFront.AlphaOut = 0.7f;
            ribbonFront.AlphaMax = 0.5f;
            recipe.Layers.Add(ribbonFront);

            // Two cross layers of three copies each. Offsets 40 and 100 interleave them at 40,
            // 160, 280 and 100, 220, 340 degrees, and the second layer starts and ends 0.06 s
            // later.
            for (int i = 0; i < 2; i++)
            {
                CantorLayerSpec cross = Sprite("Cross" + i, folder, i == 0 ? "heal_cross_0.png" : "heal_cross_1.png",
                    WarlockVfxLayer.Blend.AlphaOnTop, CantorAnchor.Feet, 5,
                    i == 0 ? 0.883f : 0.891f, i == 0 ? 0.891f : 0.898f, 1f, 0.1f + 0.06f * i, 1.3f + 0.06f * i);
                cross.Count = 3;
                cross.StaggerSeconds = 0.18f;
                cross.AngleOffsetDegrees = 40f + 60f * i;
                cross.OrbitRadius = 0.7f;
                cross.NearFarSorting = true;
                cross.WidthStart = 0.35f;
                cross.WidthEnd = 0.5f;
                // With no GrowSeconds, the rise from 0.3 to 2.6 spans each copy's whole window.
                // Each copy keeps one angle, so its near/far order stays fixed for its life.
                cross.OffsetStart = new Vector2(0f, 0.3f);
                cross.OffsetEnd = new Vector2(0.1f, 2.6f);
                cross.AlphaIn = 0.1f;
                cross.AlphaOut = 0.5f;
                cross.AlphaMax = 0.9f;
                recipe.Layers.Add(cross);
            }

            // Head sparkles begin at 1.1 s, after the ribbons and crosses have finished growing,
            // and leave AlphaMax unset.
            CantorLayerSpec sparkle = Sprite("Sparkle", folder, "heal_sparkle.png", WarlockVfxLayer.Blend.AdditiveOnTop,
                CantorAnchor.Head, 5, 0.766f, 0.766f, 1f, 1.1f, 1.45f);
            sparkle.Count = 4;
            sparkle.StaggerSeconds = 0.1f;
            sparkle.AngleOffsetDegrees = 20f;
            sparkle.OrbitRadius = 0.55f;
            sparkle.WidthStart = 0.15f;
            sparkle.WidthEnd = 0.25f;
            sparkle.OffsetStart = new Vector2(0f, 0.1f);
            sparkle.OffsetEnd = new Vector2(0f, 0.4f);
            sparkle.AlphaIn = 0.08f;
            sparkle.AlphaOut = 0.2f;
            recipe.Layers.Add(sparkle);
            return recipe;
        }

        private static CantorBurstRecipe BuildHalo()
        {
            // Again the id serves as the folder. The recipe's width cap is HaloWidthCap, the exact
            // peak the rays reach.
            string folder = Halo;
            CantorBurstRecipe recipe = new CantorBurstRecipe { SkillId = Halo, WidthCap = HaloWidthCap };

            // The rays are split into two layers on the same image. RaysBurst grows from 1.2 to
            // 2.4 over 0 to 0.5 s with no fade-out. RaysSettle starts at 0.5 s at the same 2.4 and
            // shrinks to 1. Both use AlphaMax 0.7, and RaysSettle's AlphaOut equals its 0.7 s
            // window with no AlphaIn, so it begins at 0.7 strength. The hand-off therefore jumps
            // in neither size nor brightness.
            CantorLayerSpec raysBurst = Sprite("RaysBurst", folder, "halo_rays.png", WarlockVfxLayer.Blend.AlphaOnTop,
                CantorAnchor.Chest, 5, 0.891f, 0.891f, 1f, 0f, 0.5f);
            raysBurst.WidthStart = 1.2f;
            raysBurst.WidthEnd = HaloWidthCap;
            raysBurst.AlphaIn = 0.08f;
            raysBurst.AlphaMax = 0.7f;
            recipe.Layers.Add(raysBurst);

            CantorLayerSpec raysSettle = Sprite("RaysSettle", folder, "halo_rays.png", WarlockVfxLayer.Blend.AlphaOnTop,
                CantorAnchor.Chest, 5, 0.891f, 0.891f, 1f, 0.5f, 1.2f);
            raysSettle.WidthStart = HaloWidthCap;
            raysSettle.WidthEnd = 1f;
            raysSettle.AlphaOut = 0.7f;
            raysSettle.AlphaMax = 0.7f;
            recipe.Layers.Add(raysSettle);

            // A narrow additive highlight over the same first 0.5 s.
            CantorLayerSpec core = Sprite("Core", folder, "halo_core.png", WarlockVfxLayer.Blend.AdditiveOnTop,
                CantorAnchor.Chest, 5, 0.289f, 0.828f, 1f, 0f, 0.5f);
            core.WidthStart = 0.4f;
            core.WidthEnd = 0.8f;
            core.AlphaIn = 0.06f;
            core.AlphaOut = 0.3f;
            core.AlphaMax = 0.9f;
            recipe.Layers.Add(core);

            // An aura card sets no sprite fields. It takes the settle layer's window and fade, is
            // tinted with HaloGold, and, being non-sprite, is ignored by the Peak helpers.
            recipe.Layers.Add(new CantorLayerSpec
            {
                Name = "Card", Kind = CantorLayerKind.AuraCard, Sorting = -1, StartSeconds = 0.5f, EndSeconds = 1.2f,
                AlphaMax = 0.45f, AlphaOut = 0.7f, AuraColor = HaloGold
            });

            // Motes reuse the shared gold sparkle from the truesight folder: six copies 60 degrees
            // apart, starting at 15.
            CantorLayerSpec mote = Sprite("Mote", "truesight", "gold_sparkle.png", WarlockVfxLayer.Blend.AdditiveOnTop,
                CantorAnchor.Feet, 5, 0.766f, 0.766f, 1f, 0.8f, 1.6f);
            mote.Count = 6;
            mote.StaggerSeconds = 0.03f;
            mote.AngleOffsetDegrees = 15f;
            mote.OrbitRadius = 0.7f;
            mote.WidthStart = 0.2f;
            mote.WidthEnd = 0.3f;
            mote.OffsetStart = new Vector2(0f, 0.5f);
            mote.OffsetEnd = new Vector2(0f, 2f);
            mote.AlphaIn = 0.1f;
            mote.AlphaOut = 0.4f;
            recipe.Layers.Add(mote);
            return recipe;
        }

        private static CantorBurstRecipe BuildBlessedArms()
        {
            // The cyan pieces load from the Quickening Rite folder, so both skills share those
            // images.
            string folder = "blessed-arms";
            string riteFolder = "quickening-rite";
            CantorBurstRecipe recipe = new CantorBurstRecipe { SkillId = BlessedArms };

            // Every layer here anchors at WeaponSide. The star reaches 1.8, the default width cap,
            // at 0.3 s and holds while fading over its last 0.25 s.
            CantorLayerSpec star = Sprite("Star", folder, "arms_star.png", WarlockVfxLayer.Blend.AdditiveOnTop,
                CantorAnchor.WeaponSide, 5, 0.586f, 0.867f, 1f, 0f, 0.45f);
            star.WidthStart = 0.6f;
            star.WidthEnd = 1.8f;
            star.GrowSeconds = 0.3f;
            star.AlphaIn = 0.05f;
            star.AlphaOut = 0.25f;
            star.AlphaMax = 0.9f;
            recipe.Layers.Add(star);

            CantorLayerSpec rays = Sprite("Rays", folder, "arms_rays.png", WarlockVfxLayer.Blend.AlphaOnTop,
                CantorAnchor.WeaponSide, 5, 0.891f, 0.871f, 1f, 0f, 0.45f);
            rays.WidthStart = 0.9f;
            rays.WidthEnd = 1.6f;
            rays.AlphaIn = 0.05f;
            rays.AlphaOut = 0.25f;
            rays.AlphaMax = 0.75f;
            recipe.Layers.Add(rays);

            // Three small cyan flashes at 30, 150 and 270 degrees on a 0.5 radius.
            CantorLayerSpec cyanFlash = Sprite("CyanFlash", riteFolder, "cyan_sparkle.png", WarlockVfxLayer.Blend.AdditiveOnTop,
                CantorAnchor.WeaponSide, 5, 0.188f, 0.188f, 1f, 0.02f, 0.4f);
            cyanFlash.Count = 3;
            cyanFlash.StaggerSeconds = 0.04f;
            cyanFlash.OrbitRadius = 0.5f;
            cyanFlash.AngleOffsetDegrees = 30f;
            cyanFlash.WidthStart = 0.15f;
            cyanFlash.WidthEnd = 0.28f;
            cyanFlash.AlphaIn = 0.05f;
            cyanFlash.AlphaOut = 0.2f;
            recipe.Layers.Add(cyanFlash);

            // The glint keeps a fixed width and slides diagonally from (-0.55, -0.55) to (0.55,
            // 0.55) over its whole 0.35 to 1 s window, with the sprite rolled 35 degrees.
            CantorLayerSpec glint = Sprite("Glint", folder, "blade_glint.png", WarlockVfxLayer.Blend.AlphaOnTop,
                CantorAnchor.WeaponSide, 5, 0.629f, 0.906f, 0.25f, 0.35f, 1f);
            glint.WidthStart = glint.WidthEnd = 1.3f;
            glint.RollDegrees = 35f;
            glint.OffsetStart = new Vector2(-0.55f, -0.55f);
            glint.OffsetEnd = new Vector2(0.55f, 0.55f);
            glint.AlphaIn = 0.12f;
            glint.AlphaOut = 0.25f;
            glint.AlphaMax = 0.85f;
            recipe.Layers.Add(glint);

            // The gold and cyan tails interleave. Gold sits at 10, 130 and 250 degrees, and cyan
            // starts 0.05 s later at 70, 190 and 310. Both sets rise 0.3 on a 0.45 orbit.
            CantorLayerSpec tailGold = Sprite("TailGold", "truesight", "gold_sparkle.png", WarlockVfxLayer.Blend.AdditiveOnTop,
                CantorAnchor.WeaponSide, 5, 0.766f, 0.766f, 1f, 0.9f, 1.5f);
            tailGold.Count = 3;
            tailGold.StaggerSeconds = 0.1f;
            tailGold.OrbitRadius = 0.45f;
            tailGold.AngleOffsetDegrees = 10f;
            tailGold.WidthStart = 0.15f;
            tailGold.WidthEnd = 0.2f;
            tailGold.OffsetEnd = new Vector2(0f, 0.3f);
            tailGold.AlphaIn = 0.1f;
            tailGold.AlphaOut = 0.35f;
            recipe.Layers.Add(tailGold);

            CantorLayerSpec tailCyan = Sprite("TailCyan", riteFolder, "cyan_sparkle.png", WarlockVfxLayer.Blend.AdditiveOnTop,
                CantorAnchor.WeaponSide, 5, 0.188f, 0.188f, 1f, 0.95f, 1.55f);
            tailCyan.Count = 3;
            tailCyan.StaggerSeconds = 0.1f;
            tailCyan.OrbitRadius = 0.45f;
            tailCyan.AngleOffsetDegrees = 70f;
            tailCyan.WidthStart = 0.15f;
            tailCyan.WidthEnd = 0.2f;
            tailCyan.OffsetEnd = new Vector2(0f, 0.3f);
            tailCyan.AlphaIn = 0.1f;
            tailCyan.AlphaOut = 0.35f;
            recipe.Layers.Add(tailCyan);
            return recipe;
        }

        private static CantorBurstRecipe BuildQuickeningRite()
        {
            string folder = "quickening-rite";
            CantorBurstRecipe recipe = new CantorBurstRecipe { SkillId = QuickeningRite };

            // The trail and its head share the caster-to-target anchor, the 0 to 0.25 s window and
            // an ArcCells of 0.4; only the trail is aligned to travel.
            CantorLayerSpec trail = Sprite("Trail", folder, "cyan_trail.png", WarlockVfxLayer.Blend.AlphaOnTop,
                CantorAnchor.CasterToTarget, 5, 1f, 1f, 0.25f, 0f, 0.25f);
            trail.WidthStart = trail.WidthEnd = 0.8f;
            trail.AlignToTravel = true;
            trail.ArcCells = 0.4f;
            trail.AlphaIn = 0.04f;
            trail.AlphaOut = 0.05f;
            trail.AlphaMax = 0.9f;
            recipe.Layers.Add(trail);

            CantorLayerSpec trailHead = Sprite("TrailHead", folder, "cyan_sparkle.png", WarlockVfxLayer.Blend.AdditiveOnTop,
                CantorAnchor.CasterToTarget, 5, 0.188f, 0.188f, 1f, 0f, 0.25f);
            trailHead.WidthStart = trailHead.WidthEnd = 0.3f;
            trailHead.ArcCells = 0.4f;
            trailHead.AlphaOut = 0.05f;
            recipe.Layers.Add(trailHead);

            // Two shard layers, started 0.03 s apart. The first has three copies at 25, 145 and
            // 265 degrees, and the second has two at 95 and 275. All rise from 0.2 to 1.5 and are
            // sorted near or far.
            for (int i = 0; i < 2; i++)
            {
                CantorLayerSpec shard = Sprite("Shard" + i, folder, i == 0 ? "cyan_shard_0.png" : "cyan_shard_1.png",
                    WarlockVfxLayer.Blend.AlphaOnTop, CantorAnchor.Feet, 5,
                    i == 0 ? 0.719f : 0.656f, i == 0 ? 0.885f : 0.891f, 3f, 0.2f + 0.03f * i, 0.55f + 0.03f * i);
                shard.Count = i == 0 ? 3 : 2;
                shard.StaggerSeconds = 0.05f;
                shard.NearFarSorting = true;
                shard.OrbitRadius = 0.6f;
                shard.AngleOffsetDegrees = 25f + 70f * i;
                shard.WidthStart = shard.WidthEnd = 0.22f;
                shard.OffsetStart = new Vector2(0f, 0.2f);
                shard.OffsetEnd = new Vector2(0f, 1.5f);
                shard.AlphaIn = 0.06f;
                shard.AlphaOut = 0.15f;
                shard.AlphaMax = 0.9f;
                recipe.Layers.Add(shard);
            }

            // Two copies with MirrorOdd and no orbit make a mirrored pair either side of the
            // chest. They drift outward from 0.4 to 0.5 between 0.45 and 0.85 s.
            CantorLayerSpec crescent = Sprite("Crescent", folder, "cyan_crescent.png", WarlockVfxLayer.Blend.AlphaOnTop,
                CantorAnchor.Chest, 5, 0.859f, 0.891f, 1f, 0.45f, 0.85f);
            crescent.Count = 2;
            crescent.MirrorOdd = true;
            crescent.WidthStart = 0.6f;
            crescent.WidthEnd = 0.8f;
            crescent.OffsetStart = new Vector2(0.4f, 0f);
            crescent.OffsetEnd = new Vector2(0.5f, 0f);
            crescent.AlphaIn = 0.08f;
            crescent.AlphaOut = 0.2f;
            crescent.AlphaMax = 0.85f;
            recipe.Layers.Add(crescent);

            // The emblem is held overhead at a fixed 0.9 width and drifts from -0.1 to 0.1 over
            // 0.7 to 2.2 s, outlasting every other layer of this rite.
            CantorLayerSpec emblem = Sprite("Emblem", folder, "wing_emblem.png", WarlockVfxLayer.Blend.AlphaOnTop,
                CantorAnchor.Overhead, 5, 0.895f, 0.887f, 0.625f, 0.7f, 2.2f);
            emblem.WidthStart = 0.9f;
            emblem.WidthEnd = 0.9f;
            emblem.OffsetStart = new Vector2(0f, -0.1f);
            emblem.OffsetEnd = new Vector2(0f, 0.1f);
            emblem.AlphaIn = 0.15f;
            emblem.AlphaOut = 0.5f;
            emblem.AlphaMax = 0.95f;
            recipe.Layers.Add(emblem);
            return recipe;
        }

        private static CantorBurstRecipe BuildDivineHaste()
        {
            string folder = "divine-haste";
            CantorBurstRecipe recipe = new CantorBurstRecipe { SkillId = DivineHaste };

            // The rune ring grows to 1.6 by 0.3 s and spins at 90 degrees per second for its 0.4 s
            // life, under everything at -5.
            CantorLayerSpec runeRing = Sprite("RuneRing", folder, "haste_rune_ring.png", WarlockVfxLayer.Blend.Alpha,
                CantorAnchor.Feet, -5, 0.891f, 0.871f, 1f, 0f, 0.4f);
            runeRing.Flat = true;
            runeRing.WidthStart = 0.96f;
            runeRing.WidthEnd = 1.6f;
            runeRing.GrowSeconds = 0.3f;
            runeRing.SpinDegreesPerSecond = 90f;
            runeRing.AlphaIn = 0.08f;
            runeRing.AlphaOut = 0.15f;
            runeRing.AlphaMax = 0.9f;
            recipe.Layers.Add(runeRing);

            // A back and front ribbon pair built like Heal's, rising from 0.2 to 2.6 in height
            // between 0.2 and 0.9 s.
            CantorLayerSpec ribbonBack = Sprite("RibbonBack", folder, "haste_ribbon_back.png", WarlockVfxLayer.Blend.AlphaOnTop,
                CantorAnchor.Feet, -1, 0.633f, 0.908f, 2f, 0.2f, 0.9f);
            ribbonBack.BottomAnchored = true;
            ribbonBack.WidthStart = ribbonBack.WidthEnd = 1.5f;
            ribbonBack.HeightStart = 0.2f;
            ribbonBack.HeightEnd = 2.6f;
            ribbonBack.AlphaIn = 0.1f;
            ribbonBack.AlphaOut = 0.2f;
            ribbonBack.AlphaMax = 0.85f;
            recipe.Layers.Add(ribbonBack);

            CantorLayerSpec ribbonFront = Sprite("RibbonFront", folder, "haste_ribbon_front.png", WarlockVfxLayer.Blend.AlphaOnTop,
                CantorAnchor.Feet, 5, 0.434f, 0.908f, 2f, 0.2f, 0.9f);
            ribbonFront.BottomAnchored = true;
            ribbonFront.WidthStart = ribbonFront.WidthEnd = 0.8f;
            ribbonFront.HeightStart = 0.2f;
            ribbonFront.HeightEnd = 2.6f;
            ribbonFront.AlphaIn = 0.1f;
            ribbonFront.AlphaOut = 0.2f;
            ribbonFront.AlphaMax = 0.5f;
            recipe.Layers.Add(ribbonFront);

            for (int i = 0; i < 2; i++)
            {
                // Chain bits are flagged OnlyWhenStripped. Each of the two layers has three
                // copies, at 20, 140, 260 and 80, 200, 320 degrees. Their orbit widens from 0.3 to
                // 1 while they sink from 0.1 to -0.2 within a 0.34 s window.
                CantorLayerSpec chainBit = Sprite("ChainBit" + i, folder, i == 0 ? "chain_bit_0.png" : "chain_bit_1.png",
                    WarlockVfxLayer.Blend.AlphaOnTop, CantorAnchor.Chest, 5, 0.75f, 0.906f, 1f, 0.2f, 0.54f);
                chainBit.OnlyWhenStripped = true;
                chainBit.Count = 3;
                chainBit.StaggerSeconds = 0.03f;
                chainBit.AngleOffsetDegrees = 20f + 60f * i;
                chainBit.NearFarSorting = true;
                chainBit.OrbitRadius = 0.3f;
                chainBit.OrbitRadiusEnd = 1f;
                chainBit.WidthStart = chainBit.WidthEnd = 0.22f;
                chainBit.OffsetStart = new Vector2(0f, 0.1f);
                chainBit.OffsetEnd = new Vector2(0f, -0.2f);
                chainBit.AlphaIn = 0.04f;
                chainBit.AlphaOut = 0.15f;
                recipe.Layers.Add(chainBit);
            }

            // Three streaks at 200, 320 and 440 degrees (that is, 80); the first two are near and
            // the last is far. They have an explicit 1.4 height and rise from 0.8 to 3 between 0.7
            // and 1.1 s.
            CantorLayerSpec streak = Sprite("Streak", folder, "haste_streak.png", WarlockVfxLayer.Blend.AlphaOnTop,
                CantorAnchor.Feet, 5, 0.484f, 0.887f, 2f, 0.7f, 1.1f);
            streak.Count = 3;
            streak.StaggerSeconds = 0.08f;
            streak.AngleOffsetDegrees = 200f;
            streak.OrbitRadius = 0.45f;
            streak.NearFarSorting = true;
            streak.WidthStart = streak.WidthEnd = 0.5f;
            streak.HeightStart = streak.HeightEnd = 1.4f;
            streak.OffsetStart = new Vector2(0f, 0.8f);
            streak.OffsetEnd = new Vector2(0f, 3f);
            streak.AlphaIn = 0.05f;
            streak.AlphaOut = 0.15f;
            streak.AlphaMax = 0.9f;
            recipe.Layers.Add(streak);

            // The halo ring hovers 0.25 to 0.4 above the head from 1.2 s, after the streaks have
            // ended.
            CantorLayerSpec haloRing = Sprite("HaloRing", folder, "haste_halo_ring.png", WarlockVfxLayer.Blend.AlphaOnTop,
                CantorAnchor.Head, 5, 0.559f, 0.896f, 0.375f, 1.2f, 2.2f);
            haloRing.WidthStart = haloRing.WidthEnd = 0.9f;
            haloRing.OffsetStart = new Vector2(0f, 0.25f);
            haloRing.OffsetEnd = new Vector2(0f, 0.4f);
            haloRing.AlphaIn = 0.15f;
            haloRing.AlphaOut = 0.6f;
            haloRing.AlphaMax = 0.9f;
            recipe.Layers.Add(haloRing);

            // Closing gold sparkles at the feet from 1.2 to 1.9 s, sorted near or far.
            CantorLayerSpec sparkle = Sprite("Sparkle", "truesight", "gold_sparkle.png", WarlockVfxLayer.Blend.AdditiveOnTop,
                CantorAnchor.Feet, 5, 0.766f, 0.766f, 1f, 1.2f, 1.9f);
            sparkle.Count = 4;
            sparkle.StaggerSeconds = 0.08f;
            sparkle.AngleOffsetDegrees = 35f;
            sparkle.OrbitRadius = 0.5f;
            sparkle.NearFarSorting = true;
            sparkle.WidthStart = 0.15f;
            sparkle.WidthEnd = 0.22f;
            sparkle.OffsetStart = new Vector2(0f, 0.1f);
            sparkle.OffsetEnd = new Vector2(0f, 0.7f);
            sparkle.AlphaIn = 0.1f;
            sparkle.AlphaOut = 0.4f;
            recipe.Layers.Add(sparkle);
            return recipe;
        }

        private static CantorBurstRecipe BuildWeightOfSin()
        {
            string folder = "weight-of-sin";
            CantorBurstRecipe recipe = new CantorBurstRecipe { SkillId = WeightOfSin };

            // Both column layers use the same image and motion: a fixed 2.8 height falling from
            // 4.2 to 1.4 in the first 0.4 s, then holding. The back column is wider at -1, and the
            // front is narrower and fainter at 5.
            CantorLayerSpec columnBack = Sprite("ColumnBack", folder, "sin_column.png", WarlockVfxLayer.Blend.AlphaOnTop,
                CantorAnchor.Feet, -1, 0.891f, 0.861f, 4f, 0f, 0.5f);
            columnBack.WidthStart = columnBack.WidthEnd = 0.9f;
            columnBack.HeightStart = columnBack.HeightEnd = 2.8f;
            columnBack.OffsetStart = new Vector2(0f, 4.2f);
            columnBack.OffsetEnd = new Vector2(0f, 1.4f);
            columnBack.GrowSeconds = 0.4f;
            columnBack.AlphaIn = 0.06f;
            columnBack.AlphaOut = 0.15f;
            columnBack.AlphaMax = 0.9f;
            recipe.Layers.Add(columnBack);

            CantorLayerSpec columnFront = Sprite("ColumnFront", folder, "sin_column.png", WarlockVfxLayer.Blend.AlphaOnTop,
                CantorAnchor.Feet, 5, 0.891f, 0.861f, 4f, 0f, 0.5f);
            columnFront.WidthStart = columnFront.WidthEnd = 0.5f;
            columnFront.HeightStart = columnFront.HeightEnd = 2.8f;
            columnFront.OffsetStart = new Vector2(0f, 4.2f);
            columnFront.OffsetEnd = new Vector2(0f, 1.4f);
            columnFront.GrowSeconds = 0.4f;
            columnFront.AlphaIn = 0.06f;
            columnFront.AlphaOut = 0.15f;
            columnFront.AlphaMax = 0.5f;
            recipe.Layers.Add(columnFront);

            // The burst and ring start at 0.4 s, the moment the columns stop falling, and lie
            // under everything at -5.
            CantorLayerSpec burst = Sprite("Burst", folder, "sin_burst.png", WarlockVfxLayer.Blend.Alpha,
                CantorAnchor.Feet, -5, 0.891f, 0.883f, 1f, 0.4f, 0.75f);
            burst.Flat = true;
            burst.WidthStart = 1f;
            burst.WidthEnd = 1.4f;
            burst.AlphaIn = 0.04f;
            burst.AlphaOut = 0.2f;
            burst.AlphaMax = 0.9f;
            recipe.Layers.Add(burst);

            CantorLayerSpec ring = Sprite("Ring", folder, "sin_ring.png", WarlockVfxLayer.Blend.Alpha,
                CantorAnchor.Feet, -5, 0.883f, 0.895f, 1f, 0.4f, 0.75f);
            ring.Flat = true;
            ring.WidthStart = 0.8f;
            ring.WidthEnd = 1.4f;
            ring.AlphaIn = 0.04f;
            ring.AlphaOut = 0.2f;
            ring.AlphaMax = 0.9f;
            recipe.Layers.Add(ring);
            return recipe;
        }

        private static CantorBurstRecipe BuildDeliverance()
        {
            // The id serves as the folder. The recipe caps width at the hand's width and height at
            // 4.2.
            string folder = Deliverance;
            CantorBurstRecipe recipe = new CantorBurstRecipe
            {
                SkillId = Deliverance, WidthCap = DeliveranceHandWidthCap, HeightCap = DeliveranceHeightCap
            };

            // CasterHalo is the only layer on the CasterHead anchor and lasts just the first 0.2
            // s; the later layers use Head and Feet.
            CantorLayerSpec casterHalo = Sprite("CasterHalo", folder, "touch_flash.png", WarlockVfxLayer.Blend.AdditiveOnTop,
                CantorAnchor.CasterHead, 5, 0.812f, 0.805f, 1f, 0f, 0.2f);
            casterHalo.WidthStart = 0.6f;
            casterHalo.WidthEnd = 0.8f;
            casterHalo.OffsetStart = casterHalo.OffsetEnd = new Vector2(0f, 0.35f);
            casterHalo.AlphaIn = 0.04f;
            casterHalo.AlphaOut = 0.1f;
            casterHalo.AlphaMax = 0.9f;
            recipe.Layers.Add(casterHalo);

            // Every hand offset subtracts the lift. At about 0.2817 it moves the descent to start
            // near 3.718 and end near -0.2817.
            float lift = DeliveranceFingertipLift();

            CantorLayerSpec handDescend = Sprite("HandDescend", folder, "divine_hand.png", WarlockVfxLayer.Blend.AlphaOnTop,
                CantorAnchor.Head, 5, 0.893f, 0.871f, 1.5f, 0f, 0.8f);
            handDescend.BottomAnchored = true;
            handDescend.WidthStart = handDescend.WidthEnd = DeliveranceHandWidthCap;
            // Width never changes, so GrowSeconds 0.45 only times the offset glide: the hand lands
            // at 0.45 s and rests there until 0.8 s. An AlphaIn of the same 0.45 s makes it fully
            // visible on arrival, at 0.65 strength.
            handDescend.GrowSeconds = 0.45f;
            handDescend.OffsetStart = new Vector2(0f, 4f - lift);
            handDescend.OffsetEnd = new Vector2(0f, -lift);
            handDescend.AlphaIn = 0.45f;
            handDescend.AlphaMax = 0.65f;
            recipe.Layers.Add(handDescend);

            // HandRise takes over at 0.8 s from the point where HandDescend stopped and lifts 0.6
            // over its 1 s window. Because AlphaOut equals that window, it fades linearly from the
            // start: halfway through it is at 0.5 * 0.65 = 0.325.
            CantorLayerSpec handRise = Sprite("HandRise", folder, "divine_hand.png", WarlockVfxLayer.Blend.AlphaOnTop,
                CantorAnchor.Head, 5, 0.893f, 0.871f, 1.5f, 0.8f, 1.8f);
            handRise.BottomAnchored = true;
            handRise.WidthStart = handRise.WidthEnd = DeliveranceHandWidthCap;
            handRise.OffsetStart = new Vector2(0f, -lift);
            handRise.OffsetEnd = new Vector2(0f, 0.6f - lift);
            handRise.AlphaOut = 1f;
            handRise.AlphaMax = 0.65f;
            recipe.Layers.Add(handRise);

            // The touch flash and ripples begin at 0.45 s, the moment the descending hand lands.
            CantorLayerSpec touchFlash = Sprite("TouchFlash", folder, "touch_flash.png", WarlockVfxLayer.Blend.AdditiveOnTop,
                CantorAnchor.Head, 5, 0.812f, 0.805f, 1f, 0.45f, 0.8f);
            touchFlash.WidthStart = 0.9f;
            touchFlash.WidthEnd = 1.2f;
            touchFlash.OffsetStart = touchFlash.OffsetEnd = new Vector2(0f, 0.2f);
            touchFlash.AlphaIn = 0.04f;
            touchFlash.AlphaOut = 0.25f;
            touchFlash.AlphaMax = 0.8f;
            recipe.Layers.Add(touchFlash);

            // Two ripple copies with no orbit share one spot and differ only by StaggerSeconds
            // 0.15; each grows from 1 to 2.2 over 0.5 s.
            CantorLayerSpec ripple = Sprite("Ripple", folder, "deliverance_ripple.png", WarlockVfxLayer.Blend.Alpha,
                CantorAnchor.Feet, -5, 0.895f, 0.873f, 1f, 0.45f, 0.95f);
            ripple.Flat = true;
            ripple.Count = 2;
            ripple.StaggerSeconds = 0.15f;
            ripple.WidthStart = 1f;
            ripple.WidthEnd = 2.2f;
            ripple.GrowSeconds = 0.5f;
            ripple.AlphaIn = 0.05f;
            ripple.AlphaOut = 0.25f;
            ripple.AlphaMax = 0.85f;
            recipe.Layers.Add(ripple);

            // Dust and sparkles rise above the head from 0.8 s, as the hand begins to lift.
            CantorLayerSpec dust = Sprite("Dust", folder, "gold_dust.png", WarlockVfxLayer.Blend.AlphaOnTop,
                CantorAnchor.Head, 5, 0.816f, 0.895f, 1f, 0.8f, 1.7f);
            dust.Count = 3;
            dust.StaggerSeconds = 0.05f;
            dust.AngleOffsetDegrees = 30f;
            dust.OrbitRadius = 0.5f;
            dust.WidthStart = 0.7f;
            dust.WidthEnd = 1.2f;
            dust.OffsetStart = new Vector2(0f, 0.2f);
            dust.OffsetEnd = new Vector2(0f, 1f);
            dust.AlphaIn = 0.12f;
            dust.AlphaOut = 0.5f;
            dust.AlphaMax = 0.6f;
            recipe.Layers.Add(dust);

            CantorLayerSpec sparkle = Sprite("Sparkle", "truesight", "gold_sparkle.png", WarlockVfxLayer.Blend.AdditiveOnTop,
                CantorAnchor.Head, 5, 0.766f, 0.766f, 1f, 0.8f, 1.6f);
            sparkle.Count = 5;
            sparkle.StaggerSeconds = 0.05f;
            sparkle.AngleOffsetDegrees = 15f;
            sparkle.OrbitRadius = 0.6f;
            sparkle.WidthStart = 0.15f;
            sparkle.WidthEnd = 0.25f;
            sparkle.OffsetStart = new Vector2(0f, 0.3f);
            sparkle.OffsetEnd = new Vector2(0f, 1.1f);
            sparkle.AlphaIn = 0.1f;
            sparkle.AlphaOut = 0.4f;
            recipe.Layers.Add(sparkle);
            return recipe;
        }

        private static CantorBurstRecipe BuildSanctifiedShield()
        {
            CantorBurstRecipe recipe = new CantorBurstRecipe { SkillId = SanctifiedShield };
            string folder = "sanctified-shield";

            // The link sets a SpriteFactory returning KyrieBubbleSprites.ThreadSprite besides its
            // folder and file. It spans caster to target at a constant SanctifiedShieldLinkWidth.
            CantorLayerSpec link = Sprite("Link", folder, "gold_ribbon.png", WarlockVfxLayer.Blend.AdditiveOnTop,
                CantorAnchor.CasterToTarget, 5, 1f, 1f, 0.125f, 0f, 0.7f);
            link.SpriteFactory = () => KyrieBubbleSprites.ThreadSprite;
            link.SpanCasterToTarget = true;
            link.WidthStart = link.WidthEnd = SanctifiedShieldLinkWidth;
            link.AlphaIn = 0.05f;
            link.AlphaOut = 0.25f;
            link.AlphaMax = 1f;
            recipe.Layers.Add(link);

            // Four sparkles on the caster-to-target anchor with a 0.2-cell arc, live from 0.05 to
            // 0.4 s.
            CantorLayerSpec linkSparkle = Sprite("LinkSparkle", "truesight", "gold_sparkle.png", WarlockVfxLayer.Blend.AdditiveOnTop,
                CantorAnchor.CasterToTarget, 5, 0.766f, 0.766f, 1f, 0.05f, 0.4f);
            linkSparkle.Count = 4;
            linkSparkle.StaggerSeconds = 0.05f;
            linkSparkle.ArcCells = 0.2f;
            linkSparkle.WidthStart = linkSparkle.WidthEnd = 0.28f;
            linkSparkle.AlphaIn = 0.08f;
            linkSparkle.AlphaOut = 0.1f;
            recipe.Layers.Add(linkSparkle);
            return recipe;
        }

        private static CantorBurstRecipe BuildDoublePenance()
        {
            string folder = "double-penance";
            CantorBurstRecipe recipe = new CantorBurstRecipe { SkillId = DoublePenance };

            // The sigil lies flat at the head anchor, raised by DoublePenanceSigilHeight. It grows
            // from 1.2 to 1.8 in 0.35 s and spins at 140 degrees per second for the full 1.8 s.
            CantorLayerSpec sigil = Sprite("Sigil", folder, "judgment_sigil.png", WarlockVfxLayer.Blend.AlphaOnTop,
                CantorAnchor.Head, 5, 0.893f, 0.891f, 1f, 0f, 1.8f);
            sigil.Flat = true;
            sigil.FlatAtAnchor = true;
            sigil.WidthStart = 1.2f;
            sigil.WidthEnd = DoublePenanceSigilWidth;
            sigil.GrowSeconds = 0.35f;
            sigil.OffsetStart = sigil.OffsetEnd = new Vector2(0f, DoublePenanceSigilHeight);
            sigil.SpinDegreesPerSecond = 140f;
            sigil.AlphaIn = 0.15f;
            sigil.AlphaOut = 0.8f;
            sigil.AlphaMax = 0.9f;
            recipe.Layers.Add(sigil);

            // Four spikes at 45, 135, 225 and 315 degrees sit at 1.15, just under the sigil. Their
            // orbit widens from 0.5 to 0.78 in the same 0.35 s, and without NearFarSorting all
            // draw at 5.
            CantorLayerSpec spike = Sprite("Spike", folder, "sigil_spike.png", WarlockVfxLayer.Blend.AlphaOnTop,
                CantorAnchor.Head, 5, 0.828f, 0.891f, 4f, 0f, 1.8f);
            spike.Count = 4;
            spike.AngleOffsetDegrees = 45f;
            spike.OrbitRadius = 0.5f;
            spike.OrbitRadiusEnd = 0.78f;
            spike.GrowSeconds = 0.35f;
            spike.WidthStart = spike.WidthEnd = 0.16f;
            spike.HeightStart = spike.HeightEnd = 0.5f;
            spike.OffsetStart = spike.OffsetEnd = new Vector2(0f, 1.15f);
            spike.AlphaIn = 0.15f;
            spike.AlphaOut = 0.8f;
            spike.AlphaMax = 0.9f;
            recipe.Layers.Add(spike);

            // Four chains. Numbers 0 and 1 are back strands (sorting -1, strength 0.85, centred),
            // and 2 and 3 are front strands (sorting 5, strength 0.5, at x -0.14 and 0.14). Even
            // indices roll +24 degrees and odd ones -24.
            for (int i = 0; i < 4; i++)
            {
                bool front = i >= 2;
                CantorLayerSpec chain = Sprite("Chain" + i, folder, "chain_strand.png", WarlockVfxLayer.Blend.AlphaOnTop,
                    CantorAnchor.Chest, front ? 5 : -1, 1f, 1f, 8f, 0.35f, 1.4f);
                chain.RollDegrees = (i & 1) == 0 ? 24f : -24f;
                chain.WidthStart = chain.WidthEnd = 0.18f;
                chain.HeightStart = chain.HeightEnd = 2f;
                chain.GrowSeconds = 0.3f;
                chain.OffsetStart = new Vector2(front ? ((i & 1) == 0 ? -0.14f : 0.14f) : 0f, 1.2f);
                // OffsetEnd reuses the start's x, so each chain only drops, from 1.2 to 0 over 0.3
                // s. They begin at 0.35 s, when the sigil and spikes have finished growing.
                chain.OffsetEnd = new Vector2(chain.OffsetStart.x, 0f);
                chain.AlphaIn = 0.1f;
                chain.AlphaOut = 0.4f;
                chain.AlphaMax = front ? 0.5f : 0.85f;
                recipe.Layers.Add(chain);
            }

            // The brand flash shrinks from 1.4 to 0.2 between 0.85 and 1.05 s.
            CantorLayerSpec brandFlash = Sprite("BrandFlash", folder, "judgment_flash.png", WarlockVfxLayer.Blend.AdditiveOnTop,
                CantorAnchor.Chest, 5, 0.836f, 0.824f, 1f, 0.85f, 1.05f);
            brandFlash.WidthStart = 1.4f;
            brandFlash.WidthEnd = 0.2f;
            brandFlash.AlphaIn = 0.03f;
            brandFlash.AlphaOut = 0.12f;
            brandFlash.AlphaMax = 0.8f;
            recipe.Layers.Add(brandFlash);

            // Fragments fall from 0.5 to -1 after 1 s. There are two layers of two copies, at 20
            // and 200 and at 110 and 290 degrees, each sorted near or far.
            for (int i = 0; i < 2; i++)
            {
                CantorLayerSpec fragment = Sprite("Fragment" + i, folder,
                    i == 0 ? "chain_fragment_0.png" : "chain_fragment_1.png", WarlockVfxLayer.Blend.AlphaOnTop,
                    CantorAnchor.Chest, 5, i == 0 ? 0.828f : 0.766f, i == 0 ? 0.891f : 0.875f, 1f, 1f, 1.75f);
                fragment.Count = 2;
                fragment.StaggerSeconds = 0.05f;
                fragment.AngleOffsetDegrees = 20f + 90f * i;
                fragment.OrbitRadius = 0.55f;
                fragment.NearFarSorting = true;
                fragment.WidthStart = fragment.WidthEnd = 0.3f;
                fragment.OffsetStart = new Vector2(0f, 0.5f);
                fragment.OffsetEnd = new Vector2(0f, -1f);
                fragment.AlphaIn = 0.1f;
                fragment.AlphaOut = 0.35f;
                fragment.AlphaMax = 0.9f;
                recipe.Layers.Add(fragment);
            }
            return recipe;
        }
    }
}
