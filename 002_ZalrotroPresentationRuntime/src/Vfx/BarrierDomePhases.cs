using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Pure timing and geometry behind the Barrier dome (<see cref="BarrierDomeBody"/>): its
    /// formation (dome growth, sky streaks, appear sparkles, floor rune and team ring), the idle
    /// twinkles, a blocked hit's ripple / star / wobble, and the two endings — the quiet fade
    /// and the break (flash, flying shards, rising motes). Positions are in dome-local screen
    /// cells: x across the view, y up from the dome's base centre.
    /// </summary>
    public static class BarrierDomePhases
    {
        // ---- formation ----
        public const float DomeGrowStart = 0.05f;
        public const float DomeGrowEnd = 0.35f;
        public const float RimFlashPeak = 0.35f;
        public const float RimFlashEnd = 0.6f;
        public const float RimIdleAlpha = 0.35f;
        public const float RuneGrowSeconds = 0.3f;
        public const float RuneIdleAlpha = 0.85f;
        public const float RuneSpinDegreesPerSecond = 20f;
        public const float RingFadeInSeconds = 0.25f;

        // ---- sky streaks ----
        public const int StreakCount = 5;
        public const float StreakStagger = 0.04f;
        public const float StreakGrowSeconds = 0.15f;
        public const float StreakLifeSeconds = 0.4f;

        // ---- appear sparkles ----
        public const float AppearSparkleStart = 0.3f;
        public const float AppearSparkleStagger = 0.05f;
        public const float AppearSparkleSeconds = 0.2f;

        // ---- idle sparkles ----
        public const float IdleSparklePeriod = 1.6f;
        public const float IdleSparkleOnSeconds = 0.5f;

        // ---- blocked hit ----
        public const float HitSeconds = 0.4f;
        public const float WobbleGain = 0.05f;
        public const float HitRimSeconds = 0.3f;
        public const float StarPopSeconds = 0.08f;
        public const float StarHoldEnd = 0.1f;
        public const float StarEnd = 0.3f;

        // ---- endings ----
        public const float QuietFadeSeconds = 0.4f;
        public const float DomeBreakSeconds = 0.15f;
        public const float FloorBreakSeconds = 0.8f;
        public const float BreakSeconds = 1f;
        public const float FlashSeconds = 0.25f;
        public const float MoteRiseCells = 0.35f;
        public const float ShardSpeedCells = 1.6f;
        public const float ShardGravityCells = 2.4f;
        public const int ShardCount = 8;

        /// <summary>A blocked hit that reaches the limit breaks the barrier.</summary>
        public static bool IsBreak(int blockedHitCount, int blockedHitsLimit) =>
            blockedHitsLimit > 0 && blockedHitCount >= blockedHitsLimit;

        /// <summary>
        /// Ground-plane direction from a cell centre to the attacker, normalised; an attacker on
        /// the centre gives the default (0, -1).
        /// </summary>
        public static (float X, float Y) FlashDirection(float cellX, float cellY, float attackerX, float attackerY)
        {
            float dx = attackerX - cellX;
            float dy = attackerY - cellY;
            float length = Mathf.Sqrt(dx * dx + dy * dy);
            if (length < 1e-4f)
            {
                return (0f, -1f);
            }

            return (dx / length, dy / length);
        }

        /// <summary>
        /// Where a hit from screen direction (<paramref name="x"/> right, <paramref name="y"/>
        /// away from the camera) lands on the dome silhouette, and whether it lands on the near
        /// (front) face. Hits from the camera's side land on the front.
        /// </summary>
        public static (float, float, bool) ContactPoint(float x, float y)
        {
            float across = Mathf.Clamp(x, -1f, 1f) * 0.85f;
            // The contact rides the dome surface at the across offset, a little below its top.
            float up = Mathf.Sqrt(Mathf.Max(0f, 1f - across * across)) * 0.7f;
            return (across * BarrierDomeSprites.SemiX, up * BarrierDomeSprites.SemiUp, y <= 0f);
        }

        // ---- dome ----

        private static float Grow(float t) =>
            Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - DomeGrowStart) / (DomeGrowEnd - DomeGrowStart)));

        /// <summary>Dome quad width in cells: it widens a little ahead of rising.</summary>
        public static float DomeScaleX(float t) =>
            BarrierDomeSprites.CanvasCells * Mathf.Lerp(0.3f, 1f, Mathf.Sqrt(Grow(t)));

        public static float DomeScaleY(float t) => BarrierDomeSprites.CanvasCells * Grow(t);

        public static float DomeAlpha(float t) => Grow(t);

        /// <summary>The rim flares as the dome closes, then settles to its idle glow.</summary>
        public static float RimAlpha(float t)
        {
            if (t <= DomeGrowStart) return 0f;
            if (t < RimFlashPeak) return (t - DomeGrowStart) / (RimFlashPeak - DomeGrowStart);
            if (t < RimFlashEnd) return Mathf.Lerp(1f, RimIdleAlpha, (t - RimFlashPeak) / (RimFlashEnd - RimFlashPeak));
            return RimIdleAlpha;
        }

        // ---- floor ----

        public static float RuneScale(float t) =>
            Mathf.Lerp(0.6f, 1f, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / RuneGrowSeconds)));

        public static float RuneAlphaAt(float t) => RuneIdleAlpha * Mathf.Clamp01(t / RuneGrowSeconds);

        public static float RuneSpinDegrees(float t) => RuneSpinDegreesPerSecond * t;

        /// <summary>The team ring fades in with the rune.</summary>
        public static float RuneFade(float t) => Mathf.Clamp01(t / RingFadeInSeconds);

        // ---- sky streaks ----

        private static float StreakAge(int i, float t) => t - i * StreakStagger;

        public static float StreakGrow(int i, float t) => Mathf.Clamp01(StreakAge(i, t) / StreakGrowSeconds);

        public static float StreakAlpha(int i, float t)
        {
            float age = StreakAge(i, t);
            if (age <= 0f || age >= StreakLifeSeconds) return 0f;
            return 0.9f * (1f - age / StreakLifeSeconds);
        }

        /// <summary>Streaks spread evenly across the dome, the outer ones shorter.</summary>
        public static float StreakX(int i) =>
            Mathf.Lerp(-0.7f, 0.7f, i / (float)(StreakCount - 1)) * BarrierDomeSprites.SemiX;

        /// <summary>Each streak's foot stands on the dome surface above its x.</summary>
        public static float StreakY(int i)
        {
            float u = StreakX(i) / BarrierDomeSprites.SemiX;
            return Mathf.Sqrt(Mathf.Max(0f, 1f - u * u)) * BarrierDomeSprites.SemiUp;
        }

        public static float StreakLengthCells(int i) => 1.2f - 0.25f * Mathf.Abs(i - (StreakCount - 1) * 0.5f);

        public static float StreakWidthCells(int i) => i % 2 == 0 ? 0.08f : 0.05f;

        // ---- sparkles ----

        public static float AppearSparkleAngle(int i) => 25f + i * 43.33f;

        /// <summary>0 → 1 → 0 pop of one appear sparkle; 0 outside its window.</summary>
        public static float AppearSparkleScale(int i, float t)
        {
            float age = t - AppearSparkleStart - i * AppearSparkleStagger;
            if (age <= 0f || age >= AppearSparkleSeconds) return 0f;
            return Mathf.Sin(Mathf.PI * age / AppearSparkleSeconds);
        }

        /// <summary>
        /// One idle twinkle: alpha for sparkle <paramref name="i"/> at <paramref name="t"/>, and
        /// which cycle it is in (each cycle twinkles at a new spot).
        /// </summary>
        public static (float, int) IdleSparkle(int i, float t)
        {
            float shifted = t + i * (IdleSparklePeriod / 3f);
            int slot = Mathf.FloorToInt(shifted / IdleSparklePeriod);
            float local = shifted - slot * IdleSparklePeriod;
            float alpha = local < IdleSparkleOnSeconds ? Mathf.Sin(Mathf.PI * local / IdleSparkleOnSeconds) : 0f;
            return (alpha, slot);
        }

        public static float IdleSparkleAngle(int i, int slot)
        {
            // A small integer hash keeps each sparkle's spots repeatable.
            unchecked
            {
                uint h = (uint)(i * 73856093) ^ (uint)(slot * 19349663) ^ 0x9E3779B9u;
                h = (h ^ (h >> 15)) * 0x846CA68Bu;
                float u = ((h ^ (h >> 16)) & 0xFFFFu) / 65536f;
                return 20f + 140f * u;
            }
        }

        // ---- hits ----

        public static float Wobble(float ht)
        {
            if (ht < 0f || ht >= HitSeconds) return 1f;
            float u = ht / HitSeconds;
            return 1f + WobbleGain * Mathf.Sin(Mathf.PI * u) * (1f - u);
        }

        public static float HitRimAlpha(float ht) =>
            ht < 0f || ht >= HitRimSeconds ? 0f : 1f - ht / HitRimSeconds;

        public static float RippleScale(float ht) =>
            Mathf.Lerp(0.5f, 1.2f, Mathf.Clamp01(ht / HitSeconds));

        public static float RippleAlpha(float ht) =>
            ht < 0f || ht >= HitSeconds ? 0f : 0.9f * (1f - ht / HitSeconds);

        public static float StarScale(float ht)
        {
            if (ht < 0f) return 0f;
            if (ht < StarPopSeconds) return Mathf.Lerp(0.4f, 1f, ht / StarPopSeconds);
            return Mathf.Lerp(1f, 0.7f, Mathf.Clamp01((ht - StarPopSeconds) / (StarEnd - StarPopSeconds)));
        }

        public static float StarAlpha(float ht)
        {
            if (ht < 0f || ht >= StarEnd) return 0f;
            if (ht < StarHoldEnd) return 1f;
            return 1f - (ht - StarHoldEnd) / (StarEnd - StarHoldEnd);
        }

        // ---- endings ----

        public static float QuietFade(float expired) => 1f - Mathf.Clamp01(expired / QuietFadeSeconds);

        public static float DomeBreakFade(float expired) => 1f - Mathf.Clamp01(expired / DomeBreakSeconds);

        public static float FloorBreakFade(float expired) => 1f - Mathf.Clamp01(expired / FloorBreakSeconds);

        public static float FlashAlpha(float expired) =>
            expired < 0f || expired >= FlashSeconds ? 0f : 1f - expired / FlashSeconds;

        /// <summary>A quiet-expiry mote: alpha and lift, rising as it fades.</summary>
        public static (float, float) Mote(int i, float expired)
        {
            float u = Mathf.Clamp01(expired / QuietFadeSeconds);
            return (1f - u, MoteRiseCells * u * (1f + 0.15f * (i % 3)));
        }

        /// <summary>A break mote: staggered by index, rising higher over the break.</summary>
        public static (float, float) BreakMote(int i, float expired)
        {
            float age = expired - i * 0.05f;
            if (age <= 0f) return (0f, 0f);
            float u = Mathf.Clamp01(age / (BreakSeconds - 0.35f));
            return (1f - u, 2f * MoteRiseCells * Mathf.Sqrt(u));
        }

        public static float ShardAngle(int i) => 10f + i * (160f / (ShardCount - 1));

        public static int ShardArt(int i) => i % 3;

        public static float ShardSizeCells(int i) => 0.28f + 0.06f * (i % 3);

        /// <summary>A flying shard: offset from its spot on the dome, alpha and roll.</summary>
        public static (float, float, float, float) Shard(int i, float expired)
        {
            float e = Mathf.Max(0f, expired);
            float angle = ShardAngle(i) * Mathf.Deg2Rad;
            float speed = ShardSpeedCells * (0.8f + 0.1f * (i % 3));
            float x = Mathf.Cos(angle) * speed * e;
            float y = Mathf.Sin(angle) * speed * e - 0.5f * ShardGravityCells * e * e;
            float alpha = 1f - Mathf.Clamp01(e / BreakSeconds);
            float roll = (i % 2 == 0 ? 1f : -1f) * 360f * e;
            return (x, y, alpha, roll);
        }
    }
}
