/*
 * Heals a unit target by a percent of its max HP that grows with the caster's effective INT. Dead
 * or berserk targets are skipped; ComputeAmount does the integer math and the world services apply
 * the heal.
 */
using System;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Statuses;

namespace Zalrotro.Simulation.Skills
{
    internal sealed class HealModule : SkillModuleBase
    {
        public const string DefaultKind = "heal";

        public override string Kind => DefaultKind;

        public override bool Supports(SkillTargetingType targetingType)
        {
            return targetingType == SkillTargetingType.Unit;
        }

        public override void OnCastCompleted(
            Entity caster,
            SkillDefinition skill,
            Entity target,
            double elapsedSeconds,
            ISkillWorldServices services
        )
        {
            if (target.IsDead)
            {
                return;
            }
            if (target.Statuses.IsActive("berserk", elapsedSeconds))
            {
                return;
            }
            // The amount depends on the caster's buffed INT, not the target's.
            int effectiveInt = EffectiveInt(caster, elapsedSeconds);
            int amount = ComputeAmount(
                target.MaxHp,
                effectiveInt,
                skill.HealBasePercentOfMaxHp,
                skill.HealPercentPerIntAboveOne
            );
            services.HealHp(caster, target, amount);
        }

        internal static int EffectiveInt(Entity caster, double elapsedSeconds)
        {
            return StatBuffs.EffectiveInt(caster, elapsedSeconds);
        }

        /// <summary>
        /// Percents are scaled by 1000 and rounded, then max HP times the sum is divided by 100000
        /// with truncation. Example: maxHp 1000, base 10, perInt 0.5, INT 5 gives 10000 + 500*4 =
        /// 12000, and 1000*12000/100000 = 120. INT of 1 or less adds nothing, and a negative total
        /// gives 0.
        /// </summary>
        internal static int ComputeAmount(
            int maxHp,
            int effectiveInt,
            double basePercent,
            double percentPerInt
        )
        {
            long hundredths = (long)Math.Round(basePercent * 1000.0)
                + (long)Math.Round(percentPerInt * 1000.0) * Math.Max(0, effectiveInt - 1);
            return (int)Math.Max(0L, maxHp * hundredths / 100000L);
        }
    }
}
