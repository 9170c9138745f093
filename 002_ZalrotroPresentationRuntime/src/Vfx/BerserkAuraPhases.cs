using Zalrotro.Simulation;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Pure (assert-testable) result of the Berserk Status glow — same contract as <see cref="TemplarAuraPhases"/> over its art and
    /// phases. Everything is a scalar or a compact struct: this does none of the per-frame <see cref="Color" /> /
    /// <see cref="Vector3" /> construction, since it is called with dozens of overlapping auras (CLAUDE.md).
    ///
    /// Phases, from the entry:
    ///   1. Swirl  (0-0.15 s): red_swirl rotates around the unit at 1800 °/s and fades as it ends.
    ///   2. Burst  (0.1-0.45 s): berserk_burst swells and fades over it; dark_shard rectangles fly OUTWARD from the
    ///      unit — the splash reads as bursting out.
    ///   3. Pop    (from 0.45 s): the red card settles to a blinking ~0.9 s glow, two red_wisps flicker beside it,
    ///      a faint guard ring sits under it, and embers rise from ground level.
    /// </summary>
    public static class BerserkAuraPhases
    {
        // ----------------------------- swirl phase -----------------------------

        /// <summary>World size of the red_swirl art.</summary>
        public const float SwirlSizeCells = 2f;

        /// <summary>The red_swirl frame's content fill — the world-fit divisor for its size.</summary>
        public const float SwirlContent = 0.898f;

        /// <summary>Length of the swirl phase.</summary>
        public const float SwirlSeconds = 0.15f;

        /// <summary>Alpha share of the front swirl layer.</summary>
        public const float SwirlFrontShare = 0.4f;

        /// <summary>Swirl spin rate.</summary>
        public const float SwirlSpinDegreesPerSecond = 1800f;

        /// <summary>berserk_burst appears here.</summary>
        public const float BurstStart = 0.1f;

        /// <summary>The whole splash is gone by 0.45 s.</summary>
        public const float BurstEnd = 0.45f;

        /// <summary>The splash starts fading here.</summary>
        public const float BurstFadeStart = 0.3f;

        /// <summary>berserk_burst's own disc size at age 0.1 s; reaches <see cref="BurstToCells" /> by the end.</summary>
        public const float BurstFromCells = 1f;

        /// <summary>berserk_burst animates between these — the canvas spec's x1 -> x3.</summary>
        public const float BurstToCells = 3f;      // canvas spec: x1 -> x3.

        /// <summary>berserk_burst's content fill — the world-fit divisor for its size.</summary>
        public const float BurstContent = 0.895f;

        /// <summary>Peak opacity of berserk_burst.</summary>
        public const float BurstPeakAlpha = 0.9f;

        /// <summary>Envelope delay before the lasting glow fades in.</summary>
        public const float LastingDelay = 0.25f;

        /// <summary>Envelope fade-in length of the lasting glow.</summary>
        public const float LastingFadeIn = 0.2f;

        /// <summary>Age at which the lasting phase (card, wisps, embers, afterimages) begins.</summary>
        public const float LastingStart = 0.45f;

        /// <summary>Envelope fade-out length on disengage.</summary>
        public const float FadeOutSeconds = 0.3f;

        /// <summary>Camera shake amplitude.</summary>
        public const float CameraShakeCells = 0.08f;

        /// <summary>Camera shake length.</summary>
        public const float CameraShakeSeconds = 0.25f;

        /// <summary>Number of dark_shard slots; alternating slots alternate dark_shard_0.png / dark_shard_1.png.</summary>
        public const int ShardCount = 8;

        /// <summary>Farthest travel at the end of the outward motion, over 0.1-0.45 s, starting at the unit.</summary>
        public const float ShardReachCells = 1.6f;

        /// <summary>Size of the shards behind the unit.</summary>
        public const float ShardBackSizeCells = 0.34f;

        /// <summary>Size of the shards below (in front of) the unit.</summary>
        public const float ShardFrontSizeCells = 0.16f;

        /// <summary>dark_shard content fill — the world-fit divisor for its size.</summary>
        public const float ShardContent = 0.906f;

        // ----------------------------- lasting aura (from 0.45 s) -----------------------------

        /// <summary>Settled card alpha.</summary>
        public const float CardAlphaMid = 0.55f;

        /// <summary>Small sinusoid around the settled brightness, over the 0.9 s loop.</summary>
        public const float CardAlphaSwing = 0.1f;

        /// <summary>
        /// Period of the lasting card's alpha sinusoid; CardAlpha is zero-phase at LastingStart, so
        /// at 0.45 s the card sits exactly at CardAlphaMid.
        /// </summary>
        public const float CardPeriodSeconds = 0.9f;

        /// <summary>Guard ring alpha at full level.</summary>
        public const float RingAlpha = 0.85f;

        /// <summary>
        /// LastingStart plus 1.125 s; nothing in these files reads it, so changing it alters no
        /// drawing shown here.
        /// </summary>
        public const float LastingPeakAge = 1.575f;

        /// <summary>red_wisp_0/1, fit to 0.6 x 1.2 cells beside the unit.</summary>
        public const int WispCount = 2;

        /// <summary>
        /// Slot count for the rising embers; EmberFor's spawn arithmetic uses it as the modulus, so
        /// it must stay equal to the renderer array length.
        /// </summary>
        public const int EmberCount = 3;

        /// <summary>
        /// Wisp width and height are world sizes before the content-fill divide; only the height is
        /// scaled by the per-step flicker.
        /// </summary>
        public const float WispWidthCells = 0.6f;

        public const float WispHeightCells = 1.2f;

        /// <summary>
        /// Content fill of red_wisp per axis; dividing by these makes the visible flame span the
        /// target size, e.g. 0.6 / 0.82 ≈ 0.73 cells of quad width.
        /// </summary>
        public const float WispContentWidth = 0.82f;

        public const float WispContentHeight = 0.91f;

        /// <summary>Sideways offset of each wisp from the unit.</summary>
        public const float WispSideCells = 0.55f;      // canvas x = +-0.55.

        /// <summary>Length of one wisp flicker step.</summary>
        public const float WispFlickerSeconds = 0.12f;

        /// <summary>World size of a rising ember.</summary>
        public const float EmberSizeCells = 0.2f;

        /// <summary>ember.png content fill — the world-fit divisor for its size.</summary>
        public const float EmberContent = 0.9f;
        /// <summary>
        /// A new ember spawns every 0.4 s and lives 1.2 s, so exactly three are alive at once,
        /// which is why EmberCount is 3. Changing either value without EmberCount lets slots
        /// overlap or leave gaps.
        /// </summary>
        public const float EmberIntervalSeconds = 0.4f;
        public const float EmberLifeSeconds = 1.2f;
        public const float EmberRiseCells = 1.5f;

        // ----------------------------- afterimages (while moving) -----------------------------

        /// <summary>The minimum net movement over <see cref="MoveWindowSeconds" /> that counts as moving.</summary>
        public const float MoveThresholdCells = 0.05f;

        /// <summary>
        /// Length of one movement sample window; IsMoving only changes when a window completes, so
        /// it lags real motion by up to 0.1 s.
        /// </summary>
        public const float MoveWindowSeconds = 0.1f;

        /// <summary>One red_card afterimage trails after every 0.07 s of movement.</summary>
        public const float AfterimageIntervalSeconds = 0.07f;

        /// <summary>Each afterimage fades out linearly over this.</summary>
        public const float AfterimageSeconds = 0.3f;

        /// <summary>Afterimage alpha at birth.</summary>
        public const float AfterimageAlpha0 = 0.35f;

        /// <summary>Afterimage renderers; the oldest is reused when none is free.</summary>
        public const int AfterimagePool = 6;

        // ----------------------------- burnout (on death) -----------------------------

        /// <summary>Length of the burnout smoke and falling embers.</summary>
        public const float BurnSeconds = 0.6f;

        /// <summary>World size of the smoke_puff at full scale.</summary>
        public const float BurnSmokeCells = 1.6f;

        /// <summary>smoke_puff content fill — the world-fit divisor for its size.</summary>
        public const float BurnSmokeContent = 0.898f;

        /// <summary>Peak alpha of the burnout smoke.</summary>
        public const float BurnSmokeMaxAlpha = 0.6f;

        /// <summary>Number of falling embers on burnout.</summary>
        public const int BurnEmberCount = 4;

        /// <summary>How far a falling ember drops over its life.</summary>
        public const float BurnEmberFallCells = 0.9f;

        /// <summary>World size of a falling ember.</summary>
        public const float BurnEmberSizeCells = 0.18f;

        /// <summary>
        /// Zero outside [0, SwirlSeconds). Fade-in over 0.03 s, then fade from BurstStart (0.1 s)
        /// to 0.15 s, so the swirl overlaps the burst's start.
        /// </summary>
        public static float SwirlAlpha(float age)
        {
            if (age < 0f || age >= SwirlSeconds) return 0f;
            return TemplarActivationPhases.Pulse(age, 0f, 0.03f, BurstStart, SwirlSeconds);
        }

        /// <summary>
        /// Unbounded degrees; at 0.15 s this is 270°, which is all the swirl ever turns before it
        /// hides.
        /// </summary>
        public static float SwirlRoll(float age)
        {
            return age * SwirlSpinDegreesPerSecond;
        }

        /// <summary>
        /// Shared colours are static readonly so Apply reuses them instead of building a Color each
        /// frame.
        /// </summary>
        public static readonly Color CardColor = new Color(0.86f, 0.10f, 0.08f, 1f);
        public static readonly Color RingTint = new Color(1f, 0.30f, 0.26f, 1f);
        public static readonly Color SmokeColor = new Color(0.45f, 0.43f, 0.43f, 1f);

        /// <summary>The swirl grows (0.8 -> 1.1) over the swirl phase with an ease.</summary>
        public static float SwirlScale(float age)
        {
            return Mathf.Lerp(0.8f, 1.1f, TemplarActivationPhases.Smooth(age, 0f, SwirlSeconds));
        }

        /// <summary>The splash grows from <see cref="BurstFromCells" /> to <see cref="BurstToCells" /> over the burst window.</summary>
        public static float BurstSizeCells(float age)
        {
            return Mathf.Lerp(BurstFromCells, BurstToCells, TemplarActivationPhases.Smooth(age, BurstStart, BurstEnd));
        }

        /// <summary>
        /// Zero outside [0.1, 0.45). 40 ms ramp-in, full at 0.9 from 0.14 s to 0.3 s, then a linear
        /// fade to zero at 0.45 s.
        /// </summary>
        public static float BurstAlpha(float age)
        {
            if (age < BurstStart || age >= BurstEnd) return 0f;
            return BurstPeakAlpha * TemplarActivationPhases.Ramp(age, BurstStart, BurstStart + 0.04f) *
                   (1f - TemplarActivationPhases.Ramp(age, BurstFadeStart, BurstEnd));
        }

        /// <summary>One shard's outward flight.</summary>
        public struct Shard
        {
            public bool Active;
            public bool Front;
            public float Alpha;
            public float DistanceCells;
            public float SizeCells;
            public float RollDegrees;
            public Vector2 Dir;
        }

        /// <summary>
        /// Where shard <paramref name="slot" /> of <see cref="ShardCount" /> is at <paramref name="age" />. Every shard
        /// starts at the unit and travels the same OUTWARD path on the same schedule, easing out to
        /// <see cref="ShardReachCells" />. Front shards (below the unit) are smaller than the ones behind it.
        /// </summary>
        public static Shard ShardFor(int slot, float age)
        {
            // A default Shard has Active false, which Apply treats as hidden.
            Shard shard = default;
            if (age < BurstStart || age >= BurstEnd) return shard;
            // Slots sit 45° apart starting at 22.5°, so no shard points straight up or down. With
            // 8 slots, only slots 5 and 6 (247.5°, 292.5°, sin ≈ -0.92) pass the Front test.
            float angleDeg = 22.5f + 45f * slot;
            float angleRad = angleDeg * Mathf.Deg2Rad;
            shard.Dir = new Vector2(Mathf.Cos(angleRad), Mathf.Sin(angleRad));
            shard.Front = shard.Dir.y < -0.8f;
            // 0.35 is BurstEnd - BurstStart, so u runs 0 to 1 across the burst. Change the window
            // and this must change too.
            float u = (age - BurstStart) / 0.35f;
            shard.Active = true;
            // Ease-out: 1 - (1-u)² reaches 75 % of the reach at u = 0.5, i.e. 1.2 of 1.6 cells.
            shard.DistanceCells = ShardReachCells * (1f - (1f - u) * (1f - u));
            shard.SizeCells = shard.Front ? ShardFrontSizeCells : ShardBackSizeCells;
            // Full 0.9 alpha for the first 60 % of the flight, then a linear fade to zero by u =
            // 1.
            shard.Alpha = 0.9f * (1f - TemplarActivationPhases.Ramp(u, 0.6f, 1f));
            float flip = slot % 2 == 0 ? 1f : -1f;         // alternate spin direction per shard
            // The base roll of angle - 90° points the sprite along its flight direction; each
            // shard then spins one full turn over the burst.
            shard.RollDegrees = (angleDeg - 90f) + 360f * u * flip;
            return shard;
        }

        /// <summary>Sprite for the slot: even slots are dark_shard_0, odd dark_shard_1.</summary>
        public static int ShardSprite(int slot)
        {
            return slot % 2;
        }

        public static float CardAlpha(float age)
        {
            // Swings between 0.45 and 0.65. It is not clamped to the lasting phase, so it also
            // yields a value before 0.45 s; the envelope level is what hides it then.
            return CardAlphaMid + CardAlphaSwing * Mathf.Sin(2f * Mathf.PI * (age - LastingStart) / CardPeriodSeconds);
        }

        /// <summary>
        /// One red_wisp. <paramref name="slot" /> is 0 (left) / 1 (right); the two flicker at DIFFERENT phases, seeded from
        /// the entity id (CLAUDE.md) — identical flicker reads as one flame drawn twice.
        /// </summary>
        public struct Wisp
        {
            public float Alpha;
            public float Scale;
            public float Side;
        }

        /// <summary>
        /// The flicker is stepped, not smooth: both values hold for 0.12 s, then jump to new hash
        /// values. Different multipliers (7, 11) and salts (400, 500) keep alpha and scale
        /// uncorrelated.
        /// </summary>
        public static Wisp WispFor(int slot, float age, EntityId id)
        {
            int step = Mathf.FloorToInt(age / WispFlickerSeconds);
            float hash = TemplarAuraPhases.Hash01(id.Value * 7 + slot, 400 + step);
            var wisp = new Wisp();
            wisp.Side = slot == 0 ? -1f : 1f;
            // Alpha never falls below 0.55, so the wisps are never hidden by flicker alone, only
            // by the envelope level.
            wisp.Alpha = Mathf.Lerp(0.55f, 0.95f, hash);
            wisp.Scale = Mathf.Lerp(0.8f, 1.1f, TemplarAuraPhases.Hash01(id.Value * 11 + slot, 500 + step));
            return wisp;
        }

        /// <summary>One small red ember's state.</summary>
        public struct Ember
        {
            public bool Active;
            public bool Front;
            public float Alpha;
            public float RiseCells;
            public float SideCells;
        }

        /// <summary>
        /// One small red ember. Spawns every <see cref="EmberIntervalSeconds" /> from 0.45 s, lives
        /// <see cref="EmberLifeSeconds" />, and rises beside the card while it fades. Slot s carries spawn indices
        /// s, s+3, s+6, ... so the three are never level together.
        /// </summary>
        public static Ember EmberFor(int slot, float age, EntityId id)
        {
            var ember = new Ember();
            float lasting = age - LastingStart;
            if (lasting < 0f) return ember;
            // latest is the newest spawn index. Stepping back to the nearest index congruent to
            // slot mod 3 gives this slot's current ember. The double modulo keeps the result
            // non-negative when latest < slot.
            int latest = Mathf.FloorToInt(lasting / EmberIntervalSeconds);
            int spawn = latest - (((latest - slot) % EmberCount) + EmberCount) % EmberCount;
            // Early in the phase, slots whose first spawn index hasn't come yet (e.g. slot 2
            // before 0.8 s of lasting) stay inactive.
            if (spawn < 0) return ember;
            float localAge = lasting - spawn * EmberIntervalSeconds;
            if (localAge < 0f || localAge >= EmberLifeSeconds) return ember;
            ember.Active = true;
            ember.Front = slot == 2;                     // behind the card mostly; one in front for depth.
            // Pulse 0 to 0.2 s in, hold, then fade from 0.6 s to 1.2 s. The front ember is drawn
            // at half strength so it doesn't cover the card.
            ember.Alpha = (ember.Front ? 0.45f : 0.9f) *
                          TemplarActivationPhases.Pulse(localAge, 0f, 0.2f, 0.6f, EmberLifeSeconds);
            ember.RiseCells = EmberRiseCells * (localAge / EmberLifeSeconds);
            // The side offset is hashed per spawn index, so each new ember rises in a different
            // lane within ±0.45 cells.
            ember.SideCells = (TemplarAuraPhases.Hash01(id.Value, 600 + spawn) - 0.5f) * 0.9f;
            return ember;
        }

        /// <summary>
        /// Linear fade from 0.35 to 0 over 0.3 s; negative ages (unused slots) give 0.
        /// </summary>
        public static float AfterimageAlpha(float age)
        {
            if (age < 0f || age >= AfterimageSeconds) return 0f;
            return AfterimageAlpha0 * (1f - age / AfterimageSeconds);
        }

        /// <summary>
        /// The smoke fades in over WispFlickerSeconds (0.12 s), holds until 0.3 s, then fades out
        /// by 0.6 s.
        /// </summary>
        public static float SmokeAlpha(float burnAge)
        {
            if (burnAge < 0f || burnAge >= BurnSeconds) return 0f;
            return BurnSmokeMaxAlpha * TemplarActivationPhases.Pulse(burnAge, 0f, WispFlickerSeconds, 0.3f, BurnSeconds);
        }

        /// <summary>The burnout smoke grows from 0.6 to full scale over <see cref="BurnSeconds" />.</summary>
        public static float SmokeScale(float burnAge)
        {
            return Mathf.Lerp(0.6f, 1f, TemplarActivationPhases.Smooth(burnAge, 0f, BurnSeconds));
        }

        /// <summary>One falling ember on burnout.</summary>
        public struct BurnEmber
        {
            public bool Active;
            public float Alpha;
            public float DropCells;
            public float SideCells;
            public float StartUpCells;
        }

        /// <summary>One falling ember on burnout: slots spawn 0.05 s apart, each starting higher than the last, and
        /// drop with an accelerating fall while they fade.</summary>
        public static BurnEmber BurnEmberFor(int slot, float burnAge, EntityId id)
        {
            var ember = new BurnEmber();
            // Slot s starts 0.05·s seconds late and lives that much shorter, so every slot still
            // ends together at BurnSeconds, the burnout's end.
            float local = burnAge - 0.05f * slot;
            if (local < 0f || local >= BurnSeconds - 0.05f * slot) return ember;
            float progress = local / (BurnSeconds - 0.05f * slot);
            ember.Active = true;
            ember.StartUpCells = 1f + 0.15f * slot;
            // Quadratic in progress, so the fall accelerates: half-life covers only a quarter of
            // the 0.9-cell drop.
            ember.DropCells = BurnEmberFallCells * progress * progress;
            // Base lanes for 4 slots are -0.33, -0.11, 0.11, 0.33 cells, plus up to ±0.05 of
            // per-unit jitter.
            ember.SideCells = (slot - 1.5f) * 0.22f +
                              (TemplarAuraPhases.Hash01(id.Value, 700 + slot) - 0.5f) * 0.1f;
            ember.Alpha = 0.9f * (1f - TemplarActivationPhases.Ramp(progress, 0.6f, 1f));
            return ember;
        }

        /// <summary>Per-unit movement tracker: it keeps reference/window/cooldown state per instance, never a shared
        /// static (two units would race on one static).
        /// </summary>
        public sealed class MoveTracker
        {
            private float _refX, _refY;
            private float _sinceSample;
            private float _cooldown;
            private bool _hasRef;
            private bool _moving;

            /// <summary>True when the last completed window had net movement >= <see cref="MoveThresholdCells" />.</summary>
            public bool IsMoving
            {
                get { return _moving; }
            }

            /// <summary>Feed one frame; returns true when this frame should stamp an afterimage.</summary>
            public bool Step(float x, float y, float dt)
            {
                // First call only; this seeds the reference so later windows measure real
                // displacement.
                if (!_hasRef)
                {
                    // A NEW instance starts stationary at its first position — otherwise its first window would
                    // compare to 0,0 and stamp an afterimage even though the actor never moved.
                    _refX = x; _refY = y; _hasRef = true; _sinceSample = 0f; _moving = false;
                }
                _sinceSample += dt;
                if (_sinceSample >= MoveWindowSeconds)
                {
                    float dx = x - _refX, dy = y - _refY;
                    // Compares squared distances to avoid a square root: 0.05 cells becomes
                    // 0.0025.
                    _moving = dx * dx + dy * dy >= MoveThresholdCells * MoveThresholdCells;
                    _refX = x; _refY = y; _sinceSample = 0f;
                }
                // The cooldown keeps ticking down while stationary, so the first frame after
                // movement is detected can stamp at once.
                if (_cooldown > 0f) _cooldown -= dt;
                if (!_moving || _cooldown > 0f) return false;
                // One stamp per 0.07 s while moving.
                _cooldown = AfterimageIntervalSeconds;
                return true;
            }
        }
    }
}
