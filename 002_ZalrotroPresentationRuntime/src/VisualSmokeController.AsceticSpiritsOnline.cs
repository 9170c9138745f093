/*
 * Runs a two-client online smoke test of the ascetic's spirit counter and captures screenshots at
 * one, three and five spirits. It waits for the network connection and the local entity to spawn,
 * moves the local player to a team-dependent cell, then waits for a second Player entity. Both
 * clients agree that the lower entity id casts while the other only watches. Each client listens
 * to EventsDrained for the caster's latest "spirits" counter, times its captures on that count,
 * then unsubscribes and restores the capture covers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        private IEnumerator CaptureAsceticSpiritsOnlineCoverage(string outputDirectory)
        {
            if (simulationRunner == null)
            {
                yield break;
            }

            HideCaptureCovers();

            // Gives up after 10 seconds of scaled frame time and carries on even if still
            // unconnected; a non-networked runner skips the wait entirely.
            float waitedForNetwork = 0f;
            while (simulationRunner.IsNetworked &&
                   (simulationRunner.Network == null || !simulationRunner.Network.IsConnected) &&
                   waitedForNetwork < 10f)
            {
                waitedForNetwork += Time.deltaTime;
                yield return null;
            }

            EntitySnapshot localSnapshot = default;
            float waitedForSpawn = 0f;
            // If no snapshot arrives within 5 seconds, localSnapshot keeps its default value and
            // the move below is still submitted.
            while (!simulationRunner.TryGetEntitySnapshot(simulationRunner.LocalEntityId, out localSnapshot) &&
                   waitedForSpawn < 5f)
            {
                waitedForSpawn += Time.deltaTime;
                yield return null;
            }

            EntityId localId = simulationRunner.LocalEntityId;
            simulationRunner.SubmitCommand(new MoveCommand(
                localId,
                localSnapshot.Team == Team.A ? new Cell(31, 34) : new Cell(31, 36)));

            EntityId partyMember = default;
            bool foundPartyMember = false;
            waitedForSpawn = 0f;
            // Counts unscaled frame time, so the 60-second limit is not affected by the time
            // scale.
            while (!foundPartyMember && waitedForSpawn < 60f)
            {
                foreach (EntitySnapshot entity in simulationRunner.State.Entities)
                {
                    // Takes the first non-local Player in enumeration order, so with more than two
                    // players the choice depends on that order.
                    if (entity.Kind == EntityKind.Player && !entity.Id.Equals(localId))
                    {
                        partyMember = entity.Id;
                        foundPartyMember = true;
                        break;
                    }
                }

                if (foundPartyMember)
                {
                    break;
                }

                waitedForSpawn += Time.unscaledDeltaTime;
                yield return null;
            }

            // This early exit happens before the EventsDrained subscription, so there is no
            // handler to remove here.
            if (!foundPartyMember)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeAsceticSpiritsOnline found no second Player.");
                RestoreCaptureCovers();
                yield break;
            }

            yield return new WaitForSecondsRealtime(8.0f);

            // Both clients compare the same two ids, so they reach opposite roles; with ids 3 and
            // 7, the client owning 3 casts and the one owning 7 watches.
            bool isAscetic = localId.Value < partyMember.Value;
            EntityId asceticId = isAscetic ? localId : partyMember;
            Debug.Log($"VisualSmokeController: -visualSmokeAsceticSpiritsOnline this client is the " +
                      $"{(isAscetic ? "ASCETIC (casts)" : "enemy WARLOCK (watches)")} localId={localId.Value}.");

            // Captured by both local functions, so values written by the event handler are seen by
            // WaitForSpiritCount.
            CounterChangedEvent? latest = null;

            void RecordLatest(IReadOnlyList<ISimEvent> batch)
            {
                foreach (ISimEvent ev in batch)
                {
                    if (ev is CounterChangedEvent { CounterId: "spirits" } spirit &&
                        spirit.TargetId.Equals(asceticId))
                    {
                        latest = spirit;
                    }
                }
            }

            simulationRunner.EventsDrained += RecordLatest;
            yield return new WaitForSecondsRealtime(2.0f);

            cameraRig.ResetToDefault();
            cameraRig.ApplyZoom(3f);
            if (isAscetic)
            {
                // Only the caster's client enables this, before any cast; the watching client
                // submits no commands in this test.
                simulationRunner.SubmitCommand(new SetInfiniteSpCommand(localId, true));
            }

            yield return new WaitForSecondsRealtime(0.5f);

            IEnumerator WaitForSpiritCount(int expectedN)
            {
                // While latest is still null, the wait ends at once rather than waiting for a
                // first event. There is no timeout, so a count stuck at 2 with expectedN 3 waits
                // forever.
                while (latest.HasValue && latest.Value.Count < expectedN)
                {
                    yield return null;
                }
            }

            if (isAscetic)
            {
                simulationRunner.SubmitCommand(new CastSelfSkillCommand(localId, "gatherSpirit"));
            }

            yield return WaitForSpiritCount(1);
            yield return new WaitForSecondsRealtime(1.0f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_ascetic_spirits_01_one.png"));
            if (isAscetic)
            {
                yield return new WaitForSecondsRealtime(0.5f);
                simulationRunner.SubmitCommand(new CastSelfSkillCommand(localId, "gatherSpirit"));
            }

            yield return WaitForSpiritCount(2);
            if (isAscetic)
            {
                yield return new WaitForSecondsRealtime(1.2f);
                simulationRunner.SubmitCommand(new CastSelfSkillCommand(localId, "gatherSpirit"));
            }

            yield return WaitForSpiritCount(3);
            yield return new WaitForSecondsRealtime(1.0f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_ascetic_spirits_03_three.png"));
            if (isAscetic)
            {
                yield return new WaitForSecondsRealtime(1.2f);
                // The wait target then jumps from 3 to 5, so this single cast is expected to raise
                // the count by two.
                simulationRunner.SubmitCommand(new CastSelfSkillCommand(localId, "spiritConvergence"));
            }

            yield return WaitForSpiritCount(5);
            yield return new WaitForSecondsRealtime(1.0f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_ascetic_spirits_05_five.png"));
            yield return new WaitForSecondsRealtime(1.5f);

            // Removing the handler stops later event batches from writing into this coroutine's
            // captured state.
            simulationRunner.EventsDrained -= RecordLatest;
            RestoreCaptureCovers();
        }
    }
}
