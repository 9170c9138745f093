/*
 * Immutable stat block of MaxHp, Def and Mdef, set once in the constructor.
 */
namespace Zalrotro.Simulation.DesignData
{
    public sealed class DummyStats
    {
        public readonly int MaxHp;
        public readonly int Def;
        public readonly int Mdef;

        public DummyStats(int maxHp, int def, int mdef)
        {
            MaxHp = maxHp;
            Def = def;
            Mdef = mdef;
        }

        /// <summary>
        /// Fallback has MaxHp 1 and both other values 0.
        /// </summary>
        public static readonly DummyStats Fallback = new DummyStats(maxHp: 1, def: 0, mdef: 0);
    }
}
