using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// The plate-to-plate flight timing shared by the Arcanist's arcane shots:
    /// one constant-speed travel so the shot's read stays one clock no matter
    /// how far apart the chosen foes stand. Also the feet→hand launch / arrival
    /// mapping and the clamped progress phase. Pure timing and mapping; the
    /// visuals own presentation.
    /// </summary>
    public static class ArcanistShotPhases
    {
        /// <summary>Travel speed in cells per second.</summary>
        public const float SpeedCellsPerSecond = 22f;
        /// <summary>Travel clamp, near end: an adjacent shot still reads as a flight.</summary>
        public const float MinTravelSeconds = 0.15f;
        /// <summary>Travel clamp, far end.</summary>
        public const float MaxTravelSeconds = 0.35f;
        /// <summary>Hand height the shot launches from, in cells above the caster's feet.</summary>
        public const float LaunchHeightCells = 1.3f;
        /// <summary>Height the shot lands at, in cells above the target's feet.</summary>
        public const float ArrivalHeightCells = 1.2f;

        /// <summary>Constant-speed travel time for a shot of the given plate distance.</summary>
        public static float TravelSeconds(float distanceCells)
        {
            // At 22 cells per second, 2.2 cells takes 0.1 s, which is clamped up to 0.15 s; 11
            // cells would take 0.5 s and is clamped down to 0.35 s.
            return Mathf.Clamp(distanceCells / SpeedCellsPerSecond,
                MinTravelSeconds, MaxTravelSeconds);
        }

        /// <summary>Launch point: the casting hand, up from the caster's feet.</summary>
        public static Vector3 Launch(Vector3 casterFoot)
        {
            return casterFoot + Vector3.up * LaunchHeightCells;
        }

        /// <summary>Arrival point: the hit, up the target's body.</summary>
        public static Vector3 Arrival(Vector3 targetFoot)
        {
            return targetFoot + Vector3.up * ArrivalHeightCells;
        }

        /// <summary>Flight progress from time in flight, clamped to [0, 1]; an
        /// exhausted travel window (≤ 0) reads as already arrived.</summary>
        public static float Progress(float t, float travelSeconds)
        {
            // A travel time of zero or less gives progress 1, which also keeps t from being
            // divided by zero.
            return travelSeconds <= 0f ? 1f : Mathf.Clamp01(t / travelSeconds);
        }
    }
}
