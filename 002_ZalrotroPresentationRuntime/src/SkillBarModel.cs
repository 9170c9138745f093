using System;
using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.DesignData;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>One slot's presentation inputs.</summary>
    public readonly struct SkillSlotDef
    {
        public SkillSlotDef(string skillId, string hotkeyLabel, string name, SkillKind kind, int spCost,
            double cooldownSeconds)
        {
            SkillId = skillId;
            HotkeyLabel = hotkeyLabel;
            Name = name;
            Kind = kind;
            SpCost = spCost;
            CooldownSeconds = cooldownSeconds;
        }

        public readonly string SkillId;
        public readonly string HotkeyLabel;
        public readonly string Name;
        public readonly SkillKind Kind;
        public readonly int SpCost;
        public readonly double CooldownSeconds;
    }

    /// <summary>One frame of simulation state the bar reacts to.</summary>
    public readonly struct SkillBarInput
    {
        /// <summary>
        /// followUpActive may be null. Callers then get no per-slot follow-up gate.
        /// </summary>
        public SkillBarInput(double skillDelayRemainingSeconds,
            IReadOnlyDictionary<string, double> cooldownsRemainingSeconds,
            bool hasSp, int currentSp, string armedSkillId, string heldItemId,
            bool suddenDeath, int hpPotionCount, int spPotionCount, double nowSeconds,
            Func<string, bool> followUpActive = null)
        {
            FollowUpActive = followUpActive;
            SkillDelayRemainingSeconds = skillDelayRemainingSeconds;
            CooldownsRemainingSeconds = cooldownsRemainingSeconds;
            HasSp = hasSp;
            CurrentSp = currentSp;
            ArmedSkillId = armedSkillId;
            HeldItemId = heldItemId;
            SuddenDeath = suddenDeath;
            HpPotionCount = hpPotionCount;
            SpPotionCount = spPotionCount;
            NowSeconds = nowSeconds;
        }

        public readonly double SkillDelayRemainingSeconds;
        public readonly IReadOnlyDictionary<string, double> CooldownsRemainingSeconds;
        public readonly bool HasSp;
        public readonly int CurrentSp;
        public readonly string ArmedSkillId;
        public readonly string HeldItemId;
        public readonly bool SuddenDeath;
        public readonly int HpPotionCount;
        public readonly int SpPotionCount;
        public readonly double NowSeconds;

        /// <summary>
        /// Whether a slot's "+" follow-up can fire now (SKL-10).
        /// </summary>
        public readonly Func<string, bool> FollowUpActive;
    }

    /// <summary>
    /// One slot as the presentation sees it this frame. Plain data — the view reads
    /// it; the tests read it.
    /// </summary>
    public struct SkillSlotState
    {
        /// <summary>The skill this slot holds.</summary>
        public string SkillId;

        /// <summary>The stage-specific skill id behind the shared visual slot.</summary>
        public string StageSkillId;

        /// <summary>The stage name shown on the restrained badge.</summary>
        public string StageName;

        /// <summary>The stage-specific SP cost shown for deliberate stage choices.</summary>
        public int StageSpCost;

        public float DelayFraction;
        public double DelaySeconds;
        public float CooldownFraction;
        public double CooldownSeconds;

        /// <summary>Drawn dimmed.</summary>
        public bool Dim;

        /// <summary>The slot holds the armed skill.</summary>
        public bool Armed;

        /// <summary>The last press was refused — a one-shot, per slot.</summary>
        public bool Flash;

        /// <summary>Drawn struck-out and dim.</summary>
        public bool Disabled;

        /// <summary>
        /// These are derived from the fractions, not the seconds, so a slot with zero total
        /// cooldown never shows as active.
        /// </summary>
        public bool DelayActive => DelayFraction > 0f;
        public bool CooldownActive => CooldownFraction > 0f;
    }
}
