/*
 * Drives the running scene through scripted capture sequences, each written as a coroutine. A
 * sequence waits for the match to be ready and in the right phase. It then changes state through
 * ordinary simulation commands (status, health, freeze, move, casts) or through synthetic UI
 * Toolkit events. After each change it pauses on real time, logs the HUD values that matter and
 * takes a named capture with Shot. The sequences share the simulationRunner, hud, _bar and
 * _skillInput fields and the class's wait helpers, and each one ends in Application.Quit, so a
 * process runs just one sequence.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Grid;
using Zalrotro.Simulation.Match;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Dev-only visual-verification rig. It drives the actual runtime scene through
    /// a few states, using normal published commands, and saves captures of each.
    /// </summary>
    public sealed partial class ClosedTestUiCaptureController : MonoBehaviour
    {
        IEnumerator Run()
        {
            // The skill bar must exist before anything else, since every later step reads
            // _bar.View; the two phase waits then block up to 90 seconds each and stop at the
            // first round.
            yield return WaitSkillBar();
            yield return WaitUntil(() => hud.CurrentView.Known, 90f, "first phase event");
            yield return WaitUntil(() => hud.CurrentView.Phase == MatchPhase.Round, 90f, "round 1");
            // WaitForSecondsRealtime ignores Time.timeScale, so every pause here is wall-clock
            // time and holds even if the simulation is slowed or paused.
            yield return new WaitForSecondsRealtime(2f);

            // Arm a skill by tap alone and capture the cast chip.
            _skillInput.PressSkill("unweave");
            // The 0.4-second pause lets the HUD redraw the armed chip before its label is logged
            // and captured.
            yield return new WaitForSecondsRealtime(0.4f);
            Debug.Log($"ClosedTestUiCaptureController: castchip armed='{_skillInput.ArmedSkillId}' " +
                      $"text='{_bar.View.CastChipLabel.text}'");
            yield return Shot("armed");

            // Cast it and capture the chip while casting.
            _skillInput.ClearArmedSkill();
            // The armed state is cleared first, so the chip seen next comes from this cast, aimed
            // three cells along X from the caster, and not from the earlier tap.
            CastAtOffset("unweave", 3, 0);
            yield return new WaitForSecondsRealtime(0.6f);
            Debug.Log($"ClosedTestUiCaptureController: castchip casting text='{_bar.View.CastChipLabel.text}'");
            yield return Shot("casting");

            // …and once it finishes.
            yield return new WaitForSecondsRealtime(2.0f);
            // Only the chip's display style is logged here, which is enough to tell whether it is
            // hidden after the two-second wait.
            Debug.Log("ClosedTestUiCaptureController: castchip idle display=" + _bar.View.CastChip.style.display.value);
            yield return Shot("idle");

            // Three status effects on me through the normal command path, then a delay
            // off the bar, then arm again while the delay chip is up.
            var mine = simulationRunner.LocalEntityId;
            // Each tuple is a status name and a duration in seconds, submitted in this order
            // through the normal command path.
            foreach (var (name, seconds) in new[] {
                ("overcharge", 45.0), ("blessedArms", 120.0), ("slowMove", 20.0)})
            {
                simulationRunner.SubmitCommand(new SetStatusCommand(mine, name, seconds));
            }

            // The wait passes once two chips exist, so the later capture may show two or all three
            // of the effects just set.
            yield return WaitUntil(() => _bar.Chips.Count >= 2, 6f, "2+ status chips");
            CastAtOffset("unweave", 3, 0);
            // This second cast raises the delay chip; the wait polls its display style for up to
            // eight seconds.
            yield return WaitUntil(() => _bar.View.DelayChip.style.display.value !=
                                          DisplayStyle.None, 8f, "delay chip");
            _skillInput.PressSkill("unweave"); // arm while the delay chip is up
            // Yielding null waits one frame, so the new press is reflected in the labels before
            // they are logged.
            yield return null;
            // Both chips' worldBound rectangles are logged so their layout can be compared while
            // both are visible at once.
            Debug.Log($"ClosedTestUiCaptureController: castchip armed-in-delay cast='{_bar.View.CastChipLabel.text}' " +
                      $"delay={_bar.View.DelayChip.style.display.value} chips={_bar.Chips.Count} " +
                      $"castRect={_bar.View.CastChip.worldBound} delayRect={_bar.View.DelayChip.worldBound}");
            yield return Shot("armed_delay");

            Application.Quit();
        }

        // --- Online: free-for-all --------------------------------------

        /// <summary>
        /// The FFA clean-room: the bar mid-round, after a kill, the scoreboard forced
        /// open, the respawn overlay and its protected state once I die, then more
        /// kills until the match ends, and the end screen.
        /// </summary>
        IEnumerator RunOnlineFfa()
        {
            yield return WaitReady();

            var mySelf = simulationRunner.LocalEntityId;
            var pvp = FindFirstObjectByType<PvpModesHudController>();
            Debug.Log($"ClosedTestUiCaptureController: online-ffa me={mySelf.Value} pvpHud={pvp != null} " +
                      $"mode={simulationRunner.Network?.Score?.Mode}");
            // The property pattern is false while Network or Score is null, so the wait simply
            // keeps polling until an FFA score arrives.
            yield return WaitUntil(() => simulationRunner.Network?.Score is { Mode: MatchMode.FreeForAll },
                120f, "an FFA MatchScore");
            // At least five roster entries are needed because the kills below target players 2, 3
            // and 4 by player id.
            yield return WaitUntil(() => simulationRunner.Roster.Count >= 5, 30f, "the roster");
            yield return WaitUntil(() => hud.CurrentView.Phase == MatchPhase.Round,
                120f, "the round");
            yield return new WaitForSecondsRealtime(1.5f);

            FfaLog(pvp, "start");
            yield return Shot("ffa_bar");

            // Linear search of the roster; with no matching player id it returns the default
            // EntityId.
            EntityId EntityOfPlayer(int playerId)
            {
                foreach (var entry in simulationRunner.Roster)
                {
                    if (entry.PlayerId == playerId) return entry.EntityId;
                }
                return default;
            }

            // The kill counter is passed as a delegate, so KillPlayer can read the current
            // own-kill count whenever it needs to rather than a fixed number.
            int KillCount() => OwnKills();

            // 1) a first kill.
            yield return KillPlayer(EntityOfPlayer(2), mySelf, KillCount);
            yield return new WaitForSecondsRealtime(0.5f);
            FfaLog(pvp, "after_kill");
            yield return Shot("ffa_bar_after_kill");

            // 2) the board: scoreboard forced open over the same moment.
            pvp.ForceScoreboard = true;
            // The board is held open by the flag for half a second so the capture shows it over
            // the state just after the kill.
            yield return new WaitForSecondsRealtime(0.5f);
            FfaLog(pvp, "scoreboard");
            yield return Shot("ffa_scoreboard");
            // Resetting the flag returns the board to its normal behaviour for the later captures.
            pvp.ForceScoreboard = false;

            // 3) the respawn: I drop to zero health, then the overlay and its protected chip.
            simulationRunner.SubmitCommand(new SetHealthCommand(mySelf, 0));
            // The respawn state is polled from the FFA HUD; the overlay and then the protected
            // state are each awaited before their captures.
            yield return WaitUntil(() => pvp.RespawnStateNow.Waiting, 15f, "the respawn overlay");
            yield return new WaitForSecondsRealtime(1.2f);
            FfaLog(pvp, "dead");
            yield return Shot("ffa_respawn_overlay");
            yield return WaitUntil(() => pvp.RespawnStateNow.Protected, 20f, "the protected chip");
            yield return new WaitForSecondsRealtime(0.4f);
            FfaLog(pvp, "protected");
            yield return Shot("ffa_protected_shimmer");

            // 4) the end: more kills until the match ends, else the match timer.
            foreach (var playerId in new[] { 3, 4, 2, 3, 4 })
            {
                // Checked before each kill, so the loop stops as soon as the server reports a
                // match end instead of attacking into the end screen.
                if (simulationRunner.Network.MatchEnd != null)
                {
                    break;
                }
                yield return KillPlayer(EntityOfPlayer(playerId), mySelf, KillCount);
            }
            // If the five kills did not end the match, this wait falls back to the match timer,
            // allowing up to 120 seconds.
            yield return WaitUntil(() => simulationRunner.Network.MatchEnd != null,
                120f, "the match end (timer)");
            yield return new WaitForSecondsRealtime(1f);
            FfaLog(pvp, "end");
            yield return Shot("ffa_end_screen");

            Debug.Log("ClosedTestUiCaptureController: online-ffa capture finished.");
            Application.Quit();
        }

        /// <summary>
        /// The dead-follow clean-room: die, follow a living player, switch the follow
        /// by a portrait click, then show a portrait disc marked offline.
        /// </summary>
        IEnumerator RunOnlineDeadFollow()
        {
            // Waits for a round with five roster entries before the HUD controllers are looked up.
            yield return WaitMatchRound(5);
            var mode = FindFirstObjectByType<ViewerModeController>();
            var roster = FindFirstObjectByType<RosterHudController>();

            var net = simulationRunner.Network;
            var me = simulationRunner.LocalEntityId;
            Debug.Log($"ClosedTestUiCaptureController: dead-follow alive {ViewerLog(mode, roster)}");
            yield return Shot("alive_full_hud");

            simulationRunner.SubmitCommand(new SetHealthCommand(me, 0));
            // Dropping to zero health should switch the viewer mode to dead follower; the next
            // wait then needs a followed entity before reading it.
            yield return WaitUntil(() => mode.Mode == HudMode.DeadFollower,
                20f, "dead follower role");
            yield return WaitUntil(() => net.FollowedEntityId.HasValue,
                10f, "the watching label");
            yield return new WaitForSecondsRealtime(1.2f);

            // Safe to read Value here because the previous wait only ends once FollowedEntityId
            // has a value.
            var first = net.FollowedEntityId.Value;
            Debug.Log($"ClosedTestUiCaptureController: dead-follow watching {ViewerLog(mode, roster)}");
            yield return Shot("dead_watching");

            // First picks the first roster entry that is not the current target and whose snapshot
            // shows positive health; it throws InvalidOperationException if no such player exists.
            var other = simulationRunner.Roster.First(entry => entry.EntityId != first &&
                simulationRunner.TryGetEntitySnapshot(entry.EntityId, out var s) && s.CurrentHp > 0);
            var portraits = roster.LeftPortraits;
            var sent = false;
            for (var i = 0; i < portraits.Count; i++)
            {
                var disc = portraits.DiscAt(i);
                // Each portrait disc carries its player id as a boxed int in userData, and only
                // discs matching the chosen player get the synthetic click.
                if (disc.userData is int playerId && playerId == other.PlayerId)
                {
                    // The pooled ClickEvent is returned to its pool when the using block disposes
                    // it.
                    using (var click = ClickEvent.GetPooled())
                    {
                        click.target = disc;
                        disc.SendEvent(click);
                    }
                    sent = true;
                }
            }
            Debug.Log($"ClosedTestUiCaptureController: dead-follow portrait click on player {other.PlayerId} " +
                      $"sent={sent} clickable={portraits.DiscAt(0).pickingMode}");
            // The comparison lifts EntityId to the nullable type, so it stays false while nothing
            // is followed.
            yield return WaitUntil(() => net.FollowedEntityId == other.EntityId, 10f, "the follow switch");
            yield return new WaitForSecondsRealtime(1.2f);
            Debug.Log($"ClosedTestUiCaptureController: dead-follow switched {ViewerLog(mode, roster)}");
            yield return Shot("follow_switched");

            // The offline look is applied only in the UI, by adding the class and showing the plug
            // on the last disc; no simulation state changes.
            var lastDisc = portraits.DiscAt(portraits.Count - 1);
            lastDisc.EnableInClassList("disc-offline", true);
            lastDisc.Plug.style.display = DisplayStyle.Flex;
            yield return new WaitForSecondsRealtime(0.3f);
            yield return Shot("disc_offline_injected");

            Debug.Log("ClosedTestUiCaptureController: online-dead-follow capture finished.");
            Application.Quit();
        }

        /// <summary>
        /// Healing an ally out of range: walk away from the mate, drop the mate to a
        /// third of its health, arm the heal, click the mate's frame and wait for the heal.
        /// </summary>
        IEnumerator RunHealFromAfar()
        {
            yield return WaitReady();
            yield return WaitUntil(() => hud.CurrentView.Known, 120f, "first phase event");
            yield return WaitUntil(() => simulationRunner.Roster.Count >= 5, 60f, "the roster");
            yield return WaitUntil(() => hud.CurrentView.Phase == MatchPhase.Round, 120f, "round 1");

            // The skill input controller is looked up here because this sequence does not go
            // through WaitSkillBar.
            _skillInput = FindFirstObjectByType<SkillInputController>();
            var roster = FindFirstObjectByType<RosterHudController>();
            var mate = default(EntityId);
            // If several entries had player id 2 the last would win; with none, mate stays the
            // default EntityId.
            foreach (var entry in simulationRunner.Roster)
            {
                if (entry.PlayerId == 2)
                {
                    mate = entry.EntityId;
                }
            }
            var me = simulationRunner.LocalEntityId;
            // The return value is ignored, so mateStart stays default if no snapshot is found.
            simulationRunner.TryGetEntitySnapshot(mate, out var mateStart);

            // Tries four targets 14 cells from the mate's starting cell, waiting seven seconds
            // after each move, and stops at the first spot more than 10 cells away.
            foreach (var (dx, dy) in new[] { (14, 0), (-14, 0), (0, 14), (0, -14) })
            {
                simulationRunner.SubmitCommand(new MoveCommand(me,
                    new Cell(mateStart.CurrentCell.X + dx, mateStart.CurrentCell.Y + dy)));
                yield return new WaitForSecondsRealtime(7f);
                simulationRunner.TryGetEntitySnapshot(me, out var mySnapshot);
                simulationRunner.TryGetEntitySnapshot(mate, out var theirSnapshot);
                // Distance is the larger of the two axis gaps: me at (20,5) and the mate at (6,3)
                // gives max(14,2) = 14, which ends the loop.
                var distance = Mathf.Max(
                    Mathf.Abs(mySnapshot.CurrentCell.X - theirSnapshot.CurrentCell.X),
                    Mathf.Abs(mySnapshot.CurrentCell.Y - theirSnapshot.CurrentCell.Y));
                Debug.Log($"ClosedTestUiCaptureController: hp06 distance={distance}");
                if (distance > 10)
                {
                    break;
                }
            }

            simulationRunner.TryGetEntitySnapshot(mate, out var mateSnapshot);
            // Integer division rounds down, so a MaxHp of 100 sets the mate to 33.
            simulationRunner.SubmitCommand(new SetHealthCommand(mate, mateSnapshot.MaxHp / 3));
            yield return new WaitForSecondsRealtime(1.5f);

            _skillInput.PressSkill("heal");
            Debug.Log("ClosedTestUiCaptureController: hp06 armed=" + _skillInput.ArmedSkillId);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return Shot("armed_far");

            var frame = roster.Frames.FrameAt(0);
            // An IMGUI left-button mouse-down Event is the source from which the pooled
            // PointerDownEvent is built.
            var press = new UnityEngine.Event { type = UnityEngine.EventType.MouseDown, button = 0 };
            using (var pointerDown = PointerDownEvent.GetPooled(press))
            {
                // The synthetic pointer-down goes to the first frame in the roster frames list,
                // with the heal already armed.
                pointerDown.target = frame;
                frame.SendEvent(pointerDown);
            }
            Debug.Log("ClosedTestUiCaptureController: hp06 clicked, armed now=" + (_skillInput.ArmedSkillId ?? "none"));
            yield return new WaitForSecondsRealtime(0.8f);
            yield return Shot("walking");

            // Passes once the mate's health rises above the third set earlier, allowing up to 10
            // seconds for the walk and the heal.
            yield return WaitUntil(() => simulationRunner.TryGetEntitySnapshot(mate, out var healed) &&
                                         healed.CurrentHp > mateSnapshot.MaxHp / 3, 10f, "ally healed");
            yield return new WaitForSecondsRealtime(0.3f);
            simulationRunner.TryGetEntitySnapshot(mate, out var after);
            Debug.Log($"ClosedTestUiCaptureController: hp06 mate hp {mateSnapshot.MaxHp / 3} -> {after.CurrentHp}");
            yield return Shot("healed");

            Application.Quit();
        }

        /// <summary>
        /// Everything at once: five status effects and a freeze on me, a wounded
        /// player, and an armed skill.
        /// </summary>
        IEnumerator RunCombinedHud()
        {
            yield return WaitReady();
            yield return WaitUntil(() => hud.CurrentView.Known, 120f, "first phase event");
            yield return WaitUntil(() => simulationRunner.Roster.Count >= 5, 60f, "the roster");
            yield return WaitUntil(() => hud.CurrentView.Phase == MatchPhase.Round, 120f, "round 1");

            _skillInput = FindFirstObjectByType<SkillInputController>();
            var mine = simulationRunner.LocalEntityId;
            // Five timed status effects are applied to the local entity, each with its duration in
            // seconds.
            foreach (var (name, seconds) in new[] {
                ("overcharge", 45.0), ("blessedArms", 120.0), ("divineHaste", 30.0),
                ("ironWill", 15.0), ("slowMove", 20.0)})
            {
                simulationRunner.SubmitCommand(new SetStatusCommand(mine, name, seconds));
            }
            // The freeze lasts 25 seconds and is submitted after the status effects.
            simulationRunner.SubmitCommand(new SetFrozenCommand(mine, 25.0));
            foreach (var entry in simulationRunner.Roster)
            {
                // Only player 3 is wounded, and only when its snapshot is found; it is set to half
                // its maximum health, rounded down.
                if (entry.PlayerId == 3 && simulationRunner.TryGetEntitySnapshot(entry.EntityId, out var snapshot))
                {
                    simulationRunner.SubmitCommand(new SetHealthCommand(entry.EntityId, snapshot.MaxHp / 2));
                }
            }
            yield return new WaitForSecondsRealtime(1.5f);

            // The skill is armed last, so the capture shows the armed state on top of the
            // statuses, the freeze and the wounded player.
            _skillInput.PressSkill("starfall");
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Shot("combined");

            Application.Quit();
        }
    }
}
