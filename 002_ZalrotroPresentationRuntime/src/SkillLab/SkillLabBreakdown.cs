using System;
using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Combat;
using Zalrotro.Simulation.DesignData;

namespace Zalrotro.Presentation.Runtime.SkillLab
{
    /// <summary>Everything the cast-time breakdown needs, explicit so the pure computation can be
    /// tested without a runner. The caller fills the gear bonuses and the live song/Slow terms.</summary>
    public sealed class SkillLabBreakdownInput
    {
        public SkillDefinition Skill;
        public PlayerBuild Build;
        public HeldItemDefinition HeldItem;
        public int HaloDexBonus;                 // 0 when the Halo casting bonuses are off
        public double SongCastReductionFraction; // Canticle tier-1 term (fractions, not percent)
        public double SongDelayReductionFraction;
        public bool QuickeningRite;
        public int SlowCastPercent;              // applied Numb
    }

    /// <summary>
    /// The per-skill cast-time breakdown view's model (pure Logic): base → DEX → 2H → song
    /// (cap 0.90) → Quickening Rite → minimum → Slow, with each term's numbers kept separate so a
    /// UI can show the derivation. The arithmetic lives in CastFormulas; this type only itemizes
    /// it. cast/delay outputs are verified against the live numbers by SkillLabReadout.
    /// </summary>
    public sealed class SkillLabBreakdown
    {
        // inputs
        public string SkillId;
        public string HeldItemId;
        public bool IgnoresCastTimeReduction;

        // cast-time chain (seconds terms in ms for display)
        public double DesignBaseMs;        // design cast time before the held item's multiplier
        public double VariantMultiplier = 1; // held-item variant multiplier; 1 when none matches
        public string VariantId;
        public double BaseMs;              // design × variant multiplier
        public double MinMs;               // design floor, PRE-SLOW

        // tier-1 DEX term (CastFormulas.DexTier1Reduction)
        public int BuildDex;               // the build's DEX
        public int HaloDex;                // halo config's DEX bonus (0 in the standard lab)
        public int EffectiveDex;           // BuildDex + HaloDex
        public double DexTerm;

        // tier-1 2H term
        public double TwoHandTerm;         // 0.1 for a held item that grants the two-handed staff
                                           // reduction. Variant multiplier is separate.

        // tier-1 song term: Canticle's cast-time reduction, unchanged
        public double SongTerm;

        public double Tier1Sum;             // sum of the above
        public double Tier1Capped;          // clamped to 0..0.90
        public bool QuickeningRite;
        public double SlowPercent;          // applied Numb magnitude (clamped 0..90)
        public double CastMsBeforeSlow;     // ComputeCastSeconds output
        public double CastMs;               // × (1 + SlowPercent/100)

        // delay chain
        public double DesignDelayMs;        // authored SkillDelayMs
        public double SongDelayReduction;   // Canticle delay reduction, fraction applied
        public double DelayMs;              // designDelay × (1 − song reduction)

