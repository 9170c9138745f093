using System;
using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// The Arcanist-batch verdict for one skill presentation task. Pure pass data across the
    /// batch boundary; the presenter turns each true/non-empty fact into cards and marks.
    /// </summary>
    public readonly struct ArcanistBatchResult
    {
        public readonly IReadOnlyList<string> DispelledStatusIds;
        public readonly bool TargetInterrupted;
        public readonly bool ManaSwapCompleted;
        public readonly bool ManaBurnCompleted;
        public readonly bool StonePetrifyingLanded;

        public ArcanistBatchResult(
            IReadOnlyList<string> dispelled,
            bool interrupted,
            bool swap,
            bool burn,
            bool petrifying)
        {
            // A null list becomes empty, so callers can iterate DispelledStatusIds without a null
            // check.
            DispelledStatusIds = dispelled ?? Array.Empty<string>();
            TargetInterrupted = interrupted;
            ManaSwapCompleted = swap;
            ManaBurnCompleted = burn;
            StonePetrifyingLanded = petrifying;
        }
    }

    /// <summary>
    /// The PURE Arcanist-batch correlator: matches one skill's presentation task to the typed
    /// sim events its completion batch holds — never timing. Decoherence reads its OWN
    /// cast-completed on the target; its strip list is the batch's provider-expired statuses on
    /// the target, minus those a same-batch weightOfSin or divineHaste cast on the target
    /// accounts for, sorted and capped at the authored 5 glyphs. Interrupted is a
    /// cast-interrupted whose caster is the target, mana-swap/mana-burn are their completed
    /// events from caster to target, and petrifying is a same-batch stonePetrifying
    /// status-applied on the target.
    /// </summary>
    public static class ArcanistBatchCorrelation
    {
        /// <summary>Authored ceiling: stripLineCap / glyph count — over five is a bug.</summary>
        public const int MaxGlyphs = 5;

        public const string DecoherenceSkillId = "decoherence";
        public const string SilencingWordSkillId = "silencingWord";
        public const string ManaSwapSkillId = "manaSwap";
        public const string ManaBurnSkillId = "manaBurn";
        public const string FossilizeSkillId = "fossilize";
        public const string WeightOfSinSkillId = "weightOfSin";
        public const string DivineHasteSkillId = "divineHaste";

        // Hidden from the strip list when a same-batch weightOfSin cast hit the target.
        private static readonly string[] WeightOfSinStrips = { "speedBuffTestOnly", "divineHaste" };

        // Hidden from the strip list when a same-batch divineHaste cast hit the target.
        private static readonly string[] DivineHasteStrips =
            { "weightOfSin", "requiemLinger", "slowMove", "slowCast", "slowAttack" };

        public static ArcanistBatchResult For(
            IReadOnlyList<ISimEvent> batch,
            string skillId,
            EntityId caster,
            EntityId target)
        {
            // A null batch gives the all-false, empty verdict.
            if (batch == null)
            {
                return new ArcanistBatchResult(null, false, false, false, false);
            }

            var decoherenceDispel = false;
            var weightPairSeen = false;
            var divineHastePairSeen = false;
            var interrupt = false;
            var swap = false;
            var burn = false;
            var petrifying = false;

            foreach (var e in batch)
            {
                switch (e)
                {
                    // Fizzled casts and casts with no target are ignored; only casts on this
                    // target count.
                    case CastCompletedEvent c when !c.Fizzled && c.TargetId.HasValue:
                        if (!c.TargetId.Value.Equals(target))
                        {
                            break;
                        }

                        // The decoherence dispel counts only when this task is decoherence and the
                        // cast came from this caster. weightOfSin and divineHaste casts count from
                        // any caster.
                        if (c.SkillId == DecoherenceSkillId && skillId == DecoherenceSkillId
                            && c.CasterId.Equals(caster))
                        {
                            decoherenceDispel = true;
                        }
                        else if (c.SkillId == WeightOfSinSkillId)
                        {
                            weightPairSeen = true;
                        }
                        else if (c.SkillId == DivineHasteSkillId)
                        {
                            divineHastePairSeen = true;
                        }

                        break;

                    // Any interruption of the target's own cast in the batch counts, whoever
                    // caused it.
                    case CastInterruptedEvent i when i.CasterId.Equals(target):
                        interrupt = true;
                        break;

                    case ManaSwapCompletedEvent m when m.CasterId.Equals(caster) && m.TargetId.Equals(target):
                        swap = true;
                        break;

                    case ManaBurnCompletedEvent b when b.CasterId.Equals(caster) && b.TargetId.Equals(target):
                        burn = true;
                        break;

                    // The status id is matched literally and from any source.
                    case StatusAppliedEvent a when a.TargetId.Equals(target) && a.StatusId == "stonePetrifying":
                        petrifying = true;
                        break;
                }
            }

            // The dispel read comes from the batch's provider-expired statuses on the
            // target, skipping those a same-batch weightOfSin or divineHaste cast
            // accounts for.
            List<string> strip = null;
            // A second pass is needed because the pair flags must be known from the whole batch
            // before any expiry is filtered.
            if (decoherenceDispel)
            {
                strip = new List<string>();
                foreach (var e in batch)
                {
                    if (e is StatusExpiredEvent exp
                        && exp.Reason == StatusExpireReason.Dispelled
                        && exp.TargetId.Equals(target))
                    {
                        if (weightPairSeen && Array.IndexOf(WeightOfSinStrips, exp.StatusId) >= 0)
                        {
                            continue;
                        }

                        if (divineHastePairSeen && Array.IndexOf(DivineHasteStrips, exp.StatusId) >= 0)
                        {
                            continue;
                        }

                        // Duplicate expiries of one status show one glyph.
                        if (!strip.Contains(exp.StatusId))
                        {
                            strip.Add(exp.StatusId);
                        }
                    }
                }

                // Ordinal sort before the cap keeps the choice stable: with seven ids, the first
                // five in ordinal order stay and the other two are dropped.
                strip.Sort(StringComparer.Ordinal);
                if (strip.Count > MaxGlyphs)
                {
                    strip.RemoveRange(MaxGlyphs, strip.Count - MaxGlyphs);
                }
            }

            return new ArcanistBatchResult(strip, interrupt, swap, burn, petrifying);
        }
    }
}
