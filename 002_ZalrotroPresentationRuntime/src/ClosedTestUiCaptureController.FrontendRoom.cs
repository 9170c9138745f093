/*
 * Scripts one pass through the frontend room screen for a UI capture run, either as the room owner
 * or as a guest. Each branch presses UI controls or sends client commands, waits with a timeout
 * until the screen or room state shows the result, then saves a screenshot and logs view text. The
 * owner branch creates the room, writes its code to room-code.txt in the output folder and waits
 * until the configured player and spectator counts are reached. The guest branch joins by the code
 * in -uiRoomCode. Later guest steps are driven by room chat commands and by waiting for the screen
 * changes that follow them. TeamOf and Log are small helpers for finding seats and dumping the
 * room view model.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalrotro.Server.Net.Match;
using Zalrotro.Server.Net.Protocol;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Debug = UnityEngine.Debug;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class ClosedTestUiCaptureController : MonoBehaviour
    {
        /// <summary>
        /// Steps run strictly in sequence because each wait depends on the state reached by the
        /// step before it. rightCode fills the title screen's test code field, and owner selects
        /// which branch runs. Any wait that runs out of time goes through WaitUntil, which receives
        /// the label shown as its last argument.
        /// </summary>
        IEnumerator RunFrontendRoom(FrontendController fe, string rightCode, bool owner)
        {
            fe.Title.NicknameField.value = "Lune";
            fe.Title.TestCodeField.value = rightCode;
            yield return new WaitForSecondsRealtime(0.3f);
            fe.PressConnect();
            // FrontendSession.Client is read only once the lobby screen is up, after connecting.
            yield return WaitUntil(() => fe.CurrentScreen == FrontendScreen.Lobby, 20f, "lobby screen");
            var c = FrontendSession.Client;
            // A missing or non-numeric argument falls back to the default, so "-uiRoomPlayers abc"
            // gives 9 players and a missing spectator argument gives 2.
            int players = int.TryParse(GetArg("-uiRoomPlayers"), out var pv) ? pv : 9;
            int spectators = int.TryParse(GetArg("-uiRoomSpectators"), out var sv) ? sv : 2;
            if (owner)
            {
                fe.PressCreate("Lune's room", true);
                yield return WaitUntil(() => fe.CurrentScreen == FrontendScreen.Room, 10f, "created room");
                c.OwnerSetMode(RoomMode.FreeForAll);
                // The wait checks c.Room.Mode rather than trusting the request, so the screenshot
                // only shows the mode once the room state reports it.
                yield return WaitUntil(() => c.Room != null && c.Room.Mode == RoomMode.FreeForAll, 10f, "mode FreeForAll solo");
                yield return new WaitForSecondsRealtime(0.8f);
                yield return FrontendShot("owner_ffa_solo");
                c.OwnerSetMode(RoomMode.Standard);
                yield return WaitUntil(() => c.Room != null && c.Room.Mode == RoomMode.Standard, 10f, "mode 5v5");
                // c.Room is non-null here because the wait just before this line required it.
                File.WriteAllText(Path.Combine(_out, "room-code.txt"), c.Room.Code);
                // A longer 60 second timeout is used here, since the room must reach both the
                // player count and the spectator count.
                yield return WaitUntil(() => c.Room != null && RoomScreenModel.PlayerCount(c.Room) >= players
                    && c.Room.Spectators.Count >= spectators, 60f, "room filled");
                yield return new WaitForSecondsRealtime(0.6f);
                yield return FrontendShot("owner_no_class_yet");
                // Log reads fe.Room.State without a null check, so it is only called after the
                // room screen has received state.
                Log(fe, "owner-no-class");

                fe.Room.PressClass("Warlock");
                // The owner's class counts as applied only when the view model's ViewerClassId
                // matches.
                yield return WaitUntil(() => fe.Room.State != null && fe.Room.State.ViewerClassId == "Warlock", 10f, "owner class");
                yield return new WaitForSecondsRealtime(0.5f);
                Debug.Log(
                    $"ClosedTestUiCaptureController: frontend[room] start enabled={fe.RoomView.StartButton.enabledSelf} "
                    + $"reason='{fe.RoomView.StartReasonText}'");
                yield return FrontendShot("owner_start_disabled");
                Log(fe, "owner-start-disabled");

                yield return FrontendShot("sex_warlock");
                Debug.Log("ClosedTestUiCaptureController: frontend[room] sex buttons="
                    + string.Join("|", fe.Room.State.SexButtons.Select(x => x.Label + (x.Enabled ? "" : "(off)") + (x.Selected ? "*" : ""))));

                fe.Room.PressClass("Cantor");
                yield return WaitUntil(() => fe.Room.State != null && fe.Room.State.ViewerClassId == "Cantor", 10f, "owner cantor");
                yield return new WaitForSecondsRealtime(0.5f);
                yield return FrontendShot("sex_cantor");
                Debug.Log("ClosedTestUiCaptureController: frontend[room] sex buttons="
                    + string.Join("|", fe.Room.State.SexButtons.Select(x => x.Label + (x.Enabled ? "" : "(off)") + (x.Selected ? "*" : ""))));
                // The owner returns to Warlock so that the class-taken and kick steps start from a
                // known class.
                fe.Room.PressClass("Warlock");
                yield return WaitUntil(() => fe.Room.State != null && fe.Room.State.ViewerClassId == "Warlock", 10f, "owner warlock again");

                // class taken toast: find a teammate holding a class.
                var taken = c.Room.TeamA.Concat(c.Room.TeamB)
                    .First(m => m != null && m.PlayerId != c.PlayerId && m.ClassId.Length > 0
                        && TeamOf(c.Room, m.PlayerId) == TeamOf(c.Room, c.PlayerId));
                // First throws if no other member on the owner's team holds a class. The member
                // found this way is the one whose class is pressed here, so the press produces the
                // class-taken toast.
                fe.Room.PressClass(taken.ClassId);
                yield return WaitUntil(() => fe.RoomView.ToastShown, 10f, "class taken toast");
                yield return new WaitForSecondsRealtime(0.4f);
                Debug.Log($"ClosedTestUiCaptureController: frontend[room] toast='{fe.RoomView.ToastText}' asked={taken.ClassId} heldBy={taken.Nickname}");
                yield return FrontendShot("owner_class_taken_toast");

                // kick someone: pick a member without a class.
                var classless = c.Room.TeamA.Concat(c.Room.TeamB)
                    .First(m => m != null && m.ClassId.Length == 0 && m.PlayerId != c.PlayerId);
                // The kick target is the first seated member other than the owner who has no
                // class; First throws if every other member has one. AskKick only opens the
                // confirmation, and ConfirmYes below carries it out.
                fe.Room.AskKick(classless.PlayerId, classless.Nickname);
                yield return new WaitForSecondsRealtime(0.4f);
                Debug.Log($"ClosedTestUiCaptureController: frontend[room] confirm='{fe.RoomView.ConfirmTitleText}'");
                yield return FrontendShot("owner_kick_confirm");
                fe.RoomView.ConfirmYes();
                // The kick counts as applied once no seat in either team holds that player id;
                // empty seats are null and are skipped.
                yield return WaitUntil(() =>
                    c.Room != null && c.Room.TeamA.Concat(c.Room.TeamB).All(m => m == null || m.PlayerId != classless.PlayerId),
                    10f, "kick applied");
                yield return new WaitForSecondsRealtime(0.6f);
                Debug.Log(
                    $"ClosedTestUiCaptureController: frontend[room] start enabled={fe.RoomView.StartButton.enabledSelf} "
                    + $"reason='{fe.RoomView.StartReasonText}' players='{fe.RoomView.PlayersText}'");
                yield return FrontendShot("owner_start_enabled");

                // owner settings: Crownfall isles.
                c.OwnerSettings(RoomMap.CrownfallIsles, c.Room.IsPublic, c.Room.PrepSeconds);
                yield return WaitUntil(() => c.Room != null && c.Room.Map == RoomMap.CrownfallIsles, 10f, "map CrownfallIsles");
                yield return new WaitForSecondsRealtime(0.5f);
                // The map options are computed locally from the room state with
                // RoomScreenModel.Compute, passing null for its other inputs, only to log which
                // option is marked selected.
                Debug.Log($"ClosedTestUiCaptureController: frontend[room] map={c.Room.Map} options='{string.Join("|", RoomScreenModel.Compute(c.Room, c.PlayerId, null, null, null).MapOptions.Select(o => o.Label + (o.Selected ? "*" : "")))}'");
                yield return FrontendShot("owner_map_crownfall");

                // best-of-3 match result block.
                fe.Room.LastResult = new RoomMatchResult { ScoreA = 2, ScoreB = 1 };
                fe.Room.OnRoomState(c.Room);
                yield return new WaitForSecondsRealtime(0.4f);
                yield return FrontendShot("owner_after_bo3");
                // The result is cleared before the mode change, so the later room updates do not
                // keep showing it.
                fe.Room.LastResult = null;
                c.OwnerSetMode(RoomMode.FreeForAll);
                yield return WaitUntil(() => c.Room != null && c.Room.Mode == RoomMode.FreeForAll, 10f, "mode FreeForAll");
                yield return new WaitForSecondsRealtime(0.6f);
                yield return FrontendShot("owner_ffa_party_row");

                c.RoomChat("!done");
                yield return new WaitForSecondsRealtime(0.5f);
                // AskLeave opens the leave confirmation, and its title and body are logged before
                // ConfirmYes confirms it.
                fe.Room.AskLeave();
                yield return new WaitForSecondsRealtime(0.4f);
                Debug.Log($"ClosedTestUiCaptureController: frontend[room] leave confirm shown={fe.RoomView.ConfirmShown} title='{fe.RoomView.ConfirmTitleText}' body='{fe.RoomView.ConfirmBodyText}'");
                yield return FrontendShot("owner_leave_confirm");
                fe.RoomView.ConfirmYes();
                yield return WaitUntil(() => fe.CurrentScreen == FrontendScreen.Lobby, 10f, "owner left");
            }
            else
            {
                // A missing -uiRoomCode gives an empty code, and the join is then expected to fail
                // the "joined" wait.
                string code = GetArg("-uiRoomCode") ?? "";
                fe.PressJoinCode(code, false);
                yield return WaitUntil(() => fe.CurrentScreen == FrontendScreen.Room, 10f, "joined");
                yield return WaitUntil(() => c.Room != null && RoomScreenModel.PlayerCount(c.Room) >= players
                    && c.Room.Spectators.Count >= spectators, 30f, "room filled");
                yield return new WaitForSecondsRealtime(0.6f);
                // The log notes whether the start button is absent, and the rename button's
                // display style, for the guest view.
                Debug.Log($"ClosedTestUiCaptureController: frontend[guest] owner={fe.RoomView.OwnerLineText} start={(fe.RoomView.StartButton == null ? "absent" : "present")} rename={fe.RoomView.RenameButton.style.display.value}");
                yield return FrontendShot("guest_view");
                Log(fe, "guest");

                // pick a free class, then take a teammate's class: toast fires.
                var teamList = c.Room.TeamA.Concat(c.Room.TeamB)
                    .Where(m => m != null && TeamOf(c.Room, m.PlayerId) == TeamOf(c.Room, c.PlayerId) && m.ClassId.Length > 0)
                    .ToList();
                // The free class is the first class in ClassOrder that no teammate holds; First
                // throws if teammates hold all of them.
                string free = RoomScreenModel.ClassOrder.First(id => teamList.All(m => m.ClassId != id));
                fe.Room.PressClass(free);
                yield return WaitUntil(() => fe.Room.State != null && fe.Room.State.ViewerClassId == free, 10f, "guest class");
                // teamList[0] requires at least one teammate with a class when the list was built,
                // otherwise indexing throws.
                fe.Room.PressClass(teamList[0].ClassId);
                yield return WaitUntil(() => fe.RoomView.ToastShown, 10f, "toast");
                yield return new WaitForSecondsRealtime(0.5f);
                Debug.Log($"ClosedTestUiCaptureController: frontend[guest] picked={free} toast='{fe.RoomView.ToastText}'");
                yield return FrontendShot("guest_class_taken_toast");

                // chat: send/receive lines + panel.
                c.RoomChat("hello room");
                yield return new WaitForSecondsRealtime(0.8f);
                // The last chat line is read at index ChatLineCount minus one.
                Debug.Log($"ClosedTestUiCaptureController: frontend[guest] chat lines={fe.RoomView.ChatLineCount} last='{fe.RoomView.ChatLineText(fe.RoomView.ChatLineCount - 1)}'");
                yield return FrontendShot("guest_chat");

                // kicked by host: back to lobby with notice.
                c.RoomChat("!kick");
                // After the "!kick" chat line, the guest waits to land back in the lobby and then
                // logs the lobby message.
                yield return WaitUntil(() => fe.CurrentScreen == FrontendScreen.Lobby, 10f, "kicked");
                yield return new WaitForSecondsRealtime(0.6f);
                Debug.Log($"ClosedTestUiCaptureController: frontend[guest] kicked -> screen={fe.CurrentScreen} message='{fe.Lobby.MessageText}'");
                yield return FrontendShot("guest_kicked_to_lobby");
                // The guest rejoins with the same code so that the owner-leaving case can be
                // captured from inside the room.
                fe.PressJoinCode(code, false);
                yield return WaitUntil(() => fe.CurrentScreen == FrontendScreen.Room, 10f, "rejoined");
                yield return new WaitForSecondsRealtime(0.5f);
                c.RoomChat("!bye");
                // A 15 second timeout is used for the return to the lobby after the owner leaves.
                yield return WaitUntil(() => fe.CurrentScreen == FrontendScreen.Lobby, 15f, "owner left");
                yield return new WaitForSecondsRealtime(0.6f);
                Debug.Log($"ClosedTestUiCaptureController: frontend[guest] owner left -> screen={fe.CurrentScreen} message='{fe.Lobby.MessageText}'");
                yield return FrontendShot("guest_owner_left");
            }
        }

        /// <summary>
        /// Returns the team index that FindSeat reports for the player and discards its second
        /// output.
        /// </summary>
        static int TeamOf(RoomStateData room, int playerId)
        {
            RoomScreenModel.FindSeat(room, playerId, out int t, out _);
            return t;
        }

        /// <summary>
        /// Prints team A and team B from the view model slots. An open slot prints "-", and a taken
        /// slot prints nickname/abbreviation, or nickname/? when the player has no class; for
        /// example "Lune/?,-". The start state prints as hidden, disabled or enabled, and each
        /// class card prints as name:subtext, with "(off)" when disabled.
        /// </summary>
        static void Log(FrontendController fe, string what)
        {
            var s = fe.Room.State;
            string a = string.Join(",", s.Slots[0].Select(x => x.IsOpen ? "-" : x.Nickname + "/" + (x.HasClass ? x.ClassAbbr : "?")));
            string b = string.Join(",", s.Slots[1].Select(x => x.IsOpen ? "-" : x.Nickname + "/" + (x.HasClass ? x.ClassAbbr : "?")));
            Debug.Log($"ClosedTestUiCaptureController: frontend[room:{what}] owner={s.ViewerIsOwner} A=[{a}] B=[{b}] spectators={s.SpectatorsText} "
                + $"start={(s.StartVisible ? (s.StartEnabled ? "enabled" : "disabled") : "hidden")} reason='{s.StartReason}' "
                + $"cards=[{string.Join(" | ", s.ClassCards.Select(x => x.Name + ":" + x.SubText + (x.Enabled ? "" : "(off)")))}]");
        }
    }
}
