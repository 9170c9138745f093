using System.Collections;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.SkillLab
{
    public sealed partial class SkillPreviewExporter
    {
        /// <summary>Frames (at the 30 fps capture rate) a reset is given before the scene is read.</summary>
        private const int ResetSettleFrames = 15;

        /// <summary>Longest wait, in frames, for one prerequisite cast and the delay after it.</summary>
        private const int PrerequisiteFrames = 30 * 30;

        /// <summary>
        /// Puts the lab in the state a capture starts from: the viewer side, the capture's class
        /// and target, a reset World, the prerequisite casts landed, and the caster/target unit
        /// roots found. The other lab units are hidden from every pass.
        /// </summary>
        private IEnumerator PrepareScene(PreviewCapture c, string viewer)
        {
            SkillLabSession session = _lab.Session;
            _cur = c;
            _viewer = viewer;
            session.SetViewer(viewer == "theirs" ? SkillLabViewerSide.Theirs : SkillLabViewerSide.Ours);
            session.SelectClass(c.ClassId);
            session.SetTargetAlly(c.TargetKind == PreviewTargetKind.Ally);
            session.ResetLab();
            yield return Wait(ResetSettleFrames);
            foreach (string skillId in Prerequisites(c))
            {
                session.SelectSkill(skillId);
                session.Cast(skillId);
                // The next cast waits until this one is reported and the caster's delay ran out.
                int frames = 0;
                while (frames++ < PrerequisiteFrames && (session.IsBusy || CasterDelayed()))
                {
                    yield return null;
                }
            }
            UnitRigLookup lookup = _bars != null && _bars.rigLookup != null ? _bars.rigLookup : FindFirstObjectByType<UnitRigLookup>();
            _casterRoot = RootOf(lookup, SkillLabSession.CasterId);
            _targetRoot = c.TargetKind == PreviewTargetKind.Ally ? RootOf(lookup, SkillLabSession.AllyId) : DummyRoot();
            _hiddenRoots.Clear();
            _hiddenRoots.Add(RootOf(lookup, SkillLabSession.SupportId));
            if (c.TargetKind == PreviewTargetKind.Ally)
            {
                _hiddenRoots.Add(DummyRoot());
            }
            else
            {
                _hiddenRoots.Add(RootOf(lookup, SkillLabSession.AllyId));
            }
        }

        private bool CasterDelayed()
        {
            return _runner.State.TryGetEntity(SkillLabSession.CasterId, out EntitySnapshot caster)
                && (caster.IsCasting || caster.SkillDelayRemainingSeconds > 0);
        }

        private static Transform RootOf(UnitRigLookup lookup, EntityId id)
        {
            return lookup != null && lookup.TryGetRig(id, out WarlockCharacterRigController rig) ? rig.transform : null;
        }
    }
}
