using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation.Skills
{
    /// <summary>
    /// A ground effect that blocks melee. It cannot be placed on a cell where a melee-blocking
    /// ground effect already stands, and no skill targets the barrier itself.
    /// </summary>
    internal sealed class BarrierModule : SkillModuleBase
    {
        public const string DefaultKind = "barrier";

        public override string Kind => DefaultKind;

        public override bool Supports(SkillTargetingType targetingType)
        {
            return targetingType == SkillTargetingType.Ground;
        }

        public override SkillRejectReason? ValidateTargeting(
            Entity caster,
            SkillDefinition skill,
            Entity? target,
            Cell? targetCell,
            double elapsedSeconds,
            ISkillWorldServices services)
        {
            // Only cells with a melee-blocking effect are refused; a ground cast with no cell
            // passes.
            if (targetCell.HasValue && services.HasMeleeBlockingGroundEffectAt(targetCell.Value))
            {
                return SkillRejectReason.OverlapsBarrier;
            }
            return null;
        }

        public override bool CanGroundEffectTarget(
            GroundEffect effect,
            SkillDefinition skill,
            Entity? target,
            double elapsedSeconds,
            ISkillWorldServices services)
        {
            // Always false, so no skill can take a barrier as its target.
            return false;
        }
    }
}
