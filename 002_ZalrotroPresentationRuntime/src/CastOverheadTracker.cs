using System;
using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// One caster who should wear a cast bar this frame: who, what is going
    /// off, how far along, and where.
    /// </summary>
    public readonly struct CastOverheadCaster
    {
        public readonly EntityId Id;
        public readonly string SkillId;
        public readonly float Progress;
        public readonly Vec2 Position;

        public CastOverheadCaster(EntityId id, string skillId, float progress, Vec2 position)
        {
            Id = id;
            SkillId = skillId;
            // Progress is clamped to 0..1 here, so a bar never over- or under-fills even when the
            // simulation overshoots.
            Progress = progress < 0f ? 0f : (progress > 1f ? 1f : progress);
            Position = position;
        }
    }
    /// <summary>
    /// One ACTIVE bar: which pooled chrome it wears, and who it is worn by.
    /// </summary>
    public readonly struct CastOverheadEntry
    {
        public readonly int Slot;
        public readonly CastOverheadCaster Caster;

        public CastOverheadEntry(int slot, CastOverheadCaster caster)
        {
            Slot = slot;
            Caster = caster;
        }
    }
    /// <summary>
    /// Decides which pooled chrome each caster wears, so no two casters ever
    /// share a slot and a caster never jumps between chromes as others come
    /// and go.
    ///
    /// A sticky map on purpose: slots are assigned in ARRIVAL order and simply
    /// freed when the caster leaves, so the survivors do not shuffle (which
    /// would make every remaining bar jump). A freed slot is reused lowest
    /// index first, keeping the active block compact at the front.
    /// </summary>
    public sealed class CastOverheadTracker
    {
        readonly Dictionary<EntityId, int> _slotOf = new Dictionary<EntityId, int>();
        /// <summary>
        /// Indexed by slot; a true entry means a caster holds that slot, and the list's length is
        /// the pool size.
        /// </summary>
        readonly List<bool> _used = new List<bool>();
        readonly List<CastOverheadEntry> _active = new List<CastOverheadEntry>();
        readonly List<EntityId> _gone = new List<EntityId>();
        readonly HashSet<EntityId> _seen = new HashSet<EntityId>();

        /// <summary>
        /// Valid after <see cref="Update"/> until the next one. The list is a
        /// READ-ONLY view: callers must not write through it, and it is
        /// overwritten by the next <see cref="Update"/>.
        /// </summary>
        public IReadOnlyList<CastOverheadEntry> Active { get { return _active; } }

        /// <summary>
        /// The number of slots created since the last <see cref="Clear"/>;
        /// it never shrinks otherwise.
        /// </summary>
        public int Capacity { get { return _used.Count; } }

        public void Update(IReadOnlyList<CastOverheadCaster> casters)
        {
            // Release the slots of anyone no longer casting FIRST, so a caster
            // arriving on this same snapshot can take one.
            _seen.Clear();
            // _seen is rebuilt for each call, and only membership is used, so duplicate ids in the
            // input are harmless here.
            for (int i = 0; i < casters.Count; i++) _seen.Add(casters[i].Id);

            _gone.Clear();
            // Removals are gathered first because removing from a dictionary while enumerating it
            // would throw.
            foreach (var kv in _slotOf)
                if (!_seen.Contains(kv.Key)) _gone.Add(kv.Key);
            for (int g = 0; g < _gone.Count; g++)
            {
                _used[_slotOf[_gone[g]]] = false;
                _slotOf.Remove(_gone[g]);
            }

            _active.Clear();
            // Allocated on each call, unlike the other reused collections.
            var claimed = new HashSet<EntityId>();
            for (int i = 0; i < casters.Count; i++)
            {
                var c = casters[i];
                // A second entry for the same caster in one frame is skipped,
                // so one slot is never listed twice.
                if (!claimed.Add(c.Id)) continue;

                int slot;
                if (!_slotOf.TryGetValue(c.Id, out slot))
                {
                    // Only new casters take a slot; a returning caster keeps the one already in
                    // _slotOf.
                    slot = FirstFreeSlot();
                    _slotOf[c.Id] = slot;
                    _used[slot] = true;
                }
                // Output follows input order, not slot order.
                _active.Add(new CastOverheadEntry(slot, c));
            }
        }

        /// <summary>Drop everything (a fresh match, or debug reset).</summary>
        public void Clear()
        {
            // _seen and _gone are not reset here, but Update clears both before use.
            _slotOf.Clear();
            _used.Clear();
            _active.Clear();
        }

        int FirstFreeSlot()
        {
            for (int i = 0; i < _used.Count; i++)
                if (!_used[i]) return i;
            // The pool grows one slot at a time, only when every existing slot is taken.
            _used.Add(false);
            return _used.Count - 1;
        }
    }
}
