using System;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Presentation.Runtime.Vfx {
    /// <summary>
    /// The WaterFire geyser as pure per-frame math: the pool telegraph and fill, the eruption,
    /// the splash and droplets, the Slow puff, the vent frames and the Jet / Shatter / Fizzle
    /// answers. Unity-free.
    /// </summary>
    public static class WaterFireVfxPhases {
        public const float TelegraphBaseAlpha = 0.38f;
        public const float TelegraphPulse = 0.06f;
        public const float TelegraphPeriod = 1.2f;
        public const float PoolEdgeAlpha = 0.55f;
        public const float DeepEdgeTelegraphAlpha = 0.5f;
        public const float DeepEdgeFilledAlpha = 0.65f;
        public const float TeamRimAlpha = 0.6f;
        public const float TeamRimThickness = 0.05f;
        /// <summary>The pool footprint's side in cells.</summary>
        public const float PoolSide = 4f;
        /// <summary>The deep centre's side in cells.</summary>
        public const float DeepSide = 2f;

        /// <summary>
        /// Oscillates between 0.32 and 0.44 with a 1.2 s period. Negative t is allowed.
        /// </summary>
        public static float TelegraphAlpha(float t)
            => TelegraphBaseAlpha + TelegraphPulse * (float)System.Math.Sin(2.0 * System.Math.PI * t / TelegraphPeriod);

        public readonly struct PoolFrame {
            /// <summary>The caster's pool-edge ring brightening as the puddle fills.</summary>
            public readonly float Alpha;
            /// <summary>The whole ring pack swelling a little while the puddle fills.</summary>
            public readonly float Scale;
            /// <summary>The deep-edge alpha, rising from its telegraph value to its filled value.</summary>
            public readonly float DeepEdgeAlpha;
            public PoolFrame(float alpha, float scale, float deepEdgeAlpha) {
                Alpha = alpha;
                Scale = scale;
                DeepEdgeAlpha = deepEdgeAlpha;
            }
        }

        /// <summary>
        /// The pool brimming over as the bore is committed (pure): an ease-out swell on the
        /// edge alpha, the scale and the deep-edge alpha.
        /// </summary>
        public static PoolFrame PoolFill(float progress) {
            var p = Clamp01(progress);
            // An ease-out quadratic: at p 0.5, swell is 0.75. This takes the edge alpha 0.55 →
            // 0.90 and the scale 0.96 → 1.00.
            var swell = 1f - (1f - p) * (1f - p);
            return new PoolFrame(PoolEdgeAlpha + 0.35f * swell,
                                 0.96f + 0.04f * swell,
                                 DeepEdgeTelegraphAlpha + (DeepEdgeFilledAlpha - DeepEdgeTelegraphAlpha) * swell);
        }

        public readonly struct GeyserFrame {
            public readonly bool Done;
            /// <summary>0 = the rising jet, 1 = the tall held column.</summary>
            public readonly int Frame;
            public readonly float ColumnAlpha;
            public readonly float HeightScale;
            public readonly float GlowAlpha;
            public readonly float FrostAlpha;
            public GeyserFrame(bool done, int frame, float columnAlpha, float heightScale, float glowAlpha, float frostAlpha) {
                Done = done;
                Frame = frame;
                ColumnAlpha = columnAlpha;
                HeightScale = heightScale;
                GlowAlpha = glowAlpha;
                FrostAlpha = frostAlpha;
            }
        }

        /// <summary>The fixed geyser footprint in cells (column and frost ring).</summary>
        public const float GeyserWidthCells = 2f;
        /// <summary>The tall held column's height in cells (the rising jet stands at 0.7 of it).</summary>
        public const float GeyserHeightCells = 3f;
        /// <summary>Whole-module time dilation.</summary>
        public const float EruptionSlow = 2f;
        /// <summary>The eruption's own held length after the slowdown, seconds.</summary>
        public const float EruptionSeconds = 2f;
        /// <summary>The frost ring's side in cells.</summary>
        public const float FrostRingSide = 2f;
        /// <summary>The expanding surge ring's peak side in cells.</summary>
        public const float GeyserGlowSide = 0.8f;

        /// <summary>
        /// The column's eruption as a pure per-frame description. The whole module runs
        /// <see cref="EruptionSlow"/>× slow, so it holds <see cref="EruptionSeconds"/>: the rising
        /// jet (frame 0), then the tall held column (frame 1) that fades and sinks. The surge ring
        /// blooms early (GlowAlpha, max 0.35) and the frost disc holds longer (FrostAlpha, max 0.8).
        /// </summary>
        public static GeyserFrame Geyser(float t) {
            // EruptionSlow× slower: the 1 s module holds 2 s.
            if (t >= EruptionSeconds) return new GeyserFrame(true, 1, 0f, 0.7f, 0f, 0f);
            // Every branch below reads the slowed time, so all the thresholds are in module
            // seconds: module time 0.12 is 0.24 real seconds, and module time 0.6 is 1.2 real
            // seconds.
            t = Math.Max(0f, t) / EruptionSlow;
            int frame;
            float columnAlpha, heightScale;
            // The rising jet grows linearly from 0.3 to full height over the first 0.12 module
            // seconds.
            if (t < 0.12f) { frame = 0; columnAlpha = 1f; heightScale = 0.3f + 0.7f * (t / 0.12f); }
            else if (t < 0.35f) { frame = 1; columnAlpha = 1f; heightScale = 1f; }
            else if (t < 0.6f) {
                // Over module time 0.35 to 0.6 the column fades and sinks to 0.7 of its height,
                // which matches the Done frame's height scale.
                var k = Smooth((t - 0.35f) / 0.25f);
                frame = 1; columnAlpha = 1f - k; heightScale = 1f - 0.3f * k;
            } else { frame = 1; columnAlpha = 0f; heightScale = 0.7f; }
            float glow;
            // The surge ring ramps to 0.35 by module time 0.04, then falls linearly back to 0 at
            // 0.2.
            if (t < 0.04f) glow = 0.35f * (t / 0.04f);
            else glow = t < 0.2f ? 0.35f * (1f - (t - 0.04f) / 0.16f) : 0f;

            float frost;
            // The frost ramps in over 0.1 to 0.2, holds at 0.8 until 0.6, then fades. Because the
            // caller stops at module time 1.0, the fade reaches exactly 0 there.
            if (t < 0.1f) frost = 0f;
            else if (t < 0.2f) frost = 0.8f * ((t - 0.1f) / 0.1f);
            else if (t < 0.6f) frost = 0.8f;
            else frost = 0.8f * (1f - (t - 0.6f) / 0.4f);
            return new GeyserFrame(false, frame, columnAlpha, heightScale, glow, frost);
        }

        public readonly struct SplashFrame {
            public readonly bool Done;
            /// <summary>The ground ring, origin-centred unit quad — the wrapper scales it to the 2×2 bound.</summary>
            public readonly float RingAlpha;
            public readonly float RingScale;
            public readonly float CrownAlpha;
            /// <summary>How far the top crown has travelled from the source peak to the previewed tip, 0..1.</summary>
            public readonly float CrownRise;
            public SplashFrame(bool done, float ringAlpha, float ringScale, float crownAlpha, float crownRise) {
                Done = done;
                RingAlpha = ringAlpha;
                RingScale = ringScale;
                CrownAlpha = crownAlpha;
                CrownRise = crownRise;
            }
        }

        /// <summary>The expanding ground ring's peak scale.</summary>
        public const float SplashRingMaxScale = 1.06f;
        /// <summary>How far up the top crown rides at its peak, in cells.</summary>
        public const float CrownHeightCells = 0.9f;
        /// <summary>The top crown chevron's footprint in cells.</summary>
        public const float CrownWidthCells = 0.9f;
        public const int DropletCount = 6;
        /// <summary>The droplets' starting radius from the source point, in cells.</summary>
        private const float DropletStartRadius = 1.4f;

        /// <summary>The radial lines' shared peak alpha.</summary>
        public const float MaxLineAlpha = 0.65f;

        /// <summary>
        /// The splash as a pure per-frame description: the ground ring fades while it widens to
        /// <see cref="SplashRingMaxScale"/>, and the crown appears shortly after the start, holds,
        /// then fades while it rises.
        /// </summary>
        public static SplashFrame Splash(float t) {
            // The cutoff is in real seconds, but the body divides by EruptionSlow. The body
            // therefore only covers module time 0 to 0.45, where the crown has already faded, and
            // the ring reaches zero alpha just as Done turns true.
            if (t >= 0.9f) return new SplashFrame(true, 0f, SplashRingMaxScale, 0f, 1f);
            t = Math.Max(0f, t) / EruptionSlow;
            // At real t 0.9 the lift is 0.45 / 2 / 0.45 = 1, so the ring alpha reaches 0 and the
            // scale reaches SplashRingMaxScale.
            var lift = t / 0.45f;
            var shadow = Clamp01((t - 0.05f) / 0.35f);
            float crown;
            if (t < 0.05f) crown = 0f;
            else crown = t < 0.15f ? 1f : 1f - Smooth((t - 0.15f) / 0.25f);
            return new SplashFrame(
                false,
                0.9f * (1f - lift),
                1f + (SplashRingMaxScale - 1f) * lift,
                Clamp01(crown),
                (float)Math.Sqrt(shadow));
        }

        /// <summary>The droplets' square side in cells.</summary>
        public const float DropletSide = 0.25f;
        /// <summary>How far the droplets travel outward from their starting radius, in cells.</summary>
        private const float DropletReach = 1f;

        /// <summary>The droplets' lifetime, seconds.</summary>
        private const float DropletSeconds = 1f;
        /// <summary>The droplets' peak lift at the middle of their flight.</summary>
        private const float DropletLift = 0.6f;

        /// <summary>One droplet's offset from the source point at age <paramref name="t"/> — pure.</summary>
        public static (float Spread, float Angle, float Lift, float Alpha) DropletOffset(int i, float t) {
            // The 0.26 rad offset turns the six droplet directions off the grid axes. The
            // directions are 60° apart.
            var angle = (float)(i * 2.0 * Math.PI / DropletCount + 0.26);
            // Once expired, the droplet returns radius 2.4, which is StartRadius plus Reach, with
            // alpha 0.
            if (t >= DropletSeconds) return (2.4f, angle, 0f, 0f);
            var k = Clamp01(t / DropletSeconds);
            return (DropletStartRadius + DropletReach * (float)Math.Sqrt(k),
                    angle,
                    DropletLift * (float)Math.Sin(Math.PI * k),
                    1f - k * k);
        }

        /// <summary>
        /// The tip cell for the crown peak aiming at <paramref name="side"/> (0 up, 1 right, 2 down, 3 left)
        /// from the aim target: up/right are two cells along Y/X; down/left are its back diagonals.
        /// Pure.
        /// </summary>
        public static Cell CrownCell(Cell t, int side) {
            // This normalises negative sides into 0..3, so -1 maps to 3 (left).
            switch (((side % 4) + 4) % 4) {
                case 0: return new Cell(t.X, t.Y + (int)DeepSide);
                case 1: return new Cell(t.X + (int)DeepSide, t.Y);
                // Down and left use fixed ±1 diagonals rather than DeepSide. If DeepSide changes,
                // these two cases do not follow it.
                case 2: return new Cell(t.X + 1, t.Y - 1);
                default: return new Cell(t.X - 1, t.Y + 1);
            }
        }

        /// <summary>
        /// The eruption's world-XZ extent at <paramref name="t"/> seconds, in cells: the max over
        /// column, surge ring and frost ring plus the splash's ring, its crown and the droplets'
        /// squares.
        /// </summary>
        public static float EruptionExtent(float t) {
            var e = 0f;
            var geyser = Geyser(t);
            // Each part counts only while it is visible (alpha above 0), so the extent shrinks as
            // parts fade out.
            if (geyser.ColumnAlpha > 0f) e = Math.Max(e, GeyserWidthCells / 2f);   // geyser max
            if (geyser.GlowAlpha > 0f) e = Math.Max(e, GeyserGlowSide / 2f); // surge max
            if (geyser.FrostAlpha > 0f) e = Math.Max(e, FrostRingSide / 2f); // frost max
            var splash = Splash(t);
            // The ring is scaled from a DeepSide half-extent, so at its peak it reaches 2 × 1.06 =
            // 2.12 cells.
            if (splash.RingAlpha > 0f) e = Math.Max(e, DeepSide * splash.RingScale);
            if (splash.CrownAlpha > 0f) e = Math.Max(e, DeepSide + CrownWidthCells / 2f);
            for (var i = 0; i < DropletCount; i++) {
                var d = DropletOffset(i, t);
                // A droplet at rest reaches 1.4 + 0.125 = 1.525 cells, and at the end of its
                // flight 2.4 + 0.125 = 2.525 cells. The final branch returns alpha 0, so it drops
                // out here.
                if (d.Alpha > 0f) e = Math.Max(e, d.Spread + DropletSide / 2f);
            }
            return e;
        }

        /// <summary>Foamy puffs answering Slow, at most <see cref="SlowPuffCap"/> at a time.</summary>
        public const float SlowPuffSeconds = 0.7f;
        public const float SlowPuffSide = 0.6f;
        public const int SlowPuffCap = 5;

        /// <summary>
        /// The Slow answer as a pure per-frame description: a foamy puff on the target growing
        /// from <see cref="SlowPuffSide"/> to a full cell while it fades over
        /// <see cref="SlowPuffSeconds"/>.
        /// </summary>
        public static (bool Done, float Size, float Alpha) SlowPuff(float t) {
            // Over its life the puff grows from 0.6 to 1.0 cell and its alpha falls from 0.9 to 0.
            if (t >= SlowPuffSeconds) return (true, 1f, 0f);
            var k = Clamp01(t / SlowPuffSeconds);
            return (false, SlowPuffSide + 0.4f * k, 0.9f * (1f - k));
        }

        /// <summary>The vent crack's side in cells.</summary>
        public const float VentCrackSide = 1.3f;
        public const float VentGlowSide = 0.8f;
        public const float VentRimSide = 1.8f;
        public const float VentRimAlpha = 0.45f;
        public const float VentWarningMaxAlpha = 0.65f;
        public const float VentRingSide = 2f;
        public const int WispCount = 2;
        public const float WispSide = 0.5f;
        public const float WispRise = 0.3f;

        public readonly struct VentCommittedFrame {
            /// <summary>The hairline crack's pulsing alpha.</summary>
            public readonly float CrackAlpha;
            /// <summary>The soft warm glow's alpha.</summary>
            public readonly float GlowAlpha;
            /// <summary>The team-tinted rim's alpha.</summary>
            public readonly float RimAlpha;
            public VentCommittedFrame(float crack, float glow, float rim) {
                CrackAlpha = crack;
                GlowAlpha = glow;
                RimAlpha = rim;
            }
        }

        public readonly struct VentWarningFrame {
            /// <summary>The ring pack's brightening alpha.</summary>
            public readonly float RingAlpha;
            /// <summary>The glow's growing side in cells.</summary>
            public readonly float GlowSide;
            public readonly float GlowAlpha;
            public readonly float RimAlpha;
            /// <summary>True in the second half of the warning.</summary>
            public readonly bool Hot;
            public VentWarningFrame(float ringAlpha, float glowSide, float glowAlpha, float rimAlpha, bool hot) {
                RingAlpha = ringAlpha;
                GlowSide = glowSide;
                GlowAlpha = glowAlpha;
                RimAlpha = rimAlpha;
                Hot = hot;
            }
        }

        /// <summary>
        /// The just-committed puddle: the crack pulses once a second, the glow and the team rim
        /// hold steady. Pure.
        /// </summary>
        public static VentCommittedFrame VentCommitted(float t) => new VentCommittedFrame(
            0.55f + 0.1f * (float)Math.Sin(2.0 * Math.PI * t),
            0.25f,
            0.45f);

        /// <summary>
        /// The venting warning as a pure per-frame description: the ring alpha, the glow's side
        /// and the glow's alpha ramp with progress, the rim holds, and the second half runs hot.
        /// </summary>
        public static VentWarningFrame VentWarning(float k) {
            // Progress is clamped, so values outside 0..1 hold at the end values. The Hot flag
            // flips exactly at 0.5.
            k = Clamp01(k);
            return new VentWarningFrame(
                0.5f + 0.15f * k,
                0.5f + 0.2f * k,
                0.25f + 0.25f * k,
                0.45f,
                k >= 0.5f);
        }

        /// <summary>
        /// Wisp <paramref name="i"/> in 0..<see cref="WispCount"/> less one at progress
        /// <paramref name="k"/>: it rises <see cref="WispRise"/> and fades, the second one
        /// starting later. Pure.
        /// </summary>
        public static (float rise, float alpha) Wisp(int i, float k) {
            // Wisp 0 starts at once. Every other index starts at progress 0.4 and finishes at 1.0.
            var lag = i == 0 ? 0f : 0.4f;
            if (k < lag) return (0f, 0f);
            var j = Clamp01((k - lag) / 0.6f);
            return (WispRise * j, 0.6f * (1f - j));
        }

        /// <summary>
        /// The Jet frame presets: a landed jet plays over <see cref="JetSeconds"/>, a missed one
        /// over <see cref="JetMissSeconds"/> at <see cref="JetMissScale"/>.
        /// </summary>
        public static JetFrame Jet(float t, bool landed) => JetAt(t, landed, 1f);

        private static JetFrame JetAt(float t, bool landed, float extraScale) {
            // A missed jet runs its playhead 4/3 as fast, so the missed fade (0.35 to 0.6) ends at
            // real 0.45, which equals JetMissSeconds.
            var hold = landed ? JetSeconds : JetMissSeconds;
            var scale = (landed ? 1f : JetMissScale) * extraScale;
            // The Done frame keeps the scale so callers can still size the box after the end.
            if (t >= hold) return new JetFrame(true, 2, 0f, scale, 0f, 0f);
            t = Math.Max(0f, t);
            var playhead = landed ? t : t * 1.3333334f;
            int frame;
            float alpha;
            if (playhead < 0.08f) { frame = 0; alpha = 1f; }
            else if (playhead < 0.35f) { frame = 1; alpha = 1f; }
            else { frame = 2; alpha = 1f - Clamp01((playhead - 0.35f) / 0.25f); }
            // The jet's GlowAlpha is a 0.45 flash that decays over 0.2 s and only shows on a
            // landed jet. The scorch mark fades over 0.3 s in both cases.
            var mark = landed && t < 0.2f ? 0.45f * (1f - t / 0.2f) : 0f;
            return new JetFrame(false, frame, alpha, scale, mark, Clamp01(1f - t / 0.3f));
        }

        public readonly struct JetFrame {
            public readonly bool Done;
            public readonly int Frame;
            public readonly float Alpha;
            public readonly float Scale;
            public readonly float GlowAlpha;
            /// <summary>The scorch mark underfoot.</summary>
            public readonly float MarkAlpha;
            public JetFrame(bool done, int frame, float alpha, float scale, float glowAlpha, float markAlpha) {
                Done = done;
                Frame = frame;
                Alpha = alpha;
                Scale = scale;
                GlowAlpha = glowAlpha;
                MarkAlpha = markAlpha;
            }
        }

        public readonly struct ShatterFrame {
            public readonly bool Done;
            public readonly JetFrame Jet;
            public readonly float BurstAlpha;
            public readonly float BurstSide;
            public readonly float ShardSpread;
            public readonly float ShardAlpha;
            public readonly float CloudAlpha;
            public readonly float CloudSide;
            public ShatterFrame(bool done, JetFrame jet, float burstAlpha, float burstSide, float shardSpread, float shardAlpha, float cloudAlpha, float cloudSide) {
                Done = done;
                Jet = jet;
                BurstAlpha = burstAlpha;
                BurstSide = burstSide;
                ShardSpread = shardSpread;
                ShardAlpha = shardAlpha;
                CloudAlpha = cloudAlpha;
                CloudSide = cloudSide;
            }
        }

        // --- Shatter (Jet + burst, shards and frost cloud), as pure per-frame descriptions.

        /// <summary>The jet card's footprint in cells.</summary>
        public const float JetWidthCells = 1.3f;
        public const float JetHeightCells = 2.6f;
        public const float JetGlowSide = 0.6f;
        /// <summary>The landed Jet's whole lifecycle.</summary>
        public const float JetSeconds = 0.7f;
        /// <summary>The missed Jet's shorter lifecycle.</summary>
        public const float JetMissSeconds = 0.45f;
        public const float JetMissScale = 0.6f;
        /// <summary>The Jet's scale inside a Shatter.</summary>
        public const float ShatterJetScale = 1.15f;
        public const float ShatterSeconds = 0.9f;
        /// <summary>The ice burst card's peak footprint.</summary>
        public const float ShatterBurstPeakSide = 1.6f;
        public const float ShatterBurstLift = 0.6f;
        public const int ShardCount = 6;
        public const float ShardSide = 0.3f;
        /// <summary>The shards' peak travel.</summary>
        public const float ShardReach = 0.9f;
        public const float CloudStartSide = 1f;
        public const float CloudEndSide = 2f;
        public const float ShatterBoxSide = 2.2f;

        /// <summary>
        /// The Shatter as a pure per-frame description: the Jet at the landed pacing and
        /// <see cref="ShatterJetScale"/>, the burst card growing toward
        /// <see cref="ShatterBurstPeakSide"/>, <see cref="ShardCount"/> shards spreading and
        /// fading, and the frost cloud spreading from <see cref="CloudStartSide"/> to
        /// <see cref="CloudEndSide"/>.
        /// </summary>
        public static ShatterFrame Shatter(float t) {
            // The jet runs at landed pacing (0.7 s) inside the 0.9 s Shatter. It reports its own
            // Done first, while the burst and cloud continue.
            var jet = JetAt(t, true, ShatterJetScale);
            // The Done frame's ShardSpread of ShardReach is the full spread that the square
            // root below reaches at t 0.6.
            if (t >= ShatterSeconds) return new ShatterFrame(true, jet, 0f, ShatterBurstPeakSide, ShardReach, 0f, 0f, CloudEndSide);
            t = Math.Max(0f, t);
            var scatter = Clamp01(t / 0.35f);
            var burstAlpha = t < 0.35f ? 1f : 1f - Clamp01((t - 0.35f) / 0.15f);
            var spread = Clamp01(t / 0.6f);
            // The cloud fades from 0.7 and spreads from 1 to 2 cells over t 0.1 to 0.9, so it ends
            // at 0 just as Done begins.
            var e = Clamp01((t - 0.1f) / 0.8f);
            var cloud = t < 0.1f ? 0f : 0.7f * (1f - e);
            return new ShatterFrame(
                false,
                jet,
                burstAlpha,
                ShatterBurstPeakSide * (0.6f + 0.4f * scatter),
                ShardReach * (float)Math.Sqrt(spread),
                1f - spread * spread,
                cloud,
                CloudStartSide + (CloudEndSide - CloudStartSide) * e);
        }

        /// <summary>Shard <paramref name="i"/>'s fixed angle.</summary>
        public static float ShardAngle(int i) => (float)(i * 2.0 * Math.PI / ShardCount + 0.5);

        /// <summary>The Shatter clip's world-XZ extent at <paramref name="t"/> seconds, in cells.</summary>
        public static float ShatterExtent(float t) {
            var f = Shatter(t);
            var extent = 0f;
            if (f.Jet.Alpha > 0f) extent = Math.Max(extent, JetWidthCells * f.Jet.Scale / 2f);
            if (f.Jet.GlowAlpha > 0f) extent = Math.Max(extent, JetGlowSide / 2f);
            // The scorch mark counts as a one-cell half-extent while it is visible.
            if (f.Jet.MarkAlpha > 0f) extent = Math.Max(extent, 1f);
            if (f.BurstAlpha > 0f) extent = Math.Max(extent, f.BurstSide / 2f);
            if (f.ShardAlpha > 0f) extent = Math.Max(extent, f.ShardSpread + ShardSide / 2f);
            if (f.CloudAlpha > 0f) extent = Math.Max(extent, f.CloudSide / 2f);
            return extent;
        }

        /// <summary>Visual power of a landed Jet: the card's area by alpha plus its 0.6-cell glow — a pure scalar.</summary>
        public static float JetPower(float t) {
            var j = Jet(t, true);
            // Power is area times alpha. The jet card uses the scale squared, so a Shatter jet at
            // 1.15 weighs 1.32× as much.
            return j.Alpha * JetWidthCells * JetHeightCells * j.Scale * j.Scale + j.GlowAlpha * 0.6f * 0.6f;
        }

        /// <summary>Visual power of a Shatter: the Jet card and glow, the burst card, the six shard squares and the frost cloud — a pure scalar.</summary>
        public static float ShatterPower(float t) {
            var f = Shatter(t);
            var j = f.Jet;
            return j.Alpha * JetWidthCells * JetHeightCells * j.Scale * j.Scale + j.GlowAlpha * JetGlowSide * JetGlowSide
                + f.BurstAlpha * f.BurstSide * f.BurstSide
                + ShardCount * f.ShardAlpha * ShardSide * ShardSide
                + f.CloudAlpha * f.CloudSide * f.CloudSide;
        }

        public const float FizzleFadeSeconds = 0.25f;
        public const float FizzleCloudSeconds = 0.3f;
        public const float FizzleCloudSide = 0.6f;

        /// <summary>
        /// The Fizzle as a pure per-frame description: the jet fading over
        /// <see cref="FizzleFadeSeconds"/> and the burst mark fading from 0.5 alpha over
        /// <see cref="FizzleCloudSeconds"/>.
        /// </summary>
        public static (bool done, float jetAlpha, float burstAlpha) Fizzle(float t) {
            if (t >= FizzleCloudSeconds) return (true, 0f, 0f);
            t = Math.Max(0f, t);
            // The jet is gone at 0.25 s and the burst mark at 0.3 s. The mark starts at 0.5 alpha.
            return (false, Clamp01(1f - t / FizzleFadeSeconds), 0.5f * (1f - t / FizzleCloudSeconds));
        }

        private static float Smooth(float k) {
            k = Clamp01(k);
            // Smoothstep: 3k² − 2k³, clamped first so that inputs outside 0..1 hold at 0 or 1.
            return k * k * (3f - 2f * k);
        }

        private static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;

        /// <summary>
        /// The warm tint of the vent warning.
        /// </summary>
        public static readonly (float r, float g, float b) VentWarningRgb = (1f, 0.945f, 0.839f);
    }

    /// <summary>
    /// The Weight of Sin held mark's layout: a ground ring under the target and
    /// <see cref="MoteCount"/> motes orbiting it, evenly phased, each bobbing between
    /// <see cref="MinHeightCells"/> and <see cref="MaxHeightCells"/>, with fade-in and fade-out
    /// envelopes. Pure.
    /// </summary>
    public static class WeightOfSinMarkLayout {
        public const int MoteCount = 3;
        public const float RingContentCells = 1.3f;
        public const float RingAlpha = 0.55f;
        public const float MoteContentCells = 0.25f;
        public const float FadeInSeconds = 0.3f;
        public const float FadeOutSeconds = 0.3f;
        public const float PeriodSeconds = 2.4f;
        public const float OrbitRadiusCells = 0.55f;
        public const float MinHeightCells = 0.5f;
        public const float MaxHeightCells = 2f;
        /// <summary>The ring's and the motes' content fractions of their textures.</summary>
        public const float RingFractionX = 0.883f;
        public const float MoteFractionX = 0.547f;
        public const float MoteFractionY = 0.891f;

        /// <summary>One mote's height at age <paramref name="t"/>:
        /// a = 2π·(t / 2.4 + mote / 3), height = lerp(0.5, 2, 0.5 + 0.5 * sin(a)).</summary>
        public static float MoteHeight(int mote, float t) {
            // Adding mote / 3 to the period phase staggers the three bobs by a third of a cycle
            // each.
            var a = (2f * (float)Math.PI) * (t / PeriodSeconds + mote / (float)MoteCount);
            return UnityEngine.Mathf.Lerp(MinHeightCells, MaxHeightCells, 0.5f + 0.5f * UnityEngine.Mathf.Sin(a));
        }

        /// <summary>One mote's orbit angle in degrees at age <paramref name="t"/>: 120·mote + 360·t / 4.8.</summary>
        public static float MoteAngle(int mote, float t) => 120f * mote + 360f * t / 4.8f;

        /// <summary>Whether this orbit angle puts the mote in front of the target.</summary>
        public static bool IsNear(float angleDegrees) => UnityEngine.Mathf.Sin(angleDegrees * UnityEngine.Mathf.Deg2Rad) < 0f;

        /// <summary>The held mark's fade multiplier at <paramref name="elapsed"/> seconds in, with a removal beginning at <paramref name="endingFor"/> (negative = holding) — both 0.3 s ramps.</summary>
        public static float Envelope(float elapsed, float endingFor) {
            var a = UnityEngine.Mathf.Clamp01(elapsed / FadeInSeconds);
            // The fade-in and fade-out take the minimum, so a removal that starts mid-fade-in
            // never brightens the mark.
            if (endingFor >= 0f) a = UnityEngine.Mathf.Min(a, UnityEngine.Mathf.Clamp01(1f - endingFor / FadeOutSeconds));
            return a;
        }
    }

    /// <summary>
    /// The Weight of Sin held mark as live renderers — one per target: a flat ground ring and
    /// <see cref="WeightOfSinMarkLayout.MoteCount"/> billboarded motes orbiting it, hidden while
    /// the target has no body to follow.
    /// </summary>
    public sealed class WeightOfSinMarkVisual {
        private readonly IVfxEventSource _source;
        private readonly WarlockVfxLayer _ring;
        private readonly WarlockVfxLayer[] _motes = new WarlockVfxLayer[WeightOfSinMarkLayout.MoteCount];
        public UnityEngine.GameObject Root { get; }
        public Zalrotro.Simulation.EntityId TargetId { get; }
        public float Elapsed { get; private set; }
        public float EndingFor { get; private set; } = -1f;
        /// <summary>
        /// A mark is finished once its fade-out has run a full 0.3 s. It cannot finish while
        /// holding (EndingFor −1).
        /// </summary>
        public bool Finished => EndingFor >= WeightOfSinMarkLayout.FadeOutSeconds;

        /// <summary>How many of the mark's layers are currently visible.</summary>
        public int VisibleCount {
            get {
                var n = 0;
                if (_ring.Renderer != null && _ring.Renderer.enabled) n++;
                foreach (var m in _motes) if (m.Renderer != null && m.Renderer.enabled) n++;
                return n;
            }
        }

        public WeightOfSinMarkVisual(UnityEngine.Transform parent, IVfxEventSource source, Zalrotro.Simulation.EntityId targetId, bool lateStart) {
            _source = source;
            TargetId = targetId;
            Root = new UnityEngine.GameObject("WeightOfSinMark_" + targetId.Value);
            Root.transform.SetParent(parent, false);
            const string owner = "weight-of-sin";
            _ring = WarlockVfxLayer.Create("SinRing", Root.transform, owner, "sin_ring.png", WarlockVfxLayer.Blend.Alpha, true, false, -5);
            for (var i = 0; i < _motes.Length; i++) _motes[i] = WarlockVfxLayer.Create("SinMote_" + i, Root.transform, owner, "sin_mote.png", WarlockVfxLayer.Blend.AlphaOnTop, false, false, 5);
            // Starting at FadeInSeconds makes the envelope 1 on the first frame.
            if (lateStart) Elapsed = WeightOfSinMarkLayout.FadeInSeconds; // a late start skips the fade-in
        }

        /// <summary>Starts the mark's fade-out.</summary>
        public void BeginEnd() { if (EndingFor < 0f) EndingFor = 0f; }

        /// <summary>Cancels a running fade-out, so the mark holds again.</summary>
        public void CancelEnd() => EndingFor = -1f;

        public bool Advance(float dt, UnityEngine.Quaternion cam) {
            // A negative dt is ignored, so time never runs backwards.
            dt = UnityEngine.Mathf.Max(0f, dt);
            Elapsed += dt;
            if (EndingFor >= 0f) EndingFor += dt;
            Place(cam);
            return !Finished;
        }

        public void Place(UnityEngine.Quaternion cam) {
            var envelope = WeightOfSinMarkLayout.Envelope(Elapsed, EndingFor);
            // The mark hides when it is fully faded, or when the target has no body or render
            // position. It comes back once both are available again.
            if (envelope <= 0f || !CantorBurstVisual.TryBody(_source, TargetId, out var pos, out _, out _) || !_source.TryGetRenderPosition(TargetId, out _)) {
                _ring.Hide();
                foreach (var m in _motes) m.Hide();
                return;
            }
            var anchor = pos;
            // The small lift keeps the flat ring above the ground surface.
            anchor.y += 0.04f;
            // 1.4722536 is RingContentCells divided by RingFractionX (1.3 / 0.883), so the visible
            // ring content spans 1.3 cells.
            _ring.PlaceFlat(anchor, 1.4722536f, WeightOfSinMarkLayout.RingAlpha * envelope);
            var right = cam * UnityEngine.Vector3.right;
            var up = cam * UnityEngine.Vector3.up;
            // MoteContentCells divided by MoteFractionX gives 0.25 / 0.891. This sizes the quad so
            // its visible content spans the intended size.
            const float moteSide = 0.28058362f;
            for (var i = 0; i < _motes.Length; i++) {
                var a = WeightOfSinMarkLayout.MoteAngle(i, Elapsed);
                var rad = a * UnityEngine.Mathf.Deg2Rad;
                // The orbit lies in the camera plane with the vertical squashed to 0.35. This
                // gives an ellipse on screen, and the world-up bob is added on top.
                var mpos = pos
                    + right * (UnityEngine.Mathf.Cos(rad) * WeightOfSinMarkLayout.OrbitRadiusCells)
                    + up * (UnityEngine.Mathf.Sin(rad) * WeightOfSinMarkLayout.OrbitRadiusCells * 0.35f)
                    + UnityEngine.Vector3.up * WeightOfSinMarkLayout.MoteHeight(i, Elapsed);
                // Motes in front of the target draw above it, those behind draw below it.
                _motes[i].Renderer.sortingOrder = WeightOfSinMarkLayout.IsNear(a) ? 5 : -1;
                _motes[i].PlaceBillboard(mpos, cam, moteSide, moteSide, envelope);
            }
        }

        public void Destroy() {
            // Repeat calls return here once Unity reports the root as destroyed.
            if (Root == null) return;
            // Outside play mode, Object.Destroy is not allowed, so the immediate form is used
            // there.
            if (UnityEngine.Application.isPlaying) UnityEngine.Object.Destroy(Root);
            else UnityEngine.Object.DestroyImmediate(Root);
        }
    }
}
