using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Pure phase & geometry math for the Warlock's
    /// <c>nirvanasJudgment</c> release (<c>art/vfx/skills/nirvanas-judgment.md</c>,
    /// the flagship exception). The fist strikes the target
    /// at 0.12 s (additive star, dash streak, column, shockwave ring,
    /// debris, crater and dust), or — on a miss — shatters into faint
    /// shards in place.
    /// </summary>
    public static class NirvanaReleasePhases
    {
        /// <summary>Signature registry key.</summary>
        public const string SkillId = "nirvanasJudgment";

        // ---- Timeline (seconds from release; th = seconds since impact).
        public const float HitDelay = 0.12f;           // fist travel
        public const float FistContentCells = 1.4f;
        public const float FistScaleStart = 0.6f;
        public const float FistHoldAfterHit = 0.04f;

        public const float DashLengthFactor = 0.4f;
        public const float DashMinLength = 0.8f;
        public const float DashFadeSeconds = 0.06f;

        public const float StarCells = 2.4f;
        public const float StarSeconds = 0.15f;

        public const float ColumnHeightCells = 6.0f;
        public const float ColumnRiseSeconds = 0.10f;
        public const float ColumnHoldSeconds = 0.30f;
        public const float ColumnFadeSeconds = 0.40f;
        public const float ColumnBodyAlphaCap = 0.35f;
        public const float ColumnBodyZoneCells = 2.3f;
        public const float ColumnAddAlpha = 0.8f;
        public const float ColumnEdgeAlpha = 0.9f;
        public const float RingStartCells = 0.5f;
        public const float RingEndCells = 3.0f;
        public const float RingSeconds = 0.45f;
        public const float RingAlpha = 0.85f;

        public const int DebrisCount = 8;
        public const float DebrisSeconds = 0.8f;
        public const float DebrisMinCells = 1.0f;
        public const float DebrisMaxCells = 2.5f;
        public const float DebrisPeakCells = 1.3f;
        public const float DebrisSizeMin = 0.25f;
        public const float DebrisSizeMax = 0.35f;

        public const float CraterCells = 1.6f;
        public const float CraterStart = 0.9f;
        public const float CraterFadeIn = 0.25f;
        public const float CraterHoldUntil = 3.0f;
        public const float CraterEnd = 3.6f;
        public const float CraterAlpha = 0.9f;

        public const int DustCount = 2;
        public const float DustCells = 1.4f;
        public const float DustStart = 0.9f;
        public const float DustSeconds = 2.0f;
        public const float DustDriftCells = 0.3f;
        public const float DustAlphaCap = 0.45f;
        public const float DustSideOffsetCells = 0.55f;

        public const float ShatterCells = 1.2f;
        public const float ShatterSeconds = 0.35f;
        public const float ShatterStarCells = 1.0f;
        public const float ShatterStarSeconds = 0.15f;

        public const float ImpulseCells = 0.18f;
        public const float ImpulseSeconds = 0.25f;

        // ---- Source pixel pivots (art/vfx/skills/nirvanas-judgment.md).
        public const float FistFx = 0.771f;
        public const float DashFx = 0.582f;
        public const float StarFx = 0.805f;
        public const float ColumnFx = 0.859f;
        public const float ColumnFy = 0.492f;
        public const float ColumnPivotY = 0.014f;
        public const float ColumnEdgeFx = 0.891f;
        public const float ColumnEdgeFy = 0.699f;
        public const float ColumnEdgePivotY = 0.014f;
        public const float RingFx = 0.891f;
        public const float ShatterFx = 0.891f;
        public const float CraterFx = 0.893f;
        public const float DustFx = 0.895f;

        /// <summary>Pivot per debris rock sprite (see <see cref="DebrisArt"/>).</summary>
        public static readonly float[] RockFx = { 0.891f, 0.656f, 0.891f };

        /// <summary>
        /// The resolved release outcome: hit ⇔ DamageDealtEvent(Source=Skill)
        /// with Amount &gt; 0 from the caster to a non-caster entity; center is
        /// that entity, else the recorded cast target (miss impacts there).
        /// </summary>
        public readonly struct Outcome
        {
            public readonly bool Hit;
            public readonly EntityId Center;
            public Outcome(bool hit, EntityId center) { Hit = hit; Center = center; }
        }

        /// <summary>
        /// Only the first qualifying event counts: it must come from the caster, hit someone else,
        /// be Skill damage, and have a positive amount. A null or empty batch resolves to a miss at
        /// the cast target.
        /// </summary>
        public static Outcome Resolve(IReadOnlyList<ISimEvent> batch, EntityId caster, EntityId castTarget)
        {
            if (batch != null)
            {
                for (int i = 0; i < batch.Count; i++)
                {
                    if (!(batch[i] is DamageDealtEvent d)) continue;
                    if (!d.AttackerId.Equals(caster)) continue;
                    if (d.TargetId.Equals(caster)) continue;
                    if (d.Source != DamageSource.Skill || d.Amount <= 0) continue;
                    return new Outcome(true, d.TargetId);
                }
            }
            return new Outcome(false, castTarget);
        }

        /// <summary>Total seconds a release owns the fixed tick (hit waits
        /// for the crater's end; miss only for the shatter).</summary>
        public static float TotalSeconds(bool hit)
            => hit ? CraterEnd : HitDelay + Mathf.Max(ShatterSeconds, ShatterStarSeconds);

        /// <summary>Seconds since impact (negative before the hit).</summary>
        public static float Local(float t) => t - HitDelay;

        // ---- Phase A: Charge (0 .. HitDelay) ----

        /// <summary>0 at departure → 1 exactly when the fist reaches the
        /// target (linear travel).</summary>
        public static float FlightProgress(float t) => Mathf.Clamp01(t / HitDelay);

        public static float FistScale(float t) => Mathf.Lerp(FistScaleStart, 1f, FlightProgress(t));

        /// <summary>Opaque through the flight; the hit path then fades over
        /// FistHoldAfterHit, the miss path vanishes at impact.</summary>
        public static float FistAlpha(float t, bool hit)
        {
            if (t < 0f) return 0f;
            if (t < HitDelay) return 1f;
            // A miss hides the fist the moment it arrives so the shatter sprite can replace it.
            if (!hit || t >= HitDelay + FistHoldAfterHit) return 0f;
            return 1f - (t - HitDelay) / FistHoldAfterHit;
        }

        public static float DashLength(float distanceCells)
            => Mathf.Max(DashMinLength, distanceCells * DashLengthFactor);

        /// <summary>Visible through the flight, fading over
        /// DashFadeSeconds from the impact instant.</summary>
        public static float DashAlpha(float t)
        {
            if (t < 0f) return 0f;
            if (t < HitDelay) return 1f;
            // The dash is gone 0.06 s after impact, 0.18 s after release.
            return Mathf.Clamp01(1f - (t - HitDelay) / DashFadeSeconds);
        }

        /// <summary>Star fades 1 → 0 over StarSeconds from the impact.</summary>
        public static float StarAlpha(float th)
        {
            if (th < 0f || th >= StarSeconds) return 0f;
            return 1f - th / StarSeconds;
        }

        /// <summary>0.5 → 1.0 over the first half of the star's life.</summary>
        public static float StarScale(float th)
            => Mathf.Lerp(0.5f, 1f, Mathf.Clamp01(th / (StarSeconds * 0.5f)));

        // ---- Phase B: Impact (up to CraterEnd) ----

        /// <summary>Column visible span from the impact instant.</summary>
        public static float ColumnTotal => ColumnRiseSeconds + ColumnHoldSeconds + ColumnFadeSeconds;

        public static float ColumnHeight(float th)
        {
            if (th < 0f || th >= ColumnTotal) return 0f;
            // The column reaches its full 6 cells within 0.1 s and then holds its height while the
            // alpha fades.
            return ColumnHeightCells * Mathf.Clamp01(th / ColumnRiseSeconds);
        }

        public static float ColumnAlpha(float th)
        {
            if (th < 0f || th >= ColumnTotal) return 0f;
            float fadeStart = ColumnRiseSeconds + ColumnHoldSeconds;
            if (th < fadeStart) return 1f;
            // Fading starts 0.4 s after impact and reaches zero at ColumnTotal, 0.8 s.
            return 1f - (th - fadeStart) / ColumnFadeSeconds;
        }

        public static float ColumnWidthScale(float th)
            => Mathf.Lerp(FistScaleStart, 1f, Mathf.Clamp01(th / ColumnRiseSeconds));

        /// <summary>Ring width in cells: RingStart → RingEnd over 0.45 s,
        /// quadOut (ease = 1 − (1 − t)²).</summary>
        public static float RingCells(float th)
        {
            if (th < 0f || th >= RingSeconds) return 0f;
            float u = Mathf.Clamp01(th / RingSeconds);
            return Mathf.Lerp(RingStartCells, RingEndCells, 1f - (1f - u) * (1f - u));
        }

        /// <summary>0.85 → 0 over the ring's full life.</summary>
        public static float RingFade(float th)
        {
            if (th < 0f || th >= RingSeconds) return 0f;
            return RingAlpha * (1f - Mathf.Clamp01(th / RingSeconds));
        }

        /// <summary>
        /// Each of the 8 rocks sits on a 45 degree spoke, nudged by -18, 0 or +18 degrees; k = 1
        /// gives 45 + 18 * (2 - 1) = 63 degrees.
        /// </summary>
        public static float DebrisAngleDegrees(int k) => k * 45f + 18f * ((k * 5 % 3) - 1);

        /// <summary>
        /// The golden-ratio step spreads the distances unevenly: k = 1 gives fraction 0.618, so 1.0
        /// + 1.5 * 0.618, about 1.93 cells.
        /// </summary>
        public static float DebrisDistance(int k) => Mathf.Lerp(DebrisMinCells, DebrisMaxCells, (k * 0.618f) % 1f);

        public static float DebrisSize(int k) => Mathf.Lerp(DebrisSizeMin, DebrisSizeMax, (k * 0.382f + 0.2f) % 1f);

        public static int DebrisArt(int k) => k % 3;

        public static float DebrisOut(int k, float th)
        {
            if (th < 0f || th >= DebrisSeconds) return 0f;
            return DebrisDistance(k) * (th / DebrisSeconds);
        }

        /// <summary>Parabola 4h(1−h) peaking at half the debris life, up to
        /// DebrisPeakCells scaled per fragment.</summary>
        public static float DebrisHeight(int k, float th)
        {
            if (th < 0f || th >= DebrisSeconds) return 0f;
            float h = th / DebrisSeconds;
            // Even k peaks at 0.7 * 1.3 = 0.91 cells and odd k at 0.85 * 1.3, about 1.1 cells.
            float peak = DebrisPeakCells * (0.7f + 0.3f * ((k * 0.5f) % 1f));
            return peak * 4f * h * (1f - h);
        }

        public static float DebrisAlpha(float th)
        {
            if (th < 0f || th >= DebrisSeconds) return 0f;
            // The rocks stay opaque until 0.6 s and fade linearly to zero over the last 0.2 s of
            // their 0.8 s life.
            return th < 0.6f ? 1f : (DebrisSeconds - th) / 0.2f;
        }

        /// <summary>0 → 0.9 over 0.25 s, hold to 3.0 s, 0.9 → 0 by 3.6 s.</summary>
        public static float CraterFade(float t)
        {
            // Crater and dust times are on the release clock, not since impact, so they start 0.9
            // s after release, 0.78 s after the hit.
            if (t < CraterStart || t >= CraterEnd) return 0f;
            float local = t - CraterStart;
            if (local < CraterFadeIn) return 0.9f * (local / CraterFadeIn);
            if (t < CraterHoldUntil) return 0.9f;
            return 0.9f * (1f - (t - CraterHoldUntil) / (CraterEnd - CraterHoldUntil));
        }

        /// <summary>Dust life clock (shifted: 0 at t = DustStart).</summary>
        public static float DustLocal(float t) => t - DustStart;

        /// <summary>Rises toward the 0.45 cap over the first 15 % of life,
        /// then fades out linearly to zero at end of life.</summary>
        public static float DustAlpha(float t)
        {
            float age = DustLocal(t);
            if (age < 0f || age >= DustSeconds) return 0f;
            float f = age / DustSeconds;
            // The alpha peaks at age 0.3 s (f = 0.15) at 0.45 * 0.85, about 0.38, and reaches zero
            // at 2 s; the dust ends at t = 2.9 s, before CraterEnd.
            return DustAlphaCap * Mathf.Min(1f, f / 0.15f) * (1f - f);
        }

        public static float DustRise(float t) => DustDriftCells * Mathf.Clamp01(DustLocal(t) / DustSeconds);

        public static float DustScale(float t) => Mathf.Lerp(0.8f, 1.15f, Mathf.Clamp01(DustLocal(t) / DustSeconds));

        // ---- Miss (dissipation) ----

        /// <summary>Shards fade 1 → 0 over ShatterSeconds from the impact
        /// instant.</summary>
        public static float ShatterAlpha(float th)
        {
            if (th < 0f || th >= ShatterSeconds) return 0f;
            return 1f - th / ShatterSeconds;
        }

        public static float ShatterScale(float th)
            => Mathf.Lerp(FistScaleStart, 1f, Mathf.Clamp01(th / (ShatterSeconds * 0.5f)));

        public static float ShatterStarAlpha(float th)
        {
            if (th < 0f || th >= ShatterStarSeconds) return 0f;
            return 1f - th / ShatterStarSeconds;
        }

        public static float ShatterStarScale(float th)
            => Mathf.Lerp(0.5f, 1f, Mathf.Clamp01(th / (ShatterStarSeconds * 0.5f)));
    }
}
