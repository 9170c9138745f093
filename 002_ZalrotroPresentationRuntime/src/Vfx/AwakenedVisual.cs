/*
 * Draws one unit's timed status effect: AwakenedPhases holds the timing constants and pure curve
 * functions that turn elapsed seconds into sizes, offsets and alphas, and AwakenedVisual owns the
 * sprite layers and feeds them those curves every frame. A visual is built under a parent
 * transform, then Advance is called per frame with the camera rotation and an optional rig.
 * Advance moves the clocks, tints the body, samples motion through MoveClock to spawn swooshes and
 * ghosts, and starts ember bursts once the activation window has passed; Place then positions
 * every layer. BeginEnd starts a tint fade back to white, Finished reports when it is done, and
 * Destroy restores the tint and frees the layers.
 */
using Zalrotro.Simulation;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    // The Awakened ability's visual, drawn around the caster. With an activation
    // it shows a rising red column with its glow, a burst ring on the ground,
    // orbiting shards and rock chips; while the buff runs, embers rise around the
    // feet, and while the unit moves, flat swooshes and red after-images follow
    // it. All layers are static sprites driven by simple alpha fades.
    // The body tint is multiplied onto the rig's buff tint when there is a rig,
    // otherwise onto the body renderer's _BaseColor.
    public static class AwakenedPhases
    {
        // Activation window 0.1-0.75s.
        public const float ActivationStart = 0.1f;
        /// <summary>
        /// CylinderHeight and CylinderFade return 0 outside the open interval (0.1s, 0.75s), and
        /// Advance holds back ember bursts until Age reaches this value.
        /// </summary>
        public const float ActivationEnd = 0.75f;
        /// <summary>
        /// Linear rise from ActivationStart: at t = 0.175s the column is 3.0 * (0.075 / 0.15) = 1.5
        /// cells tall, and it is full height from 0.25s on.
        /// </summary>
        public const float CylinderRiseSeconds = 0.15f;

        // Opaque until 0.45s, then a 0.3s fade out to the end of the
        // activation window.
        public const float CylinderFadeSeconds = 0.3f;
        /// <summary>
        /// The base width and full height, in cells, of the column's visible content before the
        /// padding correction below.
        /// </summary>
        public const float CylinderWidthCells = 1.6f;
        public const float CylinderHeightCells = 3.0f;

        // The sprites are padded, so each size is divided by the fraction of the
        // canvas its content fills.
        public const float CylinderContentX = 0.891f;
        public const float CylinderContentY = 0.91f;
        public const float CylinderPivotY = 0.02f;

        // The column's glow.
        public const float GlowContentX = 0.719f;
        public const float GlowContentY = 0.676f;
        public const float GlowPivotY = 0.008f;
        public const float CylinderBackAlpha = 0.85f;
        /// <summary>
        /// The same cylinder sprite is drawn twice, behind the unit at up to 0.85 alpha and in
        /// front of it at up to 0.3, and both copies share CylinderFade.
        /// </summary>
        public const float CylinderFrontAlphaCap = 0.3f;
        public const float GlowAlpha = 0.7f;

        // Burst ring: grows from 0.6 to 2.6 cells between 0.15s and 0.5s while
        // it fades out; drawn flat on the ground.
        public const float RingStart = 0.15f;
        /// <summary>
        /// RingCells clamps to the start and end sizes outside this window, but RingFade returns 0
        /// there, so the ring is only drawn inside it.
        /// </summary>
        public const float RingEnd = 0.5f;
        public const float RingFromCells = 0.6f;
        public const float RingToCells = 2.6f;
        /// <summary>
        /// Place divides the ring's size by this, as with the column's content fractions.
        /// </summary>
        public const float RingContent = 0.891f;
        public const float RingAlpha0 = 0.9f;

        // The shards orbit the column once while flying outward; each sprite is
        // long and thin and is scaled so its long axis hits ShardCells.
        public const int ShardCount = 4;
        public const float ShardStart = 0.15f;
        public const float ShardEnd = 0.9f;
        public const float ShardTurns = 1f;                  // 360 degrees around
        public const float ShardCells = 0.35f;               // long-axis target
        public const float ShardRadiusFrom = 0.3f;
        /// <summary>
        /// ShardRadius eases between these two radii, measured in cells along the camera's right
        /// axis.
        /// </summary>
        public const float ShardRadiusTo = 1.15f;
        /// <summary>
        /// Each shard's vertical offset above the feet is 1.1 plus up to ±0.25 cells, depending on
        /// where it is in its orbit.
        /// </summary>
        public const float ShardHeightCells = 1.1f;
        public const float ShardTiltCells = 0.25f;

        // Rock chips: a 0.6s arc from 0.15s, popping out to either side.
        public const int ChipCount = 3;
        public const float ChipStart = 0.15f;
        /// <summary>
        /// Each chip's flight runs from 0.15s to 0.75s of Age.
        /// </summary>
        public const float ChipSeconds = 0.6f;
        public const float ChipPopCells = 0.4f;
        public const float ChipCells = 0.28f;
        public const float ChipContent = 0.85f;
        public const float ImpulseCells = 0.1f;
        public const float ImpulseSeconds = 0.12f;
        public const float ActivationSeconds = 0.9f;          // activation window + 0.15s margin

        // Ambient embers while the buff runs: every 0.6s two or three glows
        // rise from scattered points around the feet, each floating up and
        // fading over its second.
        public const float EmberIntervalSeconds = 0.6f;
        public const float EmberLifeSeconds = 1.0f;
        public const float EmberRiseCells = 0.8f;
        public const float EmberAlpha = 0.6f;
        public const float EmberCells = 0.18f;
        public const float EmberContent = 0.531f;
        /// <summary>
        /// Ember slots form a fixed ring, and each new ember takes the next slot whether or not the
        /// ember already there has finished.
        /// </summary>
        public const int MaxEmbers = 6;

        // Red after-images while moving, capped at MaxGhosts alive.
        public const float GhostIntervalSeconds = 0.12f;
        public const float GhostFadeSeconds = 0.35f;
        public const float GhostAlpha = 0.35f;
        /// <summary>
        /// The cap counts only ghosts that still exist, because PruneGhosts runs before each check.
        /// </summary>
        public const int MaxGhosts = 3;

        // Feet swoosh: a flat red swirl under the feet on the same 0.12s
        // tick, oriented along the travel direction.
        public const float SwooshCells = 1.4f;
        public const float SwooshAlpha = 0.6f;
        public const float SwooshFadeSeconds = 0.3f;

        // The fraction of the swoosh canvas its content fills.
        public const float SwooshContentX = 0.812f;
        /// <summary>
        /// Place divides the padded swoosh width by this before passing the size to PlaceFlat.
        /// </summary>
        public const float SwooshCanvasAspect = 2f;
        public const int MaxSwooshes = 3;

        // Below this much travel per sample the entity counts as standing still.
        public const float MoveThresholdCells = 0.05f;
        /// <summary>
        /// Displacement is measured over each 0.1s window, so the 0.05-cell threshold equals about
        /// 0.5 cells per second.
        /// </summary>
        public const float MoveSampleSeconds = 0.1f;

        // Once the status ends, the tint eases back to white over this.
        public const float EndSeconds = 0.3f;

        // The body tint while the buff runs, and the after-images' tint.
        public static readonly Color Tint = new Color(1.00f, 0.75f, 0.75f, 1.00f);
        /// <summary>
        /// Passed to every ghost spawn, together with GhostAlpha and GhostFadeSeconds.
        /// </summary>
        public static readonly Color GhostTint = new Color(1f, 0.45f, 0.45f, 1f);

        // The shards cycle through the three shard sprites.
        public static int ShardArt(int i)
        {
            // With four shards, shard 3 wraps back to art 0.
            return i % 3;
        }

        // The long side's fraction of each padded shard canvas.
        public static float ShardLongFraction(int art)
        {
            // Art 0 fills 0.891 of its canvas along its long side; arts 1 and 2 fill 0.656.
            return art == 0 ? 0.891f : 0.656f;
        }

        public static float ShardCanvasHeight(int i)
        {
            // The canvas is enlarged so the content's long side comes out at 0.35 cells: for shard
            // 0 this gives 0.35 / 0.891 ≈ 0.393, and for shard 1 it gives 0.35 / 0.656 ≈ 0.534.
            return ShardCells / ShardLongFraction(ShardArt(i));
        }

        public static float CylinderHeight(float t)
        {
            // Both ends are excluded, so at exactly 0.1s and at 0.75s the height is 0 and Place
            // hides the column.
            if (t <= ActivationStart || t >= ActivationEnd)
                return 0f;
            return CylinderHeightCells * Mathf.Clamp01((t - ActivationStart) / CylinderRiseSeconds);
        }

        // 1 through the rise and a short hold until 0.45s, then down to 0 over
        // CylinderFadeSeconds by the end of the activation window.
        public static float CylinderFade(float t)
        {
            if (t <= ActivationStart || t >= ActivationEnd)
                return 0f;
            // 0.45 + CylinderFadeSeconds = 0.75, so the fade ends exactly at ActivationEnd; at t =
            // 0.6s it returns 1 - 0.15 / 0.3 = 0.5.
            const float inEnd = 0.45f;
            if (t <= inEnd)
                return 1f;
            return 1f - Mathf.Clamp01((t - inEnd) / CylinderFadeSeconds);
        }

        /// <summary>
        /// These three scale their caps by the shared fade; at t = 0.6s the back copy is at 0.425,
        /// the front copy at 0.15 and the glow at 0.35.
        /// </summary>
        public static float CylinderBack(float t) { return CylinderBackAlpha * CylinderFade(t); }
        public static float CylinderFront(float t) { return CylinderFrontAlphaCap * CylinderFade(t); }
        public static float CylinderGlow(float t) { return GlowAlpha * CylinderFade(t); }

        public static float RingCells(float t)
        {
            // Linear growth: at t = 0.325s, u = 0.5 and the ring is 1.6 cells across.
            var u = Mathf.Clamp01((t - RingStart) / (RingEnd - RingStart));
            return Mathf.Lerp(RingFromCells, RingToCells, u);
        }

        // 0.9 at 0.15s, down to 0 at 0.50s.
        public static float RingFade(float t)
        {
            if (t <= RingStart || t >= RingEnd)
                return 0f;
            // The ring starts at 0.9 and fades linearly; at t = 0.325s its alpha is 0.45.
            return RingAlpha0 * (1f - Mathf.Clamp01((t - RingStart) / (RingEnd - RingStart)));
        }

        public static float ShardU(float t)
        {
            // Normalised shard progress, clamped to 0..1 across 0.15s to 0.9s.
            return Mathf.Clamp01((t - ShardStart) / (ShardEnd - ShardStart));
        }

        public static float ShardAngle(int i, float t)
        {
            // Shards start 90 degrees apart and all advance together by 360 degrees over their
            // motion; shard 2 at u = 0.5 sits at 180 + 180 = 360 degrees.
            return 360f * i / ShardCount + 360f * ShardTurns * ShardU(t);
        }

        // Eased: the shards fly out fast and drift the rest of the way.
        public static float ShardRadius(float t)
        {
            float u = ShardU(t);
            // Ease-out e = 1 - (1 - u)²: at u = 0.5, e = 0.75, so the radius is 0.3 + 0.85 * 0.75
            // ≈ 0.94 cells.
            float e = 1f - (1f - u) * (1f - u);
            return Mathf.Lerp(ShardRadiusFrom, ShardRadiusTo, e);
        }

        public static Vector2 ShardOffset(int i, float t)
        {
            float deg = ShardAngle(i, t);
            float rad = deg * Mathf.Deg2Rad;
            // Cosine sets the sideways position and sine sets a small vertical offset, so the
            // orbit reads as a tilted ellipse; the half with positive sine is raised and, through
            // ShardInFront, drawn in front of the column.
            return new Vector2(
                ShardRadius(t) * Mathf.Cos(rad),
                ShardHeightCells + ShardTiltCells * Mathf.Sin(rad));
        }

        // +sinTheta is drawn in front of the column.
        public static bool ShardInFront(int i, float t)
        {
            // Place uses this to choose FrontOrder or BackOrder for each shard every frame, so a
            // shard moves between sort layers as it orbits.
            return Mathf.Sin(ShardAngle(i, t) * Mathf.Deg2Rad) > 0f;
        }

        // Full until the shards are 60% of the way through their motion, then
        // down to 0 at 0.9s.
        public static float ShardFade(float t)
        {
            if (t <= ShardStart || t >= ShardEnd)
                return 0f;
            float u = ShardU(t);
            // u = 0.6 falls at 0.6s; at u = 0.8 the alpha is 1 - 0.2 / 0.4 = 0.5.
            const float held = 0.6f;
            if (u <= held)
                return 1f;
            return 1f - (u - held) / (1f - held);
        }

        public static float ChipU(float t)
        {
            // Left unclamped, so it is negative before the chips start and above 1 after they
            // land; ChipHeight and ChipFade treat both as out of flight.
            return (t - ChipStart) / ChipSeconds;
        }

        // A parabola over the chip's flight, 0 before it leaves the ground and
        // after it lands.
        public static float ChipHeight(float t)
        {
            float u = ChipU(t);
            if (u <= 0f || u >= 1f)
                return 0f;
            // A parabola scaled by CylinderWidthCells, peaking at u = 0.5 at 1.6 * 0.25 = 0.4
            // cells.
            return CylinderWidthCells * u * (1f - u);
        }

        public static float ChipOffsetX(int i, float t)
        {
            float u = Mathf.Clamp01(ChipU(t));
            // Chip 0 goes left and chip 1 barely moves; any other index uses 0.6, so chip 2 goes
            // right.
            float sign = i == 0 ? -0.55f : (i == 1 ? 0.1f : 0.6f);
            // The sideways distance grows from 0.4 to 1.0 times the chip's factor; chip 0 starts
            // at -0.22 and lands at -0.55 cells.
            return sign * (ChipPopCells + 0.6f * u);
        }

        // 1 until u 0.8, then down to 0 at the landing.
        public static float ChipFade(float t)
        {
            float u = ChipU(t);
            if (u <= 0f || u >= 1f)
                return 0f;
            if (u < 0.8f)
                return 1f;
            // Linear fade over the last fifth of the flight: at u = 0.9 the alpha is 0.5.
            return 1f - (u - 0.8f) / 0.2f;
        }

        // Each burst spawns 2-3 embers, alternating 2/3/2/3, so at most six are
        // alive at once.
        public static int EmberBurstCount(int burstIndex)
        {
            // The low bit of the burst index adds one, so even bursts spawn two embers and odd
            // bursts spawn three.
            return 2 + (burstIndex & 1);
        }

        // Scatter around the feet (x along the view-right axis, y along up),
        // deterministic from the two seeds.
        public static Vector2 EmberStart(int burstIndex, int k)
        {
            // The burst index and k + 1 are multiplied, XORed and shifted in wrapping unsigned
            // arithmetic, so the same pair always gives the same point and neighbouring embers
            // land apart.
            uint h = (unchecked((uint)burstIndex) * 73856093u)
                     ^ (unchecked((uint)(k + 1)) * 19349663u);
            h = (h ^ (h >> 13)) * 1540483477u;
            h = h ^ (h >> 15);
            // The low byte sets the sideways position and the next byte sets the height, each read
            // as a fraction from 0 to 1.
            float fx = (h & 0xFFu) / 255f;          // 0..1
            float fy = ((h >> 8) & 0xFFu) / 255f;

            // spawn heights 0.20 to 1.50 above the feet plane
            return new Vector2(
                Mathf.Lerp(-0.45f, 0.45f, fx),
                Mathf.Lerp(0.2f, 1.5f, fy));
        }

        public static float EmberRise(float age)
        {
            // Linear rise, clamped after the ember's life: at age 0.5s it has risen 0.4 cells.
            return EmberRiseCells * Mathf.Clamp01(age / EmberLifeSeconds);
        }

        // Fade in over the first 0.15s, hold through most of the rise, fade out
        // over the last 0.4s before the end.
        public static float EmberFade(float age)
        {
            if (age <= 0f || age >= EmberLifeSeconds)
                return 0f;
            float holdStart = Mathf.Clamp01(age / 0.15f);
            // The fade-out divisor comes from ChipPopCells, whose 0.4 gives the 0.4s fade-out: at
            // age 0.05s the alpha is 0.6 * 0.333 = 0.2, and at age 0.8s it is 0.6 * 0.5 = 0.3.
            float holdEnd = Mathf.Clamp01((EmberLifeSeconds - age) / ChipPopCells);
            return EmberAlpha * Mathf.Min(holdStart, holdEnd);
        }

        public static float SwooshFade(float age)
        {
            // Full alpha at age 0 or below, then linear to 0 at 0.3s; at age 0.15s it is 0.3.
            return age <= 0f ? SwooshAlpha : SwooshAlpha * (1f - Mathf.Clamp01(age / SwooshFadeSeconds));
        }

        // The yaw around world up that turns the swoosh along the travel direction.
        public static float SwooshYawDegrees(float dirX, float dirZ)
        {
            // A direction along +z gives 0 degrees, and one along +x gives -90 degrees.
            return Mathf.Atan2(-dirX, dirZ) * Mathf.Rad2Deg;
        }

        public static Color TintAt(float endElapsed)
        {
            // Halfway through the end fade, at 0.15s, the tint sits midway between Tint and white.
            float u = Mathf.Clamp01(endElapsed / EndSeconds);
            return Color.Lerp(Tint, Color.white, u);
        }

        // Movement-gated clock: runs on sampled motion, not on the
        // renderer's movement flag.
        public sealed class MoveClock
        {
            public bool IsMoving { get { return _moving; } }
            public float LastDx { get; private set; }
            public float LastDy { get; private set; }

            /// <summary>
            /// The reference point of the current sample window, the time spent in that window, and
            /// the time left before Step may report again.
            /// </summary>
            private float _refX, _refY, _sinceSample, _cooldown;
            private bool _hasRef, _moving;

            // True at most once per 0.12s cooldown while the entity covers
            // MoveThresholdCells per sample. Direction is the last sampled
            // moving delta.
            public bool Step(float x, float y, float dt)
            {
                // The first call only seeds the reference point, so the first sample compares
                // against a real position rather than the origin.
                if (!_hasRef) { _refX = x; _refY = y; _hasRef = true; _sinceSample = 0f; _moving = false; }
                _sinceSample += dt;
                if (_sinceSample >= AwakenedPhases.MoveSampleSeconds)
                {
                    float ddx = x - _refX, ddy = y - _refY;
                    // Compares squared lengths, so no square root is taken.
                    _moving = ddx * ddx + ddy * ddy >= MoveThresholdCells * MoveThresholdCells;
                    // The direction is only replaced by a moving sample, so it still holds the
                    // last travel direction after the unit stops.
                    if (_moving) { LastDx = ddx; LastDy = ddy; }
                    _refX = x; _refY = y; _sinceSample = 0f;
                }
                // The cooldown also counts down while the unit stands still, so a unit that starts
                // moving again can fire on its first moving sample.
                if (_cooldown > 0f) _cooldown -= dt;
                // The moving flag lasts between samples, so continuous motion fires once every
                // 0.12s, even though sampling happens every 0.1s.
                if (!_moving || _cooldown > 0f) return false;
                // GhostIntervalSeconds sets the spacing of both
                // after-images and swooshes.
                _cooldown = GhostIntervalSeconds;
                return true;
            }
        }
    }

    /// <summary>
    /// Owns every sprite layer for one unit's status effect, and the tint it puts on that unit's
    /// rig or body renderer; ghosts are spawned separately and tracked in a list.
    /// </summary>
    public sealed class AwakenedVisual
    {
        public GameObject Root { get; }
        /// <summary>
        /// Age runs only when the visual was built or restarted with an activation, and it drives
        /// the column, ring, shards and chips; PersistentAge runs in every case.
        /// </summary>
        public float Age { get; private set; }
        public bool HasActivation { get; private set; }
        public bool Ending { get; private set; }
        public float EndElapsed { get; private set; }
        public float PersistentAge { get; private set; }
        public int GhostsSpawned { get; private set; }
        public int SwooshesSpawned { get; private set; }
        public int EmberBursts { get; private set; }
        public bool IsMoving { get { return _move.IsMoving; } }
        /// <summary>
        /// Becomes true once EndSeconds have passed after BeginEnd, when the tint has fully
        /// returned to white.
        /// </summary>
        public bool Finished { get { return Ending && EndElapsed >= AwakenedPhases.EndSeconds; } }
        /// <summary>
        /// Drops destroyed ghosts before counting, so the count only includes ghosts that still
        /// exist.
        /// </summary>
        public int LiveGhostCount { get { PruneGhosts(); return _ghosts.Count; } }
        public System.Collections.Generic.IReadOnlyList<UnitRigGhost> Ghosts { get { return _ghosts; } }
        public int VisibleLayerCount
        {
            get
            {
                int n = 0;
                // Inactive children are included, so only each renderer's enabled flag decides
                // whether it is counted.
                foreach (var r in Root.GetComponentsInChildren<SpriteRenderer>(true))
                    if (r.enabled) n++;
                return n;
            }
        }
        public Color CurrentTint { get; private set; } = AwakenedPhases.Tint;

        private const int FrontOrder = 5;
        private const int BackOrder = -1;
        /// <summary>
        /// The ring and swooshes sort below the back layers, which sort below the front layers.
        /// </summary>
        private const int RingOrder = -5;

        /// <summary>
        /// Looked up once and shared by every instance for reading and writing the body material's
        /// base color.
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        private readonly WarlockVfxLayer _cylBack;
        private readonly WarlockVfxLayer _cylFront;
        private readonly WarlockVfxLayer _cylGlow;
        private readonly WarlockVfxLayer _ring;
        private readonly WarlockVfxLayer[] _shards = new WarlockVfxLayer[AwakenedPhases.ShardCount];
        private readonly WarlockVfxLayer[] _chips = new WarlockVfxLayer[AwakenedPhases.ChipCount];
        private readonly WarlockVfxLayer[] _embers = new WarlockVfxLayer[AwakenedPhases.MaxEmbers];
        /// <summary>
        /// float.MaxValue marks an ember slot that has never been used; Advance skips aging it and
        /// Place hides it.
        /// </summary>
        private readonly float[] _emberAge = new float[AwakenedPhases.MaxEmbers];
        private readonly Vector2[] _emberStart = new Vector2[AwakenedPhases.MaxEmbers];
        private readonly WarlockVfxLayer[] _swooshes = new WarlockVfxLayer[AwakenedPhases.MaxSwooshes];
        private readonly float[] _swooshAge = new float[AwakenedPhases.MaxSwooshes];
        /// <summary>
        /// Swooshes keep the world point and yaw they were spawned with, so they stay on the ground
        /// where they appeared rather than following the unit.
        /// </summary>
        private readonly Vector3[] _swooshPoint = new Vector3[AwakenedPhases.MaxSwooshes];
        private readonly float[] _swooshYaw = new float[AwakenedPhases.MaxSwooshes];
        private readonly System.Collections.Generic.List<UnitRigGhost> _ghosts = new System.Collections.Generic.List<UnitRigGhost>();
        private readonly AwakenedPhases.MoveClock _move = new AwakenedPhases.MoveClock();
        /// <summary>
        /// Counts down to the next ember burst; it starts at 0, so the first burst comes on the
        /// first frame that embers are allowed.
        /// </summary>
        private float _emberClock;
        private int _nextEmber, _nextSwoosh;
        private WarlockCharacterRigController _tintedRig;
        private Renderer _tintedBody;
        /// <summary>
        /// The body renderer's base color before tinting, valid only while _bodyBaseKnown is true;
        /// RestoreBody writes it back.
        /// </summary>
        private Color _bodyBase = Color.white;
        private bool _bodyBaseKnown;
        /// <summary>
        /// Remembers the last dead state, so layers are hidden once on the change into the dead
        /// state rather than on every frame.
        /// </summary>
        private bool _hidden;

        public AwakenedVisual(Transform parent, bool activation)
        {
            HasActivation = activation;
            Root = new GameObject("Awakened");
            Root.transform.SetParent(parent, false);

            var t = Root.transform;
            const string G = "awakening";
            // Both cylinder layers load the same sprite and differ only in sort order, with alpha
            // applied later by Place.
            _cylBack = WarlockVfxLayer.Create("red_cylinder_back", t, G, "red_cylinder.png",
                WarlockVfxLayer.Blend.AlphaOnTop, false, true, BackOrder, AwakenedPhases.CylinderPivotY);
            _cylFront = WarlockVfxLayer.Create("red_cylinder_front", t, G, "red_cylinder.png",
                WarlockVfxLayer.Blend.AlphaOnTop, false, true, FrontOrder, AwakenedPhases.CylinderPivotY);
            _cylGlow = WarlockVfxLayer.Create("red_cylinder_glow", t, G, "red_cylinder_glow.png",
                WarlockVfxLayer.Blend.AdditiveOnTop, false, true, BackOrder, AwakenedPhases.GlowPivotY);
            // Created with the same flags as the swooshes, and placed with PlaceFlat instead of
            // PlaceTinted.
            _ring = WarlockVfxLayer.Create("burst_ring", t, G, "burst_ring.png",
                WarlockVfxLayer.Blend.Alpha, true, false, RingOrder, 0f);

            var shardNames = new[] { "red_shard_0.png", "red_shard_1.png", "red_shard_2.png" };
            for (int i = 0; i < _shards.Length; i++)
                _shards[i] = WarlockVfxLayer.Create("red_shard_" + i, t, G,
                    shardNames[AwakenedPhases.ShardArt(i)],
                    WarlockVfxLayer.Blend.AlphaOnTop, false, false, FrontOrder, 0f);

            // One per chip, reusing the nirvana's own chip sprites from its
            // generator group.
            var chipNames = new[] { "rock_0.png", "rock_1.png", "rock_2.png" };
            // Each chip index takes its own rock sprite, so the three names match ChipCount.
            for (int i = 0; i < _chips.Length; i++)
                _chips[i] = WarlockVfxLayer.Create("rock_" + i, t, "nirvanas-judgment",
                    chipNames[i], WarlockVfxLayer.Blend.AlphaOnTop,
                    false, false, FrontOrder, 0f);

            for (int i = 0; i < _embers.Length; i++)
                _embers[i] = WarlockVfxLayer.Create("ember_" + i, t, G, "ember.png",
                    WarlockVfxLayer.Blend.AdditiveOnTop, false, false, FrontOrder, 0f);

            // Flat swooshes on the ground, unused until the first move.
            for (int i = 0; i < _swooshes.Length; i++)
            {
                _swooshes[i] = WarlockVfxLayer.Create("feet_swoosh_" + i, t, G, "feet_swoosh.png",
                    WarlockVfxLayer.Blend.Alpha, true, false, RingOrder, 0f);
                // Marks each swoosh slot as unused; Place hides any slot whose age is at least
                // SwooshFadeSeconds, and float.MaxValue always is.
                _swooshAge[i] = float.MaxValue;
            }

            for (int i = 0; i < _emberAge.Length; i++)
                _emberAge[i] = float.MaxValue;
        }

        /// <summary>
        /// Restarts the activation timeline and cancels any end fade; PersistentAge, the spawn
        /// counters, the ember clock, live ghosts and the tint bookkeeping all carry over.
        /// </summary>
        public void Restart(bool activation)
        {
            HasActivation = activation;
            Age = 0f;
            Ending = false;
            EndElapsed = 0f;
        }

        /// <summary>
        /// A repeated call does nothing, so it cannot restart an end fade that is already running.
        /// </summary>
        public void BeginEnd()
        {
            if (Ending)
                return;
            Ending = true;
            EndElapsed = 0f;
        }

        /// <summary>
        /// Runs once per frame: clocks first, then death and tint, then motion spawns, then embers
        /// and aging, and finally placement.
        /// </summary>
        public void Advance(float dt, IVfxEventSource source, EntityId id,
                            Quaternion cam, WarlockCharacterRigController rig)
        {
            // A negative frame delta is treated as 0, so no clock can run backwards.
            dt = Mathf.Max(0f, dt);
            if (HasActivation)
                Age += dt;
            PersistentAge += dt;
            if (Ending)
                EndElapsed += dt;

            EntitySnapshot snap;
            // Counts as dead only when a snapshot is found and reports death; a missing source or
            // entity leaves the visual live.
            bool dead = source != null && source.TryGetEntitySnapshot(id, out snap) && snap.IsDead;
            SetHidden(dead);

            // The tint is applied before the early returns below, so the end fade back to white
            // continues even while layers are hidden.
            CurrentTint = Ending ? AwakenedPhases.TintAt(EndElapsed) : AwakenedPhases.Tint;
            ApplyTint(source, id, rig, CurrentTint);

            Vector3 foot;
            // Without a body position every layer is hidden for this frame, and motion sampling,
            // ember spawning and aging are skipped, while the clocks above still advance.
            if (!CantorBurstVisual.TryBody(source, id, out foot, out _, out _))
            {
                HideAllLayers();
                return;
            }
            if (dead)
            {
                HideAllLayers();
                return;
            }

            // Step only runs when a render position is available; during the end fade it keeps
            // sampling, but nothing is spawned.
            if (source != null && source.TryGetRenderPosition(id, out var pos)
                && _move.Step(pos.X, pos.Y, dt) && !Ending)
                SpawnAfterImage(source, id, rig, foot);

            // Embers start after the activation window, or at once when there is no activation,
            // and stop once the end fade begins.
            if (!HasActivation || Age >= AwakenedPhases.ActivationEnd)
            {
                if (!Ending)
                {
                    _emberClock -= dt;
                    if (_emberClock <= 0f)
                    {
                        _emberClock = AwakenedPhases.EmberIntervalSeconds;
                        SpawnEmbers();
                    }
                }
            }
            // Aging comes after spawning, so a new ember already has age dt when Place runs;
            // EmberFade returns 0 at age 0, so a zero-dt frame leaves it hidden.
            for (int i = 0; i < _emberAge.Length; i++)
                if (_emberAge[i] < float.MaxValue)
                    _emberAge[i] += dt;
            for (int i = 0; i < _swooshAge.Length; i++)
                if (_swooshAge[i] < float.MaxValue)
                    _swooshAge[i] += dt;

            Place(foot, cam);
        }

        /// <summary>
        /// Only the change into hidden clears the layers; when the unit revives, Place shows them
        /// again on the next frame.
        /// </summary>
        private void SetHidden(bool hidden)
        {
            if (_hidden == hidden)
                return;
            _hidden = hidden;
            if (hidden)
                HideAllLayers();
        }

        private void SpawnEmbers()
        {
            int n = AwakenedPhases.EmberBurstCount(EmberBursts);
            for (int k = 0; k < n; k++)
            {
                int slot = _nextEmber;
                // Slots are reused round-robin, and a reused slot's old ember restarts in its new
                // position.
                _nextEmber = (_nextEmber + 1) % _embers.Length;
                _emberAge[slot] = 0f;
                // The burst index is read before it is incremented below, so burst n is seeded
                // with n.
                _emberStart[slot] = AwakenedPhases.EmberStart(EmberBursts, k);
            }
            EmberBursts++;
        }

        private void SpawnAfterImage(IVfxEventSource source, EntityId id,
                                     WarlockCharacterRigController rig, Vector3 foot)
        {
            // The last moving delta, in cells, is mapped to a world direction so its x and z
            // components can orient the swoosh.
            var worldDir = GridWorldMapping.CellPositionToWorld(
                new Zalrotro.Simulation.Grid.Vec2(_move.LastDx, _move.LastDy), 0f);
            int slot = _nextSwoosh;
            _nextSwoosh = (_nextSwoosh + 1) % _swooshes.Length;
            _swooshAge[slot] = 0f;
            // Lifted 0.04 units above the feet, the same height as the ring.
            _swooshPoint[slot] = foot + Vector3.up * 0.04f;
            _swooshYaw[slot] = AwakenedPhases.SwooshYawDegrees(worldDir.x, worldDir.z);
            SwooshesSpawned++;

            // A swoosh has already been spawned above, so the ghost cap limits only after-images.
            PruneGhosts();
            if (_ghosts.Count >= AwakenedPhases.MaxGhosts)
                return;

            UnitRigGhost g = null;
            // A rig takes precedence; without one, a ghost is only made when the body renderer is
            // a SpriteRenderer, and otherwise none is spawned.
            if (rig != null)
                g = UnitRigGhost.Spawn(rig, rig.transform.position, AwakenedPhases.GhostTint,
                                       AwakenedPhases.GhostAlpha, AwakenedPhases.GhostFadeSeconds);
            else if (source != null && source.TryGetBodyRenderer(id, out var body)
                     && body is SpriteRenderer sr)
                g = UnitRigGhost.SpawnFromRenderer(sr, sr.transform.position, AwakenedPhases.GhostTint,
                                                   AwakenedPhases.GhostAlpha, AwakenedPhases.GhostFadeSeconds);
            if (g == null)
                return;
            FlashAfterImageVisual.SortBehindUnits(g);
            _ghosts.Add(g);
            GhostsSpawned++;
        }

        private void PruneGhosts()
        {
            // Iterates backwards so RemoveAt does not skip entries; comparing to null with Unity's
            // operator also catches destroyed ghosts.
            for (int i = _ghosts.Count - 1; i >= 0; i--)
                if (_ghosts[i] == null)
                    _ghosts.RemoveAt(i);
        }

        private void ApplyTint(IVfxEventSource source, EntityId id,
                               WarlockCharacterRigController rig, Color tint)
        {
            if (rig != null)
            {
                // When the rig changes, the previous rig is reset to white before the new one is
                // tinted, so only one rig carries the tint at a time.
                if (_tintedRig != null && _tintedRig != rig)
                    _tintedRig.SetBuffTint(Color.white);
                _tintedRig = rig;
                rig.SetBuffTint(tint);
                return;
            }

            // Without a rig, the tint goes onto the body renderer's material, and the original
            // color is captured once for each renderer.
            if (source != null && source.TryGetBodyRenderer(id, out var body) && body != null)
            {
                if (_tintedBody != body)
                {
                    RestoreBody();
                    _tintedBody = body;
                    // The shared material is checked first, because reading Renderer.material
                    // makes a per-renderer material instance.
                    _bodyBaseKnown = body.sharedMaterial != null && body.sharedMaterial.HasProperty(BaseColorId);
                    if (_bodyBaseKnown)
                        _bodyBase = body.material.GetColor(BaseColorId);
                }
                // Multiplies rgb and keeps the base alpha: a white base under Tint becomes (1,
                // 0.75, 0.75, 1).
                if (_bodyBaseKnown)
                    body.material.SetColor(BaseColorId,
                        new Color(_bodyBase.r * tint.r, _bodyBase.g * tint.g, _bodyBase.b * tint.b, _bodyBase.a));
            }
        }

        /// <summary>
        /// Writes back the captured base color when there was one, then forgets the renderer so the
        /// next body starts a fresh capture.
        /// </summary>
        private void RestoreBody()
        {
            if (_tintedBody != null && _bodyBaseKnown)
                _tintedBody.material.SetColor(BaseColorId, _bodyBase);
            _tintedBody = null;
            _bodyBaseKnown = false;
        }

        /// <summary>
        /// Exposes the rig that currently holds the buff tint, or null once Destroy has reset it.
        /// </summary>
        public WarlockCharacterRigController TintedRig { get { return _tintedRig; } }

        private void HideAllLayers()
        {
            _cylBack.Hide();
            _cylFront.Hide();
            _cylGlow.Hide();
            _ring.Hide();
            foreach (var l in _shards)
                l.Hide();
            foreach (var l in _chips)
                l.Hide();
            foreach (var l in _embers)
                l.Hide();
            foreach (var l in _swooshes)
                l.Hide();
        }

        // The sprite's own aspect, or the fallback for procedural layers and
        // missing sprites.
        private static float AspectOf(WarlockVfxLayer layer, float fallback)
        {
            // The width-to-height ratio of the sprite's rect, or the given fallback when the layer
            // is procedural or has no usable sprite.
            var s = layer.Renderer.sprite;
            return layer.Procedural || s == null || s.rect.height <= 0 ? fallback
                : s.rect.width / s.rect.height;
        }

        // Places every layer for this frame around the feet, facing the camera
        // (the ring and swooshes lie flat on the ground).
        private void Place(Vector3 foot, Quaternion cam)
        {
            // The camera's right and up axes, so camera-facing offsets stay sideways and vertical
            // on screen.
            var right = cam * Vector3.right;
            var up = cam * Vector3.up;

            float t = Age;
            // Activation layers are only considered until 0.9s, which covers the shards, the last
            // to finish.
            bool inCyl = HasActivation && t < AwakenedPhases.ActivationSeconds;
            float height = inCyl ? AwakenedPhases.CylinderHeight(t) : 0f;
            // Heights of 0.01 cells or less hide the column instead of drawing a sliver.
            if (height > 0.01f)
            {
                // The padding correction: 1.6 / 0.891 ≈ 1.80 cells wide, with the height divided
                // by 0.91 the same way.
                float backW = AwakenedPhases.CylinderWidthCells / AwakenedPhases.CylinderContentX;
                float backH = height / AwakenedPhases.CylinderContentY;
                CounterVisualsController.PlaceTinted(_cylBack, foot, cam, backW, backH,
                    AwakenedPhases.CylinderBack(t), Color.white, 0f, BackOrder);
                CounterVisualsController.PlaceTinted(_cylFront, foot, cam, backW, backH,
                    AwakenedPhases.CylinderFront(t), Color.white, 0f, FrontOrder);

                // The glow uses its own content fractions, so it ends up larger than the column it
                // surrounds.
                float glowW = AwakenedPhases.CylinderWidthCells / AwakenedPhases.GlowContentX;
                float glowH = height / AwakenedPhases.GlowContentY;
                CounterVisualsController.PlaceTinted(_cylGlow, foot, cam, glowW, glowH,
                    AwakenedPhases.CylinderGlow(t), Color.white, 0f, BackOrder);
            }
            else
            {
                _cylBack.Hide();
                _cylFront.Hide();
                _cylGlow.Hide();
            }

            // Lies flat 0.04 units above the feet, sized by the padded ring diameter.
            float ringAlpha = inCyl ? AwakenedPhases.RingFade(t) : 0f;
            if (ringAlpha > 0f)
                _ring.PlaceFlat(foot + Vector3.up * 0.04f,
                    AwakenedPhases.RingCells(t) / AwakenedPhases.RingContent, ringAlpha, 0f);
            else
                _ring.Hide();

            float shardAlpha = inCyl ? AwakenedPhases.ShardFade(t) : 0f;
            for (int i = 0; i < _shards.Length; i++)
            {
                if (shardAlpha <= 0f)
                {
                    _shards[i].Hide();
                    continue;
                }
                var offset = AwakenedPhases.ShardOffset(i, t);
                var pos = foot + right * offset.x + up * offset.y;
                float canvasH = AwakenedPhases.ShardCanvasHeight(i);
                // Width comes from the sprite's own aspect, with 0.5 as the fallback; each shard
                // is rotated by its orbit angle and sorted by which side of the column it is on.
                CounterVisualsController.PlaceTinted(_shards[i], pos, cam,
                    canvasH * AspectOf(_shards[i], 0.5f), canvasH, shardAlpha, Color.white,
                    AwakenedPhases.ShardAngle(i, t),
                    AwakenedPhases.ShardInFront(i, t) ? FrontOrder : BackOrder);
            }

            for (int i = 0; i < _chips.Length; i++)
            {
                // Every chip shares the same fade and height curves; only the sideways factor in
                // ChipOffsetX differs between them.
                float chipAlpha = inCyl ? AwakenedPhases.ChipFade(t) : 0f;
                if (chipAlpha <= 0f)
                {
                    _chips[i].Hide();
                    continue;
                }
                // Chips rise along world up rather than camera up, starting 0.05 units above the
                // feet.
                var pos = foot
                          + right * AwakenedPhases.ChipOffsetX(i, t)
                          + Vector3.up * (0.05f + AwakenedPhases.ChipHeight(t));
                // 0.28 / 0.85 ≈ 0.33 units tall, with the width taken from the sprite aspect and 1
                // as the fallback.
                const float w = AwakenedPhases.ChipCells / AwakenedPhases.ChipContent;
                CounterVisualsController.PlaceTinted(_chips[i], pos, cam, w * AspectOf(_chips[i], 1f), w,
                    chipAlpha, Color.white, 0f, FrontOrder);
            }

            for (int i = 0; i < _embers.Length; i++)
            {
                float age = _emberAge[i];
                float alpha = AwakenedPhases.EmberFade(age);
                // Unused slots, with age float.MaxValue, and finished embers are both hidden here.
                if (age >= AwakenedPhases.EmberLifeSeconds || alpha <= 0f)
                {
                    _embers[i].Hide();
                    continue;
                }
                var start = _emberStart[i];
                // Each ember keeps its seeded scatter point relative to the current feet, then
                // rises along camera up.
                var pos = foot
                          + right * start.x
                          + up * (start.y + AwakenedPhases.EmberRise(age));
                const float w = AwakenedPhases.EmberCells / AwakenedPhases.EmberContent;
                const float h = AwakenedPhases.EmberCells / AwakenedPhases.EmberContent;
                CounterVisualsController.PlaceTinted(_embers[i], pos, cam, w, h,
                    alpha, Color.white, 0f, FrontOrder);
            }

            for (int i = 0; i < _swooshes.Length; i++)
            {
                float age = _swooshAge[i];
                // Swooshes that are unused or finished are hidden; live ones fade out over 0.3s.
                if (age >= AwakenedPhases.SwooshFadeSeconds)
                {
                    _swooshes[i].Hide();
                    continue;
                }
                const float w = AwakenedPhases.SwooshCells / AwakenedPhases.SwooshContentX;
                // 1.4 / 0.812 ≈ 1.72, halved by the canvas aspect to ≈ 0.86, and turned to face
                // along the travel direction.
                _swooshes[i].PlaceFlat(_swooshPoint[i], w / AwakenedPhases.SwooshCanvasAspect,
                    AwakenedPhases.SwooshFade(age), _swooshYaw[i]);
            }
        }

        /// <summary>
        /// Restores the rig and body tint before destroying anything; with keepGhosts the ghosts
        /// survive, but the list is cleared, so this visual stops tracking them.
        /// </summary>
        public void Destroy(bool keepGhosts = false)
        {
            if (_tintedRig != null)
                _tintedRig.SetBuffTint(Color.white);
            _tintedRig = null;
            RestoreBody();
            if (!keepGhosts)
                foreach (var g in _ghosts)
                    if (g != null)
                    {
                        // Object.Destroy is deferred to the end of the frame and works only in
                        // play mode; DestroyImmediate handles edit mode.
                        if (UnityEngine.Application.isPlaying) Object.Destroy(g.gameObject); else Object.DestroyImmediate(g.gameObject);
                    }
            _ghosts.Clear();
            // Root can already be gone when its parent was destroyed first, so the tint is
            // restored before this check.
            if (Root == null)
                return;

            if (UnityEngine.Application.isPlaying)
                Object.Destroy(Root);
            else
                Object.DestroyImmediate(Root);
        }
    }
}
