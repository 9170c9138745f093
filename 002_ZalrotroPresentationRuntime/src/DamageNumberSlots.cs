/*
 * Assigns each hit target a lane and turns lanes into offsets in cells. Next records each target's
 * last time and lane: a hit within 1.15 seconds takes the next lane, wrapping after six, otherwise
 * lane 0.
 */
using System.Collections.Generic;
using Zalrotro.Simulation;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Assigns concurrent damage texts to fixed lanes instead of letting random jitter
    /// stack them into a mess. The lane advances after a short burst on the same unit.
    /// </summary>
    public sealed class DamageNumberSlots
    {
        public const int SlotCount = 6;
        public const float BesideHeadCells = 0.95f;
        public const float OuterCells = 2.4f;
        public const float RowStepCells = 0.9f;
        private readonly Dictionary<EntityId, (float t, int slot)> _last = new Dictionary<EntityId, (float, int)>();

        public int Next(EntityId target, float now)
        {
            int slot = 0;
            if (_last.TryGetValue(target, out var previous) && now - previous.t < 1.15f)
                slot = (previous.slot + 1) % SlotCount;
            // Past 64 tracked targets, entries 1.15 seconds or older are dropped; they would
            // restart at lane 0 anyway, so lane choice is unchanged.
            if (_last.Count > 64) Prune(now);
            _last[target] = (now, slot);
            return slot;
        }

        private void Prune(float now)
        {
            var old = new List<EntityId>();
            foreach (var kv in _last) if (now - kv.Value.t >= 1.15f) old.Add(kv.Key);
            foreach (var id in old) _last.Remove(id);
        }

        public static Vector2 OffsetFor(int slot)
        {
            slot %= SlotCount;
            // Negative slots wrap too: -1 becomes 5, odd so left, band 2, giving (-0.95, 0.9).
            if (slot < 0) slot += SlotCount;
            float side = slot % 2 == 0 ? 1f : -1f;
            int band = slot / 2;
            return band switch
            {
                0 => new Vector2(side * BesideHeadCells, 0f),
                1 => new Vector2(side * OuterCells, 0f),
                _ => new Vector2(side * BesideHeadCells, RowStepCells)
            };
        }
    }
}
