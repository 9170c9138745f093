using System.Collections.Generic;
using System.Linq;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Grid;
using Zalrotro.Simulation.Songs;
using Zalrotro.Simulation.Statuses;

namespace Zalrotro.Simulation
{
    /// <summary>
    /// Mutable per-fighter state read and written by the engine each tick; snapshots copy from it
    /// for display and replay.
    /// </summary>
    internal sealed class Entity
    {
        public readonly EntityId Id;
        public readonly EntityKind Kind;
        // Zalrotro-only allegiance (TEAM-AND-WALLS): pathing, attack targeting, allied
        // skill blocking. Decorations keep Team.A and are absent from every team rule.
        public readonly Team Team;
        public Cell CurrentCell;
        public Cell SpawnCell;
        public float EdgeProgress;          // only meaningful while moving

        // Stats (design doc §9.1): three derived bases + class-tagged bonus buckets.
        // MaxHp/MaxSp/Atk/Matk are recomputed from the build + classes on equip and
        // during combat for statuses/skills/songs (see EntityEquipment).
        public int MaxHp;
        /// <summary>
        /// Starts equal to MaxHp in the constructor; not clamped here when MaxHp is recomputed.
        /// </summary>
        public int CurrentHp;
        public int MaxSp;
        /// <summary>
        /// Starts equal to MaxSp in the constructor, so every fighter spawns full.
        /// </summary>
        public int CurrentSp;
        public int Atk;       // physical-class total (STR-class + weapon)
        public int Matk;      // magic-class total (INT-class + magic weapon)
        public readonly int Def;       // class 0, no gear
        public readonly int Mdef;      // class 0, no gear

        // Build + the character's class base values.
        public PlayerBuild Build;
        public int ClassBaseHp;
        public int ClassBaseSp;
        public int ClassBaseCarryCapacityWeight;

        // Potions (design doc §10.3): carried stash + cooldown.
        public readonly Dictionary<PotionType, int> PotionLoadout = new Dictionary<PotionType, int>
        {
            [PotionType.Hp] = 0,
            [PotionType.Sp] = 0,
        };
        /// <summary>
        /// Kept apart from PotionLoadout, which is the carried stash and changes as potions are
        /// used. Both start with Hp and Sp keys at zero, so lookups on those two types need no
        /// TryGetValue.
        /// </summary>
        public readonly Dictionary<PotionType, int> ChosenPotionLoadout = new Dictionary<PotionType, int>
        {
            [PotionType.Hp] = 0,
            [PotionType.Sp] = 0,
        };
        public int CarryCapacityPotions;
        /// <summary>
        /// Null until the first potion is drunk, which means no cooldown applies yet.
        /// </summary>
        public double? LastPotionUsedAtSeconds;

        public double NextHpRegenAtSeconds;
        public double SpRegenCarry;
        public double HpRegenCarry;

        /// <summary>
        /// Holds the BASE max HP while Lust is active, so the real MaxHp can be restored when the
        /// berserk state ends.
        /// </summary>
        public int BerserkBaseMaxHp;   // BASE max HP while Lust is active
        public SkillDefinition BerserkSkill;  // the Lust to cancel when Berserk cannot pay
        public double BerserkNextDrainAtSeconds;

        // Post-cast regen blocks (design §9.3.1). Motion-gated skills (Arctic Seal 1s,
        // Ground Chrysalis 3s, Spear Haste 10s, Spike Guard 10s, Full Bacon 5s) block BOTH
        // HP/SP regen on the caster; each extends the END TIME — two blocks overlapping keep
        // the LATER end, never add durations. SP-only blocks (Great Ovation — a sing cast
        // holds both the block and the cooldown, but only SP regen is blocked,
        // SING-SONGS-MVP §29) extend only SpRegenLockedUntilSeconds; HP regen ignores them.
        public double RegenBlockedUntilSeconds;      // both HP and SP regen locked until (motion / strong motion)
        /// <summary>
        /// Only ever extended to a later end time, like RegenBlockedUntilSeconds; HP regen never
        /// reads it.
        /// </summary>
        public double SpRegenLockedUntilSeconds;     // SP regen only locked until (motion song casts)

        // Combat (DESIGN §4.2) — temporarily move-then-attack
        public readonly int AttackRangeCells;
        public double AttackIntervalSeconds;
        public readonly bool IsImmortal;
        public double? RespawnAtSeconds;
        public double? SpawnProtectedUntilSeconds;
        public EntityId? AttackTargetId;
        public Cell? AttackTargetPlannedForCell;
        /// <summary>
        /// Null means no attack is scheduled. A value is an absolute time in elapsed seconds, not a
        /// delay.
        /// </summary>
        public double? NextAttackAtSeconds;

