/*
 * Computes, as pure functions of elapsed time, what a blizzard ground effect needs to draw:
 * per-layer alphas, spin angles, particle placements, pulse strength and arm texture coordinates.
 * Evaluate turns time since spawn into a Frame. Active handles the ramp-in and the weakening near
 * the end of the duration. Once an expiry time is supplied and reached, Evaluate fades the frame
 * from the moment of expiry over a residual window until it reports finished. Frame.UvScale feeds
 * ArmUv and Frame.GlintTravel feeds GlintOffset, and the particle helpers place points through
 * BlizzardVortexLayout.OffsetAt around a caller-supplied arm angle. Nothing is stored between
 * calls, so any time can be evaluated in any order.
 */
using System;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    public static class BlizzardSpiral
    {
        /// <summary>
        /// Period of the background cadence pulse in Pulse, which restarts every 0.45 s even when
        /// no hits are registered.
        /// </summary>
        public const float HitStepSeconds = 0.45f;

        /// <summary>
        /// 36 degrees, the angular spacing ShardOffset gives consecutive shards, so the ten shards
        /// of ShardCount go once around the circle.
        /// </summary>
        public const float StepDegrees = 360f / 10f;

        public const float RiseSeconds = 0.6f;

        public const float WeakenSeconds = 0.8f;

        /// <summary>
        /// Length of the post-expiry fade: Evaluate reports finished once this much time has passed
        /// since expiry, and frost fades over the whole window.
        /// </summary>
        public const float ResidualSeconds = 0.9f;

        /// <summary>
        /// Extra time after durationSeconds at which Evaluate ends an effect that was never given
        /// an expiry time.
        /// </summary>
        public const float SafetyCapSeconds = 3f;

        public const float FrostPeakAlpha = 0.2f;

        public const float TelegraphAlpha = 0.7f;

        public const float TeamRimAlpha = 0.55f;

        public const float EyeBaseAlpha = 0.3f;

        public const float GlintPeakAlpha = 0.9f;

        public const float GlintWeakenAlpha = 0.6f;

        public const float ArmsWeakenAlpha = 0.6f;

        public const float RingSnapSeconds = 0.15f;

        public const float RingFadeSeconds = 0.4f;

        public const float ArmsFadeSeconds = 0.7f;

        public const float GlintFlySeconds = 0.4f;

        public const float GlintFlyCells = 0.6f;

        public const float ArmsResidualUvScale = 0.8f;

        public const float CadencePulseAmplitude = 0.5f;

        public const float HitPulseAmplitude = 1f;

        public const float PulseDecaySeconds = 0.15f;

        public const float PulseAlphaGain = 0.7f;

        public const float PulseScaleGain = 0.12f;

        public const float HitCoalesceSeconds = 0.1f;

        public const float EyeRingRadiusFraction = 0.21f;

        public const float ArmsContentFraction = 0.47f;

        public const float TelegraphInsetCells = 0.08f;

        public const float TeamRimInsetCells = 0.02f;

        public const float RimGlowInsetCells = 0.4f;

        public const float RimGlowAlphaK = 0.75f;

        public const float RingLineContentFraction = 0.48f;

        public const float RingSoftContentFraction = 0.4f;

        public const float DiscSoftContentFraction = 0.48f;

        public const float ArmsHeightAboveGround = 0.03f;

        public const float FrostHeightAboveGround = 0.02f;

        public const float TelegraphHeightAboveGround = 0.024f;

        public const float EyeHeightAboveGround = 0.026f;

        public const float OuterFadeCells = 0.9f;

        public const float RevealSoftCells = 1f;

        public const float RevealOvershoot = 1.2f;

        public const int ArmCount = 3;

        public const float ArmTipRho = 0.986f;

        public const float ArmTipThetaDeg = 8.2f;

        public const float GlintHeightCells = 0.12f;

        public const float GlintScale = 0.36f;

        public const float GlintPivotX = 0.82f;

        public const float GlintPivotY = 0.59f;

        /// <summary>
        /// Sorting orders stack the layers from frost at the bottom to the eye on top;
        /// TelegraphSortingOrder and TeamRimSortingOrder are equal.
        /// </summary>
        public const int FrostSortingOrder = -10;

        public const int BodySortingOrder = -9;

        public const int MistSortingOrder = -8;

        public const int RimGlowSortingOrder = -7;

        public const int TelegraphSortingOrder = -6;

        public const int TeamRimSortingOrder = -6;

        public const int ArmsSortingOrder = -5;

        public const int EyeSortingOrder = -4;

        public const string TeamRimName = "TeamRim";

        /// <summary>
        /// 80 degrees per second, one full turn every 4.5 s; SpinAngle multiplies it by a speed
        /// factor, so a factor of 0.55 gives 44 degrees per second.
        /// </summary>
        public const float SpinDegreesPerSecond = 360f / 4.5f;

        public const float BodySpinFactor = 0.55f;

        public const float MistSpinFactor = 0.3f;

        public const float BodyAlpha = 0.95f;

        public const float MistAlpha = 0.9f;

        public const int SparkCount = 44;

        public const float SparkLifeSeconds = 3f;

        public const float SparkRiseCells = 3f;

        public const float SparkScaleCells = 0.7f;

        public const float SparkPeakAlpha = 1f;

        public const float WispScaleCells = 0.85f;

        public const float WispAspect = 2f;

        public const float WispPeakAlpha = 0.85f;

        public const int ShardCount = 10;

        public const float ShardSizeCells = 0.55f;

        public const float ShardMinHeight = 0.5f;

        public const float ShardMaxHeight = 2.5f;

        public const float ShardAlpha = 0.95f;

        /// <summary>
        /// Negative times count as zero. An expiry at or before t takes priority. Otherwise the
        /// safety cap ends an effect that never received an expiry, and while a supplied expiry is
        /// still ahead the cap does not apply.
        /// </summary>
        public static Frame Evaluate(double t, double durationSeconds, double? expiredAtT = null)
        {
            if (t < 0.0)
            {
                t = 0.0;
            }

            if (expiredAtT.HasValue && t >= expiredAtT.Value)
            {
                double expiredAt = expiredAtT.Value;
                float seconds = (float)(t - expiredAt);
                if (seconds >= ResidualSeconds)
                {
                    return Finished();
                }

                // The residual fade starts from the frame frozen at the expiry moment, so a later
                // t only drives the fade factors. Example, 0.2 s after expiry: rings and eye at
                // 0.5, arms at about 0.71, glint at half strength after flying 0.3 cells, UV scale
                // about 0.94.
                Frame frame = Active(expiredAt, durationSeconds);
                float ringFade = Mathf.Clamp01(1f - seconds / RingFadeSeconds);
                float armsFade = Mathf.Clamp01(1f - seconds / ArmsFadeSeconds);
                float glintFly = Mathf.Clamp01(seconds / GlintFlySeconds);
                return new Frame(frame.Frost * Mathf.Clamp01(1f - seconds / ResidualSeconds), frame.Telegraph * ringFade, frame.TeamRim * ringFade, frame.Arms * armsFade, frame.Glint * Mathf.Clamp01(1f - glintFly), frame.EyeBase * ringFade, Mathf.Lerp(1f, ArmsResidualUvScale, Mathf.Clamp01(seconds / ArmsFadeSeconds)), GlintFlyCells * glintFly, residual: true, finished: false);
            }

            if (!expiredAtT.HasValue && t >= durationSeconds + SafetyCapSeconds)
            {
                return Finished();
            }

            return Active(t, durationSeconds);
        }

        private static Frame Finished()
        {
            // Keeps UV scale and glint travel at their residual end values, so a finished frame
            // matches the end of the fade instead of snapping back.
            return new Frame(0f, 0f, 0f, 0f, 0f, 0f, ArmsResidualUvScale, GlintFlyCells, residual: true, finished: true);
        }

        /// <summary>
        /// Telegraph and team rim snap in over 0.15 s, frost eases to 0.2 between 0.05 and 0.5 s,
        /// and glint and eye base ramp linearly between 0.4 and 0.6 s. In the last 0.8 s before
        /// durationSeconds the arms dim toward 0.6 and the glint is capped by a line from 0.9 to
        /// 0.6. Weaken clamps at 1, so past the duration both hold those floors. Example, duration
        /// 5 and t 4.6: weaken 0.5, arms 0.8, glint 0.75.
        /// </summary>
        private static Frame Active(double t, double durationSeconds)
        {
            float seconds = (float)t;
            float snap = Mathf.Clamp01(seconds / RingSnapSeconds);
            float frost = FrostPeakAlpha * Smooth01((seconds - 0.05f) / 0.45f);
            float arms = 1f;
            float glint = GlintPeakAlpha * Mathf.Clamp01((seconds - 0.40000004f) / 0.2f);
            float weakenStart = (float)durationSeconds - WeakenSeconds;
            if (seconds > weakenStart)
            {
                float weaken = Mathf.Clamp01((seconds - weakenStart) / WeakenSeconds);
                arms = Mathf.Lerp(1f, ArmsWeakenAlpha, weaken);
                glint = Mathf.Min(glint, Mathf.Lerp(GlintPeakAlpha, GlintWeakenAlpha, weaken));
            }

            float eyeBase = EyeBaseAlpha * Mathf.Clamp01((seconds - 0.4f) / 0.2f);
            return new Frame(frost, TelegraphAlpha * snap, TeamRimAlpha * snap, arms, glint, eyeBase, 1f, 0f, residual: false, finished: false);
        }

        /// <summary>
        /// Smoothstep on the clamped input: 0 at or below 0, 1 at or above 1, with zero slope at
        /// both ends.
        /// </summary>
        private static float Smooth01(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        /// <summary>
        /// Per-effect starting rotation in [0, 120) degrees, one arm spacing for three arms; id 1
        /// gives 17.5 and id 3 gives 52.5. A negative id gives a negative phase, because the C#
        /// remainder keeps the sign of the dividend.
        /// </summary>
        public static float Phase0(int groundEffectId)
        {
            return groundEffectId * 137.5f % 120f;
        }

        /// <summary>
        /// The angle grows linearly with time and is not wrapped to 360.
        /// </summary>
        public static float SpinAngle(double t, int groundEffectId, float speedFactor = 1f)
        {
            if (t < 0.0)
            {
                t = 0.0;
            }

            return Phase0(groundEffectId) + SpinDegreesPerSecond * speedFactor * (float)t;
        }

        /// <summary>
        /// Odd indices are wisps and even ones sparks, so SparkCount 44 splits into 22 of each.
        /// </summary>
        public static bool IsWisp(int i)
        {
            return (i & 1) == 1;
        }

        /// <summary>
        /// Size ranges from 0.7 to 1.3 times the base, set by the fractional part of i times the
        /// multiplier BuffBarColor names GoldenRatioConjugate. Example, i 1: fraction about 0.618,
        /// factor about 1.07, wisp size about 0.91 cells.
        /// </summary>
        public static float SparkSizeCells(int i)
        {
            return (IsWisp(i) ? WispScaleCells : SparkScaleCells) * (0.7f + 0.6f * (i * 0.618034f % 1f));
        }

        /// <summary>
        /// Each particle loops through a 3 s life, and the per-index phase offset keeps particles
        /// out of step. Over one life a particle rises from 0.1 cells to as much as 3.1 cells and
        /// sweeps 70 degrees around the arm angle. alphaK follows a sine that is 0 at birth and
        /// death and 1 halfway. Example, i 0 and t 1.5: phase 0.5, height 1.0, angle arm plus 35,
        /// alphaK 1.
        /// </summary>
        public static Vector3 SparkOffset(int i, double t, float R, float armAngleDeg, out float alphaK)
        {
            float phase = (float)((t / SparkLifeSeconds + (float)i / SparkCount + i * 0.381966f) % 1.0);
            // t is not clamped here, and a negative t leaves a negative remainder, which this
            // wraps back into [0, 1).
            if (phase < 0f)
            {
                phase += 1f;
            }

            // Radius falls between 0.25 and 0.95 of R and is pulled in so half the sprite size
            // never reaches past R.
            float radius = Mathf.Min((0.25f + 0.7f * (i * 0.618034f % 1f)) * R, R - 0.5f * SparkSizeCells(i));
            float angleDeg = armAngleDeg + i * 137.5f + phase * 70f;
            alphaK = Mathf.Sin(MathF.PI * phase);
            return BlizzardVortexLayout.OffsetAt(radius, 0.1f + SparkRiseCells * (0.6f + 0.4f * (i * 0.754878f % 1f)) * phase, angleDeg);
        }

        /// <summary>
        /// Shards sit at fixed heights from 0.5 to 2.5 cells and bob by up to 0.12 cells. Their
        /// radius is 0.3 to 0.85 of R, capped half a shard inside R. They are spaced 36 degrees
        /// apart from the arm angle, so they turn with it.
        /// </summary>
        public static Vector3 ShardOffset(int i, double t, float R, float armAngleDeg)
        {
            float height = ShardMinHeight + 2f * (i * 0.618034f % 1f);
            height += 0.12f * Mathf.Sin((float)t * 1.7f + i * 2.1f);
            return BlizzardVortexLayout.OffsetAt(Mathf.Min((0.3f + 0.55f * (i * 0.754878f % 1f)) * R, R - 0.5f * ShardSizeCells), height, armAngleDeg + i * StepDegrees);
        }

        /// <summary>
        /// Roll speed is 60 to 100 degrees per second, reversed for odd indices and offset by 47
        /// degrees per index. widthK swings between 0.35 and 1 with the cosine, so a shard narrows
        /// as if turning edge-on.
        /// </summary>
        public static void ShardTumble(int i, double t, out float rollDeg, out float widthK)
        {
            float rollSpeed = 60f + 40f * (i * 0.381966f % 1f);
            rollDeg = (float)t * rollSpeed * ((i % 2 != 0) ? (-1f) : 1f) + i * 47f;
            widthK = 0.35f + 0.65f * Mathf.Abs(Mathf.Cos((float)t * 1.9f + i));
        }

        /// <summary>
        /// Takes the larger of two pulses, both decaying with a 0.15 s time constant: a 0.5 pulse
        /// restarting every HitStepSeconds and a 1.0 pulse from the last hit. Hits later than t are
        /// ignored. Example, t 1.0 with a hit at 0.95: cadence about 0.26, hit about 0.72, result
        /// 0.72.
        /// </summary>
        public static float Pulse(double t, double? lastHitAt)
        {
            if (t < 0.0)
            {
                t = 0.0;
            }

            double sinceStep = t - Math.Floor(t / HitStepSeconds) * HitStepSeconds;
            float pulse = CadencePulseAmplitude * Mathf.Exp((float)-sinceStep / PulseDecaySeconds);
            if (lastHitAt.HasValue && t >= lastHitAt.Value)
            {
                pulse = Mathf.Max(pulse, HitPulseAmplitude * Mathf.Exp((float)(-(t - lastHitAt.Value)) / PulseDecaySeconds));
            }

            return pulse;
        }

        /// <summary>
        /// Hits less than 0.1 s after the last registered one are merged; with no prior hit, any
        /// hit registers.
        /// </summary>
        public static bool ShouldRegisterHit(double? lastHitAt, double now)
        {
            return !lastHitAt.HasValue || now - lastHitAt.Value >= HitCoalesceSeconds;
        }

        /// <summary>
        /// eyeBase divided by EyeBaseAlpha is the 0 to 1 ramp carried in Frame.EyeBase, and it
        /// scales 0.3 plus 0.7 per unit of pulse. At full ramp a pulse of 1 reaches 1.0 and a pulse
        /// of 0.5 gives 0.65.
        /// </summary>
        public static float EyeAlpha(float eyeBase, float pulse)
        {
            return Mathf.Clamp01(eyeBase / EyeBaseAlpha * (EyeBaseAlpha + PulseAlphaGain * pulse));
        }

        /// <summary>
        /// Grows the eye up to 1.12 times at a pulse of 1.
        /// </summary>
        public static float EyeScale(float pulse)
        {
            return 1f + PulseScaleGain * pulse;
        }

        /// <summary>
        /// Wipes in from the rim over RiseSeconds: the visibility threshold moves from R down to
        /// minus 0.2 R, with a one-cell soft edge. Example, R 3 and t 0.3: threshold 1.2, so d 1.7
        /// gives 0.5 and d 2.2 or more gives 1. When 0.2 R is under one cell the centre stays
        /// partly revealed; R 3 leaves it at 0.6.
        /// </summary>
        public static float Reveal(float d, float R, float t)
        {
            float progress = Mathf.Clamp01(t / RiseSeconds);
            return Mathf.Clamp01((d - R * (1f - RevealOvershoot * progress)) / RevealSoftCells);
        }

        /// <summary>
        /// Inverse smoothstep over the outermost 0.9 cells: 1 up to R minus 0.9, and 0 at R and
        /// beyond.
        /// </summary>
        public static float OuterFade(float d, float R)
        {
            float value = Mathf.Clamp01((d - (R - OuterFadeCells)) / OuterFadeCells);
            return 1f - value * value * (3f - 2f * value);
        }

        public static float ArmVertexAlpha(float d, float R, float t, float phaseAlpha)
        {
            return Reveal(d, R, t) * OuterFade(d, R) * phaseAlpha;
        }

        /// <summary>
        /// Rotates the ground offset by the arm angle and scales it so distance R lands 0.47 times
        /// uvScale from the texture centre. A uvScale below 1, as in the residual fade, samples
        /// nearer the centre, so the art appears to spread outward, reaching 1.25 R at 0.8.
        /// </summary>
        public static Vector2 ArmUv(float dx, float dz, float R, float angleDeg, float uvScale)
        {
            float radians = angleDeg * Mathf.Deg2Rad;
            float cos = Mathf.Cos(radians);
            float sin = Mathf.Sin(radians);
            float u = dx * cos - dz * sin;
            float v = dx * sin + dz * cos;
            float span = R / ArmsContentFraction / uvScale;
            return new Vector2(0.5f + u / span, 0.5f + v / span);
        }

        /// <summary>
        /// The tip offset repeats every 120 degrees, once for each of the three arms.
        /// </summary>
        public static float GlintAngle(int index, float armAngleDeg)
        {
            return ArmTipThetaDeg + 120f * index + armAngleDeg;
        }

        public static Vector3 GlintOffset(int index, float R, float armAngleDeg, float travelCells)
        {
            float angleDeg = GlintAngle(index, armAngleDeg);
            Vector3 tip = BlizzardVortexLayout.OffsetAt(ArmTipRho * R, GlintHeightCells, angleDeg);
            float radians = angleDeg * Mathf.Deg2Rad;
            // The travel direction is perpendicular to the radial direction OffsetAt uses for this
            // angle, so the glint slides off along the tangent at the tip rather than outward.
            return tip + new Vector3(Mathf.Cos(radians), 0f, -Mathf.Sin(radians)) * travelCells;
        }

        /// <summary>
        /// Snapshot of one moment: an alpha per layer, the arm UV scale for ArmUv, glint travel in
        /// cells for GlintOffset, and flags for the residual fade and for completion.
        /// </summary>
        public readonly struct Frame
        {
            public readonly float Frost;

            public readonly float Telegraph;

            public readonly float TeamRim;

            public readonly float Arms;

            public readonly float Glint;

            public readonly float EyeBase;

            public readonly float UvScale;

            public readonly float GlintTravel;

            public readonly bool IsResidual;

            public readonly bool IsFinished;

            public Frame(float frost, float telegraph, float teamRim, float arms, float glint, float eyeBase, float uvScale, float glintTravel, bool residual, bool finished)
            {
                Frost = frost;
                Telegraph = telegraph;
                TeamRim = teamRim;
                Arms = arms;
                Glint = glint;
                EyeBase = eyeBase;
                UvScale = uvScale;
                GlintTravel = glintTravel;
                IsResidual = residual;
                IsFinished = finished;
            }
        }
    }
}
