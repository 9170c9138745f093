/*
 * Scripted capture routines that put the frontend and an online match into set states, save
 * screenshots and log the matching UI values to the Unity console. The frontend routines do this
 * by writing title fields, injecting lobby pushes into the session client or setting update panel
 * models on the title view. The prep routines instead wait on the shared hud view and
 * simulationRunner state, submit ready toggles and read entity snapshots. Each routine is a
 * coroutine whose steps depend on realtime waits between actions and shots. Several end the run
 * with Application.Quit, so one run covers one scenario.
 */
using System.Collections;
using System.Linq;
using Zalrotro.Simulation;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Match;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class ClosedTestUiCaptureController : MonoBehaviour
    {
        // Readies up once in every new prep, two seconds after it opens.
        private IEnumerator LoopReadyUpEveryPrep()
        {
            // Starting at -1 makes the first prep seen count as new whatever its round number;
            // after that the round number is the key that stops a prep from being handled twice.
            var lastRound = -1;
            while (true)
            {
                var view = hud.CurrentView;
                if (view.Known && view.Phase == MatchPhase.Prep && view.RoundNumber != lastRound)
                {
                    // Stored before the wait so that, if the prep is still open on the next pass,
                    // the same round is skipped and no second toggle is sent in that prep.
                    lastRound = view.RoundNumber;
                    // WaitForSecondsRealtime ignores Time.timeScale, so the two seconds pass even
                    // if game time is scaled or paused.
                    yield return new WaitForSecondsRealtime(2f);
                    // A fresh view is read because the prep may have ended during the wait; then
                    // nothing is sent, and that round is not retried since lastRound already holds
                    // it.
                    if (hud.CurrentView.Phase == MatchPhase.Prep) simulationRunner.SubmitReadyToggle();
                }

                // Waiting one frame per pass keeps the endless loop from blocking the main thread.
                yield return null;
            }
        }

        // Builds a three-member party with the given leader.
        private static Server.Net.Protocol.QueuePartyData PartyOf(
            int self, int leader, string n1, string c1, string n2, string c2, string n3, string c3)
        {
            // Member ids are self, self + 1 and self + 2, so leader = self makes the local player
            // leader and leader = self + 1 makes the second member leader; for example self 40
            // gives ids 40, 41, 42. The party code is the same on every call.
            return new Server.Net.Protocol.QueuePartyData
            {
                Code = "K7Q2MX",
                LeaderPlayerId = leader,
                Members = new System.Collections.Generic.List<Server.Net.Protocol.QueuePartyMember>
                {
                    new Server.Net.Protocol.QueuePartyMember { PlayerId = self, Nickname = n1, LastClassId = c1 },
                    new Server.Net.Protocol.QueuePartyMember { PlayerId = self + 1, Nickname = n2, LastClassId = c2 },
                    new Server.Net.Protocol.QueuePartyMember { PlayerId = self + 2, Nickname = n3, LastClassId = c3 }
                }
            };
        }

        // Drives the matchmaking states: solo, party leader, party member, searching, and the match-found
        // popup — all through the LobbyClient push path.
        private IEnumerator RunFrontendMatchmaking(FrontendController fe, string rightCode)
        {
            // The nickname and test code are written straight into the title fields, then a short
            // realtime pause comes before the connect press.
            fe.Title.NicknameField.value = "Lune";
            fe.Title.TestCodeField.value = rightCode;
            yield return new WaitForSecondsRealtime(0.3f);
            fe.PressConnect();
            // Waits up to 20 seconds for the lobby screen, with a label naming what is awaited.
            yield return WaitUntil(() => fe.CurrentScreen == FrontendScreen.Lobby, 20f, "lobby screen");
            // Every later step injects pushes into this client, so without a session the routine
            // ends here with no captures.
            if (FrontendSession.Client == null) yield break;
            var client = FrontendSession.Client;
            // The local player id is the base for the party member ids and the room seats below.
            var me = client.PlayerId;
            var mm = fe.Lobby.Matchmaking;

            // 1. SOLO — idle queue with the online and searching counts.
            client.InjectPush(new Server.Net.Protocol.LobbyPush
            {
                Kind = Server.Net.Protocol.LobbyPushKind.QueueStatus,
                Queue = new Server.Net.Protocol.QueueStatusData
                {
                    State = Server.Net.Protocol.QueueState.Idle, Online = 128, Searching = 14
                }
            });
            // Each pause gives the UI time to apply the injected push before the shot; the log
            // line then records the panel text so it can be checked against the capture.
            yield return new WaitForSecondsRealtime(0.8f);
            yield return FrontendShot("play-solo");
            Debug.Log($"ClosedTestUiCaptureController: matchmaking[solo] sub='{mm.SubtitleText}' seats={mm.SeatCount}" +
                $" empty={mm.EmptySeatCount} code='{mm.PartyCodeText}' counts='{fe.Lobby.CountsText}'");

            // 2. LEADER — a three-member party led by this player.
            client.InjectPush(new Server.Net.Protocol.LobbyPush
            {
                Kind = Server.Net.Protocol.LobbyPushKind.PartyState,
                Party = PartyOf(me, me, "Lune", "Warlock", "Faye", "Cantor", "Gale", "Templar")
            });
            // Same party twice with only the leader changed: here leader = me, at the next push
            // leader = me + 1.
            yield return new WaitForSecondsRealtime(0.8f);
            yield return FrontendShot("play-party-leader");
            Debug.Log($"ClosedTestUiCaptureController: matchmaking[leader] sub='{mm.SubtitleText}' find='{mm.FindButton.text}'" +
                $" enabled={mm.FindButton.enabledSelf} join='{mm.JoinHintText}'");

            // 3. MEMBER — cannot start the search, the panel says to wait for the leader.
            client.InjectPush(new Server.Net.Protocol.LobbyPush
            {
                Kind = Server.Net.Protocol.LobbyPushKind.PartyState,
                Party = PartyOf(me, me + 1, "Lune", "Warlock", "Faye", "Cantor", "Gale", "Templar")
            });
            // With leader set to me + 1 the local player is a plain member, so the find button
            // state and the wait-for-leader text are logged.
            yield return new WaitForSecondsRealtime(0.8f);
            yield return FrontendShot("play-party-member");
            Debug.Log($"ClosedTestUiCaptureController: matchmaking[member] find='{mm.FindButton.text}'" +
                $" enabled={mm.FindButton.enabledSelf} wait='{mm.WaitLeaderText}'");
            // Puts the local player back as leader before the search push, so the following shots
            // show a leader's party rather than the member view.
            client.InjectPush(new Server.Net.Protocol.LobbyPush
            {
                Kind = Server.Net.Protocol.LobbyPushKind.PartyState,
                Party = PartyOf(me, me, "Lune", "Warlock", "Faye", "Cantor", "Gale", "Templar")
            });

            // 4. SEARCHING — the bar, the running clock, the live pips, and the chip + party box on the
            //    other tab.
            client.InjectPush(new Server.Net.Protocol.LobbyPush
            {
                Kind = Server.Net.Protocol.LobbyPushKind.QueueStatus,
                Queue = new Server.Net.Protocol.QueueStatusData
                {
                    State = Server.Net.Protocol.QueueState.Searching, HumansFound = 7,
                    Online = 128, Searching = 14
                }
            });
            // This pause is longer than the others, so time passes on the running search clock
            // before the shot.
            yield return new WaitForSecondsRealtime(2.2f);
            yield return FrontendShot("play-searching");
            Debug.Log($"ClosedTestUiCaptureController: matchmaking[searching] bar={mm.SearchBarShown} timer='{mm.TimerText}'" +
                $" status='{mm.StatusText}' pips={mm.LitPips}");
            // ShowTab(false) moves to the other tab to capture the search chip and party box while
            // still searching; ShowTab(true) at the end of this step switches back.
            fe.Lobby.ShowTab(false);
            yield return new WaitForSecondsRealtime(0.6f);
            yield return FrontendShot("custom-rooms-searching");
            Debug.Log($"ClosedTestUiCaptureController: matchmaking[custom] chip={fe.Lobby.SearchChipShown}" +
                $" '{fe.Lobby.SearchChipText}' partyBox={fe.Lobby.PartyBoxShown} '{fe.Lobby.PartyBoxTitleText}'");
            // An Idle push ends the search, so the next custom-rooms shot is taken without the
            // search state.
            client.InjectPush(new Server.Net.Protocol.LobbyPush
            {
                Kind = Server.Net.Protocol.LobbyPushKind.QueueStatus,
                Queue = new Server.Net.Protocol.QueueStatusData { State = Server.Net.Protocol.QueueState.Idle, Online = 128, Searching = 14 }
            });
            yield return new WaitForSecondsRealtime(0.6f);
            yield return FrontendShot("custom-rooms");
            fe.Lobby.ShowTab(true);

            // 5. MATCH FOUND — the popup with the 10-second clock, the accepted dots and the line.
            client.InjectPush(new Server.Net.Protocol.LobbyPush
            {
                Kind = Server.Net.Protocol.LobbyPushKind.QueueStatus,
                Queue = new Server.Net.Protocol.QueueStatusData
                {
                    State = Server.Net.Protocol.QueueState.Searching, HumansFound = 9,
                    Online = 128, Searching = 14
                }
            });
            // The popup data sets Humans 7 and Bots 3 with 2 accepted and a 10-second timeout; it
            // arrives right after a Searching push so the popup opens over an active search.
            client.InjectPush(new Server.Net.Protocol.LobbyPush
            {
                Kind = Server.Net.Protocol.LobbyPushKind.MatchFound,
                Found = new Server.Net.Protocol.MatchFoundData
                {
                    CandidateId = 1, Humans = 7, Bots = 3, Rated = false, TimeoutSeconds = 10, Accepted = 2
                }
            });
            // The popup line, rated text, timer and accepted text are logged after the shot to
            // match what was captured.
            yield return new WaitForSecondsRealtime(1.2f);
            yield return FrontendShot("play-found");
            Debug.Log($"ClosedTestUiCaptureController: matchmaking[popup] line='{mm.PopupLineText}' rated='{mm.PopupRatedText}'" +
                $" timer='{mm.PopupTimerText}' accepted='{mm.PopupAcceptedText}'");

            // Everyone in: the matched room arrives and the pick screen opens.
            client.InjectPush(new Server.Net.Protocol.LobbyPush
            {
                Kind = Server.Net.Protocol.LobbyPushKind.RoomState,
                State = new Server.Net.Protocol.RoomStateData
                {
                    Code = "ZZZZZZ", Name = "Find match", OwnerPlayerId = -1, Matched = true,
                    PickSecondsLeft = 14, BotFill = true, IsPublic = false,
                    TeamA = new Server.Net.Protocol.RoomMember[]
                    {
                        new Server.Net.Protocol.RoomMember(me, "Lune", "", 0, Server.Net.Protocol.CharacterSex.Male, false, "", null),
                        new Server.Net.Protocol.RoomMember(me + 1, "Mira", "Cantor", 0, Server.Net.Protocol.CharacterSex.Male, false, "", null),
                        null, null, null
                    },
                    TeamB = new Server.Net.Protocol.RoomMember[5]
                }
            });
            // After the matched RoomState push (owner -1, TeamA with the local player and one mate
            // in five slots, TeamB five empty slots, 14 pick seconds left), this waits up to 10
            // seconds for the room screen.
            yield return WaitUntil(() => fe.CurrentScreen == FrontendScreen.Room, 10f, "pick room");
            yield return new WaitForSecondsRealtime(1f);
            yield return FrontendShot("room_pick");
            Debug.Log($"ClosedTestUiCaptureController: matchmaking[pick] count='{fe.RoomView.PickCountText}'");
            // Quit ends the run after the pick shot; in the Unity editor Application.Quit has no
            // effect.
            Application.Quit();
        }

        // Renders the whole patcher family on the title screen: every phase the panel has to show, the
        // server mismatch card with and without an updater under it, and the updating-server notice.
        private IEnumerator RunFrontendPatcher(FrontendController fe)
        {
            // The same nickname and test code go both into the view fields and into TitleState
            // before Bind, so the view and its state agree.
            var title = fe.Title;
            title.SetDownloadUrl("https://updates.example/download");
            title.SetFields("Lune", "friday-7", "127.0.0.1:7907");
            fe.TitleState.Nickname = "Lune";
            fe.TitleState.TestCode = "friday-7";
            title.Bind(fe.TitleState, false);

            // One manifest is shared by the required card and the download models, so its package
            // size is the total used for both download shots.
            var m = new Updater.UpdateManifest
            {
                version = "0.9.2", buildId = "0.9.2+bbbbbbbbbbbb-macos",
                package = new Updater.UpdatePackage { size = 186646528 }
            };
            // Each PatcherShot replaces the previous panel model, so the order of these calls is
            // the order of the captures.
            yield return PatcherShot(title, "title_normal", Updater.UpdatePanelModel.None());
            yield return PatcherShot(title, "required", Updater.UpdatePanelModel.Required(m));
            yield return PatcherShot(title, "preparing", Updater.UpdatePanelModel.Preparing());
            // One Downloading instance is shot twice: first fresh, then after SetProgress gives it
            // a byte count, the package size and a third value.
            var dl = Updater.UpdatePanelModel.Downloading(m.package.size);
            yield return PatcherShot(title, "download_start", dl);
            dl.SetProgress(78643200L, m.package.size, 14.0);
            yield return PatcherShot(title, "download_progress", dl);
            yield return PatcherShot(title, "installing", Updater.UpdatePanelModel.Installing());
            // Failure texts come from the UpdatePanelModel text helpers, so each shot shows the
            // panel's own wording for that failure.
            yield return PatcherShot(title, "failed_rolled_back", Updater.UpdatePanelModel.Failed(Updater.UpdatePanelModel.RolledBackText()));
            yield return PatcherShot(title, "failed_before", Updater.UpdatePanelModel.Failed(Updater.UpdatePanelModel.FailedBeforeText()));
            yield return PatcherShot(title, "failed_network",
                Updater.UpdatePanelModel.Failed(Updater.UpdatePanelModel.DownloadText(Updater.DownloadFailure.Network, "")));
            // PreconditionResult carries the failure kind, a detail string and a byte count; the
            // disk case fills the byte count, the folder case fills the detail string and the busy
            // case leaves both empty.
            yield return PatcherShot(title, "failed_disk", Updater.UpdatePanelModel.Failed(Updater.UpdatePanelModel.PreconditionText(
                new Updater.PreconditionResult(Updater.PreconditionFailure.DiskSpace, "", 432013312L))));
            yield return PatcherShot(title, "failed_folder", Updater.UpdatePanelModel.Failed(Updater.UpdatePanelModel.PreconditionText(
                new Updater.PreconditionResult(Updater.PreconditionFailure.NotDedicatedFolder, "Documents, Photos.zip", 0L))));
            yield return PatcherShot(title, "failed_in_progress", Updater.UpdatePanelModel.Failed(Updater.UpdatePanelModel.PreconditionText(
                new Updater.PreconditionResult(Updater.PreconditionFailure.Busy, "", 0L))));
            yield return PatcherShot(title, "blocked_offline", Updater.UpdatePanelModel.Blocked());
            yield return PatcherShot(title, "cannot_self_update", Updater.UpdatePanelModel.CannotSelfUpdate());
            yield return PatcherShot(title, "finishing", Updater.UpdatePanelModel.Finishing());
            yield return PatcherShot(title, "starting", Updater.UpdatePanelModel.Starting());
            yield return PatcherShot(title, "repairing", Updater.UpdatePanelModel.Repairing());
            // Resets the update panel to None before the mismatch shots so no patcher model from
            // the loop is left on screen.
            title.SetUpdateModel(Updater.UpdatePanelModel.None());

            // The mismatch card — Rejected(ClientOutOfDate) through the title state.
            fe.TitleState.OnRejected(Server.Net.Protocol.HelloRejectReason.VersionMismatch, "https://updates.example/download");
            title.Bind(fe.TitleState, true);
            yield return new WaitForSecondsRealtime(0.4f);
            yield return FrontendShot("patcher_mismatch_link");
            // The same mismatch card is shot with SetMismatchCanUpdate false and then true, and it
            // is reset to false before the server-updating model is set.
            title.SetMismatchCanUpdate(true);
            yield return new WaitForSecondsRealtime(0.4f);
            yield return FrontendShot("patcher_mismatch_update");
            title.SetMismatchCanUpdate(false);
            yield return PatcherShot(title, "server_updating", Updater.UpdatePanelModel.ServerUpdating());
        }

        /// <summary>
        /// Sets one model, waits 0.4 seconds for the panel to redraw and saves the shot under a
        /// "patcher_" prefixed name.
        /// </summary>
        private IEnumerator PatcherShot(TitleView title, string name, Updater.UpdatePanelModel model)
        {
            title.SetUpdateModel(model);
            yield return new WaitForSecondsRealtime(0.4f);
            yield return FrontendShot("patcher_" + name);
        }

        /// <summary>
        /// A three-stage gate: the runner must be ready, then the HUD view must be known with at
        /// least four roster entries, then the prep panel must be shown with a draft. Callers read
        /// prep.Draft right after this, which is why the draft check is needed.
        /// </summary>
        private IEnumerator WaitPrepPanel(PrepUiController prep)
        {
            yield return WaitReady();
            yield return WaitUntil(
                () => hud.CurrentView.Known && simulationRunner.Roster.Count >= 4,
                120f, "the roster and the first phase");
            yield return WaitUntil(
                () => prep.IsPanelShown && prep.Draft != null,
                60f, "the prep panel");
            // One extra realtime second lets the panel finish laying out before the first shot.
            yield return new WaitForSecondsRealtime(1f);
        }

        /// <summary>
        /// One line per teammate with potions, ready flag, share flag and held item; it is both
        /// logged and compared as a whole to notice any change in the strip.
        /// </summary>
        private string MatesText(PrepUiController prep)
        {
            return string.Join(", ", prep.Teammates.Select(m =>
                $"{m.Nickname}(hp {m.HpPotions}, sp {m.SpPotions}, ready {m.Ready}, share {m.HasShare}, item {m.HeldItemId})"));
        }

        private IEnumerator RunOnlinePrep()
        {
            var prep = FindFirstObjectByType<PrepUiController>();
            yield return WaitPrepPanel(prep);

            // The network state supplies the assigned class id used to choose a held item below.
            var net = simulationRunner.Network;
            // The draft fields are read here without a null check because WaitPrepPanel waited for
            // the draft to exist.
            Debug.Log($"ClosedTestUiCaptureController: prep[start] panel={prep.IsPanelShown}" +
                $" autoSubmits={prep.AutoSubmitCount} draftSource={prep.Draft.SourceKey}" +
                $" stats={string.Join("/", prep.Draft.Stats)} hp={prep.Draft.HpPotions} sp={prep.Draft.SpPotions}" +
                $" saved={prep.View.SavedCardCount} presets={prep.View.PresetCardCount}" +
                $" mates=[{MatesText(prep)}] timer={prep.View.TimerText}");
            yield return Shot("panel_builds_presets");

            // Waits for the teammate strip to change.
            var before = MatesText(prep);
            // Any change to any teammate field makes the text differ from the snapshot and ends
            // the wait, with a 40-second limit.
            yield return WaitUntil(() => MatesText(prep) != before, 40f, "the teammate strip to update");
            yield return new WaitForSecondsRealtime(0.8f);
            Debug.Log($"ClosedTestUiCaptureController: prep[mate-update] before=[{before}] after=[{MatesText(prep)}]");
            yield return Shot("teammate_entry_updated");

            // Tapping a teammate opens their build card.
            var mate = prep.Teammates.FirstOrDefault();
            // ToggleTeammate is called twice with the same id: once to open the build card for the
            // shot and once afterwards to close it, so later steps see the panel without the card.
            prep.ToggleTeammate(mate.PlayerId);
            yield return new WaitForSecondsRealtime(0.6f);
            Debug.Log($"ClosedTestUiCaptureController: prep[mate-open] detailOpen={prep.View.IsDetailOpen} mate={mate.Nickname}");
            yield return Shot("teammate_build_open");
            prep.ToggleTeammate(mate.PlayerId);

            // Picks a held item other than the class default.
            var classes = simulationRunner.Classes;
            // The local player's class is looked up by its assigned id, and its held items give a
            // choice other than the default.
            var arcanist = classes[net.AssignedClassId];
            // First takes the first held item whose id differs from the default; LINQ First throws
            // if the class has no such item.
            var second = arcanist.HeldItems.First(h => h.Id != arcanist.DefaultHeldItemId).Id;
            prep.ChooseHeldItem(second);
            yield return new WaitForSecondsRealtime(0.8f);
            // The snapshot is read after 0.8 seconds so the log can compare the chosen item with
            // the entity's current held item.
            simulationRunner.TryGetEntitySnapshot(simulationRunner.LocalEntityId, out var afterSwap);
            Debug.Log($"ClosedTestUiCaptureController: prep[held] chosen={second} entityHeld={afterSwap.CurrentHeldItemId}");

            // Three Ready out of four, then the fourth; the wait ends when the round starts.
            yield return WaitUntil(
                () => simulationRunner.ReadyState != null &&
                      simulationRunner.ReadyState.ReadyA + simulationRunner.ReadyState.ReadyB >= 3,
                60f, "3 of 4 Ready");
            // The wait above adds the ready counts of both teams, so it ends once any three of the
            // four seats are ready.
            yield return new WaitForSecondsRealtime(0.6f);
            // The remaining time at three of four ready is kept so the log can set it beside how
            // fast the round starts after the fourth.
            var timerBefore = hud.CurrentView.RemainingSeconds;
            Debug.Log($"ClosedTestUiCaptureController: prep[ready-3of4] timer={prep.View.TimerText} remaining={timerBefore:0.0}s count='{prep.View.ReadyCountText}'");
            yield return Shot("ready_3_of_4_timer_running");

            // Taken just before the local toggle; for example, a toggle at 12.40 and the Round
            // phase seen at 12.75 give startedAfter = 0.35 seconds.
            var allReadyAt = Time.realtimeSinceStartup;
            simulationRunner.SubmitReadyToggle();
            yield return WaitUntil(() => hud.CurrentView.Phase == MatchPhase.Round, 20f,
                "the round to start after all Ready");
            var startedAfter = Time.realtimeSinceStartup - allReadyAt;
            Debug.Log($"ClosedTestUiCaptureController: prep[ready-skip] timerBefore={timerBefore:0.0}s" +
                $" roundStartedAfter={startedAfter:0.00}s phase={hud.CurrentView.Phase} panelShown={prep.IsPanelShown} remaining={hud.CurrentView.RemainingSeconds:0.0}s");
            // Lets the round start settle before the held item is read again.
            yield return new WaitForSecondsRealtime(1.5f);

            // The held item once the round has started.
            simulationRunner.TryGetEntitySnapshot(simulationRunner.LocalEntityId, out var onRound1);
            // Logs the held item after the round start together with the resend count and the
            // class default, so the log shows which item the entity holds once the round is
            // running.
            Debug.Log($"ClosedTestUiCaptureController: prep[round] heldAfterRespawn={onRound1.CurrentHeldItemId}" +
                $" resends={prep.HeldItemResendCount} default={arcanist.DefaultHeldItemId} panelShown={prep.IsPanelShown}");
            yield return Shot("round_started_hud_back");
            Application.Quit();
        }

        // Two-humans seat: the live teammate strip with the enemy prep build never shown.
        private IEnumerator RunOnlinePrepEnemy()
        {
            // Same gate as the main prep routine, then a two-second pause before the strip is
            // logged.
            var prep = FindFirstObjectByType<PrepUiController>();
            yield return WaitPrepPanel(prep);
            yield return new WaitForSecondsRealtime(2f); // build pushes in

            // The strip card count, prep share count and viewer team are logged with the teammate
            // text for the two-humans seat.
            Debug.Log($"ClosedTestUiCaptureController: prep-enemy mates=[{MatesText(prep)}]" +
                $" stripCards={prep.View.StripCardCount} shares={simulationRunner.PrepShares.Count} team={simulationRunner.ViewerTeam}");
            yield return Shot("enemy_prep_no_enemy_strip");

            // After the shot this seat waits three seconds, submits its ready toggle and waits up
            // to 60 seconds for the round before quitting.
            yield return new WaitForSecondsRealtime(3f);
            simulationRunner.SubmitReadyToggle();
            yield return WaitUntil(() => hud.CurrentView.Phase == MatchPhase.Round, 60f, "the round");
            yield return new WaitForSecondsRealtime(1f);
            Application.Quit();
        }

        // Bot seat: readies up in two preps in a row and waits for round 2.
        private IEnumerator RunOnlinePrepRound2Bot()
        {
            // The bot seat needs only the panel gate; it takes no shots.
            var prep = FindFirstObjectByType<PrepUiController>();
            yield return WaitPrepPanel(prep);
            yield return new WaitForSecondsRealtime(3f);
            simulationRunner.SubmitReadyToggle();
            // Waiting for Round first is needed: the phase is still Prep at this point, so a
            // direct wait for Prep would pass at once and the second toggle would land in prep 1.
            yield return WaitUntil(() => hud.CurrentView.Phase == MatchPhase.Round, 60f, "round 1");
            yield return WaitUntil(() => hud.CurrentView.Phase == MatchPhase.Prep, 60f, "prep 2");
            yield return new WaitForSecondsRealtime(3f);
            // The second toggle is sent in prep 2, and the next wait only ends once round 2 has
            // started.
            simulationRunner.SubmitReadyToggle();
            yield return WaitUntil(() => hud.CurrentView.Phase == MatchPhase.Round, 60f, "round 2");
            yield return new WaitForSecondsRealtime(2f);
            Application.Quit();
        }
    }
}
