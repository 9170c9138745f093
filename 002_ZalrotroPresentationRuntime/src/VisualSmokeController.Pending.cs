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


        private IEnumerator CaptureAsceticRigGhostVfx(string outputDirectory) => PendingCapture("-visualSmokeRigGhostVfx");

        private IEnumerator CaptureAsceticShatterOnlineCoverage(string outputDirectory) => PendingCapture("-visualSmokeAsceticShatterOnline");

        private IEnumerator CaptureAsceticVfx(string outputDirectory) => PendingCapture("-visualSmokeAsceticVfx");



        private IEnumerator CaptureCantorDoublePenanceOnlineCoverage(string outputDirectory) => PendingCapture("-visualSmokeCantorDoublePenanceOnline");

        private IEnumerator CaptureCantorHealOnlineCoverage(string outputDirectory) => PendingCapture("-visualSmokeCantorHealOnline");

        private IEnumerator CaptureCantorLevelBEnemy(string outputDirectory) => PendingCapture("-visualSmokeCantorVfxGallery");

        private IEnumerator CaptureCantorOnlineCoverage(string outputDirectory) => PendingCapture("-visualSmokeCantorOnline");

        private IEnumerator CaptureCantorSanctifiedShieldOnlineCoverage(string outputDirectory) => PendingCapture("-visualSmokeCantorSanctifiedShieldOnline");




        private IEnumerator CaptureCrossClassCombo(string outputDirectory) => PendingCapture("-visualSmokeCrossClassVfx");




        private IEnumerator CaptureLaneBCombo(string outputDirectory) => PendingCapture("-visualSmokeLaneBVfxCombo");

        private IEnumerator CaptureLateGroundEffectsCasterOnlineCoverage(string outputDirectory) => PendingCapture("-visualSmokeArcanistLateGroundEffectsCaster");








        private IEnumerator CaptureTemplarCoverVfx(string outputDirectory) => PendingCapture("-visualSmokeTemplarCoverVfx");



        private IEnumerator CaptureTemplarVfxCombo(string outputDirectory) => PendingCapture("-visualSmokeTemplarVfxCombo");



        private IEnumerator CaptureWarlockRigOnlineCoverage(string outputDirectory) => PendingCapture("-visualSmokeWarlockRigOnline");



        private IEnumerator CaptureWarlockVfxComboGallery(string outputDirectory) => PendingCapture("-visualSmokeWarlockVfxComboGallery");

        private IEnumerator CaptureArcanistNullGroundViewers(string outputDirectory) => PendingCapture("-visualSmokeArcanistVfxViewers --case=null-ground-viewers");

        private static IEnumerator PendingCapture(string flag)
        {
            Debug.LogWarning($"VisualSmokeController: {flag} has no capture routine built yet — skipping.");
            yield break;
        }
    }
}
