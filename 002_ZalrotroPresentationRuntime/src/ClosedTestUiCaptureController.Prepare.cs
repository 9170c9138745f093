using System.Collections;
using System.Linq;
using UnityEngine;
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Match;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Review tool, not shipping code: renders the online skill bar over a REAL
    /// simulation (Closed Test content) so the state tracks flow exactly the way they
    /// do in a match, then saves screenshots from a known sequence.
    ///
    /// The sequence: idle class bar; the global sweep after a cast; a rejected press's
    /// flash; cooldown plus delay; the chips (buff and debuff); then sudden death.
    /// </summary>
    public sealed partial class ClosedTestUiCaptureController : MonoBehaviour
    {
        /// <summary>
        /// Waits run in a fixed order: the roster and Active phase must exist before any entity
        /// lookup, so the shots never catch a half-populated party strip.
        /// </summary>
        private IEnumerator Prepare()
        {
            yield return WaitReady();
            yield return WaitUntil(() => hud.CurrentView.Known, 120f, "first phase event");
            yield return WaitUntil(() => simulationRunner.Roster.Count >= 5, 60f, "the roster");
            yield return WaitUntil(() => hud.CurrentView.Phase == MatchPhase.Round, 120f, "round 1");
            // Let an Active snapshot land so the bar reads the round as Active.
            yield return new WaitForSecondsRealtime(2f);
            yield return Shot("party_4live");
            // One mate down, so the strip's dead state shows too.
            EntityId downed = default;
            foreach (var entry in simulationRunner.Roster)
                if (entry.PlayerId == 5) downed = entry.EntityId;
            simulationRunner.SubmitCommand(new SetHealthCommand(downed, 0));
            yield return new WaitForSecondsRealtime(1.5f);
            yield return Shot("party_1down");
            Application.Quit();
        }

        private IEnumerator PrepareTwoRoundsAsGarm()
        {
            var prep = FindFirstObjectByType<PrepUiController>();
            yield return WaitPrepPanel(prep);
            float openedAt = Time.realtimeSinceStartup;

            // Only the client whose network player id is 2 chats and submits a loadout; every
            // other client skips straight to the shared ready time.
            if (simulationRunner.NetworkPlayerId == 2)
            {
                // Hold the prep panel open past the two-second stay-quiet window before saying
                // anything into the lobby chat.
                while (Time.realtimeSinceStartup - openedAt < 2.5f) yield return null;
                simulationRunner.Network.SubmitChat(ChatChannel.Team,
                    "Staff and Shield for me, hold the line");
                while (Time.realtimeSinceStartup - openedAt < 6f) yield return null;

                simulationRunner.SubmitCommand(new SubmitLoadoutCommand(
                    simulationRunner.LocalEntityId,
                    20, 5));
            }

            while (Time.realtimeSinceStartup - openedAt < 11f) yield return null;
            simulationRunner.SubmitReadyToggle();
            yield return WaitUntil(() => hud.CurrentView.Phase == MatchPhase.Round, 90f, "the round");
            yield return new WaitForSecondsRealtime(3f);
            Application.Quit();
        }

        private IEnumerator PrepareTwoRoundsForSpectator()
        {
            var prep = FindFirstObjectByType<PrepUiController>();
            yield return WaitPrepPanel(prep);
            yield return new WaitForSecondsRealtime(2f);

            simulationRunner.SubmitReadyToggle();
            // Round 1 must be under way before anyone is killed.
            yield return WaitUntil(() => hud.CurrentView.Phase == MatchPhase.Round, 60f, "round 1");
            yield return new WaitForSecondsRealtime(2f);
            foreach (var entry in simulationRunner.Roster)
            {
                if (entry.PlayerId == 3 || entry.PlayerId == 4)
                    simulationRunner.SubmitCommand(new SetHealthCommand(entry.EntityId, 0));
            }
            // The local player is killed along with players 3 and 4, so round 2's prep panel is
            // seen as a dead follower.
            simulationRunner.SubmitCommand(new SetHealthCommand(simulationRunner.LocalEntityId, 0));

            yield return WaitUntil(() => hud.CurrentView.Phase == MatchPhase.Prep,
                30f, "prep 2");
            // A missing ready count becomes "panel-missing", which fails the "0/" prefix test, so
            // the wait keeps going until the count is actually known.
            yield return WaitUntil(
                () => simulationRunner.HudMode == HudMode.DeadFollower && prep.IsPanelShown &&
                      (string.IsNullOrEmpty(prep.View.ReadyCountText) ? "panel-missing" : prep.View.ReadyCountText)
                      .StartsWith("0/"),
                20f, "the prep panel as a dead follower");
            yield return new WaitForSecondsRealtime(1.5f);
            Debug.Log($"ClosedTestUiCaptureController: prep[r2] role={simulationRunner.Network.Role} " +
                      $"panelShown={prep.IsPanelShown} mode={simulationRunner.HudMode} " +
                      $"count='{prep.View.ReadyCountText}'");
            yield return Shot("round2_dead_player_prep");

            InjectFourMates(prep);

            yield return Shot("round2_banner_four_mates_injected");
            // Picks the first held item of the assigned class; First throws if the class has none.
            prep.ChooseHeldItem(simulationRunner.Classes[simulationRunner.Network.AssignedClassId]
                .HeldItems.First().Id);
            yield return new WaitForSecondsRealtime(1f);

            simulationRunner.SubmitReadyToggle();
            float readySeen = Time.realtimeSinceStartup;
            // Requiring more than 42 seconds remaining shows the wait ended at a fresh round
            // start, not late in an old round.
            yield return WaitUntil(
                () => hud.CurrentView.Phase == MatchPhase.Round && hud.CurrentView.RemainingSeconds > 42f,
                20f, "round 2 after the dead player's Ready");
            Debug.Log($"ClosedTestUiCaptureController: prep[r2-ready] roundStartedAfter=" +
                      $"{Time.realtimeSinceStartup - readySeen:0.00}s remaining=" +
                      $"{hud.CurrentView.RemainingSeconds:0.0}s");
            yield return new WaitForSecondsRealtime(1f);
            Application.Quit();
        }

        private IEnumerator CaptureSkillBar()
        {
            yield return WaitSkillBar();
            var localId = simulationRunner.LocalEntityId;
            yield return WaitUntil(() => simulationRunner.Roster.Count >= 5, 90f, "first phase event");
            simulationRunner.SubmitCommand(new SubmitLoadoutCommand(localId, 12, 8));
            yield return WaitUntil(() => hud.CurrentView.Phase == MatchPhase.Round, 90f, "round 1");
            yield return new WaitForSecondsRealtime(2f);
            yield return Shot("idle");
            // With no command-line arguments the sequence casts "unweave" at the ground; only that
            // skill runs the warlock-only steps below.
            var castKind = GetArg("-uiSkill") ?? "unweave";
            var castType = GetArg("-uiSkillKind") ?? "ground";
            var warlockKit = castKind == "unweave";
            if (castType == "ground")
                CastAtOffset(castKind, 3, 0);
            else if (castType == "self")
                simulationRunner.SubmitCommand(new CastSelfSkillCommand(localId, castKind));
            else
                simulationRunner.SubmitCommand(new CastSkillCommand(localId, castKind, localId));
            // Only the warlock kit is known to show a cast delay, so other kits wait a fixed 1.2
            // seconds instead of polling the fraction.
            if (warlockKit)
                yield return WaitUntil(
                    () => _bar.Model.DelayFraction is > 0.2f,
                    8f, $"skill delay after {castKind}");
            else
                yield return new WaitForSecondsRealtime(1.2f);
            yield return new WaitForSecondsRealtime(0.6f);
            yield return Shot("after_cast_global_sweep");
            if (warlockKit)
            {
                // A second unweave, its cooldown still running once the short delay is over, is
                // expected to be refused, which flashes its slot.
                CastAtOffset("unweave", 5, 0);
                yield return WaitUntil(() => _bar.Model.State.Any(slot => slot.Flash),
                    2f, "rejected flash");
                yield return new WaitForSecondsRealtime(0.05f);
                yield return Shot("rejected_flash");
            }
            // The pattern matches a fraction of exactly 0 or at least 0.05, so the loop ends once
            // the delay is over or close enough to it.
            yield return WaitUntil(
                () => _bar.Model.DelayFraction is (0f or >= 0.05f),
                10f, "delay over");
            if (warlockKit)
            {
                CastAtOffset("mudsnare", 3, 3);
                yield return WaitUntil(() => _bar.Model.TryGetIndex("mudsnare", out int mud) && _bar.Model.State[mud].CooldownSeconds > 0d,
                    5f, "mudsnare cooldown");
                yield return new WaitForSecondsRealtime(0.8f);
                yield return Shot("cooldown_plus_delay");
            }
            yield return WaitUntil(
                () => _bar.Model.DelayFraction is (0f or >= 0.05f),
                10f, "delay over again");
            // Self-buff and a slow-move debuff on the LOCAL player only: a player's own statuses
            // are never hidden, so these chips show regardless of the fog state.
            if (warlockKit)
                simulationRunner.SubmitCommand(new CastSelfSkillCommand(localId, "overcharge"));
            simulationRunner.SubmitCommand(new SetStatusCommand(localId, "slowMove", 20d));
            yield return WaitUntil(() => _bar.Chips.Count > 0,
                6f, "buff and debuff chips");
            // The skill is armed through the input path, not cast, so the screenshot shows the
            // armed state next to the chips.
            if (_skillInput != null && warlockKit)
                _skillInput.PressSkill("starfall");
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Shot("chips_buff_debuff_armed");
            // Drop the armed cast before the sudden-death frame is taken.
            if (_skillInput != null) _skillInput.ClearArmedSkill();
            // The wait allows up to 90 seconds because sudden death only starts on the match's own
            // timer.
            yield return WaitUntil(() => hud.CurrentView.Phase == MatchPhase.SuddenDeath, 90f, "sudden death");
            yield return new WaitForSecondsRealtime(3.2f);
            yield return Shot("sd_potions_locked");
            Debug.Log("ClosedTestUiCaptureController: online skill bar capture finished.");
            Application.Quit();
        }
    }
}
