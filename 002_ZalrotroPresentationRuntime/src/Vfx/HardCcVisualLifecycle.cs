/*
 * Tracks the one hard-CC kind a unit is currently shown under: Apply overwrites it and reports
 * whether a different kind was displaced, Expire clears it only when the expiring kind matches,
 * and Reset clears it with no outcome.
 */
namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>Presentation state for one unit's hard CC. The sim still owns
    /// duration and movement; this bookkeeping stays outside the canonical model.</summary>
    public sealed class HardCcVisualLifecycle
    {
        public HardCcKind? Current { get; private set; }

        public ApplyOutcome Apply(HardCcKind kind)
        {
            HardCcKind? previous = Current;
            // Applying onto nothing, or re-applying the same kind, counts as no replacement.
            bool replaced = previous.HasValue && previous.Value != kind;
            Current = kind;
            // PreviousKind is default when nothing was replaced, so read it only when
            // ReplacedPrevious is true.
            return new ApplyOutcome(replaced, replaced ? previous.Value : default);
        }

        public ExpireOutcome Expire(HardCcKind kind, bool endedEarly)
        {
            // An expiry for a kind that was already replaced leaves the newer kind in place and
            // reports Applies false.
            if (Current != kind) return new ExpireOutcome(false, false);
            Current = null;
            return new ExpireOutcome(true, endedEarly);
        }

        public void Reset() => Current = null;

        public readonly struct ApplyOutcome
        {
            public readonly bool ReplacedPrevious;
            public readonly HardCcKind PreviousKind;
            public ApplyOutcome(bool replacedPrevious, HardCcKind previousKind)
            { ReplacedPrevious = replacedPrevious; PreviousKind = previousKind; }
        }

        public readonly struct ExpireOutcome
        {
            public readonly bool Applies;
            public readonly bool EndedEarly;
            public ExpireOutcome(bool applies, bool endedEarly)
            { Applies = applies; EndedEarly = endedEarly; }
        }
    }
}
