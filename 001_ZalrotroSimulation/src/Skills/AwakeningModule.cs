using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;

namespace Zalrotro.Simulation.Skills
{
    /// <summary>Spends the spirit cost and puts the awakening status on the caster.</summary>
    internal sealed class AwakeningModule : SkillModuleBase
    {
        public const string DefaultKind = "awakening";

        public override string Kind => DefaultKind;

        public override bool Supports(SkillTargetingType targetingType)
        {
            return targetingType == SkillTargetingType.Self;
        }

        public override void OnSelfCastCompleted(
            Entity caster,
            SkillDefinition skill,
            double elapsedSeconds,
            ISkillWorldServices services)
        {
            if (caster.IsDead)
            {
                return;
            }

            // Spirits may have been spent or expired during the cast, so enough must still be there.
            if (services.GetSpirits(caster) < skill.SpiritCost)
            {
                return;
            }

            // The cost is spent only when the status is also applied; if the check above fails,
            // neither happens.
            services.SpendSpirits(caster, skill.SpiritCost, SpiritChangeReason.SpentByAwakening);
            services.ApplyStatus(caster, DefaultKind, skill.DurationMs / 1000d, caster.Id, elapsedSeconds, 0);
        }
    }
}
