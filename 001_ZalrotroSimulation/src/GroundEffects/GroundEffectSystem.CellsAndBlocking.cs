using System;
using System.Collections.Generic;
using System.Linq;
using Zalrotro.Simulation.Combat;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation.GroundEffects
{
    internal sealed partial class GroundEffectSystem
    {
        // Knocks a target away from the ground-effect centre along one of eight
        // directions (see SpiralKnockbackDirection), by the effect's configured
        // distance. Rooted targets and unwalkable destinations are left in place.
        internal void ApplyGroundEffectKnockback(Entity entity, GroundEffect effect, double elapsedSeconds)
        {
            // Zero or negative distance disables knockback.
            if (effect.KnockbackDistanceCells <= 0) return;
            if (entity.Statuses.IsActive("rooted", elapsedSeconds)) return;

            var (stepX, stepY) = SpiralKnockbackDirection(entity.CurrentCell, effect.CenterCell);

            var destination = new Cell(
                entity.CurrentCell.X + stepX * effect.KnockbackDistanceCells,
                entity.CurrentCell.Y + stepY * effect.KnockbackDistanceCells);
            // Only the destination cell is checked; cells passed over on the way are not tested.
            if (!_arena.IsWalkable(destination)) return;

            var from = entity.CurrentCell;
            _movement.SetCurrentCell(entity, destination);
            entity.ClearPath();
            _pendingEvents.Add(new EntityMovedEvent(entity.Id, from, destination));
        }

        // Eight directions, clockwise starting from North.
        private static readonly (int dx, int dy)[] EightDirectionSteps = new[]
        {
            (0, 1), (1, 1), (1, 0), (1, -1), (0, -1), (-1, -1), (-1, 0), (-1, 1),
        };

        // Nearest eight-way direction to the centre-to-target angle turned 45 degrees
        // clockwise: directions are spaced 45 degrees apart with North (angle 0) first.
        private static (int dx, int dy) SpiralKnockbackDirection(Cell targetCell, Cell centerCell)
        {
            var dx = targetCell.X - centerCell.X;
            var dy = targetCell.Y - centerCell.Y;
            // A target standing on the centre cell is pushed diagonally, to (+1,+1).
            if (dx == 0 && dy == 0) return (1, 1);

            // Atan2(dx, dy) with the arguments swapped gives 0 for +Y and 90 for +X.
            var angleDegrees = Math.Atan2(dx, dy) * (180 / Math.PI); // 0 = North, clockwise
            // Rotates the angle 45 degrees clockwise and wraps it into [0, 360). For example, a
            // target due north (0 degrees) becomes 45, index 1, step (1,1).
            angleDegrees = ((angleDegrees + 45) % 360 + 360) % 360;
            // The final % 8 maps a rounded 360 back to index 0.
            var index = (int)Math.Round(angleDegrees / 45) % 8;
            return EightDirectionSteps[index];
        }

        // True when the cell lies inside at least one *active* null-ground effect's
        // footprint.
        internal bool IsInsideNullGround(Cell cell)
        {
            foreach (var effect in _groundEffects)
            {
                if (!_skills.TryGetValue(effect.SkillId, out var effectSkill)) continue;
                if (!effectSkill.CreatesNullGroundArea) continue;
                // Null ground only counts for cells still active in its footprint; erased cells do
                // not count.
                if (effect.IsCellActive(cell)) return true;
            }
            return false;
        }

        // Erase a cell from the effect footprint. Raises a seed fizzle if the erased cell
        // was active (tile-seed ground effects only), then notifies the skill module.
        // Returns true if the cell was in the footprint and was erased.
        internal bool EraseGroundEffectCell(GroundEffect effect, Cell cell, double elapsedSeconds)
        {
            var wasActive = effect.IsCellActive(cell);
            var erased = effect.EraseCell(cell);
            if (erased && wasActive)
            {
                RaiseSeedFizzle(effect, wasActive: true);
            }
            if (erased && _skills.TryGetValue(effect.SkillId, out var cellSkill))
            {
                _modules.ResolveModule(cellSkill).OnGroundEffectCellErased(
                    effect, cellSkill, cell, elapsedSeconds, _ctx.Services);
            }
            return erased;
        }

        // Raises a fizzle event for a tile seed. Without wasActive, the seed's centre
        // cell must still be active.
        private void RaiseSeedFizzle(GroundEffect effect, bool wasActive = false)
        {
            if (effect.SeedIndex == null) return;
            // Only a seed whose centre cell is still active gets a fizzle event.
            if (!wasActive && !effect.IsCellActive(effect.CenterCell)) return;
            _pendingEvents.Add(new CinderSeedFizzleEvent(
                effect.Id, effect.OwnerId, effect.OwnerTeam,
                effect.SeedIndex.Value, effect.CenterCell));
        }

        // Returns all active ground effects except the one specified.
        internal IReadOnlyList<GroundEffect> QueryAllActiveGroundEffects(GroundEffect exclude)
        {
            // Despite the name, no activity filter is applied; every registered effect except the
            // excluded one is returned.
            var result = new List<GroundEffect>(_groundEffects.Count);
            foreach (var effect in _groundEffects)
            {
                if (effect == exclude) continue;
                result.Add(effect);
            }
            return result;
        }

        // Returns true if any active ground effect that blocks melee or ranged physical
        // attacks covers the given cell.
        internal bool HasMeleeBlockingGroundEffectAt(Cell cell)
        {
            foreach (var effect in _groundEffects)
            {
                if (!_skills.TryGetValue(effect.SkillId, out var skill)) continue;
                bool blocks = skill.BlocksMeleePhysicalAttacksOnItsCell
                    || skill.BlocksRangedPhysicalAttacksFromCells > 0;
                if (!blocks) continue;
                if (effect.IsCellActive(cell)) return true;
            }
            return false;
        }

        // Increments the blocked-hit counter for a ground effect and returns the new count.
        private int RegisterGroundEffectBlockedHit(GroundEffect effect)
        {
            if (!_skills.TryGetValue(effect.SkillId, out var skill)) return 0;
            // A limit of 0 or less means unlimited, so the count stays untracked and the event
            // reports 0.
            if (skill.BlockedHitsLimit <= 0) return 0; // unlimited: no cap to track
            int count = _groundEffectBlockedHitCounts.TryGetValue(effect.Id, out var existing) ? existing : 0;
            count++;
            _groundEffectBlockedHitCounts[effect.Id] = count;
            return count;
        }

        // Builds the per-effect metadata snapshot entry. Returns 0 when no hits have
        // been absorbed or the group has no such entry.
        private int BuildGroundEffectBlockedHitCount(int groundEffectId)
        {
            return _groundEffectBlockedHitCounts.TryGetValue(groundEffectId, out var count) ? count : 0;
        }

        // Removes a ground effect whose blocked-hit limit has been reached and raises an
        // expiration event, as the timed expiry in Advance does.
        internal void ExpireGroundEffectFromBlockedHitLimit(GroundEffect effect, double elapsedSeconds)
        {
            var index = _groundEffects.IndexOf(effect);
            // Does nothing for an effect that is no longer registered.
            if (index < 0) return;
            _groundEffects.RemoveAt(index);
            _pendingEvents.Add(new GroundEffectExpiredEvent(effect.Id, effect.SkillId, effect.CenterCell, effect.OwnerId, effect.OwnerTeam, effect.Visibility));
            _groundEffectHitCounts.Remove(effect.Id);
            _groundEffectBlockedHitCounts.Remove(effect.Id);

            // Report every entity as outside the cleared footprint; Advance's expiry
            // path has an equivalent inline loop.
            if (_skills.TryGetValue(effect.SkillId, out var blockedSkill))
            {
                var mod = _modules.ResolveModule(blockedSkill);
                foreach (var inside in _entities.Values)
                {
                    mod.OnGroundEffectPresenceTick(effect, blockedSkill, inside, false, elapsedSeconds, _ctx.Services);
                }
            }
        }

        // --- meteor shadow scheduling and advance ---
        internal void ScheduleMeteor(GroundEffect effect, Cell cell, int splashRadiusCells, double shadowAtSeconds, double impactAtSeconds)
        {
            _pendingMeteors.Add(new PendingMeteor(
                effect.Id, effect.OwnerId, effect.OwnerTeam, effect.SkillId, effect.VariantId,
                cell, splashRadiusCells, shadowAtSeconds, impactAtSeconds, effect.IsOvercharged));
        }
        // Clears every active ground effect and every pending delayed effect.
        // Does not reset the id counters, because ids stay unique across a match.
        internal void ClearAllGroundEffects()
        {
            for (int i = _groundEffects.Count - 1; i >= 0; i--)
            {
                var effect = _groundEffects[i];
                _pendingEvents.Add(new GroundEffectExpiredEvent(
                    effect.Id, effect.SkillId, effect.CenterCell, effect.OwnerId, effect.OwnerTeam, effect.Visibility));
            }
            // Pending meteors, strikes and vents are dropped without expiry or impact events.
            _groundEffects.Clear();
            _groundEffectNextEligibleTickAtSeconds.Clear();
            _groundEffectHitCounts.Clear();
            _groundEffectBlockedHitCounts.Clear();
            _pendingMeteors.Clear();
            _pendingCinderStrikes.Clear();
            _pendingSteamVents.Clear();
        }

        // Checks whether any active ground effect covering the target's cell blocks a
        // physical hit.
        // Melee blocking: the effective distance lies between MeleeBlockMinDistanceCells
        // and MeleeBlockMaxDistanceCells and the ground effect blocks melee on its cell.
        // Ranged blocking: the effective distance is at least the skill's ranged-block
        // distance.
        // Returns true when the hit should be blocked; also raises blocked events and
        // increments the per-effect blocked-hit counter.
        internal bool TryBlockMeleeHit(in DamageHit hit)
        {
            if (!hit.IsPhysical) return false;
            foreach (var effect in _groundEffects)
            {
                if (!_skills.TryGetValue(effect.SkillId, out var skill)) continue;
                bool blocksMelee = skill.BlocksMeleePhysicalAttacksOnItsCell;
                bool blocksRanged = skill.BlocksRangedPhysicalAttacksFromCells > 0;
                if (!blocksMelee && !blocksRanged) continue;
                if (!effect.IsCellActive(hit.Target.CurrentCell)) continue;

                // A single effect that blocks both melee and ranged blocks the hit if either
                // distance test passes.
                int effective = hit.EffectiveDistance();
                bool meleeBlocked = blocksMelee
                    && effective >= MeleeBlockMinDistanceCells
                    && effective <= MeleeBlockMaxDistanceCells;
                bool rangedBlocked = blocksRanged
                    && effective >= skill.BlocksRangedPhysicalAttacksFromCells;
                if (meleeBlocked || rangedBlocked)
                {
                    int count = RegisterGroundEffectBlockedHit(effect);
                    _pendingEvents.Add(new GroundEffectBlockedHitEvent(
                        hit.Attacker.Id, hit.Target.Id, effect.Id, effect.SkillId, effect.OwnerTeam,
                        hit.Target.CurrentCell, count, skill.BlockedHitsLimit));
                    if (skill.BlockedHitsLimit > 0 && count >= skill.BlockedHitsLimit)
                    {
                        ExpireGroundEffectFromBlockedHitLimit(effect, hit.ElapsedSeconds);
                    }
                    // Returns at the first blocking effect, so only that effect is charged with
                    // the blocked hit.
                    return true;
                }
            }
            return false;
        }
    }
}
