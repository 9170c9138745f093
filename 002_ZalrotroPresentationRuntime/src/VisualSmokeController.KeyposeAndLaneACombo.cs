/*
 * Two capture coroutines drive the offline simulation through scripted scenes, saving screenshots
 * and logging probe lines. The keypose routine loops over two classes on the player entity. For
 * each class it returns to spawn, swaps class and waits for the simulation and the rig to agree,
 * places the caster beside a dummy, then shoots a cast bar, runs a click-pick comparison and
 * shoots stun, plus provoked and shout shots for Templar. The combo routine runs one lettered
 * scenario: it subscribes a shared TemplarComboScope to the runner's drained events so the scope
 * can stamp when each effect lands, and it times captures from those stamps. It unsubscribes
 * before writing the tracked unit boxes and restoring the capture covers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using Zalrotro.Presentation.Runtime.Vfx;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        /// <summary>
        /// Runs Warlock then Templar in that order, naming every shot ov_&lt;class&gt;_... inside
        /// outputDirectory. If the rig, runner, simulation or arena is missing, or there are no
        /// dummy spawn cells, it logs a warning and ends before sending any command.
        /// </summary>
        IEnumerator CaptureKeyposeOverlays(string outputDirectory)
        {
            if (warlockRig == null || simulationRunner == null || simulationRunner.Sim == null
                || simulationRunner.Arena == null || simulationRunner.Arena.DummySpawnCells.Count == 0)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeKeyposeOverlays requested but the real game scene isn't wired - skipping.");
                yield break;
            }

            var casterId = World.PlayerEntityId;
            // The spawn cell is read once and reused, so each class starts from the same position.
            var spawn = simulationRunner.Arena.PlayerSpawnCell;

            // Infinite SP is set here and again after each class swap, so later casts don't depend
            // on the swap keeping the setting.
            simulationRunner.SubmitCommand(new SetInfiniteSpCommand(casterId, true));
            // May be null; the click-pick probe below is skipped in that case.
            var clickInput = FindAnyObjectByType<ClickInputController>();

            var classes = new[] { "Warlock", "Templar" };
            for (int ci = 0; ci < classes.Length; ci++)
            {
                var klass = classes[ci];
                var overlayShotPrefix = "ov_" + klass;
                simulationRunner.SubmitCommand(new MoveCommand(casterId, spawn));
                // Waits for the caster to finish returning to spawn, giving up after 8 s, so the
                // class swap happens in a known place.
                yield return WaitUntilMoving(false, timeoutSeconds: 8f, $"{overlayShotPrefix} return to spawn");

                // swap the class, then give both the sim and the rig up to 4 s to show it
                simulationRunner.SubmitCommand(new SetClassCommand(casterId, klass));
                var swapWaited = 0f;
                // Exits once both the runner and the rig report the new class, or after 4 s of
                // unscaled time, so a slowed time scale doesn't stretch the limit; at 60 fps that
                // is roughly 240 frames.
                while (swapWaited < 4f && (simulationRunner.OfflineClassId != klass || warlockRig.ActiveClassId != klass))
                {
                    yield return null;
                    swapWaited += Time.unscaledDeltaTime;
                }
                simulationRunner.SubmitCommand(new SetInfiniteSpCommand(casterId, true));
                yield return new WaitForSecondsRealtime(0.4f);
                if (klass == "Templar")
                {
                    // The two-handed sword is requested several times in each Templar pass: here,
                    // before the cast and before the stun shot.
                    simulationRunner.SubmitCommand(new SwitchHeldItemCommand(casterId, "twoHandSword"));
                    yield return new WaitForSecondsRealtime(0.6f);
                }

                // Filled by the placement callback; if the callback never runs, dummyId stays at
                // its default value.
                var dummyId = default(EntityId);
                yield return PlaceCasterWestOfDummy("-visualSmokeKeyposeOverlays", 4,
                    (placedDummyId, dummyCell, dummyTransform) => dummyId = placedDummyId);
                simulationRunner.SubmitCommand(new SetInfiniteSpCommand(dummyId, true));
                // Resets the camera and lets it settle for 0.6 s, so the logged height scale and
                // the shots use the default framing.
                cameraRig.ResetToDefault();
                yield return new WaitForSecondsRealtime(0.6f);
                Debug.Log($"VisualSmokeController: OVSCALE {klass} class={warlockRig.ActiveClassId} heightScale={warlockRig.VisualHeightScale:F3}");
                if (klass == "Templar")
                {
                    simulationRunner.SubmitCommand(new SwitchHeldItemCommand(casterId, "twoHandSword"));
                    yield return new WaitForSecondsRealtime(0.6f);
                    // Templar casts sweepingBlow on the dummy, and the screen is captured directly
                    // 0.08 s later, early in the cast, followed by 1.5 s for it to finish.
                    simulationRunner.SubmitCommand(new CastSkillCommand(casterId, "sweepingBlow", dummyId));
                    yield return new WaitForSecondsRealtime(0.08f);
                    ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, $"{overlayShotPrefix}_castbar.png"));
                    yield return new WaitForSecondsRealtime(1.5f);
                }
                else
                {
                    // Warlock's skill comes from the runner's skill table, so the cast uses that
                    // entry's id and the log shows its base cast time.
                    var frostlock = simulationRunner.Skills.TryGetValue("frostlock", out var fl) ? fl : null;
                    simulationRunner.SubmitCommand(new CastSkillCommand(casterId, frostlock.Id, dummyId));
                    Debug.Log($"VisualSmokeController: OVCAST {klass} {frostlock.Id} {frostlock.BaseCastTimeMs} ms");
                    yield return new WaitForSecondsRealtime(0.5f);
                    // Shot 0.5 s into the cast, then 3 s more before the next step.
                    yield return KeyposeOverlayShot(outputDirectory, $"{overlayShotPrefix}_castbar");
                    yield return new WaitForSecondsRealtime(3f); // let the cast bar clear first
                }

                // click-pick probe: a click just below the visible top of the scaled rig should still hit the caster
                if (clickInput != null && warlockRig.TryGetVisibleRig(out var rigRoot, out var renderers) && renderers != null)
                {
                    // The loop finds the highest on-screen point of the visible rig. For each
                    // enabled renderer with a sprite, it projects the top-centre of the sprite's
                    // local bounds to screen space and keeps the one with the largest screen y.
                    var pickCamera = clickInput.targetCamera;
                    var visualTopWorldY = float.MinValue;
                    var topScreen = Vector3.zero;
                    foreach (var spriteRenderer in renderers)
                    {
                        if (spriteRenderer == null || !spriteRenderer.enabled || spriteRenderer.sprite == null)
                            continue;
                        var spriteBounds = spriteRenderer.sprite.bounds;
                        var screen = pickCamera.WorldToScreenPoint(spriteRenderer.transform.TransformPoint(
                            new Vector3(spriteBounds.center.x, spriteBounds.max.y, 0f)));
                        // The float.MinValue check makes the first usable renderer win even if its
                        // screen y is not above the zero start value. If no renderer qualifies,
                        // topScreen stays at zero and the logged world top stays at
                        // float.MinValue.
                        if (screen.y > topScreen.y || visualTopWorldY == float.MinValue)
                        {
                            topScreen = screen;
                            // The world top comes from the renderer's world bounds and is only
                            // logged, while the click point comes from the projected sprite top.
                            visualTopWorldY = spriteRenderer.bounds.max.y;
                        }
                    }
                    // The return value is ignored; if the lookup fails, casterSnapshot keeps its
                    // default and FootWorld works from that.
                    simulationRunner.TryGetEntitySnapshot(casterId, out var casterSnapshot);
                    var foot = clickInput.FootWorld(casterSnapshot);
                    // Clicks 6 px below the visible top; for example, a top at (640, 500) gives a
                    // click at (640, 494).
                    var clickPx = new Vector2(topScreen.x, topScreen.y - 6f);
                    var pickInput = clickInput.BuildPickInput(clickPx);
                    // Two candidate sets are compared at the same pixel: the ones from
                    // BuildPickInput and the ones rebuilt from every entity with FootWorld. Each
                    // hit is logged as true only when the pick returns the caster's id.
                    var fixedCandidates = UnitPicker.BuildCandidates(pickCamera, simulationRunner.AllEntities, clickInput.FootWorld, null);
                    var scaledHit = UnitPicker.Pick(pickInput.Candidates, clickPx, null, null);
                    var fixedHit = UnitPicker.Pick(fixedCandidates, clickPx, null, null);
                    Debug.Log($"VisualSmokeController: OVPICK {klass} visualTopWorldY={visualTopWorldY:F2} footY={foot.y:F2} clickPx=({clickPx.x:F0},{clickPx.y:F0}) scaledHit={scaledHit.HasValue && scaledHit.Value.Equals(casterId)} fixedHit={fixedHit.HasValue && fixedHit.Value.Equals(casterId)} heightScale={warlockRig.VisualHeightScale:F3}");
                }

                if (klass == "Templar")
                {
                    simulationRunner.SubmitCommand(new SwitchHeldItemCommand(casterId, "twoHandSword"));
                    yield return new WaitForSecondsRealtime(0.6f);
                }
                // Stun for 6, shot after 0.5 s, then cleared with 0 so the next steps start from a
                // clean state.
                simulationRunner.SubmitCommand(new SetStatusCommand(casterId, "stun", 6));
                yield return new WaitForSecondsRealtime(0.5f);
                yield return KeyposeOverlayShot(outputDirectory, $"ov_{klass}_stun");
                simulationRunner.SubmitCommand(new SetStatusCommand(casterId, "stun", 0));

                if (klass == "Templar")
                {
                    // Templar only: provoked on the caster is shot and cleared, with 0.6 s on each
                    // side so the overlay can appear and then fade before the shout.
                    simulationRunner.SubmitCommand(new SetStatusCommand(casterId, "provoked", 8));
                    yield return new WaitForSecondsRealtime(0.6f);
                    yield return KeyposeOverlayShot(outputDirectory, $"ov_{klass}_provoked");
                    simulationRunner.SubmitCommand(new SetStatusCommand(casterId, "provoked", 0));
                    yield return new WaitForSecondsRealtime(0.6f);

                    // the Trash Talk shout speech bubble
                    simulationRunner.SubmitCommand(new CastSkillCommand(casterId, "trashTalk", dummyId));
                    yield return new WaitForSecondsRealtime(0.55f);
                    // Two shots 1 s apart catch the speech bubble at two points in its life.
                    yield return KeyposeOverlayShot(outputDirectory, $"ov_{klass}_shout_a");
                    yield return new WaitForSecondsRealtime(1f);
                    yield return KeyposeOverlayShot(outputDirectory, $"ov_{klass}_shout_b");

                    // Clears any provoked status on the dummy before the next class or the end of
                    // the routine.
                    simulationRunner.SubmitCommand(new SetStatusCommand(dummyId, "provoked", 0));
                }
                yield return new WaitForSecondsRealtime(0.5f);
            }
        }

        /// <summary>A VFX combo pack, one combo per run:
        ///   a. Trash Talk interrupting the enemy's Null Ground cast, then Silencing Word interrupting ally 2's Ice Field cast.
        ///   b. Shield Wall + Mirror Shield together, then the Decoherence glyphs on the Templar.
        ///   c. Cover on ally 2, then Null Ground at ally 2's cell.
        ///   d. Berserk, then a Gravity Anchor web and the Templar caught in it.
        /// Runs only when asked (<c>-visualSmokeLaneAVfxCombo</c>).</summary>
        IEnumerator CaptureLaneAVfxCombo(string outputDirectory)
        {
            // The combo letter must be one of a to d; a null value is reported as "none" in the
            // warning.
            var combo = TemplarComboArg();
            if (combo != "a" && combo != "b" && combo != "c" && combo != "d")
            {
                Debug.LogWarning($"VisualSmokeController: -visualSmokeLaneAVfxCombo needs --combo=a|b|c|d (got {combo ?? "none"}) - skipping.");
                yield break;
            }
            if (simulationRunner == null || simulationRunner.Sim == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeLaneAVfxCombo requested but there is no offline simulation - skipping.");
                yield break;
            }

            // Switches to the redrawn VFX art only when a tuning panel exists.
            if (tuningPanel != null)
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            // Covers are hidden only after both early exits, so a skipped run never needs the
            // restore at the end.
            HideCaptureCovers();
            cameraRig.ResetToDefault();
            var templar = simulationRunner.LocalEntityId;
            // Ally 2 and the enemy are fixed entity ids 2 and 5, while the Templar is the runner's
            // local entity.
            var ally2 = new EntityId(2);
            var enemy = new EntityId(5);
            foreach (var id in new[] { templar, ally2, enemy })
                simulationRunner.SubmitCommand(new SetInfiniteSpCommand(id, true));
            yield return new WaitForSecondsRealtime(0.8f);

            var templarSnapshot = default(EntitySnapshot);
            // Falls back to default(Cell) if the Templar isn't in the state, and the walk target
            // is built from that.
            var templarStart = simulationRunner.State.TryGetEntity(templar, out templarSnapshot)
                ? templarSnapshot.CurrentCell : default(Cell);
            // Walks the Templar three cells along +Y before any capture.
            yield return WalkTemplarAuraTo(new Cell(templarStart.X, templarStart.Y + 3),
                "-visualSmokeLaneAVfxCombo", templar);
            var boxes = new TemplarComboBoxes();
            var scope = new TemplarComboScope { owner = this, outputDirectory = outputDirectory, combo = combo, templar = templar, ally2 = ally2, enemy = enemy, boxes = boxes };
            // The tracking order matters. The first tracked unit is written to unit-bbox.json and
            // the rest go through WriteTemplarCoverBoxes with their prefix, so in combo a the
            // enemy gets unit-bbox.json.
            if (combo == "a") { boxes.Track("enemy", enemy); boxes.Track("ally2", ally2); }
            else if (combo == "c") { boxes.Track("ally2", ally2); boxes.Track("templar", templar); }
            else boxes.Track("templar", templar);
            // -1 means "not seen yet"; every WaitFor predicate and fallback below tests for a
            // value of zero or more.
            scope.interruptEnemyAt = scope.interruptAllyAt = scope.decoherenceAt = scope.rootedAt = scope.shieldWallAt = scope.mirrorAt = scope.berserkAt = scope.coverAt = scope.nullGroundAt = scope.anchorAt = -1f;
            // From here on, the scope receives every drained event batch and stamps the matching
            // time fields.
            simulationRunner.EventsDrained += scope.OnEventsCommitted;

            // A baseline shot labelled clear-p-<combo>, taken from the current time with a 0.1
            // offset.
            yield return scope.CaptureAt($"clear-p-{combo}", Time.time, 0.1f);

            if (combo == "a")
            {
                var enemyCell = scope.CellOf(enemy);
                // The enemy casts Null Ground one cell west of itself, so the casting shot can be
                // taken before Trash Talk lands.
                simulationRunner.SubmitCommand(new CastSkillAtCellCommand(enemy, "nullGround", new Cell(enemyCell.X - 1, enemyCell.Y)));
                var nullCastAt = Time.time;
                yield return scope.CaptureAt("casting-enemy", nullCastAt, 1f);
                simulationRunner.SubmitCommand(new CastSkillCommand(templar, "trashTalk", enemy));
                yield return WaitFor(() => scope.interruptEnemyAt >= 0f, 3f);
                // If no interrupt is stamped within 3 s, the two Trash Talk shots are skipped and
                // only a warning remains.
                if (scope.interruptEnemyAt < 0f)
                    Debug.LogWarning("VisualSmokeController: -visualSmokeLaneAVfxCombo combo a: Trash Talk never interrupted the enemy's cast.");
                else
                {
                    yield return scope.CaptureAt("trash-talk-0.12", scope.interruptEnemyAt, 0.12f);
                    yield return scope.CaptureAt("trash-talk-0.4", scope.interruptEnemyAt, 0.4f);
                }

                var enemy0 = scope.CellOf(enemy);
                // The enemy steps one cell west, then 3 s pass so the first half's effects clear
                // before ally 2 starts casting.
                simulationRunner.SubmitCommand(new MoveCommand(enemy, new Cell(enemy0.X - 1, enemy0.Y)));
                yield return new WaitForSecondsRealtime(3f);

                var ally2Cell = scope.CellOf(ally2);
                // Ice Field is aimed four cells north of ally 2.
                simulationRunner.SubmitCommand(new CastSkillAtCellCommand(ally2, "iceField", new Cell(ally2Cell.X, ally2Cell.Y + 4)));
                var silenceCastAt = Time.time;
                yield return scope.CaptureAt("casting-ally", silenceCastAt, 1f);
                simulationRunner.SubmitCommand(new CastSkillCommand(enemy, "silencingWord", ally2));
                yield return WaitFor(() => scope.interruptAllyAt >= 0f, 4f);
                if (scope.interruptAllyAt < 0f)
                    Debug.LogWarning("VisualSmokeController: -visualSmokeLaneAVfxCombo combo a: Silencing Word never interrupted ally 2's cast.");
                else
                {
                    yield return scope.CaptureAt("silencing-word-0.12", scope.interruptAllyAt, 0.12f);
                    yield return scope.CaptureAt("silencing-word-0.4", scope.interruptAllyAt, 0.4f);
                }
            }
            else if (combo == "b")
            {
                // Sharpen for 60 is applied before Shield Wall, and Mirror Shield follows 0.9 s
                // after Shield Wall is stamped, so both auras can be in one shot.
                simulationRunner.SubmitCommand(new SetStatusCommand(templar, "sharpen", 60));
                simulationRunner.SubmitCommand(new CastSelfSkillCommand(templar, "shieldWall"));
                yield return WaitFor(() => scope.shieldWallAt >= 0f, 3f);
                yield return new WaitForSecondsRealtime(0.9f);
                simulationRunner.SubmitCommand(new CastSelfSkillCommand(templar, "mirrorShield"));
                yield return WaitFor(() => scope.mirrorAt >= 0f, 3f);
                if (scope.shieldWallAt < 0f || scope.mirrorAt < 0f)
                    Debug.LogWarning($"VisualSmokeController: -visualSmokeLaneAVfxCombo combo b: Shield Wall {scope.shieldWallAt >= 0f} / Mirror Shield {scope.mirrorAt >= 0f}.");
                // Uses the Shield Wall stamp, or the current time if it never came, with a 3.3
                // offset.
                yield return scope.CaptureAt("auras", scope.shieldWallAt >= 0f ? scope.shieldWallAt : Time.time, 3.3f);

                simulationRunner.SubmitCommand(new CastSkillCommand(enemy, "decoherence", templar));
                yield return WaitFor(() => scope.decoherenceAt >= 0f, 5f);
                if (scope.decoherenceAt < 0f)
                    Debug.LogWarning("VisualSmokeController: -visualSmokeLaneAVfxCombo combo b: Decoherence never completed.");
                else
                {
                    yield return scope.CaptureAt("glyphs-0.3", scope.decoherenceAt, 0.3f);
                    yield return scope.CaptureAt("glyphs-0.8", scope.decoherenceAt, 0.8f);
                }
            }
            else if (combo == "c")
            {
                simulationRunner.SubmitCommand(new CastSkillCommand(templar, "cover", ally2));
                yield return WaitFor(() => scope.coverAt >= 0f, 4f);
                // The offset comes from CoverLinkPhases.PhantomPeakAge, falling back to the
                // current time if Cover was never stamped.
                yield return scope.CaptureAt("covered", scope.coverAt >= 0f ? scope.coverAt : Time.time, CoverLinkPhases.PhantomPeakAge);

                // Null Ground is aimed at ally 2's current cell, the unit Cover was just cast on.
                simulationRunner.SubmitCommand(new CastSkillAtCellCommand(enemy, "nullGround", scope.CellOf(ally2)));
                yield return WaitFor(() => scope.nullGroundAt >= 0f, 5f);
                if (scope.nullGroundAt < 0f)
                    Debug.LogWarning("VisualSmokeController: -visualSmokeLaneAVfxCombo combo c: Null Ground never spawned.");
                else
                {
                    yield return scope.CaptureAt("null-ground-0.5", scope.nullGroundAt, 0.5f);
                    yield return scope.CaptureAt("null-ground-1.2", scope.nullGroundAt, 1.2f);
                }
            }
            else
            {
                simulationRunner.SubmitCommand(new SwitchHeldItemCommand(templar, "twoHandSword"));
                yield return new WaitForSecondsRealtime(0.8f);
                simulationRunner.SubmitCommand(new CastSelfSkillCommand(templar, "berserk"));
                yield return WaitFor(() => scope.berserkAt >= 0f, 3f);
                if (scope.berserkAt < 0f)
                    Debug.LogWarning("VisualSmokeController: -visualSmokeLaneAVfxCombo combo d: Berserk never applied.");
                // Falls back to the current time when Berserk was not stamped, so the shot is
                // still taken.
                yield return scope.CaptureAt("berserk", scope.berserkAt >= 0f ? scope.berserkAt : Time.time, 2.475f);

                // the anchor goes two cells south of the Templar, which then walks into the web
                var templarCell = scope.CellOf(templar);
                // For example, a Templar at (10, 7) gives an anchor at (10, 5).
                var anchorCell = new Cell(templarCell.X, templarCell.Y - 2);
                simulationRunner.SubmitCommand(new CastSkillAtCellCommand(enemy, "gravityAnchor", anchorCell));
                yield return WaitFor(() => scope.anchorAt >= 0f, 4f);
                if (scope.anchorAt < 0f)
                    Debug.LogWarning("VisualSmokeController: -visualSmokeLaneAVfxCombo combo d: Gravity Anchor never spawned.");
                yield return scope.CaptureAt("web", scope.anchorAt >= 0f ? scope.anchorAt : Time.time, 0.6f);

                // The Templar is moved onto the anchor cell. scope.rootedAt is set only if the web roots
                // it within 6 s.
                simulationRunner.SubmitCommand(new MoveCommand(templar, anchorCell));
                yield return WaitFor(() => scope.rootedAt >= 0f, 6f);
                if (scope.rootedAt < 0f)
                    Debug.LogWarning("VisualSmokeController: -visualSmokeLaneAVfxCombo combo d: the Templar never got Rooted.");
                else
                {
                    yield return scope.CaptureAt("caught-0.2", scope.rootedAt, 0.2f);
                    yield return scope.CaptureAt("caught-1.0", scope.rootedAt, 1f);
                }
            }

            // Unsubscribes before writing, so no event callbacks reach the scope after the
            // scenario ends.
            simulationRunner.EventsDrained -= scope.OnEventsCommitted;
            for (int i = 0; i < boxes.Units.Count; i++)
            {
                // Each tracked entry holds its prefix, the unit id and the recorded box history.
                var (prefix, unitId, history) = boxes.Units[i];
                if (i == 0)
                     WriteUnitBoxes(outputDirectory, history, "unit-bbox.json");
                else WriteTemplarCoverBoxes(outputDirectory, prefix, history);
            }
            yield return new WaitForSecondsRealtime(0.5f);

            // Pairs with HideCaptureCovers at the start of the combo run.
            RestoreCaptureCovers();
        }

    }
}
