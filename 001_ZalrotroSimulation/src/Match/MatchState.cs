/*
 * Declares match modes, phases and round-end reasons, plus two internal interfaces. One is a
 * read-only view of the phase. The other is a host that offers respawning, clearing ground
 * effects, clearing escalating-chance state and refilling loadouts to match-flow code.
 */
using System.Collections.Generic;
using Zalrotro.Simulation.DesignData;

namespace Zalrotro.Simulation.Match
{
    public enum MatchMode
    {
        Standard,
        PartyPlay,
        FreeForAll,
    }

    /// <summary>
    /// Prep is first, so a default MatchPhase is Prep.
    /// </summary>
    public enum MatchPhase
    {
        Prep,
        Round,
        SuddenDeath,
    }

    public enum RoundEndReason
    {
        TeamWipe,
        Timer,
        SuddenDeathElimination,
        SuddenDeathHpPercent,
        ExactTieReplay,
        FfaKillTarget,
        FfaTimer,
    }

    internal interface IMatchPhaseView
    {
        MatchPhase Phase { get; }
        bool IsSuddenDeath { get; }
    }

    internal interface IMatchFlowHost
    {
        void RespawnEntities(IEnumerable<Entity> targets, double elapsedSeconds);
        void ClearAllGroundEffects();
        void ClearEscalatingChance();
        void RefillLoadouts(IEnumerable<Entity> players);
    }
}
