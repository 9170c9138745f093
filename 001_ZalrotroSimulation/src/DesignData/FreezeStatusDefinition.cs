/*
 * Holds three freeze tuning values: two integer percentages and a millisecond floor, all fixed at
 * construction.
 */
namespace Zalrotro.Simulation.DesignData
{
    public sealed class FreezeStatusDefinition
    {
        public readonly int DefMultiplierPercent;
        public readonly int MdefMultiplierPercent;
        public readonly double DurationFloorMs;

        public FreezeStatusDefinition(int defMultiplierPercent, int mdefMultiplierPercent, double durationFloorMs)
        {
            DefMultiplierPercent = defMultiplierPercent;
            MdefMultiplierPercent = mdefMultiplierPercent;
            DurationFloorMs = durationFloorMs;
        }

        /// <summary>
        /// The default set is DefMultiplierPercent 50, MdefMultiplierPercent 125 and a
        /// DurationFloorMs of 3000 ms.
        /// </summary>
        public static readonly FreezeStatusDefinition Fallback = new FreezeStatusDefinition(
            defMultiplierPercent: 50,
            mdefMultiplierPercent: 125,
            durationFloorMs: 3000.0);
    }
}
