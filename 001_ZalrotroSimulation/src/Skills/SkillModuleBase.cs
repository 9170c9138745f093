using System;
using System.Collections.Generic;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using Zalrotro.Simulation.Systems;

namespace Zalrotro.Simulation.Skills
{
    /// <summary>
    /// Default virtuals for skill modules: a module overrides exactly the entry points it needs. By default
    /// every targeting type is supported, targeting is never rejected, ground effects may target anyone, and
    /// the hook-style entry points do nothing; a cast-completion, ground-effect-hit or meteor-impact entry
    /// point a module doesn't implement throws <see cref="NotSupportedException"/>.
    /// </summary>
    internal abstract class SkillModuleBase : ISkillModule
    {
        public abstract string Kind { get; }

        /// <summary>
        /// Any targeting type is accepted by default, so the construction-time check never rejects
        /// a module that keeps this.
        /// </summary>
        public virtual bool Supports(SkillTargetingType targetingType) => true;

        public virtual SkillRejectReason? ValidateTargeting(
            Entity caster,
            SkillDefinition skill,
            Entity? target,
            Cell? targetCell,
            double elapsedSeconds,
            ISkillWorldServices services)
            => null;

        /// <summary>
        /// These throw instead of doing nothing, so that a skill routed to a module without an
        /// effect fails loudly rather than silently doing nothing.
        /// </summary>
        public virtual void OnCastCompleted(Entity caster, SkillDefinition skill, Entity target, double elapsedSeconds, ISkillWorldServices services)
            => throw new NotSupportedException(
                $"Skill module \"{Kind}\" (skill \"{skill.Id}\") doesn't implement a unit-targeted cast-completion effect.");

        public virtual void OnSelfCastCompleted(Entity caster, SkillDefinition skill, double elapsedSeconds, ISkillWorldServices services)
            => throw new NotSupportedException(
                $"Skill module \"{Kind}\" (skill \"{skill.Id}\") doesn't implement a self-targeted cast-completion effect.");

        /// <summary>
        /// Hostility is not checked by default. A module that must spare allies has to override
        /// this.
        /// </summary>
        public virtual bool CanGroundEffectTarget(GroundEffect effect, SkillDefinition skill, Entity target, double elapsedSeconds, ISkillWorldServices services)
            => true; // default for every ground-targeted skill: no hostility gating

        public virtual void OnGroundEffectHit(
            GroundEffect effect,
            SkillDefinition skill,
            Entity owner,
            Entity target,
            double elapsedSeconds,
            ISkillWorldServices services)
            => throw new NotSupportedException(
                $"Skill module \"{Kind}\" (skill \"{skill.Id}\") doesn't implement ground-effect ticking.");

        public virtual void OnGroundEffectSpawned(GroundEffect effect, SkillDefinition skill, Entity caster, double elapsedSeconds, ISkillWorldServices services)
        {
            // default: nothing
        }

        public virtual void OnMeteorImpact(PendingMeteor meteor, SkillDefinition skill, Entity owner, double elapsedSeconds, ISkillWorldServices services)
            => throw new NotSupportedException(
                $"Skill module \"{Kind}\" (skill \"{skill.Id}\") doesn't implement meteor impacts.");

        public virtual void OnGroundEffectPresenceTick(GroundEffect effect, SkillDefinition skill, Entity target, bool isInside, double elapsedSeconds, ISkillWorldServices services)
        {
            // default: nothing
        }

        public virtual void OnPositionCastCompleted(Entity caster, SkillDefinition skill, Cell targetCell, double elapsedSeconds, ISkillWorldServices services)
            => throw new NotSupportedException(
                $"Skill module \"{Kind}\" (skill \"{skill.Id}\") doesn't implement a position-skill cast-completion effect.");

        public virtual void OnUnitCastStarted(Entity caster, SkillDefinition skill, Entity target, double elapsedSeconds, ISkillWorldServices services)
        {
            // default: nothing
        }

        public virtual void OnGroundEffectErupt(GroundEffect effect, SkillDefinition skill, Entity owner, double elapsedSeconds, ISkillWorldServices services)
        {
            // default: nothing
        }