        /// <summary>Itemize the cast and delay numbers for the given inputs. Pure; throws
        /// ArgumentNullException on a null input.</summary>
        public static SkillLabBreakdown Compute(SkillLabBreakdownInput input)
        {
            // Skill and Build are dereferenced without checks, so a null there throws
            // NullReferenceException.
            if (input == null) throw new ArgumentNullException(nameof(input));
            var skill = input.Skill;
            var b = new SkillLabBreakdown
            {
                SkillId = skill.Id,
                HeldItemId = input.HeldItem?.Id,
                IgnoresCastTimeReduction = skill.IgnoresCastTimeReduction,
                DesignBaseMs = skill.BaseCastTimeMs,
                MinMs = skill.MinCastTimeMs,
                BuildDex = input.Build.Dex,
                HaloDex = input.HaloDexBonus,
                QuickeningRite = input.QuickeningRite,
                SlowPercent = Math.Min(90, Math.Max(0, input.SlowCastPercent)),
                DesignDelayMs = skill.SkillDelayMs,
            };
            b.EffectiveDex = b.BuildDex + b.HaloDex;
            // Only ground skills with variants use a multiplier (as the simulation does); e.g. 1500 ms × 0.8 gives
            // a base of 1200 ms.
            if (skill.TargetingType == SkillTargetingType.Ground
                && skill.Variants != null && skill.Variants.Count > 0)
            {
                // Held item id first, else the first declared variant.
                SkillVariantDefinition variant = null;
                if (b.HeldItemId != null && skill.Variants.TryGetValue(b.HeldItemId, out var heldVariant))
                {
                    variant = heldVariant;
                    b.VariantId = b.HeldItemId;
                }
                else
                {
                    // Takes whatever the dictionary enumerates first, so the fallback variant
                    // depends on Variants' enumeration order.
                    foreach (var pair in skill.Variants)
                    {
                        variant = pair.Value;
                        b.VariantId = pair.Key;
                        break;
                    }
                }
                if (variant != null) b.VariantMultiplier = variant.CastTimeMultiplier;
            }
            b.BaseMs = b.DesignBaseMs * b.VariantMultiplier;

            // Skills ignoring reduction keep all three terms at 0, so Tier1Sum is 0.
            if (!b.IgnoresCastTimeReduction)
            {
                b.DexTerm = CastFormulas.DexTier1Reduction(b.EffectiveDex);
                b.TwoHandTerm = input.HeldItem != null && input.HeldItem.GrantsTwoHandStaffCastReduction
                    ? CastFormulas.TwoHandStaffTier1Reduction
                    : 0;
                b.SongTerm = input.SongCastReductionFraction;
            }

            b.Tier1Sum = b.DexTerm + b.TwoHandTerm + b.SongTerm;
            // Kept for display only; the uncapped sum goes to ComputeCastSeconds, which is
            // expected to apply the cap itself.
            b.Tier1Capped = Math.Max(0, Math.Min(CastFormulas.Tier1Cap, b.Tier1Sum));
            b.CastMsBeforeSlow = CastFormulas.ComputeCastSeconds(
                                     b.Tier1Sum, input.QuickeningRite, b.BaseMs, b.MinMs) * 1000d;
            // Slow is applied after the minimum, so it can lengthen a cast past the floor; e.g.
            // 1000 ms at 20% gives 1200 ms.
            b.CastMs = b.CastMsBeforeSlow * (1 + b.SlowPercent / 100d);

            // Clamped to 0..1 so the delay can never go negative or grow.
            b.SongDelayReduction = Math.Min(1, Math.Max(0, input.SongDelayReductionFraction));
            // A zero or negative design delay passes through unchanged.
            b.DelayMs = b.DesignDelayMs > 0
                ? b.DesignDelayMs * (1 - b.SongDelayReduction)
                : b.DesignDelayMs;
            return b;
        }
    }

    /// <summary>
    /// Presentation-side readout model: the latest cast's breakdown plus LIVE spirit timers,
    /// with mismatch flags that compare the breakdown against the live cast and delay numbers —
    /// so the view shows whether the reduction chain is wired.
    /// </summary>
    public sealed class SkillLabReadout
    {
        /// <summary>Cast tolerance: covers float round-trips of the live cast time.</summary>
        public const double CastToleranceMs = 1.0;

        /// <summary>Delay tolerance: leaves headroom for timing round-trips while still catching
        /// a missing or extra term.</summary>
        public const double DelayToleranceMs = 150.0;

        public string SkillId;
        public bool Started;
        public bool Completed;
        public double LiveCastMs;
        public double LiveSkillDelayMs;
        public double LiveCooldownMs;
        public string Rejected;          // rejection reason name, or the lab-only message, or null
        public SkillLabBreakdown Breakdown;

        /// <summary>Live cast timer disagrees with the breakdown's final cast time: a cast term is
        /// unwired, Slow stopped flowing, or the breakdown drifted from the chain.</summary>
        public bool CastMismatch =>
            Breakdown != null && Started
            && Math.Abs(LiveCastMs - Breakdown.CastMs) > CastToleranceMs;

        /// <summary>Delay timer disagrees with the design value × song factor: Canticle's delay
        /// reduction stopped flowing or another term crept in.</summary>
        public bool DelayMismatch =>
            Breakdown != null && Completed
            && Math.Abs(LiveSkillDelayMs - Breakdown.DelayMs) > DelayToleranceMs;

