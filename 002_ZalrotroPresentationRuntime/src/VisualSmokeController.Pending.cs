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

        private static IEnumerator PendingCapture(string flag)
        {
            Debug.LogWarning($"VisualSmokeController: {flag} has no capture routine built yet — skipping.");
            yield break;
        }
    }
}
