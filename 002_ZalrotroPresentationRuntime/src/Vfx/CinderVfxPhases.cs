/*
 * Holds the tuning constants and the stateless time-to-value curves for the Cinder Loom effects:
 * seed flicker, glow and arming, warning lane pulse, ray beam, hit crack, crossing burst and
 * fizzle. Beam, Crack600, Crossing and Fizzle each take elapsed seconds, clamp negative time to
 * zero, and return an immutable frame struct. That struct's Done flag is set once the duration
 * passes, and the frame then carries resting values. CrossingRing and CrossingEmber give the
 * per-element values that CrossingExtent and CrossingPower fold together with the Crossing frame,
 * and Crack600Power does the same for the crack. Nothing is cached, so calls may come in any order
 * and repeat.
 */
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Cinder Loom's effect-authoring constants and timing curves.
    /// </summary>
    public static class CinderVfxPhases
    {
        /// <summary>
        /// Channels are 0..1 floats; the lane and the hex outline use the same triple.
        /// </summary>
        public static readonly (float R, float G, float B) WarningLaneRgb = (1f, 0.251f, 0.816f);       // #FF40D0
        public static readonly (float R, float G, float B) WarningHexOutlineRgb = (1f, 0.251f, 0.816f); // #FF40D0
        public static readonly (float R, float G, float B) WarningHexCoreRgb = (0.984f, 0.918f, 1f);    // #FBEAFF

        public const float SeedFadeSeconds = 1f;
        public const float SeedFlickerFps = 8f;
        /// <summary>
        /// Used as the modulus in SeedFrame, so seed frame indices run 0..1.
        /// </summary>
        public const int SeedFrameCount = 2;
        public const float SeedGlowBaseAlpha = 0.75f;
        /// <summary>
        /// Also the base term of WarningPulse and SeedArmBrightness; added to SeedRimMaxAlpha it
        /// gives exactly 1, so an armed seed ends at full brightness.
        /// </summary>
        public const float SeedArmDimBrightness = 0.45f;
        /// <summary>One bump when the seed matures.</summary>
        public const float SeedArmPulseSeconds = 0.25f;
        public const float SeedArmPulseGrow = 0.35f;
        public const float SeedGlowPulse = 0.25f;
        /// <summary>
        /// At 4 rad/s one glow cycle lasts 2π/4 ≈ 1.57 s.
        /// </summary>
        public const float SeedGlowPulseRadiansPerSecond = 4f;
        /// <summary>
        /// Doubles as the brightness gain in SeedArmBrightness and WarningPulse and as the rim
        /// alpha cap in SeedRimAlpha.
        /// </summary>
        public const float SeedRimMaxAlpha = 0.55f;
        public const float SeedPrismSideCells = 0.76f;
        public const float SeedGlowSideCells = 1.17f;
        public const float WarningLaneSideCells = 0.9f;
        public const float WarningLaneWidthCells = 0.48f;
        public const float WarningHexSideCells = 1.4f;
        public const float WarningShakeCells = 0.025f;

        // ---- Fizzle ----
        public const float FizzleSeconds = 0.6f;
        /// <summary>
        /// Seconds into the fizzle at which the prism has fully faded and shrunk to
        /// FizzlePrismEndScale.
        /// </summary>
        public const float FizzlePrismEnd = 0.3f;
        public const float FizzlePrismEndScale = 0.35f;
        /// <summary>
        /// Chips fade in over 0..0.05 s; Crossing also uses this time to switch its star to frame
        /// 1.
        /// </summary>
        public const float FizzleChipsStart = 0.05f;
        public const float FizzleChipsScaleStart = 0.6f;
        public const float FizzleChipsScaleEnd = 1.0f;
        public const float FizzleChipsMaxAlpha = 0.95f;
        public const float FizzleSmokeMaxAlpha = 0.28f;
        public const float FizzleSmokeSideCells = 0.9f;
        public const float FizzleSmokeRiseCells = 0.5f;

        // ---- Ray beam ----
        public const float BeamPulseSeconds = 0.08f;
        /// <summary>
        /// The beam fades to zero at 0.35 s, while its leading pulse uses BeamPulseSeconds twice:
        /// 0.08 s to travel and 0.08 s to fade.
        /// </summary>
        public const float BeamSeconds = 0.35f;
        public const float BeamPulseSideCells = 0.8f;
        public const float Crack600Seconds = 0.3f;
        public const float Crack600SideCells = 0.9f;
        public const float Crack600ShardSideCells = 0.4f;
        public const float Crack600ShardSpreadCells = 0.3f;

        // ---- Crossing point ----
        public const float CrossingSeconds = 0.9f;
        public const float CrossingMaxHalfCells = 1.1f;
        /// <summary>
        /// Crossing shards and embers are never iterated per shard here; the counts multiply into
        /// CrossingPower and space the ember angles.
        /// </summary>
        public const int CrossingShardCount = 4;
        public const int CrossingEmberCount = 5;
        public const float CrossingShardSideCells = 0.45f;
        public const float CrossingShardReachCells = 0.7f;
        public const float CrossingEmberSideCells = 0.3f;
        public const float CrossingEmberReachCells = 0.7f;
        public const float CrossingEmberRiseCells = 0.45f;
        public const float CrossingEmberSeconds = 0.6f;
        /// <summary>
        /// The side a ring reaches at the end of its life, and the side reported for a ring that is
        /// not showing.
        /// </summary>
        public const float CrossingRingMaxSideCells = 2.2f;
        public const float CrossingStarMaxSideCells = 2f;
        public const float CrossingGlowSideCells = 2f;
        public const float CrossingFlashMaxSideCells = 1.3f;

        /// <summary>
        /// Each crossing ring lives 0.45 s and starts 0.06 s after the previous one; crossing
        /// shards travel for 0.6 s.
        /// </summary>
        private const float RingSeconds = 0.45f;
        private const float RingStagger = 0.06f;
        private const float ShardSeconds = 0.6f;

        /// <summary>Warning lane rim alpha, 0..1.</summary>
        public static float WarningPulse(float k)
        {
            // The first factor rises from 0.45 to 1 across k, and the cosine factor swings between
            // 0.5 and 1 twice. For k = 0 the result is 0.45 × (0.75 + 0.25 × 0.707) ≈ 0.417; for k
            // = 0.4375 it is 0.691 × 1 ≈ 0.691.
            k = Clamp01(k);
            return Clamp01((SeedArmDimBrightness + SeedRimMaxAlpha * k)
                * (SeedGlowBaseAlpha + 0.25f * (float)System.Math.Cos(4.0 * System.Math.PI * (k - 0.4375f))));
        }

        /// <summary>
        /// The pulse only modulates the top 30%. For k = 1 and bright, (0.7 + 0.3 × 0.927) × 1.05 ≈
        /// 1.03, which clamps to 1.
        /// </summary>
        public static float WarningAlpha(float k, bool bright)
        {
            return Clamp01((0.7f + 0.3f * WarningPulse(k)) * (bright ? 1.05f : 0.92f));
        }

        /// <summary>The beam and its leading pulse at time t.</summary>
        public static BeamFrame Beam(float t)
        {
            // The resting frame's width 0.4 and head 1 equal the running curves' values at t =
            // 0.35, so the last frames join without a jump.
            if (t >= BeamSeconds)
            {
                return new BeamFrame(true, 0f, 0.4f, 1f, 0f);
            }
            t = Mathf.Max(0f, t);
            float headT = Clamp01(t / BeamPulseSeconds);
            float life = Clamp01(t / BeamSeconds);
            // Alpha ramps from 0.7 to 1 over the first 0.04 s, then falls linearly to 0 at 0.35 s.
            // At t = 0.2: alpha = 1 − 0.16/0.31 ≈ 0.48, width = 1 − 0.6 × 0.571² ≈ 0.80, head = 1,
            // pulse = 0.
            float alpha = t < 0.04f ? 0.7f + 0.3f * (t / 0.04f) : 1f - Clamp01((t - 0.04f) / (BeamSeconds - 0.04f));
            // The pulse stays fully opaque while it travels, then fades to 0 by t = 0.16.
            float pulseAlpha = t < BeamPulseSeconds ? 1f : Clamp01(1f - (t - BeamPulseSeconds) / BeamPulseSeconds);
            return new BeamFrame(false, alpha, 1f - 0.6f * life * life, headT, pulseAlpha);
        }

        /// <summary>The hit crack and its shards at time t.</summary>
        public static CrackFrame Crack600(float t)
        {
            // Resting crack: full scale and full shard spread, both alphas 0.
            if (t >= Crack600Seconds)
            {
                return new CrackFrame(true, 1f, 0f, Crack600ShardSpreadCells, 0f);
            }
            t = Mathf.Max(0f, t);
            float k = Clamp01(t / Crack600Seconds);
            float scale = 0.55f + 0.45f * (float)System.Math.Sqrt(k);
            // The alpha rises over the first 15% of the crack and falls linearly to 0 at the end.
            // At t = 0.15 (k = 0.5): scale ≈ 0.868, alpha ≈ 0.588, spread ≈ 0.212, shard alpha =
            // 0.75.
            float alpha = k < 0.15f ? k / 0.15f : 1f - (k - 0.15f) / 0.85f;
            return new CrackFrame(false, scale, Clamp01(alpha), Crack600ShardSpreadCells * (float)System.Math.Sqrt(k), Clamp01(1f - k * k));
        }

        /// <summary>Crossing burst (0.9s): flash, glow, star and shards.</summary>
        public static CrossingFrame Crossing(float t)
        {
            if (t >= CrossingSeconds)
            {
                // Every alpha is 0 in the resting frame, which is what makes CrossingExtent return
                // 0 from 0.9 s on.
                return new CrossingFrame(true, 0f, CrossingFlashMaxSideCells, 0f, 1, 0f, CrossingGlowSideCells, CrossingShardReachCells, 0f);
            }
            t = Mathf.Max(0f, t);
            // The flash peaks at 0.04 s and is gone by 0.25 s, while its side grows from 0.9 to
            // 1.3 cells along a square root over the same 0.25 s.
            float flashAlpha = t < 0.04f ? t / 0.04f : Clamp01(1f - (t - 0.04f) / 0.21f);
            float flashSide = 0.9f + (CrossingFlashMaxSideCells - 0.9f) * (float)System.Math.Sqrt(Clamp01(t / 0.25f));
            // Passed on squared, so the glow alpha is (1 − t/0.5)²: 0.16 at t = 0.3.
            float glowAlpha = Clamp01(1f - t / 0.5f);
            float starProg = Clamp01(t / 0.1f);
            // The star fades in over 0.1 s, fades out by 0.8 s, and reaches its 2-cell side at 0.1
            // s.
            float starAlpha = t < 0.1f ? starProg : Clamp01(1f - (t - 0.1f) / 0.7f);
            float starSide = 1.2f + (CrossingStarMaxSideCells - 1.2f) * starProg;
            // At t = 0.3 shardProg is 0.5, giving spread 0.7 × 0.707 ≈ 0.495 and shard alpha 0.75.
            float shardProg = Clamp01(t / ShardSeconds);
            return new CrossingFrame(false,
                flashAlpha, flashSide, glowAlpha * glowAlpha,
                t < FizzleChipsStart ? 0 : 1, starAlpha, starSide,
                CrossingShardReachCells * (float)System.Math.Sqrt(shardProg), Clamp01(1f - shardProg * shardProg));
        }

        /// <summary>One expanding star ring of crossing(t) — index = which ring (0..2).</summary>
        public static (float Alpha, float Side) CrossingRing(float t, int index)
        {
            // Ring i starts at 0.06 × i s. For index 2 at t = 0.2325, ringProg = 0.25, giving
            // alpha 0.9375 and side 0.8 + 1.4 × 0.5 = 1.5.
            float ringProg = Clamp01((t - RingStagger * index) / RingSeconds);
            // A ring that has not started or has finished reports zero alpha, so callers can sum
            // or max over every index without extra checks.
            if (t < RingStagger * index || ringProg >= 1f)
            {
                return (0f, CrossingRingMaxSideCells);
            }
            return (1f - ringProg * ringProg, BeamPulseSideCells + (CrossingRingMaxSideCells - BeamPulseSideCells) * (float)System.Math.Sqrt(ringProg));
        }

        /// <summary>One upward ember spark of crossing(t) — index = which ember (0..4).</summary>
        public static (float X, float Y, float Alpha) CrossingEmber(int i, float t)
        {
            // The ember index comes first and the time second, the reverse of CrossingRing.
            float prog = Clamp01(t / CrossingEmberSeconds);
            if (t >= CrossingEmberSeconds)
            {
                return (0f, 0f, 0f);
            }
            // Embers are spaced 2π/5 rad apart, starting at 0.4 rad.
            float ang = i * 2f * Mathf.PI / CrossingEmberCount + 0.4f;
            float size = CrossingEmberReachCells * (0.7f + 0.3f * ((i * 5) % 5) / 5f);
            float r = size * (float)System.Math.Sqrt(prog);
            // The radial Y is halved, and an arch of up to 0.225 cells (rise × sin(π·prog) × 0.5)
            // lifts each ember mid-life; alpha is 1 − prog².
            return ((float)System.Math.Cos(ang) * r,
                (float)System.Math.Sin(ang) * r * 0.5f + CrossingEmberRiseCells * (float)System.Math.Sin(System.Math.PI * prog) * 0.5f,
                1f - prog * prog);
        }

        /// <summary>
        /// Largest visual extent of crossing(t), in cells: flash, glow, star, shards, rings and embers.
        /// </summary>
        public static float CrossingExtent(float t, int rayCount)
        {
            // Half of each side serves as a radius; parts with zero alpha do not count, so the
            // extent shrinks as parts finish.
            var f = Crossing(t);
            float ext = 0f;
            if (f.FlashAlpha > 0f) ext = Mathf.Max(ext, f.FlashSide * 0.5f);
            if (f.GlowAlpha > 0f) ext = Mathf.Max(ext, CrossingGlowSideCells * 0.5f);
            if (f.StarAlpha > 0f) ext = Mathf.Max(ext, f.StarSide * 0.5f);
            if (f.ShardAlpha > 0f) ext = Mathf.Max(ext, f.ShardSpread + CrossingShardSideCells * 0.5f);
            // Three rings with three or more rays, otherwise two; CrossingPower uses the same
            // rule.
            int rings = rayCount >= 3 ? 3 : 2;
            for (int i = 0; i < rings; i++)
            {
                var ring = CrossingRing(t, i);
                if (ring.Alpha > 0f) ext = Mathf.Max(ext, ring.Side * 0.5f);
            }
            for (int i = 0; i < CrossingEmberCount; i++)
            {
                var e = CrossingEmber(i, t);
                // An ember reaches out by its distance from the centre plus half its own side.
                if (e.Alpha > 0f) ext = Mathf.Max(ext, Mathf.Sqrt(e.X * e.X + e.Y * e.Y) + CrossingEmberSideCells * 0.5f);
            }
            return ext;
        }

        /// <summary>
        /// Σ(alpha × area) of crossing(t) — the light power the burst can push at the terrain floor.
        /// </summary>
        public static float CrossingPower(float t, int rayCount)
        {
            var f = Crossing(t);
            // Each term is alpha × side². The glow area is halved and the shards are multiplied by
            // the shard count; rings are weighted by 0.3 below.
            float power = f.FlashAlpha * f.FlashSide * f.FlashSide
                + f.GlowAlpha * CrossingGlowSideCells * CrossingGlowSideCells * 0.5f
                + f.StarAlpha * f.StarSide * f.StarSide
                + CrossingShardCount * f.ShardAlpha * CrossingShardSideCells * CrossingShardSideCells;
            int rings = rayCount >= 3 ? 3 : 2;
            for (int i = 0; i < rings; i++)
            {
                var ring = CrossingRing(t, i);
                power += 0.3f * ring.Alpha * ring.Side * ring.Side;
            }
            for (int i = 0; i < CrossingEmberCount; i++)
            {
                power += CrossingEmber(i, t).Alpha * CrossingEmberSideCells * CrossingEmberSideCells;
            }
            return power;
        }

        /// <summary>
        /// crack600 light power at time t: its glow plus its shards.
        /// </summary>
        public static float Crack600Power(float t)
        {
            // At t = 0.15: 0.588 × (0.9 × 0.868)² + 3 × 0.75 × 0.16 ≈ 0.36 + 0.36 ≈ 0.72.
            var c = Crack600(t);
            return c.Alpha * (Crack600SideCells * c.Scale) * (Crack600SideCells * c.Scale)
                + 3f * c.ShardAlpha * Crack600ShardSideCells * Crack600ShardSideCells;
        }

        /// <summary>
        /// A NaN input fails both comparisons and is returned unchanged.
        /// </summary>
        private static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);

        public static int SeedFrame(float elapsed, float phaseSeed)
        {
            // Negative elapsed counts as 0, and phaseSeed is truncated toward zero. For elapsed
            // 0.3 and phaseSeed 1: floor(2.4) + 1 = 3.
            int frame = Mathf.FloorToInt(Mathf.Max(0f, elapsed) * SeedFlickerFps) + (int)phaseSeed;
            // The double modulo keeps the result in 0..1 when the sum is negative: −3 gives (−1 +
            // 2) % 2 = 1.
            return (frame % SeedFrameCount + SeedFrameCount) % SeedFrameCount;
        }

        /// <summary>The final second lets everything fade in step.</summary>
        public static float SeedFade(float elapsed, float duration)
        {
            // A zero, negative or NaN duration means no fade, so everything stays at 1.
            if (!(duration > 0f))
            {
                return 1f;
            }
            // Example: duration 5 and elapsed 4.5 give 0.5; elapsed past the duration gives 0.
            return Clamp01((duration - elapsed) / SeedFadeSeconds);
        }

        public static float SeedGlowAlpha(float elapsed, float phaseSeed, float fade)
        {
            // The glow swings between 0.5 and 1 before the fade multiplies it, and the fade is
            // applied after the clamp.
            return Clamp01(SeedGlowBaseAlpha + SeedGlowPulse * Mathf.Sin(elapsed * SeedGlowPulseRadiansPerSecond + phaseSeed)) * fade;
        }

        /// <summary>Arm readiness: dim until the arm time is reached, then full brightness.</summary>
        public static float SeedArmBrightness(float elapsed, float arm)
        {
            // The negated test also sends a NaN arm to full brightness.
            if (!(arm > 0f))
            {
                return 1f; // no arm phase → the prism is bright from the start
            }
            // The brightness rises linearly from 0.45 to 1 at the arm time. For arm 2 and elapsed
            // 1: 0.45 + 0.55 × 0.5 = 0.725.
            return SeedArmDimBrightness + SeedRimMaxAlpha * Clamp01(elapsed / arm);
        }

        /// <summary>
        /// The one-shot "matured" bump played at the arm boundary.
        /// </summary>
        public static float SeedArmPulse(float elapsed, float arm)
        {
            if (arm <= 0f) return 0f;
            // The bump spans the 0.25 s after arm and peaks at 1 at arm + 0.125 s; at any other
            // time it is 0.
            float t = (elapsed - arm) / SeedArmPulseSeconds;
            return t < 0f || t > 1f ? 0f : (float)System.Math.Sin(t * System.Math.PI);
        }

        public static float SeedRimAlpha(float fade)
        {
            // The fade should come from SeedFade, so the rim dims with the rest of the seed.
            return SeedRimMaxAlpha * fade;
        }

        /// <summary>The 0.6s dissolve — crystal shrinks out, chips pop, smoke curls.</summary>
        public static FizzleFrame Fizzle(float t)
        {
            // Resting fizzle: everything is invisible, the chips at full scale and the smoke at
            // its full rise.
            if (t >= FizzleSeconds)
            {
                return new FizzleFrame(true, 0f, 0f, 1f, 0f, 1f, 0f, FizzleSmokeRiseCells);
            }
            t = Mathf.Max(0f, t);
            float prismT = Clamp01(t / FizzlePrismEnd);
            float prismAlpha = 1f - prismT;
            // The prism squashes vertically from 1 to 0.35 over 0.3 s, and the same progress
            // becomes PrismGrey.
            float prismScaleY = 1f + (FizzlePrismEndScale - 1f) * prismT;
            float chipsT = Clamp01((t - FizzleChipsStart) / (FizzleSeconds - FizzleChipsStart));
            // The chips ramp up over 0.05 s, then fall as 1 − chipsT², scaled by 0.95.
            float chipsAlpha = FizzleChipsMaxAlpha * (t < FizzleChipsStart ? t / FizzleChipsStart : 1f - chipsT * chipsT);
            float chipsScale = FizzleChipsScaleStart + (FizzleChipsScaleEnd - FizzleChipsScaleStart) * (float)System.Math.Sqrt(chipsT);
            float smokeT = Clamp01(t / FizzleSeconds);
            // The smoke follows a sine arch that peaks at 0.28 at t = 0.3, while its rise grows
            // linearly to 0.5 cells.
            float smokeAlpha = FizzleSmokeMaxAlpha * (float)System.Math.Sin(smokeT * System.Math.PI);
            return new FizzleFrame(false, prismAlpha, prismScaleY, prismT, chipsAlpha, chipsScale, smokeAlpha, FizzleSmokeRiseCells * smokeT);
        }

        /// <summary>Beam(t).</summary>
        public readonly struct BeamFrame
        {
            public readonly bool Done;
            public readonly float Alpha;
            /// <summary>
            /// Multiplies the beam width: 1 at the start, 0.4 at the end.
            /// </summary>
            public readonly float WidthScale;
            /// <summary>
            /// The leading pulse's 0..1 progress along the beam.
            /// </summary>
            public readonly float Head;
            public readonly float PulseAlpha;
            public BeamFrame(bool done, float alpha, float width, float head, float pulseAlpha)
            {
                Done = done; Alpha = alpha; WidthScale = width; Head = head; PulseAlpha = pulseAlpha;
            }
        }

        /// <summary>Crack600(t).</summary>
        public readonly struct CrackFrame
        {
            public readonly bool Done;
            public readonly float Scale;
            public readonly float Alpha;
            public readonly float ShardSpread;
            public readonly float ShardAlpha;
            public CrackFrame(bool done, float scale, float alpha, float spread, float shardAlpha)
            {
                Done = done; Scale = scale; Alpha = alpha; ShardSpread = spread; ShardAlpha = shardAlpha;
            }
        }

        /// <summary>Crossing(t) — its star sprite is chosen by frame.</summary>
        public readonly struct CrossingFrame
        {
            public readonly bool Done;
            public readonly float FlashAlpha;
            public readonly float FlashSide;
            public readonly float GlowAlpha;
            /// <summary>
            /// 0 before 0.05 s, 1 afterwards and in the resting frame.
            /// </summary>
            public readonly int StarFrame;
            public readonly float StarAlpha;
            public readonly float StarSide;
            public readonly float ShardSpread;
            public readonly float ShardAlpha;
            public CrossingFrame(bool done, float flashAlpha, float flashSide, float glowAlpha,
                int starFrame, float starAlpha, float starSide, float shardSpread, float shardAlpha)
            {
                Done = done; FlashAlpha = flashAlpha; FlashSide = flashSide; GlowAlpha = glowAlpha;
                StarFrame = starFrame; StarAlpha = starAlpha; StarSide = starSide;
                ShardSpread = shardSpread; ShardAlpha = shardAlpha;
            }
        }

        /// <summary>Fizzle(t).</summary>
        public readonly struct FizzleFrame
        {
            public readonly bool Done;
            public readonly float PrismAlpha;
            public readonly float PrismScaleY;
            /// <summary>
            /// Carries the prism's 0..1 shrink progress.
            /// </summary>
            public readonly float PrismGrey;
            public readonly float ChipsAlpha;
            public readonly float ChipsScale;
            public readonly float SmokeAlpha;
            public readonly float SmokeRise;
            public FizzleFrame(bool done, float prismAlpha, float prismScaleY, float prismGrey,
                float chipsAlpha, float chipsScale, float smokeAlpha, float smokeRise)
            {
                Done = done; PrismAlpha = prismAlpha; PrismScaleY = prismScaleY; PrismGrey = prismGrey;
                ChipsAlpha = chipsAlpha; ChipsScale = chipsScale; SmokeAlpha = smokeAlpha; SmokeRise = smokeRise;
            }
        }
    }
}
