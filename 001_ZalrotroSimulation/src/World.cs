using System;
using System.Collections.Generic;
using Zalrotro.Simulation.Casting;
using Zalrotro.Simulation.Combat;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.GroundEffects;
using Zalrotro.Simulation.Grid;
using Zalrotro.Simulation.Match;
using Zalrotro.Simulation.Movement;
using Zalrotro.Simulation.ResourcePools;
using Zalrotro.Simulation.Skills;
using Zalrotro.Simulation.Snapshots;
using Zalrotro.Simulation.Songs;
using Zalrotro.Simulation.Spirits;
using Zalrotro.Simulation.Statuses;
using Zalrotro.Simulation.Systems;
using Zalrotro.Simulation.Tuning;

namespace Zalrotro.Simulation
{
    /// <summary>
    /// The deterministic 2D engine. No threads, no clock — the host calls
    /// <see cref="Step"/> once per fixed tick and forwards player input through
    /// <see cref="Submit"/>, then reads <see cref="State"/> afterwards.
    /// </summary>
    public sealed class World : ISkillWorldServices, IDamagePipelineHooks, IMatchFlowHost
    {
        private readonly MatchFlow _matchFlow;

        public string DescribeLatentState() { return LatentStateProbe.Describe(_ctx, _ground, _statuses); }

        private readonly WorldContext _ctx; // Shared game-wide services (tick, RNG, config, arena, skills, entities, skill modules, events), wired once here.
        private readonly WorldTuning _tuning; // Tuning-command system: live-update the skill tuning tables + cinder pending state.
        private readonly ResourceSystem _resources; // Resource system: SP/HP regen, potions, loadouts.
        private readonly GroundEffectSystem _ground; // Ground-effect system.
        private readonly StatusSystem _statuses; // Status-effect system: the owned status-effect services (freeze+stun, shield block, zone slow, petrify).
        private readonly SongSystem _songs; // Song system: aura-zone songs.
        private readonly SpiritSystem _spirits; // Spirit system: spirit counts per entity.
        private readonly SkillModuleResolver _modules; // Skill-module resolver: maps runtime cast onto the engine's shared Cast/Damage pipeline.
        private readonly WorldDamage _damage; // Damage system: the damage-application pipeline (shield/redirect/penance/hit-triggers) + the damage-source HP adjusters.
        private readonly CastTimeline _casts; // Cast timeline: pending casts and cast progression.
        private readonly CastCommands _castCommands; // Cast-command handling: the player's cast-skill commands.
        private readonly MovementSystem _movement; // Movement system: order-planning layer + entity motion + collision geometry + animation clock.
        private readonly NormalAttackSystem _attacks; // Attack system: the auto-repeating basic-attack metronome.
        private readonly PlayerCommands _commands; // Player-command handlers + lobby/roster operations.
        public const int DefaultRngSeed = 12345;
        private WorldState _cachedState;

        /// <summary>The live arena layout (terrain saved from the editor).</summary>
        private ArenaLayout _arena => _ctx.Arena;

        private SimulationConfig _config => _ctx.Config;

        private IReadOnlyDictionary<string, SkillDefinition> _skills => _ctx.Skills;

        /// <summary>Current match phase.</summary>
        public MatchPhase Phase => _matchFlow.Phase;

        /// <summary>Counter for the round currently in progress.</summary>
        public int RoundNumber => _matchFlow.RoundNumber;

        /// <summary>Round wins for Team A.</summary>
        public int RoundWinsTeamA => _matchFlow.RoundWinsTeamA;

        /// <summary>Round wins for Team B.</summary>
        public int RoundWinsTeamB => _matchFlow.RoundWinsTeamB;

        /// <summary>
        /// Team that has won the match; null while the match is still in progress.
        /// </summary>
        public Team? MatchWinner => _matchFlow.MatchWinner;

        /// <summary>Why the most recent round ended; null until a round has ended.</summary>
        public RoundEndReason? LastRoundEndReason => _matchFlow.LastRoundEndReason;

        /// <summary>Seconds left in the current phase.</summary>
        public double PhaseRemainingSeconds => _matchFlow.PhaseRemainingSeconds;

        /// <summary>True once the match clock has begun counting down.</summary>
        public bool MatchClockStarted => _matchFlow.MatchClockStarted;

        private IReadOnlyDictionary<string, ISkillModule> _skillModulesByKind => _ctx.SkillModulesByKind;

        private List<ISimEvent> _pendingEvents => _ctx.PendingEvents;

        private Random _rng => _ctx.Rng;

        private IReadOnlyList<HeldItemDefinition> _heldItemDefinitions => _ctx.HeldItems;

        private readonly Dictionary<EntityId, Entity> _entities = new Dictionary<EntityId, Entity>();

        private World(
            SimulationConfig config,
            ArenaLayout arena,
            IReadOnlyDictionary<string, SkillDefinition> skills,
            FreezeStatusDefinition freezeStatus,
            int rngSeed,
            IReadOnlyList<HeldItemDefinition> heldItemsForDisplay,
            IReadOnlyDictionary<string, ISkillModule> skillModules,
            ElementTable elementTable,
            IReadOnlyDictionary<string, bool> statusDispellability,
            IReadOnlyCollection<string> speedBuffStatusIds,
            StatusRuleTable statusRules)
        {
            // Build the shared service context first; each subsystem constructed below takes it
            // as its first ctor argument.
            _ctx = new WorldContext(
                config, arena, skills, freezeStatus,
                new DrawGuardRandom(rngSeed),
                heldItemsForDisplay ?? Array.Empty<HeldItemDefinition>(),
                skillModules, elementTable, statusDispellability, this, _entities,
                speedBuffStatusIds, statusRules);
            // Build the combat credit system before any subsystem that records hostile
            // damage / debuffs. It needs only the service context.
            _ctx.Credit = new CombatCreditSystem(_ctx);
            // The construction order follows the constructor dependencies. Each subsystem is built
            // after every subsystem it takes as an argument, for example ground effects after
            // movement and the module resolver, and commands last.
            _tuning = new WorldTuning(_ctx);
            _matchFlow = new MatchFlow(_ctx, this);
            _resources = new ResourceSystem(_ctx, _matchFlow);
            _movement = new MovementSystem(_ctx);
            _modules = new SkillModuleResolver(_ctx);
            _ground = new GroundEffectSystem(_ctx, _modules, _movement);
            // Wire tuning's cinder busy check now that _ground exists.
            _tuning.CinderGroundBusy = _ground.HasCinderActivity;
            _statuses = new StatusSystem(_ctx);
            _songs = new SongSystem(_ctx, _statuses);
            _spirits = new SpiritSystem(_ctx);
            _damage = new WorldDamage(_ctx, this, _statuses);
            // Build cast timeline and cast commands handler after their collaborators exist.
            _casts = new CastTimeline(_ctx, _movement, _modules, _statuses, _ground, _songs);
            _castCommands = new CastCommands(_ctx, _movement, _modules, _songs);
            _attacks = new NormalAttackSystem(_ctx, _movement, _statuses, _damage);
            _commands = new PlayerCommands(_ctx, _movement, _statuses, _ground, _damage, _matchFlow, _songs, _spirits);
            // Fail fast at construction if any registered skill would reach the
            // dispatcher with no module able to handle it.
            foreach (SkillDefinition skill in _skills.Values)
            {
                // A skill with no explicit kind falls back to the default kind for its targeting
                // type. This is the same key the dispatcher uses, so every skill is checked the
                // way it will be looked up.
                string kind = skill.Kind ?? SkillModules.DefaultKindFor(skill.TargetingType);
                if (!_skillModulesByKind.ContainsKey(kind))
                {
                    // The constructor throws rather than letting a cast fail later at dispatch
                    // time. The parameter name points at the module table, since that is the side
                    // that lacks the kind.
                    throw new ArgumentException(
                        $"World: no skill module registered for kind \"{kind}\" (skill \"{skill.Id}\").",
                        nameof(skillModules));
                }
            }
        }

