/*
 * Holds the state for one Frostlock capture against a dummy: the owning controller, the output
 * folder, the dummy's id, cell and transform, the box list and two markers set from simulation
 * events. OnCasterPlaced stores the dummy, OnEventsDrained reacts to drained events and
 * CaptureShot writes one named shot; CaptureShot relies on the dummy fields that OnCasterPlaced
 * sets.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        // ---------------------------------------------------------------
        // Isolated-showcase VFX: shot state for the real Frostlock-driven
        // capture against the arena Dummy.
        // ---------------------------------------------------------------
        private sealed class FrostlockVfxCapture
        {
            /// <summary>
            /// Gives access to the controller's simulation runner and its silhouette capture.
            /// </summary>
            public VisualSmokeController owner;
            public string outputDirectory;
            public EntityId dummyId;
            public Cell dummyCell;
            public Transform dummyTransform;
            public List<KeyValuePair<string, int[]>> boxes;
            /// <summary>
            /// Game time (Time.time) of the last frostlock completion; CaptureShot measures its
            /// delay on the same clock.
            /// </summary>
            public float completedAt;
            /// <summary>
            /// Set once a freeze status lands on the dummy; nothing in this class clears it.
            /// </summary>
            public bool froze;
            public void OnCasterPlaced(EntityId placedDummyId, Cell placedDummyCell, Transform placedDummyTransform)
            {
                dummyId = placedDummyId;
                dummyCell = placedDummyCell;
                dummyTransform = placedDummyTransform;
            }
            public void OnEventsDrained(IReadOnlyList<Simulation.Events.ISimEvent> events)
            {
                foreach (Simulation.Events.ISimEvent simEvent in events)
                {
                    switch (simEvent)
                    {
                        // Any frostlock completion resolves the dummy's transform again from the
                        // runner before recording the time.
                        case Simulation.Events.SkillCastCompletedEvent completed when completed.Skill == "frostlock":
                            dummyTransform = owner.simulationRunner.ResolveEntityTransform(dummyId);
                            completedAt = Time.time;
                            break;
                        // Only a freeze applied to the dummy sets the flag.
                        case Simulation.Events.StatusAppliedEvent applied when applied.Target.Equals(dummyId) && applied.Status == "freeze":
                            froze = true;
                            break;
                    }
                }
            }
            public IEnumerator CaptureShot(string shotName, float startedAt, float delay)
            {
                yield return owner.CaptureAssembledUnitSilhouetteAsync(dummyTransform, dummyId, dummyCell);
                // The delay counts from startedAt, so time spent on the silhouette capture is
                // subtracted: a delay of 0.5 with 0.2 s already gone waits 0.3 s of real time, and
                // nothing is waited once the delay is used up.
                float remaining = delay - (Time.time - startedAt);
                if (remaining > 0f) yield return new WaitForSecondsRealtime(remaining);
                // The box is measured after the wait, in the same frame that the screenshot
                // shotName.png is requested; the shadow is then written as shotName_shadow.png.
                boxes.Add(new KeyValuePair<string, int[]>(shotName,
                    UnitShadowCapture.MeasureAssemblyTightBoundingBoxPixels(dummyTransform)));
                ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, shotName + ".png"));
                yield return UnitShadowCapture.CaptureSpriteMaskShadowUnderAssemblyAsync(
                    dummyTransform, dummyId, dummyCell, Path.Combine(outputDirectory, shotName + "_shadow.png"));
            }
        }
    }
}