        public bool Mismatch => CastMismatch || DelayMismatch;

        public static SkillLabReadout From(SkillLabCastResult r)
        {
            var readout = new SkillLabReadout();
            if (r == null) return readout;
            readout.SkillId = r.SkillId;
            readout.Started = r.Started;
            readout.Completed = r.Completed;
            readout.LiveCastMs = r.CastMs;
            readout.LiveSkillDelayMs = r.SkillDelayMs;
            readout.LiveCooldownMs = r.CooldownMs;
            readout.Breakdown = r.Breakdown;
            // A simulation rejection wins over a lab message when both are set.
            readout.Rejected = r.Rejected.HasValue
                ? r.Rejected.Value.ToString()
                : r.LabMessage;
            return readout;
        }

        /// <summary>
        /// Invariant culture keeps the decimal point the same across locales, which the line tests
        /// rely on.
        /// </summary>
        private static string Ms(double v) => v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " ms";

        private static string Pct(double fraction) =>
            (fraction * 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%";

        /// <summary>The view's full line list (pure Logic, asserted by tests).</summary>
        public System.Collections.Generic.IReadOnlyList<string> Lines()
        {
            var lines = new System.Collections.Generic.List<string>();
            if (Rejected != null) lines.Add($"rejected: {Rejected}");
            if (Started || Completed)
            {
                lines.Add($"cast  {Ms(LiveCastMs)}");
                lines.Add($"delay  {Ms(LiveSkillDelayMs)}");
                lines.Add($"cooldown  {Ms(LiveCooldownMs)}");
            }
            var b = Breakdown;
            if (b == null) return lines;
            lines.Add("-- breakdown --");
            lines.Add(
                $"base  {Ms(b.DesignBaseMs)}" +
                (b.VariantId != null
                    ? $"  x{b.VariantMultiplier.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} ({b.VariantId})"
                    : string.Empty) +
                $"  = {Ms(b.BaseMs)}");
            if (b.IgnoresCastTimeReduction)
            {
                lines.Add("DEX / item / song terms ignored by this skill");
            }
            else
            {
                lines.Add(
                    $"DEX  {b.BuildDex}" +
                    (b.HaloDex > 0 ? $" +{b.HaloDex} Halo = {b.EffectiveDex}" : string.Empty) +
                    $"  -> -{Pct(b.DexTerm)}");
                if (b.TwoHandTerm > 0) lines.Add($"2H staff  -{Pct(b.TwoHandTerm)}");
                if (b.SongTerm > 0) lines.Add($"Canticle  -{Pct(b.SongTerm)}");
            }
            // Source-faithful tier-1 total: not floored (negative totals = longer cast).
            lines.Add($"tier 1  -{Pct(b.Tier1Sum)}" +
                      (b.Tier1Sum > CastFormulas.Tier1Cap
                          ? $"  capped to -{Pct(b.Tier1Capped)}"
                          : string.Empty));
            // The 0.55 shown here is a display literal, not read from CastFormulas, so it must be
            // kept in step with the formula.
            if (b.QuickeningRite) lines.Add($"Quickening Rite  x{0.55.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}");
            if (b.MinMs > 0) lines.Add($"minimum  {Ms(b.MinMs)}");
            if (b.SlowPercent > 0) lines.Add($"Slow  +{b.SlowPercent.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}%");
            lines.Add($"cast  {Ms(b.CastMs)}");
            lines.Add(
                $"delay  {Ms(b.DesignDelayMs)}" +
                (b.SongDelayReduction > 0 ? $"  Canticle -{Pct(b.SongDelayReduction)} = {Ms(b.DelayMs)}" : string.Empty));
            if (CastMismatch) lines.Add($"MISMATCH cast: live {Ms(LiveCastMs)} vs breakdown {Ms(b.CastMs)}");
            if (DelayMismatch) lines.Add($"MISMATCH delay: live {Ms(LiveSkillDelayMs)} vs breakdown {Ms(b.DelayMs)}");
            return lines;
        }
    }
}
