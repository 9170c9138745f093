/*
 * Drives scripted UI capture passes, logging UI state and taking screenshots: a training flow
 * split into lobby, room and return stages, and an online spectator pass over a running match. The
 * training stages run in that order and share `_flowStage`, which is set to 1 just before the
 * lobby pass presses Enter and to 2 before the room pass leaves. On the failing pass, the room
 * stage writes one flag file into `_out` and waits for another before leaving. Each stage sets its
 * own `_shot` start value, and the small predicates and lookups read live state from
 * `simulationRunner`, `hud` and `_bar` every time they are called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalrotro.Server.Net.Match;
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Simulation;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Grid;
using Zalrotro.Simulation.Match;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class ClosedTestUiCaptureController : MonoBehaviour
    {
        private string _tag = "ui01";
        /// <summary>
        /// Read once at type initialisation, so a later change to the environment variable is not
        /// seen; it is null when the variable is unset.
        /// </summary>
        private static readonly string AtlasDir =
            System.Environment.GetEnvironmentVariable("ZALROTRO_BUTTON_ATLAS");
        private static readonly string[] ClickClasses = new[]
        {
            "slot-cell", "pot", "held", "chat-tab", "keys-tab", "key-icon", "key-row",
            "esc-it", "esc-row", "esc-step", "esc-choice", "esc-btn", "portrait-disc",
            "prep-held-card", "prep-mate", "prep-build-card", "prep-step", "prep-btn", "prep-ready-btn",
            "rs-slot-takeable", "rs-class", "rs-seg-btn", "lb-row", "lb-gear", "fe-link", "fe-gear"
        };
        /// <summary>
        /// "normal" and "noglyph" carry the same bit value, so a lookup by bit alone cannot tell
        /// those two states apart.
        /// </summary>
        private static readonly (string State, int Bit)[] AtlasStates =
        {
            ("normal", 0),
            ("hover", 2),
            ("active", 3),
            ("focus", 64),
            ("disabled", 32),
            ("noglyph", 0),
        };
        /// <summary>
        /// Five offsets: the centre first, then the four corners at plus or minus 5 on x and plus
        /// or minus 3 on y.
        /// </summary>
        private static readonly Vec2[] KeyposeSlotOffsets =
        {
            new Vec2(0f, 0f), new Vec2(-5f, -3f), new Vec2(5f, -3f), new Vec2(-5f, 3f), new Vec2(5f, 3f),
        };
        private readonly HashSet<string> _atlased = new HashSet<string>();
        /// <summary>
        /// Keyed by element, so each element holds a single background and visibility pair.
        /// </summary>
        private readonly Dictionary<VisualElement, (StyleColor bg, StyleEnum<Visibility> vis)> _hidden
            = new Dictionary<VisualElement, (StyleColor, StyleEnum<Visibility>)>();
        /// <summary>
        /// Counts the live FloatingDamageNumber objects at the moment of the call; sorting is
        /// skipped because only the count is used.
        /// </summary>
        internal static int CountDamageNumbers() { return FindObjectsByType<FloatingDamageNumber>(FindObjectsSortMode.None).Length; }

        /// <summary>
        /// Training entry at the lobby: the training button's enabled state and tooltip with no
        /// party and with a party up, then the confirm modal with a class and sex picked,
        /// confirmed with Enter.
        /// </summary>
        private IEnumerator RunTrainingFlowLobby(FrontendController fe, string rightCode)
        {
            // The room pass starts at 20 and the return pass at 40, so each stage sets its own
            // starting value here.
            _shot = 0;
            // Seeded before connecting; the modal's SelectedClass is logged later to show which
            // class it opened with.
            LocalProfile.Settings.lastPlayedClassId = "Cantor";
            fe.Title.NicknameField.value = "Lune";
            fe.Title.TestCodeField.value = rightCode;
            // Realtime waits ignore Time.timeScale, so these delays hold even if the game is
            // paused or slowed.
            yield return new WaitForSecondsRealtime(0.3f);
            fe.PressConnect();
            yield return WaitUntil(() => fe.CurrentScreen == FrontendScreen.Lobby, 20f, "lobby screen");
            // Gives the lobby time to settle before the training button's enabled state and
            // tooltip are read.
            yield return new WaitForSecondsRealtime(3.5f);
            var c = FrontendSession.Client;
            Debug.Log($"ClosedTestUiCaptureController: training[lobby] enabled={fe.Lobby.TrainingButton.enabledSelf} tip='{fe.Lobby.TrainingButton.tooltip}'");
            yield return FrontendShot("lobby_training");
            // With a party up the training button is disabled.
            c.PartyCreate();
            // Waits for both a non-null party and a non-empty code, with a timeout of 10 seconds.
            yield return WaitUntil(() => c.Party != null && c.Party.Code.Length > 0, 10f, "party created");
            yield return new WaitForSecondsRealtime(1.0f);
            Debug.Log($"ClosedTestUiCaptureController: training[party] enabled={fe.Lobby.TrainingButton.enabledSelf} tip='{fe.Lobby.TrainingButton.tooltip}'");
            yield return FrontendShot("lobby_training_disabled_party");
            c.PartyLeave();
            // Waits for the party to be gone and for the button to be re-enabled, so the
            // PressTraining below acts on an enabled button.
            yield return WaitUntil(
                () => (c.Party == null || c.Party.Code.Length == 0) && fe.Lobby.TrainingButton.enabledSelf,
                10f,
                "party left, button enabled again");
            Debug.Log($"ClosedTestUiCaptureController: training[party-left] enabled={fe.Lobby.TrainingButton.enabledSelf}");
            // The modal's own class picker and sex picker.
            fe.PressTraining();
            yield return new WaitForSecondsRealtime(0.5f);
            Debug.Log($"ClosedTestUiCaptureController: training[modal] shown={fe.TrainingConfirm.Shown} selected={fe.TrainingConfirm.SelectedClass}");
            yield return FrontendShot("confirm");
            fe.TrainingConfirm.Select("Ascetic");
            fe.TrainingConfirm.SetSex(CharacterSex.Female);
            yield return new WaitForSecondsRealtime(0.5f);
            yield return FrontendShot("confirm_female");
            // Set before PressEnter, so the stage value is already 1 by the time the confirm
            // starts the match.
            _flowStage = 1;
            fe.TrainingConfirm.PressEnter();
        }

        /// <summary>
        /// The room panel, a class switch, free SP and the training options menu on a
        /// local match, then Leave. On the failing pass the host is stopped first,
        /// signalled through flag files.
        /// </summary>
        private IEnumerator RunTrainingFlowRoom(bool fail)
        {
            _shot = 20;
            yield return WaitReady();
            var panel = FindFirstObjectByType<TrainingPanelController>();
            while (panel != null && panel.Model == null) yield return null;
            yield return new WaitForSecondsRealtime(1.0f);
            yield return Shot("room_panel");
            // Collapses the panel for one shot and then expands it again, so the class switch
            // below runs on the open panel.
            panel.Model.SetCollapsed(true);
            yield return new WaitForSecondsRealtime(0.4f);
            yield return Shot("room_panel_collapsed");
            panel.Model.SetCollapsed(false);
            panel.Model.Switch("Templar");
            // Allows 1.5 seconds for the switch to land before OfflineClassId is logged.
            yield return new WaitForSecondsRealtime(1.5f);
            Debug.Log($"ClosedTestUiCaptureController: training[switch] class={simulationRunner.OfflineClassId}");
            yield return Shot("room_switch_Templar");
            panel.Model.SetFreeSp(true);
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Shot("room_free_sp");
            var esc = FindFirstObjectByType<EscMenuController>();
            esc.OpenMenu();
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Shot("esc_training");
            esc.CloseMenu();
            // Set before the fail handshake and before Leave, so the stage reads 2 whether or not
            // the host is stopped.
            _flowStage = 2;
            if (fail)
            {
                // The fail handshake writes in-room.flag, then polls every half second until
                // host-stopped.flag appears, with no timeout; Leave therefore runs only after the
                // host has stopped.
                File.WriteAllText(Path.Combine(_out, "in-room.flag"), "1");
                string go = Path.Combine(_out, "host-stopped.flag");
                while (!File.Exists(go)) yield return new WaitForSecondsRealtime(0.5f);
            }
            panel.Model.Leave();
        }

        private IEnumerator RunTrainingFlowBack(FrontendController fe, bool fail)
        {
            _shot = 40;
            // Taken right away, before any wait, to catch the screen at the moment of return.
            yield return FrontendShot("reconnecting");
            if (fail)
            {
                // Allows up to 60 seconds for the reconnect card to reach Failed.
                yield return WaitUntil(
                    () => fe.Reconnect.State == ReconnectCardState.Failed, 60f, "reconnect failed card");
                yield return new WaitForSecondsRealtime(0.4f);
                Debug.Log($"ClosedTestUiCaptureController: training[failed] card={fe.Reconnect.State} title='{fe.Reconnect.TitleText}'");
                yield return FrontendShot("reconnect_failed");
            }
            else
            {
                // On success, waits up to 30 seconds for the lobby, then 3 seconds more before the
                // button state is logged.
                yield return WaitUntil(
                    () => fe.CurrentScreen == FrontendScreen.Lobby, 30f, "lobby after leave");
                yield return new WaitForSecondsRealtime(3.0f);
                Debug.Log($"ClosedTestUiCaptureController: training[back] screen={fe.CurrentScreen} enabled={fe.Lobby.TrainingButton.enabledSelf}");
                yield return FrontendShot("lobby_back");
            }
        }

        /// <summary>
        /// Wait for the first round of a match.
        /// </summary>
        private IEnumerator WaitMatchRound(int rosterCount)
        {
            // The waits run in order: any phase event, then at least rosterCount roster entries,
            // then the Round phase, followed by a 1.5 second settle.
            yield return WaitReady();
            yield return WaitUntil(() => hud.CurrentView.Known, 120f, "first phase event");
            yield return WaitUntil(() => simulationRunner.Roster.Count >= rosterCount, 30f, "the roster");
            yield return WaitUntil(() => hud.CurrentView.Phase == MatchPhase.Round, 120f, "round 1");
            yield return new WaitForSecondsRealtime(1.5f);
        }

        /// <summary>
        /// Builds one log fragment; the roster parts are empty when roster is null, and followed
        /// logs -1 when no entity is followed.
        /// </summary>
        private string ViewerLog(ViewerModeController mode, RosterHudController roster)
        {
            var net = simulationRunner.Network;
            var roster_ui = roster != null
                ? $"frames={roster.Frames.Root.resolvedStyle.display} arrows={roster.Arrows.Root.resolvedStyle.display} feed={roster.Feed.Root.resolvedStyle.display}"
                : "";
            var bar = FindFirstObjectByType<SkillBarController>();
            return $"mode={mode.Mode} role={net.Role} followed={(net.FollowedEntityId.HasValue ? net.FollowedEntityId.Value.Value : -1)} "
                 + $"label='{mode.CurrentLabel.Name}|{mode.CurrentLabel.ClassAbbreviation}|spectating={mode.CurrentLabel.IsSpectating}|visible={mode.CurrentLabel.Visible}' "
                 + $"skillBar={bar.View.Root.resolvedStyle.display} {roster_ui}";
        }

        /// <summary>
        /// An online spectator's view of a running match: a free camera pan, the HUD counts,
        /// and a jump to the first player of a team.
        /// </summary>
        private IEnumerator RunOnlineSpectator()
        {
            // Five roster entries must be present before the round wait can pass.
            yield return WaitMatchRound(5);
            var mode = FindFirstObjectByType<ViewerModeController>();
            var roster = FindFirstObjectByType<RosterHudController>();
            var rig = FindFirstObjectByType<CameraRigController>();
            // With edge pan off, the pointer's position cannot drift the camera between the pan
            // and the shots.
            rig.EdgePanEnabled = false;
            yield return new WaitForSecondsRealtime(0.5f);
            var layout = simulationRunner.Arena;
            // Centres on the middle cell; for example, a grid 20 wide gives (20 - 1) * 0.5 = 9.5,
            // and the bounds passed in are the last cell indices.
            rig.FocusOnCell(new Vector2((layout.Width - 1) * 0.5f, (layout.Height - 1) * 0.5f), layout.Width - 1, layout.Height - 1);
            // Thirty identical leftward steps give a fixed pan that is the same on every pass.
            for (int i = 0; i < 30; i++) rig.ApplyFreePan(-1f, 0f, 0.1f, layout.Width - 1, layout.Height - 1);
            yield return new WaitForSecondsRealtime(0.8f); // let the rig glide settle
            var players = simulationRunner.AllEntities.Where(e => e.Kind == EntityKind.Player).ToList();
            // Counts players with HP, HpBarController instances and active canvases named HpBar,
            // so the log shows whether the three counts agree.
            int barred = players.Count(e => e.HasHp);
            int barBars = FindObjectsByType<HpBarController>(FindObjectsSortMode.None).Length;
            int visibleHpFills = FindObjectsByType<Canvas>(FindObjectsSortMode.None)
                .Count(c => c.gameObject.name == "HpBar" && c.gameObject.activeInHierarchy);
            int localEntity = simulationRunner.LocalEntityId.Value;
            var skillBar = FindFirstObjectByType<SkillBarController>();
            var cam = Camera.main;
            // A player counts as in view only when its render position is in front of the camera
            // (z > 0) and strictly inside the 0 to 1 viewport on both axes.
            int inView = players.Count(e =>
                simulationRunner.TryGetRenderPosition(e.Id, out var gp)
                && cam.WorldToViewportPoint(GridWorldMapping.CellPositionToWorld(gp, 0f)) is var vp
                && vp.z > 0f && vp.x > 0f && vp.x < 1f && vp.y > 0f && vp.y < 1f);
            Debug.Log(
                $"ClosedTestUiCaptureController: spectator {ViewerLog(mode, roster)} players={players.Count} "
                + $"playersWithHpField={barred} hpBarControllers={barBars} visibleHpFills={visibleHpFills} playersInView={inView} focus={rig.FreeFocusCells} zoom={rig.DistanceCells} localEntity={localEntity} skillBarDisplay={skillBar.View.Root.resolvedStyle.display}");
            yield return Shot("spectator_free_camera");
            // Jump to the first player of a team, sorted by player id so the target is the
            // same on every pass.
            var jumpTarget = simulationRunner.Roster.OrderBy(e => e.PlayerId).First(e => e.Team == Team.B);
            mode.JumpTo(jumpTarget.EntityId);
            yield return new WaitForSecondsRealtime(0.8f);
            Debug.Log($"ClosedTestUiCaptureController: spectator jumped to player {jumpTarget.PlayerId} focus={rig.FreeFocusCells}");
            yield return Shot("spectator_jump");
            Debug.Log("ClosedTestUiCaptureController: online-spectator capture finished.");
            // Quit ends a built player; in the editor the call has no effect.
            Application.Quit();
        }
        /// <summary>
        /// Named predicates for the waits; the numbered copies have the same bodies, and each one
        /// reads current state on every call.
        /// </summary>
        private bool BarDelayDone() { return _bar.Model.DelayFraction <= 0f; }
        private bool BarDelayDone2() { return _bar.Model.DelayFraction <= 0f; }
        private bool HudKnown() { return hud.CurrentView.Known; }
        private bool RoundStarted() { return hud.CurrentView.Phase == MatchPhase.Round; }
        /// <summary>
        /// The chip thresholds of 2, 7 and 12 compare against the live chip count using at least,
        /// not equality.
        /// </summary>
        private bool TwoChipsShown() { return _bar.Chips.Count >= 2; }
        private bool DelayChipShown() { return _bar.View.DelayChip.style.display.value != DisplayStyle.None; }
        private bool SevenChipsShown() { return _bar.Chips.Count >= 7; }
        private bool TwelveChipsShown() { return _bar.Chips.Count >= 12; }
        private bool HudKnown2() { return hud.CurrentView.Known; }
        private bool RosterOfFive() { return simulationRunner.Roster.Count >= 5; }
        private bool RoundStarted2() { return hud.CurrentView.Phase == MatchPhase.Round; }
        private bool HudKnown3() { return hud.CurrentView.Known; }
        private bool RosterOfFive2() { return simulationRunner.Roster.Count >= 5; }
        private bool RoundStarted3() { return hud.CurrentView.Phase == MatchPhase.Round; }
        private bool RoundStarted4() { return hud.CurrentView.Phase == MatchPhase.Round; }
        /// <summary>A sample pending order with inert field values, for the order state shots.</summary>
        internal static PendingOrder MakeTestOrder(
            OrderState st = OrderState.Open, bool stopped = false)
        {
            // Returns a new instance on each call; only State and Stopped vary, and every other
            // field is fixed.
            return new PendingOrder
            {
                OrderId = "5f1c2f0e-7a64-4b3e-9d57-0a1b2c3d4e5f",
                Ref = "EJ-7F3K2Q",
                CheckoutUrl = "https://checkout.example.test/c/pay/cs_test_7F3K2Q",
                Sku = "gems_330",
                Gems = 330,
                PriceSatang = 17900L,
                State = st,
                Stopped = stopped,
            };
        }
        /// <summary>
        /// Linear scan over the roster; it returns default(EntityId) when no entry has this player
        /// id, and callers cannot tell that apart from a real default id.
        /// </summary>
        private EntityId EntityIdOfPlayer(int id)
        {
            foreach (var e in simulationRunner.Roster)
            {
                if (e.PlayerId == id) return e.EntityId;
            }
            return default(EntityId);
        }
        /// <summary>
        /// Returns the kills of the first score entry matching the local network player id, or 0
        /// when there is none.
        /// </summary>
        private int OwnKills()
        {
            foreach (var e in simulationRunner.Network.Score.Entries)
            {
                if (e.PlayerId == simulationRunner.NetworkPlayerId) return e.Kills;
            }
            return 0;
        }
    }
}
