using System;
using System.Collections;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        private IEnumerator CaptureAsceticRigGhostVfx(string outputDirectory) => PendingCapture("-visualSmokeRigGhostVfx");

        private IEnumerator CaptureAsceticVfx(string outputDirectory) => PendingCapture("-visualSmokeAsceticVfx");

        private IEnumerator CaptureCantorLevelBEnemy(string outputDirectory) => PendingCapture("-visualSmokeCantorVfxGallery");

        private IEnumerator CaptureWarlockVfxComboGallery(string outputDirectory) => PendingCapture("-visualSmokeWarlockVfxComboGallery");

        private IEnumerator CaptureArcanistNullGroundViewers(string outputDirectory) => PendingCapture("-visualSmokeArcanistVfxViewers --case=null-ground-viewers");
    }
}
