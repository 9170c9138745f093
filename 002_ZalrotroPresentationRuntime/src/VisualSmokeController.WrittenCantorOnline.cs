using System;
using System.Collections;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        private IEnumerator CaptureCantorDoublePenanceOnlineCoverage(string outputDirectory) => PendingCapture("-visualSmokeCantorDoublePenanceOnline");

        private IEnumerator CaptureCantorHealOnlineCoverage(string outputDirectory) => PendingCapture("-visualSmokeCantorHealOnline");

        private IEnumerator CaptureCantorOnlineCoverage(string outputDirectory) => PendingCapture("-visualSmokeCantorOnline");

        private IEnumerator CaptureCantorSanctifiedShieldOnlineCoverage(string outputDirectory) => PendingCapture("-visualSmokeCantorSanctifiedShieldOnline");
    }
}
