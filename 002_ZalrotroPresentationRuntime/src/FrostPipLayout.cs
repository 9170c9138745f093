/*
 * Lays out a row of hit pips centred on zero, filling the first ones up to the hit count, and
 * picks one ground-effect id from a list of storm hit states. Both are pure functions with no
 * shared state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    public static class FrostPipLayout
    {
        public readonly struct Pip
        {
            public readonly bool Filled;
            public readonly float OffsetX;

            public Pip(bool filled, float offsetX)
            {
                Filled = filled;
                OffsetX = offsetX;
            }
        }

        public readonly struct StormHitState
        {
            public readonly int GroundEffectId;
            public readonly int HitCount;
            public readonly int HitsRequired;
            public readonly int SequenceOrder;

            public StormHitState(int groundEffectId, int hitCount, int hitsRequired, int sequenceOrder)
            {
                GroundEffectId = groundEffectId;
                HitCount = hitCount;
                HitsRequired = hitsRequired;
                SequenceOrder = sequenceOrder;
            }
        }

        public static IReadOnlyList<Pip> BuildPips(int hitCount, int hitsRequired, float spacing)
        {
            // Zero or negative required hits yields an empty row instead of a negative-length
            // array.
            if (hitsRequired < 1) return System.Array.Empty<Pip>();
            // Clamps the hits into 0..hitsRequired, so overshoot fills every pip and a negative
            // count fills none.
            int filled = hitCount < 0 ? 0 : hitCount > hitsRequired ? hitsRequired : hitCount;
            var pips = new Pip[hitsRequired];
            // Centres the row: 3 pips at spacing 10 start at -10, giving -10, 0 and 10.
            float start = -(hitsRequired - 1) * spacing / 2f;
            for (int i = 0; i < hitsRequired; i++) pips[i] = new Pip(i < filled, start + i * spacing);
            return pips;
        }

        public static int SelectDisplayedGroundEffectId(IReadOnlyList<StormHitState> storms)
        {
            // Null or empty gives -1; otherwise the largest GroundEffectId is returned.
            if (storms == null || storms.Count == 0) return -1;
            var selected = storms[0].GroundEffectId;
            for (int i = 1; i < storms.Count; i++) if (storms[i].GroundEffectId > selected) selected = storms[i].GroundEffectId;
            return selected;
        }
    }
}
