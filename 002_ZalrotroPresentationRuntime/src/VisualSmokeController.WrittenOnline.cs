using System;
using System.Collections;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        private IEnumerator CaptureArcanistManaSwapOnlineCoverage(string outputDirectory) => PendingCapture("-visualSmokeArcanistManaSwapOnline");

        private IEnumerator CaptureAsceticAwakeningOnlineCoverage(string outputDirectory) => PendingCapture("-visualSmokeAsceticAwakeningOnline");

        private IEnumerator CaptureAsceticShatterOnlineCoverage(string outputDirectory) => PendingCapture("-visualSmokeAsceticShatterOnline");

        private IEnumerator CaptureLateGroundEffectsCasterOnlineCoverage(string outputDirectory) => PendingCapture("-visualSmokeArcanistLateGroundEffectsCaster");

        private IEnumerator CaptureWarlockRigOnlineCoverage(string outputDirectory) => PendingCapture("-visualSmokeWarlockRigOnline");
    }
}