        /// <summary>
        /// Convenience factory for a single-player world: mints entity 1 (Team A, at
        /// <paramref name="arena"/>'s player spawn) with <paramref name="playerStats"/>
        /// (or <see cref="ArchetypeStats.Fallback"/>) and the same engine
        /// defaults as the roster overload
        /// <see cref="Create(SimulationConfig, ArenaLayout, IReadOnlyList{PlayerRosterSlot}, DummyStats, IReadOnlyDictionary{string, SkillDefinition}, FreezeStatusDefinition, Nullable{int}, ElementTable, IReadOnlyDictionary{string, bool}, IReadOnlyCollection{string}, StatusRuleTable)"/>.
        /// </summary>
        public static World Create(
            SimulationConfig config,
            ArenaLayout arena,
            ArchetypeStats playerStats = null,
            DummyStats dummyStats = null,
            IReadOnlyDictionary<string, SkillDefinition> skills = null,
            FreezeStatusDefinition freezeStatus = null,
            int? rngSeed = null,
            ElementTable elementTable = null,
            IReadOnlyDictionary<string, bool> statusDispellability = null,
            IReadOnlyCollection<string> speedBuffStatusIds = null,
            StatusRuleTable statusRules = null)
        {
            // The arena is checked here because its player spawn cell is read before delegating.
            if (arena == null)
            {
                throw new ArgumentNullException(nameof(arena));
            }

            // Build a single-player roster (entity 1, Team A) at the arena's player spawn
            // and delegate to the roster overload.
            var roster = new List<PlayerRosterSlot>
            {
                new PlayerRosterSlot(Team.A, arena.PlayerSpawnCell, playerStats ?? ArchetypeStats.Fallback),
            };
            // The single-player form is a one-slot roster at the arena's player spawn. Everything
            // else, including defaults and validation, is handled by the roster overload.
            return Create(
                config, arena, roster, dummyStats, skills, freezeStatus, rngSeed, elementTable,
                statusDispellability, speedBuffStatusIds, statusRules);
        }

        /// <summary>
        /// Build a world with an explicit roster of player slots — one per player, at the
        /// slot's team and spawn cell with its own stats — plus one training dummy
        /// (Team B) per dummy spawn cell the arena authors. The single-player
        /// <see cref="Create(SimulationConfig, ArenaLayout, ArchetypeStats, DummyStats, IReadOnlyDictionary{string, SkillDefinition}, FreezeStatusDefinition, Nullable{int}, ElementTable, IReadOnlyDictionary{string, bool}, IReadOnlyCollection{string}, StatusRuleTable)"/> wrapper
        /// delegates here with a one-slot roster.
        /// </summary>
        public static World Create(
            SimulationConfig config,
            ArenaLayout arena,
            IReadOnlyList<PlayerRosterSlot> roster,
            DummyStats dummyStats = null,
            IReadOnlyDictionary<string, SkillDefinition> skills = null,
            FreezeStatusDefinition freezeStatus = null,
            int? rngSeed = null,
            ElementTable elementTable = null,
            IReadOnlyDictionary<string, bool> statusDispellability = null,
            IReadOnlyCollection<string> speedBuffStatusIds = null,
            StatusRuleTable statusRules = null)
        {
            // Delegate to the internal overload with the default skill modules.
            return Create(
                config, arena, roster, dummyStats, skills, freezeStatus, rngSeed,
                skillModules: null, elementTable, statusDispellability, speedBuffStatusIds,
                statusRules);
        }

        /// <summary>
        /// The full roster factory: explicit skill-module overrides plus element/status
        /// tables. The public roster overload reaches here with
        /// <paramref name="skillModules"/> null (defaulted).
        /// </summary>
        internal static World Create(
            SimulationConfig config,
            ArenaLayout arena,
            IReadOnlyList<PlayerRosterSlot> roster,
            DummyStats dummyStats,
            IReadOnlyDictionary<string, SkillDefinition> skills,
            FreezeStatusDefinition freezeStatus,
            int? rngSeed,
            IReadOnlyDictionary<string, ISkillModule> skillModules,
            ElementTable elementTable = null,
            IReadOnlyDictionary<string, bool> statusDispellability = null,
            IReadOnlyCollection<string> speedBuffStatusIds = null,
            StatusRuleTable statusRules = null)
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            if (arena == null)
            {
                throw new ArgumentNullException(nameof(arena));
            }

            // An empty roster is rejected because entity 1 has to exist, and the held-item list is
            // read from slot 0.
            if (roster == null || roster.Count == 0)
            {
                throw new ArgumentException("roster must list at least one player.", nameof(roster));
            }

            skills ??= new Dictionary<string, SkillDefinition>();
            freezeStatus ??= FreezeStatusDefinition.Fallback;
            skillModules ??= SkillModules.Default;
            // Validation runs against the defaulted module table, so a caller passing null for
            // modules is checked against the defaults.
            SkillModuleResolver.ValidateSkillModuleTargetingTypes(skills, skillModules);
            elementTable ??= ElementTable.Fallback;
            statusDispellability ??= EmptyStatusDispellability;

            World world = new World(
                config, arena, skills, freezeStatus, rngSeed ?? DefaultRngSeed,
                (roster[0].Stats ?? ArchetypeStats.Fallback).HeldItems, skillModules, elementTable, statusDispellability,
                speedBuffStatusIds, statusRules);

