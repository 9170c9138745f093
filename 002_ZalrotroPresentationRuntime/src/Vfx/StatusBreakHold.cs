using System;
using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Holds a sealed status's break presentation on a target just long enough
    /// for the deliverance ring to read before the break replaces it, and then
    /// lets the break play. This is the ordering policy only; the simulation's
    /// expiry has already happened and is untouched.
    /// </summary>
    public static class StatusBreakHold
    {
        /// <summary>
        /// How long the deliverance ring reads before the break may replace it.
        /// </summary>
        public const float DeliveranceTouchSeconds = 0.45f;

        /// <summary>Test injection: seconds between hold and break, default
        /// <see cref="DeliveranceTouchSeconds"/>. Zero disables the hold outright
        /// (the break then lands the same tick as the release).</summary>
        public static float DeliveranceHoldSeconds = DeliveranceTouchSeconds;

        /// <summary>Monotonic seconds; swapped by tests so the hold is exact.</summary>
        public static Func<double> Clock = () => UnityEngine.Time.timeAsDouble;

        /// <summary>
        /// This dictionary is static and shared across every board, so ClearAllHeld is the only
        /// thing that resets it between sessions or tests.
        /// </summary>
        private static readonly Dictionary<EntityId, double> HeldUntil =
            new Dictionary<EntityId, double>();

        /// <summary>
        /// Mark <paramref name="target"/>'s break presentation as held for
        /// <paramref name="seconds"/> before it may present.
        /// </summary>
        public static void NoteHeld(EntityId target, float seconds)
        {
            // Noting a target again replaces its deadline rather than extending it.
            HeldUntil[target] = Clock() + seconds;
        }

        /// <summary>
        /// Release the hold on <paramref name="target"/> immediately.
        /// </summary>
        public static void ClearHeld(EntityId target) => HeldUntil.Remove(target);

        public static void ClearAllHeld() => HeldUntil.Clear();

        /// <summary>
        /// True while a hold on <paramref name="target"/> has not expired.
        /// Lapsed holds are evicted on query rather than by a sweep.
        /// </summary>
        public static bool IsBreakHeld(EntityId target)
        {
            if (!HeldUntil.TryGetValue(target, out double until)) return false;
            // The deadline is exclusive, so the hold ends exactly when Clock() reaches it.
            if (Clock() < until) return true;
            HeldUntil.Remove(target);
            return false;
        }

        /// <summary>
        /// The hold length for this expiry, or 0 for no hold. Narrow on purpose:
        /// ONLY an expiry caused by a non-fizzled deliverance cast on this same
        /// target in the batch holds, and only for the freeze, petrify, stone
        /// and stun statuses.
        /// </summary>
        public static float HoldSecondsFor(IReadOnlyList<ISimEvent> batch,
                                           EntityId target,
                                           string statusId,
                                           StatusExpireReason reason)
        {
            // A null batch, a zero hold length or any reason other than deliverance all mean the
            // break presents at once.
            if (DeliveranceHoldSeconds <= 0f || batch == null
                || reason != StatusExpireReason.Cured) return 0f;
            if (statusId != "freeze" && statusId != "stonePetrifying"
                && statusId != "stone" && statusId != "stun") return 0f;
            foreach (var e in batch)
            {
                // A cast with no target (a null TargetId) never holds, even when its skill is
                // deliverance.
                if (e is CastCompletedEvent { Fizzled: false, SkillId: "deliverance", TargetId: var t }
                    && t.HasValue && t.Value == target)
                {
                    return DeliveranceHoldSeconds;
                }
            }
            return 0f;
        }
    }
}
