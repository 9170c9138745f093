/*
 * Stateless timing and shaping curves for a shield bubble. There is a light-pillar cast phase
 * sampled by t, and a forming, idling bubble sampled by ft. Hit reactions are sampled by seconds
 * since the last hit, crack stages by the share of shield used, and a shatter or timeout ending
 * uses flying shards and rising motes. No method keeps state: the caller owns every clock and
 * passes the elapsed time in, so any frame can be sampled in any order. Most alpha curves return
 * exactly 0 outside their active window.
 */
using UnityEngine;
namespace Zalrotro.Presentation.Runtime.Vfx
{
    public static class SanctifiedShieldPhases
    {
        /// <summary>
        /// Times are in seconds. FormStartSelf also marks where RimFlash starts on the form clock.
        /// </summary>
        public const float FormStartSelf = 0.35f;
        public const float FormStartAlly = 0.45f;
        public const float FormSeconds = 0.50f;
        public const float FormScaleFrom = 0.60f;
        public const float FormScaleOvershoot = 1.04f;
        public const float HitSparkSeconds = 0.30f;
        public const float RimBrightenSeconds = 0.15f;
        public const float HitPeakSeconds = 0.05f;
        public const float WobbleSeconds = 0.20f;
        public const float WobbleAmount = 0.035f;
        public const float ShatterSeconds = 0.70f;
        public const float ShatterTotalSeconds = 1.50f;
        public const float TimeoutSeconds = 0.60f;
        public const float TimeoutTotalSeconds = 1.30f;
        public const float FlashSeconds = 0.08f;
        /// <summary>
        /// Alpha ranges and breathing periods for the fill, rim and glow layers of the idle bubble.
        /// </summary>
        public const float FillAlphaMin = 0.85f;
        public const float FillAlphaMax = 1.00f;
        public const float FillPeriodSeconds = 3.0f;
        public const float RimAlphaBase = 0.9f;
        public const float RimAlphaBright = 1.00f;
        public const float GlowAlphaMin = 0.55f;
        public const float GlowAlphaMax = 0.75f;
        public const float GlowPeriodSeconds = 2.4f;
        public const float CrackAlpha = 0.9f;

        /// <summary>
        /// Sizes are in grid cells. Counts fix how many streaks, sparkles, shards and motes the
        /// curves below are indexed over.
        /// </summary>
        public const float MinDiameterCells = 2.5f;
        public const float BodyHeightScale = 1.08f;
        public const float CentreHeightFraction = 0.42f;
        public const float RingContentCells = 1.6f;
        public const float RingFraction = 0.859f;
        public const float FeetRimScale = 1.07f;
        public const float FeetRimAlpha = 0.5f;
        public const float HitStarCells = 1.65f;
        public const float HitDiscCells = 0.9f;
        public const float StarFraction = 0.836f;
        public const float SparkleContentCells = 0.28f;
        public const float SparkleFraction = 0.766f;
        public const float Stage2FillFactor = 0.85f;
        public const float MoteRiseCells = 0.9f;
        public const float MoteLifeSeconds = 0.9f;
        public const int PillarStreakCount = 6;
        public const int LastingSparkleCount = 6;
        public const int ShardCount = 12;
        public const int ShatterMoteCount = 24;
        public const int TimeoutMoteCount = 12;

        /// <summary>
        /// Crack stage thresholds on used fraction, and the pillar window on the cast clock t.
        /// </summary>
        public const float Stage1UsedFraction = 0.35f;
        public const float Stage2UsedFraction = 0.65f;
        public const float PillarStart = 0.15f;
        public const float PillarEnd = 0.75f;
        public const float PillarPeakT = 0.35f;
        public const float PillarPeakAlpha = 0.9f;

        /// <summary>
        /// Never smaller than 2.5 cells. A body height of 2 gives 2.16, so 2.5 is used; a body
        /// height of 3 gives 3.24.
        /// </summary>
        public static float BubbleDiameter(float bodyHeight) =>
            Mathf.Max(MinDiameterCells, bodyHeight * BodyHeightScale);

        /// <summary>
        /// Bubble centre sits at 42% of its diameter, e.g. 1.05 for a 2.5-cell bubble.
        /// </summary>
        public static float CentreHeight(float diameter) => diameter * CentreHeightFraction;

