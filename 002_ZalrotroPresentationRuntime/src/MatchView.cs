using System;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Match;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// What the match HUD shows this frame: the phase, the round and both teams' wins, the seconds
    /// left in the phase and the match winner. Built from the local world in practice and from the
    /// server's last <see cref="MatchPhaseChangedEvent"/> online.
    /// </summary>
    public readonly struct MatchView
    {
        /// <summary>False until there is a phase to show (no server event yet).</summary>
        public readonly bool Known;
        public readonly MatchPhase Phase;
        public readonly int RoundNumber;
        public readonly int WinsTeamA;
        public readonly int WinsTeamB;
        /// <summary>Seconds left in the phase, never below 0.</summary>
        public readonly double RemainingSeconds;
        public readonly Team? MatchWinner;
        /// <summary>Whether the match clock runs, so the prep countdown may show.</summary>
        public readonly bool CountdownEnabled;

        public MatchView(bool known, MatchPhase phase, int roundNumber, int winsTeamA, int winsTeamB,
            double remainingSeconds, Team? matchWinner, bool countdownEnabled)
        {
            Known = known;
            Phase = phase;
            RoundNumber = roundNumber;
            WinsTeamA = winsTeamA;
            WinsTeamB = winsTeamB;
            RemainingSeconds = Math.Max(0d, remainingSeconds);
            MatchWinner = matchWinner;
            CountdownEnabled = countdownEnabled;
        }

        /// <summary>No phase yet: the bar shows its waiting text.</summary>
        public static MatchView Waiting => default;

        /// <summary>
        /// Projects a server phase event onto the local tick: the seconds left are the ticks from
        /// <paramref name="localTick"/> to the phase end at <paramref name="tickRateHz"/>. The
        /// server sends the event only once its match clock runs, so the countdown is enabled.
        /// </summary>
        public static MatchView FromEvent(in MatchPhaseChangedEvent e, long localTick, double tickRateHz)
        {
            double remaining = tickRateHz > 0 ? (e.PhaseEndsAtTick - localTick) / tickRateHz : 0d;
            return new MatchView(true, e.Phase, e.RoundNumber, e.RoundWinsTeamA, e.RoundWinsTeamB,
                remaining, e.MatchWinner, true);
        }
    }
}
