using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// The familiar band overlaid on the wizard as pure math — the orbit's ONLY home; no
    /// MonoBehaviour, no scene objects, no UnityEditor, no wall-clock, no randomness.
    ///
    /// Layering: front = sin(angle) > 0 — measured FROM the curve offset, never an authored
    /// bucket, so an orb that slides across the back/front plane changes depth with its motion.
    /// Behind orbs sort at `-3`, front orbs at `5`.
    public static class SpiritOrbitLayout
    {
        // ─── Recipe tunables ───

        /// The orbit: the band around the hero's center.
        public const float OrbitRadiusCells = 1.3f;
        /// <summary>
        /// Height is measured from the hero's center and is the same for every orb; the bob adds to
        /// it.
        /// </summary>
        public const float HeightCells = 1.15f;
        public const float SpinDegreesPerSecond = 60f;
        /// The idle vertical bob of each orb.
        public const float BobAmplitudeCells = 0.06f;
        public const float BobHertz = 0.8f;

        /// Recohere after rearrangement.
        public const float RespaceSeconds = 0.25f;
        public const float ConvergeRespaceSeconds = 0.2f;
        public const float GatherFlySeconds = 0.25f;
        public const float PopSeconds = 0.12f;

        /// Converge birth: enters from this radius outside the ring and flies in to its slot.
        public const float ConvergeStartRadiusCells = 2.2f;
        public const float ConvergeSeconds = 0.2f;

        /// Nirvana awakening.
        public const float AwakeningSeconds = 0.3f;
        public const float AwakeningEndSpinDegreesPerSecond = 400f;
        public const float AwakeningEndHeightCells = 1f;
        public const float AwakeningEndScale = 0.4f;
        public const float FlashSeconds = 0.12f;
        public const float NirvanaDartSeconds = 0.1f;
        /// Nirvana shatter: pop 1.0 → 1.6 while fading, each orb staggered 60 ms later.
        public const float ShatterPopSeconds = 0.18f;
        public const float ShatterStaggerSeconds = 0.06f;
        public const float ShatterPopScale = 1.6f;
        public const float QuietFadeSeconds = 0.3f;
        public const float FadeInSeconds = 0.2f;

        /// Cast gold: tighter ring, faster spin, bigger, ramped in over the seal windup.
        public const float GoldRadiusCells = 1.15f;
        /// <summary>
        /// The spin and radius are lerped between the base values and these values by the model's
        /// gold amount (0..1).
        /// </summary>
        public const float GoldSpinDegreesPerSecond = 220f;
        public const float GoldScale = 1.25f;
        /// Windup progress at which the gold is complete.
        public const float GoldRampProgress = 0.3f;
        public const float GoldRevertSeconds = 0.2f;

        /// Visual canvases, world cells.
        public const float OrbCanvasCells = 0.575f;
        public const float GoldCanvasCells = 0.71f;
        public const float GlowCanvasCells = 0.9f;
        public const float PopCanvasCells = 0.82f;
        public const float TrailCanvasWidthCells = 0.91f;
        public const float TrailCanvasHeightCells = 0.23f;
        public const float StreakCanvasLengthCells = 1.7f;
        public const float StreakCanvasWidthCells = 0.21f;
        public const float TrailBaseAlpha = 0.35f;
        public const float GlowBaseAlpha = 0.8f;

        public const int FrontSortingOrder = 5;
        /// <summary>
        /// Back orbs sort below the hero and front orbs above; rim, glow and trail offsets (+1, −1,
        /// −2) must not cross between the bands.
        /// </summary>
        public const int BackSortingOrder = -3;

        /// Sorting orders relative to the orb: the rim just above it, the glow and trail below.
        public static int RimSortingOrder(int orbOrder) => orbOrder + 1;
        public static int GlowSortingOrder(int orbOrder) => orbOrder - 1;
        public static int TrailSortingOrder(int orbOrder) => orbOrder - 2;

        /// Slot `index` of `count` evenly spaced slots around the ring.
        public static float SlotAngleDegrees(int index, int count)
            => count > 0 ? index * 360f / count : 0f;

        /// Depth from the CURVE offset — sin(angle) > 0 is in front of the wizard.
        public static bool IsFront(float angleDegrees) => Mathf.Sin(angleDegrees * Mathf.Deg2Rad) > 0f;

        public static int SortingOrderFor(bool front) => front ? FrontSortingOrder : BackSortingOrder;

        /// The orb's offset from the hero's center at `angleDegrees` on a ring of `radius`.
        public static Vector3 OrbitOffset(float angleDegrees, float radius, float height)
        {
            float a = angleDegrees * Mathf.Deg2Rad;
            // z is −sin, so angles in (0°, 180°) give negative z, which is the side IsFront treats
            // as in front.
            return new Vector3(Mathf.Cos(a) * radius, height, -Mathf.Sin(a) * radius);
        }

        /// The idle vertical bob at `time` for an orb with the given phase.
        public static float Bob(float time, float phase)
            => BobAmplitudeCells * Mathf.Sin(2f * Mathf.PI * BobHertz * time + phase);

        public static float EaseOut(float u)
        {
            u = Mathf.Clamp01(u);
            // A quadratic ease-out: the slope is 2 at the start and 0 at the end; for example, u =
            // 0.5 gives 0.75.
            return 1f - (1f - u) * (1f - u);
        }

        /// The signed shortest angular step from `from` to `to`, degrees in (−180, 180].
        public static float ShortestDelta(float from, float to)
        {
            // Repeat maps the difference into [0, 360), so exactly 180 stays positive and −180
            // never occurs.
            float delta = Mathf.Repeat(to - from, 360f);
            return delta > 180f ? delta - 360f : delta;
        }

        /// The screen-space roll of the orbit tangent at `angleDegrees`, given the band's yaw and
        /// the camera rotation.
        public static float TangentRollDegrees(float angleDegrees, Quaternion yaw, Quaternion camRotation)
        {
            // A ±0.5° central difference on a unit flat ring gives the tangent direction without
            // computing the derivative.
            Vector3 before = OrbitOffset(angleDegrees - 0.5f, 1f, 0f);
            Vector3 after = OrbitOffset(angleDegrees + 0.5f, 1f, 0f);
            Vector3 local = Quaternion.Inverse(camRotation) * (yaw * (after - before));
            return Mathf.Atan2(local.y, local.x) * Mathf.Rad2Deg;
        }

        /// The flattened-ring approximation of the tangent roll.
        public static float TangentRollDegrees(float angleDegrees)
        {
            float a = angleDegrees * Mathf.Deg2Rad;
            // The 0.6 y-squash matches the flattened ring used for fleck offsets and the radial
            // roll.
            return Mathf.Atan2(-Mathf.Cos(a) * 0.6f, -Mathf.Sin(a)) * Mathf.Rad2Deg;
        }

        /// The flattened-ring roll of the radial direction at `angleDegrees`.
        public static float RadialRollDegrees(float angleDegrees)
        {
            float a = angleDegrees * Mathf.Deg2Rad;
            // The −90° makes a sprite authored pointing up align with the radial direction.
            return Mathf.Atan2(-Mathf.Sin(a) * 0.6f, Mathf.Cos(a)) * Mathf.Rad2Deg - 90f;
        }

        /// Where a gathered orb starts its flight back onto the ring.
        public static readonly Vector3 GatherHandoff = new Vector3(0f, 1f, -0.6f);

        /// The point a Nirvana-consumed orb darts to.
        public static readonly Vector3 NirvanaDartPoint = new Vector3(0f, 1f, -0.5f);

        /// The default hold before the shatter starts.
        public static float ShatterHoldSeconds = 0f;
    }
}
