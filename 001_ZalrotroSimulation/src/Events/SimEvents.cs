/*
 * Event contracts and the reason codes that simulation outcomes carry. Every event exposes an
 * EventVisibility, and owned events also expose the owner's entity id and team. The remaining
 * enums name why something happened or was refused: spirit count changes, damage sources, status
 * expiry, knockback blockers, and rejected potions, skills, held-item switches, builds and
 * loadouts.
 */
using Zalrotro.Simulation.DesignData;

namespace Zalrotro.Simulation.Events
{
    public interface ISimEvent
    {
        EventVisibility Visibility { get; }
    }

    public interface IOwnedSimEvent : ISimEvent
    {
        EntityId OwnerId { get; }
        Team OwnerTeam { get; }
    }

    /// <summary>
    /// Each reason has an explicit byte value, so members can be reordered in source without
    /// renumbering them; None is 0 and is therefore the default.
    /// </summary>
    public enum SpiritChangeReason : byte
    {
        None = 0,
        Gathered = 1,
        Converged = 2,
        SpentByAwakening = 3,
        SpentByFlash = 4,
        SpentByNirvanasJudgment = 5,
        Shattered = 6,
        Expired = 7,
        Cleared = 8,
    }

    public enum EventVisibility
    {
        Everyone,
        CasterTeam,
        CasterOnly,
    }

    public enum DamageSource
    {
        BasicAttack,
        Skill,
        GroundEffect,
        Debug,
        Reflect,
    }

    /// <summary>
    /// Members run clockwise in 45-degree steps from S at 0, so adding 4 modulo 8 gives the
    /// opposite direction: W is 2 and E is 6, and NW is 3 and SE is 7.
    /// </summary>
    public enum GroundCastDirection8 : byte
    {
        S,
        SW,
        W,
        NW,
        N,
        NE,
        E,
        SE,
    }

    public enum StatusExpireReason
    {
        DurationElapsed,
        BrokenByHit,
        Consumed,
        Dispelled,
        Superseded,
        LeftArea,
        StrippedByArea,
        GroundEffectErased,
        Cured,
        CapacityDepleted,
        HitsDepleted,
        HeldItemSwitched,
        ToggledOff,
        LinkRangeBroken,
        LinkSourceDied,
        LinkTargetDied,
        LinkReplaced,
        BurnedOut,
        Died,
        Teleported,
    }

    /// <summary>
    /// None is 0, so default(KnockbackBlocker) is None.
    /// </summary>
    public enum KnockbackBlocker : byte
    {
        None,
        Wall,
        Character,
        Rooted,
    }

    public enum PotionRejectReason
    {
        Dead,
        Casting,
        Frozen,
        Stunned,
        FullStone,
        Petrifying,
        Berserk,
        SuddenDeath,
        RateLimited,
        NoneRemaining,
    }

    /// <summary>
    /// Values are implicit, so inserting a member anywhere but the end renumbers every later
    /// reason. ISkillModule.ValidateTargeting returns one of these as a nullable value.
    /// </summary>
    public enum SkillRejectReason
    {
        UnknownSkill,
        UnknownTarget,
        InvalidTarget,
        OutOfRange,
        SkillDelay,
        Cooldown,
        InsufficientSp,
        Busy,
        WrongTargetingType,
        Frozen,
        Stunned,
        NoLineOfSight,
        Dead,
        MustWalkAfterInterrupt,
        Motion,
        SameTeam,
        BlockedByNullGround,
        OverlapsBarrier,
        Petrifying,
        WrongHeldItem,
        TargetIsEnemy,
        TargetIsSelf,
        NotBuiltYet,
        Performing,
        TargetFrozenOrStoned,
        LinkCapReached,
        Berserk,
        TargetStoned,
        SpiritsFull,
        NotEnoughSpirits,
        PathBlocked,
        NotAwakened,
        NoSeedCells,
        NoActiveSeeds,
        CrossingTooFar,
        SeedsNotArmed,
    }

    public enum HeldItemSwitchRejectReason
    {
        Casting,
        UnknownHeldItem,
        NoHeldItems,
        Berserk,
    }

    public enum BuildRejectReason
    {
        StatOutOfRange,
        OverBudget,
        NotInPrepPhase,
    }

    public enum LoadoutRejectReason
    {
        NegativeCount,
        OverCapacity,
        NotInPrepPhase,
    }
}
