namespace Zalrotro.Simulation;

/// <summary>
/// Inert, readable snapshot of ONE registry variant of an AoE skill's base tuning.
/// A single skill (e.g. Ice Mine) has a FROZEN variant and a FREE variant that share
/// mechanics/constants but differ on exactly these four authored fields; this exposes them
/// side-by-side for reporting without reaching into candidate internals.
/// </summary>
public readonly struct SkillVariantTuningSnapshot
{
    /// <summary>
    /// One instance per variant; reporting compares two instances side by side, so field meanings
    /// must stay the same across variants.
    /// </summary>
    public readonly double FootprintRadiusCells,
        HitsRequiredToFreeze, MatkRatioPercentPerHit, CastTimeMultiplier;

    /// <summary>
    /// Values are stored as given with no range checks.
    /// </summary>
    public SkillVariantTuningSnapshot(
        double footprintRadiusCells,
        double hitsRequiredToFreeze,
        double matkRatioPercentPerHit,
        double castTimeMultiplier)
    {
        FootprintRadiusCells = footprintRadiusCells;
        HitsRequiredToFreeze = hitsRequiredToFreeze;
        MatkRatioPercentPerHit = matkRatioPercentPerHit;
        CastTimeMultiplier = castTimeMultiplier;
    }
}
