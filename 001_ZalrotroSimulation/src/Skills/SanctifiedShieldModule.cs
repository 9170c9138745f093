using System;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Statuses;

namespace Zalrotro.Simulation.Skills
{
    /// <summary>
    /// Sanctified Shield — a unit-targeted skill: applies the <c>sanctifiedShield</c> status to a living
    /// target for the skill's duration. Its payload packs a capacity of
    /// <see cref="SkillDefinition.ShieldCapacityPercentOfMaxHp"/>% of the target's max HP (at least 1) and
    /// <see cref="SkillDefinition.ShieldHits"/> hits (<see cref="SanctifiedShield.Pack"/>). A berserked target
    /// gains nothing.
    /// </summary>
    internal sealed class SanctifiedShieldModule : SkillModuleBase
    {
        public const string DefaultKind = "sanctifiedShield";
        public override string Kind => DefaultKind;
        public override bool Supports(SkillTargetingType targetingType) => targetingType == SkillTargetingType.Unit;

        public override void OnCastCompleted(Entity caster, SkillDefinition skill, Entity target, double elapsedSeconds, ISkillWorldServices services)
        {
            if (target is null || target.IsDead)
            {
                return;
            }

            // A berserked target ignores new buffs.
            if (target.Statuses.IsActive("berserk", elapsedSeconds))
            {
                return;
            }

            // This is floored. For example, MaxHp 1234 at 10% gives 123. A tiny MaxHp or percent
            // can reach 0, which the Max below raises to 1.
            int capacity = (int)Math.Floor(target.MaxHp * skill.ShieldCapacityPercentOfMaxHp / 100.0);
            services.ApplyStatus(
                target,
                DefaultKind,
                skill.DurationMs / 1000.0,
                caster.Id,
                elapsedSeconds,
                SanctifiedShield.Pack(Math.Max(1, capacity), skill.ShieldHits));
        }
    }
}
