/*
 * Byte-valued tags for the match plane: EventTag numbers the kinds of match events, CommandTag the
 * kinds of commands, and ChatChannel the audience of a chat line. Every member has an explicit
 * number, so reordering lines does not change any value.
 */
namespace Zalrotro.Server.Net.Protocol
{
    /// <summary>Match-plane event tags.</summary>
    public enum EventTag : byte
    {
        /// <summary>
        /// Numbered without gaps from 0 to 45; a new tag would take 46, since reusing a number
        /// would make two events share one byte.
        /// </summary>
        CastStarted = 0,
        CastCompleted = 1,
        CounterChanged = 2,
        DamageDealt = 3,
        DefensiveReaction = 4,
        EntityMoved = 5,
        GroundAreaErased = 6,
        GroundCastTargetCell = 7,
        GroundEffectExpired = 8,
        GroundEffectHit = 9,
        GroundEffectSpawned = 10,
        HeldItemChanged = 11,
        HeldItemSwitchRejected = 12,
        LinkApplied = 13,
        LinkEnded = 14,
        SkillRejected = 15,
        StatusApplied = 16,
        StatusExpired = 17,
        WorldReset = 18,
        BuildRejected = 19,
        BuildApplied = 20,
        CastInterrupted = 21,
        LoadoutRejected = 22,
        LoadoutApplied = 23,
        PotionUsed = 24,
        PotionRejected = 25,
        MatchPhaseChanged = 26,
        MeteorShadow = 27,
        MeteorImpact = 28,
        GroundEffectBlockedHit = 29,
        BasicAttackSwing = 30,
        ManaSwapCompleted = 31,
        ManaBurnCompleted = 32,
        Healed = 33,
        ShieldAbsorbed = 34,
        AttackBlocked = 35,
        KnockedBack = 36,
        KnockbackCollision = 37,
        Teleported = 38,
        CinderSeedFizzle = 39,
        CinderStrikeTelegraph = 40,
        CinderStrikeImpact = 41,
        StillwaterErupt = 42,
        SteamVentCommitted = 43,
        SteamVentTelegraph = 44,
        SteamVentImpact = 45,
    }

    public enum CommandTag : byte
    {
        /// <summary>
        /// Numbered without gaps from 0 to 21, so a byte above 21 names no command.
        /// </summary>
        Move = 0,
        Attack = 1,
        CastSkill = 2,
        CastSkillAtCell = 3,
        SwitchHeldItem = 4,
        Stop = 5,
        SetInfiniteSp = 6,
        SetFrozen = 7,
        SetTuningValue = 8,
        Reset = 9,
        SetHealth = 10,
        SubmitBuild = 11,
        InterruptCast = 12,
        StopAttack = 13,
        SubmitLoadout = 14,
        UsePotion = 15,
        SetStatus = 16,
        SetSuddenDeath = 17,
        StartMatch = 18,
        CastSelfSkill = 19,
        SetHidden = 20,
        EndPrep = 21,
    }

    public enum ChatChannel : byte
    {
        /// <summary>
        /// Team is 0, so default(ChatChannel) is Team.
        /// </summary>
        Team = 0,
        All = 1,
        /// <summary>
        /// Muted sits beside Team and All as a third channel value, not a flag combined with them.
        /// </summary>
        Muted = 2,
    }
}
