using Zalrotro.Simulation;

namespace Zalrotro.Presentation.Runtime.SkillLab
{
    /// <summary>
    /// Pure, host-side resolution of the single seam
    /// <c>SkillLabSimulationHost.LocalTeam</c> routes through. Deliberately
    /// free of any <c>UnityEngine.*</c>/Photon/engine-instance state so it is
    /// directly unit-testable from the assembly's EditMode tests.
    /// </summary>
    public static class SkillLabViewer
    {
        /// <summary>
        /// Team of a non-networked lab's fixed Actor A (Self caster) cast
        /// site. The caster is always A and sits in
        /// <c>SkillLabSimulationHost.CasterPosition</c>'s side of the lane
        /// (x negative) — side-independent by intent: the viewer picker only
        /// flips which team the LOCAL player controls, never the A/B
        /// mirror-points (spec R3).
        /// </summary>
        public const Team CasterTeam = Team.A;

        /// <summary>
        /// Networked: always <paramref name="resolved"/> (the real
        /// deterministic A/B identity from ledger slot-ownership, never
        /// overridden). Non-networked: the viewer's <paramref name="labOverride"/>
        /// when one is set (a SelfA/TheirsB pick), otherwise
        /// <paramref name="resolved"/> (callers still passing the old
        /// hardcoded TeamA constant here still cast as Self, unchanged).
        /// </summary>
        public static Team Resolve(Team resolved, Team? labOverride, bool networked)
        {
            // A networked session ignores any viewer pick, so both peers keep the slot-ownership
            // team; a null override also falls back to resolved.
            if (networked || labOverride == null)
            {
                return resolved;
            }
            // Reached only when not networked and a side was picked, e.g. Theirs gives TeamB even
            // if resolved is TeamA.
            return labOverride.Value;
        }

        /// <summary>
        /// Map a viewer side pick to its engine team (Self = TeamA, the fixed
        /// caster band; Theirs = TeamB, the standing dummy band).
        /// </summary>
        public static Team TeamOf(SkillLabViewerSide side)
        {
            // Any side other than Theirs maps to TeamA, so an unknown enum value still lands on
            // the caster team.
            return side == SkillLabViewerSide.Theirs ? Team.B : Team.A;
        }
    }
}