            // Entity ids are handed out sequentially from 1: players get them first, in roster
            // order, and dummies continue the count. The first roster slot is therefore always
            // entity 1, the id held in PlayerEntityId.
            int nextEntityIdValue = 1;
            foreach (PlayerRosterSlot slot in roster)
            {
                ArchetypeStats stats = slot.Stats ?? ArchetypeStats.Fallback;
                EntityId playerId = new EntityId(nextEntityIdValue++);
                // Attack, magic attack and the attack interval are derived once from the slot's
                // stats and the config. Later stat changes do not recompute them here.
                int playerAtk = RenewalFormulas.ComputeAtk(stats.Str, stats.Dex, stats.Luk, stats.BaseLevel, stats.WeaponAtk);
                int playerMatk = RenewalFormulas.ComputeMatk(stats.IntStat, stats.Dex, stats.Luk, stats.BaseLevel, stats.WeaponMatk);
                double playerAttackIntervalSeconds = RenewalFormulas.ComputeAttackIntervalSeconds(
                    stats.Agi, config.AttackIntervalBaseMs, config.AttackIntervalReductionMsPerAgi, config.AttackIntervalMinMs);
                Entity player = new Entity(
                    playerId,
                    EntityKind.Player,
                    slot.Team,
                    slot.SpawnCell,
                    stats.MaxHp,
                    stats.MaxSp,
                    playerAtk,
                    playerMatk,
                    stats.Def,
                    stats.Mdef,
                    stats.AttackRangeCells,
                    playerAttackIntervalSeconds,
                    isImmortal: false,
                    new PlayerBuild(stats.Str, stats.Agi, stats.Vit, stats.IntStat, stats.Dex),
                    stats.ClassBaseHp,
                    stats.ClassBaseSp,
                    HeldItemRules.HeldItemIdsOf(stats.HeldItems),
                    stats.DefaultHeldItemId,
                    stats.SkillIds,
                    HeldItemRules.HeldItemDefinitionsByIdOf(stats.HeldItems),
                    stats.ClassBaseCarryCapacityWeight,
                    stats.WalkingCast,
                    stats.MountMoveSpeedPercent);
                // Seed the weight-derived carry-capacity ceiling once the player
                // entity exists, and force an initial recompute of the attack stats.
                player.CarryCapacityPotions = WeightFormulas.MaxPotionCount(
                    player.ClassBaseCarryCapacityWeight, stats.Str, config.PotionWeightUnits);
                // The default held item must be set before the attack-stat recompute, which reads
                // the current held item.
                player.CurrentHeldItemId = stats.DefaultHeldItemId;
                HeldItemRules.RecomputeNormalAttackStats(player, 0d);
                world._entities[playerId] = player;
                // The occupancy set is updated together with the entity table, so pathing and
                // collision treat the spawn cell as occupied from the start.
                world._movement.AddOccupant(player.CurrentCell);
                world._matchFlow.RegisterRosterPlayer(playerId, slot.Team);
            }

            // Match flow is initialised after every player is registered, so that the prep phase
            // starts with the complete roster. Dummies are added afterwards and are not registered
            // with match flow.
            world._matchFlow.InitializeAfterRoster(config.PrepPhaseSeconds);

            // No dummies are created when the arena lists no dummy spawn cells.
            if (arena.DummySpawnCells.Count > 0)
            {
                DummyStats stats = dummyStats ?? DummyStats.Fallback;
                foreach (Cell cell in arena.DummySpawnCells)
                {
                    EntityId dummyId = new EntityId(nextEntityIdValue++);
                    world._entities[dummyId] = new Entity(
                        dummyId,
                        EntityKind.EnemyDummy,
                        Team.B,
                        cell,
                        stats.MaxHp,
                        maxSp: 0,
                        0,
                        0,
                        stats.Def,
                        stats.Mdef,
                        attackRangeCells: 0,
                        attackIntervalSeconds: double.MaxValue,
                        isImmortal: true);
                }
            }

            // Regen timers are scheduled one interval after time zero for every entity, dummies
            // included, so the first regen happens after a full interval rather than on the first
            // tick.
            foreach (Entity entity in world._entities.Values)
            {
                entity.NextSpRegenAtSeconds = config.SpRegenIntervalSeconds;
                entity.NextHpRegenAtSeconds = config.HpRegenIntervalSeconds;
            }

            return world;
        }

        /// <summary>The live arena layout (terrain saved from the editor).</summary>
        public ArenaLayout Arena => _arena;

        /// <summary>The simulation configuration.</summary>
        public SimulationConfig Config => _config;

        /// <summary>
        /// True when the last <see cref="Submit"/> of a cast command emitted a
        /// <see cref="SkillRejectedEvent"/>. Reset at the top of every Submit's
        /// epilogue; read right after it.
        /// </summary>
        public bool LastSubmitWasARejectedSkillCast { get; private set; }

