using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// The presentation-side bookkeeping behind <i>Captured Well</i>. A capture is
    /// noted when a unit enters a Gravity Anchor's centre and dropped again when the
    /// unit leaves it; the visual consults this registry to know whether a well is
    /// "on" and which team is caught in it.
    ///
    /// <para>Client-local, never folded into the canonical world. <see cref="ClearAll"/>
    /// forgets catches and wells, <see cref="Clear"/> only the catches, and
    /// <see cref="NoteCatch"/> replaces any earlier unclaimed record for the same unit.</para>
    /// </summary>
    public static class GravityWellRegistry
    {
        /// <summary>One unit currently caught in a well.</summary>
        sealed class CatchRecord
        {
            /// <summary>
            /// Several records may share a unit: at most one unclaimed, plus any number already
            /// claimed by a well.
            /// </summary>
            public EntityId Unit;
            public Cell Cell;
            public Team Team;
            /// <summary>
            /// Carried through to the claim so the well can pick the muted pulse.
            /// </summary>
            public bool Late;
            /// <summary>
            /// Set once by TryClaim and never cleared; a claimed record survives NoteCatch and is
            /// removed only by EndCatch or a clear.
            /// </summary>
            public bool Claimed;
        }

        static readonly List<CatchRecord> Catches = new List<CatchRecord>();
        static readonly List<GravityWellBody> Wells = new List<GravityWellBody>();

        /// <summary>How many units the presentation currently knows are caught in a well.</summary>
        public static int CatchCount => Catches.Count;

        /// <summary>How many Gravity Anchor body props are currently registered.</summary>
        public static int WellCount => Wells.Count;

        /// <summary>Record <paramref name="well"/> as live: its catch pulses fire from now on.</summary>
        internal static void Register(GravityWellBody well)
        {
            // Duplicate registration is ignored, so one Unregister fully removes a well.
            if (!Wells.Contains(well))
                Wells.Add(well);
        }

        /// <summary>Unregister a well.</summary>
        internal static void Unregister(GravityWellBody well) => Wells.Remove(well);

        /// <summary>
        /// A unit entered a Gravity Anchor's centre.
        /// </summary>
        /// <param name="unit">The caught unit.</param>
        /// <param name="cell">The well's centre.</param>
        /// <param name="team">The unit's team at capture time.</param>
        /// <param name="late">True when the capture came late, so its pulse is the muted one.</param>
        public static void NoteCatch(EntityId unit, Cell cell, Team team, bool late)
        {
            // Keep only the newest unclaimed record per unit.
            for (int i = Catches.Count - 1; i >= 0; i--)
            {
                // Claimed records are kept so a well that already pulsed does not lose its catch
                // when the unit is noted again.
                if (Catches[i].Unit.Equals(unit) && !Catches[i].Claimed)
                    Catches.RemoveAt(i);
            }
            // Appended last, so TryClaim sees older surviving records before this one.
            Catches.Add(new CatchRecord { Unit = unit, Cell = cell, Team = team, Late = late });
        }

        /// <summary>
        /// A unit left an Anchor centre — drop its records so the well stops reading active.
        /// </summary>
        public static void EndCatch(EntityId unit)
        {
            // Walks backwards so RemoveAt does not skip the element that slides into index i.
            for (int i = Catches.Count - 1; i >= 0; i--)
            {
                // Removes claimed and unclaimed records alike; an unknown unit is a no-op.
                if (Catches[i].Unit.Equals(unit)) Catches.RemoveAt(i);
            }
        }

        /// <summary>
        /// Claim the first unclaimed catch record on <paramref name="wellCell"/> whose team
        /// differs from <paramref name="ownerTeam"/>. Returns true (with the capture's
        /// timing flag) when one was found; the first claim wins.
        /// </summary>
        internal static bool TryClaim(Cell wellCell, Team ownerTeam, out bool late)
        {
            late = false;
            foreach (CatchRecord c in Catches)
            {
                // A well never claims a catch of its own team; records already claimed are skipped
                // so each catch pulses at most one well.
                if (c.Claimed || !c.Cell.Equals(wellCell) || c.Team == ownerTeam) continue;
                c.Claimed = true;
                // Only reported when a claim succeeds; on failure late stays false.
                late = c.Late;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The first registered well, if any, whose centre is <paramref name="cell"/>.
        /// </summary>
        internal static GravityWellBody FirstWellOn(Cell cell)
        {
            foreach (GravityWellBody well in Wells)
            {
                // Registration order decides which of several wells on one cell is returned.
                if (well.Centre.Equals(cell)) return well;
            }
            return null;
        }

        /// <summary>
        /// How many registered Anchors sit at <paramref name="cell"/> and currently
        /// hold a capture.
        /// </summary>
        internal static int CaughtWellCountOn(Cell cell)
        {
            int n = 0;
            foreach (GravityWellBody well in Wells)
            {
                // Counts every stacked Anchor on the cell, unlike FirstWellOn, which stops at one.
                if (well.Centre.Equals(cell) && well.HasCaught) n++;
            }
            return n;
        }

        /// <summary>
        /// Forget every catch but keep the well bodies registered.
        /// </summary>
        public static void Clear()
        {
            Catches.Clear();
        }

        /// <summary>
        /// Forget catches and well registrations.
        /// </summary>
        internal static void ClearAll()
        {
            Catches.Clear();
            Wells.Clear();
        }
    }
}