        public static float BeamAlpha(float t)
        {
            // Triangle pulse: 0 outside the open window (0.15, 0.75), rising linearly to 0.9 at
            // 0.35 and back to 0 at 0.75. For example t = 0.25 gives 0.9 × 0.5 = 0.45.
            if (t <= PillarStart || t >= PillarEnd) return 0f;
            if (t < PillarPeakT) return PillarPeakAlpha * ((t - PillarStart) / (PillarPeakT - PillarStart));
            return PillarPeakAlpha * (1f - (t - PillarPeakT) / (PillarEnd - PillarPeakT));
        }

        public static float CoreBeamAlpha(float t)
        {
            // Trapezoid for the beam core: 0 up to 0.15, ramps to 1 by 0.30, holds until 0.60,
            // then falls to 0 at 0.80.
            if (t <= PillarStart || t >= 0.80f) return 0f;
            if (t < 0.30f) return (t - PillarStart) / 0.15f;
            if (t < 0.60f) return 1f;
            return 1f - (t - 0.60f) / 0.20f;
        }

        /// <summary>
        /// Smoothly goes from 0 to 1 between t = 0.15 and 0.35, and stays at 1 afterwards.
        /// </summary>
        public static float BeamRise(float t) =>
            Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - PillarStart) / (PillarPeakT - PillarStart)));

        /// <summary>
        /// Streak i starts 0.05 s later than streak i−1 and runs for 0.4 s. So streak 0 covers
        /// 0.15–0.55 and streak 5 covers 0.40–0.80.
        /// </summary>
        public static float StreakProgress(int i, float t) =>
            Mathf.Clamp01((t - (PillarStart + HitPeakSeconds * i)) / 0.40f);

        public static float StreakAlpha(int i, float t)
        {
            float p = StreakProgress(i, t);
            // Sine hump over the streak's run: 0 at both ends, 1 at the middle.
            return p <= 0f || p >= 1f ? 0f : Mathf.Sin(Mathf.PI * p);
        }

        /// <summary>
        /// Spreads the six streaks symmetrically, from −0.45 for i = 0 to +0.45 for i = 5 in steps
        /// of 0.18.
        /// </summary>
        public static float StreakOffset(int i) => (i - 2.5f) * 0.18f;

        /// <summary>
        /// Floor ring grows linearly from 1.2 to 2.4 across the pillar window and holds at either
        /// end.
        /// </summary>
        public static float FloorRingAcross(float t) =>
            Mathf.Lerp(1.2f, 2.4f, Mathf.Clamp01((t - PillarStart) / (PillarEnd - PillarStart)));

        public static float RingAlpha(float t)
        {
            if (t <= PillarStart || t >= PillarEnd) return 0f;
            // p is normalised over the window. Alpha reaches 0.9 once p hits 0.15 (t = 0.24),
            // holds until halfway (t = 0.45), then falls linearly to 0 at t = 0.75.
            float p = (t - PillarStart) / (PillarEnd - PillarStart);
            return p < 0.5f ? PillarPeakAlpha * Mathf.Clamp01(p / 0.15f) : PillarPeakAlpha * (1f - (p - 0.5f) / 0.5f);
        }

        /// <summary>
        /// Fades in from t = 0.15 over 0.25 s up to 0.5, and stays there.
        /// </summary>
        public static float FeetRimAlphaAt(float t) => FeetRimAlpha * Mathf.Clamp01((t - PillarStart) / 0.25f);

        /// <summary>
        /// The form clock ft maps to 0..1 over 0.5 s.
        /// </summary>
        public static float FormProgress(float ft) => Mathf.Clamp01(ft / FormSeconds);

        /// <summary>
        /// The first 70% of forming (0.35 s) eases out from 0.6 to the 1.04 overshoot; the rest
        /// smoothsteps back to exactly 1. For example ft = 0.175 gives p = 0.35, e = 0.5, ease
        /// 0.75, scale 0.6 + 0.44 × 0.75 = 0.93.
        /// </summary>
        public static float FormScale(float ft)
        {
            float p = FormProgress(ft);
            const float overshootSpan = 0.70f;
            if (p < overshootSpan)
            {
                float e = p / overshootSpan;
                return Mathf.Lerp(FormScaleFrom, FormScaleOvershoot, 1f - (1f - e) * (1f - e));
            }
            return Mathf.Lerp(FormScaleOvershoot, 1f,
                Mathf.SmoothStep(0f, 1f, (p - overshootSpan) / (1f - overshootSpan)));
        }

        /// <summary>
        /// Linear fade-in over 0.3 s. It multiplies the fill, rim, glow and sparkle alphas, so all
        /// of them are 0 at ft = 0.
        /// </summary>
        public static float FormAlpha(float ft) => Mathf.Clamp01(ft / HitSparkSeconds);

        /// <summary>
        /// Zero until ft 0.35, ramps to 1 at 0.50, then falls to 0 at 0.70. For example ft = 0.6
        /// gives 0.5.
        /// </summary>
        public static float RimFlash(float ft)
        {
            if (ft <= FormStartSelf || ft >= ShatterSeconds) return 0f;
            if (ft < 0.50f) return (ft - FormStartSelf) / RimBrightenSeconds;
            return 1f - (ft - 0.50f) / 0.20f;
        }

        public static float TopCrossAlpha(float ft)
        {
            // Sine hump between ft 0.6 and 1.0, peaking at 0.8. The matching scale grows from 0.6
            // to 1.2 over the same window.
            if (ft <= 0.60f || ft >= 1.00f) return 0f;
            return Mathf.Sin(Mathf.PI * (ft - 0.60f) / 0.40f);
        }

        public static float TopCrossScale(float ft) => Mathf.Lerp(0.60f, 1.20f, Mathf.Clamp01((ft - 0.60f) / 0.40f));

        public static float FillAlpha(float ft)
        {
            // Breathes between 0.85 and 1.0 with a 3 s period, gated by the form fade-in.
            float wave = 0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * ft / FillPeriodSeconds);
            return Mathf.Lerp(FillAlphaMin, FillAlphaMax, wave) * FormAlpha(ft);
        }

        public static float RimAlpha(float ft, float sinceHit)
        {
            // A negative sinceHit gives no pop. A fresh hit puts the rim at full 1.0, and it
            // decays back to 0.9 over 0.15 s.
            float pop = sinceHit >= 0f && sinceHit < RimBrightenSeconds
                ? 1f - sinceHit / RimBrightenSeconds : 0f;
            return Mathf.Lerp(RimAlphaBase, RimAlphaBright, pop) * FormAlpha(ft);
        }

        /// <summary>
        /// Stage 2 and above flutter at 6 Hz between 0.50 and 0.75; lower stages breathe between
        /// 0.55 and 0.75 every 2.4 s. The result is then pulled toward 1 by whichever is larger:
        /// the hit boost, which decays over 0.2 s, or RimFlash. For example, with no hit at ft 0.6,
        /// RimFlash is 0.5, so the glow sits halfway between breath and 1.
        /// </summary>
        public static float GlowAlpha(float ft, float sinceHit, int stage = 0)
        {
            const float flutterHz = 6f;
            float breath = stage >= 2
                ? Mathf.Lerp(0.50f, 0.75f, 0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * flutterHz * ft))
                : Mathf.Lerp(GlowAlphaMin, GlowAlphaMax, 0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * ft / GlowPeriodSeconds));
            float boost = sinceHit >= 0f && sinceHit < WobbleSeconds
                ? 1f - sinceHit / WobbleSeconds : 0f;
            return Mathf.Max(Mathf.Lerp(breath, 1f, Mathf.Max(boost, RimFlash(ft))), 0f) * FormAlpha(ft);
        }

        /// <summary>
        /// The six sparkles sit 60° apart and all orbit at 14°/s; odd indices get an extra 20°. For
        /// example i = 1 at t = 0 is at 80°.
        /// </summary>
        public static float SparkleAngle(int i, float t) =>
            360f * i / LastingSparkleCount + 14f * t + 20f * (i % 2);

        /// <summary>
        /// With six sparkles, indices 4 and 5 are cyan.
        /// </summary>
        public static bool SparkleIsCyan(int i) => i >= LastingSparkleCount - 2;

        public static float SparkleAlpha(int i, float t)
        {
            // Twinkles between 0.45 and 1.0 with a 1.9 s period, each index shifted by 0.37 of a
            // cycle, times the form fade-in on the same t.
            return FormAlpha(t)
                * Mathf.Lerp(0.45f, 1.00f, 0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * (t / 1.9f + i * 0.37f)));
        }

        public static float HitSparkAlpha(float sinceHit)
        {
            // Rises to 1 in 0.05 s, then falls linearly to 0 at 0.30 s.
            if (sinceHit < 0f || sinceHit >= HitSparkSeconds) return 0f;
            if (sinceHit < HitPeakSeconds) return sinceHit / HitPeakSeconds;
            return 1f - (sinceHit - HitPeakSeconds) / 0.25f;
        }

        /// <summary>
        /// Grows linearly from 0.6 to 1.3 over 0.3 s, then holds at 1.3.
        /// </summary>
        public static float HitSparkScale(float sinceHit) =>
            Mathf.Lerp(0.6f, TimeoutTotalSeconds, Mathf.Clamp01(sinceHit / HitSparkSeconds));

        public static float Wobble(float sinceHit)
        {
            // Scale factor: 1 outside the 0.2 s window, bulging to 1.035 at 0.1 s.
            if (sinceHit < 0f || sinceHit >= WobbleSeconds) return 1f;
            return 1f + WobbleAmount * Mathf.Sin(Mathf.PI * sinceHit / WobbleSeconds);
        }

        /// <summary>
        /// Normalises the direction (dx, dy) and scales each axis by rx and ry. For example (3, 4)
        /// with rx = 2 and ry = 1 gives (1.2, 0.8). A near-zero direction falls back to the given
        /// angle.
        /// </summary>
        public static Vector2 RimPoint(float dx, float dy, float rx, float ry, float fallbackDegrees)
        {
            float magnitude = Mathf.Sqrt(dx * dx + dy * dy);
            if (magnitude < 1e-4f)
            {
                float a = fallbackDegrees * Mathf.Deg2Rad;
                dx = Mathf.Cos(a);
                dy = Mathf.Sin(a);
                magnitude = 1f;
            }
            return new Vector2(dx / magnitude * rx, dy / magnitude * ry);
        }

        /// <summary>
        /// Hit 0 gives 35°, hit 1 gives 102°, hit 2 gives 169°. The value is not wrapped; cos and
        /// sin handle angles past 360°.
        /// </summary>
        public static float FallbackHitAngle(int hitNumber) => 35f + 67f * hitNumber;

        /// <summary>
        /// Negative inputs count as 0 before summing.
        /// </summary>
        public static int InitialCapacity(int firstAbsorbed, int remainingCapacity) =>
            Mathf.Max(0, firstAbsorbed) + Mathf.Max(0, remainingCapacity);

        /// <summary>
        /// Takes the larger of two measures: hits used and capacity used. Each measure is skipped
        /// when its denominator is 0 or less. For example, 1 of 4 hits left gives 0.75 and 60 of
        /// 100 capacity left gives 0.4, so the result is 0.75. If both denominators are 0, the
        /// result is 0.
        /// </summary>
        public static float UsedFraction(int remainingHits, int shieldHits, int remainingCapacity, int initialCapacity)
        {
            float used = 0f;
            if (shieldHits > 0) used = Mathf.Max(used, 1f - Mathf.Clamp01((float)remainingHits / shieldHits));
            if (initialCapacity > 0) used = Mathf.Max(used, 1f - Mathf.Clamp01((float)remainingCapacity / initialCapacity));
            return Mathf.Clamp01(used);
        }

        /// <summary>
        /// Below 0.35 is stage 0, from 0.35 is stage 1, from 0.65 is stage 2. For example 0.75
        /// gives stage 2.
        /// </summary>
        public static int CrackStage(float usedFraction)
        {
            if (usedFraction >= Stage2UsedFraction) return 2;
            if (usedFraction >= Stage1UsedFraction) return 1;
            return 0;
        }

        /// <summary>
        /// The 12 shards sit 30° apart starting at 12°; odd shards are nudged 7° further.
        /// </summary>
        public static float ShardAngle(int i) => 12f + 360f * i / ShardCount + (i % 2 == 0 ? 0f : 7f);

        /// <summary>
        /// Radial distance eases out from r to 2r over 0.7 s and then holds. The drop of 1.2·t² is
        /// unclamped, so shards keep falling. At t = 0.35: p = 0.5, distance is 1.75r, and the drop
        /// is about 0.147.
        /// </summary>
        public static Vector2 ShardOffset(int i, float t, float r)
        {
            float p = Mathf.Clamp01(t / ShatterSeconds);
            float a = ShardAngle(i) * Mathf.Deg2Rad;
            float out1 = r * (1f + (1f - (1f - p) * (1f - p)));
            return new Vector2(Mathf.Cos(a) * out1, Mathf.Sin(a) * out1 - 1.20f * t * t);
        }

        /// <summary>
        /// Fully opaque until 0.3 s, linear to 0 at 0.7 s.
        /// </summary>
        public static float ShardAlpha(float t)
        {
            if (t < 0f || t >= ShatterSeconds) return 0f;
            return 1f - Mathf.Clamp01((t - HitSparkSeconds) / (ShatterSeconds - HitSparkSeconds));
        }

        /// <summary>
        /// Sizes cycle through 0.5, 0.56, 0.62, 0.68.
        /// </summary>
        public static float ShardSize(int i) => 0.5f + 0.06f * (i % 4);

        /// <summary>
        /// Start angle is i × 47°. Even shards spin at +300°/s, odd shards at −240°/s.
        /// </summary>
        public static float ShardSpin(int i, float t) => i * 47f + t * (i % 2 == 0 ? 300f : -240f);

        /// <summary>
        /// Art variants cycle 0, 1, 2.
        /// </summary>
        public static int ShardArt(int i) => i % 3;

        /// <summary>
        /// Starts at 0.6 and drops to 0 over 0.08 s.
        /// </summary>
        public static float FlashAlpha(float t)
        {
            if (t < 0f || t >= FlashSeconds) return 0f;
            return 0.6f * (1f - t / FlashSeconds);
        }

        /// <summary>
        /// Fades from 1 to 0 over 0.6 s and stays at 0.
        /// </summary>
        public static float TimeoutAlpha(float endElapsed) => 1f - Mathf.Clamp01(endElapsed / TimeoutSeconds);

        /// <summary>
        /// Shatter uses 24 motes over 1.5 s; timeout uses 12 motes over 1.3 s.
        /// </summary>
        public static int MoteCount(bool shatter) => shatter ? ShatterMoteCount : TimeoutMoteCount;

        public static float MoteTotal(bool shatter) => shatter ? ShatterTotalSeconds : TimeoutTotalSeconds;

        /// <summary>
        /// Start times spread over total minus the 0.9 s life, so the last mote ends exactly at
        /// total. The 1.7 power bunches the early starts. With 24 motes over 1.5 s, mote 23 starts
        /// at 0.6 s and mote 12 at about 0.20 s. When n is 1 or less, start is 0, which also avoids
        /// dividing by zero.
        /// </summary>
        public static float MoteStart(int i, int n, float total)
        {
            if (n <= 1) return 0f;
            return (total - MoteLifeSeconds) * Mathf.Pow((float)i / (n - 1), 1.7f);
        }

        public static float MoteProgress(int i, int n, float total, float t) =>
            Mathf.Clamp01((t - MoteStart(i, n, total)) / MoteLifeSeconds);

        public static float MoteAlpha(int i, int n, float total, float t)
        {
            // Sine hump over the 0.9 s life, times a flicker between 0.4 and 1.0 at 3.1 Hz with a
            // per-index phase.
            float p = MoteProgress(i, n, total, t);
            if (p <= 0f || p >= 1f) return 0f;
            return Mathf.Sin(Mathf.PI * p) * (0.7f + 0.3f * Mathf.Sin(2f * Mathf.PI * (t * 3.1f + i * 0.43f)));
        }

        public static Vector2 MoteOffset(int i, int n, float total, float t, float r)
        {
            float p = MoteProgress(i, n, total, t);
            // Angle is evenly spaced plus 23° and 31° × (i % 3). The (i × 7 % 5) / 4 term runs
            // 0..1, putting radius between 0.45r and 0.85r; for example i = 1 gives 0.65r. Motes
            // sway sideways by up to 0.08 and rise 0.9 cells over their life.
            float a = (23f + 360f * i / n + 31f * (i % 3)) * Mathf.Deg2Rad;
            float rr = r * (0.45f + 0.4f * ((i * 7 % 5) / 4f));
            return new Vector2(
                Mathf.Cos(a) * rr + 0.08f * Mathf.Sin(5f * p + i),
                Mathf.Sin(a) * rr + MoteRiseCells * p);
        }

        /// <summary>
        /// Every third mote (i = 2, 5, 8, …) is cyan.
        /// </summary>
        public static bool MoteIsCyan(int i) => i % 3 == 2;
    }
}