        // Skill execution
        // Prepared cast (MOTION-CAST-PREP-FOLLOW). A cast needs the caster to stop moving
        // on its current cell before the cast time starts: PendingCast* is the request +
        // its computed plan; CastingSkillId/CastTarget*/CastStartedAt/CastEndsAt then
        // activate the LAST PREPARED PLAN together with the committed SP.
        public string? PendingCastSkillId;
        /// <summary>
        /// The PendingCast* fields form one group: they describe a request waiting for the caster
        /// to stop, and IsCasting stays false until they are promoted into CastingSkillId and the
        /// Cast* fields.
        /// </summary>
        public EntityId? PendingCastTargetId;
        public Cell? PendingCastTargetPlannedForCell;
        public Cell? PendingCastTargetCell;
        public string? PendingCastPlannedForHeldItemId;
        public string? CastingSkillId;
        public EntityId? CastTargetId;
        public Cell? CastTargetCell;

        /// <summary>
        /// Casting is keyed only on CastingSkillId; CastTarget* and the timestamps may hold stale
        /// values from an earlier cast.
        /// </summary>
        public bool IsCasting => CastingSkillId != null;
        public double CastStartedAtSeconds;
        public double CastEndsAtSeconds;
        /// <summary>
        /// Absolute times. Null or a past value means the lock has lapsed.
        /// </summary>
        public double? SkillDelayUntilSeconds;
        public double? MotionUncancellableUntilSeconds;
        public double? MotionEndsAtSeconds;
        public bool MustWalkToClearInterruptedCastPose;

        public bool InfiniteSp;
        public double NextSpRegenAtSeconds;
        public int AppliedStatBuffIntBonus;
        public int MaxSpBeforeStatBuff;

        public bool WalkingCast;
        public double MountMoveSpeedPercent;

        // Held items and the skills this entity may use.
        public string? CurrentHeldItemId;
        public HashSet<string> HeldItemIds;
        public string? DefaultHeldItemId;
        public IReadOnlyDictionary<string, HeldItemDefinition> HeldItemDefinitionsById;
        public HashSet<string>? AllowedSkillIds;

        // Last resolved variant / footprint chosen by the engine when Cast was started —
        // surfaced to the replay snapshot so the UI can render which morph or which
        // footprint size is live.
        public string? CastResolvedVariantId;
        public int? CastResolvedFootprintRadiusCells;

        // OVERCHARGE (VENT STEAM morph, design §20.13): per-cast flags captured at
        // activation from the caster's item kit. Cleared on every cast finish/cancel —
        // never a build or run field.
        public bool CastIsOvercharged;
        public Cell CastVentCell;
        public double CastVentRatioPct;

        /// <summary>
        /// Immortal entities are never dead, even at zero or negative HP. Others die at HP &lt;= 0,
        /// not only at exactly zero.
        /// </summary>
        public bool IsDead => !IsImmortal && CurrentHp <= 0;
        /// <summary>
        /// The protected window is half-open: at exactly SpawnProtectedUntilSeconds protection has
        /// already ended.
        /// </summary>
        public bool IsSpawnProtected(double elapsedSeconds) =>
            SpawnProtectedUntilSeconds.HasValue && elapsedSeconds < SpawnProtectedUntilSeconds.Value;

        // Status convenience predicates (the status model is Statuses; these keep the
        // targeting/attack-loop callers reading as intent). Each evaluates at an explicit
        // time so callers pass the current tick.
        public bool IsMotionUncancellableLocked(double elapsedSeconds) =>
            MotionUncancellableUntilSeconds.HasValue && elapsedSeconds + 1e-9 < MotionUncancellableUntilSeconds.Value;
        /// <summary>
        /// The 1e-9 tolerance makes a timer that ends on the current tick, within float error,
        /// count as already expired. Without it, accumulated double drift could hold a state one
        /// tick too long.
        /// </summary>
        public bool IsInMotion(double elapsedSeconds) =>
            MotionEndsAtSeconds.HasValue && elapsedSeconds + 1e-9 < MotionEndsAtSeconds.Value;
        /// <summary>
        /// Keyed kind, then source, then an int key; the inner value is a slow percent. Entries are
        /// added and removed by callers, never here.
        /// </summary>
        public readonly Dictionary<string, Dictionary<string, Dictionary<int, int>>> ActiveAreaSlowPercentByKindAndSource =
            new Dictionary<string, Dictionary<string, Dictionary<int, int>>>();

        // Long-lived generic statuses (area-slow / freeze / future such). Hard CC hooks in
        // the engine (freeze, motion-uncancellable) stay bespoke; only move-speed routes
        // through the registry-driven upkeep + resolver.
        public readonly StatusContainer Statuses = new StatusContainer();

        public readonly Dictionary<string, Dictionary<string, int>> TimedSlowPercentByKindAndCarrier =
            new Dictionary<string, Dictionary<string, int>>();

