/*
 * Turns each tick's batch of simulation events into a list of SoundRequest values (play, loop
 * start, loop stop, stop all) for a playback layer to act on. Feed makes two passes: the first
 * records which skill each visible caster just completed, and the second sends each event to a
 * handler that resolves cue ids from the SfxSheet by skill or status plus a moment name, filters
 * by visibility, and appends requests. Per-entity state kept across Feed calls lets later damage,
 * collisions and ground-effect steps be attributed to a skill and rate-limited. Reset or a
 * WorldResetEvent clears that state. The returned list is the same instance on every call, so
 * callers must consume it before feeding again.
 */
using System;
using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using Zalrotro.Simulation.Skills;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Turns one tick's batched sim events into sound requests: pure (view-model
    /// in, view-model out), no Unity, no IO. Keyed by event type in manifest
    /// lifecycle order (skill.md §"Event Naming") — an unknown event or moment
    /// plays nothing, matching skills.md §"Authoring Rules".
    /// </summary>
    public sealed class SkillSoundRouter
    {
        /// <summary>
        /// Window after a recorded cast in which that caster's skill damage and knockback
        /// collisions still sound as its skill. It is also the window after a Frostlock release in
        /// which a freeze apply is delayed.
        /// </summary>
        public const double DamageAttributionSeconds = 1.5;
        /// <summary>
        /// Fallback minimum gap between ground-effect step sounds when the lookup reports a tick
        /// length of zero or less.
        /// </summary>
        public const double DefaultStepSeconds = 0.4;
        /// <summary>
        /// Fraction of a skill's tick used as the step gap. For example, a 0.6 s tick gives 0.54 s
        /// between steps.
        /// </summary>
        public const double StepShareOfTick = 0.9;
        private const string SpellboltPrefix = "spellbolt.";
        private const string FrostlockId = "frostlock";
        private const string FreezeStatusId = "freeze";
        private const string MirrorShieldId = "mirrorShield";

        private readonly SfxSheet _sheet;
        private readonly SfxLookups _lookups;
        private readonly Func<EntityId, bool> _visible;
        private readonly Func<EntityId, string> _heldItemOf;

        /// <summary>
        /// Reused output buffer, cleared at the start of every Feed and returned directly rather
        /// than copied.
        /// </summary>
        private readonly List<SoundRequest> _out = new List<SoundRequest>();
        /// <summary>
        /// Maps (cue id, absolute start time) to an index in _out, so that repeats within one batch
        /// raise Count instead of adding requests. It is cleared each Feed.
        /// </summary>
        private readonly Dictionary<(string, double), int> _merge = new Dictionary<(string, double), int>();
        /// <summary>
        /// Per-attacker count of spellbolt hits seen in the current batch, used to stagger their
        /// impacts. It is cleared each Feed.
        /// </summary>
        private readonly Dictionary<int, int> _boltIndex = new Dictionary<int, int>();
        /// <summary>
        /// Time of the last non-fizzled Frostlock release by a visible caster. NegativeInfinity
        /// makes now minus this infinite, so no freeze counts as attributed until one occurs.
        /// </summary>
        private double _lastFrostlockAt = double.NegativeInfinity;

        // Conversation state. Nothing decays on its own — only a timestamp that
        // later events read. CR-P1.
        private readonly Dictionary<int, (string SkillId, double At)> _lastCast =
            new Dictionary<int, (string, double)>();
        /// <summary>
        /// Casters with a running cast loop under key "cast:" plus the entity value. Only these get
        /// a LoopStop.
        /// </summary>
        private readonly HashSet<int> _castLoops = new HashSet<int>();
        /// <summary>
        /// Ground effects with a running loop under key "ge:" plus the effect id.
        /// </summary>
        private readonly HashSet<int> _effectLoops = new HashSet<int>();
        /// <summary>
        /// Time of the last step sound per ground effect id, for the step rate limit.
        /// </summary>
        private readonly Dictionary<int, double> _lastStep = new Dictionary<int, double>();
        /// <summary>
        /// Center cell per ground effect, captured at spawn, where step impacts are placed.
        /// </summary>
        private readonly Dictionary<int, Cell> _effectCenter = new Dictionary<int, Cell>();
        /// <summary>
        /// Per-attacker time of the last basic-attack sound, for the gap limit.
        /// </summary>
        private readonly Dictionary<int, double> _lastBasicAt = new Dictionary<int, double>();

        // True until the first non-empty batch is fed (CR-P7).
        private bool _firstBatch = true;

        /// <summary>
        /// A null visibility predicate treats every entity as visible. A null held-item lookup
        /// makes every basic attack silent.
        /// </summary>
        public SkillSoundRouter(SfxSheet sheet, SfxLookups lookups,
            Func<EntityId, bool> visible = null, Func<EntityId, string> heldItemOf = null)
        {
            _heldItemOf = heldItemOf;
            _sheet = sheet;
            _lookups = lookups;
            _visible = visible;
        }

        /// <summary>Replay boundary: the feeder re-enables fresh events too.</summary>
        public void Reset()
        {
            // Re-arms the first-batch guard, so the next non-empty batch plays no one-shots.
            _firstBatch = true;
            ClearState();
        }

        /// <summary>
        /// Clears only the cross-batch state. The first-batch flag and the per-batch buffers are
        /// handled by Reset and Feed.
        /// </summary>
        private void ClearState()
        {
            _lastFrostlockAt = double.NegativeInfinity;
            _lastCast.Clear();
            _castLoops.Clear();
            _effectLoops.Clear();
            _lastStep.Clear();
            _effectCenter.Clear();
            _lastBasicAt.Clear();
        }

        /// <param name="now">Simulation time in seconds.</param>
        public List<SoundRequest> Feed(IReadOnlyList<ISimEvent> events, double now)
        {
            // Buffers are cleared before the empty check, so an empty batch returns an empty list
            // and does not use up the first-batch guard.
            _out.Clear();
            _merge.Clear();
            _boltIndex.Clear();
            if (events == null || events.Count == 0)
            {
                return _out;
            }
            // The first batch's replay guard (CR-P7, §EG-AP13).
            var quiet = _firstBatch;
            // Quiet suppresses one-shot plays only. Loop starts and stops from casts and ground
            // effects are still emitted, so loops match sim state even in a quiet batch.
            _firstBatch = false;

            // Two phases (EG-AP7): attacker-owned status events evaluate later
            // in the same tick, so attribution cannot depend on batch order.
            for (var i = 0; i < events.Count; i++)
            {
                // This pass runs before dispatch, so a DamageDealtEvent placed earlier in the
                // batch than its CastCompletedEvent still finds the cast. Only visible casters are
                // recorded.
                if (events[i] is CastCompletedEvent cc && Vis(cc.CasterId))
                {
                    _lastCast[cc.CasterId.Value] = (cc.SkillId, now);
                }
            }

            for (var i = 0; i < events.Count; i++)
            {
                switch (events[i])
                {
                    case WorldResetEvent:
                        // State is cleared mid-batch, including casts recorded in the first pass,
                        // and every later event in this batch is quieted.
                        ClearState();
                        _out.Add(new SoundRequest { Kind = SoundKind.StopAll });
                        quiet = true;
                        break;
                    case CastStartedEvent e: OnCastStarted(e, now, quiet); break;
                    case CastCompletedEvent e: OnCastCompleted(e, now, quiet); break;
                    case CastInterruptedEvent e: OnCastInterrupted(e, now, quiet); break;
                    case GroundCastTargetCellEvent e:
                        // Ground-cast telegraphs are tied to the caster and the target cell, so a
                        // hidden caster silences them. Meteor telegraphs and impacts are
                        // cell-only.
                        Skill(e.SkillId, "telegraph", e.CasterId, e.TargetCell, now, quiet); break;
                    case MeteorShadowEvent e:
                        Skill(e.SkillId, "telegraph", null, e.Cell, now, quiet); break;
                    case MeteorImpactEvent e:
                        Skill(e.SkillId, "impact", null, e.Cell, now, quiet); break;
                    case GroundEffectSpawnedEvent e: OnGroundSpawned(e, now); break;
                    case GroundEffectExpiredEvent e: OnGroundExpired(e, now, quiet); break;
                    case GroundEffectHitEvent e: OnGroundHit(e, now, quiet); break;
                    case DamageDealtEvent e: OnDamage(e, now, quiet); break;
                    case KnockbackCollisionEvent e: OnCollision(e, now, quiet); break;
                    // The guard sends hidden defenders past every case, and with no default they
                    // produce nothing.
                    case DefensiveReactionEvent e when Vis(e.DefenderId):
                        Skill(e.SkillId, "impact", e.DefenderId, null, now, quiet); break;
                    case AttackBlockedEvent e:
                        Skill(e.SkillId, "impact", null, e.BlockerCell, now, quiet); break;
                    case GroundAreaErasedEvent e:
                        Skill(e.SourceSkillId, "impact", null, e.CenterCell, now, quiet); break;
                    case StatusAppliedEvent e:
                        // Example: Frostlock released at 10.0 and freeze applied at 10.8 gives 0.8
                        // ≤ 1.5, so the apply cue starts 0.4 s later than its own delay.
                        Status(e.StatusId, "applied", e.TargetId, now, quiet,
                            // a freeze born together with its Frostlock breakage has no
                            // apply moment of its own (skills.md).
                            extraDelay: e.StatusId == FreezeStatusId
                                && now - _lastFrostlockAt <= DamageAttributionSeconds
                                    ? 0.4f // the sim's content delay (§EG-IG3)
                                    : 0d);
                        break;
                    case StatusExpiredEvent e: OnStatusExpired(e, now, quiet); break;
                    case HealedEvent e:
                        // Heal cues come from the shared table and are tied to the healed target,
                        // so Cues drops them when the target is hidden.
                        Cues(_sheet.ResolveShared("heal"), e.TargetId, null, now, quiet); break;
                }
            }
            return _out;
        }

        private void OnCastStarted(CastStartedEvent e, double now, bool quiet)
        {
            if (!Vis(e.CasterId))
            {
                return;
            }
            Skill(e.SkillId, "castStart", e.CasterId, null, now, quiet);

            // An instant cast has no loop to play.
            if (e.CastDurationSeconds < 0.3)
            {
                return;
            }
            // Reached only for casts of 0.3 s or longer. Shorter casts get just the castStart cue.
            var cues = _sheet.ResolveSkill(e.SkillId, "castLoop", _lookups.ElementOf(e.SkillId));
            if (cues.Length == 0)
            {
                return;
            }
            StopCastLoop(e.CasterId); // nested chants: one loop instance
            var any = false;
            foreach (var cue in cues)
            {
                // The loop cap is the cast duration plus one second, for example 2.0 s giving 3 s.
                // Every cue shares the same per-caster key, so a single LoopStop ends them all.
                any |= Loop(cue, "cast:" + e.CasterId.Value, e.CasterId, null,
                    (float)e.CastDurationSeconds + 1f);
            }
            if (any)
            {
                // The caster is tracked only if at least one cue had clips and emitted a
                // LoopStart.
                _castLoops.Add(e.CasterId.Value);
            }
        }

        private void OnCastCompleted(CastCompletedEvent e, double now, bool quiet)
        {
            // An uninterruptible skill still stops its own loop — that is a
            // cleanup, not an audible consequence.
            StopCastLoop(e.CasterId);
            // The loop stop comes before the visibility check, so a caster who left view still has
            // its loop stopped.
            if (!Vis(e.CasterId))
            {
                return;
            }
            // The Frostlock timestamp that delays a later freeze apply is recorded only for
            // visible, non-fizzled releases.
            if (e.SkillId == FrostlockId && !e.Fizzled)
            {
                _lastFrostlockAt = now;
            }
            // A fizzle plays at the caster with no cell. A release also carries the target cell.
            Skill(e.SkillId, e.Fizzled ? "fizzle" : "release", e.CasterId,
                e.Fizzled ? (Cell?)null : e.TargetCell, now, quiet);
        }

        private void OnCastInterrupted(CastInterruptedEvent e, double now, bool quiet)
        {
            // As with completion, the loop is stopped before the visibility check.
            StopCastLoop(e.CasterId);
            if (!Vis(e.CasterId))
            {
                return;
            }
            Skill(e.SkillId, "interrupt", e.CasterId, null, now, quiet);
        }

        private void StopCastLoop(EntityId caster)
        {
            // Remove returns false when no loop was started, so no stray LoopStop is sent.
            if (_castLoops.Remove(caster.Value))
            {
                _out.Add(new SoundRequest
                {
                    Kind = SoundKind.LoopStop,
                    LoopKey = "cast:" + caster.Value
                });
            }
        }

        private void OnGroundSpawned(GroundEffectSpawnedEvent e, double now)
        {
            // The center is stored even when the skill has no loop cue, so step impacts can still
            // be placed.
            _effectCenter[e.GroundEffectId] = e.CenterCell;
            // Effect loops ignore quiet and visibility, because they have no subject.
            var cues = _sheet.ResolveSkill(e.SkillId, "effectLoop", _lookups.ElementOf(e.SkillId));
            var any = false;
            foreach (var cue in cues)
            {
                // The loop cap is the effect duration plus one second, under a per-effect key that
                // the expiry handler stops.
                any |= Loop(cue, "ge:" + e.GroundEffectId, null, e.CenterCell,
                    (float)e.DurationSeconds + 1f);
            }
            if (any)
            {
                _effectLoops.Add(e.GroundEffectId);
            }
        }

        private void OnGroundExpired(GroundEffectExpiredEvent e, double now, bool quiet)
        {
            if (_effectLoops.Remove(e.GroundEffectId))
            {
                _out.Add(new SoundRequest
                {
                    Kind = SoundKind.LoopStop,
                    LoopKey = "ge:" + e.GroundEffectId
                });
            }
            // Per-effect step and center data go away with the effect.
            _lastStep.Remove(e.GroundEffectId);
            _effectCenter.Remove(e.GroundEffectId);
            // The expire cue is cell-only, so no visibility filter applies.
            Skill(e.SkillId, "expire", null, e.CenterCell, now, quiet);
        }

        private void OnGroundHit(GroundEffectHitEvent e, double now, bool quiet)
        {
            if (!Vis(e.TargetId))
            {
                return;
            }
            // A null skill id looks up the empty string. An unknown skill leaves skill null and
            // falls through to a per-target impact.
            _sheet.Skills.TryGetValue(e.SkillId ?? "", out var skill);
            // skills.md rate-limiting + CR-P6: step at most once per ~90% of
            // the skill's tick — a 0.5 s rhythm under a 0.6 s tick plays 2 of
            // every 3 ticks; "one per entity per tick" would drum every entity
            // standing on the zone. First step is immediate.
            if (skill != null && skill.ImpactPer == "groundEffectStep")
            {
                var tick = _lookups.TickSecondsOf(e.SkillId);
                // The limit is per effect, not per target: when two targets are hit in one tick,
                // the second sees now − last = 0, below the gap, and is skipped. With a tick of
                // zero, the gap is 0.4 s.
                if (_lastStep.TryGetValue(e.GroundEffectId, out var last)
                    && now - last < (tick > 0 ? tick * StepShareOfTick : DefaultStepSeconds))
                {
                    return;
                }
                // The timestamp updates even when no center is known, and the hit then plays on
                // the target.
                _lastStep[e.GroundEffectId] = now;
                if (_effectCenter.TryGetValue(e.GroundEffectId, out var center))
                {
                    Skill(e.SkillId, "impact", null, center, now, quiet);
                    return;
                }
            }
            // Non-step skills, and steps without a stored center, play the impact on the hit
            // target.
            Skill(e.SkillId, "impact", e.TargetId, null, now, quiet);
        }

        private void OnDamage(DamageDealtEvent e, double now, bool quiet)
        {
            switch (e.Source)
            {
                case DamageSource.BasicAttack:
                    OnBasicAttack(e, now, quiet);
                    return;
                case DamageSource.Reflect:
                    if (Vis(e.TargetId))
                    {
                        // Reflected damage always uses the Mirror Shield impact, tied to the
                        // damaged target and its cell.
                        Skill(MirrorShieldId, "impact", e.TargetId, e.TargetCell, now, quiet);
                    }
                    return;
                case DamageSource.Skill:
                    break;
                default:
                    // Damage sources other than basic, reflect and skill make no sound.
                    return;
            }
            if (!Vis(e.TargetId))
            {
                return;
            }
            // Example: a cast at 5.0 with damage at 6.6 gives 1.6 > 1.5, so the damage is silent.
            // Only the attacker's latest visible cast counts.
            if (!_lastCast.TryGetValue(e.AttackerId.Value, out var cast)
                || now - cast.At > DamageAttributionSeconds)
            {
                return;
            }
            // Skills marked ImpactOn "event" sound their impact from their own events, not from
            // damage.
            if (_sheet.Skills.TryGetValue(cast.SkillId, out var skill) && skill.ImpactOn == "event")
            {
                return; // event-driven (e.g. Frostlock blow) impact
            }
            var delay = 0d;
            if (cast.SkillId.StartsWith(SpellboltPrefix, StringComparison.Ordinal))
            {
                // A missing entry reads as 0. Successive hits in one batch are delayed 0.4, 0.47,
                // 0.54, 0.61, 0.68 s, and every later hit stays at 0.68. The values are computed
                // in float.
                _boltIndex.TryGetValue(e.AttackerId.Value, out var index);
                _boltIndex[e.AttackerId.Value] = index + 1;
                // Sim.skill_loadout.cs SpellboltRicochetDelay: 0.4 s (expiry .. hit).
                delay = 0.4f + 0.07f * System.Math.Min(index, 4);
            }
            Skill(cast.SkillId, "impact", e.TargetId, e.TargetCell, now, quiet, extraDelay: delay);
        }

        /// <summary>
        /// Punch/kick impact by weapon tag (`sfx.basicAttack`, SD-14). The
        /// sim's 400 ms per attacker is the sound's rate limit (CR-P6): hits
        /// landing inside it — both fists connecting on one tick — play one.
        /// NPC attackers carry no weapon and stay silent.
        /// </summary>
        private void OnBasicAttack(DamageDealtEvent e, double now, bool quiet)
        {
            // Quiet is checked here, not left to Cues, so a quiet batch does not record a
            // basic-attack timestamp.
            if (quiet || _heldItemOf == null || !Vis(e.TargetId))
            {
                return;
            }
            var item = _heldItemOf(e.AttackerId);
            if (item == null || !_sheet.BasicAttack.TryGetValue(item, out var cueId))
            {
                return;
            }
            // With a 400 ms gap, hits at 2.0 and 2.3 from one attacker play once, whichever target
            // each struck.
            if (_lastBasicAt.TryGetValue(e.AttackerId.Value, out var last)
                && now - last < _sheet.Defaults.BasicAttackGapMs / 1000d)
            {
                return;
            }
            // The timestamp is set before Cues, so the hit counts toward the gap even if its cue
            // turns out to have no clips.
            _lastBasicAt[e.AttackerId.Value] = now;
            Cues(new[] { cueId }, e.TargetId, e.TargetCell, now, quiet);
        }

        private void OnCollision(KnockbackCollisionEvent e, double now, bool quiet)
        {
            // A wall thud is credited to the pusher's recent cast. With none inside the window,
            // the collision is silent.
            if (!_lastCast.TryGetValue(e.SourceId.Value, out var cast)
                || now - cast.At > DamageAttributionSeconds)
            {
                return;
            }
            // No subject skip (CR-L11): the push already landed; an off-screen
            // bystander's wall thud still sounds in the battle's room.
            Skill(cast.SkillId, "collision", null, e.AtCell, now, quiet);
        }

        private void OnStatusExpired(StatusExpiredEvent e, double now, bool quiet)
        {
            // Reasons not listed map to the generic "expired" moment.
            var moment = e.Reason switch
            {
                StatusExpireReason.BrokenByHit => "broken",
                StatusExpireReason.Consumed => "consumed",
                StatusExpireReason.Dispelled => "dispelled",
                // Superseded is the refresh round-trip (status.md): silent.
                StatusExpireReason.Superseded => null,
                _ => "expired",
            };
            if (moment == null)
            {
                return;
            }
            Status(e.StatusId, moment, e.TargetId, now, quiet);
        }

        private void Skill(string skillId, string moment, EntityId? subject, Cell? cell,
            double now, bool quiet, double extraDelay = 0d)
        {
            // Quiet is checked before any sheet or element lookup.
            if (quiet)
            {
                return;
            }
            // The skill's element from the lookups is passed to ResolveSkill along with the skill
            // id and the moment.
            Cues(_sheet.ResolveSkill(skillId, moment, _lookups.ElementOf(skillId)),
                subject, cell, now, quiet, extraDelay);
        }

        private void Status(string statusId, string moment, EntityId target, double now,
            bool quiet, double extraDelay = 0d)
        {
            // Status cues are dropped for a hidden target even though Cues would check again.
            if (quiet || !Vis(target))
            {
                return; // status presentation needs its subject (CR-L11, §EG-UG3)
            }
            // Status cues are resolved with the status's polarity from the lookups.
            Cues(_sheet.ResolveStatus(statusId, moment, _lookups.PolarityOf(statusId)),
                target, null, now, quiet, extraDelay);
        }

        private void Cues(string[] cueIds, EntityId? subject, Cell? cell,
            double now, bool quiet, double extraDelay = 0d)
        {
            // A null cue list plays nothing.
            if (quiet || cueIds == null)
            {
                return;
            }
            // Cell-only requests skip this filter. Subject-tied ones need a visible subject.
            if (subject.HasValue && !Vis(subject.Value))
            {
                return;
            }
            foreach (var id in cueIds)
            {
                var cue = _sheet.Cue(id);
                // Unknown cues and cues without clips are skipped without a request.
                if (cue == null || cue.Clips.Length == 0)
                {
                    continue;
                }
                // The start is absolute sim time. For example, now 12.0 with an extra 0.4 and a
                // DelayMs of 50 gives 12.45.
                var delay = now + extraDelay + cue.DelayMs / 1000d;
                // The same cue at the same start time in one batch becomes one request with a
                // higher Count. The first requester's subject and cell are kept.
                if (_merge.TryGetValue((id, delay), out var index))
                {
                    var existing = _out[index];
                    existing.Count++;
                    _out[index] = existing;
                    continue;
                }
                _merge[(id, delay)] = _out.Count;
                _out.Add(new SoundRequest
                {
                    Kind = SoundKind.Play,
                    CueId = id,
                    Subject = subject,
                    Cell = cell,
                    StartAt = delay,
                    Count = 1
                });
            }
        }

        /// <summary>
        /// Loop starts skip the quiet and visibility checks. A false return tells callers not to
        /// track a loop that never started.
        /// </summary>
        private bool Loop(string cueId, string key, EntityId? subject, Cell? cell, float maxSeconds)
        {
            var cue = _sheet.Cue(cueId);
            if (cue == null || cue.Clips.Length == 0)
            {
                return false;
            }
            _out.Add(new SoundRequest
            {
                Kind = SoundKind.LoopStart,
                CueId = cueId,
                LoopKey = key,
                Subject = subject,
                Cell = cell,
                Count = 1,
                MaxSeconds = maxSeconds
            });
            return true;
        }

        /// <summary>
        /// With no predicate, every entity counts as visible.
        /// </summary>
        private bool Vis(EntityId id) => _visible == null || _visible(id);
    }
}
