/*
 * Keeps the status state of simulation entities: it applies, ticks and removes statuses, and
 * appends StatusApplied, StatusExpired, link, block and damage events to the shared pending-event
 * list in WorldContext. Freeze, stun and stone pass through HardCcHierarchy with the rank table at
 * the end of the class, and a landing clears the target's path, attack target and pending cast.
 * Berserk swaps MaxHp and drains HP on a time schedule until death, removal or burnout. Cover
 * links are statuses on the ally whose source is the Templar, checked again each tick. Slows live
 * in two per-entity maps, area by kind, skill and effect and timed by kind and carrier, each kind
 * with a marker status, and they strip speed buffs while speed buffs cure them.
 * ExpireGenericStatus is the shared removal path, and it also cleans up link events and slow
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalrotro.Simulation.Combat;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using Zalrotro.Simulation.Systems;

namespace Zalrotro.Simulation.Statuses
{
    /// <summary>
    /// Applies, advances and removes statuses: hard CC, Berserk, Cover links, block stances, slows and speed buffs.
    /// </summary>
    internal sealed class StatusSystem
    {
        /// <summary>
        /// Freeze is skipped by AdvanceGenericStatusExpiry and expires only through
        /// AdvanceFreezeExpiry, BreakFreezeIfActive or the frozen command.
        /// </summary>
        private const string FreezeStatusId = "freeze";

        /// <summary>
        /// Cover range used by CoverRangeCells when no "cover" skill is defined in the skill table.
        /// </summary>
        private const int DefaultCoverRangeCells = 11;

        /// <summary>
        /// Each of these skill ids is also the status id of its stance or link. RollBlock, for
        /// example, is passed the same string as both status id and skill id.
        /// </summary>
        internal const string ParrySkillId = "parry";
        internal const string ShieldBlockSkillId = "shieldBlock";
        internal const string CoverSkillId = "cover";
        internal const string MirrorShieldSkillId = "mirrorShield";

        /// <summary>
        /// Status and skill id of the Shield Wall stance, read by RangedPhysicalRemainingPercent
        /// and SelfMoveSlowPercent.
        /// </summary>
        internal const string ShieldWallSkillId = "shieldWall";

        private const string BerserkStatusId = "berserk";
        /// <summary>
        /// Each slow kind is also a marker status id. The marker is applied when the first area or
        /// timed source of that kind is registered, and removed when the last one goes.
        /// </summary>
        private const string SlowMoveStatusId = "slowMove";
        private const string SlowCastStatusId = "slowCast";
        private const string SlowAttackStatusId = "slowAttack";
        private const string RootedStatusId = "rooted";
        private const string StunStatusId = "stun";
        private const string StoneStatusId = "stone";
        /// <summary>
        /// Petrifying carries the pending Stone duration, in ms, in its Data until it runs out.
        /// </summary>
        private const string StonePetrifyingStatusId = "stonePetrifying";
        private const string DoublePenanceMarkStatusId = "doublePenanceMark";
        private const string SanctifiedShieldStatusId = "sanctifiedShield";
        private const string DivineHasteStatusId = "divineHaste";
        private const string FlurryStatusId = "flurry";
        private const string IronWillStatusId = "ironWill";
        /// <summary>
        /// A timed slow carrier named as a skill id plus this suffix adds nothing while that
        /// skill's area slow of the same kind is active.
        /// </summary>
        private const string LingerSuffix = "Linger";
        /// <summary>
        /// Effect id for area slows set by SetAreaSlowCommand, so they take their own slot under
        /// the command's source skill.
        /// </summary>
        private const int ManualEffectId = -9001;

        /// <summary>
        /// Shared world state: entities, config, skills, status rules, RNG, credit tracking and the
        /// pending event list.
        /// </summary>
        private readonly WorldContext _ctx;
        /// <summary>
        /// Per-target multiplier remembered while a damage bundle is open. It is null outside a
        /// bundle, and then nothing is remembered.
        /// </summary>
        private Dictionary<EntityId, int>? _bundleDoubled;
        /// <summary>
        /// Ordinal-sorted copy of the speed buff ids, built on the first strip and reused by every
        /// later call.
        /// </summary>
        private string[]? _sortedSpeedBuffIds;

        internal static bool IsBerserk(Entity entity, double elapsedSeconds)
        {
            return entity.Statuses.IsActive(BerserkStatusId, elapsedSeconds);
        }

        /// <summary>
        /// Does nothing for a dead caster or one already in Berserk, because BerserkSkill is
        /// non-null for the whole Berserk span.
        /// </summary>
        internal void StartBerserk(Entity caster, SkillDefinition skill, double elapsedSeconds)
        {
            if (caster.IsDead || caster.BerserkSkill != null)
            {
                return;
            }

            // Debuffs are dispelled before MaxHp is swapped. The dispel emits its expire events
            // first, and then the Berserk status is applied.
            RemoveEveryDebuff(caster, elapsedSeconds);

            // The base MaxHp is kept so that EndBerserk and ClearBerserkForRespawn can restore it.
            // Example: MaxHp 500 with multiplier 1.5 becomes 750, and HP is filled to 750. The
            // result is floored at 1.
            caster.BerserkBaseMaxHp = caster.MaxHp;
            caster.MaxHp = Math.Max(1, (int)Math.Round(caster.MaxHp * skill.BerserkHpMultiplier, MidpointRounding.AwayFromZero));
            caster.CurrentHp = caster.MaxHp;
            caster.HpRegenCarry = 0;
            caster.BerserkSkill = skill;
            // The first drain lands one interval after the start. Example: a 2000 ms interval
            // started at t=10 drains first at t=12.
            caster.BerserkNextDrainAtSeconds = elapsedSeconds + (skill.BerserkDrainIntervalMs / 1000.0);

            // No expiry time is passed. The status ends through EndBerserk, and the applied event
            // reports duration 0.
            caster.Statuses.Apply(new StatusInstance(BerserkStatusId, caster.Id, _ctx.Tick));
            _pendingEvents.Add(new StatusAppliedEvent(caster.Id, BerserkStatusId, 0));
        }

        /// <summary>
        /// Dispels every active debuff except Berserk and the three slow markers, in ordinal order
        /// of status id so the event order does not depend on collection order.
        /// </summary>
        private void RemoveEveryDebuff(Entity entity, double elapsedSeconds)
        {
            int statusCount = entity.Statuses.All.Count;
            StatusInstance[] statuses = statusCount == 0 ? Array.Empty<StatusInstance>() : new StatusInstance[statusCount];
            int idx = 0;
            if (statusCount != 0)
            {
                foreach (var status in entity.Statuses.All)
                {
                    statuses[idx++] = status;
                }
            }
            Array.Sort(statuses, (a, b) => string.CompareOrdinal(a.StatusId, b.StatusId));
            foreach (var status in statuses)
            {
                // Slow markers are driven by the slow maps. Expiring them here would leave area
                // and timed slow entries with no marker.
                if (status.StatusId == BerserkStatusId
                    || status.StatusId == SlowMoveStatusId
                    || status.StatusId == SlowCastStatusId
                    || status.StatusId == SlowAttackStatusId)
                {
                    continue;
                }
                // The snapshot can be stale, because an earlier expire in this loop can already
                // have removed a status. TryGet confirms the status is still present.
                if (!_ctx.StatusRules.IsDebuff(status.StatusId) || !status.IsActive(elapsedSeconds) || !entity.Statuses.TryGet(status.StatusId, out _))
                {
                    continue;
                }
                ExpireGenericStatus(entity, status.StatusId, StatusExpireReason.Dispelled);
            }
        }

        /// <summary>
        /// Per-tick Berserk update. A dead entity, or one whose Berserk status is gone while
        /// BerserkSkill is still set, gets its MaxHp restored with no burnout penalty.
        /// </summary>
        internal void AdvanceBerserk(Entity entity, double elapsedSeconds)
        {
            SkillDefinition? skill = entity.BerserkSkill;
            if (skill == null)
            {
                return;
            }
            if (entity.IsDead)
            {
                EndBerserk(entity, elapsedSeconds, burnedOut: false);
                return;
            }
            if (!entity.Statuses.IsActive(BerserkStatusId, elapsedSeconds))
            {
                EndBerserk(entity, elapsedSeconds, burnedOut: false);
                return;
            }

            // Example: MaxHp 750 at 4% drains floor(30) = 30 per interval, with a minimum of 1.
            // With an end threshold of 100 and HP 120, the next drain would leave 90, so Berserk
            // burns out instead of draining.
            double intervalSeconds = skill.BerserkDrainIntervalMs / 1000.0;
            // Time-anchored drain, one interval at a time, so a long gap catches up. Burns out as soon as the next
            // drain would take HP below the end threshold.
            while (entity.BerserkSkill != null && elapsedSeconds + 1e-9 >= entity.BerserkNextDrainAtSeconds)
            {
                // The drain is computed from the current boosted MaxHp, and a small percentage
                // still costs at least 1 HP.
                int drain = Math.Max(1, (int)Math.Floor(entity.MaxHp * skill.BerserkDrainPercentOfMaxHp / 100.0));
                if (entity.CurrentHp - drain < skill.BerserkEndHp)
                {
                    EndBerserk(entity, elapsedSeconds, burnedOut: true);
                    break;
                }
                entity.CurrentHp -= drain;
                // The schedule is advanced by the interval, not reset to now, so late ticks catch
                // up. The loop condition rechecks BerserkSkill because EndBerserk clears it.
                entity.BerserkNextDrainAtSeconds += intervalSeconds;
            }
        }

        /// <summary>
        /// Called after damage lands on a Berserk target. Death ends Berserk with no penalty.
        /// Falling below the end threshold while alive burns it out.
        /// </summary>
        internal void AfterDamageApplied(Entity target, double elapsedSeconds)
        {
            SkillDefinition? skill = target.BerserkSkill;
            if (skill == null)
            {
                return;
            }
            if (target.CurrentHp <= 0)
            {
                EndBerserk(target, elapsedSeconds, burnedOut: false);
                return;
            }
            if (target.CurrentHp < skill.BerserkEndHp)
            {
                EndBerserk(target, elapsedSeconds, burnedOut: true);
            }
        }

        /// <summary>
        /// Restores MaxHp and clears the Berserk fields. A burnout also sets HP to the threshold,
        /// empties SP and blocks regen for the skill's block time.
        /// </summary>
        private void EndBerserk(Entity entity, double elapsedSeconds, bool burnedOut)
        {
            SkillDefinition? skill = entity.BerserkSkill;
            if (skill == null)
            {
                return;
            }

            // MaxHp is restored only when a base was saved. A base of 0 leaves MaxHp as it is.
            if (entity.BerserkBaseMaxHp > 0)
            {
                entity.MaxHp = entity.BerserkBaseMaxHp;
            }
            entity.BerserkBaseMaxHp = 0;
            entity.BerserkSkill = null;
            entity.BerserkNextDrainAtSeconds = 0;

            if (burnedOut)
            {
                // This runs after MaxHp is restored. Example: threshold 100 and base MaxHp 500
                // give 100 HP. A threshold of 0 or below gives 1, and one above MaxHp gives MaxHp.
                entity.CurrentHp = Math.Max(1, Math.Min(skill.BerserkEndHp, entity.MaxHp));
                entity.CurrentSp = 0;
                entity.SpRegenCarry = 0;
                entity.HpRegenCarry = 0;
                entity.RegenBlockedUntilSeconds = elapsedSeconds + (skill.BerserkRegenBlockMs / 1000.0);
            }
            else if (entity.CurrentHp > entity.MaxHp)
            {
                // Without burnout, HP above the restored max is clamped down. Example: 700 HP
                // under a 750 max drops to 500 when the base max is 500.
                entity.CurrentHp = entity.MaxHp;
            }

            // The expired event is raised only if the status is still present, so a status that
            // was already dispelled is not reported twice.
            if (entity.Statuses.TryGet(BerserkStatusId, out _))
            {
                entity.Statuses.Remove(BerserkStatusId);
                _pendingEvents.Add(new StatusExpiredEvent(
                    entity.Id,
                    BerserkStatusId,
                    burnedOut ? StatusExpireReason.BurnedOut : StatusExpireReason.DurationElapsed));
            }
        }

        /// <summary>Respawn wipe of the Berserk state and the regen blocks.</summary>
        internal void ClearBerserkForRespawn(Entity entity)
        {
            // Resets the fields and regen timers without touching the Berserk status or HP, and
            // without raising any event.
            if (entity.BerserkBaseMaxHp > 0)
            {
                entity.MaxHp = entity.BerserkBaseMaxHp;
            }
            entity.BerserkBaseMaxHp = 0;
            entity.BerserkSkill = null;
            entity.BerserkNextDrainAtSeconds = 0;
            entity.RegenBlockedUntilSeconds = 0;
            entity.SpRegenLockedUntilSeconds = 0;
        }

        /// <summary>
        /// While Berserk is active, the attack interval is multiplied by about 0.769. Example: a
        /// 1000 ms interval becomes about 769 ms.
        /// </summary>
        internal static double BerserkAttackIntervalMultiplier(Entity entity, double elapsedSeconds)
        {
            if (!entity.Statuses.IsActive(BerserkStatusId, elapsedSeconds))
            {
                return 1.0;
            }
            return 0.7692307692307692;
        }

        /// <summary>
        /// Returns 1.0 unless a skill with a positive multiplier is stored and the status is
        /// active.
        /// </summary>
        internal static double BerserkAtkMultiplier(Entity entity, double elapsedSeconds)
        {
            if (entity.BerserkSkill == null || entity.BerserkSkill.BerserkAtkMultiplier <= 0)
            {
                return 1.0;
            }
            if (!entity.Statuses.IsActive(BerserkStatusId, elapsedSeconds))
            {
                return 1.0;
            }
            return entity.BerserkSkill.BerserkAtkMultiplier;
        }

        /// <summary>
        /// True only while Berserk is active and the stored skill turns mitigation off.
        /// </summary>
        internal static bool IsMitigationOff(Entity entity, double elapsedSeconds)
        {
            return entity.BerserkSkill != null
                && entity.BerserkSkill.BerserkMitigationOff
                && entity.Statuses.IsActive(BerserkStatusId, elapsedSeconds);
        }

        /// <summary>
        /// Every time check in this class adds 1e-9 to elapsed time, so a deadline reached exactly
        /// by floating-point tick sums counts as passed.
        /// </summary>
        internal static bool IsHpRegenBlocked(Entity entity, double elapsedSeconds)
        {
            // Blocked while Berserk is active and during the block window after a burnout.
            return entity.Statuses.IsActive(BerserkStatusId, elapsedSeconds)
                || elapsedSeconds + 1e-9 < entity.RegenBlockedUntilSeconds;
        }

        internal static bool IsSpRegenBlocked(Entity entity, double elapsedSeconds)
        {
            // The burnout block window, and the separate SP regen lock.
            return elapsedSeconds + 1e-9 < entity.RegenBlockedUntilSeconds
                || elapsedSeconds + 1e-9 < entity.SpRegenLockedUntilSeconds;
        }

        /// <summary>
        /// Rolls blocks in a fixed order: the target's Parry, then the target's Shield Block, then
        /// the Shield Block of a Templar covering the target. It stops at the first success, and
        /// each roll that passes its gates draws once from the shared RNG.
        /// </summary>
        internal bool TryRandomBlock(in DamageHit hit)
        {
            // Only physical hits on a living target can be blocked.
            if (!hit.IsPhysical || hit.Target == null || hit.Target.IsDead)
            {
                return false;
            }

            double elapsedSeconds = hit.ElapsedSeconds;

            // Parry is the higher-priority block when both statuses are up.
            if (RollBlock(in hit, hit.Target, ParrySkillId, ParrySkillId, elapsedSeconds))
            {
                return true;
            }

            if (RollBlock(in hit, hit.Target, ShieldBlockSkillId, ShieldBlockSkillId, elapsedSeconds))
            {
                return true;
            }

            // A covering Templar blocks with its own Shield Block stance. The event names the
            // Templar as blocker and the hit target as target.
            Entity? coveringTemplar = CoveringTemplarOf(hit.Target, elapsedSeconds);
            if (coveringTemplar != null && RollBlock(in hit, coveringTemplar, ShieldBlockSkillId, ShieldBlockSkillId, elapsedSeconds))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The RNG is drawn only after the stance, skill and distance gates pass, so a failed gate
        /// leaves the random sequence untouched.
        /// </summary>
        private bool RollBlock(in DamageHit hit, Entity blocker, string statusId, string skillId, double t)
        {
            if (!blocker.Statuses.TryGet(statusId, out var stance) || !stance.IsActive(t))
            {
                return false;
            }

            if (!_ctx.Skills.TryGetValue(skillId, out var skill) || skill.BlockChancePercent <= 0)
            {
                return false;
            }

            // Example: with a maximum of 3, an attacker at distance 0 (the same cell) or 4 cannot
            // be blocked. A maximum of 0 or below turns the distance gate off.
            if (skill.BlockMaxAttackerDistanceCells > 0)
            {
                int distance = hit.EffectiveDistance();
                if (distance < 1 || distance > skill.BlockMaxAttackerDistanceCells)
                {
                    return false;
                }
            }

            // The roll falls in [0,100). A 25 percent chance succeeds when the roll is below 25,
            // and a chance of 100 or more always succeeds.
            double roll = _rng.NextDouble() * 100.0;
            if (roll >= skill.BlockChancePercent)
            {
                return false;
            }

            _pendingEvents.Add(new AttackBlockedEvent(
                hit.Attacker.Id,
                hit.Target.Id,
                blocker.Id,
                skillId,
                hit.Target.CurrentCell,
                blocker.CurrentCell));
            return true;
        }

        /// <summary>
        /// Looked up from the skill table on every access, so skill data changes take effect at
        /// once.
        /// </summary>
        private int CoverRangeCells => _ctx.Skills.TryGetValue(CoverSkillId, out SkillDefinition skill)
            ? skill.RangeCells
            : DefaultCoverRangeCells;

        /// <summary>The living Templar holding a live Cover link on this ally within Cover range, or null.</summary>
        internal Entity? CoveringTemplarOf(Entity ally, double elapsedSeconds)
        {
            // Returns the Templar only when the link is active, has a source that is still in the
            // entity table, is alive, is not the ally itself, and is within Chebyshev range of the
            // ally.
            if (!ally.Statuses.TryGet(CoverSkillId, out var link)
                || !link.IsActive(elapsedSeconds)
                || link.SourceId == null
                || !_entities.TryGetValue(link.SourceId.Value, out Entity? templar)
                || templar.IsDead
                || ReferenceEquals(templar, ally)
                || templar.CurrentCell.ChebyshevDistanceTo(ally.CurrentCell) > CoverRangeCells)
            {
                return null;
            }
            return templar;
        }

        /// <summary>
        /// Scans every entity for an active link sourced by this Templar. The range and the
        /// Templar's liveness are not checked here.
        /// </summary>
        internal int CountCoverLinks(Entity templar, double elapsedSeconds)
        {
            int count = 0;
            foreach (Entity other in _entities.Values)
            {
                if (IsLinkFrom(other, templar, elapsedSeconds))
                {
                    count++;
                }
            }
            return count;
        }

        internal bool HasCoverLinkFrom(Entity templar, Entity ally, double elapsedSeconds)
        {
            return IsLinkFrom(ally, templar, elapsedSeconds);
        }

        /// <summary>
        /// True when the ally holds an active Cover status whose source id equals the Templar's id.
        /// </summary>
        private static bool IsLinkFrom(Entity ally, Entity templar, double elapsedSeconds)
        {
            return ally.Statuses.TryGet(CoverSkillId, out var link)
                && link.IsActive(elapsedSeconds)
                && link.SourceId != null
                && link.SourceId.Value == templar.Id;
        }

        /// <summary>
        /// An ally holds at most one Cover status. A live link from another Templar is expired with
        /// LinkReplaced first, while a link from the same Templar is re-applied without an expired
        /// event.
        /// </summary>
        internal void ApplyCoverLink(Entity templar, Entity ally, double durationSeconds, double elapsedSeconds)
        {
            if (ally.Statuses.TryGet(CoverSkillId, out var existing)
                && existing.IsActive(elapsedSeconds)
                && existing.SourceId != null
                && existing.SourceId.Value != templar.Id)
            {
                ExpireGenericStatus(ally, CoverSkillId, StatusExpireReason.LinkReplaced);
            }
            // The link is a status on the ally whose source is the Templar.
            ApplyGenericStatus(ally, CoverSkillId, durationSeconds, templar.Id, elapsedSeconds);
            _pendingEvents.Add(new LinkAppliedEvent(ally.Id.Value, templar.Id, templar.Team, ally.Id, CoverSkillId));
        }

        /// <summary>
        /// Per-tick teardown of Cover links whose ally died, whose Templar is gone or dead, or which went out of range.
        /// </summary>
        internal void AdvanceCoverLinks(double elapsedSeconds)
        {
            // Link holders are collected before any expiry, and each link is checked again in the
            // second loop.
            List<Entity>? witnesses = null;
            foreach (Entity entity in _entities.Values)
            {
                if (entity.Statuses.TryGet(CoverSkillId, out _))
                {
                    (witnesses ??= new List<Entity>()).Add(entity);
                }
            }
            if (witnesses == null)
            {
                return;
            }
            foreach (Entity witness in witnesses)
            {
                if (!witness.Statuses.TryGet(CoverSkillId, out var link) || !link.IsActive(elapsedSeconds))
                {
                    continue;
                }

                // Reasons are checked in this order: the ally's death first, then a missing or
                // dead Templar, then the distance over Cover range.
                StatusExpireReason? breakReason = null;
                if (witness.IsDead)
                {
                    breakReason = StatusExpireReason.LinkTargetDied;
                }
                else if (!link.SourceId.HasValue
                    || !_entities.TryGetValue(link.SourceId.Value, out Entity? templar)
                    || templar.IsDead)
                {
                    breakReason = StatusExpireReason.LinkSourceDied;
                }
                else if (templar.CurrentCell.ChebyshevDistanceTo(witness.CurrentCell) > CoverRangeCells)
                {
                    breakReason = StatusExpireReason.LinkRangeBroken;
                }

                if (breakReason != null)
                {
                    ExpireGenericStatus(witness, CoverSkillId, breakReason.Value);
                }
            }
        }

        /// <summary>
        /// Ends every live Cover link held by this Templar.
        /// </summary>
        internal void EndCoverLinksFrom(Entity templar, StatusExpireReason reason, double elapsedSeconds)
        {
            // Links are gathered before expiring, so the expiry does not change the statuses being
            // scanned.
            List<Entity> witnesses = new List<Entity>();
            foreach (Entity entity in _entities.Values)
            {
                if (IsLinkFrom(entity, templar, elapsedSeconds))
                {
                    witnesses.Add(entity);
                }
            }
            foreach (Entity witness in witnesses)
            {
                ExpireGenericStatus(witness, CoverSkillId, reason);
            }
        }

        /// <summary>Ends the Templar's Cover links when the held item is not one that Cover allows.</summary>
        internal void EndCoverLinksOnHeldItemSwitch(Entity templar, double elapsedSeconds)
        {
            // With no Cover skill, or no allowed-item list, the links stay. An empty list ends
            // them on any switch.
            if (!_ctx.Skills.TryGetValue(CoverSkillId, out SkillDefinition skill) || skill.AllowedHeldItemIds == null)
            {
                return;
            }
            for (int i = 0; i < skill.AllowedHeldItemIds.Count; i++)
            {
                if (skill.AllowedHeldItemIds[i] == templar.CurrentHeldItemId)
                {
                    return;
                }
            }
            EndCoverLinksFrom(templar, StatusExpireReason.HeldItemSwitched, elapsedSeconds);
        }

        /// <summary>
        /// Ends the Cover links held by a dead entity and the link covering it.
        /// </summary>
        internal void EndCoverLinksOfDead(Entity dead, double elapsedSeconds)
        {
            // Ends the links the dead entity held as a Templar, and then the link it held as an
            // ally. A living entity is ignored.
            if (!dead.IsDead)
            {
                return;
            }
            EndCoverLinksFrom(dead, StatusExpireReason.LinkSourceDied, elapsedSeconds);
            if (dead.Statuses.TryGet(CoverSkillId, out var deadLink) && deadLink.IsActive(elapsedSeconds))
            {
                ExpireGenericStatus(dead, CoverSkillId, StatusExpireReason.LinkTargetDied);
            }
        }

        /// <summary>Mirror Shield reflects a share of the applied physical damage back to the attacker.</summary>
        internal void ApplyMirrorReflectStage(in DamageHit hit, Entity actualTarget, int appliedDamage)
        {
            // Only physical hits with positive applied damage, from a living attacker that is not
            // the target, can be reflected.
            if (!hit.IsPhysical || appliedDamage <= 0)
            {
                return;
            }
            Entity? attacker = hit.Attacker;
            if (attacker == null || ReferenceEquals(attacker, actualTarget) || attacker.IsDead)
            {
                return;
            }
            if (!actualTarget.Statuses.TryGet(MirrorShieldSkillId, out var stance) || !stance.IsActive(hit.ElapsedSeconds))
            {
                return;
            }
            if (!_ctx.Skills.TryGetValue(MirrorShieldSkillId, out SkillDefinition skill) || skill.ReflectPercent <= 0)
            {
                return;
            }
            // A maximum of 0 or below turns the distance gate off. Otherwise the distance must
            // fall in 1..maximum, as in RollBlock.
            if (skill.ReflectMaxAttackerDistanceCells > 0)
            {
                int distance = hit.EffectiveDistance();
                if (distance < 1 || distance > skill.ReflectMaxAttackerDistanceCells)
                {
                    return;
                }
            }

            // Example: 45 applied at 20 percent reflects floor(9) = 9. Three applied gives
            // floor(0.6) = 0, raised to the minimum of 1.
            int reflectDamage = Math.Max(1, (int)Math.Floor(appliedDamage * skill.ReflectPercent / 100.0));
            attacker.CurrentHp -= reflectDamage;
            // An immortal attacker is left at 1 HP. Any other attacker is floored at 0.
            if (attacker.IsImmortal && attacker.CurrentHp < 1)
            {
                attacker.CurrentHp = 1;
            }
            else if (attacker.CurrentHp < 0)
            {
                attacker.CurrentHp = 0;
            }
            _pendingEvents.Add(new DamageDealtEvent(
                actualTarget.Id,
                attacker.Id,
                reflectDamage,
                attacker.CurrentHp,
                attacker.CurrentCell,
                DamageSource.Reflect,
                hasTargetHpAfter: true));
            // The shielded target is credited with the reflected damage dealt to the attacker.
            _ctx.Credit.RecordDamage(actualTarget, attacker, reflectDamage);
            // Reflected damage can kill the attacker, so the link teardown runs here.
            EndCoverLinksOfDead(attacker, hit.ElapsedSeconds);
            // Reflected damage counts as damage for the attacker's Berserk as well, so it can end
            // or burn out.
            AfterDamageApplied(attacker, hit.ElapsedSeconds);
        }

        /// <summary>
        /// Shield Wall reduction on a ranged physical hit, as percent remaining (100 = full damage). Applies when the
        /// attacker is at least the skill's minimum distance from the original target.
        /// </summary>
        internal int RangedPhysicalRemainingPercent(Entity recipient, Entity attacker, Entity originalTarget, double elapsedSeconds)
        {
            // Returns 100 (no reduction) when an entity is missing, the stance is inactive, or the
            // skill is absent or has no reduction.
            if (attacker == null || originalTarget == null)
            {
                return 100;
            }
            if (!recipient.Statuses.TryGet(ShieldWallSkillId, out var stance) || !stance.IsActive(elapsedSeconds))
            {
                return 100;
            }
            if (!_ctx.Skills.TryGetValue(ShieldWallSkillId, out SkillDefinition skill) || skill.RangedPhysicalReductionPercent <= 0)
            {
                return 100;
            }
            // Distance is measured from the attacker to the original target, not to the recipient.
            // Example: a minimum of 4 exempts an attacker 3 cells away.
            if (attacker.CurrentCell.ChebyshevDistanceTo(originalTarget.CurrentCell) < skill.RangedMinAttackerDistanceCells)
            {
                return 100;
            }
            // Example: a 40 percent reduction leaves 60. A reduction above 100 is clamped to 0.
            return Math.Max(0, 100 - skill.RangedPhysicalReductionPercent);
        }

        /// <summary>Shield Wall self move slow as a whole percent while the stance is active.</summary>
        internal static int SelfMoveSlowPercent(Entity entity, double elapsedSeconds, IReadOnlyDictionary<string, SkillDefinition> skills)
        {
            // Static so that callers without a StatusSystem can pass the skill table in. Returns 0
            // when the stance or the skill is missing.
            if (!entity.Statuses.TryGet(ShieldWallSkillId, out var stance) || !stance.IsActive(elapsedSeconds))
            {
                return 0;
            }
            if (!skills.TryGetValue(ShieldWallSkillId, out SkillDefinition skill))
            {
                return 0;
            }
            return skill.SelfMoveSlowPercent;
        }

        /// <summary>
        /// Shorthand views onto the shared WorldContext. They are read on each access.
        /// </summary>
        private SimulationConfig _config => _ctx.Config;
        private Dictionary<EntityId, Entity> _entities => _ctx.Entities;
        private List<ISimEvent> _pendingEvents => _ctx.PendingEvents;
        private FreezeStatusDefinition _freezeStatus => _ctx.FreezeStatus;
        private Random _rng => _ctx.Rng;
        private IReadOnlyDictionary<string, bool> _statusDispellability => _ctx.StatusDispellability;

        /// <summary>
        /// Holds the per-caster, per-target chance ladder state used by RollEscalatingChance.
        /// </summary>
        private readonly EscalatingChanceTracker _escalatingChanceTracker = new EscalatingChanceTracker();
        /// <summary>
        /// Maps a petrifying target to whoever applied Petrifying, so that Stone credits that
        /// source when Petrifying runs out.
        /// </summary>
        private readonly Dictionary<EntityId, EntityId> _petrifyingSource = new Dictionary<EntityId, EntityId>();

        internal StatusSystem(WorldContext ctx)
        {
            _ctx = ctx;
        }

        /// <summary>
        /// Clear escalating chance state, e.g. when a cast is cancelled.
        /// </summary>
        internal void ClearEscalatingChance()
        {
            _escalatingChanceTracker.Clear();
        }

        internal void AppendLatentState(List<string> lines)
        {
            _escalatingChanceTracker.AppendLatentState(lines);
        }

        /// <summary>
        /// Command path: a positive duration sets Freeze directly, without spawn protection, INT
        /// reduction or the hard CC hierarchy. A duration of 0 or below removes it.
        /// </summary>
        internal void HandleSetFrozen(SetFrozenCommand command)
        {
            if (!_entities.TryGetValue(command.EntityId, out Entity? entity)) return;

            double tickDuration = _config.TickDurationSeconds;
            // Time is taken from the tick count, not from a passed elapsed time.
            double now = _ctx.Tick * tickDuration;

            if (command.DurationSeconds <= 0)
            {
                if (entity.Statuses.TryGet(FreezeStatusId, out _))
                {
                    entity.Statuses.Remove(FreezeStatusId);
                    _pendingEvents.Add(new StatusExpiredEvent(entity.Id, FreezeStatusId, StatusExpireReason.DurationElapsed));
                }
            }
            else
            {
                entity.Statuses.Apply(new StatusInstance(
                    FreezeStatusId, null, _ctx.Tick, now + command.DurationSeconds));
                CancelOrdersOnCcLanding(entity, SkillRejectReason.Frozen);
                _pendingEvents.Add(new StatusAppliedEvent(entity.Id, FreezeStatusId, command.DurationSeconds));
            }
        }

        /// <summary>
        /// Command path for any status id. Like the frozen command, it skips the ApplyGenericStatus
        /// checks. Removal mirrors ExpireGenericStatus, but only when the status is present.
        /// </summary>
        internal void HandleSetStatus(SetStatusCommand command)
        {
            if (!_entities.TryGetValue(command.EntityId, out Entity? entity)) return;

            double tickDuration = _config.TickDurationSeconds;
            double now = _ctx.Tick * tickDuration;

            if (command.DurationSeconds <= 0)
            {
                if (entity.Statuses.TryGet(command.StatusId, out _))
                {
                    entity.Statuses.Remove(command.StatusId);
                    _pendingEvents.Add(new StatusExpiredEvent(entity.Id, command.StatusId, StatusExpireReason.DurationElapsed));
                    if (command.StatusId == CoverSkillId)
                    {
                        _pendingEvents.Add(new LinkEndedEvent(entity.Id.Value, CoverSkillId));
                    }
                    ClearTimedSlowSources(entity, command.StatusId, StatusExpireReason.DurationElapsed);
                }
            }
            else
            {
                entity.Statuses.Apply(new StatusInstance(
                    command.StatusId, null, _ctx.Tick, now + command.DurationSeconds));
                // The rejected pending cast reports OutOfRange for Rooted, Stunned for stun and
                // stone, and Frozen for freeze.
                if (command.StatusId == RootedStatusId)
                {
                    CancelOrdersOnCcLanding(entity, SkillRejectReason.OutOfRange);
                }
                else if (command.StatusId == StunStatusId || command.StatusId == StoneStatusId)
                {
                    CancelOrdersOnCcLanding(entity, SkillRejectReason.Stunned);
                }
                else if (command.StatusId == FreezeStatusId)
                {
                    CancelOrdersOnCcLanding(entity, SkillRejectReason.Frozen);
                }
                _pendingEvents.Add(new StatusAppliedEvent(entity.Id, command.StatusId, command.DurationSeconds));
            }
        }

        /// <summary>
        /// Sets all three kinds from the command. A percent of 0 or below for a kind clears that
        /// kind's manual source.
        /// </summary>
        internal void HandleSetAreaSlow(SetAreaSlowCommand command)
        {
            if (!_entities.TryGetValue(command.EntityId, out Entity? entity)) return;

            double tickDuration = _config.TickDurationSeconds;
            double now = _ctx.Tick * tickDuration;

            SetAreaSlowSource(entity, SlowMoveStatusId, command.SourceSkillId, ManualEffectId, command.MovePercent, now);
            SetAreaSlowSource(entity, SlowCastStatusId, command.SourceSkillId, ManualEffectId, command.CastTimePercent, now);
            SetAreaSlowSource(entity, SlowAttackStatusId, command.SourceSkillId, ManualEffectId, command.AttackIntervalPercent, now);
        }

        internal void HandleSetHidden(SetHiddenCommand command)
        {
            if (!_entities.TryGetValue(command.EntityId, out Entity? entity)) return;
            entity.IsHidden = command.Enabled;
        }

        /// <summary>
        /// A frozen entity's defense is scaled and floored. Example: Def 85 at 50 percent gives 42.
        /// </summary>
        internal int EffectiveDef(Entity entity, double elapsedSeconds)
        {
            if (!entity.IsFrozen(elapsedSeconds)) return entity.Def;
            return (int)Math.Floor(entity.Def * _freezeStatus.DefMultiplierPercent / 100.0);
        }

        /// <summary>
        /// Breaks an active Freeze on hit, with reason BrokenByHit.
        /// </summary>
        internal void BreakFreezeIfActive(Entity entity, double elapsedSeconds)
        {
            if (!entity.IsFrozen(elapsedSeconds)) return;
            entity.Statuses.Remove(FreezeStatusId);
            _pendingEvents.Add(new StatusExpiredEvent(entity.Id, FreezeStatusId, StatusExpireReason.BrokenByHit));
        }

        /// <summary>
        /// Breaks an active Stone on hit, with reason BrokenByHit. An expired Stone still waiting
        /// for the expiry pass is left alone.
        /// </summary>
        internal void BreakStoneIfActive(Entity entity, double elapsedSeconds)
        {
            if (!entity.Statuses.IsActive(StoneStatusId, elapsedSeconds)) return;
            entity.Statuses.Remove(StoneStatusId);
            _pendingEvents.Add(new StatusExpiredEvent(entity.Id, StoneStatusId, StatusExpireReason.BrokenByHit));
        }

        /// <summary>
        /// Shared apply path for ordinary statuses. Ids in HardCcRanks go through the hierarchy,
        /// and anything else is applied directly. The end time is elapsed plus duration, and data
        /// is stored on the instance.
        /// </summary>
        internal void ApplyGenericStatus(Entity target, string statusId, double durationSeconds, EntityId? sourceId, double elapsedSeconds, int data = 0)
        {
            // Spawn protection keeps off everything that the status rules do not mark as a buff.
            if (target.IsSpawnProtected(elapsedSeconds) && !_ctx.StatusRules.IsBuff(statusId))
            {
                return;
            }

            // A Berserk target refuses all buffs except Berserk itself.
            if (statusId != BerserkStatusId && target.Statuses.IsActive(BerserkStatusId, elapsedSeconds) && _ctx.StatusRules.IsBuff(statusId))
            {
                return;
            }

            StatusInstance instance = new StatusInstance(statusId, sourceId, _ctx.Tick, elapsedSeconds + durationSeconds, data);
            if (HardCcRanks.ContainsKey(statusId))
            {
                HardCcApplyResult ccResult = HardCcHierarchy.TryApply(target.Statuses, HardCcRanks, instance, elapsedSeconds, out IReadOnlyList<string> supersededStatusIds);
                // A blocked hard CC stops here, with no event and no credit. Statuses it
                // supersedes get Superseded expired events.
                if (ccResult == HardCcApplyResult.Blocked)
                {
                    return;
                }
                RaiseSupersededStatusExpiry(target.Id, supersededStatusIds);
            }
            else
            {
                target.Statuses.Apply(instance);
            }

            // Rooted cancels the target's orders, and the pending cast is rejected as OutOfRange.
            if (statusId == RootedStatusId)
            {
                CancelOrdersOnCcLanding(target, SkillRejectReason.OutOfRange);
            }
            RecordStatusCredit(target, statusId, sourceId);
            _pendingEvents.Add(new StatusAppliedEvent(target.Id, statusId, durationSeconds));
        }

        // Debuffs credit the source as debuff work, buffs as support.
        private void RecordStatusCredit(Entity target, string statusId, EntityId? sourceId)
        {
            if (_ctx.StatusRules.IsDebuff(statusId))
            {
                _ctx.Credit.RecordDebuff(target, sourceId);
                return;
            }
            if (_ctx.StatusRules.IsBuff(statusId))
            {
                _ctx.Credit.RecordSupport(target, sourceId);
            }
        }

        /// <summary>
        /// A push cancels the target's orders, like Rooted.
        /// </summary>
        internal void CancelOrdersOnPush(Entity target)
        {
            CancelOrdersOnCcLanding(target, SkillRejectReason.OutOfRange);
        }

        /// <summary>
        /// Drops the path and attack target. A pending cast is cleared and reported as rejected
        /// with the given reason, and with no pending cast no event is raised.
        /// </summary>
        private void CancelOrdersOnCcLanding(Entity target, SkillRejectReason pendingCastRejectReason)
        {
            target.ClearPath();
            target.AttackTargetId = null;
            target.AttackTargetPlannedForCell = null;
            if (target.PendingCastSkillId != null)
            {
                string skillId = target.PendingCastSkillId;
                target.PendingCastSkillId = null;
                target.PendingCastTargetId = null;
                target.PendingCastTargetPlannedForCell = null;
                target.PendingCastTargetCell = null;
                _pendingEvents.Add(new SkillRejectedEvent(target.Id, target.Team, skillId, pendingCastRejectReason));
            }
        }

        private void RaiseSupersededStatusExpiry(EntityId targetId, IReadOnlyList<string> supersededStatusIds)
        {
            foreach (string statusId in supersededStatusIds)
            {
                _pendingEvents.Add(new StatusExpiredEvent(targetId, statusId, StatusExpireReason.Superseded));
            }
        }

        /// <summary>
        /// Does nothing when the status is absent or already past its end, so no second expired
        /// event is raised.
        /// </summary>
        internal void RemoveGenericStatus(Entity target, string statusId, StatusExpireReason reason, double elapsedSeconds)
        {
            if (!target.Statuses.TryGet(statusId, out var instance))
            {
                return;
            }
            if (!instance.IsActive(elapsedSeconds))
            {
                return;
            }

            ExpireGenericStatus(target, statusId, reason);
        }

        /// <summary>
        /// Uses the rules' held-item requirement for each status. Statuses with no requirement, or
        /// already inactive, are skipped.
        /// </summary>
        internal void EndStatusesTiedToOtherHeldItems(Entity entity, double elapsedSeconds)
        {
            // A status whose required held item is not the current one expires. Iterate over a copy, the expire
            // removes from the collection.
            int statusCount = entity.Statuses.All.Count;
            StatusInstance[] statuses = statusCount == 0 ? Array.Empty<StatusInstance>() : new StatusInstance[statusCount];
            int idx = 0;
            if (statusCount != 0)
            {
                foreach (var status in entity.Statuses.All)
                {
                    statuses[idx++] = status;
                }
            }
            foreach (var status in statuses)
            {
                string? requiredItemId = _ctx.StatusRules.HeldItemRequiredBy(status.StatusId);
                if (requiredItemId == null || requiredItemId == entity.CurrentHeldItemId)
                {
                    continue;
                }
                if (!status.IsActive(elapsedSeconds))
                {
                    continue;
                }
                ExpireGenericStatus(entity, status.StatusId, StatusExpireReason.HeldItemSwitched);
            }
        }

        /// <summary>
        /// Removes the status without checking that it is present and always raises an expired
        /// event. For Cover it also raises LinkEndedEvent, and for any carrier it drops that
        /// carrier's timed slow entries.
        /// </summary>
        private void ExpireGenericStatus(Entity target, string statusId, StatusExpireReason reason)
        {
            target.Statuses.Remove(statusId);
            _pendingEvents.Add(new StatusExpiredEvent(target.Id, statusId, reason));
            if (statusId == CoverSkillId)
            {
                _pendingEvents.Add(new LinkEndedEvent(target.Id.Value, CoverSkillId));
            }
            ClearTimedSlowSources(target, statusId, reason);
        }

        //
        // Damage bundle: while a bundle is open, each target's Double Penance Mark is consumed at most once and the
        // same multiplier applies to the rest of the bundle's hits on that target.
        //
        internal void BeginDamageBundle()
        {
            // Opens a bundle. Calling it again starts over with an empty table.
            _bundleDoubled = new Dictionary<EntityId, int>();
        }

        internal void EndDamageBundle()
        {
            // Closes the bundle. Later hits consume marks on their own again.
            _bundleDoubled = null;
        }

        /// <summary>Doubled at most once per damage bundle per target.</summary>
        internal int ApplyDoublePenanceMarkStage(in DamageHit hit, int damage)
        {
            // Zero or negative damage passes through without touching the mark.
            if (damage <= 0)
            {
                return damage;
            }
            // A later hit in the same bundle reuses the remembered multiplier. Example: with
            // multiplier 2, a first hit of 100 consumes the mark for 200, and a second hit of 80
            // becomes 160. Overflow throws OverflowException.
            if (_bundleDoubled != null && _bundleDoubled.TryGetValue(hit.Target.Id, out int repeatMultiplier))
            {
                return checked(damage * repeatMultiplier);
            }
            MarkResult mark = DoublePenanceMark.TryConsume(hit.Target, damage, hit.ElapsedSeconds);
            if (mark.Consumed)
            {
                if (_bundleDoubled != null)
                {
                    // The multiplier is remembered only while a bundle is open. Outside a bundle
                    // the mark is simply consumed.
                    _bundleDoubled[hit.Target.Id] = mark.Multiplier;
                }
                _pendingEvents.Add(new StatusExpiredEvent(hit.Target.Id, DoublePenanceMarkStatusId, StatusExpireReason.Consumed));
            }
            return mark.Damage;
        }

        /// <summary>
        /// Returns the damage left after the shield. The absorbed event dereferences the attacker
        /// with the null-forgiving operator, so an absorbing hit is expected to carry one.
        /// </summary>
        internal int AbsorbWithSanctifiedShield(in DamageHit hit, int damage)
        {
            ShieldAbsorbResult shield = SanctifiedShield.TryAbsorb(hit.Target, hit.IsPhysical, damage, hit.ElapsedSeconds);
            if (shield.Absorbed > 0)
            {
                _pendingEvents.Add(new ShieldAbsorbedEvent(
                    hit.Attacker!.Id, hit.Target.Id, shield.Absorbed, shield.RemainingCapacity, shield.RemainingHits, true));
            }
            // The expired event carries whatever end reason SanctifiedShield reported.
            if (shield.Ended != null)
            {
                _pendingEvents.Add(new StatusExpiredEvent(hit.Target.Id, SanctifiedShieldStatusId, shield.Ended.Value));
            }
            return shield.Remainder;
        }

        /// <summary>
        /// Sum of area and timed slow percents for a kind, capped at 90.
        /// </summary>
        internal static int TotalSlowPercent(Entity entity, string kind)
        {
            int total = AreaSlowSum(entity, kind);
            if (entity.TimedSlowPercentByKindAndCarrier.TryGetValue(kind, out Dictionary<string, int>? carrierPercent))
            {
                foreach (KeyValuePair<string, int> kv in carrierPercent)
                {
                    if (IsLingerOfActiveAreaSlow(entity, kind, kv.Key))
                    {
                        continue;
                    }
                    total += kv.Value;
                }
            }

            return Math.Min(90, total);
        }

        /// <summary>
        /// A linger carrier ("&lt;skill&gt;Linger") adds nothing while the same skill's area slow of that kind is still active.
        /// </summary>
        private static bool IsLingerOfActiveAreaSlow(Entity entity, string kind, string carrierId)
        {
            // A carrier named exactly by the suffix has no skill part and is never treated as a
            // linger.
            if (!carrierId.EndsWith(LingerSuffix, StringComparison.Ordinal) || carrierId.Length == LingerSuffix.Length)
            {
                return false;
            }
            if (!entity.ActiveAreaSlowPercentByKindAndSource.TryGetValue(kind, out Dictionary<string, Dictionary<int, int>>? bySkill))
            {
                return false;
            }
            // Example: a carrier "iceFieldLinger" matches the area skill "iceField" only if that
            // skill has at least one effect entry for this kind.
            int skillLength = carrierId.Length - LingerSuffix.Length;
            foreach (KeyValuePair<string, Dictionary<int, int>> skillPart in bySkill)
            {
                if (skillPart.Key.Length != skillLength || skillPart.Value.Count == 0)
                {
                    continue;
                }
                if (string.CompareOrdinal(carrierId, 0, skillPart.Key, 0, skillLength) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Each skill contributes only the first percent its effect map yields, so several effects
        /// of one skill do not stack. Percents from different skills add up.
        /// </summary>
        private static int AreaSlowSum(Entity entity, string kind)
        {
            if (!entity.ActiveAreaSlowPercentByKindAndSource.TryGetValue(kind, out Dictionary<string, Dictionary<int, int>>? bySkill) || bySkill.Count == 0)
            {
                return 0;
            }
            int total = 0;
            foreach (var effectIds in bySkill.Values)
            {
                if (effectIds.Count == 0)
                {
                    continue;
                }
                foreach (int percent in effectIds.Values)
                {
                    total += percent;
                    break;
                }
            }
            return total;
        }

        /// <summary>
        /// True when any kind has at least one area source skill. Speed buffs check this to
        /// suppress themselves.
        /// </summary>
        internal static bool IsInsideAreaSlow(Entity entity)
        {
            foreach (Dictionary<string, Dictionary<int, int>> bySkill in entity.ActiveAreaSlowPercentByKindAndSource.Values)
            {
                if (bySkill.Count > 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when the kind has any area source skill or any timed carrier.
        /// </summary>
        private static bool HasAnySlowSource(Entity entity, string kind)
        {
            return (entity.ActiveAreaSlowPercentByKindAndSource.TryGetValue(kind, out Dictionary<string, Dictionary<int, int>>? bySkill) && bySkill.Count > 0)
                || (entity.TimedSlowPercentByKindAndCarrier.TryGetValue(kind, out Dictionary<string, int>? byCarrier) && byCarrier.Count > 0);
        }

        /// <summary>Total slow of a kind as a fraction.</summary>
        internal static double SlowFraction(Entity entity, string kind)
        {
            return TotalSlowPercent(entity, kind) / 100.0;
        }

        /// <summary>
        /// Registers or updates one area slow source, keyed by kind, skill and effect id. A percent
        /// of 0 or below, or a spawn-protected target, clears that source instead.
        /// </summary>
        internal void SetAreaSlowSource(
            Entity target,
            string kind,
            string sourceSkillId,
            int sourceEffectId,
            int percent,
            double elapsedSeconds,
            EntityId? sourceId = null)
        {
            // A spawn-protected target gets no new area slow; the source is cleared instead.
            if (percent > 0 && target.IsSpawnProtected(elapsedSeconds))
            {
                percent = 0;
            }
            if (percent <= 0)
            {
                ClearAreaSlowSource(target, kind, sourceSkillId, sourceEffectId, elapsedSeconds);
                return;
            }

            if (!target.ActiveAreaSlowPercentByKindAndSource.TryGetValue(kind, out var bySkill))
            {
                bySkill = new Dictionary<string, Dictionary<int, int>>();
                target.ActiveAreaSlowPercentByKindAndSource[kind] = bySkill;
            }
            // The active state is read before inserting, so the marker status and its event appear
            // only on the first source of the kind.
            bool wasActive = HasAnySlowSource(target, kind);
            if (!bySkill.TryGetValue(sourceSkillId, out var byEffect))
            {
                byEffect = new Dictionary<int, int>();
                bySkill[sourceSkillId] = byEffect;
            }
            // Debuff credit is recorded on every call, including when an existing percent is
            // refreshed.
            _ctx.Credit.RecordDebuff(target, sourceId);
            byEffect[sourceEffectId] = percent;
            if (!wasActive)
            {
                target.Statuses.Apply(new StatusInstance(kind, null, _ctx.Tick));
                _pendingEvents.Add(new StatusAppliedEvent(target.Id, kind, 0));
            }
        }

        /// <summary>
        /// Removes one area source. Missing entries return quietly. Empty effect maps are pruned so
        /// that AreaSlowSum and IsInsideAreaSlow ignore them.
        /// </summary>
        internal void ClearAreaSlowSource(
            Entity target,
            string kind,
            string sourceSkillId,
            int sourceEffectId,
            double elapsedSeconds)
        {
            if (!target.ActiveAreaSlowPercentByKindAndSource.TryGetValue(kind, out var bySkill))
            {
                return;
            }
            if (!bySkill.TryGetValue(sourceSkillId, out var byEffect))
            {
                return;
            }
            if (!byEffect.Remove(sourceEffectId))
            {
                return;
            }
            if (byEffect.Count == 0)
            {
                bySkill.Remove(sourceSkillId);
            }
            // The marker is removed only when no area or timed source of the kind remains, and the
            // reason is LeftArea.
            if (bySkill.Count == 0 && !HasAnySlowSource(target, kind))
            {
                target.Statuses.Remove(kind);
                _pendingEvents.Add(new StatusExpiredEvent(target.Id, kind, StatusExpireReason.LeftArea));
            }
        }

        /// <summary>Area entry strip: removes every speed buff from this target.</summary>
        internal void StripSpeedBuffs(Entity target, double elapsedSeconds)
        {
            StripSpeedBuffs(target, StatusExpireReason.StrippedByArea, elapsedSeconds);
        }

        /// <summary>
        /// Removes each configured speed buff in ordinal order. RemoveGenericStatus skips the ones
        /// absent or inactive.
        /// </summary>
        internal void StripSpeedBuffs(Entity target, StatusExpireReason reason, double elapsedSeconds)
        {
            if (target.Statuses.All.Count == 0)
            {
                return;
            }
            if (_sortedSpeedBuffIds == null)
            {
                // The cache is filled once and not refreshed afterwards.
                _sortedSpeedBuffIds = _ctx.SpeedBuffStatusIds.OrderBy(i => i, System.StringComparer.Ordinal).ToArray();
            }
            foreach (string statusId in _sortedSpeedBuffIds)
            {
                RemoveGenericStatus(target, statusId, reason, elapsedSeconds);
            }
        }

        internal bool IsSpeedBuff(string statusId)
        {
            return _ctx.SpeedBuffStatusIds.Contains(statusId);
        }

        /// <summary>
        /// Speed buff data packing: Data = MovePercent * 1000 + AttackIntervalReductionPercent (0..99).
        /// </summary>
        internal static int PackSpeedBuff(int movePercent, int attackIntervalReductionPercent)
        {
            // Example: move 25 and reduction 10 pack to 25010. Reduction is clamped to 0..99 so it
            // never reaches into the thousands digit, and move is floored at 0.
            return Math.Max(0, movePercent) * 1000 + Math.Min(99, Math.Max(0, attackIntervalReductionPercent));
        }

        /// <summary>Movement multiplier from a Divine Haste instance, 1.0 while suppressed inside an area slow.</summary>
        internal static double SpeedBuffMoveMultiplier(Entity entity, double elapsedSeconds)
        {
            if (!entity.Statuses.TryGet(DivineHasteStatusId, out var instance) || !instance.IsActive(elapsedSeconds))
            {
                return 1.0;
            }
            if (IsInsideAreaSlow(entity))
            {
                return 1.0;
            }
            // Integer division picks out the move part. Example: 25010 / 1000 = 25, which gives
            // 1.25.
            return 1.0 + (instance.Data / 1000) / 100.0;
        }

        /// <summary>Combined move haste from Divine Haste and the mount, each taken as a fraction of the interval;
        /// the remaining interval is floored at 0.1.</summary>
        internal static double MoveHasteMultiplier(Entity entity, double elapsedSeconds, double mountMoveSpeedPercent)
        {
            // Example: Divine Haste at 1.25 gives a fraction of 0.2, and a 25 percent mount also
            // gives 0.2. The pool is 0.6 and the result about 1.667. The 0.1 floor caps the result
            // at 10.
            double divine = 1.0 - (1.0 / SpeedBuffMoveMultiplier(entity, elapsedSeconds));
            double mountFraction = 1.0 - (1.0 / (1.0 + (Math.Max(0, mountMoveSpeedPercent) / 100.0)));
            double pool = Math.Max(0.1, 1.0 - divine - mountFraction);
            return 1.0 / pool;
        }

        /// <summary>
        /// The three interval multipliers multiply together. Example: 1000 ms with a 10 percent
        /// haste reduction and Flurry gives 1000 × 0.9 × about 0.769, about 692 ms.
        /// </summary>
        internal static double ApplyCharacterSpeedBuffs(double baseValue, Entity entity, double elapsedSeconds)
        {
            return baseValue
                * SpeedBuffAttackIntervalMultiplier(entity, elapsedSeconds)
                * FlurryAttackIntervalMultiplier(entity, elapsedSeconds)
                * BerserkAttackIntervalMultiplier(entity, elapsedSeconds);
        }

        internal static double SpeedBuffAttackIntervalMultiplier(Entity entity, double elapsedSeconds)
        {
            if (!entity.Statuses.TryGet(DivineHasteStatusId, out var instance) || !instance.IsActive(elapsedSeconds))
            {
                return 1.0;
            }
            if (IsInsideAreaSlow(entity))
            {
                return 1.0;
            }
            // The remainder picks out the reduction. Example: 25010 % 1000 = 10, which gives 0.9.
            return 1.0 - ((instance.Data % 1000) / 100.0);
        }

        internal static double FlurryAttackIntervalMultiplier(Entity entity, double elapsedSeconds)
        {
            if (!entity.Statuses.IsActive(FlurryStatusId, elapsedSeconds))
            {
                return 1.0;
            }
            if (IsInsideAreaSlow(entity))
            {
                return 1.0;
            }
            // Flurry shortens the interval by the same factor as Berserk, unless an area slow
            // suppresses it.
            return 0.7692307692307692;
        }

        /// <summary>
        /// A Berserk target refuses speed buffs. Outside an area slow, the buff first cures timed
        /// move and attack slows, or only attack slows when asked.
        /// </summary>
        internal void ApplySpeedBuff(
            Entity target,
            string statusId,
            double durationSeconds,
            EntityId? sourceId,
            int data,
            double elapsedSeconds,
            bool cureAttackSlowsOnly = false)
        {
            if (target.Statuses.IsActive(BerserkStatusId, elapsedSeconds))
            {
                return;
            }
            bool insideArea = IsInsideAreaSlow(target);
            if (!insideArea)
            {
                CureNonAreaMoveAndAttackSlows(target, elapsedSeconds, cureAttackSlowsOnly);
            }
            target.Statuses.Apply(new StatusInstance(statusId, sourceId, _ctx.Tick, elapsedSeconds + durationSeconds, data));
            _ctx.Credit.RecordSupport(target, sourceId);
            _pendingEvents.Add(new StatusAppliedEvent(target.Id, statusId, durationSeconds));
            // Inside an area slow the buff is applied and then stripped at once, so both an
            // applied and an expired event are raised.
            if (insideArea)
            {
                RemoveGenericStatus(target, statusId, StatusExpireReason.StrippedByArea, elapsedSeconds);
            }
        }

        /// <summary>Removes the timed move and attack slow carriers when a speed buff is granted outside an area slow.</summary>
        private void CureNonAreaMoveAndAttackSlows(Entity target, double elapsedSeconds, bool attackOnly = false)
        {
            // Carrier ids are merged without repeats and sorted ordinally. Expiring a carrier
            // clears all of its slow kinds, so its cast slow goes with it.
            List<string> carriers = new List<string>();
            string[] kinds = attackOnly
                ? new[] { SlowAttackStatusId }
                : new[] { SlowMoveStatusId, SlowAttackStatusId };
            foreach (string kind in kinds)
            {
                if (!target.TimedSlowPercentByKindAndCarrier.TryGetValue(kind, out Dictionary<string, int>? byCarrier))
                {
                    continue;
                }
                foreach (string id in byCarrier.Keys)
                {
                    if (!carriers.Contains(id))
                    {
                        carriers.Add(id);
                    }
                }
            }
            carriers.Sort(StringComparer.Ordinal);
            foreach (string carrierId in carriers)
            {
                RemoveGenericStatus(target, carrierId, StatusExpireReason.Dispelled, elapsedSeconds);
            }
        }

        /// <summary>
        /// Applies a timed carrier status and records its percent for each slow kind. A
        /// spawn-protected target gets nothing.
        /// </summary>
        internal void ApplyTimedSlow(
            Entity target,
            string carrierId,
            double durationSeconds,
            EntityId? sourceId,
            int movePercent,
            int castPercent,
            int attackPercent,
            double elapsedSeconds)
        {
            if (target.IsSpawnProtected(elapsedSeconds))
            {
                return;
            }
            // A move or attack slow takes speed buffs off.
            if (movePercent > 0 || attackPercent > 0)
            {
                StripSpeedBuffs(target, StatusExpireReason.Dispelled, elapsedSeconds);
            }
            target.Statuses.Apply(new StatusInstance(carrierId, sourceId, _ctx.Tick, elapsedSeconds + durationSeconds));
            _ctx.Credit.RecordDebuff(target, sourceId);
            _pendingEvents.Add(new StatusAppliedEvent(target.Id, carrierId, durationSeconds));
            // A percent of 0 or below clears that kind for this carrier. Re-applying a carrier
            // with a zero cast slow removes its earlier cast entry.
            RegisterTimedSlowKind(target, SlowMoveStatusId, carrierId, movePercent);
            RegisterTimedSlowKind(target, SlowCastStatusId, carrierId, castPercent);
            RegisterTimedSlowKind(target, SlowAttackStatusId, carrierId, attackPercent);
        }

        private void RegisterTimedSlowKind(Entity target, string kind, string carrierId, int percent)
        {
            if (percent <= 0)
            {
                ClearTimedSlowKind(target, kind, carrierId, StatusExpireReason.DurationElapsed);
                return;
            }
            // The active state is read before the insert, so the marker and its event come only
            // with the first source of the kind.
            bool wasActive = HasAnySlowSource(target, kind);
            if (!target.TimedSlowPercentByKindAndCarrier.TryGetValue(kind, out var byCarrier))
            {
                byCarrier = new Dictionary<string, int>();
                target.TimedSlowPercentByKindAndCarrier[kind] = byCarrier;
            }
            byCarrier[carrierId] = percent;
            if (!wasActive)
            {
                target.Statuses.Apply(new StatusInstance(kind, null, _ctx.Tick));
                _pendingEvents.Add(new StatusAppliedEvent(target.Id, kind, 0));
            }
        }

        /// <summary>
        /// Removes one carrier from one kind. The marker goes only when neither an area nor a timed
        /// source of the kind is left.
        /// </summary>
        private void ClearTimedSlowKind(Entity target, string kind, string carrierId, StatusExpireReason reason)
        {
            if (!target.TimedSlowPercentByKindAndCarrier.TryGetValue(kind, out var byCarrier))
            {
                return;
            }
            if (!byCarrier.Remove(carrierId))
            {
                return;
            }
            if (byCarrier.Count == 0)
            {
                target.TimedSlowPercentByKindAndCarrier.Remove(kind);
            }
            if (!HasAnySlowSource(target, kind) && target.Statuses.TryGet(kind, out _))
            {
                target.Statuses.Remove(kind);
                _pendingEvents.Add(new StatusExpiredEvent(target.Id, kind, reason));
            }
        }

        /// <summary>
        /// Called on every expiry. An entity with no timed slows returns at once.
        /// </summary>
        private void ClearTimedSlowSources(Entity target, string carrierId, StatusExpireReason reason)
        {
            if (target.TimedSlowPercentByKindAndCarrier.Count == 0)
            {
                return;
            }
            ClearTimedSlowKind(target, SlowMoveStatusId, carrierId, reason);
            ClearTimedSlowKind(target, SlowCastStatusId, carrierId, reason);
            ClearTimedSlowKind(target, SlowAttackStatusId, carrierId, reason);
        }

        /// <summary>
        /// Expires every timed status past its end, except Freeze. Statuses without an end time are
        /// left alone.
        /// </summary>
        internal void AdvanceGenericStatusExpiry(Entity entity, double elapsedSeconds)
        {
            // Snapshot first: expiring and applying statuses below changes the collection.
            int statusCount = entity.Statuses.All.Count;
            StatusInstance[] statuses = statusCount == 0 ? Array.Empty<StatusInstance>() : new StatusInstance[statusCount];
            int idx = 0;
            if (statusCount != 0)
            {
                foreach (var status in entity.Statuses.All)
                {
                    statuses[idx++] = status;
                }
            }
            foreach (var status in statuses)
            {
                StatusInstance current = status;
                if (current.StatusId == FreezeStatusId)
                {
                    continue;
                }
                if (!current.ExpiresAtSeconds.HasValue)
                {
                    continue;
                }
                if (elapsedSeconds + 1e-9 < current.ExpiresAtSeconds.Value)
                {
                    continue;
                }
                if (current.StatusId == StonePetrifyingStatusId)
                {
                    // The Stone duration and source are read before the expire, since the instance
                    // and its source entry are removed first.
                    int carriedStoneMs = current.Data;
                    EntityId? petrifySource = _petrifyingSource.TryGetValue(entity.Id, out EntityId petSrc) ? petSrc : null;
                    _petrifyingSource.Remove(entity.Id);
                    ExpireGenericStatus(entity, StonePetrifyingStatusId, StatusExpireReason.DurationElapsed);
                    // Petrifying running out turns into Stone.
                    if (!entity.IsDead)
                    {
                        // Stone goes through ApplyStone, so INT reduction and the hard CC
                        // hierarchy still apply. A dead entity does not turn to stone.
                        ApplyStone(entity, carriedStoneMs, elapsedSeconds, petrifySource);
                    }
                }
                else
                {
                    ExpireGenericStatus(entity, current.StatusId, StatusExpireReason.DurationElapsed);
                }
            }
        }

        /// <summary>
        /// Example: effective INT 21 cuts 2.5 percent per point above 1, which is 50 percent, so a
        /// 4000 ms base becomes 2000 ms plus the config floor. INT 41 or more leaves only the
        /// floor.
        /// </summary>
        internal void ApplyFreeze(Entity target, double freezeDurationBaseMs, double elapsedSeconds, EntityId? sourceId = null)
        {
            if (target.IsSpawnProtected(elapsedSeconds))
            {
                return;
            }
            double intReduction = Math.Clamp(0.025 * (StatBuffs.EffectiveInt(target, elapsedSeconds) - 1), 0.0, 1.0);
            double reducedDurationMs = freezeDurationBaseMs * (1.0 - intReduction) + _freezeStatus.DurationFloorMs;
            double durationSeconds = reducedDurationMs / 1000.0;

            StatusInstance existing;
            // A Freeze that is still active is not refreshed or extended.
            if (target.Statuses.TryGet(FreezeStatusId, out existing) && existing.IsActive(elapsedSeconds))
            {
                return;
            }

            double now = elapsedSeconds;
            double expiresAt = now + durationSeconds;

            StatusInstance frozenInstance = new StatusInstance(FreezeStatusId, null, _ctx.Tick, expiresAt);
            HardCcApplyResult ccResult = HardCcHierarchy.TryApply(target.Statuses, HardCcRanks, frozenInstance, elapsedSeconds, out IReadOnlyList<string> supersededStatusIds);
            if (ccResult == HardCcApplyResult.Blocked)
            {
                return;
            }
            RaiseSupersededStatusExpiry(target.Id, supersededStatusIds);
            CancelOrdersOnCcLanding(target, SkillRejectReason.Frozen);
            _ctx.Credit.RecordDebuff(target, sourceId);
            _pendingEvents.Add(new StatusAppliedEvent(target.Id, FreezeStatusId, durationSeconds));
        }

        /// <summary>
        /// Example: VIT 21 halves the base duration. VIT 41 or more reduces it to 0, since there is
        /// no floor, unlike Freeze. A Stun that is still active is not refreshed.
        /// </summary>
        internal void ApplyStun(Entity target, double stunDurationBaseMs, double elapsedSeconds, EntityId? sourceId = null)
        {
            if (target.IsSpawnProtected(elapsedSeconds))
            {
                return;
            }
            StatusInstance existing;
            if (target.Statuses.TryGet(StunStatusId, out existing) && existing.IsActive(elapsedSeconds))
            {
                return;
            }
            double vitReduction = Math.Clamp(0.025 * (target.Build.Vit - 1), 0.0, 1.0);
            double reducedDurationMs = stunDurationBaseMs * (1.0 - vitReduction);
            double durationSeconds = reducedDurationMs / 1000.0;
            double expiresAt = elapsedSeconds + durationSeconds;
            StatusInstance stunInstance = new StatusInstance(StunStatusId, null, _ctx.Tick, expiresAt);
            HardCcApplyResult ccResult = HardCcHierarchy.TryApply(target.Statuses, HardCcRanks, stunInstance, elapsedSeconds, out IReadOnlyList<string> supersededStatusIds);
            if (ccResult == HardCcApplyResult.Blocked)
            {
                return;
            }
            RaiseSupersededStatusExpiry(target.Id, supersededStatusIds);
            CancelOrdersOnCcLanding(target, SkillRejectReason.Stunned);
            _ctx.Credit.RecordDebuff(target, sourceId);
            _pendingEvents.Add(new StatusAppliedEvent(target.Id, StunStatusId, durationSeconds));
        }

        /// <summary>
        /// Bypasses the hard CC hierarchy and duration reduction. A source-less application drops
        /// any stored source, so the later Stone credits no one.
        /// </summary>
        internal void ApplyPetrifying(Entity target, double petrifyingDurationBaseMs, int stoneDurationBaseMs, double elapsedSeconds, EntityId? sourceId = null)
        {
            if (target.IsSpawnProtected(elapsedSeconds))
            {
                return;
            }
            double durationSeconds = petrifyingDurationBaseMs / 1000.0;
            double expiresAt = elapsedSeconds + durationSeconds;

            // The Stone duration rides on the instance's data until Petrifying runs out.
            StatusInstance newInstance = new StatusInstance(StonePetrifyingStatusId, null, _ctx.Tick, expiresAt, stoneDurationBaseMs);
            target.Statuses.Apply(newInstance);
            if (sourceId != null)
            {
                _petrifyingSource[target.Id] = sourceId.Value;
            }
            else
            {
                _petrifyingSource.Remove(target.Id);
            }
            _ctx.Credit.RecordDebuff(target, sourceId);
            _pendingEvents.Add(new StatusAppliedEvent(target.Id, StonePetrifyingStatusId, durationSeconds));
        }

        /// <summary>Stone landing. Same hard CC hierarchy as Freeze and Stun.</summary>
        internal void ApplyStone(Entity target, double stoneDurationBaseMs, double elapsedSeconds, EntityId? sourceId = null)
        {
            StatusInstance existing;
            if (target.Statuses.TryGet(StoneStatusId, out existing) && existing.IsActive(elapsedSeconds))
            {
                return;
            }

            double intReduction = Math.Clamp(0.025 * (StatBuffs.EffectiveInt(target, elapsedSeconds) - 1), 0.0, 1.0);
            double reducedDurationMs = stoneDurationBaseMs * (1.0 - intReduction);
            double durationSeconds = reducedDurationMs / 1000.0;
            double expiresAt = elapsedSeconds + durationSeconds;

            StatusInstance stoneInstance = new StatusInstance(StoneStatusId, null, _ctx.Tick, expiresAt);
            HardCcApplyResult ccResult = HardCcHierarchy.TryApply(target.Statuses, HardCcRanks, stoneInstance, elapsedSeconds, out IReadOnlyList<string> supersededStatusIds);
            if (ccResult == HardCcApplyResult.Blocked)
            {
                return;
            }
            RaiseSupersededStatusExpiry(target.Id, supersededStatusIds);
            CancelOrdersOnCcLanding(target, SkillRejectReason.Stunned);
            _ctx.Credit.RecordDebuff(target, sourceId);
            _pendingEvents.Add(new StatusAppliedEvent(target.Id, StoneStatusId, durationSeconds));
        }

        /// <summary>
        /// Freeze's own expiry pass, using the same tolerance as the generic pass. Freeze without
        /// an end time stays.
        /// </summary>
        internal void AdvanceFreezeExpiry(Entity entity, double elapsedSeconds)
        {
            StatusInstance freezeStatus;
            if (!entity.Statuses.TryGet(FreezeStatusId, out freezeStatus))
            {
                return;
            }
            if (!freezeStatus.ExpiresAtSeconds.HasValue)
            {
                return;
            }
            if (elapsedSeconds + 1e-9 < freezeStatus.ExpiresAtSeconds.Value)
            {
                return;
            }

            entity.Statuses.Remove(FreezeStatusId);
            _pendingEvents.Add(new StatusExpiredEvent(entity.Id, FreezeStatusId, StatusExpireReason.DurationElapsed));
        }

        /// <summary>True while a live, in-range Cover link from a living Templar is on this target.</summary>
        internal bool IsUnderCover(Entity entity, double elapsedSeconds)
        {
            return CoveringTemplarOf(entity, elapsedSeconds) != null;
        }

        /// <summary>
        /// True while frozen, stunned or turned to stone.
        /// </summary>
        internal static bool IsHardCcd(Entity entity, double elapsedSeconds)
        {
            // Covers the three hard CC kinds in HardCcRanks. Rooted is not included.
            return entity.IsFrozen(elapsedSeconds)
                || entity.Statuses.IsActive(StunStatusId, elapsedSeconds)
                || entity.Statuses.IsActive(StoneStatusId, elapsedSeconds);
        }

        /// <summary>
        /// Flinch: a moving target loses its orders. Berserk ignores it; Iron Will spends a charge instead.
        /// </summary>
        internal void ApplyFlinch(Entity target, double elapsedSeconds)
        {
            // Berserk ignores flinch entirely. An active Iron Will blocks it. With positive Data,
            // one charge is spent: 3 becomes 2, and 1 expires the status as Consumed. Data of 0
            // blocks without spending.
            if (target.Statuses.IsActive(BerserkStatusId, elapsedSeconds))
            {
                return;
            }
            if (target.Statuses.TryGet(IronWillStatusId, out var ironWill) && ironWill.IsActive(elapsedSeconds))
            {
                if (ironWill.Data > 0)
                {
                    int charges = ironWill.Data - 1;
                    if (charges <= 0)
                    {
                        ExpireGenericStatus(target, IronWillStatusId, StatusExpireReason.Consumed);
                        return;
                    }
                    // The same source, tick and end time are kept, and only the charge count
                    // changes.
                    target.Statuses.Apply(new StatusInstance(ironWill.StatusId, ironWill.SourceId, ironWill.AppliedAtTick,
                        ironWill.ExpiresAtSeconds, charges));
                }
                return;
            }
            // The flinch window is set for every target that reaches here. Orders are dropped only
            // while moving.
            target.FlinchedUntilSeconds = elapsedSeconds + (_config.FlinchDurationMs / 1000.0);
            if (target.IsMoving)
            {
                target.AttackTargetId = null;
                target.AttackTargetPlannedForCell = null;
                target.PendingCastSkillId = null;
                target.PendingCastTargetId = null;
                target.PendingCastTargetPlannedForCell = null;
                target.PendingCastTargetCell = null;
                // Mid-edge, the entity finishes the edge it is on with an empty onward path,
                // instead of dropping the path outright.
                if (target.EdgeProgress > 0f)
                {
                    target.ContinueEdgeThenFollow(target.Path[0], new List<Cell>());
                }
                else
                {
                    target.ClearPath();
                }
            }
        }

        /// <summary>
        /// Draws exactly one RNG value on every call, whatever the outcome, and passes it to the
        /// tracker.
        /// </summary>
        internal bool RollEscalatingChance(string skillId, EntityId casterId, EntityId targetId,
            IReadOnlyList<double> ladderPercent, double decayGapSeconds, double elapsedSeconds, int? resistanceStat, int? maxStat)
        {
            return _escalatingChanceTracker.RollAndAdvance(skillId, casterId, targetId, ladderPercent, decayGapSeconds, elapsedSeconds,
                _rng.NextDouble(), resistanceStat, maxStat);
        }

        /// <summary>Read-only check whether the hard CC hierarchy would block this status; consumes no randomness.</summary>
        internal bool WouldHardCcBlock(Entity target, string statusId, double elapsedSeconds)
        {
            return HardCcHierarchy.WouldBlock(target.Statuses, HardCcRanks, statusId, elapsedSeconds);
        }

        /// <summary>False for statuses marked non-dispellable in the status data, and for slow kinds that still have a slow.</summary>
        private bool IsRemovableByDecoherence(Entity target, string statusId)
        {
            // A status with no dispellability entry is removable by default.
            if (_statusDispellability.TryGetValue(statusId, out bool cleanable) && !cleanable)
            {
                return false;
            }
            // A slow kind's marker stays while any slow percent of that kind remains. Other ids
            // have no slow entries and give 0 here.
            if (TotalSlowPercent(target, statusId) > 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>Removes an active, dispellable status by id.</summary>
        internal bool TryDispel(Entity target, string statusId, double elapsedSeconds)
        {
            // Returns true only when a status was actually removed.
            if (!IsRemovableByDecoherence(target, statusId))
            {
                return false;
            }
            if (!target.Statuses.TryGet(statusId, out var status) || !status.IsActive(elapsedSeconds))
            {
                return false;
            }
            ExpireGenericStatus(target, statusId, StatusExpireReason.Dispelled);
            return true;
        }

        internal int TryDispelAll(Entity target, double elapsedSeconds)
        {
            // Snapshots and sorts ordinally, so dispel events come out in a fixed order. The
            // TryGet re-check skips statuses an earlier expire in this loop already removed. It
            // returns the count removed.
            int statusCount = target.Statuses.All.Count;
            StatusInstance[] statuses = statusCount == 0 ? Array.Empty<StatusInstance>() : new StatusInstance[statusCount];
            int idx = 0;
            if (statusCount != 0)
            {
                foreach (StatusInstance status in target.Statuses.All)
                {
                    statuses[idx++] = status;
                }
            }
            Array.Sort(statuses, (a, b) => string.CompareOrdinal(a.StatusId, b.StatusId));
            int removed = 0;
            foreach (StatusInstance status in statuses)
            {
                if (!status.IsActive(elapsedSeconds))
                {
                    continue;
                }
                if (!target.Statuses.TryGet(status.StatusId, out _))
                {
                    continue;
                }
                if (!IsRemovableByDecoherence(target, status.StatusId))
                {
                    continue;
                }
                ExpireGenericStatus(target, status.StatusId, StatusExpireReason.Dispelled);
                removed++;
            }
            return removed;
        }

        /// <summary>
        /// Membership in this table sends a status through HardCcHierarchy in ApplyGenericStatus.
        /// The rank values are passed to HardCcHierarchy with each status.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, int> HardCcRanks = new Dictionary<string, int>
        {
            [FreezeStatusId] = 1,
            [StunStatusId] = 2,
            [StoneStatusId] = 1
        };
    }
}
