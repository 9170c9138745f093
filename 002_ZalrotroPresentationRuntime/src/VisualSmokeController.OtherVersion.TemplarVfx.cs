/*
 * Captures Templar effect frames for three Templar effect sets (activation beats, Cover-linked
 * auras and berserk) by driving the live simulation from coroutines. Each routine checks its
 * dependencies and sets redrawn art with panels or covers out of frame. It then places or walks
 * the caster, grants infinite SP and subscribes to EventsDrained to stamp the Time.time of the
 * status events it cares about. Each capture passes one of those stamps to VfxShot together with a
 * linger value, and every shot adds unit boxes to a list. That list is written as unit-bbox.json
 * once the handler is removed, and the camera target or covers are restored at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Combat;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using Zalrotro.Simulation.Stats;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        IEnumerator TemplarActivationVfxVisualRoutine(string outputDirectory)
        {
            // Missing prep panel, runner, arena or dummy spawn cells ends the routine before
            // anything is subscribed or spawned, so there is nothing to undo.
            if (prepPanel == null || simulationRunner == null || simulationRunner.Arena == null
                || simulationRunner.Arena.DummySpawnCells.Count == 0)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeTemplarActivationVfx requested but "
                    + "prepPanel/simulationRunner/dummySpawnCells are missing — skipping.");
                yield break;
            }

            // Scene defaults so the pack may be on without forcing the debug flag: redrawn art, both chrome
            // hezzes out of frame. The captures stay self-contained — no dependence on the inspector wiring.
            if (tuningPanel != null)
            {
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);
                if (tuningPanel.PanelRoot != null) { tuningPanel.PanelRoot.SetActive(false); }
                if (tuningPanel.gridOverlay != null) { tuningPanel.gridOverlay.SetActive(false); }
            }

            // Prep shows its own unit facing the caster — it would loom over the dummy. Hidden for the
            // whole capture tool, like the SP bar (the settle keeps it hidden: refresh, not show).
            if (prepPanel.PanelRoot != null) { prepPanel.PanelRoot.SetActive(false); }

            // Back to the field camera; pick the Templar.
            cameraRig.ResetToDefault();
            // Cycles the prep class at most eight times. If Templar never comes up, the routine
            // only warns and goes on capturing with whatever class is current.
            for (int guard = 0; prepPanel.CurrentClassId != "Templar" && guard < 8; guard++)
            {
                prepPanel.DebugCycleClass();
            }

            if (prepPanel.CurrentClassId != "Templar")
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeTemplarActivationVfx never reached Templar "
                    + $"(ended on {prepPanel.CurrentClassId}).");
            }

            yield return new WaitForSecondsRealtime(0.3f);

            // World.PlayerEntityId is read once. Every command and crop below uses this id.
            var playerId = World.PlayerEntityId;
            var dummyCell = default(Cell);
            // Places the caster four cells west of the dummy; the callback's only job is to
            // capture the dummy cell. The focus point and every caster crop reuse X - 4 on the
            // same row, so dummy (10, 5) gives the caster and focus cell (6, 5).
            yield return PlaceCasterWestOfDummy("-visualSmokeTemplarActivationVfx", 4,
                (_, cell, ccTransform) => dummyCell = cell);

            simulationRunner.SubmitCommand(new SetInfiniteSpCommand(playerId, true));

            // A throwaway GameObject serves as the camera target. The rig's previous target is
            // saved so the end of the routine can put it back.
            var focusGo = new GameObject("VisualSmoke_Focus_TemplarActivationVfx");
            focusGo.transform.position = GridWorldMapping.CellCenterToWorld(new Cell(dummyCell.X - 4, dummyCell.Y), 0f);
            var savedTarget = cameraRig.target;
            cameraRig.target = focusGo.transform;
            cameraRig.ResetToDefault();

            // Settle under the new frame — an early fire reads a half-loaded cell as the beat's art.
            yield return new WaitForSecondsRealtime(0.6f);

            // Clear P standing frame — reference point for the beat strip.
            var boxes = new List<KeyValuePair<string, int[]>>();
            // Maps a status id to the Time.time of its latest StatusAppliedEvent. A repeated apply
            // overwrites the earlier stamp, so each beat anchors on the most recent application.
            var appliedAt = new Dictionary<string, float>();
            void OnEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var ev in events)
                {
                    if (ev is StatusAppliedEvent applied) { appliedAt[applied.StatusId] = Time.time; }
                }
            }
            // The handler must stay subscribed across every beat and is removed before the boxes
            // are written, so events from later routines cannot rewrite these stamps.
            simulationRunner.EventsDrained += OnEvents;

            float clearStart = Time.time;
            // The clear frame uses a short 0.1 s linger from the current time and passes true for
            // the flag that the ironwill beat also sets.
            yield return VfxShot(outputDirectory, "clear-p-shield", clearStart, 0.1f, boxes, true);

            // Runs one beat. Caster-targeted beats shoot straight away from the current time.
            // Other beats need the beat's status to have been stamped by OnEvents and produce no
            // shot at all if it was not.
            IEnumerator Beat(TemplarBeat beat, string caseName, string statusId, bool lesson)
            {
                var target = ResolveTemplarBeatTarget(beat, playerId);
                AssertTemplarBeatTargetShape(beat, target, playerId, dummyCell);

                // Adds crops only under the redrawn art set. A dummy target yields two boxes
                // (caster at the west cell and the dummy with its top extended), while any other
                // target yields one constrained caster box.
                void MaybeRedrawnUnitShot()
                {
                    if (currentArtSet != VfxArtSet.Redrawn)
                    {
                        return;
                    }

                    if (target == TemplarBeatTarget.Dummy)
                    {
                        boxes.Add(new KeyValuePair<string, int[]>(caseName + "-caster",
                            DictOf(UnitCrop.Measure(simulationRunner.Sim, playerId,
                                GridWorldMapping.CellCenterToWorld(new Cell(dummyCell.X - 4, dummyCell.Y), 0f), sharedCamera))));
                        boxes.Add(new KeyValuePair<string, int[]>(caseName + "-dummy",
                            DictOf(UnitCrop.Measure(simulationRunner.Sim, dummyCell,
                                unitTransform: null, sharedCamera, PlaceholderDummy.ExtendTopWorld))));
                    }
                    else
                    {
                        boxes.Add(new KeyValuePair<string, int[]>(caseName + "-caster",
                            DictOf(UnitCrop.MeasureUnitConstrained(simulationRunner.Sim, playerId,
                                GridWorldMapping.CellCenterToWorld(new Cell(dummyCell.X - 4, dummyCell.Y), 0f), sharedCamera))));
                    }
                }

                // The statusId argument is not consulted on this path; both shots are anchored at
                // Time.time when they are requested, with a fixed 0.5 s linger for the settled
                // frame.
                if (target == TemplarBeatTarget.Caster)
                {
                    MaybeRedrawnUnitShot();
                    yield return VfxShot(outputDirectory, caseName, Time.time, BeatCastLingerSeconds, boxes);
                    yield return 0.4f; // one-shot clears before the next beat anchors
                    MaybeRedrawnUnitShot();
                    yield return VfxShot(outputDirectory, caseName + "-settled", Time.time, 0.5f, boxes,
                        lesson);
                    yield break;
                }

                // A beat whose status never arrived returns silently, leaving no image and no box
                // for that case.
                if (!appliedAt.TryGetValue(statusId, out float at))
                {
                    yield break;
                }

                // Turn / one-shot lingers get a second shot.
                bool needsSettle = beat == TemplarBeat.Mirror || coveredEffectTypes.Contains(TemplarEffectType("block"))
                    && beat == TemplarBeat.ShieldBlock;
                // The linger is measured from the apply stamp at. Beats with no entry of their own
                // (ShieldWall, Mirror) use 0.4 s.
                float linger = beat switch
                {
                    TemplarBeat.ShieldBlock => BuffStatusVfx.ShieldBlockLingerSeconds,
                    TemplarBeat.Parry => BuffStatusVfx.ParryTurnLingerSeconds,
                    TemplarBeat.IronWill => BuffStatusVfx.IronWillLingerSeconds,
                    TemplarBeat.Flurry => FlurryLingerSeconds,
                    TemplarBeat.MirrorShield => TemplarBeatLingerSeconds,
                    _ => 0.4f, // ShieldWall / Mirror: held
                };
                // Flurry reuses the caster/dummy crops. Every other beat adds one box keyed by
                // TemplarBeatBoxKey, measured at the cell TemplarBeatUnitCell picks and extended
                // upward only when NeedsCapeExtendedUnitBox says so.
                if (beat == TemplarBeat.Flurry)
                {
                    MaybeRedrawnUnitShot();
                }
                else
                {
                    boxes.Add(new KeyValuePair<string, int[]>(TemplarBeatBoxKey(beat, caseName),
                        DictOf(UnitCrop.Measure(simulationRunner.Sim, TemplarBeatUnitCell(beat, target, playerId, dummyCell),
                            unitTransform: null, sharedCamera,
                            NeedsCapeExtendedUnitBox(beat) ? PlaceholderDummy.ExtendTopWorld : 0f))));
                }

                yield return VfxShot(outputDirectory, caseName, at, linger, boxes, lesson);
                if (needsSettle)
                {
                    // The settled shot shares the same anchor and lands 0.15 s later; ShieldBlock
                    // at linger L is shot again at L + 0.15.
                    yield return VfxShot(outputDirectory, caseName + "-settled", at, linger + 0.15f, boxes, lesson);
                }
            }

            // The shield beats run first, while the default item is still held; the sword beats
            // follow the item switch below.
            yield return Beat(TemplarBeat.ShieldWall, "shieldwall-on", "vis-shieldwall-band", false);
            yield return Beat(TemplarBeat.MirrorShield, "mirror-on", "vis-mirror-band", false);
            yield return Beat(TemplarBeat.ShieldBlock, "block-on",
                "vis-block-band", false);

            // Most Radiant cut.
            simulationRunner.SubmitCommand(new SwitchHeldItemCommand(playerId, "twoHandSword"));
            // One real second lets the weapon swap land before the sword clear frame becomes the
            // reference for the beats after it.
            yield return new WaitForSecondsRealtime(1f);
            float swordStart = Time.time;
            yield return VfxShot(outputDirectory, "clear-p-sword", swordStart, 0.1f, boxes, true);

            yield return Beat(TemplarBeat.Parry, "parry-on", "vis-parry-band", false);
            yield return Beat(TemplarBeat.Flurry, "flurry", "vis-flurry-burst", false);
            // Only the ironwill beat passes true for the flag.
            yield return Beat(TemplarBeat.IronWill, "ironwill", "vis-ironwill-peak", true);

            // Unsubscribes before writing so no stamp changes after the captures are done.
            simulationRunner.EventsDrained -= OnEvents;
            WriteUnitBoxes(outputDirectory, boxes, "unit-bbox.json");

            yield return new WaitForSecondsRealtime(0.5f);
            // The camera target is restored before the focus object is destroyed, so the rig is
            // not left holding a destroyed transform.
            cameraRig.target = savedTarget;
            Destroy(focusGo);
        }

        IEnumerator TemplarAuraVfxVisualRoutine(string outputDirectory)
        {
            // This routine needs only a running simulation, not the prep panel or dummy cells,
            // because it walks the Templar instead of placing it beside a dummy.
            if (simulationRunner == null || simulationRunner.Sim == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeTemplarAuraVfx requested but "
                    + "there is no offline simulation - skipping.");
                yield break;
            }

            // Redrawn art, both chrome hezzes out of frame. The prep panel is not touched: its own unit is
            // hidden for the whole capture tool already, so it cannot loom over the cover stand-in.
            if (tuningPanel != null) { tuningPanel.SetArtSet(VfxArtSet.Redrawn); }
            // Pairs with RestoreCaptureCovers at the end of the routine.
            HideCaptureCovers();

            // Back to the field camera; infinite SP on every cast.
            cameraRig.ResetToDefault();
            // The ally is fixed as entity 2. The link check and the optional ally crop both
            // compare against this id.
            var templar = simulationRunner.LocalEntityId;
            var ally = new EntityId(2);
            simulationRunner.SubmitCommand(new SetInfiniteSpCommand(templar, true));
            yield return new WaitForSecondsRealtime(0.8f);

            var start = default(Cell);
            // If the Templar snapshot is missing, start stays the default cell and the walk heads
            // three rows past it anyway.
            if (simulationRunner.State.TryGetEntity(templar, out var templarSnap))
            {
                start = templarSnap.CurrentCell;
            }
            yield return WalkTemplarAuraTo(
                new Cell(start.X, start.Y + 3), "-visualSmokeTemplarAuraVfx", templar);

            // May find nothing; the logs below use ?. so a missing controller prints an empty
            // count.
            var buffs = UnityEngine.Object.FindAnyObjectByType<BuffAuraVisualsController>();

            var appliedAt = new Dictionary<string, float>();
            var expiredAt = new Dictionary<string, float>();
            var linkSeen = false;
            // Stamps applies and expiries per status id. A ProtectionLinkedEvent counts only when
            // it links exactly this Templar to this ally.
            void OnEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var ev in events)
                {
                    if (ev is StatusAppliedEvent applied) { appliedAt[applied.StatusId] = Time.time; }
                    else if (ev is StatusExpiredEvent expired) { expiredAt[expired.StatusId] = Time.time; }
                    else if (ev is ProtectionLinkedEvent link && link.Protector == templar
                        && link.Target == ally)
                    {
                        linkSeen = true;
                    }
                }
            }
            simulationRunner.EventsDrained += OnEvents;

            var templarBoxes = new List<KeyValuePair<string, int[]>>();
            var allyBoxes = new List<KeyValuePair<string, int[]>>();

            // This wait only bounds the Cover link against a hung command.
            simulationRunner.SubmitCommand(new CastSkillCommand(templar, "cover", ally));

            var linkWaitStart = Time.time;
            // Polls once per frame for up to six seconds of Time.time. A link that never arrives
            // leads to a warning, and the captures still run.
            while (!linkSeen && Time.time - linkWaitStart < 6f)
            {
                yield return null;
            }

            if (!linkSeen)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeTemplarAuraVfx the Cover link never "
                    + "arrived.");
            }

            yield return new WaitForSecondsRealtime(0.8f);

            // Every aura shot shares the Templar box list and passes false for the flag the clear
            // frames set. The ally id goes as the last argument only when the Cover beat needs a
            // cape-extended box; otherwise null is passed.
            IEnumerator AuraShot(string case_, float anchorTime, float linger, bool needsExtendTop = false)
                => VfxShot(outputDirectory, case_, anchorTime, linger, templarBoxes, false, needsExtendTop, null,
                    NeedsCapeExtendedUnitBox(TemplarBeat.Cover) ? ally : (EntityId?)null);

            // Clear P: the idle frame, once the walk has settled.
            yield return AuraShot("clear-p", UnityEngine.Time.time, 0.1f);

            // Shield Wall reads on both units: the Templar shell and the ally shell.
            yield return CastCarouselBeat("shieldWall");
            // Each aura block runs only if its status was stamped, so a rejected cast skips its
            // shots and its removal.
            if (appliedAt.TryGetValue("shieldWall", out var shieldWallAt))
            {
                yield return AuraShot("shieldwall-lasting", shieldWallAt, 2.5f);
                UnityEngine.Debug.Log($"VisualSmokeController: -visualSmokeTemplarAuraVfx shells while Shield Wall holds: "
                    + $"{buffs?.DebugTemplarShellCount} (want 2: Templar + ally).");
                // Shield Wall is removed before Mirror Shield is cast, so the next shots show one
                // aura at a time.
                yield return RemoveStatusForVfx("shieldWall", "shieldwall-off", 0.15f);
            }

            // One glint more while it holds: it paints a throb over the shell until its cycle completes.
            yield return CastCarouselBeat("mirrorShield");
            if (appliedAt.TryGetValue("mirrorShield", out var mirrorAt))
            {
                // Runs past the cycle's end so the settled frame carries no glint left behind.
                var mirrorHoldEnd = 2.75f;
                // Steps the hold end by 0.1 s from 2.75 until the glint alpha at that age reaches
                // zero. If the alpha is still above zero at 2.75 and 2.85 but zero at 2.95, the
                // hold end becomes 2.95.
                while (TemplarAuraPhases.GlintAlpha(mirrorHoldEnd, templar) > 0f)
                {
                    mirrorHoldEnd += 0.1f;
                }
                // First glint peak searched from an age of 0.9 s.
                var firstGlintPeak = TemplarAuraPhases.NextGlintPeakAge(templar, 0.9f);
                // The two shots are ordered so the one with the smaller age is requested first. A
                // peak at 1.2 against a hold end of 2.95 takes the glint first; otherwise the
                // lasting frame comes first and the glint is taken from the next peak after hold
                // end + 0.1.
                if (firstGlintPeak < mirrorHoldEnd - 0.1f)
                {
                    yield return AuraShot("mirror-glint", mirrorAt, firstGlintPeak);
                    yield return AuraShot("mirror-lasting", mirrorAt, mirrorHoldEnd);
                }
                else
                {
                    yield return AuraShot("mirror-lasting", mirrorAt, mirrorHoldEnd);
                    yield return AuraShot("mirror-glint", mirrorAt,
                        TemplarAuraPhases.NextGlintPeakAge(templar, mirrorHoldEnd + 0.1f));
                }

                yield return RemoveStatusForVfx("mirrorShield", null, 0f);
            }

            // Most Radiant: the sharpen burst, then the lasting blade blue.
            simulationRunner.SubmitCommand(new SwitchHeldItemCommand(templar, "twoHandSword"));
            // Waits one real second after the item switch so the sword clear frame shows the new
            // weapon.
            yield return new WaitForSecondsRealtime(1f);
            yield return AuraShot("clear-p-sword", UnityEngine.Time.time, 0.1f);
            yield return CastCarouselBeat("sharpen");
            if (appliedAt.TryGetValue("sharpen", out var sharpenAt))
            {
                // Two shots share one apply stamp: the flare at 0.4 s and the lasting frame at
                // 2.25 s.
                yield return AuraShot("sharpen-flare", sharpenAt, 0.4f);
                yield return AuraShot("sharpen-lasting", sharpenAt, 2.25f);
                yield return RemoveStatusForVfx("sharpen", null, 0f);
            }

            simulationRunner.EventsDrained -= OnEvents;
            WriteUnitBoxes(outputDirectory, templarBoxes, "unit-bbox.json");
            // Writes the ally list under the shared name, then renames that file to
            // unit-bbox-ally.json. The Templar list is written again afterwards so unit-bbox.json
            // ends with the Templar boxes.
            WriteUnitBoxes(outputDirectory, allyBoxes, "unit-bbox.json");
            var allyArtifact = Path.Combine(outputDirectory, "unit-bbox-ally.json");
            // File.Move throws when the destination already exists, so a leftover ally file from
            // an earlier run is deleted first.
            if (File.Exists(allyArtifact)) { File.Delete(allyArtifact); }
            File.Move(Path.Combine(outputDirectory, "unit-bbox.json"), allyArtifact);
            WriteUnitBoxes(outputDirectory, templarBoxes, "unit-bbox.json");

            yield return new WaitForSecondsRealtime(0.5f);
            RestoreCaptureCovers();
        }

        /// <summary>
        /// Same guards and scene setup as the activation routine, but this one tracks only the
        /// berserk status through its apply and its expiry.
        /// </summary>
        IEnumerator TemplarBerserkVfxRoutine(string outputDirectory)
        {
            if (prepPanel == null || simulationRunner == null || simulationRunner.Arena == null
                || simulationRunner.Arena.DummySpawnCells.Count == 0)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeTemplarBerserkVfx requested but "
                    + "prepPanel/simulationRunner/dummySpawnCells are missing - skipping.");
                yield break;
            }

            // Scene defaults: redrawn art, tuning panel and grid overlay out of frame.
            if (tuningPanel != null)
            {
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);
                if (tuningPanel.PanelRoot != null) { tuningPanel.PanelRoot.SetActive(false); }
                if (tuningPanel.gridOverlay != null) { tuningPanel.gridOverlay.SetActive(false); }
            }

            // Prep_Panel shows its own unit facing the caster - it would loom over the dummy. Hidden for
            // the whole capture tool, like the SP bar (the settle keeps it hidden: refresh, not show).
            if (prepPanel.PanelRoot != null) { prepPanel.PanelRoot.SetActive(false); }

            // Back to the field camera; pick the Templar.
            cameraRig.ResetToDefault();
            for (int guard = 0; prepPanel.CurrentClassId != "Templar" && guard < 8; guard++)
            {
                prepPanel.DebugCycleClass();
            }

            if (prepPanel.CurrentClassId != "Templar")
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeTemplarBerserkVfx never reached Templar "
                    + $"(ended on {prepPanel.CurrentClassId}).");
            }

            yield return new WaitForSecondsRealtime(0.3f);

            var playerId = World.PlayerEntityId;
            var dummyCell = default(Cell);
            yield return PlaceCasterWestOfDummy("-visualSmokeTemplarBerserkVfx", 4,
                (_, cell, ccTransform) => dummyCell = cell);

            // home repeats the caster cell four columns west of the dummy.
            var home = new Cell(dummyCell.X - 4, dummyCell.Y);
            simulationRunner.SubmitCommand(new SetInfiniteSpCommand(playerId, true));
            // The two-handed sword is the berserk's own weapon.
            simulationRunner.SubmitCommand(new SwitchHeldItemCommand(playerId, "twoHandSword"));

            var focusGo = new GameObject("VisualSmoke_Focus_TemplarBerserkVfx");
            focusGo.transform.position = GridWorldMapping.CellCenterToWorld(
                new Cell(dummyCell.X - 4, dummyCell.Y), 0f);
            var savedTarget = cameraRig.target;
            cameraRig.target = focusGo.transform;
            cameraRig.ResetToDefault();

            // Settle under the new frame — an early fire reads a half-loaded cell as the beat's art.
            yield return new WaitForSecondsRealtime(1f);

            var boxes = new List<KeyValuePair<string, int[]>>();
            // -1 marks a stamp not yet seen; the waits below test for a value below zero instead
            // of using a separate flag.
            var appliedAt = -1f;
            var expiredAt = -1f;
            var expiredReason = default(StatusExpireReason);
            void OnEvents(IReadOnlyList<ISimEvent> events)
            {
                foreach (var ev in events)
                {
                    if (ev is StatusAppliedEvent applied
                        && applied.StatusId == TemplarBerserkAura.StatusId)
                    {
                        appliedAt = Time.time;
                    }
                    else if (ev is StatusExpiredEvent expired
                        && expired.StatusId == TemplarBerserkAura.StatusId)
                    {
                        expiredAt = Time.time;
                        // The expire reason is kept so the log can report whether the berserk
                        // ended by burning out.
                        expiredReason = expired.Reason;
                    }
                }
            }
            simulationRunner.EventsDrained += OnEvents;

            var buffs = UnityEngine.Object.FindAnyObjectByType<BuffAuraVisualsController>();

            // Clear P (idle anchor), then the same pose on the move.
            yield return VfxShot(outputDirectory, "clear-p", Time.time, 0.1f, boxes, true);
            // The idle clear frame comes before the moving one, so both reference frames exist
            // before the cast.
            yield return MovingShot("clear-p-moving");

            simulationRunner.SubmitCommand(new CastSelfSkillCommand(playerId, "berserk"));
            var berserkWait = 0f;
            // Counts Time.deltaTime toward a three second bound, so the bound follows scaled time.
            while (appliedAt < 0f && berserkWait < 3f)
            {
                yield return null;
                berserkWait += Time.deltaTime;
            }

            if (appliedAt < 0f)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeTemplarBerserkVfx berserk never "
                    + "applied (see the rejected line above).");
            }
            else
            {
                // burn, lasting and moving all anchor on the single apply stamp.
                var burstAt = appliedAt;
                yield return VfxShot(outputDirectory, "burst", burstAt, 0.25f, boxes, true);
                yield return VfxShot(outputDirectory, "lasting", burstAt, 1.5749999f, boxes, true);
                yield return MovingShot("moving");
                Debug.Log($"VisualSmokeController: -visualSmokeTemplarBerserkVfx afterimage stamps so far: "
                    + $"{buffs?.DebugTemplarBerserk(playerId)?.StampCount} (want > 0), camera nudges requested: "
                    + $"{buffs?.DebugTemplarBerserkImpulses}.");

                // Deactivation: drop the health pool so the berserk burns out on its own.
                simulationRunner.SubmitCommand(new SetHealthCommand(playerId, 105));

                float endWait = 0f;
                // Waits up to fourteen seconds of scaled time for the expiry. Without it the
                // burn-out shots are skipped and only a warning is logged.
                while (expiredAt < 0f && endWait < 14f)
                {
                    yield return null;
                    endWait += Time.deltaTime;
                }

                if (expiredAt < 0f)
                {
                    Debug.LogWarning("VisualSmokeController: -visualSmokeTemplarBerserkVfx no berserk end "
                        + "within 14 s: take the burn-out from the gallery (--case=berserk-burnout).");
                }
                else
                {
                    Debug.Log($"VisualSmokeController: -visualSmokeTemplarBerserkVfx berserk ended "
                        + $"with reason {expiredReason} (want BurnedOut).");
                    // Both burn-out shots anchor on the expiry stamp, one at 0.15 s and one at 0.4
                    // s.
                    yield return VfxShot(outputDirectory, "burn-out", expiredAt, 0.15f, boxes, true);
                    yield return VfxShot(outputDirectory, "burn-out-0.4", expiredAt, 0.4f, boxes, true);
                    // After one more real second, the log reports whether a berserk visual is
                    // still attached to the player.
                    yield return new WaitForSecondsRealtime(1f);
                    Debug.Log($"VisualSmokeController: -visualSmokeTemplarBerserkVfx berserk visual "
                        + $"left after the end: {buffs?.DebugTemplarBerserk(playerId) != null} (want False).");
                }
            }

            // Runs on both the applied and the never-applied paths, so the handler never outlives
            // the routine.
            simulationRunner.EventsDrained -= OnEvents;
            WriteUnitBoxes(outputDirectory, boxes, "unit-bbox.json");

            yield return new WaitForSecondsRealtime(0.5f);
            // Restores the saved camera target before destroying the focus object, as in the
            // activation routine.
            cameraRig.target = savedTarget;
            Destroy(focusGo);
        }
    }
}
