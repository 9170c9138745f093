using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        /// <summary>
        /// Online Double Penance across clients: entity 1 (the Cantor) marks the enemy (entity 3)
        /// and strikes it, so the marked hit lands doubled and consumes the mark; entity 2 is the
        /// ally and any other id the enemy. Each client captures before, the mark and the hit
        /// under its own role tag: 3 shots.
        /// </summary>
        private IEnumerator CaptureCantorDoublePenanceOnlineCoverage(string outputDirectory)
        {
            var state = new StaleSmokePenanceObserver();
            if (simulationRunner == null)
            {
                yield break;
            }

            yield return CantorOnlineReady(WaitUntilCondition, 20f, 10f);

            EntityId localId = simulationRunner.LocalEntityId;
            state.enemyId = new EntityId(3);
            bool isCaster = localId.Value == 1;
            string role = isCaster ? "CASTER" : localId.Value == 2 ? "ALLY" : "ENEMY";
            string shotPrefix = "smoke_cantor_doublepenance_online_" + role.ToLowerInvariant();
            Debug.Log($"VisualSmokeController: -visualSmokeCantorDoublePenanceOnline this client is the {role}, localId={localId.Value}.");
            state.markSeen = false;
            state.hits = new List<DamageDealtEvent>();
            state.expired = new List<StatusExpiredEvent>();
            simulationRunner.EventsDrained += state.OnTickEvents;
            yield return CantorOnlineAwaitPlayers(isCaster);

            yield return CaptureAfterSettling(Path.Combine(outputDirectory, shotPrefix + "_0_before.png"));

            // The click on the enemy's cell walks the Cantor into range before the cast.
            if (isCaster && simulationRunner.TryGetEntitySnapshot(state.enemyId, out EntitySnapshot enemy))
            {
                SubmitCantorOnlineClick("-visualSmokeCantorDoublePenanceOnline", "enemy click", localId, "doublePenance", enemy.CurrentCell);
            }

            yield return CaptureCantorOnlineShot(() => state.markSeen, 90f, 0.12f, outputDirectory, shotPrefix + "_1_mark.png");

            // The Cantor's own strike is the hit the mark doubles; the mark is consumed by it.
            if (isCaster)
            {
                simulationRunner.SubmitCommand(new AttackCommand(localId, state.enemyId));
            }

            yield return CaptureCantorOnlineShot(() => state.expired.Count > 0, 30f, 0.3f, outputDirectory, shotPrefix + "_2_hit.png");
            if (isCaster)
            {
                simulationRunner.SubmitCommand(new StopAttackCommand(localId));
            }
            yield return new WaitForSecondsRealtime(1f);

            simulationRunner.EventsDrained -= state.OnTickEvents;
            foreach (DamageDealtEvent hit in state.hits)
            {
                Debug.Log($"VisualSmokeController: -visualSmokeCantorDoublePenanceOnline {role} received DamageDealtEvent attacker={hit.AttackerId.Value} target={hit.TargetId.Value} amount={hit.Amount}.");
            }
            foreach (StatusExpiredEvent expired in state.expired)
            {
                Debug.Log($"VisualSmokeController: -visualSmokeCantorDoublePenanceOnline {role} received StatusExpiredEvent target={expired.TargetId.Value} status={expired.StatusId} reason={expired.Reason}.");
            }

            RestoreCaptureCovers();
        }

        /// <summary>
        /// Online heal across clients: entity 1 (the caster) drops the ally (entity 2) to 700 HP
        /// and heals it with a click on its cell; any other id is the enemy. Each client captures
        /// its own view once the heal arrives, named by role.
        /// </summary>
        private IEnumerator CaptureCantorHealOnlineCoverage(string outputDirectory)
        {
            var state = new StaleSmokeHealObserver();
            if (simulationRunner == null)
            {
                yield break;
            }

            yield return CantorOnlineReady(WaitUntilCondition, 20f, 10f);

            EntityId localId = simulationRunner.LocalEntityId;
            EntityId allyId = new EntityId(2);
            bool isCaster = localId.Value == 1;
            string role = isCaster ? "CASTER" : localId.Value == 2 ? "ALLY" : "ENEMY";
            Debug.Log($"VisualSmokeController: -visualSmokeCantorHealOnline this client is the {role}, localId={localId.Value}.");
            state.heals = new List<HealedEvent>();
            simulationRunner.EventsDrained += state.OnTickEvents;
            yield return CantorOnlineAwaitPlayers(isCaster);
            if (isCaster)
            {
                // The ally's HP is set to 700 before the cast so that the heal has a visible
                // effect.
                simulationRunner.SubmitCommand(new SetHealthCommand(allyId, 700));
                yield return new WaitForSecondsRealtime(1f);
                if (simulationRunner.TryGetEntitySnapshot(allyId, out EntitySnapshot ally))
                {
                    SubmitCantorOnlineClick("-visualSmokeCantorHealOnline", "ally click", localId, "heal", ally.CurrentCell);
                }
            }

            yield return CaptureCantorOnlineShot(() => state.heals.Count > 0, 90f, 0.1f, outputDirectory, "smoke_cantor_heal_online_" + role.ToLowerInvariant() + ".png");
            // The extra 1.5 s lets late events from other clients arrive before the handler is
            // detached.
            yield return new WaitForSecondsRealtime(1.5f);

            simulationRunner.EventsDrained -= state.OnTickEvents;
            foreach (HealedEvent heal in state.heals)
            {
                Debug.Log($"VisualSmokeController: -visualSmokeCantorHealOnline {role} received HealedEvent caster={heal.CasterId.Value} target={heal.TargetId.Value} hasAmount={heal.HasAmount} amount={heal.Amount}.");
            }

            RestoreCaptureCovers();
        }

        /// <summary>
        /// Two heal casts online: the client with the lower entity id casts (index 0 clicks the
        /// other character, index 1 its own cell), the other only observes; both capture each
        /// cast by index: 2 shots.
        /// </summary>
        private IEnumerator CaptureCantorOnlineCoverage(string outputDirectory)
        {
            var state = new AsceticRiteProgressObserver();
            if (simulationRunner == null)
            {
                yield break;
            }

            yield return CantorOnlineReady(WaitUntilDone, 10f, 5f);

            EntityId localId = simulationRunner.LocalEntityId;
            EntityId otherId = default;
            bool otherFound = false;
            yield return WaitUntilCondition(() => otherFound = TryFindOtherPlayer(localId, out otherId), 10f);

            // Exactly one of two clients has the lower id, so only one of them casts.
            bool isCaster = otherFound && localId.Value < otherId.Value;
            Debug.Log($"VisualSmokeController: -visualSmokeCantorOnline this client is {(isCaster ? "the CASTER (clicks)" : "the ALLY (observes)")} localId={localId.Value} otherFound={otherFound}.");
            state.seen = new List<string>();
            state.capturePending = 0;
            simulationRunner.EventsDrained += state.OnTickEvents;
            if (isCaster && simulationRunner.TryGetEntitySnapshot(otherId, out EntitySnapshot other))
            {
                // Two cells on X from the other character, so the two clicks don't fall on one
                // spot; the 10 s wait below covers the walk.
                simulationRunner.SubmitCommand(new MoveCommand(localId, new Cell(other.CurrentCell.X + 2, other.CurrentCell.Y)));
            }
            yield return new WaitForSecondsRealtime(10f);
            cameraRig.ResetToDefault();
            cameraRig.ApplyZoom(-1000f);

            for (int castIndex = 0; castIndex < 2; castIndex++)
            {
                if (isCaster)
                {
                    yield return new WaitForSecondsRealtime(1.5f);
                    Cell cell = default;
                    if (castIndex == 0 && simulationRunner.TryGetEntitySnapshot(otherId, out EntitySnapshot otherSnapshot))
                    {
                        cell = otherSnapshot.CurrentCell;
                    }
                    else if (simulationRunner.TryGetEntitySnapshot(localId, out EntitySnapshot selfSnapshot))
                    {
                        cell = selfSnapshot.CurrentCell;
                    }
                    SubmitCantorOnlineClick("-visualSmokeCantorOnline", $"{(castIndex == 0 ? "ally" : "self")} click on {cell}", localId, "heal", cell);
                }

                // A capture happens once the handler has counted more heal casts than castIndex,
                // or after 12 s without one; observers only wait, so both clients' shots line up.
                yield return CaptureCantorOnlineShot(() => state.capturePending > castIndex, 12f, 0.5f, outputDirectory, $"smoke_cantor_online_{castIndex:00}_{(castIndex == 0 ? "ally_click_cast" : "self_click_cast")}.png");
                yield return new WaitForSecondsRealtime(4.5f);
            }

            simulationRunner.EventsDrained -= state.OnTickEvents;
            foreach (string item in state.seen)
            {
                Debug.Log("VisualSmokeController: -visualSmokeCantorOnline event: " + item);
            }

            RestoreCaptureCovers();
        }

        /// <summary>
        /// Online Sanctified Shield across clients: entity 1 (the caster) shields the ally
        /// (entity 2) with a click on its cell; any other id is the enemy. Each client captures
        /// before, the shield and its end under its own role tag (3 shots), and logs the absorbed
        /// hits and the expiry it received.
        /// </summary>
        private IEnumerator CaptureCantorSanctifiedShieldOnlineCoverage(string outputDirectory)
        {
            var state = new StaleSmokeShieldObserver();
            if (simulationRunner == null)
            {
                yield break;
            }

            yield return CantorOnlineReady(WaitUntilCondition, 20f, 10f);

            EntityId localId = simulationRunner.LocalEntityId;
            state.allyId = new EntityId(2);
            bool isCaster = localId.Value == 1;
            string role = isCaster ? "CASTER" : localId.Value == 2 ? "ALLY" : "ENEMY";
            string shotPrefix = "smoke_cantor_sanctifiedshield_online_" + role.ToLowerInvariant();
            Debug.Log($"VisualSmokeController: -visualSmokeCantorSanctifiedShieldOnline this client is the {role}, localId={localId.Value}.");
            state.shieldSeen = false;
            state.absorbed = new List<ShieldAbsorbedEvent>();
            state.expired = new List<StatusExpiredEvent>();
            simulationRunner.EventsDrained += state.OnTickEvents;
            yield return CantorOnlineAwaitPlayers(isCaster);

            yield return CaptureAfterSettling(Path.Combine(outputDirectory, shotPrefix + "_0_before.png"));

            if (isCaster && simulationRunner.TryGetEntitySnapshot(state.allyId, out EntitySnapshot ally))
            {
                SubmitCantorOnlineClick("-visualSmokeCantorSanctifiedShieldOnline", "ally click", localId, "sanctifiedShield", ally.CurrentCell);
            }

            yield return CaptureCantorOnlineShot(() => state.shieldSeen, 90f, 0.12f, outputDirectory, shotPrefix + "_1_shield.png");

            // The shield ends when its hits are spent or its duration runs out.
            yield return CaptureCantorOnlineShot(() => state.expired.Count > 0, 30f, 0.3f, outputDirectory, shotPrefix + "_2_end.png");
            yield return new WaitForSecondsRealtime(1f);

            simulationRunner.EventsDrained -= state.OnTickEvents;
            foreach (ShieldAbsorbedEvent absorbed in state.absorbed)
            {
                Debug.Log($"VisualSmokeController: -visualSmokeCantorSanctifiedShieldOnline {role} received ShieldAbsorbedEvent target={absorbed.TargetId.Value} absorbed={absorbed.Absorbed}.");
            }
            foreach (StatusExpiredEvent expired in state.expired)
            {
                Debug.Log($"VisualSmokeController: -visualSmokeCantorSanctifiedShieldOnline {role} received StatusExpiredEvent target={expired.TargetId.Value} status={expired.StatusId} reason={expired.Reason}.");
            }

            RestoreCaptureCovers();
        }

        /// <summary>
        /// The Cantor online routines' opening: hides the capture covers, then waits (with
        /// <paramref name="wait"/>'s clock) up to <paramref name="connectTimeout"/> for a networked
        /// runner's connection and up to <paramref name="snapshotTimeout"/> for the local entity's
        /// snapshot; a timeout carries on.
        /// </summary>
        private IEnumerator CantorOnlineReady(Func<Func<bool>, float, IEnumerator> wait, float connectTimeout, float snapshotTimeout)
        {
            HideCaptureCovers();
            yield return wait(() => !simulationRunner.IsNetworked || (simulationRunner.Network != null && simulationRunner.Network.IsConnected), connectTimeout);
            yield return wait(() => simulationRunner.TryGetEntitySnapshot(simulationRunner.LocalEntityId, out _), snapshotTimeout);
        }

        /// <summary>Resets the camera; the caster then waits up to 40 s for three Player entities, and 6 s more.</summary>
        private IEnumerator CantorOnlineAwaitPlayers(bool isCaster)
        {
            cameraRig.ResetToDefault();
            cameraRig.ApplyZoom(-1000f);
            if (isCaster)
            {
                yield return WaitUntilCondition(() => simulationRunner.State.Entities.Count(entity => entity.Kind == EntityKind.Player) >= 3, 40f);
                yield return new WaitForSecondsRealtime(6f);
            }
        }

        /// <summary>
        /// Waits up to <paramref name="timeout"/> for <paramref name="until"/>, lets the view settle
        /// for <paramref name="settle"/> s and captures <paramref name="fileName"/>.
        /// </summary>
        private IEnumerator CaptureCantorOnlineShot(Func<bool> until, float timeout, float settle, string outputDirectory, string fileName)
        {
            yield return WaitUntilCondition(until, timeout);
            yield return new WaitForSecondsRealtime(settle);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, fileName));
        }

        /// <summary>Resolves the caster's click with <paramref name="skillId"/> on <paramref name="cell"/>, logs it and submits it.</summary>
        private void SubmitCantorOnlineClick(string flag, string what, EntityId localId, string skillId, Cell cell)
        {
            ICommand command = ClickCommandResolver.ResolveSkillCast(simulationRunner.State, localId, skillId, cell, simulationRunner.Skills, null);
            Debug.Log($"VisualSmokeController: {flag} {what} resolved to {command?.GetType().Name} target {(command as CastSkillCommand?)?.TargetId.Value} - submitting.");
            if (command != null)
            {
                simulationRunner.SubmitCommand(command);
            }
        }
    }
}
