using System;
using System.Collections;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        private IEnumerator CaptureCrossClassCombo(string outputDirectory) => PendingCapture("-visualSmokeCrossClassVfx");

        private IEnumerator CaptureLaneBCombo(string outputDirectory) => PendingCapture("-visualSmokeLaneBVfxCombo");

        private IEnumerator CaptureTemplarCoverVfx(string outputDirectory) => PendingCapture("-visualSmokeTemplarCoverVfx");

        private IEnumerator CaptureTemplarVfxCombo(string outputDirectory) => PendingCapture("-visualSmokeTemplarVfxCombo");
    }
}