        public virtual void OnGroundEffectCellErased(GroundEffect effect, SkillDefinition skill, Cell cell, double elapsedSeconds, ISkillWorldServices services)
        {
            // default: nothing
        }
    }

    /// <summary>
    /// Module resolution by skill kind plus the shared pre-cast gates (held item, awakening, spirits, target
    /// rule) and the construction-time targeting-type check.
    /// </summary>
    internal sealed class SkillModuleResolver
    {
        private readonly WorldContext _ctx;

        private IReadOnlyDictionary<string, ISkillModule> _skillModulesByKind => _ctx.SkillModulesByKind;

        internal SkillModuleResolver(WorldContext ctx)
        {
            _ctx = ctx;
        }

        internal ISkillModule ResolveModule(SkillDefinition skill)
        {
            // An explicit Kind takes precedence. DefaultKindFor can throw
            // InvalidOperationException when the targeting type has no default, and that exception
            // is not caught here.
            string kind = skill.Kind ?? SkillModules.DefaultKindFor(skill.TargetingType);
            if (_skillModulesByKind.TryGetValue(kind, out ISkillModule? module))
            {
                return module;
            }

            // A missing registration is a hard failure at cast time. The construction-time check
            // skips unregistered kinds, so this is where they surface.
            throw new InvalidOperationException($"World: no skill module registered for kind \"{kind}\" (skill \"{skill.Id}\").");
        }

        /// <summary>
        /// The held-item gate: when <c>AllowedHeldItemIds</c> is set, the caster's current held item must be
        /// one of them, otherwise the cast is rejected with <see cref="SkillRejectReason.WrongHeldItem"/>.
        /// </summary>
        internal static SkillRejectReason? CheckHeldItem(Entity caster, SkillDefinition skill)
        {
            // A null list means no item gate at all. An empty list matches nothing, so every cast
            // is rejected.
            IReadOnlyList<string>? allowed = skill.AllowedHeldItemIds;
            if (allowed is null)
            {
                return null; // ungated
            }
            for (int i = 0; i < allowed.Count; i++)
            {
                // This is ordinal string equality. A null held item matches only a null entry in
                // the list.
                if (allowed[i] == caster.CurrentHeldItemId)
                {
                    return null;
                }
            }
            return SkillRejectReason.WrongHeldItem;
        }

        internal static SkillRejectReason? CheckSpiritsFull(Entity caster, SkillDefinition skill)
        {
            // The check applies only to skills that grant spirits, through SpiritsGained or
            // SpiritsFillTo, and that have a positive cap.
            if (skill.MaxSpirits <= 0 || (skill.SpiritsGained <= 0 && skill.SpiritsFillTo <= 0))
            {
                return null;
            }
            // The spirit count is the number of expiry timestamps, one per spirit.
            return caster.SpiritExpiresAtSeconds.Count >= skill.MaxSpirits ? SkillRejectReason.SpiritsFull : (SkillRejectReason?)null;
        }

        internal static SkillRejectReason? CheckSpiritCost(Entity caster, SkillDefinition skill, double elapsedSeconds)
        {
            if (skill.SpiritCost <= 0)
            {
                return null;
            }
            // The cost is waived during awakening only when the skill opts in through
            // SpiritFreeWhileAwakened.
            if (skill.SpiritFreeWhileAwakened && caster.Statuses.IsActive("awakening", elapsedSeconds))
            {
                return null;
            }
            // The count must reach the cost. For example, 3 spirits meet a cost of 3, while 2
            // spirits are rejected with NotEnoughSpirits.
            return caster.SpiritExpiresAtSeconds.Count >= skill.SpiritCost ? (SkillRejectReason?)null : SkillRejectReason.NotEnoughSpirits;
        }

