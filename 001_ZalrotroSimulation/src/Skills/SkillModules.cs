/*
 * Maps the kind strings named in design data to skill module instances, and implements those
 * modules as overrides of SkillModuleBase hooks. The engine calls Supports and ValidateTargeting
 * before a cast, OnUnitCastStarted when a unit cast begins, OnCastCompleted or OnSelfCastCompleted
 * when it finishes, and OnGroundEffectSpawned, OnGroundEffectErupt, OnMeteorImpact and
 * CanGroundEffectTarget for ground effects. The modules shown keep only constants, so one shared
 * instance in the Default table serves every caster. State that must last from cast start to
 * completion, such as the Steam Vent cell and ratio, is stored on the caster entity. All damage,
 * statuses, randomness, knockback and events go through ISkillWorldServices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalrotro.Simulation.Combat;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using Zalrotro.Simulation.Statuses;

namespace Zalrotro.Simulation.Skills
{
    /// <summary>
    /// Static registry of the modules below, plus the rule for choosing a kind when design data
    /// names none.
    /// </summary>
    internal static class SkillModules
    {
        /// <summary>
        /// Keys are design-data kind strings. Where a module exposes a kind constant, the key uses
        /// that constant, so the key and the module's Kind cannot drift apart. Index initializers
        /// call the dictionary's setter, so a repeated key would silently replace the earlier entry
        /// instead of throwing. The keys canticle and requiem map to two instances of one class,
        /// told apart by the string passed to each.
        /// </summary>
        public static IReadOnlyDictionary<string, ISkillModule> Default { get; } = new Dictionary<string, ISkillModule>
        {
            [SpellboltModule.DefaultKind] = new SpellboltModule(),
            ["groundFreezeField"] = new BlizzardModule(),
            ["escalatingFreeze"] = new FrostlockModule(),
            ["overcharge"] = new OverchargeModule(),
            [StarfallModule.DefaultKind] = new StarfallModule(),
            ["mudsnare"] = new MudsnareModule(),
            ["barrier"] = new BarrierModule(),
            [UnweaveModule.DefaultKind] = new UnweaveModule(),
            [TruesightModule.DefaultKind] = new TruesightModule(),
            [UnearthModule.DefaultKind] = new UnearthModule(),
            ["nullGround"] = new NullGroundModule(),
            ["gravityAnchor"] = new GravityAnchorModule(),
            ["decoherence"] = new DecoherenceModule(),
            ["silencingWord"] = new SilencingWordModule(),
            ["fossilize"] = new FossilizeModule(),
            ["manaSwap"] = new ManaSwapModule(),
            ["manaBurn"] = new ManaBurnModule(),
            ["deliverance"] = new DeliveranceModule(),
            ["heal"] = new HealModule(),
            ["sanctifiedShield"] = new SanctifiedShieldModule(),
            ["doublePenance"] = new DoublePenanceModule(),
            [WeightOfSinModule.DefaultKind] = new WeightOfSinModule(),
            ["halo"] = new HaloModule(),
            ["divineHaste"] = new DivineHasteModule(),
            ["blessedArms"] = new BlessedArmsModule(),
            ["quickeningRite"] = new QuickeningRiteModule(),
            ["canticle"] = new CanticleModule("canticle"),
            ["requiem"] = new CanticleModule("requiem"),
            [WindwallModule.DefaultKind] = new WindwallModule(),
            [ToggleModule.DefaultKind] = new ToggleModule(),
            ["cover"] = new CoverModule(),
            ["mirrorShield"] = new MirrorShieldModule(),
            ["berserk"] = new BerserkModule(),
            [SweepingBlowModule.KindId] = new SweepingBlowModule(),
            ["parry"] = new ParryModule(),
            ["sharpen"] = new SharpenModule(),
            ["flurry"] = new FlurryModule(),
            [TrashTalkModule.DefaultKind] = new TrashTalkModule(),
            ["ironWill"] = new IronWillModule(),
            ["gatherSpirit"] = new GatherSpiritModule(),
            ["spiritConvergence"] = new SpiritConvergenceModule(),
            [SpiritShatterModule.DefaultKind] = new SpiritShatterModule(),
            [StillwaterModule.DefaultKind] = new StillwaterModule(),
            [SteamVentModule.DefaultKind] = new SteamVentModule(),
            ["cinderLoom"] = new CinderLoomModule(),
            ["awakening"] = new AwakeningModule(),
            ["flash"] = new FlashModule(),
            ["nirvanasJudgment"] = new NirvanasJudgmentModule(),
        };

        /// <summary>
        /// Fallback used when a skill names no kind: Unit resolves to the bolt-damage module and
        /// Ground to the ground freeze field. Every other targeting type, Self included, throws, so
        /// a self-targeted skill's data must always name its kind.
        /// </summary>
        public static string DefaultKindFor(SkillTargetingType targetingType)
        {
            return targetingType switch
            {
                SkillTargetingType.Unit => SpellboltModule.DefaultKind,
                SkillTargetingType.Ground => "groundFreezeField",
                _ => throw new InvalidOperationException(
                    $"{nameof(SkillModules)}.{nameof(DefaultKindFor)}: no default skill module exists for a Self-targeted skill — " +
                    $"its design data must name an explicit \"kind\"."),
            };
        }
    }

    /// <summary>
    /// Unit-targeted magic damage dealt HitCount times to a single target. A variant keyed by the
    /// caster's held item can replace the per-hit ratio.
    /// </summary>
    internal sealed class SpellboltModule : SkillModuleBase
    {
        public const string DefaultKind = "boltDamage";
        /// <summary>
        /// Only skills whose id begins with this prefix reject allied targets. Other skills of the
        /// same kind can still be cast on allies. The prefix match is ordinal, so it is
        /// case-sensitive.
        /// </summary>
        private const string SpellboltIdPrefix = "spellbolt.";

        public override string Kind => DefaultKind;

        public override bool Supports(SkillTargetingType targetingType)
        {
            return targetingType == SkillTargetingType.Unit;
        }

        public override SkillRejectReason? ValidateTargeting(Entity caster, SkillDefinition skill, Entity? target, Cell? targetCell, double elapsedSeconds, ISkillWorldServices services)
        {
            // Spellbolt skills reject an allied target.
            if (!skill.Id.StartsWith(SpellboltIdPrefix, StringComparison.Ordinal) || target is null || !TeamRules.IsAlly(target, caster))
            {
                // Null means the cast is not rejected. That covers a skill without the prefix, a
                // cast with no unit target, and a non-allied target.
                return null;
            }

            return SkillRejectReason.SameTeam;
        }

        public override void OnCastCompleted(Entity caster, SkillDefinition skill, Entity? target, double elapsedSeconds, ISkillWorldServices services)
        {
            // A variant found for the current held item replaces the base ratio outright; it is
            // not added to it. For example, a base of 120 and a held-item variant of 150 gives 150
            // per hit, while no held item or no matching variant keeps 120.
            double atkRatioPercentPerHit = skill.MatkRatioPercentPerHit;
            if (skill.Variants is not null
                && caster.CurrentHeldItemId is not null
                && skill.Variants.TryGetValue(caster.CurrentHeldItemId, out SkillVariantDefinition? current))
            {
                atkRatioPercentPerHit = current.MatkRatioPercentPerHit;
            }

            // Overcharge is read once from the caster and applied to every hit of this cast.
            bool isOvercharged = caster.CastIsOvercharged;
            // The defending element is resolved once, before any hit, so all hits use the same
            // element. The target is dereferenced with the null-forgiving operator, so this hook
            // relies on a unit target being present.
            string? defendingElement = services.ResolveDefendingElement(target!, elapsedSeconds);
            // All hits of the cast are grouped into one damage bundle. With a HitCount of zero or
            // less, the bundle is opened and closed with nothing in it.
            services.BeginDamageBundle();
            try
            {
                for (int hit = 0; hit < skill.HitCount; hit++)
                {
                    services.ApplyMagicDamage(caster, target!, atkRatioPercentPerHit, DamageSource.Skill, elapsedSeconds,
                        skill.Element, isOvercharged, defendingElement);
                }
            }
            finally
            {
                // Closing the bundle in finally means an exception during a hit still ends it, so
                // no bundle is left open for later damage.
                services.EndDamageBundle();
            }
        }
    }

    /// <summary>
    /// Enemy-targeted skill that shatters every spirit the target has. An allied target is rejected at cast
    /// time; a dead or shielded target is left alone. `RecordHostileCredit` is only recorded when at least
    /// one spirit was actually spent.
    /// </summary>
    internal sealed class SpiritShatterModule : SkillModuleBase
    {
        public const string DefaultKind = "spiritShatter";

        public override string Kind => DefaultKind;

        public override bool Supports(SkillTargetingType targetingType)
        {
            return targetingType == SkillTargetingType.Unit;
        }

        public override SkillRejectReason? ValidateTargeting(Entity caster, SkillDefinition skill, Entity? target, Cell? targetCell, double elapsedSeconds, ISkillWorldServices services)
        {
            if (target is null || !TeamRules.IsAlly(caster, target))
            {
                return null;
            }

            return SkillRejectReason.SameTeam;
        }

        public override void OnCastCompleted(Entity caster, SkillDefinition skill, Entity? target, double elapsedSeconds, ISkillWorldServices services)
        {
            // No alive or shield check runs at validation time, so a target that died or became
            // shielded during the cast is handled here by doing nothing.
            Entity shatterTarget = target!;
            if (shatterTarget.IsDead)
            {
                return;
            }

            if (TeamRules.ShieldsFromHostile(caster, shatterTarget, elapsedSeconds))
            {
                return;
            }

            // The count is captured before spending, because after the loop it is always zero and
            // could no longer show whether anything was removed.
            int spiritsBefore = services.GetSpirits(shatterTarget);
            // Spirits are removed one call at a time with the Shattered reason, so a target with 3
            // spirits gets three SpendSpirits calls and then one credit record.
            while (services.GetSpirits(shatterTarget) > 0)
            {
                services.SpendSpirits(shatterTarget, 1, SpiritChangeReason.Shattered);
            }

            if (spiritsBefore > 0)
            {
                services.RecordHostileCredit(shatterTarget, caster.Id);
            }
        }
    }

    /// <summary>
    /// Ground-targeted meteor barrage. All meteors are scheduled when the effect spawns, and each
    /// impact deals splash magic damage and may stun.
    /// </summary>
    internal sealed class StarfallModule : SkillModuleBase
    {
        public const string DefaultKind = "starfall";
        /// <summary>
        /// Passed to RollEscalatingChance together with the target's VIT.
        /// </summary>
        private const int StunVitReference = 20;

        public override string Kind => DefaultKind;

        public override bool Supports(SkillTargetingType targetingType)
        {
            return targetingType == SkillTargetingType.Ground;
        }

        /// <summary>
        /// There is no per-tick targeting. Damage comes only through scheduled meteor impacts.
        /// </summary>
        public override bool CanGroundEffectTarget(GroundEffect effect, SkillDefinition skill, Entity? target, double elapsedSeconds, ISkillWorldServices services)
        {
            return false;
        }

        // On spawn the whole barrage is committed in one shot: each meteor's landing cell is drawn the
        // instant the instance spawns and scheduled with its land time and its shadow time, which leads
        // the landing by the skill's shadow lead but never starts before now.
        public override void OnGroundEffectSpawned(GroundEffect effect, SkillDefinition skill, Entity caster, double elapsedSeconds, ISkillWorldServices services)
        {
            // A zero or negative count schedules nothing. This also keeps the division by
            // MeteorCount below from ever dividing by zero.
            if (skill.MeteorCount <= 0)
            {
                return;
            }

            double totalSeconds = skill.DurationMs / 1000.0;
            double shadowLeadSeconds = skill.MeteorShadowLeadMs / 1000.0;

            // Each pass draws its cell before scheduling, so the deterministic random draws are
            // used up in meteor order.
            for (int i = 0; i <= skill.MeteorCount - 1; i++)
            {
                Cell meteorCell = DrawMeteorCell(effect, services);
                // Landings are spread evenly, and the last one falls exactly at the end of the
                // duration. Example: at 10 s with a 3000 ms duration and 3 meteors, the meteors
                // land at 11, 12 and 13 s. With a 1500 ms shadow lead, the first shadow at 9.5 s
                // is clamped to 10 s.
                double landAtSeconds = elapsedSeconds + totalSeconds * (i + 1) / skill.MeteorCount;
                double shadowAtSeconds = landAtSeconds - shadowLeadSeconds;
                if (shadowAtSeconds < elapsedSeconds)
                {
                    shadowAtSeconds = elapsedSeconds;
                }

                services.ScheduleMeteor(effect, meteorCell, skill.MeteorSplashRadiusCells, shadowAtSeconds, landAtSeconds);
            }
        }

        // Rejection-samples the footprint's bounding square with the deterministic `NextRandomInt` draw
        // until a cell inside the footprint shape comes up, with a hard iteration cap.
        private static Cell DrawMeteorCell(GroundEffect effect, ISkillWorldServices services)
        {
            // A zero or negative radius returns the center without using any random draws, which
            // leaves the random sequence unchanged.
            int radius = effect.FootprintRadiusCells;
            if (radius <= 0)
            {
                return effect.CenterCell;
            }

            // The cap bounds the loop. After 1000 misses the center cell is returned.
            const int MaxAttempts = 1000;
            for (int attempt = 0; attempt < MaxAttempts; attempt++)
            {
                // Each attempt uses two draws, x then y, so every rejected candidate still
                // advances the deterministic sequence by two.
                int dx = services.NextRandomInt(-radius, radius + 1);
                int dy = services.NextRandomInt(-radius, radius + 1);
                var candidate = new Cell(effect.CenterCell.X + dx, effect.CenterCell.Y + dy);
                if (GroundEffectShapeMath.Contains(candidate, effect.CenterCell, radius, effect.Shape))
                {
                    return candidate;
                }
            }

            // Falls back to the center cell if no sample landed inside the footprint.
            return effect.CenterCell;
        }

        /// <summary>
        /// Runs once for each scheduled meteor as it lands, splashing every valid enemy inside the
        /// meteor's square area.
        /// </summary>
        public override void OnMeteorImpact(PendingMeteor meteor, SkillDefinition skill, Entity owner, double elapsedSeconds, ISkillWorldServices services)
        {
            // Resolved from the skill definition and the meteor's own variant.
            double ratioPercentPerHit = skill.MatkRatioPercentPerHit;
            // The variant comes from the id stored on the meteor, not from the owner's current
            // held item, so switching items after the cast does not change the meteors already
            // scheduled.
            if (skill.Variants is not null
                && meteor.VariantId is not null
                && skill.Variants.TryGetValue(meteor.VariantId, out SkillVariantDefinition? variant))
            {
                ratioPercentPerHit = variant.MatkRatioPercentPerHit;
            }

            // The splash is always a square around the landing cell, whatever shape the footprint
            // has.
            IReadOnlyList<Entity> splashTargets = services.QueryUnitsInArea(
                meteor.Cell, meteor.SplashRadiusCells, GroundEffectShape.Square);

            foreach (Entity target in splashTargets)
            {
                // The team test uses the owner team recorded on the meteor, and the owner itself
                // is never hit.
                if (target.Id == owner.Id || TeamRules.IsAlly(target.Team, meteor.OwnerTeam) || target.IsDead)
                {
                    continue;
                }

                // Up to `HitsPerMeteor` hits per target; a blocked hit ends the target's hits and skips the stun roll.
                bool blocked = false;
                // Each target gets its own damage bundle around its hits.
                services.BeginDamageBundle();
                for (int hit = 0; hit < skill.HitsPerMeteor && !blocked; hit++)
                {
                    // No attack element or defending element is passed, and overcharge comes from
                    // the flag stored on the meteor rather than from the owner now.
                    DamageOutcome hitResult = services.ApplyMagicDamage(owner, target, ratioPercentPerHit,
                        DamageSource.GroundEffect, elapsedSeconds, null, meteor.IsOvercharged, null);
                    blocked = hitResult.Blocked;
                }
                services.EndDamageBundle();

                if (blocked)
                {
                    continue;
                }

                // The stun chance is rolled only after every hit connected. The roll is keyed by
                // the skill, owner and target ids, with the skill's ladder and decay gap and the
                // target's VIT.
                if (!services.RollEscalatingChance(
                    skill.Id, owner.Id, target.Id,
                    skill.EscalatingChanceLadderPercent, skill.EscalatingChanceDecayGapSeconds, elapsedSeconds, target.Build.Vit, StunVitReference))
                {
                    continue;
                }

                // The stun uses the skill's base duration, and the owner is credited as its
                // source.
                services.ApplyStun(target, skill.StunDurationBaseMs, elapsedSeconds, owner.Id);
            }
        }
    }

    /// <summary>
    /// Unit-targeted Steam Vent: an allied target is rejected. When the cast starts, the target's cell and the
    /// vent's ratio are committed on the caster — the free ratio for a target that is not frozen, otherwise the
    /// frozen base ratio plus the freshness ratio scaled by the target's frozen freshness. On completion the
    /// vent is launched from that committed state.
    /// </summary>
    internal sealed class SteamVentModule : SkillModuleBase
    {
        public const string DefaultKind = "steamVent";

        public override string Kind => DefaultKind;

        public override bool Supports(SkillTargetingType targetingType) { return targetingType == SkillTargetingType.Unit; }

        public override SkillRejectReason? ValidateTargeting(Entity caster, SkillDefinition skill, Entity? target, Cell? targetCell,
            double elapsedSeconds, ISkillWorldServices services)
        {
            if (target is null || !TeamRules.IsAlly(target, caster)) return null;

            return SkillRejectReason.SameTeam;
        }

        public override void OnUnitCastStarted(Entity caster, SkillDefinition skill, Entity? target, double elapsedSeconds, ISkillWorldServices services)
        {
            // A negative freshness marks a target that is not frozen and selects the free ratio.
            // Example: a frozen base of 100, a freshness ratio of 50 and a freshness of 0.6 commit
            // 130. A freshness of exactly 0 commits the frozen base alone.
            double freshness = services.FrozenFreshness(target!, elapsedSeconds);
            // The cell is captured at cast start, so the vent later launches where the target
            // stood then, even if the target has moved since.
            caster.CastVentCell = target!.CurrentCell;
            caster.CastVentRatioPct = freshness < 0.0
                ? skill.FreeRatioPct
                : skill.FrozenBaseRatioPct + skill.FreshnessRatioPct * freshness;
            services.RaiseEvent(new SteamVentCommittedEvent(caster.Id, caster.Team, target.Id, target.CurrentCell));
        }

        public override void OnCastCompleted(Entity caster, SkillDefinition skill, Entity? target, double elapsedSeconds, ISkillWorldServices services)
        {
            // Completion uses only the committed cell and ratio. Overcharge, by contrast, is read
            // at completion time.
            services.LaunchSteamVent(caster, skill, target!, caster.CastVentCell, caster.CastVentRatioPct,
                caster.CastIsOvercharged, skill.ImpactDelayTicks);
        }
    }

    /// <summary>
    /// Stillwater ground effect: each eruption hits every living enemy standing on an active footprint cell
    /// that was not already frozen when the eruption began. Victims inside the deep radius take the deep ratio
    /// and are frozen; the rest take the shallow ratio and are slowed.
    /// </summary>
    internal sealed class StillwaterModule : SkillModuleBase
    {
        public const string DefaultKind = "stillwater";
        public const int DeepRadiusCells = 1;
        /// <summary>
        /// Converts elapsed seconds into a tick number for the eruption event. For example, 1.23 s
        /// divided by 0.05 is 24.6, which rounds to tick 25.
        /// </summary>
        private const double TickSeconds = 0.05;

        public override string Kind => DefaultKind;

        public override bool Supports(SkillTargetingType targetingType) { return targetingType == SkillTargetingType.Ground; }

        public override bool CanGroundEffectTarget(GroundEffect effect, SkillDefinition skill, Entity? target, double elapsedSeconds, ISkillWorldServices services) { return false; }

        /// <summary>
        /// Splits this eruption's victims into deep (within <see cref="DeepRadiusCells"/> of the center) and
        /// shallow (the rest of the footprint); each gets its own ratio and its own follow-up effect.
        /// </summary>
        public override void OnGroundEffectErupt(GroundEffect effect, SkillDefinition skill, Entity owner, double elapsedSeconds, ISkillWorldServices services)
        {
            // The event is raised before any damage, so it fires even when the eruption hits no
            // one.
            services.RaiseEvent(new StillwaterEruptEvent(effect.Id, effect.OwnerId, effect.OwnerTeam, effect.CenterCell, (long)Math.Round(elapsedSeconds / TickSeconds)));

            // The query result is copied so that sorting does not change the list services
            // returned. Sorting by id fixes the order in which damage and status effects are
            // applied.
            List<Entity> units = new List<Entity>(services.QueryUnitsInArea(effect.CenterCell, effect.FootprintRadiusCells, effect.Shape));
            units.Sort((a, b) => a.Id.Value.CompareTo(b.Id.Value));

            // Spec.md section 8.18: whether a body is Frozen is a property of the body, not the cell — read once
            // per body before any hit/slow this same pulse applies (which could open a new frost link in the
            // same call and would otherwise leave a half-updated view of the same read).
            HashSet<EntityId> frozenAtEruptionStart = new HashSet<EntityId>();
            foreach (Entity unit in units)
            {
                if (services.IsFrozen(unit, elapsedSeconds)) frozenAtEruptionStart.Add(unit.Id);
            }

            var hitVictims = new List<(Entity Victim, bool Deep)>();
            foreach (Entity unit in units)
            {
                // Dead units, the owner and allies of the recorded owner team are skipped.
                if (unit.IsDead || unit.Id == effect.OwnerId || TeamRules.IsAlly(unit.Team, effect.OwnerTeam)) continue;
                // A unit inside the footprint radius but standing on a cell that is no longer
                // active takes nothing.
                if (!effect.IsCellActive(unit.CurrentCell)) continue;
                if (frozenAtEruptionStart.Contains(unit.Id)) continue; // spec.md section 8.18: see above.

                // The deep test uses the footprint's own shape with radius 1, so only the center
                // cell and its ring count as deep.
                bool deep = GroundEffectShapeMath.Contains(unit.CurrentCell, effect.CenterCell, DeepRadiusCells, effect.Shape);
                double ratio = deep ? effect.DeepRatioPct : effect.ShallowRatioPct;
                DamageOutcome hitResult = services.ApplyMagicDamage(owner, unit, ratio, DamageSource.GroundEffect, elapsedSeconds,
                    skill.Element, effect.IsOvercharged, null);
                // Only a hit that was not blocked and left the victim alive earns a follow-up
                // freeze or slow.
                if (!hitResult.Blocked && !unit.IsDead) hitVictims.Add((unit, deep));
            }

            // Freezes and slows are applied in a second pass, after every hit of this eruption has
            // been dealt.
            foreach ((Entity victim, bool deep) in hitVictims)
            {
                // Death is checked again because state may have changed during the damage pass.
                if (victim.IsDead) continue;
                if (deep)
                {
                    services.ApplyFreeze(victim, effect.FreezeDurationBaseMs, elapsedSeconds, effect.OwnerId);
                }
                else if (effect.SlowMovePercent > 0 && effect.SlowMoveMs > 0)
                {
                    // Only movement is slowed. Cast time and attack interval percents are passed
                    // as 0.
                    services.ApplyTimedSlow(victim, StillwaterSlowStatus, effect.SlowMoveMs / 1000.0, effect.OwnerId,
                        effect.SlowMovePercent, 0, 0, elapsedSeconds);
                }
            }
        }

        /// <summary>
        /// Status id under which every Stillwater slow is applied.
        /// </summary>
        private const string StillwaterSlowStatus = "stillwaterSlow";
    }

    /// <summary>
    /// Unit-targeted physical strike that also hits enemies next to the target, pushes back every
    /// victim it connected with, and deals a collision hit when a push collides.
    /// </summary>
    internal sealed class SweepingBlowModule : SkillModuleBase
    {
        public const string KindId = "sweepingBlow";
        public const int SplashRadiusCells = 1;

        public override string Kind => KindId;

        public override bool Supports(SkillTargetingType targetingType) { return targetingType == SkillTargetingType.Unit; }

        public override void OnCastCompleted(Entity caster, SkillDefinition skill, Entity? target, double elapsedSeconds, ISkillWorldServices services)
        {
            // Splash victims are picked before any damage, from the square around the target. The
            // target, the caster, dead units and the caster's allies are excluded, and the rest
            // are sorted by id for a fixed hit order.
            List<Entity> splash = services.QueryUnitsInArea(target!.CurrentCell, SplashRadiusCells, GroundEffectShape.Square)
                .Where(u => u.Id.Value != target.Id.Value && u.Id.Value != caster.Id.Value && !u.IsDead && !TeamRules.IsAlly(u.Team, caster.Team))
                .OrderBy(u => u.Id.Value).ToList();

            // The main target is struck first, then splash victims in id order.
            bool mainConnected = Hit(caster, skill, target, skill.AtkRatioPercentPerHit, elapsedSeconds, services);
            var connected = new List<Entity>(splash.Count + 1);
            if (mainConnected) connected.Add(target);
            foreach (Entity e in splash)
            {
                // A splash victim that died since selection is skipped.
                if (!e.IsDead && Hit(caster, skill, e, skill.AtkRatioPercentPerHit, elapsedSeconds, services)) connected.Add(e);
            }

            foreach (Entity victim in connected)
            {
                // Only connected victims that are still alive are pushed. Both the death flag and
                // HP are checked.
                if (victim.IsDead || victim.CurrentHp <= 0) continue;
                KnockbackResult result = services.Knockback(caster, victim, skill.PushCells, elapsedSeconds);
                // A collision deals one extra hit at the collision ratio. Whether that hit is
                // blocked is ignored.
                if (result.Collided) Hit(caster, skill, victim, skill.CollisionAtkRatioPercent, elapsedSeconds, services);
            }
        }

        private static bool Hit(Entity caster, SkillDefinition skill, Entity target, double ratioPercent, double elapsedSeconds, ISkillWorldServices services)
        {
            // Attack comes from the held-item rules when the caster holds an item, and from the
            // base Atk otherwise.
            int atk = HeldItemRules.TryGetCurrentHeldItem(caster, out _) ? HeldItemRules.EffectiveAtk(caster, elapsedSeconds) : caster.Atk;
            // Example: attack 87 at ratio 150 gives 130.5, which floors to 130. Any result below
            // 1, such as attack 0, is raised to 1.
            int damage = Math.Max(1, (int)Math.Floor(atk * ratioPercent / 100.0));
            int sharpenBonus = HeldItemRules.SharpenBonus(caster, elapsedSeconds);
            DamageOutcome result = services.ApplyPhysicalDamage(caster, target, damage, DamageSource.Skill, elapsedSeconds, sharpenBonus);
            // True means the hit connected, which is what qualifies a victim for knockback.
            return !result.Blocked;
        }
    }

    internal sealed class ToggleModule : SkillModuleBase
    {
        public const string DefaultKind = "toggle";

        public override string Kind => DefaultKind;

        public override bool Supports(SkillTargetingType targetingType) { return targetingType == SkillTargetingType.Self; }

        public override SkillRejectReason? ValidateTargeting(Entity caster, SkillDefinition skill, Entity? target, Cell? targetCell,
            double elapsedSeconds, ISkillWorldServices services)
        {
            // Rejecting a missing status id at validation keeps the null-forgiving use at
            // completion from ever seeing null when validation runs first.
            return skill.ToggleStatusId is null ? SkillRejectReason.NotBuiltYet : null; // Data integrity: toggle must define status id.
        }

        public override void OnSelfCastCompleted(Entity caster, SkillDefinition skill, double elapsedSeconds, ISkillWorldServices services)
        {
            // The caster applies the status to itself for DurationMs, converted to seconds.
            services.ApplyStatus(caster, skill.ToggleStatusId!, skill.DurationMs / 1000.0, caster.Id, elapsedSeconds);
        }
    }

    internal sealed class TrashTalkModule : SkillModuleBase
    {
        public const string DefaultKind = "trashTalk";

        public override string Kind => DefaultKind;

        public override bool Supports(SkillTargetingType targetingType) { return targetingType == SkillTargetingType.Unit; }

        public override SkillRejectReason? ValidateTargeting(Entity caster, SkillDefinition skill, Entity? target, Cell? targetCell,
            double elapsedSeconds, ISkillWorldServices services)
        {
            if (target is not null && target.Statuses.IsActive("stone", elapsedSeconds)) return SkillRejectReason.TargetStoned; // spec.md section 23.
            return null;
        }

        public override void OnCastCompleted(Entity caster, SkillDefinition skill, Entity? target, double elapsedSeconds, ISkillWorldServices services)
        {
            // A missing or dead target ends the cast with no effect.
            if (target is null || target.IsDead) return;

            // Interrupting comes first, then freeze removal, then provoked. The target loses its
            // cast and any freeze before the provoked status lands.
            services.InterruptCast(target);

            services.RemoveStatus(target, "freeze", StatusExpireReason.BrokenByHit, elapsedSeconds); // spec.md section 21.

            // Both provoked percentages are packed into the single status value passed here.
            services.ApplyStatus(target, "provoked", skill.DurationMs / 1000.0, caster.Id, elapsedSeconds,
                ProvokedRules.Pack(skill.ProvokedAtkPercent, skill.ProvokedDamageTakenPercent));
        }
    }

    internal sealed class TruesightModule : SkillModuleBase
    {
        public const string DefaultKind = "truesight";

        public override string Kind => DefaultKind;

        public override bool Supports(SkillTargetingType targetingType) { return targetingType == SkillTargetingType.Self; }

        public override void OnSelfCastCompleted(Entity caster, SkillDefinition skill, double elapsedSeconds, ISkillWorldServices services)
        {
            // The search is a square around the caster with no team filter. Any hidden unit inside
            // it is revealed, allies and the caster included, and visible units are left alone.
            IReadOnlyList<Entity> hidden = services.QueryUnitsInArea(caster.CurrentCell, skill.FootprintRadiusCells, GroundEffectShape.Square);
            for (int i = 0; i < hidden.Count; i++)
            {
                Entity unit = hidden[i];
                if (!unit.IsHidden) continue;
                services.ApplyStatus(unit, "revealed", skill.RevealDurationMs / 1000.0, caster.Id, elapsedSeconds);
            }
        }
    }

    internal sealed class UnearthModule : SkillModuleBase
    {
        public const string DefaultKind = "unearth";

        public override string Kind => DefaultKind;

        public override bool Supports(SkillTargetingType targetingType) { return targetingType == SkillTargetingType.Ground; }

        public override bool CanGroundEffectTarget(GroundEffect effect, SkillDefinition skill, Entity? target, double elapsedSeconds, ISkillWorldServices services)
        {
            // Unearth's hidden-reveal is spawn-time (it exposes the then-current footprint, once), not a per-tick
            // "currently-targetable" predicate.
            return false;
        }

        public override void OnGroundEffectSpawned(GroundEffect effect, SkillDefinition skill, Entity caster, double elapsedSeconds, ISkillWorldServices services)
        {
            // The effect's own shape and radius are used, and the active-cell check below excludes
            // units on cells that are no longer active.
            IReadOnlyList<Entity> units = services.QueryUnitsInArea(effect.CenterCell, effect.FootprintRadiusCells, effect.Shape);
            for (int i = 0; i < units.Count; i++)
            {
                Entity unit = units[i];
                if (!unit.IsHidden || !effect.IsCellActive(unit.CurrentCell)) continue;
                services.ApplyStatus(unit, "revealed", skill.RevealDurationMs / 1000.0, caster.Id, elapsedSeconds);
            }
        }
    }

    internal sealed class UnweaveModule : SkillModuleBase
    {
        public const string DefaultKind = "unweave";

        public override string Kind => DefaultKind;

        public override bool Supports(SkillTargetingType targetingType) { return targetingType == SkillTargetingType.Ground; }

        public override void OnGroundEffectSpawned(GroundEffect effect, SkillDefinition skill, Entity caster, double elapsedSeconds, ISkillWorldServices services)
        {
            // Cell set of this effect's footprint, used to cut the same cells out of other effects
            // and song auras.
            var select = GroundEffectShapeMath.BuildCellSet(effect.CenterCell, effect.FootprintRadiusCells, effect.Shape);

            // Every other active ground effect is compared with this footprint cell by cell.
            IReadOnlyList<GroundEffect> others = services.QueryAllActiveGroundEffects(effect);
            for (int i = 0; i < others.Count; i++)
            {
                GroundEffect other = others[i];
                var otherCells = GroundEffectShapeMath.BuildCellSet(other.CenterCell, other.FootprintRadiusCells, other.Shape);
                foreach (Cell cell in select)
                {
                    if (!otherCells.Contains(cell)) continue;
                    // Only cells in both footprints are erased, and each one is erased with its
                    // own call.
                    services.EraseGroundEffectCell(other, cell, elapsedSeconds);
                }
            }

            // Song auras lose the same cells as the ground effects.
            services.PunchSongAuraHoles(select);

            // The event reports the center and radius, not the list of erased cells.
            services.RaiseEvent(new GroundAreaErasedEvent(effect.CenterCell, effect.FootprintRadiusCells, skill.Id));
        }

        public override bool CanGroundEffectTarget(GroundEffect effect, SkillDefinition skill, Entity? target, double elapsedSeconds, ISkillWorldServices services)
        {
            return false;
        }
    }

    internal sealed class WeightOfSinModule : SkillModuleBase
    {
        public const string DefaultKind = "weightOfSin";

        public override string Kind => DefaultKind;

        public override bool Supports(SkillTargetingType targetingType)
        {
            return targetingType == SkillTargetingType.Unit;
        }

        public override void OnCastCompleted(Entity caster, SkillDefinition skill, Entity? target, double elapsedSeconds, ISkillWorldServices services)
        {
            // A missing or dead target gets nothing.
            if (target is null || target.IsDead)
            {
                return;
            }

            // The kind string doubles as the status id, and the slow covers movement, cast time
            // and attack interval, each with its own percent.
            services.ApplyTimedSlow(target, DefaultKind, skill.DurationMs / 1000.0, caster.Id,
                skill.SlowMovePercent, skill.SlowCastTimePercent, skill.SlowAttackIntervalPercent, elapsedSeconds);
        }
    }

    internal sealed class WindwallModule : SkillModuleBase
    {
        public const string DefaultKind = "windwall";

        public override string Kind => DefaultKind;

        public override bool Supports(SkillTargetingType targetingType) { return targetingType == SkillTargetingType.Ground; }

        // spec.md section 11.4: at least one footprint cell already occupied by a melee-blocking ground effect rejects
        // the cast.
        public override SkillRejectReason? ValidateTargeting(Entity caster, SkillDefinition skill, Entity? target, Cell? targetCell,
            double elapsedSeconds, ISkillWorldServices services)
        {
            // With no target cell there is nothing to test, so the cast is not rejected.
            if (targetCell is null) return null;

            // The footprint is built from the skill's radius and shape, because the effect itself
            // does not exist yet during validation.
            var footprint = GroundEffectShapeMath.BuildCellSet(targetCell.Value, skill.FootprintRadiusCells, skill.AreaShape);
            foreach (Cell cell in footprint)
            {
                if (!services.HasMeleeBlockingGroundEffectAt(cell)) continue;
                // The first blocked cell found rejects the cast, and no further cells are checked.
                return SkillRejectReason.OverlapsBarrier;
            }

            return null;
        }

        public override bool CanGroundEffectTarget(GroundEffect effect, SkillDefinition skill, Entity? target, double elapsedSeconds, ISkillWorldServices services)
        {
            return false; // No per-tick work of its own.
        }
    }
}
