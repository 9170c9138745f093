using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Statuses;

namespace Zalrotro.Simulation.Skills
{
    /// <summary>
    /// Nirvana's Judgment — a unit-targeted skill: on completion it reads the caster's current SP, ATK ratio
    /// and effective STR, then spends the caster's awakening, spirits and whole SP pool (optionally locking
    /// SP regeneration for <c>skill.SpRegenLockMs</c>). If the target is alive and in line of sight it takes
    /// defence-ignoring damage of
    /// <c>floor(SpDamageCoefficient × SP × (1 + StrDamagePerPointPercent/100 × max(0, STR − 1)) × ATK-ratio)</c>.
    /// </summary>
    internal sealed class NirvanasJudgmentModule : SkillModuleBase
    {
        public const string DefaultKind = "nirvanasJudgment";
        public override string Kind => DefaultKind;
        public override bool Supports(SkillTargetingType targetingType) => targetingType == SkillTargetingType.Unit;

        public override void OnCastCompleted(Entity caster, SkillDefinition skill, Entity target, double elapsedSeconds, ISkillWorldServices services)
        {
            if (caster.IsDead)
            {
                return;
            }

            // Negative SP is clamped to 0, so damage can never come out negative.
            int spRead = System.Math.Max(0, caster.CurrentSp);
            // ATK ratio and STR are read before any cost is paid. Consuming awakening first could
            // change these values if either depends on that status.
            double atkRatio = services.BaseAtkRatio(caster, elapsedSeconds) * ProvokedRules.AtkMultiplier(caster, elapsedSeconds);
            int strEffective = StatBuffs.EffectiveStr(caster, elapsedSeconds);

            // Awakening is removed only when it is active. A caster without awakening can still
            // cast.
            if (caster.Statuses.IsActive("awakening", elapsedSeconds))
            {
                // The awakening is consumed by the cast.
                services.RemoveStatus(caster, "awakening", StatusExpireReason.Consumed, elapsedSeconds);
            }

            // Consume all spirits, then the whole SP pool, and lock SP regeneration if the skill asks for it.
            services.SpendSpirits(caster, services.GetSpirits(caster), SpiritChangeReason.SpentByNirvanasJudgment);
            // SP is zeroed after spRead was captured, so damage uses the pool as it stood before
            // the cost.
            caster.CurrentSp = 0;
            if (skill.SpRegenLockMs > 0)
            {
                // For example, with SpRegenLockMs 3000 at elapsed 10.0, regeneration stays locked
                // until 13.0.
                caster.SpRegenLockedUntilSeconds = elapsedSeconds + skill.SpRegenLockMs / 1000.0;
            }

            if (target is null || target.IsDead)
            {
                return; // the cost is paid even without a living target
            }

            // Line of sight is checked only after the cost is paid, so a blocked cast still drains
            // everything.
            if (!services.HasLineOfSight(caster.CurrentCell, target.CurrentCell))
            {
                return; // the cost is paid even when the line of sight is blocked
            }

            int raw = NirvanasJudgmentModule.ComputeRawDamage(skill, spRead, strEffective, atkRatio);
            // Damage is defence-ignoring, and no shield check is made against the target here.
            services.ApplyIgnoringDefenceDamage(caster, target, raw, DamageSource.Skill, elapsedSeconds);
        }

        /// <summary>
        /// The skill's damage formula: SP read × <c>SpDamageCoefficient</c>, scaled up by
        /// <c>StrDamagePerPointPercent</c> per STR point above 1 and by the caster's ATK ratio, floored and
        /// capped at <see cref="int.MaxValue"/>. SP 0 or less → 0.
        /// </summary>
        internal static int ComputeRawDamage(SkillDefinition skill, int spRead, int str, double atkRatio)
        {
            if (spRead <= 0)
            {
                return 0;
            }
            // STR 1 or lower gives a factor of 1. For example, at 2% per point and STR 11 the
            // factor is 1 + 0.02 × 10 = 1.2.
            double strFactor = 1.0 + skill.StrDamagePerPointPercent / 100.0 * System.Math.Max(0, str - 1);
            double raw = skill.SpDamageCoefficient * spRead * strFactor * atkRatio;
            // The 1e-6 nudge keeps results like 119.9999999 from flooring to 119. Min caps the
            // value before the int cast so that a huge product cannot overflow.
            return (int)System.Math.Min((double)int.MaxValue, System.Math.Floor(raw + 1e-6));
        }
    }
}
