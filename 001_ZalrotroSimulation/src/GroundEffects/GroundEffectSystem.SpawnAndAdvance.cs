/*
 * Spawns ground effects and moves them through time. SpawnGroundEffect registers an effect and
 * trims its footprint. Advance erupts, fizzles, expires and ticks the live effects.
 * AdvanceMeteors, AdvanceSteamVents and AdvanceCinderStrikes resolve the delayed strikes queued by
 * ScheduleMeteor, LaunchSteamVent and LaunchCinderStrike. All of them share the class's effect
 * list, id counters, per-target eligibility map and hit-count maps, and they report outcomes by
 * appending to the world's pending-event list. Steam vents and cinder strikes are timed in ticks
 * and kept sorted by impact tick, while effects and meteors are timed in elapsed seconds compared
 * with a small epsilon.
 */
using System;
using System.Collections.Generic;
using Zalrotro.Simulation.Combat;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation.GroundEffects
{
    internal sealed partial class GroundEffectSystem
    {
        /// <summary>
        /// Reports whether any cinder work is still in flight: a queued strike, or a live effect
        /// that carries a seed index.
        /// </summary>
        internal bool HasCinderActivity()
        {
            if (_pendingCinderStrikes.Count > 0) return true;
            foreach (var effect in _groundEffects)
            {
                if (effect.SeedIndex != null) return true;
            }
            return false;
        }

        // Variant resolution: held item wins when defined; else first variant;
        // else null for a skill without variants.
        internal static string? ResolveSkillVariantId(Entity caster, SkillDefinition skill)
        {
            // A skill whose Variants map is null or empty yields null even when the caster holds
            // an item.
            if (skill.Variants == null || skill.Variants.Count == 0) return null;
            if (caster.CurrentHeldItemId != null && skill.Variants.ContainsKey(caster.CurrentHeldItemId))
                return caster.CurrentHeldItemId;
            // The fallback is whichever key the Variants dictionary enumerates first, so the
            // result depends on that dictionary's enumeration order.
            foreach (var key in skill.Variants.Keys) return key;
            return null;
        }

        internal GroundEffect SpawnGroundEffect(Entity caster, SkillDefinition skill, Cell centerCell,
            double elapsedSeconds, string? variantId = null, int? resolvedFootprintRadiusCells = null)
        {
            // Radius precedence is an explicit resolved radius, then the named variant's radius,
            // then the skill's own radius. An unknown variantId silently keeps the skill radius.
            int footprintRadiusCells = skill.FootprintRadiusCells;
            if (resolvedFootprintRadiusCells != null)
            {
                footprintRadiusCells = resolvedFootprintRadiusCells.Value;
            }
            else if (variantId != null && skill.Variants != null &&
                     skill.Variants.TryGetValue(variantId, out var variant))
            {
                footprintRadiusCells = variant.FootprintRadiusCells;
            }
            // Post-increment, so ids start at 1 and are never reused within this system.
            int effectId = _nextGroundEffectId++;
            // The first positive value wins among SeedLifeMs, EruptDelayMs and DurationMs. For
            // example, SeedLifeMs 0 and EruptDelayMs 800 cast at 10.0 s give an expiry of 10.8 s,
            // which is also when Advance's eruption pass fires.
            double lifeMs = skill.SeedLifeMs > 0 ? skill.SeedLifeMs
                          : skill.EruptDelayMs > 0 ? skill.EruptDelayMs
                          : skill.DurationMs;
            double expiresAtSeconds = elapsedSeconds + lifeMs / 1000.0;
            var effect = new GroundEffect(
                effectId, caster.Id, skill.Id, centerCell,
                footprintRadiusCells, skill.TickIntervalMs / 1000.0,
                skill.KnockbackDistanceCells, elapsedSeconds, expiresAtSeconds,
                variantId, caster.Team, skill.GroundEffectVisibility,
                skill.AreaShape, caster.CastIsOvercharged);
            // Seed-level timed-trap fields, for the delayed-eruption family
            // (FRZ/TMP/ENT). Harmless for skills that keep the magnitude fields.
            if (skill.EruptDelayMs > 0)
            {
                // These values are copied only when the skill has an eruption delay; other effects
                // keep whatever defaults GroundEffect gives them.
                effect.DeepRatioPct = skill.DeepRatioPct;
                effect.ShallowRatioPct = skill.ShallowRatioPct;
                effect.SlowMovePercent = skill.SlowMovePercent;
                effect.SlowMoveMs = skill.SlowMoveMs;
                effect.FreezeDurationBaseMs = skill.FreezeDurationBaseMs;
            }
            // The effect is listed before the erase pass. IsInsideNullGround then scans it too,
            // but skips it, because the pass only runs for skills that do not create null ground.
            _groundEffects.Add(effect);
            if (!skill.CreatesNullGroundArea)
            {
                var shapeCells = GroundEffectShapeMath.BuildCellSet(
                    effect.CenterCell, effect.FootprintRadiusCells, effect.Shape);
                foreach (var cell in shapeCells)
                {
                    // Footprint cells under existing null ground are removed. Eruption-delay
                    // skills additionally lose cells the arena marks blocked.
                    if (IsInsideNullGround(cell) ||
                        (skill.EruptDelayMs > 0 && _arena.IsBlocked(cell)))
                    {
                        // This calls EraseCell directly rather than EraseGroundEffectCell, so
                        // trimming at spawn raises no fizzle and notifies no skill module.
                        effect.EraseCell(cell);
                    }
                }
            }

            // The spawned event is raised after trimming, so it carries the final ErasedCells. Its
            // duration field equals lifeMs / 1000.
            _pendingEvents.Add(new GroundEffectSpawnedEvent(
                effectId, caster.Id, caster.Team, skill.Id, centerCell,
                footprintRadiusCells, expiresAtSeconds - elapsedSeconds,
                skill.GroundEffectVisibility, skill.AreaShape, effect.ErasedCells));
            return effect;
        }

        /// <summary>
        /// This is called with the current elapsed time. It runs an eruption pass first, then a
        /// single backward pass that removes dead-owner seeds and expired effects before ticking
        /// presence and hits for the rest.
        /// </summary>
        internal void Advance(double elapsedSeconds)
        {
            // Eruption runs first, so a ground effect whose seed expires this tick
            // erupts as a fulfilled seed rather than simply disappearing.
            for (int i = 0; i < _groundEffects.Count; i++)
            {
                var erupting = _groundEffects[i];
                // Epsilon makes an effect count as due when the elapsed time is within 1e-9 s of
                // its expiry. The same test in the second loop then removes it.
                if (elapsedSeconds + Epsilon < erupting.ExpiresAtSeconds) continue;
                if (!_skills.TryGetValue(erupting.SkillId, out var eruptSkill)) continue;
                if (eruptSkill.EruptDelayMs <= 0) continue;
                // An eruption is skipped when the owner entity is no longer in the world, even
                // though the effect will still expire below.
                if (!_entities.TryGetValue(erupting.OwnerId, out var eruptOwner)) continue;
                _modules.ResolveModule(eruptSkill).OnGroundEffectErupt(
                    erupting, eruptSkill, eruptOwner, elapsedSeconds, _ctx.Services);
            }

            // The loop runs backwards so that RemoveAt(i) does not shift entries that have not
            // been visited yet.
            for (int i = _groundEffects.Count - 1; i >= 0; i--)
            {
                var effect = _groundEffects[i];
                // Fizzle: a tile seed whose caster is dead is un-fulfilled and removed
                // before the generic presence-tick / expiry logic could treat it as alive.
                if (effect.SeedIndex != null &&
                    (!_entities.TryGetValue(effect.OwnerId, out var fizzleCaster) || fizzleCaster.IsDead))
                {
                    _groundEffects.RemoveAt(i);
                    // RaiseSeedFizzle emits only when the seed's centre cell is still active.
                    // Unlike the expiry path, this path leaves the hit-count maps and module
                    // presence notifications untouched.
                    RaiseSeedFizzle(effect);
                    _pendingEvents.Add(new GroundEffectExpiredEvent(
                        effect.Id, effect.SkillId, effect.CenterCell, effect.OwnerId,
                        effect.OwnerTeam, effect.Visibility));
                    continue;
                }
                if (elapsedSeconds + Epsilon >= effect.ExpiresAtSeconds)
                {
                    _groundEffects.RemoveAt(i);
                    RaiseSeedFizzle(effect);
                    _pendingEvents.Add(new GroundEffectExpiredEvent(
                        effect.Id, effect.SkillId, effect.CenterCell, effect.OwnerId,
                        effect.OwnerTeam, effect.Visibility));
                    _groundEffectHitCounts.Remove(effect.Id);
                    _groundEffectBlockedHitCounts.Remove(effect.Id);
                    if (_skills.TryGetValue(effect.SkillId, out var expireSkill))
                    {
                        var mod = _modules.ResolveModule(expireSkill);
                        // Every entity, including dead ones and the owner, receives a final
                        // presence tick with inside=false, so modules can clear per-effect state.
                        foreach (var inside in _entities.Values)
                        {
                            mod.OnGroundEffectPresenceTick(effect, expireSkill, inside, false, elapsedSeconds, _ctx.Services);
                        }
                    }
                    continue;
                }

                // Effects whose skill or owner cannot be found stay alive but do nothing this
                // tick.
                if (!_skills.TryGetValue(effect.SkillId, out var skill)) continue;

                var ownerId = effect.OwnerId;
                if (!_entities.TryGetValue(ownerId, out var owner))
                    continue;

                var module = _modules.ResolveModule(skill);

                // Presence is reported to every entity before any hits are applied. Dead entities
                // are always reported as outside.
                foreach (var candidate in _entities.Values)
                {
                    bool inside = !candidate.IsDead && effect.IsCellActive(candidate.CurrentCell);
                    module.OnGroundEffectPresenceTick(
                        effect, skill, candidate, inside, elapsedSeconds, _ctx.Services);
                }

                foreach (var target in _entities.Values)
                {
                    // Only living non-allies other than the owner, accepted by the module and
                    // standing on an active cell, can be hit.
                    if (target.Id == ownerId) continue;
                    if (TeamRules.IsAlly(target.Team, effect.OwnerTeam)) continue;
                    if (target.IsDead) continue;
                    if (!module.CanGroundEffectTarget(effect, skill, target, elapsedSeconds, _ctx.Services)) continue;

                    if (!effect.IsCellActive(target.CurrentCell)) continue;

                    // The cooldown key is (target, skill), not the effect id. Two overlapping
                    // effects of the same skill therefore share one hit cadence per target.
                    var hitKey = (target.Id, effect.SkillId);
                    var nextEligibleAtSeconds = _groundEffectNextEligibleTickAtSeconds.TryGetValue(hitKey, out var stored)
                        ? stored
                        : double.NegativeInfinity;
                    if (elapsedSeconds + Epsilon < nextEligibleAtSeconds) continue;

                    // For example, a hit at 4.0 s with a 0.5 s interval stores 4.5. A check at 4.2
                    // s is skipped, and one at 4.5 s hits again. The first hit uses negative
                    // infinity and is always eligible.
                    _groundEffectNextEligibleTickAtSeconds[hitKey] = elapsedSeconds + effect.TickIntervalSeconds;
                    module.OnGroundEffectHit(effect, skill, owner, target, elapsedSeconds, _ctx.Services);
                }
            }
        }

        internal void AdvanceMeteors(double elapsedSeconds)
        {
            // The loop runs backwards because entries are removed while iterating.
            for (int i = _pendingMeteors.Count - 1; i >= 0; i--)
            {
                var pending = _pendingMeteors[i];
                var source = FindGroundEffectById(pending.GroundEffectId);
                // A meteor is cancelled only if its source effect still exists and its target cell
                // has been erased. If the source has already expired, the meteor still falls.
                if (source != null && !source.IsCellActive(pending.Cell))
                {
                    _pendingMeteors.RemoveAt(i);
                    continue;
                }

                // ShadowSent guarantees a single shadow event, even though this check runs every
                // call until impact.
                if (!pending.ShadowSent && elapsedSeconds + Epsilon >= pending.ShadowAtSeconds)
                {
                    pending.ShadowSent = true;
                    _pendingEvents.Add(new MeteorShadowEvent(
                        pending.OwnerId, pending.OwnerTeam, pending.SkillId, pending.Cell));
                }
                if (elapsedSeconds + Epsilon < pending.ImpactAtSeconds) continue;

                // The meteor is dequeued before the lookups, so a missing skill or owner drops it
                // without an impact event.
                _pendingMeteors.RemoveAt(i);
                if (!_skills.TryGetValue(pending.SkillId, out var skill)) continue;
                if (!_entities.TryGetValue(pending.OwnerId, out var owner)) continue;

                _pendingEvents.Add(new MeteorImpactEvent(
                    pending.OwnerId, pending.OwnerTeam, pending.SkillId, pending.Cell));
                _modules.ResolveModule(skill).OnMeteorImpact(pending, skill, owner, elapsedSeconds, _ctx.Services);
            }
        }

        // --- IGN cinder strike scheduling and advance ---

        // Schedules a cinder-ray strike: consumes the given seeds NOW (no magic damage,
        // no status) and resolves the bundle strikeDelayTicks later. A registered
        // seed consumed here is removed silently so Advance() will not later report it
        // as a fizzle.
        internal void LaunchCinderStrike(Entity caster, SkillDefinition ignite, Cell crossing,
            IReadOnlyList<GroundEffect> seeds, int strikeDelayTicks, bool isOvercharged)
        {
            // Each ray is traced from a seed's centre to the crossing cell. Seeds must have a
            // SeedIndex, or the null-forgiving Value access throws.
            var rays = new CinderRay[seeds.Count];
            for (int i = 0; i < seeds.Count; i++)
            {
                var seed = seeds[i];
                rays[i] = new CinderRay(
                    seed.SeedIndex!.Value,
                    seed.Id,
                    _ctx.Arena.RayCells(seed.CenterCell, crossing).ToArray());

                // Remove returns false for a seed already gone from the list, and then no expired
                // event is raised for it.
                if (_groundEffects.Remove(seed))
                {
                    _pendingEvents.Add(new GroundEffectExpiredEvent(
                        seed.Id, seed.SkillId, seed.CenterCell, seed.OwnerId,
                        seed.OwnerTeam, seed.Visibility));
                    _groundEffectHitCounts.Remove(seed.Id);
                    _groundEffectBlockedHitCounts.Remove(seed.Id);
                }
            }

            // The impact time is in ticks from the world's current tick, not in elapsed seconds.
            var pending = new PendingCinderStrike(
                _nextCinderStrikeId++, caster.Id, caster.Team, ignite.Id,
                crossing, _ctx.Tick + strikeDelayTicks, isOvercharged, rays);

            // Non-decreasing ImpactTick insertion order (two strikes may share a tick).
            int insertAt = _pendingCinderStrikes.Count;
            // The scan walks back past strikes that land strictly later, so equal ticks keep
            // launch order. For example, ticks [5,7,7] with a new strike at 7 give index 3, and a
            // new strike at 6 gives index 1.
            while (insertAt > 0 && _pendingCinderStrikes[insertAt - 1].ImpactTick > pending.ImpactTick)
                insertAt--;
            _pendingCinderStrikes.Insert(insertAt, pending);

            _pendingEvents.Add(new CinderStrikeTelegraphEvent(
                pending.Id, pending.OwnerId, pending.OwnerTeam, pending.SkillId,
                crossing, pending.ImpactTick, rays));
        }

        // Launches a steam vent (GLA) schedule. The vent damages once at impactDelayTicks
        // if the target has not moved, preserving the telegraph-window evasion gameplay.
        internal void LaunchSteamVent(Entity caster, SkillDefinition skill, Entity target, Cell ventCell, double ratioPct, bool isOvercharged, int impactDelayTicks)
        {
            var pending = new PendingSteamVent(
                _nextSteamVentId++, caster.Id, caster.Team, target.Id, skill.Id,
                ventCell, ratioPct, isOvercharged, _ctx.Tick + impactDelayTicks);

            // Non-decreasing ImpactTick insertion order
            int insertAt = _pendingSteamVents.Count;
            while (insertAt > 0 && _pendingSteamVents[insertAt - 1].ImpactTick > pending.ImpactTick)
                insertAt--;
            _pendingSteamVents.Insert(insertAt, pending);

            _pendingEvents.Add(new SteamVentTelegraphEvent(
                pending.Id, pending.OwnerId, pending.OwnerTeam,
                ventCell, pending.ImpactTick));
        }

        // Advances pending steam vents at their impact ticks.
        internal void AdvanceSteamVents(double elapsedSeconds)
        {
            // This relies on the sorted insertion in LaunchSteamVent, so it only ever inspects the
            // head of the list.
            while (_pendingSteamVents.Count > 0 && _pendingSteamVents[0].ImpactTick <= _ctx.Tick)
            {
                var vent = _pendingSteamVents[0];
                _pendingSteamVents.RemoveAt(0);

                bool hit = false;
                if (_skills.TryGetValue(vent.SkillId, out var skill) &&
                    _entities.TryGetValue(vent.OwnerId, out var owner) &&
                    _entities.TryGetValue(vent.TargetId, out var target) &&
                    !target.IsDead &&
                    target.CurrentCell == vent.VentCell)
                {
                    // Damage lands only if the target is alive and still on the vent cell. Moving
                    // off during the telegraph window avoids it.
                    hit = true;
                    _ctx.Services.ApplyMagicDamage(owner, target, vent.RatioPct, DamageSource.Skill, elapsedSeconds, skill.Element, vent.IsOvercharged);
                }

                // The impact event is raised for every dequeued vent, with hit telling whether
                // damage was applied.
                _pendingEvents.Add(new SteamVentImpactEvent(
                    vent.Id, vent.OwnerId, vent.OwnerTeam, vent.VentCell, hit));
            }
        }

        // Resolves every pending cinder strike whose impact tick has arrived, in impact-tick
        // order. Each living enemy reached by at least one ray takes one bundled magic hit,
        // scaled by whether one or several rays reach its cell; cells inside null ground
        // do not count.
        internal void AdvanceCinderStrikes(double elapsedSeconds)
        {
            while (_pendingCinderStrikes.Count > 0 && _pendingCinderStrikes[0].ImpactTick <= _ctx.Tick)
            {
                var c = _pendingCinderStrikes[0];
                _pendingCinderStrikes.RemoveAt(0);

                // The impact event goes out before any lookups, so it is reported even when
                // resolution is skipped below.
                _pendingEvents.Add(new CinderStrikeImpactEvent(
                    c.Id, c.OwnerId, c.OwnerTeam, c.SkillId, c.Crossing));

                if (!_skills.TryGetValue(c.SkillId, out var ignite)) continue;
                if (!_entities.TryGetValue(c.OwnerId, out var caster)) continue;

                // The damage ratios come from the skill named by StageOfSkillId, while the element
                // comes from the launching skill. Without that staged definition, the strike deals
                // no damage.
                SkillDefinition? cinder = ignite.StageOfSkillId != null
                    && _skills.TryGetValue(ignite.StageOfSkillId, out var cinderDef)
                    ? cinderDef : null;
                if (cinder == null) continue;

                // Enumerate enemy destinations in stable Id order so ties and multiple
                // victims resolve deterministically.
                var enemies = new List<Entity>();
                foreach (var candidate in _entities.Values)
                {
                    if (candidate.IsDead) continue;
                    if (TeamRules.IsAlly(candidate.Team, c.OwnerTeam)) continue;
                    enemies.Add(candidate);
                }
                enemies.Sort((a, b) => a.Id.Value.CompareTo(b.Id.Value));

                foreach (var target in enemies)
                {
                    int rayCount = 0;
                    // Each ray counts at most once per target, because of the break. A matching
                    // cell inside null ground does not count, and the scan moves on.
                    foreach (var ray in c.Rays)
                    {
                        foreach (var cell in ray.Cells)
                        {
                            if (cell != target.CurrentCell) continue;
                            if (IsInsideNullGround(cell)) continue;
                            rayCount++;
                            break;
                        }
                    }
                    if (rayCount == 0) continue;

                    // For example, three rays with two crossing the target's cell give rayCount 2,
                    // which selects RatioMultiRayPct. A single ray selects RatioOneRayPct.
                    var ratioPct = rayCount == 1 ? cinder.RatioOneRayPct : cinder.RatioMultiRayPct;
                    // Each target gets its own bundle, so its hit is grouped separately from other
                    // victims of the same strike.
                    _ctx.Services.BeginDamageBundle();
                    _ctx.Services.ApplyMagicDamage(
                        caster, target, ratioPct, DamageSource.GroundEffect, elapsedSeconds, ignite.Element, c.IsOvercharged);
                    _ctx.Services.EndDamageBundle();
                }
            }
        }

        // --- meteor shadow scheduling and advance ---

        private GroundEffect? FindGroundEffectById(int groundEffectId)
        {
            // This is a linear scan that returns null once the effect has expired or been removed.
            foreach (var candidate in _groundEffects)
            {
                if (candidate.Id == groundEffectId) return candidate;
            }
            return null;
        }

        // --- per-target hit-count accessors ---

        // Increments and returns the new hit count for a target within a ground effect.
        internal int IncrementGroundEffectHitCount(int groundEffectId, EntityId targetId)
        {
            // The per-target map is created lazily on the first hit for an effect.
            if (!_groundEffectHitCounts.TryGetValue(groundEffectId, out var targetCounts))
            {
                targetCounts = new Dictionary<EntityId, int>();
                _groundEffectHitCounts[groundEffectId] = targetCounts;
            }

            // For example, a target with no entry gets 1, and the next call returns 2.
            int count = (targetCounts.TryGetValue(targetId, out var existing) ? existing : 0) + 1;
            targetCounts[targetId] = count;
            return count;
        }

        // Builds a snapshot of per-target hit counts, sorted by target id for deterministic output.
        private List<GroundEffectHitCount> BuildGroundEffectHitCounts(int groundEffectId)
        {
            if (!_groundEffectHitCounts.TryGetValue(groundEffectId, out var targetCounts) ||
                targetCounts.Count == 0)
            {
                // This returns a shared static list, so callers must not modify it.
                return EmptyGroundEffectHitCounts;
            }

            var result = new List<GroundEffectHitCount>(targetCounts.Count);
            foreach (var pair in targetCounts)
            {
                // Entries that were reset to zero are left out of the snapshot.
                if (pair.Value > 0)
                {
                    result.Add(new GroundEffectHitCount(pair.Key, pair.Value));
                }
            }

            result.Sort((a, b) => a.TargetId.Value.CompareTo(b.TargetId.Value));
            return result;
        }

        // Resets the hit count for a specific target within a ground effect.
        internal void ResetGroundEffectHitCount(int groundEffectId, EntityId targetId)
        {
            // The count is set to zero rather than removed, and nothing happens if the effect has
            // never recorded a hit.
            if (_groundEffectHitCounts.TryGetValue(groundEffectId, out var targetCounts))
            {
                targetCounts[targetId] = 0;
            }
        }

    }
}
