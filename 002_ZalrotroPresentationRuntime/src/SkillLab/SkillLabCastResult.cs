using Zalrotro.Simulation.Events;

namespace Zalrotro.Presentation.Runtime.SkillLab
{
    /// <summary>The outcome of one lab cast: live timers, end flags and the cast-time breakdown.</summary>
    public sealed class SkillLabCastResult
    {
        public string ClassId;
        public string SkillId;
        public bool Started;
        public double CastMs;
        public bool Completed;
        public bool Fizzled;
        public bool Interrupted;
        public double SkillDelayMs;
        public double CooldownMs;
        /// <summary>
        /// Set when the simulation refused the cast; null otherwise.
        /// </summary>
        public SkillRejectReason? Rejected;
        public SkillLabBreakdown Breakdown;
        /// <summary>
        /// Non-null also counts as finished, so any lab refusal must set this.
        /// </summary>
        public string LabMessage;          // lab-only failure message, or null

        /// <summary>The cast has reached an end: completed, interrupted, rejected or refused by the lab.</summary>
        public bool Finished => Completed || Interrupted || Rejected.HasValue || LabMessage != null;
    }
}
