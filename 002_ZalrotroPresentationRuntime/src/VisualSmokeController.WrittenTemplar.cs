using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        /// <summary>
        /// Cross-class VFX combo (--combo=a|b|c|d, default a), staged like the lane B combo between
        /// the player (Ascetic), ally 2 and enemy 3 over <see cref="CantorComboMeasureScope"/>:
        /// a. the ally's Canticle floor, then the player's Nirvana's Judgment landing on the enemy;
        /// b. the ally's Windwall, then the player gathering a spirit and Flashing east through it;
        /// c. the enemy winding up Nirvana's Judgment on the player, cut by the player's blow;
        /// d. the ally's Sanctified Shield on the player, then the shielded player's Nirvana's Judgment.
        /// Shots are timed from the landing moment (hit, teleport, interrupt); the measured unit's
        /// boxes go to unit-bbox.json, the other unit's to unit-bbox-other.json.
        /// </summary>
        private IEnumerator CaptureCrossClassCombo(string outputDirectory)
        {
            const string flag = "-visualSmokeCrossClassVfx";
            var scope = new CantorComboMeasureScope { owner = this, outputDirectory = outputDirectory, combo = GetArgValue("--combo") ?? "a" };
            if (!AsceticComboReady(flag, scope.combo))
            {
                yield break;
            }

            scope.playerId = World.PlayerEntityId;
            var allyId = new EntityId(2);
            var enemyId = new EntityId(3);
            // Combo c measures the enemy, whose cast is cut, against the player; the other box
            // follows the ally in b, the enemy elsewhere.
            scope.measuredId = scope.combo == "c" ? enemyId : scope.playerId;
            scope.otherId = scope.combo == "b" ? allyId : scope.combo == "c" ? scope.playerId : enemyId;
            Cell start = simulationRunner.Sim.State.Entities.First(scope.IsPlayer).CurrentCell;
            yield return WalkPlayerTo(new Cell(start.X, start.Y + 3), flag);
            Cell anchor = simulationRunner.Sim.State.Entities.First(scope.IsPlayer).CurrentCell;
            yield return PlaceUnit(allyId, new Cell(anchor.X - 1, anchor.Y + 2));
            // In b the enemy is parked out of frame; elsewhere it stands two cells east.
            yield return PlaceUnit(enemyId, scope.combo == "b" ? new Cell(anchor.X + 12, anchor.Y + 6) : new Cell(anchor.X + 2, anchor.Y));

            Transform previousTarget = cameraRig.target;
            var focus = FocusCameraOn("VisualSmoke_Focus_CrossClassCombo" + scope.combo, new Cell(anchor.X + (scope.combo == "b" ? 2 : 1), anchor.Y));
            yield return new WaitForSecondsRealtime(0.6f);

            scope.completedAt = new Dictionary<string, float>();
            scope.interruptedAt = new Dictionary<int, float>();
            scope.convergedAt = new Dictionary<int, float>();
            scope.spentAt = new Dictionary<int, float>();
            scope.activeStatus = new HashSet<string>();
            scope.statusAt = new Dictionary<string, float>();
            scope.hitAt = new Dictionary<string, float>();
            scope.teleAt = float.NaN;
            simulationRunner.EventsDrained += scope.OnCrossClassEvents;
            scope.measuredBoxes = new List<KeyValuePair<string, int[]>>();
            scope.otherBoxes = new List<KeyValuePair<string, int[]>>();
            yield return scope.CaptureAt("clear-p", Time.time, 0.3f);

            string hitKey = null;
            switch (scope.combo)
            {
                case "a":
                    yield return scope.Sing(allyId, "canticle");
                    yield return scope.CaptureAt("floor", scope.CompletedTime(allyId, "canticle"), 1.2f);
                    yield return scope.LandNirvanasJudgment(scope.playerId, enemyId);
                    hitKey = scope.playerId.Value + ":" + enemyId.Value;
                    break;
                case "b":
                    yield return scope.CastAtCell(allyId, "windwall", new Cell(anchor.X + 2, anchor.Y));
                    yield return scope.CaptureAt("ww-up", scope.CompletedTime(allyId, "windwall"), 0.6f);
                    // Flash spends a spirit.
                    yield return scope.CastSelf(scope.playerId, "gatherSpirit");
                    yield return new WaitForSecondsRealtime(scope.SkillDelaySeconds("gatherSpirit"));
                    scope.teleAt = float.NaN;
                    yield return FlashShots(flag, "combo b: the player's Flash", scope.playerId, new Cell(anchor.X + 4, anchor.Y), () => scope.teleAt, scope.CaptureAt);
                    break;
                case "c":
                    // The enemy's cast is not waited on, so the wind-up is shot before the player's
                    // blow lands and cuts it.
                    yield return scope.CastOnEntity(enemyId, "nirvanasJudgment", scope.playerId, false);
                    yield return scope.WaitForCastProgress(enemyId, "nirvanasJudgment", 0.2f, 8f);
                    yield return scope.CaptureAt("winding", Time.time, 0f);
                    simulationRunner.SubmitCommand(new AttackCommand(scope.playerId, enemyId));
                    yield return scope.WaitFor(scope.interruptedAt, enemyId.Value, 5f);
                    simulationRunner.SubmitCommand(new StopAttackCommand(scope.playerId));
                    float cutAt = scope.interruptedAt.TryGetValue(enemyId.Value, out float cut) ? cut : Time.time;
                    foreach (float at in new[] { 0.12f, 0.4f })
                    {
                        yield return scope.CaptureAt("interrupted-" + at.ToString("0.0#", CultureInfo.InvariantCulture), cutAt, at);
                    }

                    break;
                default:
                    yield return scope.CastOnEntity(allyId, "sanctifiedShield", scope.playerId);
                    string shieldKey = scope.playerId.Value + ":sanctifiedShield";
                    yield return scope.CaptureAt("shield-0.3", MarkedTimeOrNow(scope.statusAt, shieldKey), 0.3f);
                    yield return scope.LandNirvanasJudgment(scope.playerId, enemyId);
                    hitKey = scope.playerId.Value + ":" + enemyId.Value;
                    Debug.Log($"VisualSmokeController: {flag} combo d: the shield still holds after the judgment: {scope.activeStatus.Contains(shieldKey)}.");
                    break;
            }
            if (hitKey != null)
            {
                foreach (float at in new[] { 0.1f, 0.4f, 1f })
                {
                    yield return scope.CaptureAt("judgment-" + at.ToString("0.0#", CultureInfo.InvariantCulture), MarkedTimeOrNow(scope.hitAt, hitKey), at);
                }
            }

            yield return EndAsceticCombo(outputDirectory, scope.OnCrossClassEvents, scope.measuredBoxes, scope.otherBoxes, previousTarget, focus);
        }

        /// <summary>
        /// Lane B VFX combo (--combo=a|b|c|d, default a), the steps of the decompiled iterator in
        /// .LaneBComboIterators: stages one scripted combo between the player, ally 2, enemy 3 and the enemy Ascetic 4
        /// (a: converge/awaken, then the ally's Sanctified Shield; b: the ally's Canticle floor, then
        /// the player's Nirvana's Judgment winding up; c: the ally's Windwall, Divine Haste and a hit
        /// it blocks; d: the enemy Ascetic's orbs, the ally's Requiem and the enemy's Flash out of it)
        /// and writes the measured unit's boxes (unit-bbox.json) and the other unit's
        /// (unit-bbox-other.json).
        /// </summary>
        private IEnumerator CaptureLaneBCombo(string outputDirectory)
        {
            const string flag = "-visualSmokeLaneBVfxCombo";
            var scope = new LaneBComboScope { owner = this, outputDirectory = outputDirectory, combo = GetArgValue("--combo") ?? "a" };
            if (!AsceticComboReady(flag, scope.combo))
            {
                yield break;
            }

            scope.playerId = World.PlayerEntityId;
            var allyId = new EntityId(2);
            var enemyId = new EntityId(3);
            scope.enemyAsceticId = new EntityId(4);
            // Combo d measures the enemy Ascetic, who Flashes; the other box follows the enemy in b.
            scope.measuredId = scope.combo == "d" ? scope.enemyAsceticId : scope.playerId;
            scope.otherId = scope.combo == "b" ? enemyId : allyId;
            Cell start = simulationRunner.Sim.State.Entities.First(scope.IsPlayer).CurrentCell;
            yield return WalkPlayerTo(new Cell(start.X, start.Y + 3), flag);
            Cell anchor = simulationRunner.Sim.State.Entities.First(scope.IsPlayerSnapshot).CurrentCell;
            // Units a combo does not use are parked out of frame here.
            var far = new Cell(anchor.X + 12, anchor.Y + 6);
            switch (scope.combo)
            {
                case "a":
                    yield return scope.PlaceAt(enemyId, far);
                    yield return scope.PlaceAt(scope.enemyAsceticId, new Cell(far.X, far.Y + 2));
                    break;
                case "b":
                    yield return scope.PlaceAt(allyId, new Cell(anchor.X - 1, anchor.Y + 2));
                    yield return scope.PlaceAt(enemyId, new Cell(anchor.X + 2, anchor.Y));
                    yield return scope.PlaceAt(scope.enemyAsceticId, far);
                    break;
                case "c":
                    yield return scope.PlaceAt(allyId, new Cell(anchor.X - 3, anchor.Y));
                    yield return scope.PlaceAt(enemyId, new Cell(anchor.X + 5, anchor.Y));
                    yield return scope.PlaceAt(scope.enemyAsceticId, far);
                    break;
                default:
                    yield return scope.PlaceAt(allyId, new Cell(anchor.X - 1, anchor.Y + 1));
                    yield return scope.PlaceAt(scope.enemyAsceticId, new Cell(anchor.X + 1, anchor.Y));
                    yield return scope.PlaceAt(enemyId, far);
                    break;
            }

            Transform previousTarget = cameraRig.target;
            // Combo d looks three cells east, so the Flash path stays in view.
            var focus = FocusCameraOn("VisualSmoke_Focus_LaneBCombo" + scope.combo, new Cell(anchor.X + (scope.combo == "d" ? 3 : 1), anchor.Y));
            yield return new WaitForSecondsRealtime(0.6f);

            scope.completedAt = new Dictionary<string, float>();
            scope.convergedAt = new Dictionary<int, float>();
            scope.spentAt = new Dictionary<int, float>();
            scope.statusAt = new Dictionary<string, float>();
            scope.teleAt = float.NaN;
            scope.windwallEffectId = 0;
            simulationRunner.EventsDrained += scope.OnEvents;
            scope.measuredBoxes = new List<KeyValuePair<string, int[]>>();
            scope.otherBoxes = new List<KeyValuePair<string, int[]>>();
            yield return scope.CaptureAt("clear-p", Time.time, 0.3f);

            switch (scope.combo)
            {
                case "a":
                    yield return scope.CastSelfAndWait(scope.playerId, "spiritConvergence", scope.convergedAt);
                    yield return scope.CastSelfAndWait(scope.playerId, "awakening", scope.spentAt);
                    yield return new WaitForSecondsRealtime(1.5f);
                    yield return scope.CastSelfAndWait(scope.playerId, "spiritConvergence", scope.convergedAt);
                    yield return scope.CaptureAt("clear-awakened", Time.time, 0.2f);
                    yield return scope.CastAtEntity(allyId, "sanctifiedShield", scope.playerId);
                    foreach (float at in new[] { 0.3f, 1f, 3f })
                    {
                        yield return scope.CaptureAt("shield-" + at.ToString("0.0#", CultureInfo.InvariantCulture), scope.CompletedAtOrNow(SkillKey(allyId, "sanctifiedShield")), at);
                    }

                    break;
                case "b":
                    yield return scope.CastSelfAndWait(scope.playerId, "spiritConvergence", scope.convergedAt);
                    yield return scope.CastSelfAndWait(scope.playerId, "awakening", scope.spentAt);
                    yield return new WaitForSecondsRealtime(1.5f);
                    yield return scope.CastSelfAndWait(scope.playerId, "spiritConvergence", scope.convergedAt);
                    yield return scope.Sing(allyId, "canticle");
                    yield return scope.CaptureAt("floor", scope.CompletedAtOrNow(SkillKey(allyId, "canticle")), 1.2f);
                    // Submitted without waiting: each shot waits (at most 8 s) for the cast to reach
                    // its progress mark, and is taken anyway when it never does.
                    simulationRunner.SubmitCommand(new CastSkillCommand(scope.playerId, "nirvanasJudgment", enemyId));
                    foreach (float mark in new[] { 0.5f, 0.9f })
                    {
                        for (float waited = 0f; waited < 8f; waited += Time.deltaTime)
                        {
                            if (simulationRunner.TryGetEntitySnapshot(scope.playerId, out EntitySnapshot snapshot) && snapshot.IsCasting
                                && snapshot.CastingSkillId == "nirvanasJudgment" && snapshot.CastProgress >= mark)
                            {
                                break;
                            }

                            yield return null;
                        }
                        yield return scope.CaptureAt("wind-" + mark.ToString("0.0#", CultureInfo.InvariantCulture), Time.time, 0f);
                    }
                    break;
                case "c":
                    yield return scope.CastAtCell(allyId, "windwall", anchor);
                    yield return new WaitForSecondsRealtime(scope.SkillDelaySeconds("windwall"));
                    yield return scope.CastAtEntity(allyId, "divineHaste", scope.playerId);
                    yield return scope.CaptureAt("haste-0.3", scope.CompletedAtOrNow(SkillKey(allyId, "divineHaste")), 0.3f);
                    yield return scope.CaptureAt("ww-up", Time.time, 0f);
                    // A blocked hit on the windwall is raised straight into the capture's event
                    // stream (no projectile is simulated); all block shots are timed from it.
                    float blockedAt = Time.time;
                    simulationRunner.RaiseEventsForSmokeCapture(new ISimEvent[]
                    {
                        new GroundEffectBlockedHitEvent(enemyId, scope.playerId, scope.windwallEffectId, "windwall", Team.A, anchor, 1, 0),
                    });
                    foreach (float at in new[] { 0.1f, 0.3f, 0.6f })
                    {
                        yield return scope.CaptureAt("block-" + at.ToString("0.0#", CultureInfo.InvariantCulture), blockedAt, at);
                    }

                    break;
                default:
                    yield return scope.CastSelfAndWait(scope.enemyAsceticId, "spiritConvergence", scope.convergedAt);
                    yield return scope.CaptureAt("clear-p-orbs", Time.time, 0.2f);
                    yield return scope.Sing(allyId, "requiem");
                    yield return scope.CaptureAt("inside-0.6", scope.CompletedAtOrNow(SkillKey(allyId, "requiem")), 0.6f);
                    scope.teleAt = float.NaN;
                    // The enemy Flashes east as far as its range (7 cells without the skill table),
                    // stopping before the first cell it can't walk, but never fewer than 3.
                    int flashOriginX = anchor.X + 1;
                    int flashDistance = 3;
                    int flashRange = simulationRunner.Skills != null && simulationRunner.Skills.TryGetValue("flash", out SkillDefinition flashSkill) ? flashSkill.RangeCells : 7;
                    for (int step = 1; step <= flashRange; step++)
                    {
                        if (simulationRunner.Arena != null && !simulationRunner.Arena.IsWalkable(new Cell(flashOriginX + step, anchor.Y)))
                        {
                            break;
                        }

                        if (step >= 3)
                        {
                            flashDistance = step;
                        }
                    }
                    Debug.Log($"VisualSmokeController: {flag} combo d: the enemy Flashes {flashDistance} Cells east.");
                    yield return FlashShots(flag, "combo d: the enemy Flash", scope.enemyAsceticId, new Cell(flashOriginX + flashDistance, anchor.Y), () => scope.teleAt, scope.CaptureAt);
                    break;
            }

            yield return EndAsceticCombo(outputDirectory, scope.OnEvents, scope.measuredBoxes, scope.otherBoxes, previousTarget, focus);
        }

        /// <summary>
        /// Templar Cover VFX, the Cover steps of the other version's Templar aura routine: the
        /// Templar beside the dummy links Cover to the ally (entity 2, walked two cells north of it);
        /// the link is shot as the beads snap, the phantom breaches, at the phantom's peak and
        /// lasting, then with Shield Wall shelling both units, and as the link ends. The Templar's
        /// boxes go to unit-bbox.json, the ally's to unit-bbox-ally.json.
        /// </summary>
        private IEnumerator CaptureTemplarCoverVfx(string outputDirectory)
        {
            const string flag = "-visualSmokeTemplarCoverVfx";
            if (!TemplarBesideDummyReady(flag))
            {
                yield break;
            }

            yield return TemplarStepBesideDummy(flag, redrawnArt: true);
            var ctx = new TemplarLinkContext
            {
                owner = this, outputDirectory = outputDirectory, templar = simulationRunner.LocalEntityId, ally = new EntityId(2),
                appliedAt = new Dictionary<string, float>(), expiredAt = new Dictionary<string, float>(),
                templarBoxes = new List<KeyValuePair<string, int[]>>(), allyBoxes = new List<KeyValuePair<string, int[]>>(),
                buffs = FindAnyObjectByType<BuffAuraVisualsController>(),
            };
            Cell dummyCell = simulationRunner.Arena.DummySpawnCells[0];
            yield return PlaceUnit(ctx.ally, new Cell(dummyCell.X - 1, dummyCell.Y + 2));
            simulationRunner.EventsDrained += ctx.OnEventsDrained;
            yield return ctx.CaptureShot("clear-p", Time.time, 0.1f);

            simulationRunner.SubmitCommand(new CastSkillCommand(ctx.templar, "cover", ctx.ally));
            // Bounds the wait for the link; the shots are taken anyway after the warning.
            for (float waited = 0f; !ctx.linkSeen && waited < 6f; waited += Time.deltaTime)
            {
                yield return null;
            }

            if (!ctx.linkSeen)
            {
                Debug.LogWarning($"VisualSmokeController: {flag} the Cover link never arrived.");
            }

            float linkAt = Time.time;
            yield return ctx.CaptureShot("cover-snap", linkAt, CoverLinkPhases.SnapSeconds);
            yield return ctx.CaptureShot("cover-breach", linkAt, CoverLinkPhases.PhantomInEnd);
            yield return ctx.CaptureShot("cover-peak", linkAt, CoverLinkPhases.PhantomPeakAge);
            yield return ctx.CaptureShot("cover-lasting", linkAt, 2.5f);

            // Shield Wall reads on both units while the link holds: the Templar shell and the ally's.
            yield return ctx.CastAndWaitForApplied("shieldWall");
            if (ctx.appliedAt.TryGetValue("shieldWall", out float shieldWallAt))
            {
                yield return ctx.CaptureShot("cover-shieldwall", shieldWallAt, 1f);
                Debug.Log($"VisualSmokeController: {flag} shells while Shield Wall holds: {ctx.buffs?.DebugTemplarShellCount} (want 2: Templar + ally).");
                yield return ctx.EndAndWaitForExpired("shieldWall", null, 0f);
            }

            // Ending the ally's cover status ends the link: it retracts, then the ward dissolves.
            simulationRunner.SubmitCommand(new SetStatusCommand(ctx.ally, "cover", 0d));
            float endAt = Time.time;
            yield return ctx.CaptureShot("cover-end-retract", endAt, CoverLinkPhases.RetractSeconds);
            yield return ctx.CaptureShot("cover-end-gone", endAt, CoverLinkPhases.EndSeconds + 0.2f);

            simulationRunner.EventsDrained -= ctx.OnEventsDrained;
            WriteUnitBoxes(outputDirectory, ctx.templarBoxes, "unit-bbox.json");
            WriteTemplarCoverBoxes(outputDirectory, "ally", ctx.allyBoxes);
            RestoreCaptureCovers();
        }

        /// <summary>
        /// Templar VFX combo (--combo=a|b|c|d, default a): the Templar beside the dummy holds one of
        /// its effects and casts a second on top (a: Shield Wall + Mirror Shield; b: Shield Block +
        /// Iron Will; c: Parry + Sharpen and d: Flurry + Berserk, both with the two-handed sword);
        /// the layered pair is shot at fixed ages from the second status landing, then both are
        /// cleared. The Templar's boxes go to unit-bbox.json.
        /// </summary>
        private IEnumerator CaptureTemplarVfxCombo(string outputDirectory)
        {
            const string flag = "-visualSmokeTemplarVfxCombo";
            string combo = TemplarComboArg() ?? "a";
            if (combo != "a" && combo != "b" && combo != "c" && combo != "d")
            {
                Debug.LogWarning($"VisualSmokeController: {flag} needs --combo=a|b|c|d (got {combo}) - skipping.");
                yield break;
            }
            if (!TemplarBesideDummyReady(flag))
            {
                yield break;
            }

            yield return TemplarStepBesideDummy(flag, redrawnArt: true);
            TemplarActivationContext ctx = NewTemplarActivationContext(outputDirectory);
            string[] pair = combo == "a" ? new[] { "shieldWall", "mirrorShield" }
                : combo == "b" ? new[] { "shieldBlock", "ironWill" }
                : combo == "c" ? new[] { "parry", "sharpen" }
                : new[] { "flurry", "berserk" };
            if (combo == "c" || combo == "d")
            {
                simulationRunner.SubmitCommand(new SwitchHeldItemCommand(ctx.playerId, "twoHandSword"));
                yield return new WaitForSecondsRealtime(1f);
            }
            simulationRunner.EventsDrained += ctx.OnEvents;
            yield return VfxShot(outputDirectory, $"clear-p-{combo}", Time.time, 0.1f, ctx.boxes, true);

            foreach (string statusId in pair)
            {
                // The first effect settles before the second is cast on top of it.
                if (statusId == pair[1])
                {
                    yield return new WaitForSecondsRealtime(0.9f);
                }

                yield return CastUntilStatusApplied(ctx, statusId, $"{flag} combo {combo}: ");
            }
            float t0 = MarkedTimeOrNow(ctx.appliedAt, pair[1]);
            foreach (float age in new[] { 0.3f, 1.2f, 2.5f })
            {
                yield return VfxShot(outputDirectory, $"combo-{combo}-" + age.ToString("0.0#", CultureInfo.InvariantCulture), t0, age, ctx.boxes, true);
            }

            foreach (string statusId in pair)
            {
                simulationRunner.SubmitCommand(new SetStatusCommand(ctx.playerId, statusId, 0d));
            }

            yield return VfxShot(outputDirectory, $"combo-{combo}-cleared", Time.time, 0.5f, ctx.boxes, true);
            TemplarActivationDone(ctx);
        }

        /// <summary>
        /// The Ascetic combos' start: false, logged, without an offline simulation or for a
        /// <paramref name="combo"/> other than a|b|c|d; else the redrawn art set, and the player
        /// plays the Ascetic (its Spirit skills, Nirvana's Judgment).
        /// </summary>
        private bool AsceticComboReady(string flag, string combo)
        {
            if (simulationRunner == null || simulationRunner.Sim == null)
            {
                Debug.LogWarning($"VisualSmokeController: {flag} requested but there is no offline simulation - skipping.");
                return false;
            }
            if (combo != "a" && combo != "b" && combo != "c" && combo != "d")
            {
                Debug.LogWarning($"VisualSmokeController: {flag} unknown --combo={combo}.");
                return false;
            }
            if (tuningPanel != null)
            {
                tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            }

            for (int cycles = 0; prepPanel != null && prepPanel.CurrentClassId != "Ascetic" && cycles < 8; cycles++)
            {
                prepPanel.DebugCycleClass();
            }

            return true;
        }

        /// <summary>
        /// The Ascetic combos' Flash: <paramref name="casterId"/> Flashes to <paramref name="target"/>;
        /// up to 5 s for the teleport stamp <paramref name="teleAt"/> reads (logged when
        /// <paramref name="what"/> never teleports), then flash-0.05/0.3/1 are shot from it, or from now.
        /// </summary>
        private IEnumerator FlashShots(string flag, string what, EntityId casterId, Cell target, Func<float> teleAt, Func<string, float, float, IEnumerator> captureAt)
        {
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(casterId, "flash", target));
            for (float waited = 0f; float.IsNaN(teleAt()) && waited < 5f; waited += Time.deltaTime)
            {
                yield return null;
            }

            if (float.IsNaN(teleAt()))
            {
                Debug.LogWarning($"VisualSmokeController: {flag} {what} never teleported.");
            }

            foreach (float at in new[] { 0.05f, 0.3f, 1f })
            {
                yield return captureAt("flash-" + at.ToString("0.0#", CultureInfo.InvariantCulture), float.IsNaN(teleAt()) ? Time.time : teleAt(), at);
            }
        }

        /// <summary>
        /// The Ascetic combos' end: <paramref name="onEvents"/> detached, the measured unit's boxes
        /// written to unit-bbox.json and the other unit's to unit-bbox-other.json; 0.5 s later the
        /// camera gets its earlier target back and the focus is dropped.
        /// </summary>
        private IEnumerator EndAsceticCombo(string outputDirectory, Action<IReadOnlyList<ISimEvent>> onEvents, List<KeyValuePair<string, int[]>> measuredBoxes,
            List<KeyValuePair<string, int[]>> otherBoxes, Transform previousTarget, GameObject focus)
        {
            simulationRunner.EventsDrained -= onEvents;
            CantorWriteBoxFile(outputDirectory, "unit-bbox.json", measuredBoxes);
            CantorWriteBoxFile(outputDirectory, "unit-bbox-other.json", otherBoxes);
            yield return new WaitForSecondsRealtime(0.5f);
            cameraRig.target = previousTarget;
            Destroy(focus);
        }
    }
}
