/*
 * Drives an automated screenshot run as one Unity coroutine. It waits for the simulation runner
 * and camera rig, optionally sweeps the camera through fixed zoom and yaw positions, and then runs
 * capture routines chosen by named flags, one at a time in a fixed order. A running tally of the
 * expected screenshots is logged at the end, and then the application quits. The helper methods at
 * the bottom do not capture anything themselves: they only append flag-selected capture routines
 * to a list, which the main coroutine then yields in sequence.
 */
using System.Collections.Generic;
using System.IO;
using Zalrotro.Simulation.Grid;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        /// <summary>
        /// Must be started as a Unity coroutine, since every pause is a yield. Each flag-gated
        /// capture is yielded directly, so Unity finishes that nested routine before the next flag
        /// is checked. The order of the if blocks is therefore the order in which screenshots are
        /// written. The shot tally is built by hand from fixed numbers, counts read from members,
        /// or counts reported back through callbacks. The method ends by re-enabling characterLook,
        /// logging the tally, and calling Application.Quit.
        /// </summary>
        private System.Collections.IEnumerator RunSmokeTest(string outputDirectory)
        {
            // Both references are null-checked before IsReady is read, so a missing component only
            // keeps the loop waiting instead of throwing. The loop exits only once both objects
            // exist and both report ready, in any order and over any number of frames.
            while (simulationRunner == null || !simulationRunner.IsReady || cameraRig == null || !cameraRig.IsReady)
            {
                // Yielding null resumes this coroutine on the next frame, so the readiness check
                // runs once per frame.
                yield return null;
            }

            // Creates the folder and any missing parent folders, and does nothing if it already
            // exists. This has to happen before any capture routine writes a file into it.
            System.IO.Directory.CreateDirectory(outputDirectory);

            // characterLook stays disabled for the whole run and is re-enabled just before
            // quitting. The null check lets the run proceed when no such component is assigned.
            if (characterLook != null)
            {
                characterLook.enabled = false;
            }

            // Starts at zero so that a run with the default sweep skipped reports only the
            // optional blocks that add to it.
            int shotCount = 0;
            // The default sweep runs unless the skip flag is present, so it is on by default.
            if (!HasFlag("-visualSmokeSkipDefault"))
            {
                // Resets the rig so the default-view shot is taken from the rig's reset state,
                // whatever the camera did during startup.
                cameraRig.ResetToDefault();
                // CaptureAfterSettling is yielded, so the file is written before the rig is
                // changed again on the next line.
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_default_view.png"));

                // A single zoom step of -1000 is applied before the sweep, and the files in this
                // loop are named as the max-zoom set.
                cameraRig.ApplyZoom(-1000f);
                // Takes eight shots, each followed by a drag. The yaw label in the file name is
                // step times 45: step 0 gives "smoke_maxzoom_yaw0.png" and step 7 gives
                // "smoke_maxzoom_yaw315.png".
                for (int step = 0; step < 8; step++)
                {
                    yield return CaptureAfterSettling(Path.Combine(outputDirectory, $"smoke_maxzoom_yaw{step * 45}.png"));
                    // The drag comes after the capture, so the first max-zoom shot is at the reset
                    // yaw. The drag after the eighth shot moves the camera without any capture.
                    cameraRig.ApplyDrag(180f);
                }

                // Resets again so the min-zoom sweep starts from the default yaw and zoom rather
                // than from where the max-zoom loop left the camera.
                cameraRig.ResetToDefault();
                cameraRig.ApplyZoom(1000f);
                // Four shots labelled 0, 90, 180 and 270 (step times 90), with a 360 drag after
                // each capture.
                for (int step = 0; step < 4; step++)
                {
                    yield return CaptureAfterSettling(Path.Combine(outputDirectory, $"smoke_minzoom_yaw{step * 90}.png"));
                    cameraRig.ApplyDrag(360f);
                }

                // Uses plain assignment because the tally is still zero at this point: 8 max-zoom
                // shots, 4 min-zoom shots and 1 default shot give 13. Later blocks add to this
                // value or, when the sweep is skipped, to zero.
                shotCount = 8 + 4 + 1; // max zoom pass + min zoom pass + default composite
            }

            // From here on every block is independent. Any combination of flags may be present,
            // and each enabled block runs after all the blocks above it have finished.
            if (HasFlag("-visualSmokeNearWall"))
            {
                // The near-wall routine is counted as 7 screenshots in the tally.
                yield return CaptureNearWall(outputDirectory);
                shotCount += 7;
            }

            // Unlike the other optional steps, this one is not gated by a flag. It runs whenever
            // TryGetFocusCell yields a cell, and that cell is passed on as the capture target.
            if (TryGetFocusCell(out Cell focusTarget))
            {
                yield return CaptureFocusedOnCell(focusTarget, outputDirectory);
                shotCount += 1;
            }

            if (HasFlag("-visualSmokeStarMage"))
            {
                yield return CaptureStarMageCoverage(outputDirectory);
                // The count depends on data: 9 fixed shots plus one per entry in
                // StarMageSpriteLayout.Actions. With 6 actions, for example, this adds 15.
                shotCount += 9 + StarMageSpriteLayout.Actions.Length;
            }

            if (HasFlag("-visualSmokeRemotePlayer"))
            {
                yield return CaptureRemotePlayerCoverage(outputDirectory);
                shotCount += 1;
            }

            if (HasFlag("-visualSmokeStormGust"))
            {
                yield return CaptureStormGustCoverage(outputDirectory);
                shotCount += 1;
            }

            if (HasFlag("-visualSmokeBlizzardGround"))
            {
                yield return CaptureBlizzardGround(outputDirectory);
                shotCount += 7;
            }

            // The blizzard visibility routine is counted as 14 shots, twice the blizzard ground
            // pass above it.
            if (HasFlag("-visualSmokeBlizzardVisibility"))
            {
                yield return CaptureBlizzardVisibility(outputDirectory);
                shotCount += 14;
            }

            if (HasFlag("-visualSmokeBarrierVfx"))
            {
                yield return CaptureBarrierVfx(outputDirectory);
                shotCount += 12;
            }

            if (HasFlag("-visualSmokeBarrierVfxViewers"))
            {
                yield return CaptureBarrierVfxViewers(outputDirectory);
                shotCount += 6;
            }

            if (HasFlag("-visualSmokeMudsnareVfx"))
            {
                // The same Mudsnare routine is used for both flags. Here the second argument is
                // false and the pass is counted as 14 shots.
                yield return CaptureMudsnareVfx(outputDirectory, false);
                shotCount += 14;
            }

            if (HasFlag("-visualSmokeMudsnareSandboxVfx"))
            {
                // The second argument is true for the sandbox variant, which is counted as 3 shots
                // instead of 14.
                yield return CaptureMudsnareVfx(outputDirectory, true);
                shotCount += 3;
            }

            if (HasFlag("-visualSmokeUnweaveVfx"))
            {
                yield return CaptureUnweaveVfx(outputDirectory);
                shotCount += 9;
            }

            if (HasFlag("-visualSmokeUnearthVfx"))
            {
                yield return CaptureUnearthVfx(outputDirectory);
                shotCount += 12;
            }

            if (HasFlag("-visualSmokeOverchargeVfx"))
            {
                yield return CaptureOverchargeVfx(outputDirectory);
                shotCount += 10;
            }

            if (HasFlag("-visualSmokeOverchargeViewers"))
            {
                yield return CaptureOverchargeViewers(outputDirectory);
                shotCount += 3;
            }

            if (HasFlag("-visualSmokeTruesightVfx"))
            {
                yield return CaptureTruesightVfx(outputDirectory);
                shotCount += 8;
            }

            if (HasFlag("-visualSmokeWarlockVfxCombo"))
            {
                yield return CaptureWarlockVfxCombo(outputDirectory);
                shotCount += 8;
            }

            if (HasFlag("-visualSmokeWarlockVfxComboGallery"))
            {
                yield return CaptureWarlockVfxComboGallery(outputDirectory);
                shotCount += 4;
            }

            if (HasFlag("-visualSmokeSpellboltVfx"))
            {
                // At 17 shots, the Spellbolt pass is the largest fixed count among the flagged
                // blocks.
                yield return CaptureSpellboltVfx(outputDirectory);
                shotCount += 17;
            }

            if (HasFlag("-visualSmokeFrostlockVfx"))
            {
                yield return CaptureFrostlockVfx(outputDirectory);
                shotCount += 10;
            }

            if (HasFlag("-visualSmokeBlizzardFull"))
            {
                yield return CaptureBlizzardFull(outputDirectory);
                shotCount += 11;
            }

            if (HasFlag("-visualSmokeBlizzardViewers"))
            {
                yield return CaptureBlizzardViewers(outputDirectory);
                shotCount += 4;
            }

            if (HasFlag("-visualSmokeStormGustTwoHand"))
            {
                yield return CaptureStormGustTwoHandVariantCoverage(outputDirectory);
                shotCount += 1;
            }

            if (HasFlag("-visualSmokeStormPerCell"))
            {
                yield return CaptureStormPerCellCoverage(outputDirectory);
                shotCount += 5;
            }

            if (HasFlag("-visualSmokeSpiralKnockback"))
            {
                // The number of pushes captured depends on the board, so it is reported back by the coroutine.
                int pushesCaptured = 0;
                // The lambda writes into the local pushesCaptured. That local is read on the next
                // line only after the yielded routine has finished, so the routine must invoke the
                // callback before it completes. If it reports 4 pushes, for example, the tally
                // grows by 5: one fixed shot plus 4.
                yield return CaptureSpiralKnockbackCoverage(outputDirectory, count => pushesCaptured = count);
                // If the callback is never invoked, pushesCaptured stays 0 and the block adds only
                // the fixed single shot.
                shotCount += 1 + pushesCaptured;
            }

            if (HasFlag("-visualSmokeFreeze"))
            {
                yield return CaptureFreezeCoverage(outputDirectory, "");
                shotCount += 5;
            }

            if (HasFlag("-visualSmokeFreezeRelease"))
            {
                // The offline and online freeze-release passes are separate flags, and each is
                // counted as 2 shots.
                yield return CaptureFreezeReleaseCoverage(outputDirectory);
                shotCount += 2;
            }

            if (HasFlag("-visualSmokeFreezeReleaseOnline"))
            {
                yield return CaptureFreezeReleaseOnlineCoverage(outputDirectory);
                shotCount += 2;
            }

            if (HasFlag("-visualSmokeFreezeRedrawn"))
            {
                yield return CaptureFreezeRedrawnCoverage(outputDirectory);
                shotCount += 5;
            }

            if (HasFlag("-visualSmokeFrozenMerge"))
            {
                yield return CaptureFrozenMergeCoverage(outputDirectory);
                // The frozen-merge pass is counted as 10 shots.
                shotCount += 10;
            }

            if (HasFlag("-visualSmokeFoundation"))
            {
                yield return CaptureFoundationCoverage(outputDirectory);
                shotCount += 3;
            }

            if (HasFlag("-visualSmokeFoundationOnline"))
            {
                yield return CaptureFoundationOnlineCoverage(outputDirectory);
                shotCount += 3;
            }

            if (HasFlag("-visualSmokeClassPicker"))
            {
                yield return CaptureClassPickerCoverage(outputDirectory);
                shotCount += 3;
            }

            if (HasFlag("-visualSmokeArcanist"))
            {
                yield return CaptureArcanistCoverage(outputDirectory);
                shotCount += 3;
            }

            if (HasFlag("-visualSmokeArcanistWalkingCast"))
            {
                yield return CaptureArcanistWalkingCastCoverage(outputDirectory);
                // This block and the Arcanist blocks that follow it each add exactly one shot with
                // an increment.
                shotCount++;
            }

            if (HasFlag("-visualSmokeArcanistWalkingCastOnline"))
            {
                yield return CaptureArcanistWalkingCastOnlineCoverage(outputDirectory);
                shotCount++;
            }

            if (HasFlag("-visualSmokeArcanistNullGround"))
            {
                yield return CaptureArcanistNullGroundOnlineCoverage(outputDirectory);
                shotCount++;
            }

            if (HasFlag("-visualSmokeArcanistNullGroundOffline"))
            {
                yield return CaptureArcanistNullGroundOfflineCoverage(outputDirectory);
                shotCount++;
            }

            if (HasFlag("-visualSmokeArcanistNullGroundReverseOffline"))
            {
                yield return CaptureArcanistNullGroundReverseOfflineCoverage(outputDirectory);
                shotCount++;
            }

            if (HasFlag("-visualSmokeArcanistLateGroundEffectsCaster"))
            {
                yield return CaptureLateGroundEffectsCasterOnlineCoverage(outputDirectory);
                shotCount++;
            }

            if (HasFlag("-visualSmokeArcanistLateGroundEffectsMudsnareCaster"))
            {
                yield return CaptureLateGroundEffectsMudsnareCasterOnlineCoverage(outputDirectory);
            }

            if (HasFlag("-visualSmokeArcanistLateGroundEffectsLateViewer"))
            {
                yield return CaptureLateGroundEffectsLateViewerOnlineCoverage(outputDirectory);
                shotCount++;
            }

            if (HasFlag("-visualSmokeArcanistGravityAnchorOffline"))
            {
                yield return CaptureArcanistGravityAnchorOfflineCoverage(outputDirectory);
                shotCount++;
            }

            if (HasFlag("-visualSmokeArcanistDecoherence"))
            {
                yield return CaptureArcanistDecoherenceCoverage(outputDirectory);
                shotCount += 3;
            }

            if (HasFlag("-visualSmokeArcanistSilencingWord"))
            {
                yield return CaptureArcanistSilencingWordCoverage(outputDirectory);
                shotCount += 3;
            }

            if (HasFlag("-visualSmokeArcanistFossilize"))
            {
                yield return CaptureArcanistFossilizeCoverage(outputDirectory);
                shotCount += 2;
            }

            if (HasFlag("-visualSmokeArcanistManaSwapAndManaBurn"))
            {
                yield return CaptureArcanistManaSwapAndManaBurnCoverage(outputDirectory);
                shotCount += 2;
            }

            if (HasFlag("-visualSmokeArcanistManaSwapOnline"))
            {
                yield return CaptureArcanistManaSwapOnlineCoverage(outputDirectory);
                shotCount++;
            }

            if (HasFlag("-visualSmokeAsceticSpiritsOnline"))
            {
                yield return CaptureAsceticSpiritsOnlineCoverage(outputDirectory);
                shotCount += 3;
            }

            if (HasFlag("-visualSmokeAsceticShatterOnline"))
            {
                yield return CaptureAsceticShatterOnlineCoverage(outputDirectory);
                shotCount += 3;
            }

            if (HasFlag("-visualSmokeAsceticAwakeningOnline"))
            {
                yield return CaptureAsceticAwakeningOnlineCoverage(outputDirectory);
                shotCount += 3;
            }

            if (HasFlag("-visualSmokeAsceticNirvanaOnline"))
            {
                yield return CaptureAsceticNirvanaOnlineCoverage(outputDirectory);
                shotCount += 3;
            }

            if (HasFlag("-visualSmokeAsceticNirvanaProtectionOnline"))
            {
                yield return CaptureAsceticNirvanaProtectionOnlineCoverage(outputDirectory);
                shotCount += 3;
            }

            if (HasFlag("-visualSmokeAsceticHaloOnline"))
            {
                yield return CaptureAsceticHaloOnlineCoverage(outputDirectory);
                shotCount += 3;
            }

            if (HasFlag("-visualSmokeAsceticFlashOnline"))
            {
                yield return CaptureAsceticFlashOnlineCoverage(outputDirectory);
                shotCount += 3;
            }

            if (HasFlag("-visualSmokeAscetic"))
            {
                // This block is gated by its own flag string and is counted as 5 shots, separately
                // from the Ascetic online passes above.
                yield return CaptureAsceticCoverage(outputDirectory);
                shotCount += 5;
            }

            if (HasFlag("-visualSmokeCantor"))
            {
                yield return CaptureCantorCoverage(outputDirectory);
                shotCount += 7;
            }

            if (HasFlag("-visualSmokeTemplar"))
            {
                yield return CaptureTemplarCoverage(outputDirectory);
                shotCount += 7;
            }

            if (HasFlag("-visualSmokeCursor"))
            {
                yield return CaptureGameCursor(outputDirectory);
                shotCount += 6;
            }

            if (HasFlag("-visualSmokeClickTarget"))
            {
                yield return CaptureClickTargetPick(outputDirectory);
                shotCount += 2;
            }

            if (HasFlag("-visualSmokeTemplarCover"))
            {
                yield return CaptureTemplarCoverLinks(outputDirectory);
                shotCount += 3;
            }

            if (HasFlag("-visualSmokeTemplarBlock"))
            {
                yield return CaptureTemplarBlocks(outputDirectory);
                shotCount += 2;
            }

            if (HasFlag("-visualSmokeTemplarMirror"))
            {
                yield return CaptureTemplarMirror(outputDirectory);
                shotCount += 2;
            }

            if (HasFlag("-visualSmokeTemplarShieldWall"))
            {
                yield return CaptureTemplarShieldWall(outputDirectory);
                shotCount += 2;
            }

            if (HasFlag("-visualSmokeTemplarSharpenFlurry"))
            {
                yield return CaptureTemplarSharpenFlurryCoverage(outputDirectory);
                shotCount += 6;
            }

            if (HasFlag("-visualSmokeTemplarSweepingBlow"))
            {
                yield return CaptureTemplarSweepingBlowCoverage(outputDirectory);
                shotCount += 4;
            }

            if (HasFlag("-visualSmokeTemplarBerserk"))
            {
                yield return CaptureTemplarBerserkCoverage(outputDirectory);
                shotCount += 5;
            }

            if (HasFlag("-visualSmokeTemplarTrashTalk"))
            {
                yield return CaptureTemplarTrashTalkCoverage(outputDirectory);
                shotCount += 4;
            }

            if (HasFlag("-visualSmokeTemplarCrossLaneOnline"))
            {
                yield return CaptureTemplarCrossLaneOnlineCoverage(outputDirectory);
                shotCount += 3;
            }

            if (HasFlag("-visualSmokeCantorOnline"))
            {
                yield return CaptureCantorOnlineCoverage(outputDirectory);
                shotCount += 2;
            }

            if (HasFlag("-visualSmokeCantorWeightOfSin"))
            {
                yield return CaptureCantorWeightOfSinCoverage(outputDirectory);
                shotCount += 3;
            }

            if (HasFlag("-visualSmokeCantorSpeedOnline"))
            {
                yield return CaptureCantorSpeedOnlineCoverage(outputDirectory);
                shotCount += 4;
            }

            if (HasFlag("-visualSmokeCantorRequiemOnline"))
            {
                yield return CaptureCantorRequiemOnlineCoverage(outputDirectory);
            }

            if (HasFlag("-visualSmokeCantorWindwallOnline"))
            {
                yield return CaptureCantorWindwallOnlineCoverage(outputDirectory);
                shotCount += 2;
            }

            if (HasFlag("-visualSmokeCantorSongOnline"))
            {
                yield return CaptureCantorSongOnlineCoverage(outputDirectory);
                shotCount += 5;
            }

            if (HasFlag("-visualSmokeCantorHeal"))
            {
                yield return CaptureCantorHealCoverage(outputDirectory);
                // The offline heal pass is counted as 2 shots; the online heal pass after it is
                // counted as 1.
                shotCount += 2;
            }

            if (HasFlag("-visualSmokeCantorHealOnline"))
            {
                yield return CaptureCantorHealOnlineCoverage(outputDirectory);
                shotCount++;
            }

            if (HasFlag("-visualSmokeCantorDeliveranceOnline"))
            {
                yield return CaptureCantorDeliveranceOnlineCoverage(outputDirectory);
                shotCount += 2;
            }

            if (HasFlag("-visualSmokeCantorHaloOnline"))
            {
                yield return CaptureCantorHaloOnlineCoverage(outputDirectory);
                shotCount += 2;
            }

            if (HasFlag("-visualSmokeCantorBlessedArmsOnline"))
            {
                yield return CaptureCantorBlessedArmsOnlineCoverage(outputDirectory);
                shotCount += 2;
            }

            if (HasFlag("-visualSmokeCantorSanctifiedShieldOnline"))
            {
                yield return CaptureCantorSanctifiedShieldOnlineCoverage(outputDirectory);
                shotCount += 3;
            }

            if (HasFlag("-visualSmokeCantorDoublePenanceOnline"))
            {
                yield return CaptureCantorDoublePenanceOnlineCoverage(outputDirectory);
                shotCount += 3;
            }

            if (HasFlag("-visualSmokeCantorQuickeningRiteOnline"))
            {
                yield return CaptureCantorQuickeningRiteOnlineCoverage(outputDirectory);
                shotCount += 3;
            }

            if (HasFlag("-visualSmokeHeldItem"))
            {
                yield return CaptureHeldItemCoverage(outputDirectory);
                shotCount += 5;
            }

            if (HasFlag("-visualSmokeNormalAttack"))
            {
                yield return CaptureNormalAttackCoverage(outputDirectory);
                shotCount += 3;
            }

            if (HasFlag("-visualSmokeFrostlock"))
            {
                yield return CaptureFrostlockCoverage(outputDirectory);
                shotCount++;
            }

            if (HasFlag("-visualSmokeStarfall"))
            {
                yield return CaptureStarfallCoverage(outputDirectory);
                shotCount += 2;
            }

            if (HasFlag("-visualSmokeStarfallImpact"))
            {
                yield return CaptureStarfallImpact(outputDirectory);
                // The Starfall blocks run in the order impact, fall, rain gallery, full rain and
                // viewers. Full rain has the largest count at 12.
                shotCount += 4;
            }

            if (HasFlag("-visualSmokeStarfallFall"))
            {
                yield return CaptureStarfallFall(outputDirectory);
                shotCount += 4;
            }

            if (HasFlag("-visualSmokeStarfallRain"))
            {
                yield return CaptureStarfallRainGallery(outputDirectory);
                shotCount++;
            }

            if (HasFlag("-visualSmokeStarfallFullRain"))
            {
                yield return CaptureStarfallFullRain(outputDirectory);
                shotCount += 12;
            }

            if (HasFlag("-visualSmokeStarfallViewers"))
            {
                yield return CaptureStarfallViewers(outputDirectory);
                shotCount += 4;
            }

            if (HasFlag("-visualSmokeMudsnare"))
            {
                yield return CaptureMudsnareCoverage(outputDirectory);
                shotCount += 3;
            }

            if (HasFlag("-visualSmokeBarrier"))
            {
                yield return CaptureBarrierCoverage(outputDirectory);
                shotCount += 3;
            }

            if (HasFlag("-visualSmokeUnweave"))
            {
                yield return CaptureUnweaveCoverage(outputDirectory);
                shotCount += 2;
            }

            if (HasFlag("-visualSmokeUnearth"))
            {
                yield return CaptureUnearthCoverage(outputDirectory);
                shotCount++;
            }

            if (HasFlag("-visualSmokeStarMageWalk"))
            {
                yield return CaptureStarMageWalkCoverage(outputDirectory);
                shotCount += 4;
            }

            if (HasFlag("-visualSmokeWarlockRigGame"))
            {
                yield return CaptureWarlockRigGameCoverage(outputDirectory);
                // The Warlock rig game pass is counted as 18 shots, the largest fixed count in the
                // Warlock group.
                shotCount += 18;
            }

            if (HasFlag("-visualSmokeWarlockRigReady"))
            {
                yield return CaptureWarlockRigReadyCoverage(outputDirectory);
                shotCount += 2;
            }

            if (HasFlag("-visualSmokeWarlockRigAttack"))
            {
                yield return CaptureWarlockRigAttackCoverage(outputDirectory);
                shotCount += 10;
            }

            if (HasFlag("-visualSmokeMergeVerify"))
            {
                yield return CaptureMergeVerifyCoverage(outputDirectory);
                shotCount += 2;
            }

            if (HasFlag("-visualSmokeWarlockRigOnline"))
            {
                yield return CaptureWarlockRigOnlineCoverage(outputDirectory);
                shotCount += 5;
            }

            if (HasFlag("-visualSmokeRO"))
            {
                yield return CaptureRoCoverage(outputDirectory);
                shotCount += 7;
            }

            if (HasFlag("-visualSmokeWardensCross"))
            {
                yield return CaptureWardensCrossCoverage(outputDirectory);
                shotCount += 5;
            }

            if (HasFlag("-visualSmokeWardensCrossSpawnBays"))
            {
                yield return CaptureWardensCrossSpawnBaysCoverage(outputDirectory);
                shotCount += 2;
            }

            if (HasFlag("-visualSmokeGroundEffectStraddle"))
            {
                int straddleShots = 0;
                // There is no fixed base here. The whole contribution comes from the count
                // reported through the callback, so it stays 0 if the callback is never invoked.
                yield return CaptureGroundEffectStraddle(outputDirectory, count => straddleShots = count);
                shotCount += straddleShots;
            }

            if (HasFlag("-visualSmokeCompareWeb"))
            {
                yield return CaptureWebComparisonView(outputDirectory);
                shotCount += 1;
            }

            if (HasFlag("-visualSmokeCrownfall"))
            {
                int crownfallShots = 0;
                // This block follows the same callback pattern as the straddle block:
                // crownfallShots holds whatever the routine last reported, and it is added once
                // the routine has finished.
                yield return CaptureCrownfallCoverage(outputDirectory, count => crownfallShots = count);
                shotCount += crownfallShots;
            }

            if (HasFlag("-visualSmokeRuinedTown"))
            {
                int ruinedShots = 0;
                // The ruined-town count is also reported back through the callback and added after
                // the yield completes.
                yield return CaptureRuinedTownCoverage(outputDirectory, count => ruinedShots = count);
                shotCount += ruinedShots;
            }

            if (HasFlag("-visualSmokeVfxGallery"))
            {
                yield return CaptureVfxGalleryCoverage(outputDirectory);
                shotCount += 2;
            }

            if (HasFlag("-visualSmokeAllCastCircles"))
            {
                yield return CaptureAllCastCircles(outputDirectory);
            }

            if (HasFlag("-visualSmokeGroundCastCircleViewers"))
            {
                yield return CaptureGroundCastCircleViewers(outputDirectory);
                shotCount += 6;
            }

            if (HasFlag("-visualSmokeGalleryFocus"))
            {
                yield return CaptureGalleryFocusCoverage(outputDirectory);
                shotCount += 3;
            }

            if (HasFlag("-visualSmokeStatusVisuals"))
            {
                yield return CaptureStatusVisualsCoverage(outputDirectory);
                // The contribution is read from the StatusVisualsShotCount member rather than
                // written here, so the tally follows whatever that member holds when this line
                // runs.
                shotCount += StatusVisualsShotCount;
            }

            if (HasFlag("-visualSmokeCastVisuals"))
            {
                yield return CaptureCastVisualsCoverage(outputDirectory);
                shotCount += 10;
            }

            if (HasFlag("-visualSmokeGroundEffects"))
            {
                yield return CaptureGroundEffectsCoverage(outputDirectory);
                // GroundEffectsShotCount, HitsShotCount and WaterFireVfxShotCount are used the
                // same way: each adds the value of that member at the moment the block finishes.
                shotCount += GroundEffectsShotCount;
            }

            if (HasFlag("-visualSmokeBuffs"))
            {
                yield return CaptureBuffsCoverage(outputDirectory);
                // The buffs pass is counted as a fixed 18 shots.
                shotCount += 18;
            }

            if (HasFlag("-visualSmokeHits"))
            {
                yield return CaptureHitsCoverage(outputDirectory);
                shotCount += HitsShotCount;
            }

            if (HasFlag("-visualSmokeCinderLoomInput"))
            {
                yield return CaptureCinderLoomInput(outputDirectory);
                shotCount += 3;
            }

            if (HasFlag("-visualSmokeCinderLoom"))
            {
                yield return CaptureCinderLoom(outputDirectory);
                // The Cinder loom flags form three separate passes: input (3), the loom itself (7)
                // and clutter (6). They run in that order when several are present.
                shotCount += 7;
            }

            if (HasFlag("-visualSmokeCinderLoomClutter"))
            {
                yield return CaptureCinderLoomClutter(outputDirectory);
                shotCount += 6;
            }

            if (HasFlag("-visualSmokeCinderVfx"))
            {
                yield return CaptureCinderVfx(outputDirectory);
                shotCount += 10;
            }

            if (HasFlag("-visualSmokeWaterFireVfx"))
            {
                yield return CaptureWaterFireVfx(outputDirectory);
                shotCount += WaterFireVfxShotCount;
            }

            if (HasFlag("-visualSmokeStillwater"))
            {
                yield return CaptureStillwater(outputDirectory);
                // The Stillwater pass is counted as 12 shots and the hotkeys pass after it as 6.
                shotCount += 12;
            }

            if (HasFlag("-visualSmokeHotkeys"))
            {
                yield return CaptureHotkeysCoverage(outputDirectory);
                shotCount += 6;
            }

            // Second phase: the helpers below fill this list with capture routines selected by a
            // further set of flags. The routines are yielded only after every flag block above has
            // finished.
            var captures = new List<System.Collections.IEnumerator>();
            // The order of these calls sets the run order of the second phase: Arcanist, Templar,
            // Cantor, Ascetic, cross-class, frozen-block and keypose routines. Within each helper,
            // order follows its own flag checks.
            AddCapturesArcanist(outputDirectory, captures);
            AddCapturesTemplar(outputDirectory, captures);
            AddCapturesCantor(outputDirectory, captures);
            AddCapturesAscetic(outputDirectory, captures);
            AddCapturesCrossClass(outputDirectory, captures);
            AddCapturesFrozenBlock(outputDirectory, captures);
            AddCapturesKeyposeInGame(outputDirectory, captures);
            // Each collected routine is yielded in turn, so Unity finishes one before starting the
            // next. An empty list skips straight to cleanup.
            foreach (var step in captures)
            {
                yield return step;
            }

            // Restores characterLook only when it exists, matching the guarded disable made before
            // the first capture.
            if (characterLook != null)
            {
                characterLook.enabled = true;
            }

            // The message reports the tally accumulated above and the directory the routines were
            // given.
            Debug.Log($"VisualSmokeController: wrote {shotCount} screenshot(s) to '{outputDirectory}' — quitting.");

            // Exit cleanly so Unity flushes its log and the host process can finish.
            Application.Quit();
        }

        /// <summary>
        /// Appends one routine per flag that is present, in the order checked here. Each flag is
        /// tested independently, so any subset can be selected, and with none present the list is
        /// left unchanged. The routines are only collected here; they are run later when
        /// RunSmokeTest yields them in its second phase.
        /// </summary>
        private void AddCapturesArcanist(
            string outputDirectory,
            List<System.Collections.IEnumerator> routines)
        {
            // The Decoherence, Silencing Word, Mana Swap and Mana Burn VFX routines come first, so
            // they run ahead of any Fossilize or Gravity Anchor routine from the same run.
            if (HasFlag("-visualSmokeDecoherenceVfx"))
            {
                routines.Add(CaptureDecoherenceVfx(outputDirectory));
            }
            if (HasFlag("-visualSmokeSilencingWordVfx"))
            {
                routines.Add(CaptureSilencingWordVfx(outputDirectory));
            }
            if (HasFlag("-visualSmokeManaSwapVfx"))
            {
                routines.Add(CaptureArcanistManaSwapVfx(outputDirectory));
            }
            if (HasFlag("-visualSmokeManaBurnVfx"))
            {
                routines.Add(CaptureArcanistManaBurnVfx(outputDirectory));
            }
            if (HasFlag("-visualSmokeFossilizeVfx"))
            {
                routines.Add(CaptureArcanistFossilizeVfx(outputDirectory));
            }
            // The player Fossilize variant has its own flag and is added after the base Fossilize
            // VFX routine when both flags are present.
            if (HasFlag("-visualSmokeFossilizeVfxPlayer"))
            {
                routines.Add(CaptureArcanistFossilizePlayerVfx(outputDirectory));
            }
            if (HasFlag("-visualSmokeGravityAnchorVfx"))
            {
                routines.Add(CaptureArcanistGravityAnchorVfx(outputDirectory));
            }
            if (HasFlag("-visualSmokeNullGroundVfx"))
            {
                routines.Add(CaptureArcanistNullGroundVfx(outputDirectory));
            }
            // The Null Ground gap routine is gated separately from the Null Ground VFX routine
            // above it, and it runs after that routine when both are selected.
            if (HasFlag("-visualSmokeNullGroundGap"))
            {
                routines.Add(CaptureArcanistNullGroundGap(outputDirectory));
            }
            if (HasFlag("-visualSmokeWalkingCastVfx"))
            {
                routines.Add(CaptureArcanistWalkingCastVfx(outputDirectory));
            }
            // The combo and viewers routines are checked last, so they run after every
            // single-effect Arcanist routine selected in the same run.
            if (HasFlag("-visualSmokeArcanistVfxCombo"))
            {
                routines.Add(CaptureArcanistVfxCombo(outputDirectory));
            }
            if (HasFlag("-visualSmokeArcanistVfxViewers"))
            {
                routines.Add(CaptureArcanistVfxViewers(outputDirectory));
            }
        }

        /// <summary>
        /// Works the same way as the Arcanist helper: each present flag appends one Templar routine
        /// to the shared list. Because RunSmokeTest calls this helper second, these routines run
        /// after all selected Arcanist routines.
        /// </summary>
        private void AddCapturesTemplar(
            string outputDirectory,
            List<System.Collections.IEnumerator> routines)
        {
            // Activation VFX and the viewers pass are added first, ahead of the aura, cover and
            // reaction routines.
            if (HasFlag("-visualSmokeTemplarActivationVfx"))
            {
                routines.Add(CaptureTemplarActivationVfx(outputDirectory));
            }
            if (HasFlag("-visualSmokeTemplarVfxViewers"))
            {
                routines.Add(CaptureTemplarVfxViewers(outputDirectory));
            }
            if (HasFlag("-visualSmokeTemplarAuraVfx"))
            {
                routines.Add(CaptureTemplarAuraVfx(outputDirectory));
            }
            if (HasFlag("-visualSmokeTemplarCoverVfx"))
            {
                routines.Add(CaptureTemplarCoverVfx(outputDirectory));
            }
            if (HasFlag("-visualSmokeTemplarReactionVfx"))
            {
                routines.Add(CaptureTemplarReactionVfx(outputDirectory));
            }
            // The Berserk, Sweeping Blow and Trash Talk VFX routines are added in that order,
            // matching the order of their flag checks.
            if (HasFlag("-visualSmokeTemplarBerserkVfx"))
            {
                routines.Add(CaptureTemplarBerserkVfx(outputDirectory));
            }
            if (HasFlag("-visualSmokeTemplarSweepingBlowVfx"))
            {
                routines.Add(CaptureTemplarSweepingBlowVfx(outputDirectory));
            }
            if (HasFlag("-visualSmokeTemplarTrashTalkVfx"))
            {
                routines.Add(CaptureTemplarTrashTalkVfx(outputDirectory));
            }
            // The lane A combo is checked before the Templar combo, so it runs first when both
            // flags are present.
            if (HasFlag("-visualSmokeLaneAVfxCombo"))
            {
                routines.Add(CaptureLaneAVfxCombo(outputDirectory));
            }
            if (HasFlag("-visualSmokeTemplarVfxCombo"))
            {
                routines.Add(CaptureTemplarVfxCombo(outputDirectory));
            }
        }
    }
}
