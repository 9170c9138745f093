/*
 * Appends screenshot coroutines to a caller-supplied list according to command-line flags, and
 * holds several of those capture routines together with their helpers. The AddCaptures methods
 * only test flags (and sometimes the "--case" argument) and append routines; nothing is started
 * here. The routines change the character look, the camera rig or the simulation, then save images
 * through CaptureAfterSettling, ScreenCapture or SaveShot. VfxShot fills the shared _vfxAnchors
 * list and, optionally, a caller-owned list of unit boxes, which WriteUnitBoxes can later write as
 * JSON. The two static helpers search class definitions for the class that owns a held item.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        /// <summary>
        /// Each flag is tested on its own, so several flags on one command line queue several
        /// routines, in the order these checks appear.
        /// </summary>
        private void AddCapturesCantor(string outputDirectory, List<IEnumerator> routines)
        {
            if (HasFlag("-visualSmokeHealVfx"))
            {
                routines.Add(CaptureCantorBurstVfx(
                    outputDirectory, "-visualSmokeHealVfx", "heal", "heal",
                    new[] { 0.1f, 0.6f, 1.4f },
                    selfCast: false, includeSimFxDiagnostics: true, includeCombatText: false));
            }
            if (HasFlag("-visualSmokeHaloVfx"))
            {
                routines.Add(CaptureCantorBurstVfx(
                    outputDirectory, "-visualSmokeHaloVfx", "halo", "halo",
                    new[] { 0.3f, 1.0f, 3.0f },
                    selfCast: false, includeSimFxDiagnostics: false, includeCombatText: false));
            }
            if (HasFlag("-visualSmokeBlessedArmsVfx"))
            {
                routines.Add(CaptureCantorBurstVfx(
                    outputDirectory, "-visualSmokeBlessedArmsVfx", "blessedArms", "arms",
                    new[] { 0.3f, 0.8f, 3.0f },
                    selfCast: false, includeSimFxDiagnostics: false, includeCombatText: false));
            }
            if (HasFlag("-visualSmokeQuickeningRiteVfx"))
            {
                routines.Add(CaptureCantorBurstVfx(
                    outputDirectory, "-visualSmokeQuickeningRiteVfx", "quickeningRite", "quick",
                    new[] { 0.15f, 0.5f, 1.5f, 3.0f },
                    selfCast: true, includeSimFxDiagnostics: false, includeCombatText: false));
            }
            if (HasFlag("-visualSmokeDivineHasteVfx"))
            {
                routines.Add(CaptureCantorBurstVfx(
                    outputDirectory, "-visualSmokeDivineHasteVfx", "divineHaste", "haste",
                    new[] { 0.05f, 0.35f, 0.5f, 1.6f, 3.0f },
                    selfCast: false, includeSimFxDiagnostics: false, includeCombatText: true));
            }
            if (HasFlag("-visualSmokeWeightOfSinVfx"))
            {
                routines.Add(CaptureCantorBurstVfx(
                    outputDirectory, "-visualSmokeWeightOfSinVfx", "weightOfSin", "wos",
                    new[] { 0.3f, 0.6f, 5.0f },
                    selfCast: true, includeSimFxDiagnostics: false, includeCombatText: false));
            }
            if (HasFlag("-visualSmokeDoublePenanceVfx"))
            {
                routines.Add(CaptureCantorBurstVfx(
                    outputDirectory, "-visualSmokeDoublePenanceVfx", "doublePenance", "dp",
                    new[] { 0.2f, 0.6f, 0.95f },
                    selfCast: true, includeSimFxDiagnostics: false, includeCombatText: false,
                    requireBothHalves: true));
            }
            if (HasFlag("-visualSmokeDeliveranceVfx"))
            {
                // With no "--case" the value is taken as "frozen", so the burst branch runs by
                // default; only "frozen-expire" selects the separate expire routine.
                if ((GetArgValue("--case") ?? "frozen") == "frozen-expire")
                {
                    routines.Add(CaptureCantorFrozenExpireNoDeliverance(outputDirectory));
                }
                else
                {
                    var that = GetArgValue("--case") ?? "frozen";
                    // Traced values: "stone" gives expireStatus "stone", "frozen" or a missing
                    // case gives "freeze", and any other case gives null. The shot key still
                    // carries the raw case, so "--case poison" captures as "del-poison" with no
                    // status.
                    var expireStatus = that == "stone" ? "stone" : that == "frozen" ? "freeze" : null;
                    routines.Add(CaptureCantorBurstVfx(
                        outputDirectory, "-visualSmokeDeliveranceVfx", "deliverance", "del-" + that,
                        new[] { 0.2f, 0.45f, 0.6f, 1.2f },
                        selfCast: true, includeSimFxDiagnostics: false, includeCombatText: false,
                        expireStatus: expireStatus));
                }
            }
            if (HasFlag("-visualSmokeSanctifiedShieldVfx"))
            {
                // The default is "self", and only the exact value "ally" picks the ally routine;
                // any other case, known or not, falls through to the self-cast routine.
                if ((GetArgValue("--case") ?? "self") == "ally")
                {
                    routines.Add(CaptureCantorSanctifiedShieldAllyVfx(outputDirectory));
                }
                else
                {
                    routines.Add(CaptureCantorSanctifiedShieldVfx(outputDirectory));
                }
            }
            if (HasFlag("-visualSmokeWindwallVfx"))
            {
                routines.Add(CaptureCantorWindwallVfx(outputDirectory));
            }
            if (HasFlag("-visualSmokeCanticleVfx"))
            {
                routines.Add(CaptureCantorSongVfx(outputDirectory, "-visualSmokeCanticleVfx", "canticle"));
            }
            if (HasFlag("-visualSmokeRequiemVfx"))
            {
                routines.Add(CaptureCantorRequiemVfx(outputDirectory));
            }
            if (HasFlag("-visualSmokeCantorVfxCombo"))
            {
                routines.Add(CaptureCantorVfxCombo(outputDirectory));
            }
            // Each gallery check needs both the gallery flag and one exact case. "?? \"\"" makes a
            // missing case match none of them, so the gallery flag with no case, or an unlisted
            // case, adds nothing.
            if (HasFlag("-visualSmokeCantorVfxGallery") && (GetArgValue("--case") ?? "") == "windwall-block")
            {
                routines.Add(CaptureCantorWindwallGallery(outputDirectory, enemy: false));
            }
            if (HasFlag("-visualSmokeCantorVfxGallery") && (GetArgValue("--case") ?? "") == "windwall-enemy")
            {
                routines.Add(CaptureCantorWindwallGallery(outputDirectory, enemy: true));
            }
            if (HasFlag("-visualSmokeCantorVfxGallery") && (GetArgValue("--case") ?? "") == "levelb-enemy")
            {
                routines.Add(CaptureCantorLevelBEnemy(outputDirectory));
            }
            if (HasFlag("-visualSmokeCantorVfxGallery") && ((GetArgValue("--case") ?? "") == "shield-timeout" || (GetArgValue("--case") ?? "") == "shield-enemy"))
            {
                // The raw case is passed through here; the condition above guarantees it is either
                // "shield-timeout" or "shield-enemy".
                routines.Add(CaptureCantorShieldGallery(outputDirectory, GetArgValue("--case")));
            }
        }

        private void AddCapturesAscetic(string outputDirectory, List<IEnumerator> routines)
        {
            if (HasFlag("-visualSmokeRigGhostVfx"))
            {
                routines.Add(CaptureAsceticRigGhostVfx(outputDirectory));
            }
            if (HasFlag("-visualSmokeAsceticVfx"))
            {
                routines.Add(CaptureAsceticVfx(outputDirectory));
            }
            if (HasFlag("-visualSmokeLaneBVfxCombo"))
            {
                routines.Add(CaptureLaneBCombo(outputDirectory));
            }
        }

        private void AddCapturesCrossClass(string outputDirectory, List<IEnumerator> routines)
        {
            if (HasFlag("-visualSmokeCrossClassVfx"))
            {
                routines.Add(CaptureCrossClassCombo(outputDirectory));
            }
        }

        private void AddCapturesFrozenBlock(string outputDirectory, List<IEnumerator> routines)
        {
            if (HasFlag("-visualSmokeFrozenBlockVfx"))
            {
                routines.Add(CaptureFrozenBlockVfx(outputDirectory));
            }
            if (HasFlag("-visualSmokeFrozenBlockGallery"))
            {
                routines.Add(CaptureFrozenBlockGallery(outputDirectory));
            }
        }

        /// <summary>
        /// As with the other AddCaptures methods, the flags are independent, and the list order
        /// follows the order of these checks.
        /// </summary>
        private void AddCapturesKeyposeInGame(string outputDirectory, List<IEnumerator> routines)
        {
            if (HasFlag("-visualSmokeClassFrames"))
            {
                routines.Add(CaptureClassFrames(outputDirectory));
            }
            if (HasFlag("-visualSmokeKeyposeInGame"))
            {
                routines.Add(CaptureKeyposeInGame(outputDirectory));
            }
            if (HasFlag("-visualSmokeDeadReel"))
            {
                routines.Add(CaptureDeadReel(outputDirectory));
            }
            if (HasFlag("-visualSmokeHurtReel"))
            {
                routines.Add(CaptureHurtReel(outputDirectory));
            }
            if (HasFlag("-visualSmokeKeyposeOverlays"))
            {
                routines.Add(CaptureKeyposeOverlays(outputDirectory));
            }
            if (HasFlag("-visualSmokeTemplarFrames"))
            {
                routines.Add(CaptureTemplarFrames(outputDirectory));
            }
            if (HasFlag("-visualSmokePickColumn"))
            {
                routines.Add(CapturePickColumn(outputDirectory));
            }
        }

        /// <summary>
        /// Switches to the Star Mage look, captures the default view, eight pan-angle shots at the
        /// far end of the zoom range, and then one shot per art action with that action debug-forced
        /// on the StarMage animator.
        /// </summary>
        private IEnumerator CaptureStarMageCoverage(string outputDirectory)
        {
            // cameraRig is not part of this guard, so the routine goes on whenever look and
            // animator are present.
            if (characterLook == null || starMageAnimator == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeStarMage requested but characterLook/starMageAnimator wasn't wired — skipping.");
                yield break;
            }

            characterLook.SelectLookByName("Star Mage");
            // A force left by an earlier routine would otherwise show in the default-view shot.
            starMageAnimator.ClearDebugForce();
            cameraRig.ResetToDefault();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "starmage_default_view.png"));

            // Several pan-angle shots at the far end of the zoom range.
            cameraRig.ApplyZoom(-1000f);
            // The file name labels yaw as step*45 (0, 45 … 315). The drag of 180 is applied after
            // each capture, so the first shot uses the reset yaw and the name counts drags rather
            // than a yaw read back from the rig.
            for (var step = 0; step < 8; step++)
            {
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, $"starmage_maxzoom_yaw{step * 45}.png"));
                cameraRig.ApplyDrag(180f);
            }
            // Zoom and yaw go back to default, so every forced-action shot below shares one
            // framing.
            cameraRig.ResetToDefault();

            // Let a couple of frames go by before the first forced shot.
            yield return null;
            yield return null;
            // Every action is forced at direction 0 and frame 0, so each shot shows the same
            // facing and only the action differs.
            foreach (var action in StarMageSpriteLayout.Actions)
            {
                starMageAnimator.DebugForceAction(action.Name, direction: 0, frame: 0);
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, $"starmage_action_{action.Name}.png"));
            }

            // Clearing afterwards stops the last forced action from carrying into later routines.
            starMageAnimator.ClearDebugForce();
        }

        /// <summary>
        /// Creates the shared visual rig (CharacterVisualRigFactory) a remote player would get, a few
        /// cells away from the local player, faces it toward the camera, tints its team ring for the
        /// current viewer and captures one shot before destroying it again.
        /// </summary>
        private IEnumerator CaptureRemotePlayerCoverage(string outputDirectory)
        {
            if (simulationRunner == null || cameraRig == null || starMageAnimator == null || starMageAnimator.actionFrames == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeRemotePlayer requested but simulationRunner/cameraRig/starMageAnimator.actionFrames wasn't wired — skipping.");
                yield break;
            }

            cameraRig.ResetToDefault();
            // Let a couple of frames go by before sampling the local player's cell.
            yield return null;
            yield return null;
            // If the local entity has no snapshot, (5, 5) is used as the base cell, so the rig is
            // still placed and a shot is still taken.
            var playerCell = simulationRunner.TryGetEntitySnapshot(simulationRunner.LocalEntityId, out var localSnapshot)
                ? localSnapshot.CurrentCell
                : new Cell(5, 5);
            // Worked example: a player at (5, 5) puts the remote rig at (10, 7).
            var remoteCell = new Cell(playerCell.X + 5, playerCell.Y + 2);
            var remoteGo = CharacterVisualRigFactory.CreateRig(
                "VisualSmoke_RemotePlayerProof",
                GridWorldMapping.CellCenterToWorld(remoteCell, 0.1f),
                starMageAnimator.actionFrames,
                simulationRunner: simulationRunner,
                cameraRig: cameraRig,
                watchedEntityId: null);
            var remoteAnimator = remoteGo.GetComponent<StarMageDirectionalSpriteAnimator>();
            // The camera yaw is negated to get a bearing that points the sprite back at the
            // camera; for example, yaw 90 becomes bearing -90.
            var facingDirection = RoDirectionalSpriteAnimator.RoDirectionFromBearing(-cameraRig.YawDegrees);
            remoteAnimator.DebugForceAction("stand", facingDirection, frame: 0);
            var teamRing = CharacterVisualRigFactory.AttachTeamRing(remoteGo.transform, 1.05f, 0.05f);
            // Colour is resolved for the team opposite the viewer. A viewer on Team.A gets Team.B,
            // and any other viewer team gets Team.A, so the ring reads as the other side.
            var viewerRole = VfxViewerColorResolver.Resolve(simulationRunner.ViewerTeam == Team.A ? Team.B : Team.A, simulationRunner.ViewerContext);
            teamRing.color = VfxTeamColorPalette.ForRoleAlways(viewerRole);

            yield return null;
            yield return null;
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_remote_player_01_visible.png"));

            // The rig is destroyed once the capture has finished, so later routines in the same
            // run do not find it in the scene.
            Destroy(remoteGo);
        }

        /// <summary>
        /// Switches to the Star Mage look, submits a real MoveCommand for the local player and
        /// captures the walk from four camera yaws, warning when the player has already stopped.
        /// </summary>
        private IEnumerator CaptureStarMageWalkCoverage(string outputDirectory)
        {
            if (characterLook == null || simulationRunner == null || simulationRunner.Sim == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeStarMageWalk requested but characterLook/simulationRunner wasn't wired — skipping.");
                yield break;
            }

            characterLook.SelectLookByName("Star Mage");
            cameraRig.ResetToDefault();

            // Submitted straight to Sim, and two frames are waited so that movement has begun
            // before the first shot.
            simulationRunner.Sim.Submit(new MoveCommand(World.PlayerEntityId, StarMageWalkTargetCell));
            yield return null;
            yield return null;

            // Each shot is followed by a drag of 360, and the four labels name the yaws 0, 90, 180
            // and 270 that the run expects to reach.
            var yawDirectionLabels = new[] { "0_N", "90_W", "180_S", "270_E_mirrored" };
            for (var shot = 0; shot < yawDirectionLabels.Length; shot++)
            {
                // A missing snapshot and a stopped player both lead to the warning. The capture
                // happens either way, so all four files are always written.
                if (!simulationRunner.TryGetEntitySnapshot(World.PlayerEntityId, out var walkSnapshot) || !walkSnapshot.IsMoving)
                {
                    Debug.LogWarning($"VisualSmokeController: player stopped moving before starmage_walk_yaw{yawDirectionLabels[shot]} could be captured (arrived at {StarMageWalkTargetCell.X},{StarMageWalkTargetCell.Y} early) — capturing anyway for a complete shot set.");
                }
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, $"starmage_walk_yaw{yawDirectionLabels[shot]}.png"));
                cameraRig.ApplyDrag(360f);
            }
        }

        /// <summary>
        /// One-line state log naming the player's cell, next cell, edge progress, movement, camera yaw
        /// and the Warlock rig's resolved direction for a captured walk shot.
        /// </summary>
        private void LogWalkCaptureState(string shotName)
        {
            // When there is no snapshot, a default snapshot is logged, so the line still prints
            // instead of failing.
            var snapshot = simulationRunner.TryGetEntitySnapshot(World.PlayerEntityId, out var loggedSnapshot) ? loggedSnapshot : default;
            var nextCellLabel = snapshot.NextCell.HasValue ? $"({snapshot.NextCell.Value.X},{snapshot.NextCell.Value.Y})" : "none";
            // -1 stands for "no Warlock rig". Together with any out-of-range index, it prints as
            // "?" and reports mirrored=false.
            var rigDirection = warlockRig != null ? warlockRig.LastResolvedDirection : -1;
            var rigDirectionLabel = rigDirection >= 0 && rigDirection < RoDirectionalSpriteAnimator.DirectionNames.Length
                ? RoDirectionalSpriteAnimator.DirectionNames[rigDirection]
                : "?";
            Debug.Log($"VisualSmokeController: WALKSHOT {shotName} current=({snapshot.CurrentCell.X},{snapshot.CurrentCell.Y}) next={nextCellLabel} edge={snapshot.EdgeProgress:0.00} moving={snapshot.IsMoving} yaw={cameraRig.YawDegrees:0} bearing={(warlockRig != null ? warlockRig.LastWorldBearingDegrees : float.NaN):0} rigDirection={rigDirectionLabel} mirrored={(rigDirection >= 0 && WarlockRigConstants.IsMirroredDirection(rigDirection))} frame={Time.frameCount}");
        }

        /// <summary>
        /// Cast-shot counterpart to LogWalkCaptureState: names whether the local entity is casting,
        /// which skill, and the Warlock rig's resolved direction for a captured cast shot.
        /// </summary>
        private void LogCastShot(string shotName)
        {
            var localId = simulationRunner.LocalEntityId;
            // When the entity is untracked, isCasting prints false and skill prints null.
            var tracked = simulationRunner.TryGetEntitySnapshot(localId, out var castSnapshot);
            Debug.Log($"VisualSmokeController: CASTSHOT {shotName} isCasting={(tracked && castSnapshot.IsCasting)} skill={(tracked ? castSnapshot.CastingSkillId : null)} rigDirection={(warlockRig != null ? warlockRig.LastResolvedDirection : -1)} frame={Time.frameCount}");
        }

        /// <summary>
        /// Waits two frames, logs the walk state for the same frame that requests the screenshot,
        /// and then pauses half a second of real time. Because the pause uses real time, a changed
        /// Time.timeScale does not stretch it.
        /// </summary>
        private IEnumerator CaptureWalkShot(string outputDirectory, string shotName)
        {
            // Let two frames pass so the shot reflects the newly advanced movement state.
            yield return null;
            yield return null;
            LogWalkCaptureState(shotName);
            ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, shotName + ".png"));
            yield return new WaitForSecondsRealtime(0.5f);
        }

        /// <summary>
        /// Polls once per frame until the player's IsMoving equals the requested value. The timeout
        /// counts scaled frame time, and running out only logs a warning; the caller carries on
        /// either way.
        /// </summary>
        private IEnumerator WaitUntilMoving(bool moving, float timeoutSeconds, string what)
        {
            var waited = 0f;
            while (waited < timeoutSeconds)
            {
                if (simulationRunner.TryGetEntitySnapshot(World.PlayerEntityId, out var snapshot) && snapshot.IsMoving == moving)
                {
                    yield break;
                }
                yield return null;
                waited += Time.deltaTime;
            }
            // The wording is inverted on purpose: when waiting for moving=true, a timeout means
            // the player was still standing.
            Debug.LogWarning($"VisualSmokeController: player was still {(moving ? "standing" : "moving")} after {timeoutSeconds:0}s while waiting to capture {what} — capturing anyway.");
        }

        /// <summary>
        /// Logs, for every remote body the RemotePlayerVisualsController tracks, its entity, team and
        /// the rig's resolved direction, bearing and visual state.
        /// </summary>
        private void LogRemoteRigDirections(string shotName)
        {
            // Only the first controller found is logged; the loop below covers every body that
            // controller tracks.
            var remoteVisuals = FindAnyObjectByType<RemotePlayerVisualsController>();
            if (remoteVisuals == null)
            {
                Debug.Log($"VisualSmokeController: REMOTE {shotName} no RemotePlayerVisualsController in the scene.");
                return;
            }
            foreach (var body in remoteVisuals.DebugBodies)
            {
                var rig = body.Value.RigController;
                // A body without a rig prints -1, NaN and "-" rather than being skipped.
                Debug.Log($"VisualSmokeController: REMOTE {shotName} entity={body.Key.Value} team={body.Value.Team} rigDirection={(rig != null ? rig.LastResolvedDirection : -1)} bearing={(rig != null ? rig.LastWorldBearingDegrees : float.NaN)} state={(rig != null ? rig.LastVisualState.ToString() : "-")}");
            }
        }

        /// <summary>
        /// Returns the first ground-targeted skill of the class that owns the given held item, or null
        /// when no class owns it or that class has no ground-targeted skill.
        /// </summary>
        public static string GroundTargetedSkillIdOfOwnClass(IReadOnlyDictionary<string, ClassDefinition> classes, IReadOnlyDictionary<string, SkillDefinition> skills, string currentHeldItemId)
        {
            if (classes == null || skills == null || string.IsNullOrEmpty(currentHeldItemId))
            {
                return null;
            }
            // The first class, in dictionary order, whose held items include the id decides the
            // result.
            foreach (var classDefinition in classes.Values)
            {
                var ownsItem = false;
                foreach (var heldItem in classDefinition.HeldItems)
                {
                    // "|=" scans every held item without stopping early; a duplicate id still just
                    // sets the flag.
                    ownsItem |= heldItem.Id == currentHeldItemId;
                }
                if (ownsItem)
                {
                    foreach (var skillId in classDefinition.SkillIds)
                    {
                        // Skill ids that are missing from the skills dictionary are skipped rather
                        // than treated as errors.
                        if (skills.TryGetValue(skillId, out var skill) && skill.TargetingType == SkillTargetingType.Ground)
                        {
                            return skillId;
                        }
                    }
                    // Returning here means later classes that also own the item are never tried.
                    // For example, if the owning class lists only "bolt" (single-target) and
                    // "nova" (Ground), the result is "nova"; if it lists only "bolt", the result
                    // is null.
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns another held item of the class that owns the given held item, or null when there is none.
        /// </summary>
        public static string OtherHeldItemIdOfSameClass(IReadOnlyDictionary<string, ClassDefinition> classes, string currentHeldItemId)
        {
            if (classes == null || string.IsNullOrEmpty(currentHeldItemId))
            {
                return null;
            }
            foreach (var classDefinition in classes.Values)
            {
                var ownsItem = false;
                foreach (var heldItem in classDefinition.HeldItems)
                {
                    ownsItem |= heldItem.Id == currentHeldItemId;
                }
                // Unlike the ground-skill lookup, an owning class with no different item does not
                // end the search, so a later class that owns the same id can still supply its
                // other item.
                if (ownsItem)
                {
                    foreach (var otherItem in classDefinition.HeldItems)
                    {
                        if (otherItem.Id != currentHeldItemId)
                        {
                            // The result is the first item in HeldItems order whose id differs;
                            // for a class holding [staff, orb] and the current item "staff", it is
                            // "orb".
                            return otherItem.Id;
                        }
                    }
                }
            }
            return null;
        }

        private IEnumerator CaptureRoCoverage(string outputDirectory)
        {
            if (characterLook == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeRO requested but characterLook wasn't wired — skipping.");
                yield break;
            }

            characterLook.SelectLookByName("RO High Wizard");
            cameraRig.ResetToDefault();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "ro_default_view.png"));
            // Four shots with a drag of 360 between them, labelled 0, 90, 180 and 270; the fourth
            // drag happens after the last shot and is undone by the reset.
            for (var step = 0; step < 4; step++)
            {
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, $"ro_default_yaw{step * 90}.png"));
                cameraRig.ApplyDrag(360f);
            }
            cameraRig.ResetToDefault();
            // This uses the opposite zoom sign from the Star Mage maximum-zoom pass, and the shot
            // is named for the minimum.
            cameraRig.ApplyZoom(1000f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "ro_minzoom.png"));
            // Both captures use the same camera state and differ only in file name.
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "ro_closeup_currentspot.png"));
        }

        /// <summary>
        /// Waits until the given time after startTime, records the anchor cell's screen point and the
        /// unit's screen box when asked, logs the capture timing and saves the shot.
        /// </summary>
        private IEnumerator VfxShot(string outputDirectory, string key, float startTime, float at, List<KeyValuePair<string, int[]>> boxes, bool withBox, bool tightBox = false, Cell? anchorCell = null, EntityId? boxOf = null)
        {
            // The wait uses scaled Time.time relative to startTime. If the requested offset has
            // already passed, the routine falls straight through to the end-of-frame wait.
            while (Time.time - startTime < at)
            {
                yield return null;
            }
            // Waiting for the end of the frame means the frame is fully rendered before the box is
            // measured and the shot is saved.
            yield return new WaitForEndOfFrame();

            if (anchorCell.HasValue && Camera.main != null)
            {
                var screenPoint = Camera.main.WorldToScreenPoint(GridWorldMapping.CellCenterToWorld(anchorCell.Value, 0f));
                // Coordinates are normalised to a 1280-wide frame, and that one factor is applied
                // to both axes. Example: on a 1920×1080 screen the scale is 0.667, so a point at
                // (960, 540) is stored as (640, 360).
                var scale = 1280f / Screen.width;
                // The y value is flipped to a top-left origin, and the point is stored twice as a
                // zero-size box [x, y, x, y], keyed like the shot.
                _vfxAnchors.Add(new KeyValuePair<string, int[]>(key, new[]
                {
                    Mathf.RoundToInt(screenPoint.x * scale),
                    Mathf.RoundToInt((Screen.height - screenPoint.y) * scale),
                    Mathf.RoundToInt(screenPoint.x * scale),
                    Mathf.RoundToInt((Screen.height - screenPoint.y) * scale),
                }));
            }

            var playerId = World.PlayerEntityId;
            // Boxes are recorded only when withBox is set and a list is supplied. tightBox
            // switches to the Cantor measurement, taken for boxOf, or for the player when boxOf is
            // null.
            if (withBox && boxes != null)
            {
                int[] box;
                bool found;
                if (!tightBox)
                {
                    found = TryGetPlayerScreenBox(out box);
                }
                else
                {
                    found = CantorTryGetScreenBox(boxOf ?? playerId, playerId, out box, true);
                }
                // When no box is found, that key gets no entry, so the JSON written later may have
                // fewer keys than there are shots.
                if (found)
                {
                    boxes.Add(new KeyValuePair<string, int[]>(key, box));
                }
            }

            var burst = FindAnyObjectByType<GroundBurstController>();
            // -2 in the log means no GroundBurstController was in the scene.
            Debug.Log($"VisualSmokeController: Warlock VFX capture {key} at +{Time.time - startTime:0.000}s (frame dt {Time.deltaTime:0.000}, oldest burst visual elapsed {(burst != null ? burst.DebugOldestElapsed : -2f):0.000}).");
            SaveShot(Path.Combine(outputDirectory, key + ".png"));
        }

        /// <summary>
        /// Outside batch mode this is a plain screenshot; in batch mode the main camera is rendered
        /// into a fixed-size texture that is written out as a PNG.
        /// </summary>
        private static void SaveShot(string path)
        {
            if (!Application.isBatchMode)
            {
                ScreenCapture.CaptureScreenshot(path);
                return;
            }

            var camera = Camera.main;
            // In batch mode without a main camera, nothing is written and no warning is given.
            if (camera == null)
            {
                return;
            }

            var width = BatchShotWidth;
            var height = BatchShotHeight;
            // The camera aspect is set to the texture's ratio for this render and restored by
            // ResetAspect below.
            camera.aspect = (float)width / height;
            var renderTexture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The previous target and active texture are saved so the camera and the global render
            // state can be put back after the read.
            var previousTarget = camera.targetTexture;
            var previousActive = RenderTexture.active;
            camera.targetTexture = renderTexture;
            camera.Render();
            RenderTexture.active = renderTexture;
            var texture = new Texture2D(width, height, TextureFormat.RGB24, false);
            // ReadPixels copies from the active render texture, which is why RenderTexture.active
            // is switched before this call.
            texture.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
            texture.Apply();
            File.WriteAllBytes(path, texture.EncodeToPNG());
            // Restoration runs in reverse order, and both the texture and the render texture are
            // destroyed so that repeated shots do not pile up GPU objects.
            RenderTexture.active = previousActive;
            camera.targetTexture = previousTarget;
            camera.ResetAspect();
            Destroy(texture);
            renderTexture.Release();
            Destroy(renderTexture);
        }

        /// <summary>
        /// Builds the JSON by hand. Each box must have at least four entries, and keys are written
        /// verbatim. One entry "a" = [1, 2, 3, 4] gives "{\n  \"a\": [1, 2, 3, 4]\n}\n"; an empty
        /// list gives "{\n}\n".
        /// </summary>
        private static void WriteUnitBoxes(string outputDirectory, List<KeyValuePair<string, int[]>> boxes, string fileName = "unit-bbox.json")
        {
            var json = new StringBuilder("{");
            for (var index = 0; index < boxes.Count; index++)
            {
                var box = boxes[index].Value;
                json.Append(index == 0 ? "\n" : ",\n").Append($"  \"{boxes[index].Key}\": [{box[0]}, {box[1]}, {box[2]}, {box[3]}]");
            }
            json.Append("\n}\n");
            File.WriteAllText(Path.Combine(outputDirectory, fileName), json.ToString());
        }

        private IEnumerator WalkPlayerTo(Cell cell, string flag)
        {
            // The routine polls for up to 12 s of scaled time. Each frame it reads the player's
            // entity from the simulation state and stops as soon as CurrentCell equals the target.
            simulationRunner.SubmitCommand(new MoveCommand(World.PlayerEntityId, cell));
            var arrived = false;
            for (float waitedMove = 0f; waitedMove < 12f && !arrived; waitedMove += Time.deltaTime)
            {
                yield return null;
                var snapshot = simulationRunner.Sim.State.Entities.First(e => e.Id == World.PlayerEntityId);
                arrived = snapshot.CurrentCell.Equals(cell);
            }

            // Failing to arrive only logs a warning; the routine still completes, so the caller
            // continues.
            if (!arrived)
                Debug.LogWarning($"VisualSmokeController: {flag} the caster did not reach {cell.X},{cell.Y} within 12 s.");
            // The extra half second of real time gives the arrival a moment to settle before the
            // next step.
            yield return new WaitForSecondsRealtime(0.5f);
        }
    }
}
