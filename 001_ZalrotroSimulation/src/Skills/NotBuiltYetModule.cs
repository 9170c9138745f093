using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation.Skills
{
    /// <summary>
    /// Placeholder module for skills whose behaviour isn't built yet: every targeting attempt is rejected
    /// with <see cref="SkillRejectReason.NotBuiltYet"/>. It keeps the base <see cref="SkillModuleBase.Supports"/>,
    /// which accepts any targeting type, so
    /// <see cref="SkillModuleResolver.ValidateSkillModuleTargetingTypes"/> never rejects such an entry.
    /// </summary>
    internal sealed class NotBuiltYetModule : SkillModuleBase
    {
        private readonly string _kind;

        /// <summary>
        /// The kind is supplied by the caller, which lets one class stand in for many registry
        /// keys.
        /// </summary>
        public NotBuiltYetModule(string kind)
        {
            _kind = kind;
        }

        public override string Kind => _kind;

        /// <summary>
        /// The target is rejected before any cast starts, so none of the throwing cast-completion
        /// defaults can be reached.
        /// </summary>
        public override SkillRejectReason? ValidateTargeting(
            Entity caster,
            SkillDefinition skill,
            Entity? target,
            Cell? targetCell,
            double elapsedSeconds,
            ISkillWorldServices services)
            => SkillRejectReason.NotBuiltYet;
    }
}
