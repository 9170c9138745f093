/*
 * Read-only, per-entity view handed out of the simulation for display and replay. EntitySnapshot
 * copies position, health, SP, cast, status, held item and song-performance data into immutable
 * fields, and GenericStatusSnapshot carries one status entry for its lists. The constructor
 * requires only identity, location, kind and HP; every other value has a default. Null collection
 * arguments are replaced with shared empty instances, so readers can iterate any list or
 * dictionary without null checks.
 */
using System.Collections.Generic;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation
{
    public readonly struct EntitySnapshot
    {
        public readonly EntityId Id;
        public readonly Cell CurrentCell;
        public readonly Cell? NextCell;
        public readonly float EdgeProgress;
        public readonly Vec2 Position;
        public readonly EntityKind Kind;
        public readonly Team Team;
        public readonly bool IsDead;
        public readonly bool HasHp;
        public readonly bool HasSp;
        public readonly bool HasCooldowns;
        public readonly int CurrentHp;
        public readonly int MaxHp;
        public readonly int CurrentSp;
        public readonly int MaxSp;
        public readonly string? CastingSkillId;
        public readonly float CastProgress;
        public readonly bool IsFrozen;
        public readonly double FrozenRemainingSeconds;
        public readonly bool IsFlinched;
        public readonly bool IsStoned;
        public readonly double CastTotalSeconds;
        public readonly double SkillDelayRemainingSeconds;
        public readonly IReadOnlyDictionary<string, double> CooldownsRemainingSeconds;
        public readonly string? CurrentHeldItemId;
        public readonly bool IsHidden;
        public readonly bool IsRevealed;
        public readonly System.Collections.Generic.IReadOnlyList<GenericStatusSnapshot> GenericStatuses;
        // thanatology_guitar SING selection (SING-SONGS-MVP §25.1): present only while
        // musically performing; ids are translated to catalog slugs by the session adapter.
        public readonly string? PerformingSongId;
        // Prep entries = placement OFFSETS from the caster; adapter composes absolute cells.
        public readonly System.Collections.Generic.IReadOnlyList<Cell> PerformingHoleOffsets;
        // Death-surviving activity-bar lingers (SING-SONGS-MVP §29.2).
        public readonly System.Collections.Generic.IReadOnlyList<GenericStatusSnapshot> SongLingers;

        /// <summary>
        /// Shared empty defaults for collection arguments left null; one instance per collection
        /// type is reused by every snapshot.
        /// </summary>
        static readonly IReadOnlyDictionary<string, double> EmptyCooldowns =
            new Dictionary<string, double>();
        static readonly IReadOnlyList<GenericStatusSnapshot> EmptyGenericStatuses =
            new GenericStatusSnapshot[0];
        static readonly IReadOnlyList<Cell> EmptyCells = new Cell[0];

        /// <summary>
        /// Movement is read from whether a next cell is present, not from a path, so a snapshot
        /// built without nextCell always reports not moving.
        /// </summary>
        public bool IsMoving => NextCell.HasValue;
        public bool IsCasting => CastingSkillId != null;

        /// <summary>
        /// Optional arguments fall back to neutral values: zero SP and timers, no cast, no
        /// statuses, Team.A, and HP, SP and cooldowns flagged as present.
        /// </summary>
        public EntitySnapshot(EntityId id, Cell currentCell, Cell? nextCell, float edgeProgress,
            Vec2 position, EntityKind kind,
            int currentHp, int maxHp,
            int currentSp = 0, int maxSp = 0,
            string? castingSkillId = null, float castProgress = 0f,
            bool isFrozen = false, double frozenRemainingSeconds = 0d,
            double castTotalSeconds = 0d, double skillDelayRemainingSeconds = 0d,
            IReadOnlyDictionary<string, double>? cooldownsRemainingSeconds = null,
            string? currentHeldItemId = null,
            Team team = Team.A, bool? isDead = null,
            bool hasHp = true, bool hasSp = true, bool hasCooldowns = true,
            bool isHidden = false, bool isRevealed = false,
            bool isFlinched = false,
            System.Collections.Generic.IReadOnlyList<GenericStatusSnapshot>? genericStatuses = null,
            bool isStoned = false,
            string? performingSongId = null,
            System.Collections.Generic.IReadOnlyList<Cell>? performingHoleOffsets = null,
            System.Collections.Generic.IReadOnlyList<GenericStatusSnapshot>? songLingers = null)
        {
            Id = id;
            CurrentCell = currentCell;
            NextCell = nextCell;
            EdgeProgress = edgeProgress;
            Position = position;
            Kind = kind;
            Team = team;
            // With no explicit isDead, death is inferred from HP alone: currentHp 0 gives true, 1
            // gives false. Passing a value overrides this, so a caller can report a 0-HP entity as
            // alive.
            IsDead = isDead ?? (currentHp <= 0);
            HasHp = hasHp;
            HasSp = hasSp;
            HasCooldowns = hasCooldowns;
            CurrentHp = currentHp;
            MaxHp = maxHp;
            CurrentSp = currentSp;
            MaxSp = maxSp;
            CastingSkillId = castingSkillId;
            CastProgress = castProgress;
            IsFrozen = isFrozen;
            FrozenRemainingSeconds = frozenRemainingSeconds;
            IsFlinched = isFlinched;
            IsStoned = isStoned;
            CastTotalSeconds = castTotalSeconds;
            SkillDelayRemainingSeconds = skillDelayRemainingSeconds;
            // Null cooldowns become the shared empty dictionary rather than a new allocation.
            CooldownsRemainingSeconds = cooldownsRemainingSeconds ?? EmptyCooldowns;
            CurrentHeldItemId = currentHeldItemId;
            IsHidden = isHidden;
            IsRevealed = isRevealed;
            GenericStatuses = genericStatuses ?? EmptyGenericStatuses;
            PerformingSongId = performingSongId;
            // Hole offsets stay relative to the caster; null becomes the shared empty cell list.
            PerformingHoleOffsets = performingHoleOffsets ?? EmptyCells;
            // Song lingers reuse the same empty status list as GenericStatuses when none are
            // supplied.
            SongLingers = songLingers ?? EmptyGenericStatuses;
        }
    }

    /// <summary>
    /// One status entry: its id, time left, and an int payload that defaults to 0 when the status
    /// has none.
    /// </summary>
    public readonly struct GenericStatusSnapshot
    {
        public readonly string StatusId;
        public readonly double RemainingSeconds;
        public readonly int Data;

        public GenericStatusSnapshot(string statusId, double remainingSeconds, int data = 0)
        {
            StatusId = statusId;
            RemainingSeconds = remainingSeconds;
            Data = data;
        }
    }
}
