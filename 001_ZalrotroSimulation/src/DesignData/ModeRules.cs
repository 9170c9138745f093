/*
 * Bundles the rules of one match mode: round and match timing, the best-of count, respawn and
 * protection times, the kill target, an assist window and two permission flags. Every value is
 * readonly, and the constructor stores it unchecked.
 */
using Zalrotro.Simulation.Match;

namespace Zalrotro.Simulation.DesignData
{
    public sealed class ModeRules
    {
        public readonly MatchMode Mode;
        public readonly double RoundSeconds;
        public readonly int BestOf;
        public readonly double SuddenDeathSeconds;
        public readonly double RespawnSeconds;
        public readonly double SpawnProtectionSeconds;
        public readonly int KillTarget;
        public readonly double MatchSeconds;
        public readonly double AssistWindowSeconds;
        public readonly bool AllowBodyOverlap;
        public readonly bool AllowDuplicateClassInTeam;

        /// <summary>
        /// Default for the optional last constructor argument, so modes built without it use 6.0
        /// cells.
        /// </summary>
        public const double DefaultRespawnEnemyClearCells = 6.0;
        public readonly double RespawnEnemyClearCells;

        public ModeRules(
            MatchMode mode,
            double roundSeconds,
            int bestOf,
            double suddenDeathSeconds,
            double respawnSeconds,
            double spawnProtectionSeconds,
            int killTarget,
            double matchSeconds,
            double assistWindowSeconds,
            bool allowBodyOverlap,
            bool allowDuplicateClassInTeam,
            double respawnEnemyClearCells = DefaultRespawnEnemyClearCells)
        {
            Mode = mode;
            RoundSeconds = roundSeconds;
            BestOf = bestOf;
            SuddenDeathSeconds = suddenDeathSeconds;
            RespawnSeconds = respawnSeconds;
            SpawnProtectionSeconds = spawnProtectionSeconds;
            KillTarget = killTarget;
            MatchSeconds = matchSeconds;
            AssistWindowSeconds = assistWindowSeconds;
            AllowBodyOverlap = allowBodyOverlap;
            AllowDuplicateClassInTeam = allowDuplicateClassInTeam;
            RespawnEnemyClearCells = respawnEnemyClearCells;
        }

        /// <summary>
        /// True if either the mode or the arena allows overlap. Because of short-circuiting, arena
        /// is only read when the mode itself forbids overlap, so a null arena passes when
        /// AllowBodyOverlap is true.
        /// </summary>
        public bool EffectiveAllowBodyOverlap(ArenaLayout arena) => AllowBodyOverlap || arena.AllowBodyOverlap;
    }
}
