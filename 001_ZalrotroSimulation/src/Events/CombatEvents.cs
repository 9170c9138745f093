/*
 * Declares the immutable event records the simulation emits for combat, held items, loadouts,
 * match phases and area effects, plus the KnockbackResult value. Every event struct implements
 * ISimEvent through a Visibility property fixed per type, either Everyone or CasterOnly. Types
 * that also implement IOwnedSimEvent expose an owner id and team, which is how a CasterOnly event
 * names the one party it belongs to. Ownership does not by itself restrict visibility: the meteor
 * and steam vent events are owned yet shown to Everyone. Several events pair an int with a Has
 * flag that defaults to true, so a zero value and an absent value stay distinguishable.
 */
using System;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation.Events
{
    /// <summary>
    /// Carries only the entity and the new item id; no previous id is recorded, so a consumer that
    /// needs the old item must already have tracked it.
    /// </summary>
    public readonly struct HeldItemChangedEvent : ISimEvent
    {
        public readonly EntityId EntityId;
        public readonly string HeldItemId;
        public EventVisibility Visibility => EventVisibility.Everyone;

        public HeldItemChangedEvent(EntityId entityId, string heldItemId)
        {
            EntityId = entityId;
            HeldItemId = heldItemId;
        }
    }

    /// <summary>
    /// Visible only to its owner, and OwnerId and OwnerTeam forward to EntityId and EntityTeam, so
    /// the owner is the entity named in the event.
    /// </summary>
    public readonly struct HeldItemSwitchRejectedEvent : ISimEvent, IOwnedSimEvent
    {
        public readonly EntityId EntityId;
        public readonly Team EntityTeam;
        public readonly string HeldItemId;
        public readonly HeldItemSwitchRejectReason Reason;
        public EntityId OwnerId => EntityId;
        public Team OwnerTeam => EntityTeam;
        public EventVisibility Visibility => EventVisibility.CasterOnly;

        public HeldItemSwitchRejectedEvent(EntityId entityId, Team entityTeam, string heldItemId, HeldItemSwitchRejectReason reason)
        {
            EntityId = entityId;
            EntityTeam = entityTeam;
            HeldItemId = heldItemId;
            Reason = reason;
        }
    }

    /// <summary>
    /// Records where a knockback was stopped and by what kind of blocker, whereas KnockedBackEvent
    /// records the movement itself through From and To.
    /// </summary>
    public readonly struct KnockbackCollisionEvent : ISimEvent
    {
        public readonly EntityId SourceId;
        public readonly EntityId TargetId;
        public readonly Cell AtCell;
        public readonly KnockbackBlocker Blocker;
        public EventVisibility Visibility => EventVisibility.Everyone;

        public KnockbackCollisionEvent(EntityId sourceId, EntityId targetId, Cell atCell, KnockbackBlocker blocker)
        {
            SourceId = sourceId;
            TargetId = targetId;
            AtCell = atCell;
            Blocker = blocker;
        }
    }

    /// <summary>
    /// Not an event but a plain value describing one knockback attempt; Moved and Collided are
    /// separate flags, so the struct can report movement, a collision, both or neither.
    /// </summary>
    public readonly struct KnockbackResult
    {
        public readonly bool Moved;
        public readonly bool Collided;
        public readonly KnockbackBlocker Blocker;
        public readonly Cell Cell;

        public KnockbackResult(bool moved, bool collided, KnockbackBlocker blocker, Cell cell)
        {
            Moved = moved;
            Collided = collided;
            Blocker = blocker;
            Cell = cell;
        }

        /// <summary>
        /// The no-op result: no movement, no collision, KnockbackBlocker.None and default(Cell). As
        /// an expression-bodied property it builds a new value on each read.
        /// </summary>
        public static KnockbackResult None => new KnockbackResult(false, false, KnockbackBlocker.None, default);
    }

    public readonly struct KnockedBackEvent : ISimEvent
    {
        public readonly EntityId SourceId;
        public readonly EntityId TargetId;
        public readonly Cell From;
        public readonly Cell To;
        public EventVisibility Visibility => EventVisibility.Everyone;

        public KnockedBackEvent(EntityId sourceId, EntityId targetId, Cell from, Cell to)
        {
            SourceId = sourceId;
            TargetId = targetId;
            From = from;
            To = to;
        }
    }

    /// <summary>
    /// LinkEndedEvent carries only LinkId and SkillId, so a consumer that needs the owner or target
    /// of an ended link must keep them from this event, keyed by LinkId.
    /// </summary>
    public readonly struct LinkAppliedEvent : ISimEvent
    {
        public readonly int LinkId;
        public readonly EntityId OwnerId;
        public readonly Team OwnerTeam;
        public readonly EntityId TargetId;
        public readonly string SkillId;
        public EventVisibility Visibility => EventVisibility.Everyone;

        public LinkAppliedEvent(int linkId, EntityId ownerId, Team ownerTeam, EntityId targetId, string skillId)
        {
            LinkId = linkId;
            OwnerId = ownerId;
            OwnerTeam = ownerTeam;
            TargetId = targetId;
            SkillId = skillId;
        }
    }

    public readonly struct LinkEndedEvent : ISimEvent
    {
        public readonly int LinkId;
        public readonly string SkillId;
        public EventVisibility Visibility => EventVisibility.Everyone;

        public LinkEndedEvent(int linkId, string skillId)
        {
            LinkId = linkId;
            SkillId = skillId;
        }
    }

    /// <summary>
    /// Both potion counts are copied into the event as given, with no range check in this
    /// constructor.
    /// </summary>
    public readonly struct LoadoutAppliedEvent : ISimEvent, IOwnedSimEvent
    {
        public readonly EntityId EntityId;
        public readonly Team EntityTeam;
        public readonly int HpPotionCount;
        public readonly int SpPotionCount;
        public EntityId OwnerId => EntityId;
        public Team OwnerTeam => EntityTeam;
        public EventVisibility Visibility => EventVisibility.CasterOnly;

        public LoadoutAppliedEvent(EntityId entityId, Team entityTeam, int hpPotionCount, int spPotionCount)
        {
            EntityId = entityId;
            EntityTeam = entityTeam;
            HpPotionCount = hpPotionCount;
            SpPotionCount = spPotionCount;
        }
    }

    public readonly struct LoadoutRejectedEvent : ISimEvent, IOwnedSimEvent
    {
        public readonly EntityId EntityId;
        public readonly Team EntityTeam;
        public readonly LoadoutRejectReason Reason;
        public EntityId OwnerId => EntityId;
        public Team OwnerTeam => EntityTeam;
        public EventVisibility Visibility => EventVisibility.CasterOnly;

        public LoadoutRejectedEvent(EntityId entityId, Team entityTeam, LoadoutRejectReason reason)
        {
            EntityId = entityId;
            EntityTeam = entityTeam;
            Reason = reason;
        }
    }

    /// <summary>
    /// When hasAmountBurned is false, AmountBurned still holds whatever int was passed, so readers
    /// test HasAmountBurned first; for example (caster, target, 0, false) means no amount is
    /// reported, while (caster, target, 0) means exactly zero was burned.
    /// </summary>
    public readonly struct ManaBurnCompletedEvent : ISimEvent
    {
        public readonly EntityId CasterId;
        public readonly EntityId TargetId;
        public readonly bool HasAmountBurned;
        public readonly int AmountBurned;
        public EventVisibility Visibility => EventVisibility.Everyone;

        public ManaBurnCompletedEvent(EntityId casterId, EntityId targetId, int amountBurned, bool hasAmountBurned = true)
        {
            CasterId = casterId;
            TargetId = targetId;
            HasAmountBurned = hasAmountBurned;
            AmountBurned = amountBurned;
        }
    }

    /// <summary>
    /// Each side has its own Has flag, so one SP value can be reported while the other is withheld;
    /// both flags default to true when omitted.
    /// </summary>
    public readonly struct ManaSwapCompletedEvent : ISimEvent
    {
        public readonly EntityId CasterId;
        public readonly EntityId TargetId;
        public readonly bool HasCasterSpAfter;
        public readonly int CasterSpAfter;
        public readonly bool HasTargetSpAfter;
        public readonly int TargetSpAfter;
        public EventVisibility Visibility => EventVisibility.Everyone;

        public ManaSwapCompletedEvent(EntityId casterId, EntityId targetId, int casterSpAfter, int targetSpAfter, bool hasCasterSpAfter = true, bool hasTargetSpAfter = true)
        {
            CasterId = casterId;
            TargetId = targetId;
            HasCasterSpAfter = hasCasterSpAfter;
            CasterSpAfter = casterSpAfter;
            HasTargetSpAfter = hasTargetSpAfter;
            TargetSpAfter = targetSpAfter;
        }
    }

    /// <summary>
    /// Round wins are held as two fixed counters for team A and team B rather than a collection.
    /// MatchWinner is a nullable Team, so the same event serves phases where no winner is given.
    /// </summary>
    public readonly struct MatchPhaseChangedEvent : ISimEvent
    {
        public readonly Match.MatchPhase Phase;
        public readonly int RoundNumber;
        public readonly int RoundWinsTeamA;
        public readonly int RoundWinsTeamB;
        public readonly long PhaseEndsAtTick;
        public readonly Team? MatchWinner;
        public EventVisibility Visibility => EventVisibility.Everyone;

        public MatchPhaseChangedEvent(Match.MatchPhase phase, int roundNumber, int roundWinsTeamA, int roundWinsTeamB, long phaseEndsAtTick, Team? matchWinner)
        {
            Phase = phase;
            RoundNumber = roundNumber;
            RoundWinsTeamA = roundWinsTeamA;
            RoundWinsTeamB = roundWinsTeamB;
            PhaseEndsAtTick = phaseEndsAtTick;
            MatchWinner = matchWinner;
        }
    }

    /// <summary>
    /// Has exactly the same fields as MeteorShadowEvent, so only the struct type tells a shadow
    /// from an impact; consumers must dispatch on the type, not on the content.
    /// </summary>
    public readonly struct MeteorImpactEvent : ISimEvent, IOwnedSimEvent
    {
        public readonly EntityId CasterId;
        public readonly Team CasterTeam;
        public readonly string SkillId;
        public readonly Cell Cell;
        public EntityId OwnerId => CasterId;
        public Team OwnerTeam => CasterTeam;
        public EventVisibility Visibility => EventVisibility.Everyone;

        public MeteorImpactEvent(EntityId casterId, Team casterTeam, string skillId, Cell cell)
        {
            CasterId = casterId;
            CasterTeam = casterTeam;
            SkillId = skillId;
            Cell = cell;
        }
    }

    public readonly struct MeteorShadowEvent : ISimEvent, IOwnedSimEvent
    {
        public readonly EntityId CasterId;
        public readonly Team CasterTeam;
        public readonly string SkillId;
        public readonly Cell Cell;
        public EntityId OwnerId => CasterId;
        public Team OwnerTeam => CasterTeam;
        public EventVisibility Visibility => EventVisibility.Everyone;

        public MeteorShadowEvent(EntityId casterId, Team casterTeam, string skillId, Cell cell)
        {
            CasterId = casterId;
            CasterTeam = casterTeam;
            SkillId = skillId;
            Cell = cell;
        }
    }

    /// <summary>
    /// KillerId is nullable, so a kill can be recorded with no credited killer while AssistIds
    /// still lists other entities.
    /// </summary>
    public readonly struct PlayerKilledEvent : ISimEvent
    {
        public readonly EntityId VictimId;
        public readonly EntityId? KillerId;
        /// <summary>
        /// Assisting entities for the kill; never null.
        /// </summary>
        public readonly EntityId[] AssistIds;
        public EventVisibility Visibility => EventVisibility.Everyone;

        public PlayerKilledEvent(EntityId victimId, EntityId? killerId, EntityId[] assistIds)
        {
            VictimId = victimId;
            KillerId = killerId;
            // Replacing null with the shared empty array means code iterating AssistIds on events
            // built through this constructor needs no null check.
            AssistIds = assistIds ?? System.Array.Empty<EntityId>();
        }
    }

    public readonly struct PotionRejectedEvent : ISimEvent, IOwnedSimEvent
    {
        public readonly EntityId EntityId;
        public readonly Team EntityTeam;
        public readonly PotionType Type;
        public readonly PotionRejectReason Reason;
        public EntityId OwnerId => EntityId;
        public Team OwnerTeam => EntityTeam;
        public EventVisibility Visibility => EventVisibility.CasterOnly;

        public PotionRejectedEvent(EntityId entityId, Team entityTeam, PotionType type, PotionRejectReason reason)
        {
            EntityId = entityId;
            EntityTeam = entityTeam;
            Type = type;
            Reason = reason;
        }
    }

    /// <summary>
    /// Amount is meaningful only while HasAmount is true, and HasAmount defaults to true, as with
    /// the mana events above.
    /// </summary>
    public readonly struct PotionUsedEvent : ISimEvent
    {
        public readonly EntityId EntityId;
        public readonly PotionType Type;
        public readonly bool HasAmount;
        public readonly int Amount;
        public EventVisibility Visibility => EventVisibility.Everyone;

        public PotionUsedEvent(EntityId entityId, PotionType type, int amount, bool hasAmount = true)
        {
            EntityId = entityId;
            Type = type;
            HasAmount = hasAmount;
            Amount = amount;
        }
    }

    /// <summary>
    /// Absorbed is always present, but RemainingCapacity and RemainingHits share one HasRemaining
    /// flag, so both are reported or both withheld. Example: (attacker, target, 40, 60, 2) reports
    /// 40 absorbed with 60 capacity and 2 hits left.
    /// </summary>
    public readonly struct ShieldAbsorbedEvent : ISimEvent
    {
        public readonly EntityId AttackerId;
        public readonly EntityId TargetId;
        public readonly int Absorbed;
        public readonly bool HasRemaining;
        public readonly int RemainingCapacity;
        public readonly int RemainingHits;
        public EventVisibility Visibility => EventVisibility.Everyone;

        public ShieldAbsorbedEvent(EntityId attackerId, EntityId targetId, int absorbed, int remainingCapacity, int remainingHits, bool hasRemaining = true)
        {
            AttackerId = attackerId;
            TargetId = targetId;
            Absorbed = absorbed;
            HasRemaining = hasRemaining;
            RemainingCapacity = remainingCapacity;
            RemainingHits = remainingHits;
        }
    }

    /// <summary>
    /// Caster-only, with the owner members forwarding to CasterId and CasterTeam in the same way as
    /// the other rejection events.
    /// </summary>
    public readonly struct SkillRejectedEvent : ISimEvent, IOwnedSimEvent
    {
        public readonly EntityId CasterId;
        public readonly Team CasterTeam;
        public readonly string SkillId;
        public readonly SkillRejectReason Reason;
        public EntityId OwnerId => CasterId;
        public Team OwnerTeam => CasterTeam;
        public EventVisibility Visibility => EventVisibility.CasterOnly;

        public SkillRejectedEvent(EntityId casterId, Team casterTeam, string skillId, SkillRejectReason reason)
        {
            CasterId = casterId;
            CasterTeam = casterTeam;
            SkillId = skillId;
            Reason = reason;
        }
    }

    /// <summary>
    /// DurationSeconds is a double in seconds, while the match and area events use long tick
    /// values, so consumers must convert units before comparing them.
    /// </summary>
    public readonly struct StatusAppliedEvent : ISimEvent
    {
        public readonly EntityId TargetId;
        public readonly string StatusId;
        public readonly double DurationSeconds;
        public EventVisibility Visibility => EventVisibility.Everyone;

        public StatusAppliedEvent(EntityId targetId, string statusId, double durationSeconds)
        {
            TargetId = targetId;
            StatusId = statusId;
            DurationSeconds = durationSeconds;
        }
    }

    /// <summary>
    /// Reason gives how the status ended; TargetId and StatusId match this event to the
    /// StatusAppliedEvent carrying the same pair.
    /// </summary>
    public readonly struct StatusExpiredEvent : ISimEvent
    {
        public readonly EntityId TargetId;
        public readonly string StatusId;
        public readonly StatusExpireReason Reason;
        public EventVisibility Visibility => EventVisibility.Everyone;

        public StatusExpiredEvent(EntityId targetId, string statusId, StatusExpireReason reason)
        {
            TargetId = targetId;
            StatusId = statusId;
            Reason = reason;
        }
    }

    /// <summary>
    /// OwnerId and OwnerTeam are public fields, and a field cannot implement an interface property,
    /// so IOwnedSimEvent is implemented explicitly below; reads through the interface return these
    /// same fields.
    /// </summary>
    public readonly struct SteamVentCommittedEvent : ISimEvent, IOwnedSimEvent
    {
        public readonly EntityId OwnerId;
        public readonly Team OwnerTeam;
        public readonly EntityId TargetId;
        public readonly Cell VentCell;
        public EventVisibility Visibility => EventVisibility.Everyone;
        EntityId IOwnedSimEvent.OwnerId => OwnerId;
        Team IOwnedSimEvent.OwnerTeam => OwnerTeam;

        public SteamVentCommittedEvent(EntityId ownerId, Team ownerTeam, EntityId targetId, Cell ventCell)
        {
            OwnerId = ownerId;
            OwnerTeam = ownerTeam;
            TargetId = targetId;
            VentCell = ventCell;
        }
    }

    /// <summary>
    /// Announces ImpactTick ahead of the impact, and VentId links it to the SteamVentImpactEvent
    /// for the same vent; SteamVentCommittedEvent has no VentId field.
    /// </summary>
    public readonly struct SteamVentTelegraphEvent : ISimEvent, IOwnedSimEvent
    {
        public readonly int VentId;
        public readonly EntityId OwnerId;
        public readonly Team OwnerTeam;
        public readonly Cell VentCell;
        public readonly long ImpactTick;
        public EventVisibility Visibility => EventVisibility.Everyone;
        EntityId IOwnedSimEvent.OwnerId => OwnerId;
        Team IOwnedSimEvent.OwnerTeam => OwnerTeam;

        public SteamVentTelegraphEvent(int ventId, EntityId ownerId, Team ownerTeam, Cell ventCell, long impactTick)
        {
            VentId = ventId;
            OwnerId = ownerId;
            OwnerTeam = ownerTeam;
            VentCell = ventCell;
            ImpactTick = impactTick;
        }
    }

    public readonly struct SteamVentImpactEvent : ISimEvent, IOwnedSimEvent
    {
        public readonly int VentId;
        public readonly EntityId OwnerId;
        public readonly Team OwnerTeam;
        public readonly Cell VentCell;
        public readonly bool Landed;
        public EventVisibility Visibility => EventVisibility.Everyone;
        EntityId IOwnedSimEvent.OwnerId => OwnerId;
        Team IOwnedSimEvent.OwnerTeam => OwnerTeam;

        public SteamVentImpactEvent(int ventId, EntityId ownerId, Team ownerTeam, Cell ventCell, bool landed)
        {
            VentId = ventId;
            OwnerId = ownerId;
            OwnerTeam = ownerTeam;
            VentCell = ventCell;
            Landed = landed;
        }
    }

    /// <summary>
    /// GroundEffectId ties the eruption to its ground effect and Tick stamps it. As with the steam
    /// vent events, the interface members are explicit because OwnerId and OwnerTeam are fields.
    /// </summary>
    public readonly struct StillwaterEruptEvent : ISimEvent, IOwnedSimEvent
    {
        public readonly int GroundEffectId;
        public readonly EntityId OwnerId;
        public readonly Team OwnerTeam;
        public readonly Cell CenterCell;
        public readonly long Tick;
        public EventVisibility Visibility => EventVisibility.Everyone;
        EntityId IOwnedSimEvent.OwnerId => OwnerId;
        Team IOwnedSimEvent.OwnerTeam => OwnerTeam;

        public StillwaterEruptEvent(int groundEffectId, EntityId ownerId, Team ownerTeam, Cell centerCell, long tick)
        {
            GroundEffectId = groundEffectId;
            OwnerId = ownerId;
            OwnerTeam = ownerTeam;
            CenterCell = centerCell;
            Tick = tick;
        }
    }

    /// <summary>
    /// SkillId names the skill behind the move, and From and To hold the start and end cells.
    /// </summary>
    public readonly struct TeleportedEvent : ISimEvent
    {
        public readonly EntityId EntityId;
        public readonly string SkillId;
        public readonly Cell From;
        public readonly Cell To;
        public EventVisibility Visibility => EventVisibility.Everyone;

        public TeleportedEvent(EntityId entityId, string skillId, Cell from, Cell to)
        {
            EntityId = entityId;
            SkillId = skillId;
            From = from;
            To = to;
        }
    }

    /// <summary>
    /// Has no payload: the default value is the whole event, and listeners react to its type alone.
    /// </summary>
    public readonly struct WorldResetEvent : ISimEvent
    {
        public EventVisibility Visibility => EventVisibility.Everyone;
    }
}
