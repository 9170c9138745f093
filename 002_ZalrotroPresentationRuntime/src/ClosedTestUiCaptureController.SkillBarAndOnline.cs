/*
 * Drives scripted UI capture runs: each coroutine waits for the scene to be ready, sends commands
 * to the simulation (moves, casts, class change, health set to zero), polls HUD or snapshot state
 * through WaitUntil, takes screenshots at each stage, and then quits the application. The logging
 * helpers write skill bar model values, world-space UI measurements and roster HUD values to the
 * Unity log next to those screenshots. WaitSkillBar fills _bar and _skillInput, and LogSkillBar
 * does nothing until that has happened. In the online runs both clients execute the same
 * coroutine, and the network player id decides which role each one plays.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Grid;
using Zalrotro.Simulation.Match;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;
using Image = UnityEngine.UI.Image;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class ClosedTestUiCaptureController : MonoBehaviour
    {
        /// <summary>
        /// Runs WaitReady first, then polls once per frame until a SkillBarController with both a
        /// Model and a View exists. Only _bar is looked up again inside the loop, and the loop has
        /// no timeout of its own.
        /// </summary>
        private IEnumerator WaitSkillBar()
        {
            yield return WaitReady();
            _bar = Object.FindFirstObjectByType<SkillBarController>();
            _skillInput = Object.FindFirstObjectByType<SkillInputController>();
            while (_bar == null || _bar.Model == null || _bar.View == null)
            {
                yield return null;
                _bar = Object.FindFirstObjectByType<SkillBarController>();
            }

            // SubscribeLog runs at least twenty frames after a complete bar was found, so the
            // ready message comes after those frames.
            for (int i = 0; i < 20; i++)
            {
                yield return null;
            }

            SubscribeLog();
            Debug.Log($"ClosedTestUiCaptureController: skill bar ready, {_bar.Model.Slots.Count} slots.");
        }

        /// <summary>
        /// The model state without the picture: where the bar is and how much of the panel
        /// it covers.
        /// </summary>
        private void LogSkillBar()
        {
            // Returns without logging while the bar or either of its parts is null, so a call made
            // before WaitSkillBar completes prints nothing.
            if (_bar == null || _bar.Model == null || _bar.View == null)
            {
                return;
            }

            SkillBarModel m = _bar.Model;
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            // Delay seconds and fraction are printed with two decimals. Any chip whose polarity is
            // not Buff is labelled "(debuff)".
            s.Append($"ClosedTestUiCaptureController: skillbar delay={m.DelaySeconds:0.00}s({m.DelayFraction:0.00}) src={m.DelaySourceSkillId} hp={m.HpPotion.CountText} sp={m.SpPotion.CountText} locked={m.HpPotion.Locked} chips=[");
            foreach (StatusChip c in _bar.Chips)
            {
                s.Append(c.Label).Append(c.Polarity == StatusPolarity.Buff ? "(buff) " : "(debuff) ");
            }

            s.Append("] slots:");
            // Active slots only: an idle one carries no signal.
            for (int i = 0; i < m.State.Count; i++)
            {
                SkillSlotState st = m.State[i];
                // A slot is printed when any of the six flags is set. Disabled has no tag of its
                // own, so a slot that is only disabled shows its delay and cooldown numbers with
                // no marker.
                if (st.DelayActive || st.CooldownActive || st.Armed || st.Flash || st.Dim || st.Disabled)
                {
                    s.Append($" {st.SkillId}{{delay={st.DelayFraction:0.00} cd={st.CooldownSeconds:0.0}s({st.CooldownFraction:0.00}){(st.Armed ? " ARMED" : "")}{(st.Flash ? " FLASH" : "")}{(st.Dim ? " DIM" : "")}}}");
                }
            }

            s.Append($" frame hp={_bar.Frame.HpText} sp={_bar.Frame.SpText}");
            // The footprint: the cluster's bounding box against the panel.
            SkillBarView v = _bar.View;
            // Measures against the bounds of the root's parent, and falls back to the root itself
            // when it has no parent.
            Rect board = (v.Root.parent ?? v.Root).worldBound;
            // The cluster consists of three elements: the parent of the own frame, the parent of
            // the skills panel, and the grandparent of the HP potion cell.
            VisualElement[] pieces = { v.OwnFrame.parent, v.SkillsPanel.parent, v.HpPotion.Cell.parent.parent };
            float minX = float.MaxValue;
            float minY = float.MaxValue;
            float maxX = float.MinValue;
            float maxY = float.MinValue;
            // ownArea adds up the area of each piece, so overlaps are counted twice and gaps are
            // left out. Two 100x50 pieces with a 20px gap between them give ownArea 10000, while
            // their bbox is 220x50 = 11000.
            float ownArea = 0f;
            foreach (VisualElement e in pieces)
            {
                Rect r = e.worldBound;
                minX = Mathf.Min(minX, r.xMin);
                minY = Mathf.Min(minY, r.yMin);
                maxX = Mathf.Max(maxX, r.xMax);
                maxY = Mathf.Max(maxY, r.yMax);
                ownArea += r.width * r.height;
            }

            float sceneArea = board.width * board.height;
            // A panel with no layout yet has zero area, and the division would be meaningless. In
            // that case only the frame values are printed and the cluster part is dropped.
            if (sceneArea > 0f)
            {
                float clusterArea = (maxX - minX) * (maxY - minY);
                s.Append($" cluster panelRect=({board.width:0}x{board.height:0}) bbox=({minX:0},{minY:0} {(maxX - minX):0}x{(maxY - minY):0}) bboxShare={100f * clusterArea / sceneArea:0.0}% panelsShare={100f * ownArea / sceneArea:0.0}%");
                // When status chips exist or the delay chip is displayed, the box keeps the
                // cluster's width and its smallest y moves up to the highest chip. With minY 900,
                // chip yMin 860 and maxY 1000, the height grows from 100 to 140.
                if (v.StatusChips.childCount > 0 || v.DelayChip.resolvedStyle.display != DisplayStyle.None)
                {
                    float chipTop = Mathf.Min(minY, v.StatusChips.worldBound.yMin);
                    if (v.DelayChip.resolvedStyle.display != DisplayStyle.None)
                    {
                        chipTop = Mathf.Min(chipTop, v.DelayChip.worldBound.yMin);
                    }

                    s.Append($" withChipsBboxShare={100f * (maxX - minX) * (maxY - chipTop) / sceneArea:0.0}%");
                }
            }

            Debug.Log(s.ToString());
        }

        /// <summary>The authoritative cell of the inspected client's own entity.</summary>
        private Cell OwnCell()
        {
            // Reads the local entity's snapshot from the runner and returns its current cell. Both
            // OwnCell and the arrival checks in RunOnlineCast depend on it.
            simulationRunner.TryGetEntitySnapshot(simulationRunner.LocalEntityId, out EntitySnapshot snap);
            return snap.CurrentCell;
        }

        /// <summary>Casts at a cell offset from the own entity.</summary>
        private void CastAtOffset(string skillId, int dx, int dy)
        {
            // With the own cell at (10,20) and an offset of (3,0), the cast targets (13,20). The
            // command is always issued for the local entity.
            Cell me = OwnCell();
            Debug.Log($"ClosedTestUiCaptureController: cast {skillId} at ({me.X + dx},{me.Y + dy}) from {me}");
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(simulationRunner.LocalEntityId, skillId, new Cell(me.X + dx, me.Y + dy)));
        }

        /// <summary>
        /// Offline run: casts a ground skill and switches the player class, capturing the skill bar
        /// at each step.
        /// </summary>
        private IEnumerator RunOfflineSkillBar()
        {
            // Each screenshot follows a real-time wait, so a change to timeScale does not shorten
            // it. A delay fraction above zero confirms that the unweave cast was accepted before
            // the after-cast shot is taken.
            yield return WaitSkillBar();
            yield return Shot("offline_idle");
            CastAtOffset("unweave", 3, 0);
            yield return WaitUntil(() => _bar.Model.DelayFraction > 0f, 8f, "skill delay after unweave");
            yield return new WaitForSecondsRealtime(0.6f);
            yield return Shot("offline_after_cast");
            // Switches the local entity's class to Arcanist, and the shot one second later shows
            // the skill bar after the change.
            simulationRunner.SubmitCommand(new SetClassCommand(simulationRunner.LocalEntityId, "Arcanist"));
            yield return new WaitForSecondsRealtime(1f);
            yield return Shot("offline_arcanist");
            Debug.Log("ClosedTestUiCaptureController: offline skill bar capture finished.");
            Application.Quit();
        }

        /// <summary>The caster is network player 1.</summary>
        private bool IsCasterClient => simulationRunner.NetworkPlayerId == 1;

        /// <summary>The other player of the 1v1, by entity kind rather than by id.</summary>
        private bool TryOtherPlayer(out EntitySnapshot other)
        {
            // Returns the first Player snapshot whose id differs from the local one, in
            // AllEntities order. If there is none, it returns false and other is default.
            EntityId own = simulationRunner.LocalEntityId;
            foreach (EntitySnapshot snapshot in simulationRunner.AllEntities)
            {
                if (snapshot.Kind == EntityKind.Player && snapshot.Id.Equals(own) == false)
                {
                    other = snapshot;
                    return true;
                }
            }

            other = default;
            return false;
        }

        /// <summary>
        /// Logs the world-space UI texts, cast bars, player positions and cast markers with their
        /// screen measurements.
        /// </summary>
        private void LogWorldUi(string tag)
        {
            // Without a main camera nothing is projected, so the canvas, player and marker
            // sections are all skipped.
            Camera cam = Camera.main;
            if (cam == null)
            {
                return;
            }

            // Only active world-space canvases whose name starts with CastBar_ or FloatingText_
            // are measured, and screen-space canvases are skipped.
            foreach (Canvas canvas in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (canvas.renderMode != RenderMode.WorldSpace)
                {
                    continue;
                }

                string name = canvas.gameObject.name;
                if (name.StartsWith("CastBar_") || name.StartsWith("FloatingText_"))
                {
                    Text[] texts = canvas.GetComponentsInChildren<Text>();
                    foreach (Text text in texts)
                    {
                        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right in
                        // that order. Corners 0 and 1 are the left edge, so their screen y
                        // difference is the rect's height in pixels, and screenY is the bottom
                        // edge.
                        Vector3[] corners = new Vector3[4];
                        text.rectTransform.GetWorldCorners(corners);
                        Vector3 a = cam.WorldToScreenPoint(corners[0]);
                        Vector3 b = cam.WorldToScreenPoint(corners[1]);
                        Debug.Log($"ClosedTestUiCaptureController: {tag} world-ui '{name}' text='{text.text}' fontSize={text.fontSize} color={text.color} font={(text.font != null ? text.font.name : "null")} rectScreenHeight={Mathf.Abs(b.y - a.y):0.0}px lossyScale={text.transform.lossyScale.x:0.0000} screenY={a.y:0}");
                    }

                    if (name.StartsWith("CastBar_"))
                    {
                        Vector3 pivot = canvas.transform.position;
                        Vector3 screen = cam.WorldToScreenPoint(pivot);
                        // Projects the pivot and a point 1.4 world units along the camera's right
                        // vector. If the pivot lands at x 500 and the offset point at x 570,
                        // screenWidth is 70px.
                        Debug.Log($"ClosedTestUiCaptureController: {tag} cast bar '{name}' at world {pivot} screen ({screen.x:0},{screen.y:0}) screenWidth={Mathf.Abs(cam.WorldToScreenPoint(pivot + cam.transform.right * 1.4f).x - screen.x):0}px");
                    }
                }
            }

            foreach (EntitySnapshot snapshot in simulationRunner.AllEntities)
            {
                if (snapshot.Kind != EntityKind.Player)
                {
                    continue;
                }

                // The feet position is the grid position lifted to the sampled terrain height and
                // then projected to screen space.
                Vector3 feetWorld = GridWorldMapping.CellPositionToWorld(snapshot.Position, simulationRunner.SampleTerrainHeight(snapshot.Position));
                Vector3 feetScreen = cam.WorldToScreenPoint(feetWorld);
                Debug.Log($"ClosedTestUiCaptureController: {tag} player {snapshot.Id.Value} team={snapshot.Team} cell={snapshot.CurrentCell} feetScreen=({feetScreen.x:0},{feetScreen.y:0}) casting={snapshot.CastingSkillId} progress={snapshot.CastProgress:0.00}");
            }

            // Cast circles and landing markers, by object name.
            int circles = 0;
            int markers = 0;
            // This overload leaves out inactive objects. Only direct children of each controller
            // whose names carry the prefix are counted, and the totals go into the summary line.
            foreach (CastCircleController circle in UnityEngine.Object.FindObjectsByType<CastCircleController>(FindObjectsSortMode.None))
            {
                foreach (Transform child in circle.transform)
                {
                    if (child.name.StartsWith("CastCircle_"))
                    {
                        circles++;
                        Debug.Log($"ClosedTestUiCaptureController: {tag} cast circle '{child.name}' at {child.position}");
                    }
                }
            }

            foreach (GroundCastTargetMarkerController marker in UnityEngine.Object.FindObjectsByType<GroundCastTargetMarkerController>(FindObjectsSortMode.None))
            {
                foreach (Transform child in marker.transform)
                {
                    if (child.name.StartsWith("GroundCastTargetMarker_"))
                    {
                        markers++;
                        Debug.Log($"ClosedTestUiCaptureController: {tag} LANDING MARKER '{child.name}' at {child.position}");
                    }
                }
            }

            Debug.Log($"ClosedTestUiCaptureController: {tag} summary castCircles={circles} landingMarkers={markers}");
        }

        /// <summary>
        /// Cast visuals over the real connection: the caster (network player 1) casts a ground skill
        /// toward the enemy, the enemy waits for it, and both capture the cast, the damage numbers
        /// and a miss.
        /// </summary>
        private IEnumerator RunOnlineCast()
        {
            // Both clients run this timeline and pause at the same milestones, so the caster's and
            // the enemy's shots of each stage line up.
            yield return WaitReady();
            EntityId me = simulationRunner.LocalEntityId;
            bool caster = IsCasterClient;
            string role = caster ? "caster" : "enemy";
            Debug.Log($"ClosedTestUiCaptureController: online-cast role={role} me={me.Value} team={simulationRunner.ViewerTeam}");

            // Round 1 must be on before anything is cast.
            yield return WaitUntil(() => hud.CurrentView.Known, 120f, "first phase event");
            yield return WaitUntil(() => hud.CurrentView.Phase == MatchPhase.Round, 120f, "round 1");
            yield return new WaitForSecondsRealtime(1f);

            // The caster moves to (34,46) and the enemy to (34,52), so the two players stand six
            // cells apart along y.
            Cell target = new Cell(34, caster ? 46 : 52);
            simulationRunner.SubmitCommand(new MoveCommand(me, target));
            yield return WaitUntil(() => TryOtherPlayer(out _), 90f, "the other player in view");
            // If the move never reaches the exact target cell, WaitUntil times out after 30
            // seconds and the run quits with a TIMEOUT shot.
            yield return WaitUntil(() => OwnCell().Equals(target), 30f, "arrival");
            yield return new WaitForSecondsRealtime(1.5f);
            yield return Shot(role + "_idle_no_cast");
            LogWorldUi(role + "_idle");

            if (caster)
            {
                yield return new WaitForSecondsRealtime(3f);
                Cell from = OwnCell();
                // The first ice field targets five cells along +x from the caster's own cell.
                simulationRunner.SubmitCommand(new CastSkillAtCellCommand(me, "iceField", new Cell(from.X + 5, from.Y)));
                // The shot is taken once the cast is at least 45% complete. The enemy gets a
                // 30-second timeout because the caster first pauses for three seconds.
                yield return WaitUntil(() => simulationRunner.TryGetEntitySnapshot(me, out EntitySnapshot c) && c.IsCasting && c.CastProgress >= 0.45f, 10f, "own cast half way");
            }
            else
            {
                yield return WaitUntil(() => TryOtherPlayer(out EntitySnapshot o) && o.IsCasting && o.CastProgress >= 0.45f, 30f, "the enemy casting half way");
            }

            yield return Shot(role + "_cast_half_way");
            LogWorldUi(role + "_cast");
            // A missing snapshot on either side counts as not casting, so a vanished entity does
            // not block this wait.
            yield return WaitUntil(() => (!simulationRunner.TryGetEntitySnapshot(me, out EntitySnapshot c0) || c0.IsCasting == false)
                && (!TryOtherPlayer(out EntitySnapshot o0) || o0.IsCasting == false), 20f, "cast over");
            yield return new WaitForSecondsRealtime(0.4f);
            yield return Shot(role + "_cast_over");
            LogWorldUi(role + "_after");

            // The other player's snapshot is taken once here. Both later casts aim at this stored
            // cell even if that player moves afterwards.
            TryOtherPlayer(out EntitySnapshot enemy);

            if (caster)
            {
                // A second cast submitted while the skill delay or the ice field's own cooldown is
                // active would be rejected, so the caster waits for both to reach zero.
                yield return WaitUntil(() => simulationRunner.TryGetEntitySnapshot(me, out EntitySnapshot c) && c.SkillDelayRemainingSeconds <= 0d
                    && PlayerStatusOf(me, "iceField") <= 0d, 20f, "own skill delay over");
                simulationRunner.SubmitCommand(new CastSkillAtCellCommand(me, "iceField", enemy.CurrentCell));
            }

            // Waits for the first damage number, then up to three more real seconds for a third
            // one, whichever comes first.
            yield return WaitUntil(() => CountDamageNumbers() >= 1, 25f, "damage number 1");
            float w0 = 0f;
            while (w0 < 3f && CountDamageNumbers() < 3)
            {
                yield return null;
                w0 += Time.unscaledDeltaTime;
            }

            yield return new WaitForSecondsRealtime(0.1f);
            LogWorldUi(role + "_numbers1");
            yield return Shot(role + "_damage_on_enemy");

            // The numbers must clear before the next phase so that the second count starts from
            // zero and does not include numbers left from the first hit.
            yield return WaitUntil(() => CountDamageNumbers() == 0, 10f, "numbers gone");
            if (!caster)
            {
                // The enemy client fires back only now, so this second round of numbers lands on
                // the caster; a freeze from the field it stood in would refuse the cast.
                yield return WaitUntil(() => simulationRunner.TryGetEntitySnapshot(me, out EntitySnapshot c) && !c.IsFrozen, 10f, "own freeze over");
                simulationRunner.SubmitCommand(new CastSkillAtCellCommand(me, "iceField", enemy.CurrentCell));
            }

            yield return WaitUntil(() => CountDamageNumbers() >= 1, 25f, "damage number 2");
            float w1 = 0f;
            while (w1 < 3f && CountDamageNumbers() < 3)
            {
                yield return null;
                w1 += Time.unscaledDeltaTime;
            }

            yield return new WaitForSecondsRealtime(0.1f);
            LogWorldUi(role + "_numbers2");
            yield return Shot(role + "_damage_on_caster");

            yield return WaitUntil(() => CountDamageNumbers() == 0, 10f, "numbers gone before the Miss look");
            if (TryOtherPlayer(out EntitySnapshot other))
            {
                // The Miss is not produced by the simulation: a Miss number is spawned locally 1.2
                // units above the other player's terrain height, with the scene's camera rig
                // passed in.
                Vector3 spot = GridWorldMapping.CellPositionToWorld(other.Position, simulationRunner.SampleTerrainHeight(other.Position) + 1.2f);
                CameraRigController rig = Object.FindFirstObjectByType<CameraRigController>();
                FloatingDamageNumber.Spawn(DamageNumberSpec.Miss(), spot, rig, 1f);
                yield return new WaitForSecondsRealtime(0.6f);
                LogWorldUi(role + "_miss");
                yield return Shot(role + "_miss_look");
            }

            yield return new WaitForSecondsRealtime(3f);
            Debug.Log("ClosedTestUiCaptureController: online cast capture finished.");
            Application.Quit();
        }

        /// <summary>
        /// Captures the top bar through prep, the countdown, round 1, sudden death, a won round and
        /// a lost round. Round 3 is won or lost depending on _tag, and the run ends with the
        /// match-end screens.
        /// </summary>
        private IEnumerator RunOnline()
        {
            yield return WaitReady();
            // Anchored on the first phase event rather than on wall clock after ready.
            yield return WaitUntil(() => hud.CurrentView.Known, 90f, "first phase event");
            yield return Shot("prep_topbar");
            // Each countdown shot waits until the HUD's remaining seconds fall to a threshold:
            // 2.55, then 1.6, then 0.7. The last two steps each have a five-second timeout.
            yield return WaitUntil(() => hud.CurrentView.Phase == MatchPhase.Prep && hud.CurrentView.RemainingSeconds <= 2.55, 60f, "countdown 3");
            yield return Shot("countdown_3");
            yield return WaitUntil(() => hud.CurrentView.RemainingSeconds <= 1.6, 5f, "countdown 2");
            yield return Shot("countdown_2");
            yield return WaitUntil(() => hud.CurrentView.RemainingSeconds <= 0.7, 5f, "countdown 1");
            yield return Shot("countdown_1");
            yield return WaitUntil(() => hud.CurrentView.Phase == MatchPhase.Round, 10f, "round 1");
            yield return new WaitForSecondsRealtime(3f);
            yield return Shot("round_topbar");

            // Nothing here forces sudden death; the run waits up to 90 seconds for the match to
            // reach that phase.
            yield return WaitUntil(() => hud.CurrentView.Phase == MatchPhase.SuddenDeath, 90f, "sudden death");
            yield return new WaitForSecondsRealtime(0.7f);
            yield return Shot("sd_banner");
            yield return new WaitForSecondsRealtime(2.6f);
            yield return Shot("sd_topbar");

            KillEnemy();
            // Success is read from WinsTeamA reaching 1 after the enemy is killed. Round 2 is read
            // from WinsTeamB after the local player dies.
            yield return WaitUntil(() => hud.CurrentView.WinsTeamA == 1, 10f, "round 1 won");
            yield return new WaitForSecondsRealtime(0.7f);
            yield return Shot("round_won");
            yield return WaitUntil(() => hud.CurrentView.Phase == MatchPhase.Round && hud.CurrentView.RoundNumber == 2, 60f, "round 2");

            // Round 2 is lost.
            yield return new WaitForSecondsRealtime(1.5f);
            KillSelf();
            yield return WaitUntil(() => hud.CurrentView.WinsTeamB == 1, 10f, "round 2 lost");
            yield return new WaitForSecondsRealtime(0.7f);
            yield return Shot("round_lost");
            yield return WaitUntil(() => hud.CurrentView.Phase == MatchPhase.Round && hud.CurrentView.RoundNumber == 3, 60f, "round 3");

            yield return new WaitForSecondsRealtime(1.5f);
            // If _tag contains "loss", the local player dies in round 3 and the match is lost;
            // otherwise the enemy dies.
            if (_tag.Contains("loss"))
            {
                KillSelf();
            }
            else
            {
                KillEnemy();
            }

            yield return WaitUntil(() => hud.CurrentView.MatchWinner != null, 10f, "match end");
            yield return new WaitForSecondsRealtime(0.7f);
            yield return Shot("match_end");
            yield return new WaitForSecondsRealtime(2.6f);
            yield return Shot("match_end_topbar");
            Debug.Log("ClosedTestUiCaptureController: online capture finished.");
            Application.Quit();
        }

        /// <summary>Prints the roster HUD values exactly as the capture run sees them.</summary>
        private void LogRosterHud(string label)
        {
            // P renders portraits as, for example, "AB,CD(dead)(off)". F renders a kill as "Killer
            // [Skill] > Victim", or "Victim fell" when there is no killer.
            static string P(IReadOnlyList<PortraitState> list) => string.Join(",", list.Select((PortraitState p) => p.Abbreviation + (p.Alive ? "" : "(dead)") + (p.Connected ? "" : "(off)")));
            static string F(KillLine l) => l.HasKiller ? l.Killer + " [" + l.Skill + "] > " + l.Victim : l.Victim + " fell";
            RosterHudController r = Object.FindFirstObjectByType<RosterHudController>();
            if (r == null)
            {
                Debug.Log($"ClosedTestUiCaptureController: roster[{label}] no RosterHudController");
                return;
            }

            // Frames are printed as nickname:kind:hp with two decimals, and arrows as
            // label@x,y/angle with all three rounded to whole numbers.
            Debug.Log($"ClosedTestUiCaptureController: roster[{label}] left=[{P(r.LeftPortraitStates)}] right=[{P(r.RightPortraitStates)}] frames=[{string.Join(",", r.FrameStates.Select((TeammateFrameState f) => f.Nickname + ":" + f.Kind + ":" + f.HpFraction.ToString("0.00")))}] arrows=[{string.Join(",", r.ArrowStates.Select((ArrowChipState a) => a.Label + "@" + a.Placement.X.ToString("0") + "," + a.Placement.Y.ToString("0") + "/" + a.Placement.AngleDegrees.ToString("0")))}] feed=[{string.Join(",", r.FeedLines.Select(F))}]");
        }

        /// <summary>
        /// Polls a condition until it holds; on timeout it captures a frame, reports the stall and
        /// quits instead of hanging the run.
        /// </summary>
        private IEnumerator WaitUntil(System.Func<bool> condition, float timeoutSeconds, string what)
        {
            // The timeout uses realtimeSinceStartup, so timeScale does not affect it. The shot
            // name replaces spaces with underscores, so "round 1" becomes "TIMEOUT_round_1", and
            // FrontendShot is used when there is no hud.
            float started = Time.realtimeSinceStartup;
            while (!condition())
            {
                if (Time.realtimeSinceStartup - started > timeoutSeconds)
                {
                    Debug.LogError($"ClosedTestUiCaptureController: timed out waiting for {what}.");
                    if (hud == null)
                    {
                        yield return FrontendShot("TIMEOUT_" + what.Replace(' ', '_'));
                    }
                    else
                    {
                        yield return Shot("TIMEOUT_" + what.Replace(' ', '_'));
                    }

                    Application.Quit();
                    yield break;
                }

                yield return null;
            }
        }

        private void KillSelf()
        {
            Kill(simulationRunner.LocalEntityId);
        }

        private void KillEnemy()
        {
            Team own = simulationRunner.ViewerTeam;
            // Iterates over a copy of AllEntities and kills the first Player that is not on the
            // viewer's team.
            foreach (EntitySnapshot snapshot in simulationRunner.AllEntities.ToList())
            {
                if (snapshot.Kind == EntityKind.Player && snapshot.Team != own)
                {
                    Kill(snapshot.Id);
                    return;
                }
            }

            // When no enemy snapshot is found, the fallback id is 2 if the local id is 1, and 1
            // otherwise. A local id of 5 therefore targets entity 1.
            EntityId other = new EntityId(simulationRunner.LocalEntityId.Value == 1 ? 2 : 1);
            Kill(other);
        }

        private void Kill(EntityId id)
        {
            Debug.Log($"ClosedTestUiCaptureController: admin SetHealth(0) on entity {id.Value}.");
            // Death is forced by submitting a SetHealthCommand that sets the entity's health to
            // zero.
            simulationRunner.SubmitCommand(new SetHealthCommand(id, 0));
        }

        /// <summary>Holds the match for 150 seconds, then quits.</summary>
        private IEnumerator RunOnlineIdleBot()
        {
            // Submits no commands; it only keeps this client in the match for 150 real seconds
            // after ready.
            yield return WaitReady();
            yield return new WaitForSecondsRealtime(150f);
            Application.Quit();
        }
    }
}
