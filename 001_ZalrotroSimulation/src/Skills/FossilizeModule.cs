/*
 * Tries to petrify a non-allied unit target. Targeting refuses allies. At completion the cast is
 * skipped if the target is already petrifying or stoned, or if hard CC would block stone;
 * otherwise an escalating-chance roll, resisted by the target's effective INT, decides whether
 * petrifying starts, followed by stone after its own duration.
 */
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using Zalrotro.Simulation.Statuses;

namespace Zalrotro.Simulation.Skills
{
    internal sealed class FossilizeModule : SkillModuleBase
    {
        public const string DefaultKind = "fossilize";

        public override string Kind => DefaultKind;

        public override bool Supports(SkillTargetingType targetingType)
        {
            return targetingType == SkillTargetingType.Unit;
        }

        public override SkillRejectReason? ValidateTargeting(
            Entity caster,
            SkillDefinition skill,
            Entity target,
            Cell? targetCell,
            double elapsedSeconds,
            ISkillWorldServices services
        )
        {
            // A null target is not refused here; only allies are.
            if (target == null || !TeamRules.IsAlly(target, caster))
            {
                return null;
            }
            return SkillRejectReason.SameTeam;
        }

        public override void OnCastCompleted(
            Entity caster,
            SkillDefinition skill,
            Entity target,
            double elapsedSeconds,
            ISkillWorldServices services
        )
        {
            if (services.IsPetrifying(target, elapsedSeconds) || services.IsStoned(target, elapsedSeconds))
            {
                return;
            }
            if (services.WouldHardCcBlock(target, "stone", elapsedSeconds))
            {
                return;
            }
            // The roll is keyed by skill, caster and target, so each pair has its own ladder; the
            // ladder decays after the skill's gap in seconds. The target's effective INT, capped
            // against 20, acts as resistance.
            bool roll = services.RollEscalatingChance(
                skill.Id,
                caster.Id,
                target.Id,
                skill.EscalatingChanceLadderPercent,
                skill.EscalatingChanceDecayGapSeconds,
                elapsedSeconds,
                resistanceStat: StatBuffs.EffectiveInt(target, elapsedSeconds),
                maxStat: 20
            );
            if (!roll)
            {
                return;
            }
            // Both durations come from the skill; the stone duration is passed as an int.
            services.ApplyPetrifying(
                target,
                skill.PetrifyingDurationBaseMs,
                (int)skill.StoneDurationBaseMs,
                elapsedSeconds,
                caster.Id
            );
        }
    }
}
