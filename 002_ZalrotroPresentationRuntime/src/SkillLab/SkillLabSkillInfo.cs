using Zalrotro.Simulation.DesignData;

namespace Zalrotro.Presentation.Runtime.SkillLab
{
    /// <summary>
    /// One skill's identity + readiness + full cast-timing breakdown, read
    /// from the authoritative <c>SkillLibrary</c> via
    /// <c>SkillLabHost.BuildSkillInfos</c>. A plain UI payload (no engine
    /// state) so <c>SkillLabPanel.Refresh(IReadOnlyList&lt;SkillLabSkillInfo&gt;)</c>
    /// stays compile-free of the Simulation api.
    /// </summary>
#pragma warning disable CA1051
    public sealed class SkillLabSkillInfo
    {
        public string Id;
        public string Name;
        public SkillTargetingType Targeting;
        public double BaseCastMs;
        public double SkillDelayMs;
        public double CooldownMs;
        /// <summary>
        /// Defaults to true, so a payload built without setting this field shows as castable;
        /// Reason is only meaningful once this is false.
        /// </summary>
        public bool Castable = true;
        public string Reason;
    }
#pragma warning restore CA1051
}
