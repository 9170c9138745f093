/*
 * Decides which simulation events a given viewer or a spectator may read, working only on each
 * event's visibility tag and, for restricted tags, its owner. Per-event checks sit in
 * IsVisibleToViewer and IsVisibleToSpectator, and the FilterFor methods apply them across a list
 * in input order. Each filter has an allocating overload and one that refills a caller-supplied
 * list.
 */
using System.Collections.Generic;
using Zalrotro.Simulation.Events;

namespace Zalrotro.Simulation
{
    // Display-side gate over the already-functional visibility tags. Sim / engine
    // is never affected — it still produces every event with its declared tag. The
    // filter only decides what a given viewer reads.
    public static class EventVisibilityFilter
    {
        /// <summary>
        /// Everyone always passes. CasterTeam defers to TeamRules.IsAlly on the two teams, and
        /// CasterOnly requires the viewer id to equal the owner id. Any other tag value is
        /// rejected.
        /// </summary>
        public static bool IsVisibleToViewer(EventVisibility visibility, EntityId ownerId, Team ownerTeam,
            EntityId viewerId, Team viewerTeam)
        {
            switch (visibility)
            {
                case EventVisibility.Everyone:
                    return true;
                case EventVisibility.CasterTeam:
                    return TeamRules.IsAlly(ownerTeam, viewerTeam);
                case EventVisibility.CasterOnly:
                    return ownerId.Equals(viewerId);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Spectators have no team or id, so only events tagged Everyone reach them.
        /// </summary>
        public static bool IsVisibleToSpectator(EventVisibility visibility) =>
            visibility == EventVisibility.Everyone;

        public static List<ISimEvent> FilterForViewer(IReadOnlyList<ISimEvent> events,
            EntityId viewerId, Team viewerTeam)
        {
            // Sized to the input count, the most events that can pass.
            return FilterForViewer(events, viewerId, viewerTeam, new List<ISimEvent>(events.Count));
        }

        // Caller-owned output list for the SimTime loop; existing overload keeps its
        // allocating behavior.
        public static List<ISimEvent> FilterForViewer(IReadOnlyList<ISimEvent> events,
            EntityId viewerId, Team viewerTeam, List<ISimEvent> result)
        {
            // The caller's list is cleared first and then returned, so anything it held before is
            // discarded.
            result.Clear();
            for (int i = 0; i < events.Count; i++)
            {
                var evt = events[i];
                // Everyone events are added without an owner check, so they pass even when they
                // carry no owner.
                if (evt.Visibility == EventVisibility.Everyone)
                {
                    result.Add(evt);
                    continue;
                }
                // A restricted event that does not implement IOwnedSimEvent has no owner to test
                // and is always dropped.
                if (evt is IOwnedSimEvent owned &&
                    IsVisibleToViewer(evt.Visibility, owned.OwnerId, owned.OwnerTeam, viewerId, viewerTeam))
                {
                    result.Add(evt);
                }
            }
            return result;
        }

        public static List<ISimEvent> FilterForSpectator(IReadOnlyList<ISimEvent> events)
        {
            return FilterForSpectator(events, new List<ISimEvent>(events.Count));
        }

        // Caller-owned output list for the SimTime loop.
        public static List<ISimEvent> FilterForSpectator(IReadOnlyList<ISimEvent> events,
            List<ISimEvent> result)
        {
            result.Clear();
            for (int i = 0; i < events.Count; i++)
            {
                var evt = events[i];
                if (IsVisibleToSpectator(evt.Visibility))
                {
                    result.Add(evt);
                }
            }
            return result;
        }
    }
}
