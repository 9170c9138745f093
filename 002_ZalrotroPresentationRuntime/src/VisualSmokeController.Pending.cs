using System;
using System.Collections;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// INTERIM (not project code to keep): the routines the dispatcher calls whose piece does not
    /// build yet. Each logs that its capture is not built and takes no shot, so the class compiles
    /// while the routines are rebuilt; remove each line as its routine lands, and this file with the
    /// last one.
    /// </summary>
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        private IEnumerator CaptureArcanistManaSwapOnlineCoverage(string outputDirectory) => PendingCapture("-visualSmokeArcanistManaSwapOnline");

        private IEnumerator CaptureAsceticAwakeningOnlineCoverage(string outputDirectory) => PendingCapture("-visualSmokeAsceticAwakeningOnline");

        private IEnumerator CaptureAsceticCoverage(string outputDirectory) => PendingCapture("-visualSmokeAscetic");

        private IEnumerator CaptureAsceticRigGhostVfx(string outputDirectory) => PendingCapture("-visualSmokeRigGhostVfx");

        private IEnumerator CaptureAsceticShatterOnlineCoverage(string outputDirectory) => PendingCapture("-visualSmokeAsceticShatterOnline");

        private IEnumerator CaptureAsceticVfx(string outputDirectory) => PendingCapture("-visualSmokeAsceticVfx");

        private IEnumerator CaptureBarrierVfxViewers(string outputDirectory) => PendingCapture("-visualSmokeBarrierVfxViewers");

        private IEnumerator CaptureBlizzardFull(string outputDirectory) => PendingCapture("-visualSmokeBlizzardFull");

        private IEnumerator CaptureCantorDoublePenanceOnlineCoverage(string outputDirectory) => PendingCapture("-visualSmokeCantorDoublePenanceOnline");

        private IEnumerator CaptureCantorHealOnlineCoverage(string outputDirectory) => PendingCapture("-visualSmokeCantorHealOnline");

        private IEnumerator CaptureCantorLevelBEnemy(string outputDirectory) => PendingCapture("-visualSmokeCantorVfxGallery");

        private IEnumerator CaptureCantorOnlineCoverage(string outputDirectory) => PendingCapture("-visualSmokeCantorOnline");

        private IEnumerator CaptureCantorSanctifiedShieldOnlineCoverage(string outputDirectory) => PendingCapture("-visualSmokeCantorSanctifiedShieldOnline");

        private IEnumerator CaptureClassFrames(string outputDirectory) => PendingCapture("-visualSmokeClassFrames");

        private IEnumerator CaptureClassPickerCoverage(string outputDirectory) => PendingCapture("-visualSmokeClassPicker");

        private IEnumerator CaptureClickTargetPick(string outputDirectory) => PendingCapture("-visualSmokeClickTarget");

        private IEnumerator CaptureCrossClassCombo(string outputDirectory) => PendingCapture("-visualSmokeCrossClassVfx");

        private IEnumerator CaptureDeadReel(string outputDirectory) => PendingCapture("-visualSmokeDeadReel");

        private IEnumerator CaptureHurtReel(string outputDirectory) => PendingCapture("-visualSmokeHurtReel");

        private IEnumerator CaptureKeyposeInGame(string outputDirectory) => PendingCapture("-visualSmokeKeyposeInGame");

        private IEnumerator CaptureLaneBCombo(string outputDirectory) => PendingCapture("-visualSmokeLaneBVfxCombo");

        private IEnumerator CaptureLateGroundEffectsCasterOnlineCoverage(string outputDirectory) => PendingCapture("-visualSmokeArcanistLateGroundEffectsCaster");

        private IEnumerator CaptureNormalAttackCoverage(string outputDirectory) => PendingCapture("-visualSmokeNormalAttack");

        private IEnumerator CaptureOverchargeViewers(string outputDirectory) => PendingCapture("-visualSmokeOverchargeViewers");

        private IEnumerator CapturePickColumn(string outputDirectory) => PendingCapture("-visualSmokePickColumn");

        private IEnumerator CaptureStillwater(string outputDirectory) => PendingCapture("-visualSmokeStillwater");

        private IEnumerator CaptureTemplarActivationVfx(string outputDirectory) => PendingCapture("-visualSmokeTemplarActivationVfx");

        private IEnumerator CaptureTemplarAuraVfx(string outputDirectory) => PendingCapture("-visualSmokeTemplarAuraVfx");

        private IEnumerator CaptureTemplarBerserkVfx(string outputDirectory) => PendingCapture("-visualSmokeTemplarBerserkVfx");

        private IEnumerator CaptureTemplarCoverVfx(string outputDirectory) => PendingCapture("-visualSmokeTemplarCoverVfx");

        private IEnumerator CaptureTemplarFrames(string outputDirectory) => PendingCapture("-visualSmokeTemplarFrames");

        private IEnumerator CaptureTemplarReactionVfx(string outputDirectory) => PendingCapture("-visualSmokeTemplarReactionVfx");

        private IEnumerator CaptureTemplarVfxCombo(string outputDirectory) => PendingCapture("-visualSmokeTemplarVfxCombo");

        private IEnumerator CaptureWarlockRigAttackCoverage(string outputDirectory) => PendingCapture("-visualSmokeWarlockRigAttack");

        private IEnumerator CaptureWarlockRigGameCoverage(string outputDirectory) => PendingCapture("-visualSmokeWarlockRigGame");

        private IEnumerator CaptureWarlockRigOnlineCoverage(string outputDirectory) => PendingCapture("-visualSmokeWarlockRigOnline");

        private IEnumerator CaptureWarlockRigReadyCoverage(string outputDirectory) => PendingCapture("-visualSmokeWarlockRigReady");

        private IEnumerator CaptureWarlockVfxCombo(string outputDirectory) => PendingCapture("-visualSmokeWarlockVfxCombo");

        private IEnumerator CaptureWarlockVfxComboGallery(string outputDirectory) => PendingCapture("-visualSmokeWarlockVfxComboGallery");

        private IEnumerator CaptureArcanistNullGroundViewers(string outputDirectory) => PendingCapture("-visualSmokeArcanistVfxViewers --case=null-ground-viewers");

        private static IEnumerator PendingCapture(string flag)
        {
            Debug.LogWarning($"VisualSmokeController: {flag} has no capture routine built yet — skipping.");
            yield break;
        }
    }
}
