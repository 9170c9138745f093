using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation.Skills
{
    /// <summary>
    /// Mudsnare — a ground effect (<see cref="SkillTargetingType.Ground"/>) that works only through presence
    /// ticks (<see cref="OnGroundEffectPresenceTick"/>): every character inside the area gets three area slow
    /// sources (<c>slowMove</c>, <c>slowCast</c>, <c>slowAttack</c>), and characters not shielded from the
    /// owner's team also lose their speed buffs; leaving the area clears the three sources again. It is never
    /// targeted by ground-effect hits (<see cref="CanGroundEffectTarget"/> returns <c>false</c>).
    /// </summary>
    internal sealed class MudsnareModule : SkillModuleBase
    {
        public const string DefaultKind = "mudsnare";
        public override string Kind => DefaultKind;
        public override bool Supports(SkillTargetingType targetingType) => targetingType == SkillTargetingType.Ground;

        /// <summary>
        /// This returns false so that the ground-hit path never fires, since that path would throw
        /// NotSupportedException from the base class.
        /// </summary>
        public override bool CanGroundEffectTarget(
            GroundEffect effect,
            SkillDefinition skill,
            Entity target,
            double elapsedSeconds,
            ISkillWorldServices services)
        {
            // The slows come from presence ticks, not from ground-effect hits.
            return false;
        }

        public override void OnGroundEffectPresenceTick(
            GroundEffect effect,
            SkillDefinition skill,
            Entity target,
            bool isInside,
            double elapsedSeconds,
            ISkillWorldServices services)
        {
            // Leaving the area clears all three sources keyed by skill and effect id. Sources from
            // other effects on the same target are left in place.
            if (!isInside)
            {
                // The source names must match the ones used in SetAreaSlowSource below, or the
                // slow would outlive the area.
                services.ClearAreaSlowSource(target, "slowMove", skill.Id, effect.Id, elapsedSeconds);
                services.ClearAreaSlowSource(target, "slowCast", skill.Id, effect.Id, elapsedSeconds);
                services.ClearAreaSlowSource(target, "slowAttack", skill.Id, effect.Id, elapsedSeconds);
                return;
            }

            // Targets not shielded from the owner's team lose their speed buffs.
            if (!TeamRules.ShieldsFromHostile(effect.OwnerTeam, target, elapsedSeconds))
            {
                // Speed buffs are stripped again on every tick while inside. A buff gained inside
                // the area is removed at the next tick.
                services.StripSpeedBuffs(target, elapsedSeconds);
            }

            // All three slows are set for every target inside, shielded or not. Only the buff
            // stripping depends on the shield.
            services.SetAreaSlowSource(target, "slowMove", skill.Id, effect.Id, skill.SlowMovePercent, elapsedSeconds, effect.OwnerId);
            services.SetAreaSlowSource(target, "slowCast", skill.Id, effect.Id, skill.SlowCastTimePercent, elapsedSeconds, effect.OwnerId);
            services.SetAreaSlowSource(target, "slowAttack", skill.Id, effect.Id, skill.SlowAttackIntervalPercent, elapsedSeconds, effect.OwnerId);
        }
    }
}