        internal static SkillRejectReason? CheckSpiritGate(Entity caster, SkillDefinition skill, double elapsedSeconds)
        {
            // Order: awakening requirement first, then a full spirit count, then the spirit cost.
            if (CheckAwakened(caster, skill, elapsedSeconds) is { } awakened)
            {
                return awakened;
            }
            if (CheckSpiritsFull(caster, skill) is { } full)
            {
                return full;
            }
            return CheckSpiritCost(caster, skill, elapsedSeconds);
        }

        internal static SkillRejectReason? CheckAwakened(Entity caster, SkillDefinition skill, double elapsedSeconds)
        {
            return skill.RequiresAwakened && !caster.Statuses.IsActive("awakening", elapsedSeconds) ? SkillRejectReason.NotAwakened : (SkillRejectReason?)null;
        }

        internal static SkillRejectReason? CheckTargetRule(Entity caster, SkillDefinition skill, Entity target)
        {
            // Self is decided by Id, so a self target is never also counted as an ally or an
            // enemy.
            bool isSelf = caster.Id == target.Id;
            bool sameTeam = !isSelf && TeamRules.IsAlly(target, caster);
            bool enemy = !isSelf && !sameTeam;

            switch (skill.TargetRule)
            {
                // For Enemy and AnyNotSelf targeting, self gives InvalidTarget, while AllyNotSelf
                // gives TargetIsSelf. Other rules let self through to the later checks.
                case SkillTargetRule.Enemy:
                    if (isSelf)
                    {
                        return SkillRejectReason.InvalidTarget;
                    }
                    break;
                case SkillTargetRule.AnyNotSelf:
                    if (isSelf)
                    {
                        return SkillRejectReason.InvalidTarget;
                    }
                    break;
                case SkillTargetRule.AllyNotSelf:
                    if (isSelf)
                    {
                        return SkillRejectReason.TargetIsSelf;
                    }
                    break;
            }

            // A dead target other than the caster is an unknown target.
            if (!isSelf && target.IsDead)
            {
                return SkillRejectReason.UnknownTarget;
            }

            // Team failures next: allies are SameTeam under Enemy targeting,
            // enemies are TargetIsEnemy under ally targeting.
            switch (skill.TargetRule)
            {
                case SkillTargetRule.Enemy:
                    if (sameTeam)
                    {
                        return SkillRejectReason.SameTeam;
                    }
                    break;
                case SkillTargetRule.AllyNotSelf:
                // AllyOrSelf rejects only enemies. Allies and self pass, and a dead non-self target
                // was already caught above.
                case SkillTargetRule.AllyOrSelf:
                    if (enemy)
                    {
                        return SkillRejectReason.TargetIsEnemy;
                    }
                    break;
            }

            // Rules not listed in either switch pass every living non-self target.
            return null;
        }

        /// <summary>
        /// Construction-time invariant (<see cref="ISkillModule.Supports"/>): a skill's resolved kind
        /// (explicit <c>Kind</c> or the targeting type's default) must map to a registered module that
        /// supports the skill's targeting type. Skills without an explicit or default kind, and kinds with no
        /// registered module, are skipped.
        /// </summary>
        internal static void ValidateSkillModuleTargetingTypes(
            IReadOnlyDictionary<string, SkillDefinition> skills,
            IReadOnlyDictionary<string, ISkillModule> skillModules)
        {
            foreach (SkillDefinition skill in skills.Values)
            {
                string kind;
                try
                {
                    // The same resolution is used as in ResolveModule, but a kind without a
                    // default is skipped here rather than failing.
                    kind = skill.Kind ?? SkillModules.DefaultKindFor(skill.TargetingType);
                }
                catch (InvalidOperationException)
                {
                    continue; // no default and no explicit kind
                }
                // Unregistered kinds pass silently and fail later in ResolveModule at cast time.
                if (skillModules.TryGetValue(kind, out ISkillModule? module) && !module.Supports(skill.TargetingType))
                {
                    // The exception is thrown on the first mismatch, so only one bad skill is
                    // reported per run.
                    throw new DesignDataException(
                        $"World.Create: skill \"{skill.Id}\" is {skill.TargetingType}-targeted, but its own kind \"{kind}\" resolves to a module that doesn't support that targeting type.");
                }
            }
        }
    }
}
