/*
 * Scripted UI capture routines drive the game's screens from code, wait on their state, take named
 * screenshots and log view-model values, usually ending by quitting the application. Each routine
 * is a Unity coroutine. RunFrontend waits for the FrontendController and its title view, then
 * picks one scenario from a mode string. RunOnlineEsc works the in-match Esc menu, and
 * RunPracticeGame logs the offline class and sex. Scenarios read optional command-line values
 * through GetArg with fallbacks and pace themselves with real-time waits and labelled WaitUntil
 * calls. Modes that end with yield break skip the shared closing log and quit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Grid;
using Zalrotro.Simulation.Match;
using UnityEngine;
using UnityEngine.UIElements;
using VisualElement = UnityEngine.UIElements.VisualElement;
using Label = UnityEngine.UIElements.Label;
using Button = UnityEngine.UIElements.Button;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class ClosedTestUiCaptureController : MonoBehaviour
    {
        /// <summary>
        /// Waits on three conditions, each with its own limit in seconds and label. They are the
        /// HUD's first known phase, a roster of at least two, and the Round phase. The order
        /// matters because the later checks only make sense once the earlier ones hold. Then, while
        /// the character is walking, it steps through the Esc menu, key capture, a duplicate and a
        /// plain rebind, the quit dialog and a windowed display choice. Each step is logged and
        /// captured before the application quits.
        /// </summary>
        private IEnumerator RunOnlineEsc()
        {
            yield return WaitReady();
            yield return WaitUntil(() => hud.CurrentView.Known, 120f, "first phase event");
            yield return WaitUntil(() => simulationRunner.Roster.Count >= 2, 30f, "the roster");
            yield return WaitUntil(() => hud.CurrentView.Phase == MatchPhase.Round, 120f, "round 1");

            // Both controllers are looked up once and reused for the rest of the routine, so they
            // must already be in the scene by round 1.
            var esc = FindFirstObjectByType<EscMenuController>();
            var skillInput = FindFirstObjectByType<SkillInputController>();
            var me = simulationRunner.LocalEntityId;

            // The move targets a cell offset by (+18, +10) from the current cell, so the character
            // should still be moving when the menu opens 0.6 seconds later.
            yield return new WaitForSecondsRealtime(2.0f);
            simulationRunner.TryGetEntitySnapshot(me, out var snap);
            simulationRunner.SubmitCommand(
                new MoveCommand(me, new Cell(snap.CurrentCell.X + 18, snap.CurrentCell.Y + 10)));
            yield return new WaitForSecondsRealtime(0.6f);
            esc.OpenMenu();
            yield return new WaitForSecondsRealtime(0.4f);
            // Position and last applied tick are sampled once here and once a second later, both
            // with the menu open, to see whether the live match keeps advancing behind it.
            simulationRunner.TryGetRenderPosition(me, out var p0);
            long tick0 = simulationRunner.Network.LastAppliedTick;
            yield return Shot("esc_menu_t0");
            yield return new WaitForSecondsRealtime(1.0f);
            simulationRunner.TryGetRenderPosition(me, out var p1);
            long tick1 = simulationRunner.Network.LastAppliedTick;
            yield return Shot("esc_menu_t1");
            // The moved value is the straight-line distance between the two render positions. For
            // example, (2,3) to (5,7) gives sqrt(9+16) = 5.00.
            Debug.Log(string.Format(
                "ClosedTestUiCaptureController: esc[live] menuOpen={0} tick {1}->{2} pos ({3:0.00},{4:0.00})->({5:0.00},{6:0.00}) moved={7:0.00}",
                esc.Model.IsOpen, tick0, tick1, p0.X, p0.Y, p1.X, p1.Y,
                Math.Sqrt((p1.X - p0.X) * (p1.X - p0.X) + (p1.Y - p0.Y) * (p1.Y - p0.Y))));

            esc.OpenKeybindings();
            yield return new WaitForSecondsRealtime(0.3f);
            // The first two actions of the keys model are used. With fewer than two entries the
            // indexing throws and the coroutine ends there.
            var actions = esc.KeysModel.Actions;
            string first = actions[0];
            string second = actions[1];
            esc.BeginRowCapture(first);
            yield return new WaitForSecondsRealtime(0.3f);
            // Logs which action the model is capturing and what DebugUiKit reports about typing
            // into a field while capture is active.
            Debug.Log(string.Format(
                "ClosedTestUiCaptureController: esc[capture] capturing={0} typingGuard={1}",
                esc.KeysModel.CapturingAction, DebugUiKit.IsTypingInField()));
            // Giving the first action the key already held by the second forces the duplicate
            // path. The log records the message, the other action awaiting a swap and the warning
            // text.
            esc.ApplyCapturedKey(esc.KeysModel.KeyOf(second));
            yield return new WaitForSecondsRealtime(0.4f);
            Debug.Log(string.Format(
                "ClosedTestUiCaptureController: esc[duplicate] message={0} other={1} warning='{2}'",
                esc.KeysModel.Message, esc.KeysModel.PendingOtherAction, esc.View.WarningText));
            yield return Shot("keys_duplicate_warning");
            // Cancelling the pending swap leaves both keys as they were before the next capture
            // starts.
            esc.KeysModel.CancelSwap();

            esc.BeginRowCapture(first);
            // The old key is read after capture begins but before a key is applied, so the log
            // shows the binding before and after "J".
            string oldKey = esc.KeysModel.KeyOf(first);
            esc.ApplyCapturedKey("J");
            yield return new WaitForSecondsRealtime(0.4f);
            // The last field checks whether keybindings.json exists at the path LocalProfile.Store
            // gives for it.
            Debug.Log(string.Format(
                "ClosedTestUiCaptureController: esc[rebind] {0}: {1} -> {2} message={3} savedFile={4}",
                first, oldKey, esc.KeysModel.KeyOf(first), esc.KeysModel.Message,
                System.IO.File.Exists(LocalProfile.Store.PathOf("keybindings.json"))));
            yield return Shot("keys_after_rebind");
            esc.CloseMenu();
            yield return new WaitForSecondsRealtime(0.6f);
            // After the menu closes, the skill input is asked which KeyCode now arms the first
            // action. The log shows "?" when no key is found, along with the bindings version
            // counter.
            string armedKey = skillInput.TryGetKeyCodeForSkill(first, out var keyCode)
                ? keyCode.ToString() : "?";
            Debug.Log(string.Format(
                "ClosedTestUiCaptureController: esc[relabel] skill {0} now armed by {1}, bindingsVersion={2}",
                first, armedKey, skillInput.BindingsVersion));
            yield return Shot("skillbar_relabelled");

            // The quit dialog is opened from an open menu and then closed without confirming, so
            // only its look is captured.
            esc.OpenMenu();
            esc.OpenQuitConfirm();
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Shot("esc_quit_confirm");
            esc.CloseMenu();

            yield return new WaitForSecondsRealtime(0.3f);
            // Screen size and fullscreen flag are logged before and after
            // ApplyDisplayChoice(false, 1280, 720). The 2.5 second wait gives the window change
            // time to take effect.
            Debug.Log(string.Format(
                "ClosedTestUiCaptureController: esc[display] before: {0}x{1} fullscreen={2}",
                Screen.width, Screen.height, Screen.fullScreen));
            esc.OpenSettings();
            esc.ApplyDisplayChoice(false, 1280, 720);
            yield return new WaitForSecondsRealtime(2.5f);
            // settings.json is read whole with newlines replaced by spaces so the saved settings
            // stay on one log line. File.ReadAllText throws if the file is absent.
            Debug.Log(string.Format(
                "ClosedTestUiCaptureController: esc[display] after: {0}x{1} fullscreen={2} mode={3} file={4}",
                Screen.width, Screen.height, Screen.fullScreen, Screen.fullScreenMode,
                System.IO.File.ReadAllText(LocalProfile.Store.PathOf("settings.json")).Replace("\n", " ")));
            yield return Shot("settings_windowed_1280x720");

            Debug.Log("ClosedTestUiCaptureController: online-esc capture finished.");
            Application.Quit();
        }

        /// <summary>
        /// Writes one tagged log line with the PvP HUD's KDA and rank bar, respawn wait and
        /// protection texts, board visibility and shimmer count.
        /// </summary>
        private void FfaLog(PvpModesHudController pvp, string tag)
        {
            Debug.Log(string.Format(
                "ClosedTestUiCaptureController: ffa[{0}] bar='{1}'/'{2}' visible={3} respawn={4}:'{5}' protected={6}:'{7}' board={8} shimmer={9}",
                tag, pvp.BarState.KdaText, pvp.BarState.RankText, pvp.BarState.Visible,
                pvp.RespawnStateNow.Waiting, pvp.RespawnStateNow.Text,
                pvp.RespawnStateNow.Protected, pvp.RespawnStateNow.ProtectedText,
                pvp.BoardState.Visible, pvp.ShimmerCount));
        }

        // ------------------------------------------------------------- front door

        private IEnumerator RunFrontend(string mode)
        {
            // Polls once per frame until a FrontendController exists and its Title is set, since
            // every scenario below reads fe.Title.
            FrontendController fe = FindFirstObjectByType<FrontendController>();
            while (fe == null || fe.Title == null)
            {
                yield return null;
                fe = FindFirstObjectByType<FrontendController>();
            }
            // Waits thirty more frames before the first log and screenshot, so nothing is captured
            // on the frame the title first appears.
            for (int i = 0; i < 30; i++)
            {
                yield return null;
            }
            Debug.Log(string.Format(
                "ClosedTestUiCaptureController: frontend ready, mode {0}, screen {1}x{2}.",
                mode, Screen.width, Screen.height));

            // Each code comes from its command-line argument when given, otherwise from the fixed
            // fallback.
            string wrongCode = GetArg("-uiWrongCode") ?? "wrong-code";
            string rightCode = GetArg("-uiRightCode") ?? "friday-7";

            // Any mode starting with this prefix goes through the training flow. _flowStage 0 runs
            // the lobby part, and any other stage runs the way back, with a "-fail" suffix on the
            // mode passing true. yield break skips the final log and quit.
            if (mode.StartsWith("frontend-trainingflow", StringComparison.Ordinal))
            {
                if (_flowStage == 0)
                {
                    yield return RunTrainingFlowLobby(fe, rightCode);
                }
                else
                {
                    yield return RunTrainingFlowBack(fe, mode.EndsWith("-fail", StringComparison.Ordinal));
                }
                yield break;
            }

            // The practice scenario sets CaptureKeepTrainingModal before pressing Training. If the
            // confirm dialog is not shown afterwards, it opens it directly with the last played
            // class and the saved settings.
            if (mode == "frontend-practice")
            {
                yield return FrontendShot("title");
                fe.Title.PracticeButton.Focus();
                // The class defaults to "Ascetic" when -uiPracticeClass is absent.
                string practiceClass = GetArg("-uiPracticeClass") ?? "Ascetic";
                fe.CaptureKeepTrainingModal = true;
                fe.PressTraining();
                if (!fe.TrainingConfirm.Shown)
                {
                    fe.TrainingConfirm.Open(LocalProfile.Settings.lastPlayedClassId, LocalProfile.Settings);
                }
                yield return new WaitForSecondsRealtime(0.4f);
                yield return FrontendShot("confirm_default");
                fe.TrainingConfirm.Select(practiceClass);
                // With no -uiPracticeSex argument the sex is left as is. The value "female" picks
                // Female and any other value picks Male.
                string practiceSex = GetArg("-uiPracticeSex");
                if (practiceSex != null)
                {
                    fe.TrainingConfirm.SetSex(practiceSex == "female"
                        ? CharacterSex.Female : CharacterSex.Male);
                }
                yield return new WaitForSecondsRealtime(0.4f);
                yield return FrontendShot("confirm");
                // Pressing Enter ends the routine without the closing log or quit, so the
                // application keeps running after the confirm.
                fe.TrainingConfirm.PressEnter();
                yield break;
            }

            // The first-run scenario captures title focus states, then connects with the wrong
            // code and waits up to 20 seconds for the phase to leave Connecting. It logs the phase
            // and message, then repeats with the right code.
            if (mode == "frontend-first")
            {
                yield return FrontendShot("title_first_run");
                fe.Title.PracticeButton.Focus();
                yield return new WaitForSecondsRealtime(0.3f);
                yield return FrontendShot("title_focus_plum");

                fe.Title.NicknameField.value = "Lune";
                fe.Title.TestCodeField.value = wrongCode;
                yield return new WaitForSecondsRealtime(0.3f);
                fe.PressConnect();
                yield return WaitUntil(() => fe.TitleState.Phase != TitlePhase.Connecting,
                    20f, "bad-code reply");
                yield return new WaitForSecondsRealtime(0.3f);
                Debug.Log(string.Format(
                    "ClosedTestUiCaptureController: frontend[bad-code] phase={0} message='{1}'",
                    fe.TitleState.Phase, fe.Title.MessageText));
                yield return FrontendShot("title_bad_code");

                fe.Title.TestCodeField.value = rightCode;
                yield return new WaitForSecondsRealtime(0.3f);
                fe.Title.ConnectButton.Focus();
                yield return new WaitForSecondsRealtime(0.3f);
                yield return FrontendShot("title_focus_gold");
                fe.PressConnect();
                yield return WaitUntil(() => fe.TitleState.Phase != TitlePhase.Connecting,
                    20f, "welcome");
                // Logs whether a frontend session started and what the profile saved: nickname,
                // test code and only the client key's length.
                Debug.Log(string.Format(
                    "ClosedTestUiCaptureController: frontend[connect] phase={0} session={1} saved='{2}'/'{3}' keyLen={4}",
                    fe.TitleState.Phase, FrontendSession.IsActive,
                    LocalProfile.Settings.nickname, LocalProfile.Settings.testCode,
                    LocalProfile.Settings.clientKey.Length));
            }
            else if (mode == "frontend-lobby")
            {
                yield return RunFrontendLobby(fe, rightCode);
            }
            else if (mode == "frontend-matchmaking")
            {
                // Matchmaking, bot-fill and loop modes return straight away, so they skip the
                // closing log and quit. Lobby, room and the remaining modes fall through to them.
                yield return RunFrontendMatchmaking(fe, rightCode);
                yield break;
            }
            else if (mode == "frontend-botfill")
            {
                yield return RunFrontendBotFill(fe, rightCode);
                yield break;
            }
            else if (mode.StartsWith("frontend-loop", StringComparison.Ordinal))
            {
                yield return RunFrontendLoop(fe, rightCode, mode);
                yield break;
            }
            else if (mode == "frontend-room-owner" || mode == "frontend-room-guest")
            {
                yield return RunFrontendRoom(fe, rightCode, mode == "frontend-room-owner");
            }
            else if (mode == "frontend-patcher")
            {
                yield return RunFrontendPatcher(fe);
            }
            else if (mode == "frontend-account")
            {
                yield return RunFrontendAccount();
            }
            else if (mode == "frontend-shop")
            {
                yield return RunFrontendShop(fe);
            }
            else if (mode == "frontend-room-sex")
            {
                yield return RunFrontendRoomSex(fe, rightCode);
            }
            else if (mode == "frontend-sounds")
            {
                yield return RunFrontendSounds(fe);
            }
            else if (mode == "frontend-keys")
            {
                yield return FrontendShot("title");
                // Shows the advanced panel and types a host:port value to capture the server line,
                // then replaces it with a string that is not an address and connects to capture
                // the rejection.
                fe.Title.SetAdvancedShown(true);
                fe.Title.AddressField.value = "127.0.0.1:7907";
                yield return new WaitForSecondsRealtime(0.4f);
                Debug.Log(string.Format(
                    "ClosedTestUiCaptureController: frontend[advanced] field='{0}' serverLine='{1}'",
                    fe.Title.AddressField.value, fe.Title.ServerLineText));
                yield return FrontendShot("title_advanced");
                fe.Title.AddressField.value = "not an address";
                fe.Title.NicknameField.value = "Lune";
                fe.Title.TestCodeField.value = rightCode;
                fe.PressConnect();
                yield return new WaitForSecondsRealtime(0.5f);
                yield return FrontendShot("title_invalid_address");
                fe.Title.SetAdvancedShown(false);

                fe.OpenSettings();
                yield return new WaitForSecondsRealtime(0.5f);
                yield return FrontendShot("settings_title");
                // The EscMenuController is looked up only after OpenSettings, and its keybindings
                // page is then opened from the title screen.
                var titleEsc = FindFirstObjectByType<EscMenuController>();
                titleEsc.OpenKeybindings();
                yield return new WaitForSecondsRealtime(0.6f);
                yield return FrontendShot("keybindings_title");
            }
            else if (mode == "frontend-keysall")
            {
                fe.OpenSettings();
                yield return new WaitForSecondsRealtime(0.5f);
                var keysEsc = FindFirstObjectByType<EscMenuController>();
                keysEsc.OpenKeybindings();
                yield return new WaitForSecondsRealtime(0.6f);
                // Goes through every tab of each of the five listed classes. Each screenshot is
                // named by class and the tab's held item id, or "tab" when the id is null, as in
                // keys_Templar_tab.
                string[] classes = { "Warlock", "Arcanist", "Cantor", "Templar", "Ascetic" };
                foreach (string cls in classes)
                {
                    keysEsc.SelectKeysClass(cls);
                    for (int t = 0; t < keysEsc.KeysModel.Tabs.Count; t++)
                    {
                        keysEsc.SelectKeysTab(t);
                        yield return new WaitForSecondsRealtime(0.4f);
                        yield return FrontendShot("keys_" + cls + "_" + (keysEsc.KeysModel.Tab.HeldItemId ?? "tab"));
                    }
                }
                // Cross-item duplicates: rebind "cover" onto Alpha4 on the first Templar
                // tab, then onto Alpha7, and look at what sticks on the next tab.
                keysEsc.SelectKeysClass("Templar");
                keysEsc.SelectKeysTab(0);
                keysEsc.BeginRowCapture("cover");
                // Alpha4 is expected to already be taken on this tab, so this should show the
                // duplicate warning. It is cancelled before trying Alpha7.
                keysEsc.ApplyCapturedKey("Alpha4");
                yield return new WaitForSecondsRealtime(0.4f);
                Debug.Log(string.Format(
                    "ClosedTestUiCaptureController: keys[duplicate] message={0} other={1} warning='{2}'",
                    keysEsc.KeysModel.Message, keysEsc.KeysModel.PendingOtherAction, keysEsc.View.WarningText));
                yield return FrontendShot("keys_Templar_warning");
                keysEsc.KeysModel.CancelSwap();
                keysEsc.BeginRowCapture("cover");
                keysEsc.ApplyCapturedKey("Alpha7");
                yield return new WaitForSecondsRealtime(0.4f);
                // Logs the resulting message and the keys of cover and flurry, which shows whether
                // Alpha7 on cover affects flurry.
                Debug.Log(string.Format(
                    "ClosedTestUiCaptureController: keys[cross-item] message={0} cover={1} flurry={2}",
                    keysEsc.KeysModel.Message, keysEsc.KeysModel.KeyOf("cover"), keysEsc.KeysModel.KeyOf("flurry")));
                yield return FrontendShot("keys_Templar_cover7_applied");
                keysEsc.SelectKeysTab(1);
                yield return new WaitForSecondsRealtime(0.4f);
                yield return FrontendShot("keys_Templar_twohand_flurry7");
                // ResetClass on the keys model runs after the last shot, so none of the rebinds
                // above are captured.
                keysEsc.KeysModel.ResetClass();
            }
            else if (mode == "frontend-training-reconnect")
            {
                fe.Title.NicknameField.value = "Lune";
                fe.Title.TestCodeField.value = rightCode;
                yield return new WaitForSecondsRealtime(0.3f);
                // ReconnectPending is set before PressConnect so that the connect press sees it.
                // The wait is up to 40 seconds, and the log shows the reconnect card's state and
                // title.
                TrainingSession.ReconnectPending = true;
                fe.PressConnect();
                yield return new WaitForSecondsRealtime(1.0f);
                yield return FrontendShot("reconnecting");
                yield return WaitUntil(() => fe.TitleState.Phase != TitlePhase.Connecting,
                    40f, "server-down reply");
                yield return new WaitForSecondsRealtime(0.4f);
                Debug.Log(string.Format(
                    "ClosedTestUiCaptureController: frontend[reconnect] phase={0} card={1} title='{2}'",
                    fe.TitleState.Phase, fe.Reconnect.State, fe.Reconnect.TitleText));
                yield return FrontendShot("failed");
            }
            else if (mode == "frontend-down")
            {
                fe.Title.NicknameField.value = "Lune";
                fe.Title.TestCodeField.value = rightCode;
                yield return new WaitForSecondsRealtime(0.3f);
                // Same connect as above without the reconnect flag. The first shot is taken one
                // second in while connecting, and the second after the phase leaves Connecting or
                // 40 seconds pass.
                fe.PressConnect();
                yield return new WaitForSecondsRealtime(1.0f);
                yield return FrontendShot("title_connecting");
                yield return WaitUntil(() => fe.TitleState.Phase != TitlePhase.Connecting,
                    40f, "server-down reply");
                yield return new WaitForSecondsRealtime(0.4f);
                Debug.Log(string.Format(
                    "ClosedTestUiCaptureController: frontend[down] phase={0} message='{1}'",
                    fe.TitleState.Phase, fe.Title.MessageText));
                yield return FrontendShot("title_server_down");
            }
            else if (mode == "frontend-lost")
            {
                // In the lobby, then the host is killed; the screens after it are logged.
                fe.Title.NicknameField.value = "Lune";
                fe.Title.TestCodeField.value = rightCode;
                yield return new WaitForSecondsRealtime(0.3f);
                fe.PressConnect();
                yield return WaitUntil(() => fe.CurrentScreen == FrontendScreen.Lobby,
                    20f, "lobby screen");
                Debug.Log("ClosedTestUiCaptureController: frontend[lost] in lobby, waiting for the host to be killed.");
                yield return FrontendShot("lobby_before_kill");
                // After 6 seconds in the lobby, three samples are taken 1.5 seconds apart, named
                // after_kill_0 to after_kill_2. Ignoring shot time, they fall about 7.5, 9 and
                // 10.5 seconds after the lobby shot.
                yield return new WaitForSecondsRealtime(6f);
                for (int i = 0; i < 3; i++)
                {
                    yield return new WaitForSecondsRealtime(1.5f);
                    Debug.Log(string.Format(
                        "ClosedTestUiCaptureController: frontend[lost] screen={0} session={1} title='{2}'",
                        fe.CurrentScreen, FrontendSession.IsActive, fe.Title.MessageText));
                    yield return FrontendShot("after_kill_" + i);
                }
            }
            else if (mode == "frontend-second")
            {
                // Second run on the same machine: the title shows the remembered name and code.
                Debug.Log(string.Format(
                    "ClosedTestUiCaptureController: frontend[remembered] nickname='{0}' code='{1}'",
                    fe.Title.NicknameField.value, fe.Title.TestCodeField.value));
                yield return FrontendShot("title_remembered");
            }
            else if (mode == "frontend-update")
            {
                fe.Title.NicknameField.value = "Lune";
                fe.Title.TestCodeField.value = rightCode;
                yield return new WaitForSecondsRealtime(0.3f);
                fe.PressConnect();
                // Once the phase leaves Connecting, logs the phase, the download URL held in the
                // title state and the title message.
                yield return WaitUntil(() => fe.TitleState.Phase != TitlePhase.Connecting,
                    20f, "update reply");
                yield return new WaitForSecondsRealtime(0.3f);
                Debug.Log(string.Format(
                    "ClosedTestUiCaptureController: frontend[update] phase={0} url='{1}' message='{2}'",
                    fe.TitleState.Phase, fe.TitleState.DownloadUrl, fe.Title.MessageText));
                yield return FrontendShot("title_update");
            }

            // Reached only by modes that do not return early. It logs completion and quits.
            Debug.Log("ClosedTestUiCaptureController: frontend finished.");
            Application.Quit();
        }

        /// <summary>
        /// Plays each UI sound event in turn with the settings screen open. Every reported play is
        /// logged with the active voice count, and the routine ends by logging the service's total
        /// call count.
        /// </summary>
        private IEnumerator RunFrontendSounds(FrontendController fe)
        {
            Debug.Log(string.Format(
                "ClosedTestUiCaptureController: sounds[start] registeredClips={0} listenerVolume={1:0.00}",
                UiSound.RegisteredClipCount, AudioListener.volume));
            var service = UiSound.Service;
            // The handler logs every Played notification from the service for the rest of the run.
            service.Played += call => Debug.Log(string.Format(
                "ClosedTestUiCaptureController: sounds[played] {0} voices={1}",
                call, UiSound.ActiveVoices));
            // Each event once, with the settings screen up.
            fe.OpenSettings();
            yield return new WaitForSecondsRealtime(0.5f);
            yield return FrontendShot("settings_sounds");
            var esc = FindFirstObjectByType<EscMenuController>();
            // Only the Master and Ui volumes are set here (0.6 and 0.9). The log also reports the
            // sfx volume and mute-in-background values as the profile holds them.
            esc.SetVolume(AudioBus.Master, 0.6f);
            esc.SetVolume(AudioBus.Ui, 0.9f);
            Debug.Log(string.Format(
                "ClosedTestUiCaptureController: sounds[volumes] master={0:0.00} sfx={1:0.00} ui={2:0.00} mute={3}",
                LocalProfile.Settings.volumeMaster, LocalProfile.Settings.volumeSfx,
                LocalProfile.Settings.volumeUi, LocalProfile.Settings.muteInBackground));
            yield return new WaitForSecondsRealtime(0.4f);
            // Each value of UiSoundEvent is played once, 0.12 seconds apart, so n events take
            // about n × 0.12 seconds. The log notes the bool returned by each Play call.
            foreach (UiSoundEvent e in System.Enum.GetValues(typeof(UiSoundEvent)))
            {
                bool played = UiSound.Play(e);
                Debug.Log(string.Format(
                    "ClosedTestUiCaptureController: sounds[event] {0} played={1}",
                    e, played));
                yield return new WaitForSecondsRealtime(0.12f);
            }
            esc.CloseMenu();
            // A connect with an empty nickname, which is rejected.
            fe.Title.NicknameField.value = "";
            fe.PressConnect();
            yield return new WaitForSecondsRealtime(0.3f);
            Debug.Log(string.Format(
                "ClosedTestUiCaptureController: sounds[done] calls={0}",
                service.Calls.Count));
        }

        /// <summary>
        /// Connects into the lobby and waits for the room list. It logs each room row and captures
        /// focus and filter states. Then it tries a wrong private code, joins by typed code,
        /// leaves, creates a room, leaves again and opens settings from the lobby.
        /// </summary>
        private IEnumerator RunFrontendLobby(FrontendController fe, string rightCode)
        {
            fe.Title.NicknameField.value = "Lune";
            fe.Title.TestCodeField.value = rightCode;
            yield return new WaitForSecondsRealtime(0.3f);
            fe.PressConnect();
            yield return WaitUntil(() => fe.CurrentScreen == FrontendScreen.Lobby,
                20f, "lobby screen");
            // Wait for the room list to arrive before logging the rows.
            fe.Lobby.ShowTab(false);
            // The expected room count comes from -uiRoomsExpected and falls back to 3 when the
            // argument is missing or not an integer. For example, "-uiRoomsExpected 5" waits until
            // five rooms are listed.
            int roomsExpected = int.TryParse(GetArg("-uiRoomsExpected"), out int rx) ? rx : 3;
            yield return WaitUntil(
                () => fe.LobbyState != null && fe.LobbyState.Rooms.Count >= roomsExpected,
                20f, "room list");
            // The 3.5 second pause after the rooms arrive lets the ping and connection texts fill
            // in before they are logged.
            yield return new WaitForSecondsRealtime(3.5f);

            // -------- row model of each room, logged.
            Debug.Log(string.Format(
                "ClosedTestUiCaptureController: frontend[lobby] screen={0} rooms={1} rows={2} shown='{3}' ping='{4}' connection='{5}' session={6}",
                fe.CurrentScreen, fe.LobbyState.Rooms.Count, fe.Lobby.RowCount,
                fe.Lobby.ShownText, fe.Lobby.PingText, fe.Lobby.ConnectionText,
                FrontendSession.IsActive));
            // Each row's log line includes the action RoomRowActions.Choose picks for that room.
            foreach (var r in fe.LobbyState.Rooms)
            {
                Debug.Log(string.Format(
                    "ClosedTestUiCaptureController: frontend[room] {0} '{1}' owner={2} players={3} spectators={4} status={5} round={6} action={7}",
                    r.Code, r.Name, r.OwnerNickname, r.Players, r.Spectators, r.Status,
                    r.Round, RoomRowActions.Choose(r)));
            }
            yield return FrontendShot("lobby");
            fe.Lobby.CreateButton.Focus();
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("lobby_focus");
            fe.Lobby.RefreshButton.Focus();
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("lobby_focus_plum");

            fe.Lobby.FreeSlotsToggle.value = true; // free-slots filter
            yield return new WaitForSecondsRealtime(0.3f);
            Debug.Log(string.Format(
                "ClosedTestUiCaptureController: frontend[filter] rows={0} shown='{1}'",
                fe.Lobby.RowCount, fe.Lobby.ShownText));
            yield return FrontendShot("lobby_filter_on");
            fe.Lobby.FreeSlotsToggle.value = false;

            // Private-code join: a wrong code first, then the room code typed into the
            // code boxes and joined.
            string privateCode = GetArg("-uiRoomCode") ?? "";
            // "ZZZZZZ" is used as a code that should not match. The wait ends as soon as the lobby
            // state carries any message, within 10 seconds.
            fe.PressJoinCode("ZZZZZZ", false);
            yield return WaitUntil(() => fe.LobbyState.Message != null, 10f, "wrong-code error");
            yield return new WaitForSecondsRealtime(0.3f);
            Debug.Log("ClosedTestUiCaptureController: frontend[wrong-code] message='"
                      + fe.Lobby.MessageText + "'");
            yield return FrontendShot("lobby_wrong_code");
            fe.Lobby.CodeField.value = privateCode.ToLowerInvariant(); // folds to upper on read
            yield return new WaitForSecondsRealtime(0.3f);
            Debug.Log(string.Format(
                "ClosedTestUiCaptureController: frontend[code-typed] boxes={0}{1}{2}{3}{4}{5} join={6}",
                fe.Lobby.CodeBoxText(0), fe.Lobby.CodeBoxText(1), fe.Lobby.CodeBoxText(2),
                fe.Lobby.CodeBoxText(3), fe.Lobby.CodeBoxText(4), fe.Lobby.CodeBoxText(5),
                fe.Lobby.JoinCodeButton.enabledSelf));
            yield return FrontendShot("lobby_code_typed");
            // The join uses the code held by the lobby state after the field was typed, not
            // privateCode directly.
            fe.PressJoinCode(fe.LobbyState.Code, false);
            yield return WaitUntil(() => fe.CurrentScreen == FrontendScreen.Room,
                10f, "room via code");
            yield return new WaitForSecondsRealtime(0.5f);
            Debug.Log("ClosedTestUiCaptureController: frontend[room-by-code] name='"
                      + fe.RoomView.RoomNameText + "' code='" + fe.RoomView.CodeText
                      + "' players='" + fe.RoomView.PlayersText + "'");
            yield return FrontendShot("room_joined_by_code");

            // Each Leave is followed by a wait for the Lobby screen, so the next action starts
            // from the lobby.
            fe.PressLeave();
            yield return WaitUntil(() => fe.CurrentScreen == FrontendScreen.Lobby,
                10f, "back to lobby");
            yield return new WaitForSecondsRealtime(0.5f);

            // Create a room from the lobby's name field.
            fe.PressCreate(fe.Lobby.RoomNameField.value, true);
            yield return WaitUntil(() => fe.CurrentScreen == FrontendScreen.Room,
                10f, "created room");
            yield return new WaitForSecondsRealtime(0.5f);
            Debug.Log("ClosedTestUiCaptureController: frontend[create] name='"
                      + fe.RoomView.RoomNameText + "' code='" + fe.RoomView.CodeText + "'");
            yield return FrontendShot("room_created");

            fe.PressLeave();
            yield return WaitUntil(() => fe.CurrentScreen == FrontendScreen.Lobby,
                10f, "back to lobby after create");
            yield return new WaitForSecondsRealtime(0.5f);

            // -------- settings opens from the lobby too.
            fe.OpenSettings();
            yield return new WaitForSecondsRealtime(0.5f);
            // Logs whether the settings menu reports itself open after OpenSettings.
            Debug.Log(string.Format(
                "ClosedTestUiCaptureController: frontend[settings] open={0}",
                fe.settingsMenu.IsOpen));
            yield return FrontendShot("lobby_settings");
        }

        /// <summary>
        /// Returns the argument that directly follows the first exact match of name. For example,
        /// "-uiRoomsExpected" followed by "5" gives "5". The scan stops one short of the end, so a
        /// name in last place with no value returns null, as does a name never given.
        /// </summary>
        private static string GetArg(string name)
        {
            var args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == name)
                {
                    return args[i + 1];
                }
            }
            return null;
        }

        /// <summary>
        /// Inside the practice game, with the class already chosen on the startup screen.
        /// </summary>
        private IEnumerator RunPracticeGame()
        {
            // Waits for the runner to be ready plus 1.5 seconds, then logs the offline class and
            // sex before the "game" shot. It does not quit.
            yield return WaitReady();
            yield return new WaitForSecondsRealtime(1.5f);
            Debug.Log(string.Format(
                "ClosedTestUiCaptureController: practice class={0} sex={1}",
                simulationRunner.OfflineClassId, simulationRunner.OfflineSex));
            yield return FrontendShot("game");
        }
    }
}
