using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Cover link effect constants and curves: summon, phantom wards, idle, bead stream, redirect,
    /// end and placement.
    /// </summary>
    public static class CoverLinkPhases
    {
        // ---- Summon: bead snap + ring bloom + phantom breach + mote puffs ----
        public const float SnapSeconds = 0.25f;
        public const float PhantomInStart = 0.15f;
        public const float PhantomInEnd = 0.55f;
        public const float PhantomInAlpha = 0.45f; // each phantom's alpha when fully breached
        public const float PhantomRiseCells = 0.3f; // rises slightly as it breaches
        public const float PhantomHeightCells = 2.1f;
        public const float PhantomContentWidth = 0.891f;
        public const float PhantomContentHeight = 0.531f;
        public const float PhantomBottomMargin = 0.016f;
        public const float PhantomCanvasAspect = 525f / 1050f;
        public const float RingCells = 1.4f;
        public const float RingAlpha = 0.8f;
        public const int SparkleCount = 6;
        public const float SparkleSizeCells = 0.28f;
        public const float SparkleContent = 0.85f;
        public const float SparkleLifeSeconds = 0.6f;
        public const float SparkleStagger = 0.05f;
        public const float SparkleRiseCells = 0.9f;

        // ---- Idle ----
        public const float BobCells = 0.04f; // translate bob only — no scale change
        public const float BobPeriod = 2.4f;
        public const float IdleAlphaLow = 0.38f;
        public const float IdleAlphaHigh = 0.48f;

        // ---- Link: bead stream along the link, owner -> ally ----
        public const float BeadPeriod = 1.2f;
        public const int BeadCount = 2;
        public const float BeadSizeCells = 0.3f;
        public const float BeadContent = 0.85f;
        public const float LinkHeightCells = 0.7f;
        public const float OuterWidthCells = 0.07f;
        public const float OuterAlpha = 0.6f;
        public const float CoreWidthCells = 0.03f;
        public const float SideOffsetCells = 0.65f;
        public const float RedirectSeconds = 0.3f;
        public const float RedirectBeadSeconds = 0.2f;

        // ---- Redirect (shield relayed to another ward) ----
        public const float TemplarFlashAt = 0.2f;
        public const float TemplarFlashSeconds = 0.25f;
        public const float PhantomFlashCells = 1.2f;
        public const float TemplarFlashCells = 0.7f;
        public const float FlashContent = 0.7f;
        /// <summary>
        /// The incoming shield's height, in cells.
        /// </summary>
        public const float PhantomShieldHeightCells = 1.0f;
        public const float PhantomShieldSideCells = 0.3f;
        public const float RedirectTotalSeconds = 0.45f;

        // ---- End moments ----
        public const float EndSeconds = 0.4f; // ward dissolve: rise + fade
        public const float EndRiseCells = 0.4f;
        public const float RetractSeconds = 0.2f;

        public static float Smooth(float x)
        {
            x = Mathf.Clamp01(x);
            // Smoothstep: clamps to 0..1 first, so out-of-range ages settle at the ends.
            return x * x * (3f - 2f * x);
        }

        // ---------------- Summon ----------------

        /// <summary>0..1 over the 0.25s bead snap.</summary>
        public static float SnapProgress(float age)
        {
            return Mathf.Clamp01(age / SnapSeconds);
        }

        /// <summary>0..1 over PhantomInStart..PhantomInEnd: each phantom's breach.</summary>
        public static float PhantomIn(float age)
        {
            // Breach runs from 0.15s to 0.55s. Before 0.15 it is 0; after 0.55 it is 1.
            return Smooth((age - PhantomInStart) / (PhantomInEnd - PhantomInStart));
        }

        // ---------------- Idle ----------------

        /// <summary>Mean idle alpha: 0.43.</summary>
        public static float IdleAlphaMid
        {
            get { return 0.5f * (IdleAlphaLow + IdleAlphaHigh); }
        }

        /// <summary>Half-range of the idle alpha: 0.05.</summary>
        public static float IdleAlphaAmp
        {
            get { return 0.5f * (IdleAlphaHigh - IdleAlphaLow); }
        }

        /// <summary>
        /// Starting phase that makes the idle alpha continue from the breach's final alpha.
        /// </summary>
        public static float IdlePhase
        {
            // Solves Mid + Amp × sin(phase) = 0.45, so the idle starts exactly at the breach
            // alpha. (0.45 − 0.43) / 0.05 = 0.4 gives asin ≈ 0.41 rad.
            get { return Mathf.Asin(Mathf.Clamp((PhantomInAlpha - IdleAlphaMid) / IdleAlphaAmp, -1f, 1f)); }
        }

        /// <summary>
        /// Phantom alpha: ramps in over the breach, then breathes around the idle mean.
        /// </summary>
        public static float PhantomAlpha(float age)
        {
            if (age < PhantomInEnd)
            {
                return PhantomInAlpha * PhantomIn(age);
            }
            float idleAge = age - PhantomInEnd;
            // The idle alpha breathes between 0.38 and 0.48 over BobPeriod, with no jump at the
            // breach handoff.
            return IdleAlphaMid + IdleAlphaAmp * Mathf.Sin(Mathf.PI * 2f * idleAge / BobPeriod + IdlePhase);
        }

        /// <summary>
        /// The soonest age ≥ PhantomInEnd where the idle alpha reaches its peak.
        /// </summary>
        public static float PhantomPeakAge
        {
            // The sine peaks at π/2. With phase ≈ 0.41 that is ≈ 1.16 rad later, about 0.44s at a
            // 2.4s period, so the peak age ≈ 0.99s.
            get { return PhantomInEnd + (0.5f * Mathf.PI - IdlePhase) * BobPeriod / (2f * Mathf.PI); }
        }

        /// <summary>
        /// World height above the ground line (the visual only; sim positions never lift).
        /// </summary>
        public static float PhantomLift(float age)
        {
            // The phantom starts 0.3 cells below the ground and rises to 0 as the breach
            // completes.
            float lift = -PhantomRiseCells * (1f - PhantomIn(age));
            if (age > PhantomInEnd)
            {
                // The bob has no phase offset, so it starts at 0 and joins the breach rise without
                // a jump.
                lift += BobCells * Mathf.Sin(Mathf.PI * 2f * (age - PhantomInEnd) / BobPeriod);
            }
            return lift;
        }

        // ---------------- End (wards dissolve; links retract) ----------------

        /// <summary>0..1 over the 0.4s dissolve; negative = no end pending.</summary>
        public static float EndProgress(float endAge)
        {
            // A negative endAge is a sentinel for "no end pending"; the other end curves treat it
            // as the neutral value.
            return endAge < 0f ? -1f : Mathf.Clamp01(endAge / EndSeconds);
        }

        public static float EndFade(float endAge)
        {
            return endAge < 0f ? 1f : 1f - Smooth(endAge / EndSeconds);
        }

        public static float EndRise(float endAge)
        {
            return endAge < 0f ? 0f : EndRiseCells * Smooth(endAge / EndSeconds);
        }

        /// <summary>0..1 over the 0.2s retract.</summary>
        public static float RetractProgress(float endAge)
        {
            // The link retracts in 0.2s, twice as fast as the 0.4s ward dissolve, so it is done
            // first.
            return endAge < 0f ? 0f : Mathf.Clamp01(endAge / RetractSeconds);
        }

        public static bool Finished(float endAge)
        {
            // Only the dissolve length decides completion; a negative endAge is never finished.
            return endAge >= EndSeconds;
        }

        // ---------------- Beads ----------------

        /// <summary>-1 before the snap lands; else 0..1 along the link for bead i, rolling continuously.</summary>
        public static float BeadT(float age, int index)
        {
            if (age < SnapSeconds)
            {
                return -1f; // no bead travels until the snap lands
            }
            // The two beads are offset by half a period, so they stay evenly spaced; the wrap
            // keeps t in 0..1.
            float u = (age - SnapSeconds) / BeadPeriod + 0.5f * index;
            return u - Mathf.Floor(u);
        }

        public static float BeadAlpha(float t)
        {
            // Beads fade in and out at the link ends, and the −1 from before the snap maps to
            // alpha 0.
            return t < 0f ? 0f : Mathf.Sin(Mathf.PI * Mathf.Clamp01(t));
        }

        // ---------------- Summon sparkles (index-staggered) ----------------

        /// <summary>0..1 for mote i over its 0.6s life, or -1 outside it.</summary>
        public static float SparkleProgress(float age, int index)
        {
            // Mote i starts 0.05 × i after the breach begins. Mote 5 starts at 0.4s and ends at
            // 1.0s.
            float progress = (age - PhantomInStart - index * SparkleStagger) / SparkleLifeSeconds;
            return (progress < 0f || progress > 1f) ? -1f : progress;
        }

        public static float SparkleAlpha(float progress)
        {
            return progress < 0f ? 0f : Mathf.Sin(Mathf.PI * progress);
        }

        /// <summary>
        /// Puff i's lateral position, spread deterministically by the golden ratio.
        /// </summary>
        public static float SparkleSide(int index)
        {
            // The spread is scaled by RingAlpha (0.8), so changing the ring's alpha also widens or
            // narrows the puffs. For example, index 1 → (0.618 − 0.5) × 0.8 ≈ 0.094.
            return (((index * 0.6180339f) % 1f) - 0.5f) * RingAlpha;
        }

        // ---------------- Phantom flash ----------------

        /// <summary>
        /// Flash envelope over the redirect: fades in over the first stagger, then dissolves.
        /// </summary>
        public static float PhantomFlashAlpha(float t)
        {
            if (t < 0f || t > RedirectSeconds)
            {
                return 0f;
            }
            // Reuses the 0.05s sparkle stagger as the fade-in length.
            if (t < SparkleStagger)
            {
                return t / SparkleStagger;
            }
            return 1f - Smooth((t - SparkleStagger) / (RedirectSeconds - SparkleStagger));
        }

        // ---------------- Redirect beads ----------------

        /// <summary>
        /// -1 outside the 0.2s window; else 0..1 sliding toward the new host.
        /// </summary>
        public static float RedirectBeadT(float t)
        {
            return t < 0f || t > RedirectBeadSeconds ? -1f : t / RedirectBeadSeconds;
        }

        // ---------------- Templar shield flash on the recipient ----------------

        /// <summary>Envelope at the recipient: fade in, then dissolve.</summary>
        public static float TemplarFlashAlpha(float t)
        {
            // Starts 0.2s into the redirect and lasts 0.25s, ending at 0.45s, which is
            // RedirectTotalSeconds.
            float p = (t - TemplarFlashAt) / TemplarFlashSeconds;
            if (p < 0f || p > 1f)
            {
                return 0f;
            }
            // Fades in over the first 20% of its window, then dissolves smoothly over the
            // remaining 80%.
            return p < 0.2f ? p / 0.2f : 1f - Smooth((p - 0.2f) / (1f - 0.2f));
        }

        public static bool RedirectFinished(float t)
        {
            return t >= RedirectTotalSeconds;
        }

        // ---------------- Placement ----------------

        /// <summary>
        /// Which side of its owner a cover ally stands on, in camera space on the ground plane:
        /// +1 right, −1 left. Ties default to right.
        /// </summary>
        public static float PlacementSide(Vector3 ownerGround, Vector3 allyGround, float yawDegrees)
        {
            Vector3 offset = allyGround - ownerGround;
            // Height is dropped, so only the ground-plane offset decides the side.
            offset.y = 0f;
            float depth = Vector3.Dot(offset, CameraSpaceAnchor.Right(yawDegrees));
            // A near-zero projection counts as right, so an ally standing directly in depth line
            // never returns 0.
            return Mathf.Abs(depth) < 0.0001f ? 1f : Mathf.Sign(depth);
        }

        /// <summary>
        /// The phantom's ground point: beside the ally, on the side given by PlacementSide.
        /// </summary>
        public static Vector3 PhantomGround(Vector3 ownerGround, Vector3 allyGround, float yawDegrees)
        {
            // Placed 0.65 cells along camera right on the chosen side, so the phantom does not
            // overlap the ally.
            return allyGround + CameraSpaceAnchor.Right(yawDegrees) * (PlacementSide(ownerGround, allyGround, yawDegrees) * SideOffsetCells);
        }

        // ---------------- per-asset frame math ----------------

        /// <summary>
        /// The phantom canvas height, so that its visible content spans PhantomHeightCells.
        /// </summary>
        public static float PhantomCanvasHeight { get { return PhantomHeightCells / PhantomContentHeight; } }
    }
}