        /// <summary>
        /// A skill missing from SkillCooldownUntilSeconds is ready. Like the motion checks, it uses
        /// the 1e-9 end tolerance.
        /// </summary>
        public bool IsOnCooldown(string skillId, double elapsedSeconds) =>
            SkillCooldownUntilSeconds.TryGetValue(skillId, out var until) && elapsedSeconds + 1e-9 < until;
        public bool IsFrozen(double elapsedSeconds) => Statuses.IsActive("freeze", elapsedSeconds);
        public bool IsStoned(double elapsedSeconds) => Statuses.IsActive("stone", elapsedSeconds);
        public bool IsRevealed(double elapsedSeconds) => Statuses.IsActive("revealed", elapsedSeconds);
        public bool IsFlinched(double elapsedSeconds) =>
            FlinchedUntilSeconds.HasValue && elapsedSeconds + 1e-9 < FlinchedUntilSeconds.Value;

        public readonly Dictionary<string, double> SkillCooldownUntilSeconds = new Dictionary<string, double>();

        public readonly Dictionary<string, double> SongLingerUntilSeconds = new Dictionary<string, double>();
        public readonly List<double> SpiritExpiresAtSeconds = new List<double>();

        public double? FlinchedUntilSeconds;

        // OBSCURE (Shadow Crow, design §12.3..12.6): scripted like Assassin SHADOW
        // BLINK / AMOR ROTA TRIGGER — single-entity, engine-resolved inside
        // ResolveSkillOutcome, NO GroundEffect, NO ability-registry resolver.
        public bool IsHidden;

        // thanatology_guitar SING selection state (SING-SONGS-MVP §25). NOT a skill flag
        // (Thanatology has no song toggles) — a per-entity song timeline.
        public Songs.PerformanceState Performing;

        /// <summary>
        /// Spawns at full HP and SP on spawnCell. A null build falls back to PlayerBuild.Fallback
        /// and null definitions to an empty map, but a null allowedSkillIds stays null, which is
        /// distinct from an empty set.
        /// </summary>
        public Entity(EntityId id, EntityKind kind, Team team, Cell spawnCell,
            int maxHp, int maxSp, int atk, int matk, int def, int mdef, int attackRangeCells,
            double attackIntervalSeconds, bool isImmortal,
            PlayerBuild? build = null, int classBaseHp = 0, int classBaseSp = 0,
            IReadOnlyCollection<string>? heldItemIds = null, string? defaultHeldItemId = null,
            IReadOnlyCollection<string>? allowedSkillIds = null,
            IReadOnlyDictionary<string, HeldItemDefinition>? heldItemDefinitionsById = null,
            int classBaseCarryCapacityWeight = 0,
            bool walkingCast = false,
            double mountMoveSpeedPercent = 0d)
        {
            Id = id;
            Kind = kind;
            Team = team;
            CurrentCell = spawnCell;
            SpawnCell = spawnCell;
            MaxHp = maxHp;
            CurrentHp = maxHp;
            MaxSp = maxSp;
            CurrentSp = maxSp;
            Atk = atk;
            Matk = matk;
            Def = def;
            Mdef = mdef;
            AttackRangeCells = attackRangeCells;
            AttackIntervalSeconds = attackIntervalSeconds;
            IsImmortal = isImmortal;
            Build = build ?? PlayerBuild.Fallback;
            ClassBaseHp = classBaseHp;
            ClassBaseSp = classBaseSp;
            ClassBaseCarryCapacityWeight = classBaseCarryCapacityWeight;
            // The incoming collections are copied into new sets, so later changes by the caller do
            // not reach this entity.
            HeldItemIds = heldItemIds != null ? new HashSet<string>(heldItemIds) : new HashSet<string>();
            DefaultHeldItemId = defaultHeldItemId;
            AllowedSkillIds = allowedSkillIds != null ? new HashSet<string>(allowedSkillIds) : null;
            HeldItemDefinitionsById = heldItemDefinitionsById ?? new Dictionary<string, HeldItemDefinition>();
            WalkingCast = walkingCast;
            MountMoveSpeedPercent = mountMoveSpeedPercent;
        }

        public readonly List<Cell> Path = new List<Cell>();

        /// <summary>
        /// Moving is defined only by a non-empty Path. EdgeProgress is not consulted.
        /// </summary>
        public bool IsMoving => Path.Count > 0;

        /// <summary>
        /// Replaces the path and restarts edge progress at 0, so the entity moves from the start of
        /// the first edge.
        /// </summary>
        public void SetPath(List<Cell> newPath)
        {
            Path.Clear();
            Path.AddRange(newPath);
            EdgeProgress = 0f;
        }
        /// <summary>
        /// Keeps EdgeProgress unchanged, so the edge already underway into committedNextCell
        /// finishes before restOfPath is followed. Calling SetPath here would snap the entity back
        /// to the start of that edge.
        /// </summary>
        public void ContinueEdgeThenFollow(Cell committedNextCell, List<Cell> restOfPath)
        {
            Path.Clear();
            Path.Add(committedNextCell);
            Path.AddRange(restOfPath);
        }
        public void ClearPath()
        {
            Path.Clear();
            EdgeProgress = 0f;
        }
    }
}
