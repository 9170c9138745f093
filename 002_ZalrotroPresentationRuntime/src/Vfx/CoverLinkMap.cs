using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// The live map of active cover links — link id → its owner and target. This map carries
    /// identity only; it never stores a world position.
    /// </summary>
    public sealed class CoverLinkMap
    {
        /// <summary>The only link skill this map tracks.</summary>
        public const string CoverSkillId = "cover";

        /// <summary>
        /// Sorted by link id, so iteration order is deterministic.
        /// </summary>
        private readonly SortedDictionary<int, Link> _links = new SortedDictionary<int, Link>();

        public int Count
        {
            get { return _links.Count; }
        }

        /// <summary>
        /// Applies one sim event. Returns true when it was a cover link applied or a tracked link ended.
        /// </summary>
        public bool Handle(ISimEvent evt)
        {
            if (evt is LinkAppliedEvent applied)
            {
                return Apply(applied);
            }

            if (evt is LinkEndedEvent ended)
            {
                return End(ended);
            }

            return false;
        }

        /// <summary>
        /// A cover link: records its owner and target. Re-applying an existing link id replaces the
        /// record rather than adding a second one.
        /// </summary>
        public bool Apply(LinkAppliedEvent applied)
        {
            if (applied.SkillId != CoverSkillId)
            {
                // Links of other skills are ignored.
                return false;
            }

            // The indexer overwrites any existing record, so a repeated LinkApplied never creates
            // a duplicate.
            _links[applied.LinkId] = new Link(applied.OwnerId, applied.TargetId);
            return true;
        }

        /// <summary>
        /// LinkEnded — drops the link's record.
        /// </summary>
        public bool End(LinkEndedEvent ended)
        {
            // End is not filtered by skill: it removes any id present, and returns false for ids
            // never applied.
            return _links.Remove(ended.LinkId);
        }

        /// <summary>
        /// Appends the targets <paramref name="owner"/> currently covers, in link id order; the
        /// list is not cleared first.
        /// </summary>
        public void AlliesOf(EntityId owner, List<EntityId> into)
        {
            foreach (Link link in _links.Values)
            {
                if (link.Owner.Equals(owner))
                {
                    into.Add(link.Target);
                }
            }
        }

        /// <summary>New battle scene — links do not outlive a match.</summary>
        public void Reset()
        {
            // Call this between matches; otherwise links whose end event never arrived stay in the
            // count.
            _links.Clear();
        }

        private readonly struct Link
        {
            public readonly EntityId Owner;
            public readonly EntityId Target;

            public Link(EntityId owner, EntityId target)
            {
                Owner = owner;
                Target = target;
            }
        }
    }
}
