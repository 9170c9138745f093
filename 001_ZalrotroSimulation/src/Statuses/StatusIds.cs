/*
 * String identifiers for statuses, plus a two-way result for applying hard crowd control.
 */
namespace Zalrotro.Simulation.Statuses
{
    /// <summary>
    /// The string value, not the constant name, is the id. Petrifying holds "stonePetrifying" and
    /// SpeedBuff holds "speedBuffTestOnly", so renaming a constant keeps the id, but editing a
    /// value changes it everywhere the constant is used. C# string equality is ordinal and
    /// case-sensitive, so casing such as "shieldBlock" must match exactly. All 33 values are
    /// distinct.
    /// </summary>
    internal static class StatusIds
    {
        public const string Frozen = "freeze";
        public const string Cover = "cover";
        public const string Spirits = "spirits";
        public const string Awakened = "awakening";
        public const string ShieldBlock = "shieldBlock";
        public const string Parry = "parry";
        public const string MirrorShield = "mirrorShield";
        public const string ShieldWall = "shieldWall";
        public const string Flurry = "flurry";
        public const string Berserk = "berserk";
        public const string Sharpen = "sharpen";
        public const string Provoked = "provoked";
        public const string IronWill = "ironWill";
        public const string Stun = "stun";
        public const string Petrifying = "stonePetrifying";
        public const string Stone = "stone";
        public const string Overcharge = "overcharge";
        public const string SlowMove = "slowMove";
        public const string SlowCast = "slowCast";
        public const string SlowAttack = "slowAttack";
        public const string SpeedBuff = "speedBuffTestOnly";
        public const string DivineHaste = "divineHaste";
        public const string WeightOfSin = "weightOfSin";
        public const string StillwaterSlow = "stillwaterSlow";
        public const string RequiemLinger = "requiemLinger";
        public const string Halo = "halo";
        public const string BlessedArms = "blessedArms";
        public const string CanticleCastTestOnly = "canticleCastTestOnly";
        public const string QuickeningRite = "quickeningRite";
        public const string DoublePenanceMark = "doublePenanceMark";
        public const string SanctifiedShield = "sanctifiedShield";
        public const string Revealed = "revealed";
        public const string Rooted = "rooted";
    }

    /// <summary>
    /// Applied and Blocked are the only two outcomes; Applied is 0 and therefore the default.
    /// </summary>
    internal enum HardCcApplyResult
    {
        Applied,
        Blocked,
    }
}
