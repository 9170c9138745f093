/*
 * Runs two coroutine steps against the live simulation. TemplarFramesCast submits a cast and
 * listens to the runner's drained events for that caster's start and completion, keeping both in
 * two flags. It waits for the start, then waits up to holdAt real seconds before the hold shots,
 * then waits for completion before the release shots. TemplarFramesMove submits a move and polls
 * the simulation state each frame until the Templar stands on the target cell or 12 seconds pass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Visual smoke harness: drives the live simulation and captures presentation frames,
    /// so the real visual layer is verifiable without the player.
    /// </summary>
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        /// <summary>
        /// Casts one skill from the Templar at the dummy, shoots the yaw set while the cast
        /// is still held after holdAt seconds, then shoots the yaw set of its release.
        /// </summary>
        private IEnumerator TemplarFramesCast(EntityId playerId, SkillDefinition skill, Cell dummyCell, EntityId dummyId, string p, float holdAt, string outputDirectory)
        {
            // These flags are captured by the local handler and only ever set, so each call tracks
            // a single cast.
            bool started = false;
            bool completed = false;

            void OnEventsDrained(IReadOnlyList<ISimEvent> events)
            {
                foreach (var simEvent in events)
                {
                    if (simEvent is CastStartedEvent castStarted && castStarted.CasterId.Equals(playerId))
                    {
                        started = true;
                    }
                    else if (simEvent is CastCompletedEvent castCompleted && castCompleted.CasterId.Equals(playerId))
                    {
                        completed = true;
                    }
                }
            }

            // Subscribing before the command is submitted means an early start event cannot be
            // drained unseen.
            simulationRunner.EventsDrained += OnEventsDrained;
            // Unit skills target the dummy entity and Ground skills target its cell. Any other
            // targeting type is cast on the caster itself.
            switch (skill.TargetingType)
            {
                case SkillTargetingType.Unit:
                    simulationRunner.SubmitCommand(new CastSkillCommand(playerId, skill.Id, dummyId));
                    break;
                case SkillTargetingType.Ground:
                    simulationRunner.SubmitCommand(new CastSkillAtCellCommand(playerId, skill.Id, dummyCell));
                    break;
                default:
                    simulationRunner.SubmitCommand(new CastSelfSkillCommand(playerId, skill.Id));
                    break;
            }

            Debug.Log($"VisualSmokeController: TFSHOT {p} casts {skill.Id} ({skill.BaseCastTimeMs} ms, {skill.ActionType}).");
            yield return TemplarFramesWait(() => started, 4f);

            // Real time ignores Time.timeScale. With holdAt 0.6, the loop ends after 0.6 s or as
            // soon as completion arrives.
            float holdStart = Time.realtimeSinceStartup;
            while (!completed && Time.realtimeSinceStartup - holdStart < holdAt)
            {
                yield return null;
            }

            // If the cast already completed inside the hold window, no hold shots are taken.
            if (!completed)
            {
                yield return TemplarFramesYaws(outputDirectory, p + "_hold");
            }

            yield return TemplarFramesWait(() => completed, 8f);
            yield return new WaitForSecondsRealtime(0.08f);
            yield return TemplarFramesYaws(outputDirectory, p + "_release");
            simulationRunner.EventsDrained -= OnEventsDrained;
            yield return new WaitForSecondsRealtime(1.2f);
        }

        private IEnumerator TemplarFramesMove(EntityId templar, Cell cell, string flag)
        {
            simulationRunner.SubmitCommand(new MoveCommand(templar, cell));
            bool arrived = false;
            float t = 0f;
            // Arrival is checked only after a yield, giving the command a frame to apply. t sums
            // scaled deltaTime, unlike the realtime waits elsewhere.
            while (t < 12f && !arrived)
            {
                yield return null;
                if (simulationRunner.State.TryGetEntity(templar, out var snapshot) && snapshot.CurrentCell.Equals(cell))
                {
                    arrived = true;
                }

                t += Time.deltaTime;
            }

            // A missed arrival only logs; the caller continues either way.
            if (!arrived)
            {
                Debug.LogWarning($"VisualSmokeController: {flag} the Templar did not reach {cell.X},{cell.Y} within 12 s.");
            }

            yield return new WaitForSecondsRealtime(0.5f);
        }
    }
}