        /// <summary>Apply a player command immediately.</summary>
        public void Submit(ICommand command)
        {
            // Invalidate the cached snapshot; the command may change state.
            _cachedState = null;
            // The queue length before dispatch marks where this command's events begin. Both the
            // spawn-protection check and the rejection scan depend on it.
            int eventCountBefore = _pendingEvents.Count;
            switch (command)
            {
                case MoveCommand move:
                    _movement.HandleMove(move);
                    break;
                case AttackCommand attack:
                    _attacks.HandleAttack(attack);
                    break;
                case StopAttackCommand stopAttack:
                    _attacks.HandleStopAttack(stopAttack);
                    break;
                case CastSkillCommand cast:
                    _castCommands.HandleCastSkill(cast);
                    break;
                case CastSkillAtCellCommand castAtCell:
                    _castCommands.HandleCastSkillAtCell(castAtCell);
                    break;
                case CastSelfSkillCommand selfCast:
                    _castCommands.HandleCastSelfSkill(selfCast);
                    break;
                case SetInfiniteSpCommand setInf:
                    _resources.HandleSetInfiniteSp(setInf);
                    break;
                case SetTuningValueCommand setTuning:
                    _tuning.Handle(setTuning);
                    break;
                case ResetCommand reset:
                    _commands.HandleReset(reset);
                    break;
                case SwitchHeldItemCommand switchHeldItem:
                    _commands.HandleSwitchHeldItem(switchHeldItem);
                    break;
                case SetFrozenCommand setFrozen:
                    _statuses.HandleSetFrozen(setFrozen);
                    break;
                case SetHealthCommand setHealth:
                    _commands.HandleSetHealth(setHealth);
                    break;
                case DebugSetSpiritsCommand debugSpirits:
                    if (_entities.TryGetValue(debugSpirits.EntityId, out Entity debugTarget))
                    {
                        // The debug fill uses a fixed 600-second duration and the Gathered reason.
                        // Elapsed time is derived from the tick count, exactly as Step does, so it
                        // matches the simulation clock.
                        _spirits.Fill(debugTarget, debugSpirits.Count, 600d, SpiritChangeReason.Gathered, _ctx.Tick * _config.TickDurationSeconds);
                    }

                    break;
                case DebugHitCommand debugHit:
                    _commands.HandleDebugHit(debugHit);
                    break;
                case StopCommand stop:
                    _movement.HandleStop(stop);
                    break;
                case SubmitBuildCommand build:
                    _commands.HandleSubmitBuild(build);
                    break;
                case InterruptCastCommand interruptCast:
                    _casts.HandleInterruptCast(interruptCast);
                    break;
                case SubmitLoadoutCommand loadout:
                    _resources.HandleSubmitLoadout(loadout);
                    break;
                case UsePotionCommand usePotion:
                    _resources.HandleUsePotion(usePotion);
                    break;
                case SetStatusCommand setStatus:
                    _statuses.HandleSetStatus(setStatus);
                    break;
                case SetSuddenDeathCommand setSuddenDeath:
                    _matchFlow.HandleSetSuddenDeath(setSuddenDeath);
                    break;
                case StartMatchCommand:
                    _matchFlow.HandleStartMatch();
                    break;
                case EndPrepCommand:
                    _matchFlow.HandleEndPrep();
                    break;
                case SetClassCommand setClass:
                    _commands.HandleSetClass(setClass);
                    break;
                case SetHiddenCommand setHidden:
                    _statuses.HandleSetHidden(setHidden);
                    break;
                case SetAreaSlowCommand setAreaSlow:
                    _statuses.HandleSetAreaSlow(setAreaSlow);
                    break;
                // A null command also lands here, because no type pattern matches null. It is
                // reported as an unsupported type with an empty type name.
                default:
                    throw new NotSupportedException($"World.Submit: unsupported command type {command?.GetType()}");
            }

            // This runs after the handler so it can read the attack target, cast state and events
            // the command just produced. Run before dispatch, it would see only the state left by
            // earlier commands.
            BreakSpawnProtectionOnAction(command, eventCountBefore);
            // The flag is cleared on every Submit, so it reflects just the latest command.
            // Non-cast commands always leave it false.
            LastSubmitWasARejectedSkillCast = false;
            if (command is CastSkillCommand or CastSkillAtCellCommand or CastSelfSkillCommand)
            {
                // The scan stops at the first rejection raised by this Submit, whichever caster it
                // names. Events from earlier calls that are still queued are skipped because the
                // loop starts at the pre-dispatch count.
                for (int i = eventCountBefore; i < _pendingEvents.Count; i++)
                {
                    if (_pendingEvents[i] is SkillRejectedEvent)
                    {
                        LastSubmitWasARejectedSkillCast = true;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Respawn shield ends when the player acts: an attack that set an attack target,
        /// or a skill cast that was started or produced events without being rejected.
        /// </summary>
        private void BreakSpawnProtectionOnAction(ICommand command, int eventCountBefore)
        {
            EntityId entityId;
            bool isCast;
            switch (command)
            {
                case AttackCommand attack:
                    entityId = attack.EntityId;
                    isCast = false;
                    break;
                case CastSkillCommand cast:
                    entityId = cast.EntityId;
                    isCast = true;
                    break;
                case CastSkillAtCellCommand castAt:
                    entityId = castAt.EntityId;
                    isCast = true;
                    break;
                case CastSelfSkillCommand selfCast:
                    entityId = selfCast.EntityId;
                    isCast = true;
                    break;
                default:
                    return;
            }

            // Entities with no recorded shield end time are left untouched. An unknown entity id
            // is ignored here as well.
            if (!_entities.TryGetValue(entityId, out Entity entity) || entity.SpawnProtectedUntilSeconds == null)
            {
                return;
            }

            bool initiated = false;
            if (!isCast)
            {
                // An attack counts once it has set an attack target.
                initiated = entity.AttackTargetId != null;
            }
            else
            {
                // A cast counts as started when it left a pending or active cast on the entity.
                // Any event raised during this Submit then also counts, unless it is a rejection
                // for this caster, which clears the flag and stops the scan.
                initiated = entity.PendingCastSkillId != null || entity.CastingSkillId != null;
                // The scan starts at the event count taken before dispatch, so it sees just the
                // events this command raised. Events still queued from earlier calls are not
                // counted.
                for (int i = eventCountBefore; i < _pendingEvents.Count; i++)
                {
                    // A rejection addressed to this caster overrides both the pending-cast state
                    // and any events seen earlier in the scan. The shield therefore stays up after
                    // a refused cast.
                    if (_pendingEvents[i] is SkillRejectedEvent rejected && rejected.CasterId.Equals(entityId))
                    {
                        initiated = false;
                        break;
                    }

                    initiated = true;
                }
            }

            if (initiated)
            {
                entity.SpawnProtectedUntilSeconds = null;
            }
        }

        /// <summary>Entity ids of the free-for-all winners.</summary>
        public IReadOnlyList<EntityId> FfaWinnerIds => _matchFlow.FfaWinnerIds;

        /// <summary>Seconds until the entity's next respawn, 0 when no respawn is pending. Drives the HUD respawn countdown.</summary>
        public double GetRespawnRemainingSeconds(EntityId id)
        {
            if (!_entities.TryGetValue(id, out Entity entity) || entity.RespawnAtSeconds == null)
            {
                return 0d;
            }

            // The result is floored at 0 so that a respawn time already passed is not reported as
            // negative.
            return Math.Max(0d, entity.RespawnAtSeconds.Value - (_ctx.Tick * _config.TickDurationSeconds));
        }

        /// <summary>True while the entity has a respawn shield.</summary>
        public bool IsSpawnProtected(EntityId id)
        {
            return _entities.TryGetValue(id, out Entity entity) && entity.IsSpawnProtected(_ctx.Tick * _config.TickDurationSeconds);
        }

        /// <summary>Seconds left on the entity's respawn shield, 0 when not shielded.</summary>
        public double GetSpawnProtectionRemainingSeconds(EntityId id)
        {
            if (!_entities.TryGetValue(id, out Entity entity) || entity.SpawnProtectedUntilSeconds == null)
            {
                return 0d;
            }

            // Like the respawn countdown, this never goes negative once the shield end time has
            // passed.
            return Math.Max(0d, entity.SpawnProtectedUntilSeconds.Value - (_ctx.Tick * _config.TickDurationSeconds));
        }

        /// <summary>
        /// Optional observability hook forwarded to the movement system. Null (the
        /// default) costs nothing.
        /// </summary>
        public Action<bool> PathfindingProbe
        {
            get => _movement.PathfindingProbe;
            set => _movement.PathfindingProbe = value;
        }

        /// <summary>
        /// Optional observability hook forwarded to the movement system, reporting the
        /// outcome of pathfinding queries. Null (the default) costs nothing.
        /// </summary>
        public Action<bool> PathfindingResultProbe
        {
            get => _movement.PathfindingResultProbe;
            set => _movement.PathfindingResultProbe = value;
        }

        /// <summary>
        /// Occupied-cell predicate from the movement system's occupancy set, excluding
        /// the given entity's own cell.
        /// </summary>
        private Func<Cell, bool> OccupiedCellsExcluding(EntityId excludeId)
        {
            return _movement.OccupiedCellsExcluding(excludeId);
        }

        /// <summary>
        /// Move <c>entity.CurrentCell</c> to <paramref name="cell"/> and keep the
        /// movement system's occupancy set in lockstep.
        /// </summary>
        private void SetCurrentCell(Entity entity, Cell cell)
        {
            _movement.SetCurrentCell(entity, cell);
        }

        internal void HandleSubmitBuild(SubmitBuildCommand command)
        {
            _commands.HandleSubmitBuild(command);
        }

        /// <summary>
        /// Pure validation of a proposed stat build. Returns the rejection reason, or null when valid.
        /// </summary>
        internal static BuildRejectReason? ValidateBuild(PlayerBuild build)
        {
            return PlayerCommands.ValidateBuild(build);
        }

        internal void HandleSubmitLoadout(SubmitLoadoutCommand command)
        {
            _resources.HandleSubmitLoadout(command);
        }

        internal void HandleUsePotion(UsePotionCommand command)
        {
            _resources.HandleUsePotion(command);
        }

        public MatchPhaseChangedEvent? BuildCurrentMatchPhaseEvent()
        {
            return _matchFlow.BuildCurrentMatchPhaseEvent();
        }

        void IMatchFlowHost.RespawnEntities(IEnumerable<Entity> targets, double elapsedSeconds)
        {
            _commands.RespawnEntities(targets, elapsedSeconds);
        }

        void IMatchFlowHost.ClearAllGroundEffects()
        {
            _ground.ClearAllGroundEffects();
        }

        void IMatchFlowHost.ClearEscalatingChance()
        {
            _statuses.ClearEscalatingChance();
        }

        void IMatchFlowHost.RefillLoadouts(IEnumerable<Entity> players)
        {
            _resources.RefillLoadouts(players);
        }

        /// <summary>Basic-attack interval of the first player entity; 0 when absent.</summary>
        public double PlayerAttackIntervalSeconds =>
            _entities.TryGetValue(PlayerEntityId, out Entity p) ? p.AttackIntervalSeconds : 0d;

        /// <summary>
        /// Reason the most recent tuning command was refused (null when all
        /// were accepted).
        /// </summary>
        public string LastTuningRefusal =>
            _tuning.LastRefusal;

        /// <summary>Number of pending cinder tuning commands.</summary>
        public int PendingCinderTuningCount =>
            _tuning.PendingCinderCount;

        /// <summary>
        /// Current effective value of a player skill's tuning-addressable parameters. False for an unknown skill id.
        /// </summary>
        public bool TryGetSkillTuning(string skillId, out SkillTuningSnapshot snapshot) =>
            _tuning.TryGetSkillTuning(skillId, out snapshot);

        /// <summary>
        /// Current effective tuning values of one variant of a skill.
        /// </summary>
        public bool TryGetSkillVariantTuning(string skillId, string variantId, out SkillVariantTuningSnapshot snapshot) =>
            _tuning.TryGetSkillVariantTuning(skillId, variantId, out snapshot);

        /// <summary>
        /// The held-item definitions for the loadout UI.
        /// </summary>
        public IReadOnlyList<HeldItemDefinition> HeldItems => _heldItemDefinitions;

        /// <summary>
        /// The character-class roster used by the class-change menu.
        /// </summary>
        public IReadOnlyDictionary<string, ClassDefinition> Classes
        {
            get => _commands.Classes;
            set => _commands.Classes = value;
        }

        /// <summary>
        /// Looks up a skill's action type by id; false when the skill is unknown.
        /// </summary>
        public bool TryGetSkillActionType(string skillId, out string actionType) =>
            _tuning.TryGetSkillActionType(skillId, out actionType);

        /// <summary>Advance the world by one fixed tick.</summary>
        public void Step()
        {
            // Invalidate the cached snapshot — state will change below.
            _cachedState = null;
            // The tick is incremented before elapsed time is computed. Everything in this step
            // therefore sees the end time of the new tick; for example, tick 20 at 0.05 s per tick
            // gives 1.0 s.
            _ctx.Tick++;
            double tickDuration = _config.TickDurationSeconds;
            double elapsedSeconds = _ctx.Tick * tickDuration;

            // Status expiry, berserk and spirits advance before movement and casts. That way
            // expired freezes and statuses no longer restrain the entity in this same tick.
            foreach (Entity entity in _entities.Values)
            {
                _statuses.AdvanceFreezeExpiry(entity, elapsedSeconds);
                _statuses.AdvanceGenericStatusExpiry(entity, elapsedSeconds);
                _statuses.AdvanceBerserk(entity, elapsedSeconds);
                _spirits.Advance(entity, elapsedSeconds);
                // A dead entity loses its awakening status.
                if (entity.IsDead)
                {
                    // Awakening is removed every tick while the entity is dead. Removing a status
                    // that is already absent is expected here.
                    _statuses.RemoveGenericStatus(entity, "awakening", StatusExpireReason.Died, elapsedSeconds);
                }
            }

            // Cover links are advanced both before and after movement. Links broken by the
            // positions entities move into are then resolved within the same tick, before any cast
            // or attack damage checks for cover.
            _statuses.AdvanceCoverLinks(elapsedSeconds);

            foreach (Entity entity in _entities.Values)
            {
                _movement.AdvanceEntity(entity, tickDuration, elapsedSeconds);
            }

            _statuses.AdvanceCoverLinks(elapsedSeconds);

            // Every pending cast is advanced in a full pass before any active cast advances. A
            // cast that becomes active in this tick therefore reaches the active-cast pass in the
            // same step.
            foreach (Entity entity in _entities.Values)
            {
                _casts.AdvancePendingCast(entity, elapsedSeconds);
            }

            foreach (Entity entity in _entities.Values)
            {
                _casts.AdvanceCast(entity, elapsedSeconds);
            }

            // Basic attacks advance after casts, so a cast that started or finished this tick is
            // settled before the attack metronome reads the entity's state.
            foreach (Entity entity in _entities.Values)
            {
                _attacks.AdvanceAttack(entity);
            }

            // Ground effects, meteors, cinder strikes and steam vents resolve after entity
            // actions. They use this tick's final positions.
            _ground.Advance(elapsedSeconds);
            _ground.AdvanceMeteors(elapsedSeconds);
            _ground.AdvanceCinderStrikes(elapsedSeconds);
            _ground.AdvanceSteamVents(elapsedSeconds);
            // Pending cinder tuning is applied after the cinder strikes have advanced, so a value
            // queued while cinder activity is busy takes effect only after that tick's strikes.
            _tuning.AdvancePending();
            _songs.Advance(elapsedSeconds);

            foreach (Entity entity in _entities.Values)
            {
                _resources.AdvanceSpRegen(entity, elapsedSeconds);
                _resources.AdvanceHpRegen(entity, elapsedSeconds);
            }

            // Safety net: finalise any entity whose HP reached 0 without passing through the
            // death paths the credit system hooks.
            _ctx.Credit.SweepDeaths();

            // Match flow runs last so that round-end and respawn decisions use the fully resolved
            // state of this tick.
            _matchFlow.Advance(elapsedSeconds);
        }

        private void ApplyGroundEffectKnockback(Entity entity, GroundEffect effect, double elapsedSeconds)
        {
            _ground.ApplyGroundEffectKnockback(entity, effect, elapsedSeconds);
        }

        private IReadOnlyList<Entity> QueryUnitsInArea(Cell center, int radiusCells, GroundEffectShape shape)
        {
            List<Entity> units = new List<Entity>();
            // Each entity is tested by its current cell alone. Dead entities and every team are
            // included, so callers have to filter them.
            foreach (Entity entity in _entities.Values)
            {
                if (GroundEffectShapeMath.Contains(entity.CurrentCell, center, radiusCells, shape))
                {
                    units.Add(entity);
                }
            }

            return units;
        }

        double ISkillWorldServices.NextRandomDouble() => _rng.NextDouble();
        int ISkillWorldServices.NextRandomInt(int minInclusive, int maxExclusive) =>
            _rng.Next(minInclusive, maxExclusive);
        IReadOnlyList<Entity> ISkillWorldServices.QueryUnitsInArea(Cell center, int radiusCells, GroundEffectShape shape) =>
            QueryUnitsInArea(center, radiusCells, shape);
        Entity ISkillWorldServices.TryGetEntity(EntityId entityId)
        {
            return _entities.TryGetValue(entityId, out Entity entity) ? entity : null;
        }
        void ISkillWorldServices.RaiseEvent(ISimEvent evt) => _pendingEvents.Add(evt);
        bool ISkillWorldServices.IsFrozen(Entity entity, double elapsedSeconds) => entity.IsFrozen(elapsedSeconds);
        void ISkillWorldServices.ApplyFreeze(Entity target, double freezeDurationBaseMs, double elapsedSeconds, EntityId? sourceId) => _statuses.ApplyFreeze(target, freezeDurationBaseMs, elapsedSeconds, sourceId);
        void ISkillWorldServices.ApplyStatus(Entity target, string statusId, double durationSeconds, EntityId? sourceId, double elapsedSeconds, int data) => _statuses.ApplyGenericStatus(target, statusId, durationSeconds, sourceId, elapsedSeconds, data);

        // Status-system forwarding for the skill modules.
        int ISkillWorldServices.CountCoverLinks(Entity templar, double elapsedSeconds) => _statuses.CountCoverLinks(templar, elapsedSeconds);
        bool ISkillWorldServices.HasCoverLink(Entity templar, Entity ally, double elapsedSeconds) => _statuses.HasCoverLinkFrom(templar, ally, elapsedSeconds);
        void ISkillWorldServices.ApplyCoverLink(Entity templar, Entity ally, double durationSeconds, double elapsedSeconds) => _statuses.ApplyCoverLink(templar, ally, durationSeconds, elapsedSeconds);
        void ISkillWorldServices.StartBerserk(Entity caster, SkillDefinition skill, double elapsedSeconds) => _statuses.StartBerserk(caster, skill, elapsedSeconds);

        void ISkillWorldServices.RemoveStatus(Entity target, string statusId, StatusExpireReason reason, double elapsedSeconds) => _statuses.RemoveGenericStatus(target, statusId, reason, elapsedSeconds);

        bool ISkillWorldServices.RollEscalatingChance(string skillId, EntityId casterId, EntityId targetId,
            IReadOnlyList<double> ladderPercent, double decayGapSeconds, double elapsedSeconds,
            int? resistanceStat, int? maxStat) =>
            _statuses.RollEscalatingChance(skillId, casterId, targetId, ladderPercent, decayGapSeconds, elapsedSeconds, resistanceStat, maxStat);

        bool ISkillWorldServices.WouldHardCcBlock(Entity target, string statusId, double elapsedSeconds) => _statuses.WouldHardCcBlock(target, statusId, elapsedSeconds);
        bool ISkillWorldServices.TryDispel(Entity target, string statusId, double elapsedSeconds) => _statuses.TryDispel(target, statusId, elapsedSeconds);
        int ISkillWorldServices.TryDispelAll(Entity target, double elapsedSeconds) => _statuses.TryDispelAll(target, elapsedSeconds);
        void ISkillWorldServices.ApplyStun(Entity target, double stunDurationBaseMs, double elapsedSeconds, EntityId? sourceId) => _statuses.ApplyStun(target, stunDurationBaseMs, elapsedSeconds, sourceId);
        void ISkillWorldServices.SetAreaSlowSource(Entity target, string kind, string sourceSkillId, int sourceEffectId, int percent, double elapsedSeconds, EntityId? sourceId) => _statuses.SetAreaSlowSource(target, kind, sourceSkillId, sourceEffectId, percent, elapsedSeconds, sourceId);
        void ISkillWorldServices.ClearAreaSlowSource(Entity target, string kind, string sourceSkillId, int sourceEffectId, double elapsedSeconds) => _statuses.ClearAreaSlowSource(target, kind, sourceSkillId, sourceEffectId, elapsedSeconds);
        void ISkillWorldServices.StripSpeedBuffs(Entity target, double elapsedSeconds) => _statuses.StripSpeedBuffs(target, elapsedSeconds);
        void ISkillWorldServices.ApplyPetrifying(Entity target, double petrifyingDurationBaseMs, int stoneDurationBaseMs, double elapsedSeconds, EntityId? sourceId) => _statuses.ApplyPetrifying(target, petrifyingDurationBaseMs, stoneDurationBaseMs, elapsedSeconds, sourceId);
        bool ISkillWorldServices.IsPetrifying(Entity entity, double elapsedSeconds) => entity.Statuses.IsActive("stonePetrifying", elapsedSeconds);
        bool ISkillWorldServices.IsStoned(Entity entity, double elapsedSeconds) => entity.Statuses.IsActive("stone", elapsedSeconds);
        void ISkillWorldServices.ApplySpeedBuff(Entity target, string statusId, double durationSeconds, EntityId? sourceId, int data, double elapsedSeconds, bool cureAttackSlowsOnly) => _statuses.ApplySpeedBuff(target, statusId, durationSeconds, sourceId, data, elapsedSeconds, cureAttackSlowsOnly);
        void ISkillWorldServices.ApplyTimedSlow(Entity target, string carrierId, double durationSeconds, EntityId? sourceId, int movePercent, int castPercent, int attackPercent, double elapsedSeconds) => _statuses.ApplyTimedSlow(target, carrierId, durationSeconds, sourceId, movePercent, castPercent, attackPercent, elapsedSeconds);

        GroundEffect ISkillWorldServices.SpawnGroundEffect(Entity caster, SkillDefinition skill, Cell centerCell, double elapsedSeconds, string variantId, int? resolvedFootprintRadiusCells) => _ground.SpawnGroundEffect(caster, skill, centerCell, elapsedSeconds, variantId, resolvedFootprintRadiusCells);
        bool ISkillWorldServices.HasMeleeBlockingGroundEffectAt(Cell cell) => _ground.HasMeleeBlockingGroundEffectAt(cell);
        bool ISkillWorldServices.EraseGroundEffectCell(GroundEffect effect, Cell cell, double elapsedSeconds) => _ground.EraseGroundEffectCell(effect, cell, elapsedSeconds);
        IReadOnlyList<GroundEffect> ISkillWorldServices.QueryAllActiveGroundEffects(GroundEffect exclude) => _ground.QueryAllActiveGroundEffects(exclude);
        void ISkillWorldServices.ScheduleMeteor(GroundEffect effect, Cell cell, int splashRadiusCells, double shadowAtSeconds, double impactAtSeconds) => _ground.ScheduleMeteor(effect, cell, splashRadiusCells, shadowAtSeconds, impactAtSeconds);
        bool ISkillWorldServices.IsInsideNullGround(Cell cell) => _ground.IsInsideNullGround(cell);
        void ISkillWorldServices.ExpireGroundEffectNow(GroundEffect effect, double elapsedSeconds) => _ground.ExpireGroundEffectFromBlockedHitLimit(effect, elapsedSeconds);
        int ISkillWorldServices.RegisterGroundEffectHit(GroundEffect effect, EntityId targetId) => _ground.IncrementGroundEffectHitCount(effect.Id, targetId);
        void ISkillWorldServices.ResetGroundEffectHitCount(GroundEffect effect, EntityId targetId) => _ground.ResetGroundEffectHitCount(effect.Id, targetId);
        void ISkillWorldServices.ApplyGroundEffectKnockback(Entity entity, GroundEffect effect, double elapsedSeconds) => ApplyGroundEffectKnockback(entity, effect, elapsedSeconds);

        bool ISkillWorldServices.InterruptCast(Entity target) => _casts.InterruptCast(target);

        void ISkillWorldServices.StartPerformance(Entity caster, SkillDefinition song, double elapsedSeconds) => _songs.Start(caster, song, elapsedSeconds);
        int ISkillWorldServices.PunchSongAuraHoles(System.Collections.Generic.ICollection<Cell> cells) => _songs.PunchHoles(cells);

        // Spirit system forwarding.
        int ISkillWorldServices.GetSpirits(Entity entity) => SpiritSystem.Count(entity);
        void ISkillWorldServices.AddSpirits(Entity entity, int count, int cap, double durationSeconds, SpiritChangeReason reason, double elapsedSeconds) => _spirits.Add(entity, count, cap, durationSeconds, reason, elapsedSeconds);
        void ISkillWorldServices.FillSpirits(Entity entity, int fillTo, double durationSeconds, SpiritChangeReason reason, double elapsedSeconds) => _spirits.Fill(entity, fillTo, durationSeconds, reason, elapsedSeconds);
        int ISkillWorldServices.SpendSpirits(Entity entity, int count, SpiritChangeReason reason) => _spirits.Spend(entity, count, reason);
        int ISkillWorldServices.ClearSpirits(Entity entity, SpiritChangeReason reason) => _spirits.Clear(entity, reason);

        // Credits the source for a hostile (non-damage) effect on the target.
        void ISkillWorldServices.RecordHostileCredit(Entity target, EntityId sourceId)
        {
            _ctx.Credit.RecordDebuff(target, sourceId);
        }

        bool ISkillWorldServices.HasLineOfSight(Cell from, Cell to) => _arena.HasLineOfSight(from, to);
        bool ISkillWorldServices.IsStraightLineWalkable(Cell from, Cell to) => _arena.IsStraightLineWalkable(from, to);
        bool ISkillWorldServices.IsWalkableCell(Cell cell) => _arena.IsWalkable(cell);
        bool ISkillWorldServices.IsWallCell(Cell cell) => _arena.IsBlocked(cell);
        SkillDefinition ISkillWorldServices.LookupSkill(string skillId)
        {
            // A null id returns null without a dictionary lookup, since looking up a null key
            // would throw.
            if (skillId != null && _skills.TryGetValue(skillId, out SkillDefinition skill))
            {
                return skill;
            }

            return null;
        }

        void ISkillWorldServices.LaunchCinderStrike(Entity caster, SkillDefinition ignite, Cell crossing, IReadOnlyList<GroundEffect> seeds, int strikeDelayTicks, bool isOvercharged) =>
            _ground.LaunchCinderStrike(caster, ignite, crossing, seeds, strikeDelayTicks, isOvercharged);

        /// <summary>
        /// Timed duration remaining on the target's freeze carrier as a 0..1 fraction,
        /// or -1 when no freeze carrier is active.
        /// </summary>
        double ISkillWorldServices.FrozenFreshness(Entity entity, double elapsedSeconds)
        {
            if (!entity.Statuses.TryGet("freeze", out StatusInstance freeze)
                || !freeze.IsActive(elapsedSeconds)
                || freeze.ExpiresAtSeconds == null)
            {
                return -1d;
            }

            // The applied-at tick is converted to seconds at a fixed 0.05 seconds per tick, so the
            // original duration is expiry minus application time. For example, applied at tick 100
            // (5.0 s) and expiring at 8.0 s gives 3.0 s; at 6.5 s elapsed the result is (8.0 -
            // 6.5) / 3.0 = 0.5.
            double originalDuration = freeze.ExpiresAtSeconds.Value - (freeze.AppliedAtTick * 0.05);
            // A freeze that expires at or before its application time has no duration to divide
            // by. Reporting 0 rather than dividing keeps the result inside the 0..1 range.
            if (originalDuration <= 0d)
            {
                return 0d;
            }

            // The clamp keeps the fraction within 0..1 even if elapsed time is earlier than the
            // application time or later than the expiry.
            return Math.Clamp((freeze.ExpiresAtSeconds.Value - elapsedSeconds) / originalDuration, 0d, 1d);
        }

        void ISkillWorldServices.LaunchSteamVent(Entity caster, SkillDefinition skill, Entity target, Cell ventCell, double ratioPct, bool isOvercharged, int impactDelayTicks) =>
            _ground.LaunchSteamVent(caster, skill, target, ventCell, ratioPct, isOvercharged, impactDelayTicks);

        Cell? ISkillWorldServices.FindLandingCell(Entity mover, Cell desired) => _movement.FindLandingCell(mover, desired);
        void ISkillWorldServices.Teleport(Entity entity, Cell destination, string skillId, double elapsedSeconds)
        {
            // A teleport always cancels the entity's orders, just as a knockback that moved it
            // does.
            _movement.Teleport(entity, destination, skillId);
            _statuses.CancelOrdersOnPush(entity);
        }
        void ISkillWorldServices.SwapSp(Entity caster, Entity target, int spCost) => _resources.SwapSp(caster, target, spCost);
        void ISkillWorldServices.BurnSp(Entity caster, Entity target) => _resources.BurnSp(caster, target);
        void ISkillWorldServices.HealHp(Entity caster, Entity target, int amount) => _resources.HealHp(caster, target, amount);
        void ISkillWorldServices.BeginDamageBundle() => _statuses.BeginDamageBundle();
        void ISkillWorldServices.EndDamageBundle() => _statuses.EndDamageBundle();
        DamageOutcome ISkillWorldServices.ApplyPhysicalDamage(Entity attacker, Entity target, int rawDamage, DamageSource source, double elapsedSeconds, int flatBonusAfterMitigation) => _damage.ApplyPhysicalDamage(attacker, target, rawDamage, source, elapsedSeconds, flatBonusAfterMitigation);
        KnockbackResult ISkillWorldServices.Knockback(Entity source, Entity target, int cells, double elapsedSeconds)
        {
            // Orders are cancelled only when the knockback actually moved the target. A blocked
            // push leaves them in place.
            KnockbackResult result = _movement.Knockback(source, target, cells, elapsedSeconds);
            if (result.Moved)
            {
                // Forced movement cancels the target's orders.
                _statuses.CancelOrdersOnPush(target);
            }

            return result;
        }

        DamageOutcome ISkillWorldServices.ApplyMagicDamage(Entity caster, Entity target, double matkRatioPercentPerHit, DamageSource source, double elapsedSeconds, string attackElement, bool isOvercharged, string defendingElementOverride) =>
            _damage.ApplyMagicDamage(caster, target, matkRatioPercentPerHit, source, elapsedSeconds, attackElement, isOvercharged, defendingElementOverride);

        string ISkillWorldServices.ResolveDefendingElement(Entity target, double elapsedSeconds) => WorldDamage.ResolveDefendingElement(target, elapsedSeconds);

        // A hit is blocked by spawn protection, a ground effect, or a status block.
        bool IDamagePipelineHooks.IsBlocked(in DamageHit hit) => hit.Target.IsSpawnProtected(hit.ElapsedSeconds)
                                                                || _ground.TryBlockMeleeHit(in hit)
                                                                || _statuses.TryRandomBlock(in hit);

        int IDamagePipelineHooks.ApplyDoublePenanceMark(in DamageHit hit, int damage) => _statuses.ApplyDoublePenanceMarkStage(in hit, damage);
        int IDamagePipelineHooks.ApplySanctifiedShield(in DamageHit hit, int damage) => _statuses.AbsorbWithSanctifiedShield(in hit, damage);

        // Damage to a covered target goes to its covering templar unless that templar is spawn-protected.
        Entity IDamagePipelineHooks.ResolveRedirect(in DamageHit hit)
        {
            Entity templar = _statuses.CoveringTemplarOf(hit.Target, hit.ElapsedSeconds);
            // Redirect is skipped while the covering templar is spawn-protected, so the original
            // target takes the hit.
            return templar != null && !templar.IsSpawnProtected(hit.ElapsedSeconds) ? templar : hit.Target;
        }

        // Raise the damage event, record combat credit, then run the post-damage status updates.
        void IDamagePipelineHooks.RaiseDamageDealt(in DamageHit hit, Entity actualTarget, int appliedDamage)
        {
            // The event carries the target's HP after the damage was applied, and it is queued
            // before credit is recorded and before any death handling.
            _pendingEvents.Add(new DamageDealtEvent(hit.Attacker.Id, actualTarget.Id, appliedDamage, actualTarget.CurrentHp, actualTarget.CurrentCell, hit.Source, true));
            _ctx.Credit.RecordDamage(hit.Attacker, actualTarget, appliedDamage);
            _statuses.EndCoverLinksOfDead(actualTarget, hit.ElapsedSeconds);
            if (actualTarget.IsDead)
            {
                // Spirits are cleared once the damage kills the target.
                _spirits.Clear(actualTarget, SpiritChangeReason.Cleared);
            }

            _statuses.AfterDamageApplied(actualTarget, hit.ElapsedSeconds);
        }

        void IDamagePipelineHooks.ApplyMirrorReflect(in DamageHit hit, Entity actualTarget, int appliedDamage) => _statuses.ApplyMirrorReflectStage(in hit, actualTarget, appliedDamage);

        void IDamagePipelineHooks.RunTriggers(in DamageHit hit, Entity actualTarget, int appliedDamage, bool wentThroughRedirect)
        {
            // Zero or negative applied damage triggers nothing: no freeze or stone break, no cast
            // interrupt and no flinch.
            if (appliedDamage <= 0)
            {
                return;
            }

            // Damage breaks freeze, stone and casting unless the target is under cover, then applies flinch.
            if (!_statuses.IsUnderCover(actualTarget, hit.ElapsedSeconds))
            {
                _statuses.BreakFreezeIfActive(actualTarget, hit.ElapsedSeconds);
            }

            if (!_statuses.IsUnderCover(actualTarget, hit.ElapsedSeconds))
            {
                _statuses.BreakStoneIfActive(actualTarget, hit.ElapsedSeconds);
            }

            // A cast is interrupted only if the target is not under cover and the skill being cast
            // is not marked immune to damage interrupts.
            if (actualTarget.IsCasting
                && !_statuses.IsUnderCover(actualTarget, hit.ElapsedSeconds)
                && !IsCastDamageInterruptImmune(actualTarget))
            {
                _casts.InterruptCast(actualTarget);
            }

            // Flinch is applied even under cover, unlike the freeze, stone and cast breaks above.
            _statuses.ApplyFlinch(actualTarget, hit.ElapsedSeconds);
        }

        private bool IsCastDamageInterruptImmune(Entity caster)
        {
            // An entity with no casting skill id, or one whose skill is unknown, is not immune.
            return caster.CastingSkillId != null
                   && _ctx.Skills.TryGetValue(caster.CastingSkillId, out SkillDefinition skill)
                   && skill.DamageInterruptImmune;
        }

        // Base-attack buff readouts.
        int ISkillWorldServices.EffectiveBaseAtk(Entity entity, double elapsedSeconds) => BaseAttackBuffs.EffectiveBaseAtk(entity, elapsedSeconds);
        double ISkillWorldServices.BaseAtkRatio(Entity entity, double elapsedSeconds) => BaseAttackBuffs.BaseAtkRatio(entity, elapsedSeconds);

        DamageOutcome ISkillWorldServices.ApplyIgnoringDefenceDamage(Entity attacker, Entity target, int rawDamage, DamageSource source, double elapsedSeconds) => _damage.ApplyIgnoringDefenceDamage(attacker, target, rawDamage, source, elapsedSeconds);

        /// <summary>
        /// Monotonic count of State snapshot rebuilds this World has performed.
        /// </summary>
        public long StateRebuildCount { get; private set; }

        /// <summary>
        /// Immutable snapshot of the current world state used by host/UI/test integrations.
        /// The snapshot is cached until the next <see cref="Step"/> or
        /// <see cref="Submit"/> invalidates it.
        /// </summary>
        public WorldState State
        {
            get
            {
                // The cache is reused until Step or Submit clears it. Any other path that mutates
                // state without going through those calls leaves the snapshot stale.
                if (_cachedState != null)
                {
                    return _cachedState;
                }

                WorldState built = WorldSnapshotBuilder.Build(_ctx, _ground);
                // The counter grows on every rebuild and never on a cached read, so it measures
                // how often snapshots are actually rebuilt.
                StateRebuildCount++;
                return _cachedState = built;
            }
        }

        /// <summary>Snapshot one player's combat-credit score.</summary>
        public PlayerScore GetScore(EntityId id)
        {
            return _ctx.Credit.GetScore(id);
        }

        /// <summary>All credited scores, one entry per player. Drives the scoreboard HUD tab.</summary>
        public IReadOnlyList<KeyValuePair<EntityId, PlayerScore>> Scores => _ctx.Credit.Scores;

        /// <summary>
        /// Returns pending events emitted since the last drain and clears the queue.
        /// </summary>
        public List<ISimEvent> DrainEvents()
        {
            // A copy is returned before the queue is cleared. The caller's list is unaffected by
            // later events, and a second drain with nothing new in between returns an empty list.
            List<ISimEvent> drained = new List<ISimEvent>(_pendingEvents);
            _pendingEvents.Clear();
            return drained;
        }

        /// <summary>
        /// This matches the first id that Create assigns, so it always names the first roster
        /// player.
        /// </summary>
        public static readonly EntityId PlayerEntityId = new EntityId(1);

        private static readonly IReadOnlyDictionary<string, bool> EmptyStatusDispellability = new Dictionary<string, bool>();
    }
}
