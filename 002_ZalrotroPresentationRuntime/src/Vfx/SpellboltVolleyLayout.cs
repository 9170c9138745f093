using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// The Spellbolt volley as pure math: no MonoBehaviour, no GL, no scene objects, no UnityEditor.
    ///
    /// The volley is FIVE sequential bolts fanned out from the caster. Each bolt flies to a seeded,
    /// jittered arrival point near the target (earth bolts lob and tumble), then breaks into an
    /// impact disc that scales from start to peak and fades, followed by rising spark flecks.
    public static class SpellboltVolleyLayout
    {
        // ─── Recipe tunables ────────────────────────────────────────────────────

        public const int BoltCount = 5;
        /// Seconds between consecutive bolt launches.
        public const float StaggerSeconds = 0.07f;
        /// Maximum jitter radius per bolt at arrival, world cells, seeded.
        public const float JitterMaxCells = 0.12f;
        /// How much of each bolt's lateral fan offset survives to arrival.
        public const float FanAtTargetFraction = 0.14f;
        /// Flight time per bolt.
        public const float FlightSeconds = 0.4f;
        /// Bolt extent along its flight axis (heading axis), world cells.
        public const float BoltLengthCells = 0.9f;
        /// Bolt extent across its heading, world cells.
        public const float BoltHeightCells = 0.45f;
        /// The bolt canvas draws its content only in the middle `BoltContentFraction` of its
        /// extent — the rest is transparent margin.
        public const float BoltContentFraction = 0.87f;
        /// The impact canvas draws its disc only in the middle `ImpactContentFraction` of its
        /// extent — the rest is transparent margin.
        public const float ImpactContentFraction = 0.88f;
        /// Vertical arc height at mid-flight for earth bolts, world cells.
        public const float EarthArcCells = 0.25f;
        /// The earth bolt's cosmetic tumble: the sprite plane rolls at a steady angular velocity.
        public const float EarthTumbleDegreesPerSecond = 180f;
        // Per-bolt impact: frame 0 until 0.08 s, then frame 1 scaling to its peak by 0.30 s;
        // full alpha until 0.20 s, fading out by 0.35 s.
        public const float ImpactFrame0Seconds = 0.08f;
        /// <summary>
        /// Frame 1 ends before the impact does, so the disc holds its peak size for the last 0.05 s
        /// while it keeps fading.
        /// </summary>
        public const float ImpactFrame1EndSeconds = 0.3f;
        /// <summary>
        /// The fade starts while frame 1 is still growing; the disc reaches peak size already
        /// partly faded.
        /// </summary>
        public const float ImpactFadeStartSeconds = 0.2f;
        public const float ImpactEndSeconds = 0.35f;
        /// Impact disc size, world cells: start → peak.
        public const float ImpactStartCells = 0.8f;
        public const float ImpactPeakCells = 1.1f;
        public const float ImpactMaxAlpha = 0.3f;
        /// <summary>
        /// Expected to bound VolleyExtentAtTargetCells: 2 × (0.9 × 0.14 + 0.12) + 1.1 = 1.592 with
        /// the current tunables.
        /// </summary>
        public const float VolleyMaxAtTargetCells = 1.6f;

        // Per-bolt residue: spark flecks drifting up-out while fading.

        public const int FleckCount = 4;
        /// <summary>
        /// Residue starts counting from the impact end, so each bolt's clip lasts 0.4 + 0.35 + 0.4
        /// = 1.15 s.
        /// </summary>
        public const float ResidueSeconds = 0.4f;
        public const float ResidueRiseCells = 0.3f;
        public const float FleckCells = 0.2f;
        /// <summary>
        /// The ring's vertical radius is 0.6 of this (0.132), so the flecks sit on a flattened
        /// ring.
        /// </summary>
        public const float FleckSpreadCells = 0.22f;

        /// Seconds from volley start to bolt `bolt`'s launch (0-based).
        public static float LaunchSeconds(int bolt) => StaggerSeconds * bolt;

        /// Seconds to each bolt's arrival for bolt `bolt` (0-based): launch + flight.
        public static float ArrivalSeconds(int bolt) => LaunchSeconds(bolt) + FlightSeconds;

        /// The last bolt's arrival time, seconds from volley start.
        public static float LastArrivalSeconds => ArrivalSeconds(BoltCount - 1);

        /// When the last bolt's impact ends.
        public static float LastImpactEndSeconds => LastArrivalSeconds + ImpactEndSeconds;

        /// Total clip: the last bolt's impact end plus the residue tail.
        public static float TotalSeconds => LastImpactEndSeconds + ResidueSeconds;

        /// The element branch — "earth" is the only volley that lobs and tumbles.
        public static bool IsEarth(string element) => element == "earth";

        // ─── The five named fan offsets ───────────────────────
        /// Each bolt's fan offset, world cells along the fan axis (perpendicular to the flight):
        /// 0, −0.45, +0.9, −0.9, +0.45; each converges to `FanAtTargetFraction` of its offset at
        /// arrival.
        public static readonly float[] FanOffsetsCells = { 0f, -0.45f, 0.9f, -0.9f, 0.45f };

        /// Bolt `bolt`'s own launch point: on the fan axis at its offset from the start.
        public static Vector3 LaunchPoint(Vector3 start, Vector3 fanAxis, int bolt)
            => start + fanAxis * FanOffsetsCells[bolt];

        /// Bolt `bolt`'s planned arrival: converged fan-axis offset + seeded jitter (x along the
        /// fan axis, y vertical).
        public static Vector3 ArrivalPoint(Vector3 end, Vector3 fanAxis, int bolt, int seed)
        {
            // A bolt index outside 0..BoltCount-1 throws when FanOffsetsCells is indexed on the
            // next line.
            Vector2 j = Jitter(seed, bolt);
            // Jitter x runs along the fan axis, so it adds to the converged offset; for example,
            // bolt 2 lands at 0.9 × 0.14 = 0.126 plus its jitter.
            return end + fanAxis * (FanOffsetsCells[bolt] * FanAtTargetFraction + j.x) + Vector3.up * j.y;
        }

        /// Deterministic jitter within a disc of radius `JitterMaxCells`. Same seed → same
        /// jitter, so every bolt of one clip lands consistently.
        public static Vector2 Jitter(int seed, int bolt)
        {
            // The primes separate seed and bolt so neighbouring bolts of one seed draw unrelated
            // hashes; int overflow wraps silently here.
            int hash = Hash(seed * 31 + bolt * 7919 + 17);
            // The low 16 bits give the angle and the high bits give the radius. Hash clears the
            // sign bit, so the top half spans only 0..32767 and the radius stays under about half
            // of JitterMaxCells.
            float angle = (hash & 0xFFFF) / 65535f * Mathf.PI * 2f;
            float radius = ((hash >> 16) & 0xFFFF) / 65535f * JitterMaxCells;
            return new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
        }

        private static int Hash(int x)
        {
            // A small integer avalanche (xorshift-multiply) — pure arithmetic, deterministic.
            uint h = unchecked((uint)x);
            // The shifts and odd multipliers spread every input bit over the whole word; uint
            // arithmetic wraps without overflow checks.
            h = (h ^ (h >> 16)) * 0x7FEB352Du;
            h = (h ^ (h >> 15)) * 0x846CA68Bu;
            h ^= h >> 16;
            // The sign bit is masked off so the callers' shifts and masks never see a negative
            // value.
            return unchecked((int)(h & 0x7FFFFFFFu)); // non-negative
        }

        /// Unit fan axis — horizontal, perpendicular to the flight (all bolts fly caster → target).
        public static Vector3 FanAxis(Vector3 start, Vector3 end)
        {
            Vector3 flightXz = end - start;
            flightXz.y = 0f;
            // With the target straight above or below the caster the flight has no horizontal
            // direction, so world right is used instead.
            if (flightXz.sqrMagnitude < 1e-6f) return Vector3.right;
            return Vector3.Cross(Vector3.up, flightXz.normalized).normalized;
        }

        /// Camera-relative fan axis, with the camera's right axis as the fallback when the flight
        /// points straight at the camera.
        public static Vector3 ScreenFanAxis(Vector3 start, Vector3 end, Quaternion camRotation)
        {
            Vector3 right = camRotation * Vector3.right;
            Vector3 up = camRotation * Vector3.up;
            Vector3 flight = end - start;
            float flightRight = Vector3.Dot(flight, right);
            float flightUp = Vector3.Dot(flight, up);
            // When the flight points along the view direction there is no perpendicular in the
            // image plane, so camera right is used.
            if (flightRight * flightRight + flightUp * flightUp < 1e-8f) return right;
            // Perpendicular to the flight within the camera image plane.
            return (right * -flightUp + up * flightRight).normalized;
        }

        /// The bolt's world position `t01` of the way from `launch` to `arrival`: linear travel
        /// off the fan axis, eased-in travel along it, plus a vertical lob for earth bolts.
        public static Vector3 BoltPosition(Vector3 launch, Vector3 arrival, float t01, bool earth,
                                           Vector3 fanAxis = default)
        {
            float a = Mathf.Clamp01(t01);
            Vector3 flight = arrival - launch;
            // With the default (zero) axis the whole flight counts as lateral and the path is a
            // straight linear lerp.
            Vector3 alongAxis = fanAxis == default
                ? Vector3.zero
                : fanAxis * Vector3.Dot(flight, fanAxis);
            Vector3 lateral = flight - alongAxis;
            // Travel along the fan axis is quadratic, so bolts leave on their fanned line and
            // converge late; the lateral part is linear.
            Vector3 p = launch + lateral * a + alongAxis * (a * a);
            if (earth)
            {
                // 4·a·(1−a) peaks at 1 when a = 0.5, so the apex is exactly EarthArcCells.
                p.y += 4f * EarthArcCells * a * (1f - a); // the lob — EarthArcCells apex at mid-flight
            }
            return p;
        }

        /// Screen-space roll of a world direction, degrees (0 when it points at the camera).
        public static float RollDegrees(Vector3 worldDelta, Quaternion camRotation)
        {
            Vector3 right = camRotation * Vector3.right;
            Vector3 up = camRotation * Vector3.up;
            float deltaRight = Vector3.Dot(worldDelta, right);
            float deltaUp = Vector3.Dot(worldDelta, up);
            if (deltaRight * deltaRight + deltaUp * deltaUp < 1e-8f) return 0f;
            return Mathf.Atan2(deltaUp, deltaRight) * Mathf.Rad2Deg;
        }

        /// The cosmetic tumble angle — earth bolts only.
        public static float TumbleDegrees(string element, float secondsSinceLaunch)
        {
            if (!IsEarth(element)) return 0f;
            return EarthTumbleDegreesPerSecond * secondsSinceLaunch;
        }

        /// The bolt canvas quad: the bolt length over the drawn content fraction.
        public static float BoltCanvasWidthCells => BoltLengthCells / BoltContentFraction;

        /// <summary>
        /// Derived from the width at a 2:1 ratio, not from BoltHeightCells (0.45 / 0.87 ≈ 0.517
        /// would differ from 1.034 × 0.5 = 0.517 only by rounding).
        /// </summary>
        public static float BoltCanvasHeightCells => BoltCanvasWidthCells * 0.5f;

        /// The impact frame index at `sinceArrival`, or -1 outside the impact.
        public static int ImpactFrame(float sinceArrival)
        {
            if (sinceArrival < 0f || sinceArrival >= ImpactEndSeconds) return -1;
            return sinceArrival < ImpactFrame0Seconds ? 0 : 1;
        }

        /// The impact disc's drawn diameter: start size through frame 0, then growing to peak.
        public static float ImpactContentCells(float sinceArrival)
        {
            // Negative times also fall into this branch and return the start size; ImpactFrame and
            // ImpactAlpha gate visibility.
            if (sinceArrival <= ImpactFrame0Seconds) return ImpactStartCells;
            float u = Mathf.Clamp01((sinceArrival - ImpactFrame0Seconds) / (ImpactFrame1EndSeconds - ImpactFrame0Seconds));
            return Mathf.Lerp(ImpactStartCells, ImpactPeakCells, u);
        }

        /// The impact alpha: full until the fade start, then linear to zero at the end.
        public static float ImpactAlpha(float sinceArrival)
        {
            if (sinceArrival < 0f || sinceArrival >= ImpactEndSeconds) return 0f;
            if (sinceArrival <= ImpactFadeStartSeconds) return ImpactMaxAlpha;
            // For example, at 0.275 s (halfway through the fade) the alpha is 0.15.
            return ImpactMaxAlpha * (1f - (sinceArrival - ImpactFadeStartSeconds) / (ImpactEndSeconds - ImpactFadeStartSeconds));
        }

        /// The impact canvas quad: the drawn diameter over the drawn content fraction.
        public static float ImpactCanvasCells(float sinceArrival) => ImpactContentCells(sinceArrival) / ImpactContentFraction;

        /// The volley's full extent at the target: the widest converged fan offset plus jitter on
        /// both sides, plus the peak impact disc.
        public static float VolleyExtentAtTargetCells()
        {
            float maxOffset = 0f;
            foreach (float offset in FanOffsetsCells)
            {
                maxOffset = Mathf.Max(maxOffset, Mathf.Abs(offset));
            }
            // The jitter is added at its full radius to cover the worst case, even though Jitter
            // itself stays within the disc.
            float halfSpread = maxOffset * FanAtTargetFraction + JitterMaxCells;
            return 2f * halfSpread + ImpactPeakCells;
        }

        /// Residue alpha: linear fade over `ResidueSeconds`.
        public static float ResidueAlpha(float sinceResidue)
        {
            if (sinceResidue < 0f || sinceResidue >= ResidueSeconds) return 0f;
            return 1f - sinceResidue / ResidueSeconds;
        }

        /// Residue rise, world cells.
        public static float ResidueRise(float sinceResidue)
            => ResidueRiseCells * Mathf.Clamp01(sinceResidue / ResidueSeconds);

        /// Fleck `i`'s offset on a flattened ring around the impact.
        public static Vector2 FleckOffset(int i)
        {
            // The half-step offset keeps flecks off the axes: with 4 flecks they sit at 45°, 135°,
            // 225° and 315°.
            float angle = (i + 0.5f) / FleckCount * Mathf.PI * 2f;
            return new Vector2(Mathf.Cos(angle) * FleckSpreadCells, Mathf.Sin(angle) * FleckSpreadCells * 0.6f);
        }
    }
}
