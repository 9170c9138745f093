using Zalrotro.Simulation.DesignData;

namespace Zalrotro.Simulation.Skills
{
    /// <summary>
    /// Mana Swap — a unit-targeted skill: on completion trades SP between caster and target via
    /// <see cref="ISkillWorldServices.SwapSp"/>, passing <c>skill.SpCost</c>. Nothing happens when the target
    /// is dead or shielded from the caster (<see cref="TeamRules.ShieldsFromHostile"/>).
    /// </summary>
    internal sealed class ManaSwapModule : SkillModuleBase
    {
        public const string DefaultKind = "manaSwap";
        public override string Kind => DefaultKind;
        public override bool Supports(SkillTargetingType targetingType) => targetingType == SkillTargetingType.Unit;

        public override void OnCastCompleted(Entity caster, SkillDefinition skill, Entity target, double elapsedSeconds, ISkillWorldServices services)
        {
            // A dead or shielded target causes no SP exchange at all, and the caster's state stays
            // as it was.
            if (target.IsDead || TeamRules.ShieldsFromHostile(caster, target, elapsedSeconds))
            {
                return;
            }

            // skill.SpCost is passed through as an argument. How SwapSp uses it is decided inside
            // the service.
            services.SwapSp(caster, target, skill.SpCost);
        }
    }
}
