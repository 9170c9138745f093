using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Turns a clicked Cell, together with optional sprite-pick data, into a simulation command.
    /// </summary>
    public static class ClickCommandResolver
    {
        /// <summary>
        /// True only when both entities exist and the other is a character on the acting entity's
        /// team. The acting entity itself also qualifies.
        /// </summary>
        private static bool IsAllyPlayer(WorldState state, EntityId actingEntity, EntityId id)
        {
            return state.TryGetEntity(actingEntity, out EntitySnapshot acting)
                   && state.TryGetEntity(id, out EntitySnapshot other)
                   && other.Kind == EntityKind.Player
                   && other.Team == acting.Team;
        }

        /// <summary>
        /// An enemy or barrier on the clicked Cell takes priority and becomes an attack. Anything
        /// else goes to path arbitration, which may return a move or null.
        /// </summary>
        public static ICommand Resolve(WorldState state, EntityId actingEntity, Cell clickedCell, UnitPickInput? pick = null)
        {
            if (FindAttackableOccupant(state, actingEntity, clickedCell) is EntityId targetId)
            {
                return new AttackCommand(actingEntity, targetId);
            }
            return PathArbitration.Resolve(state, actingEntity, clickedCell, pick);
        }

        /// <summary>Returns a cast command for an armed skill aimed at whatever valid unit the click
        /// picks, or null if nothing valid is there.</summary>
        public static ICommand? ResolveSkillCast(WorldState state, EntityId actingEntity, string skillId, Cell clickedCell, bool allowSelf = false, UnitPickInput? pick = null)
        {
            // With no target rule here, candidates are filtered only by eligibility.
            if (FindSkillTargetableOccupant(state, actingEntity, clickedCell, allowSelf, pick, null) is EntityId targetId)
                return new CastSkillCommand(actingEntity, skillId, targetId);
            return null;
        }

        /// <summary>Returns a cast command for an armed skill, or null if nothing valid is there.
        /// A click on the caster itself counts when the skill's target rule has a self option, and the
        /// skill's target rule filters the sprite-picked candidates.</summary>
        public static ICommand? ResolveSkillCast(WorldState state, EntityId actingEntity, string skillId, Cell clickedCell, IReadOnlyDictionary<string, SkillDefinition> skills, UnitPickInput? pick = null)
        {
            SkillDefinition? skill = null;
            // The skill is looked up once and its rule both grants the self-click and filters
            // candidates. An unknown skill gives no self-cast and no rule filter.
            bool allowSelf = skills is not null && skills.TryGetValue(skillId, out skill) && SelfClickResolvesToSelfCast(skill.TargetRule);
            return FindSkillTargetableOccupant(state, actingEntity, clickedCell, allowSelf, pick, skill?.TargetRule) is EntityId targetId
                ? new CastSkillCommand(actingEntity, skillId, targetId)
                : null;
        }

        public static EntityId? ResolveArmedSpriteTarget(WorldState state, EntityId actingEntity, SkillTargetRule? rule, UnitPickInput? pick)
        {
            bool allowSelf = rule.HasValue && SelfClickResolvesToSelfCast(rule.Value);
            // The cursor Cell is passed only when the pick actually hit ground. Otherwise hasCell
            // is false and the default Cell is ignored.
            return FindBySprite(state, actingEntity, pick, pick?.CursorCell ?? default, true, allowSelf, rule, useRing: true, hasCell: pick is not null && pick.CursorCell.HasValue);
        }

        /// <summary>
        /// Same-team units are eligible when allowSameTeam is true, and the caster only when
        /// allowSelf is true. useRing selects the aim-ring resolution over a plain screen-point
        /// pick.
        /// </summary>
        private static EntityId? FindBySprite(WorldState state, EntityId actingEntity, UnitPickInput? pick, Cell cell, bool allowSameTeam, bool allowSelf, SkillTargetRule? rule, bool useRing = false, bool hasCell = true)
        {
            if (pick?.Candidates is null || !state.TryGetEntity(actingEntity, out EntitySnapshot acting)) return null;
            System.Func<EntityId, bool> eligible = id => state.TryGetEntity(id, out EntitySnapshot snapshot)
                                                        && IsEligible(snapshot, acting, allowSameTeam, allowSelf)
                                                        && (!rule.HasValue || UnitPicker.IsValidTarget(rule.Value, acting, snapshot));
            Cell? clickedCell = hasCell ? cell : (Cell?)null;
            if (!useRing) return UnitPicker.Pick(pick.Candidates, pick.ScreenPoint, clickedCell, eligible);
            return UnitPicker.ResolveAimTarget(pick, clickedCell, eligible, actingEntity);
        }

        private static bool IsEligible(EntitySnapshot snapshot, EntitySnapshot acting, bool allowSameTeam, bool allowSelf)
        {
            // The caster skips the pickability check and counts only when a self-target is allowed
            // and it is alive.
            if (snapshot.Id.Equals(acting.Id)) return allowSelf && !acting.IsDead;
            if (!UnitPicker.IsPickable(acting, snapshot)) return false;
            // Barriers are eligible whatever their team or state.
            if (snapshot.Kind == EntityKind.EnemyDummy) return true;
            return snapshot.Kind == EntityKind.Player && !snapshot.IsDead && (allowSameTeam || snapshot.Team != acting.Team);
        }

        /// <summary>The first barrier or living enemy character standing on <paramref name="clickedCell"/>,
        /// or null if the Cell holds neither.</summary>
        private static EntityId? FindAttackableOccupant(WorldState state, EntityId actingEntity, Cell clickedCell)
            => FindOccupant(state, actingEntity, clickedCell, allowSameTeam: false);

        /// <summary>The aim-ring sprite pick filtered by the skill's rule first, then the unit on the
        /// clicked Cell, then a plain sprite pick without the rule.</summary>
        private static EntityId? FindSkillTargetableOccupant(WorldState state, EntityId actingEntity, Cell clickedCell, bool allowSelf, UnitPickInput? pick, SkillTargetRule? rule)
        {
            // The order matters. A ring pick that passes the rule wins first, then the unit
            // standing on the Cell. Last comes a sprite pick that ignores the rule, so the cast
            // can still be rejected downstream rather than here.
            return FindBySprite(state, actingEntity, pick, clickedCell, allowSameTeam: true, allowSelf: allowSelf, rule: rule, useRing: true)
                   ?? FindOccupant(state, actingEntity, clickedCell, allowSameTeam: true, allowSelf: allowSelf)
                   ?? FindBySprite(state, actingEntity, pick, clickedCell, allowSameTeam: true, allowSelf: allowSelf, rule: null);
        }

        /// <summary>True for the target rules that include a self-target option, so a click on the
        /// caster's own tile casts on the caster.</summary>
        public static bool SelfClickResolvesToSelfCast(SkillTargetRule rule)
            => rule == SkillTargetRule.AllyOrSelf || rule == SkillTargetRule.AnyUnit;

        /// <summary>The command for casting an armed skill from a unit frame: on the ally itself, or on
        /// its Cell for a ground-targeted skill. Null if the ally is missing or dead.</summary>
        public static ICommand? ResolveFrameCast(EntityId local, string? skillId, bool isGround, EntityId ally, EntitySnapshot? allySnapshot)
        {
            // A missing snapshot or a dead ally yields no command.
            if (allySnapshot is not { IsDead: false }) return null;
            return isGround
                ? (ICommand)new CastSkillAtCellCommand(local, skillId, allySnapshot.Value.CurrentCell)
                : new CastSkillCommand(local, skillId, ally);
        }

        /// <summary>
        /// Scans in entity order and returns the first match on the Cell. A barrier counts even
        /// when a character shares the Cell.
        /// </summary>
        private static EntityId? FindOccupant(WorldState state, EntityId actingEntity, Cell clickedCell, bool allowSameTeam, bool allowSelf = false)
        {
            if (!state.TryGetEntity(actingEntity, out EntitySnapshot acting)) return null;
            // An allowed self-target on the caster's own tile resolves to the caster.
            if (allowSelf && acting.CurrentCell == clickedCell && !acting.IsDead) return actingEntity;
            foreach (EntitySnapshot snapshot in state.Entities)
            {
                if (snapshot.CurrentCell != clickedCell) continue;
                if (snapshot.Kind == EntityKind.EnemyDummy) return snapshot.Id;
                if (snapshot.Kind == EntityKind.Player && !snapshot.Id.Equals(actingEntity) && !snapshot.IsDead && (allowSameTeam || snapshot.Team != acting.Team)) return snapshot.Id;
            }
            return null;
        }
    }
}
