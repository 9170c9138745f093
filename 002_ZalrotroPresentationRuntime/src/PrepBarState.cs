using Zalrotro.Server.Net.Protocol;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The prep-phase center stack's strings — pure and scene-free, so the
    /// formatting logic is unit-testable.
    /// </summary>
    public readonly struct PrepBarState
    {
        /// <summary>"M:SS" prep-countdown reading.</summary>
        public readonly string Timer;
        /// <summary>"PREP · ROUND n".</summary>
        public readonly string Phase;
        /// <summary>"READY n/m" — both teams, from <see cref="ReadyStateMessage"/>.</summary>
        public readonly string ReadyCount;
        /// <summary>The waiting hint, fed the connected count of both teams from the same message.</summary>
        public readonly string ReadyHint;
        /// <summary>Whether the viewer's own ready toggle should read lit — from the same
        /// message's own-team flags.</summary>
        public readonly bool SelfReady;

        public PrepBarState(string timer, string phase, string readyCount, string readyHint, bool selfReady)
        {
            Timer = timer;
            Phase = phase;
            ReadyCount = readyCount;
            ReadyHint = readyHint;
            SelfReady = selfReady;
        }

        /// <summary>
        /// Derives the strings from this round's view + the latest ready_state.
        /// </summary>
        public static PrepBarState Compute(in MatchView view, ReadyStateMessage ready, int selfPlayerId)
        {
            // Whole seconds are taken before formatting, so the timer and the top bar read the
            // same number.
            string timer = PrepTeamStripModel.Clock(TopBarModel.WholeSeconds(view.RemainingSeconds));
            string phase = Loc.T("prep.bar.phase", ("n", view.RoundNumber));
            int ra = 0;
            int rb = 0;
            int ca = 0;
            int cb = 0;
            bool selfReady = false;
            // With no ready_state yet, everything reads 0/0 and the toggle unlit.
            if (ready != null)
            {
                ra = ready.ReadyA;
                rb = ready.ReadyB;
                ca = ready.ConnectedA;
                cb = ready.ConnectedB;
                // No break: if the viewer's id appears more than once, the last flag wins. Only
                // own-team flags are searched, so the viewer must be listed there to read lit.
                for (int i = 0; i < ready.OwnTeamFlags.Count; i++)
                {
                    if (ready.OwnTeamFlags[i].PlayerId == selfPlayerId)
                    {
                        selfReady = ready.OwnTeamFlags[i].Ready;
                    }
                }
            }
            // Counts sum both teams; e.g. 3 ready of A plus 2 of B over 4+4 connected gives n=5,
            // m=8.
            string readyCount = Loc.T("prep.bar.ready", ("n", ra + rb), ("m", ca + cb));
            // The hint uses connected players, not roster size, so loading or dropped players are
            // not waited on in the count.
            string hint = Loc.T("prep.bar.hint", ("m", ca + cb));
            return new PrepBarState(timer, phase, readyCount, hint, selfReady);
        }
    }
}
