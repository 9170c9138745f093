namespace Zalrotro.Presentation.Runtime.Vfx
{
    // Which reaction and buff band a beat draws.
    public enum TemplarBandStyle
    {
        /// <summary>
        /// Each band style pairs with a beat or reaction below; the Mirror and Wall styles split by
        /// whether the other is standing.
        /// </summary>
        ShieldWall,    // The Wall
        Crown,         // Iron Will
        MirrorShield,  // Mirror while the Wall is up
        ShieldBlock,   // A covered hit
        Parry,         // The counter
        MirrorRim,     // Mirror standing alone: the light around the rim
        WallRim,       // The Wall standing alone: the rim ring alone
    }

    // Which reaction a parried defence played.
    public enum TemplarReactionKind
    {
        /// <summary>
        /// Distinct from the band style: this records what the defence actually did, including a
        /// reflect.
        /// </summary>
        ShieldBlock,   // The shield caught the swing and held
        CoveredBlock,  // A covered block
        Parry,         // The forward deflect
        Reflect,       // The rebound projectile
    }

    // The Templar's effect beats.
    public enum TemplarBeat
    {
        ShieldWall,    // Cast start
        MirrorShield,  // Cast start, when the will is up
        ShieldBlock,   // On impact
        /// <summary>
        /// Plays only for counter charges, not every impact.
        /// </summary>
        Parry,         // On impact, counter charges only
        Flurry,        // Flurry cast start
        IronWill,      // Iron Will began
    }
    // Which art set the live VFX draw.
    public enum VfxArtSet
    {
        // The RO-original atlas.
        RoOriginal,
        // The redrawn themes.
        Redrawn,
    }

    // The combat-text lists a number can join.
    public enum VfxLiveList
    {
        Hit,               // Outgoing damage
        BespokeCastCircle, // Bespoke cast circle
        OwnCastFlash,      // The own-cast moment fallback
    }
}
