/*
 * Walks the presentation layer's real views and controllers through a scripted series of states
 * and captures the window at each one. Coroutines pause on real-time waits so UI Toolkit can lay
 * out and repaint before every shot. The account sequence builds standalone view and model objects
 * filled with fixture data. The bot-fill sequence goes through the frontend into a live hosted
 * room and waits for the client's room state to reflect each owner command. The match sequence
 * then captures the HUD, chat and escape menu and quits. Static helpers below walk the UI Toolkit
 * tree: they collect visible clickable elements, build path signatures, force pseudo-states and
 * report clipping parents through reflection, and hide text and art, with reflection handles
 * cached in static fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Zalrotro.Server.Net;
using Zalrotro.Server.Net.Match;
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Simulation.Combat;
using Zalrotro.Simulation.Match;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Automated UI capture. It "presses" each menu and the HUD by driving the real
    /// controllers, saves a PNG of the app window after every change, and then quits.
    /// </summary>
    public sealed partial class ClosedTestUiCaptureController : MonoBehaviour
    {
        /// <summary>
        /// Reflection handle to VisualElement's non-public pseudoStates property. SetPseudo looks
        /// it up on its first call, and all instances share it.
        /// </summary>
        static PropertyInfo _pseudo;

        /// <summary>
        /// Set from the Inspector. RunBotFillMatch reads the roster and network from
        /// simulationRunner and the match phase from hud.
        /// </summary>
        public SimulationRunner simulationRunner;
        public ClosedTestHudController hud;

        string _out;
        int _shot;
        int _atlasShot;
        SkillBarController _bar;
        SkillInputController _skillInput;
        static int s_loopStage;
        static int _flowStage;

        // Login and legal screens, each captured on its own so the PNG names which one
        // is on screen.
        IEnumerator RunFrontendAccount()
        {
            // The view is built directly and attached to the shared menu root, not reached through
            // the frontend, so any screen can be forced by calling its Show method with fixture
            // data.
            var view = new AccountScreensView();
            ClosedTestUiRoot.Instance.MenuRoot.Add(view.Root);
            // WaitForSecondsRealtime uses unscaled time, so these pauses still elapse if the time
            // scale is zero. Each pause gives the new state frames to lay out and paint before the
            // shot.
            yield return new WaitForSecondsRealtime(0.3f);

            // ShowTerms(false) is the plain terms screen. The later ShowTerms(true) call draws the
            // same screen in its updated form.
            view.ShowTerms(false);
            yield return new WaitForSecondsRealtime(0.4f);
            yield return FrontendShot("terms_th");

            view.ShowLegal(LegalDoc.Terms, LegalLanguage.English);
            yield return new WaitForSecondsRealtime(0.4f);
            yield return FrontendShot("terms_en");

            view.ShowLegal(LegalDoc.Privacy, LegalLanguage.Thai);
            yield return new WaitForSecondsRealtime(0.4f);
            yield return FrontendShot("privacy_th");
            view.Hide();

            // The same screen with the version bump, and the age wall.
            view.ShowLegal(LegalDoc.Terms, LegalLanguage.Thai);
            view.ShowTerms(true);
            yield return new WaitForSecondsRealtime(0.4f);
            yield return FrontendShot("terms_updated");

            // The two birth-year strings are one year apart, so the same flow lands on each side
            // of the age limit. The flow is shown again after the year changes so the refused
            // state replaces the allowed one.
            var flow = new SignupFlow(2026);
            flow.AcceptTerms();
            flow.SetBirthYear("2556");   // turned 13 in 2026 -> allowed
            view.ShowAge(flow);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("age_13");
            flow.SetBirthYear("2557");   // turned 12 in 2026 -> refused
            view.ShowAge(flow);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("age_too_young");

            // The nickname check runs edit, check start and result in that order with rising
            // timestamps, and only then is shown. The out value of TryStartCheck is discarded.
            var nick = new NicknameCheck();
            nick.Edit("Lune", 0);
            nick.TryStartCheck(1.0, out _);
            nick.Result("Lune", NicknameState.Available);
            view.ShowNickname(nick, signup: true, submitting: false, AccountFailure.None, card: false);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("nickname_available");
            // The same row when the nick review bounced a name.
            nick.Edit("Admin", 2.0);
            nick.TryStartCheck(3.0, out _);
            nick.Result("Admin", NicknameState.Banned);
            view.ShowNickname(nick, signup: false, submitting: false, AccountFailure.None, card: false);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("rename_banned");

            // Two warnings with distinct ids, so both rows appear in one capture.
            view.ShowWarnings(new[]
            {
                new AccountWarning { Id = 1, Text = "Please keep chat friendly. Insults to other players are not allowed." },
                new AccountWarning { Id = 2, Text = "Your nickname broke the rules and was changed." },
            }, "");
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("warnings");

            // Loc.T fills the "seconds" placeholder of the waiting text with "12".
            view.ShowWaiting(Loc.T("account.waiting.body", ("seconds", "12")));
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("waiting");

            // Apply fills the model from a reply that marks a beta tester and links two providers,
            // so the panel shows both parts.
            var model = new AccountModel();
            model.Apply(new AccountReply
            {
                Account = new AccountInfo { PublicId = "P1234567890", Nickname = "Lune", BetaTester = true },
                Providers = new[] { "discord", "google" },
            });
            view.ShowPanel(model, new AccountClientConfig(), null);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("panel");

            var matches = new List<ProfileMatch>();
            var arenas = new[] { "wardens-cross", "crownfall-isles", "ruined-town" };
            var classes = new[] { "Warlock", "Arcanist", "Cantor", "Templar", "Ascetic" };
            // Index arithmetic varies each match. Every fifth (i = 4, 9, 14, 19) is an unrated FFA
            // match. i % 7 == 6 (i = 6, 13) is abandoned, otherwise even indices win. Each later
            // match ends 5400 seconds earlier. For example, i = 6 gives a standard, rated,
            // abandoned match on wardens-cross as Arcanist, with 3 kills and 3 deaths.
            for (int i = 0; i < 20; i++)
            {
                matches.Add(new ProfileMatch
                {
                    Mode = i % 5 == 4 ? "ffa" : "standard",
                    Arena = arenas[i % 3],
                    ClassId = classes[i % 5],
                    EndedAt = 1792400000 - i * 5400,
                    Outcome = i % 7 == 6 ? "abandoned" : (i % 2 == 0 ? "win" : "loss"),
                    Kills = 3 + (i % 6),
                    Deaths = 1 + (i % 4),
                    Rated = i % 5 != 4,
                });
            }
            // A friend's profile with twenty recent matches.
            var friend = new PlayerProfile
            {
                PublicId = "7K2M9XQ4TB",
                Nickname = "Mira",
                BetaTester = true,
                Rank = "gold",
                RatedGames = 31,
                RatedWins = 17,
                Matches = matches,
            };
            view.ShowProfile(friend, "");
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("profile");

            // A profile with no recent matches, and the not-found state.
            view.ShowProfile(new PlayerProfile { PublicId = "3ZC8N0HDRW", Nickname = "Sol" }, "");
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("profile_empty");
            view.ShowProfile(null, Loc.T("profile.notFound"));
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("profile_missing");

            // The nickname change as the shop shows it.
            var rename = new NicknameCheck();
            rename.Edit("Brynhild", 0);
            rename.TryStartCheck(1.0, out _);
            rename.Result("Brynhild", NicknameState.Available);
            view.ShowNickname(rename, signup: false, submitting: false, AccountFailure.None, card: true);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("shop_rename");

            // The confirm stage gets a one-element provider array. The reauth stage lists two
            // providers, so both buttons are drawn.
            view.ShowDelete(DeleteStage.Confirm, new LoginProvider[1], "");
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("delete_confirm");
            view.ShowDelete(DeleteStage.Reauth, new[] { LoginProvider.Discord, LoginProvider.Google }, "");
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("delete_reauth");
        }

        // Host a bot-fill custom room and start its match.
        IEnumerator RunFrontendBotFill(FrontendController fe, string rightCode)
        {
            // The title fields are filled as a player would fill them before PressConnect.
            // Reaching the lobby screen within 20 seconds is taken as a successful connect.
            fe.Title.NicknameField.value = "Lune";
            fe.Title.TestCodeField.value = rightCode;
            yield return new WaitForSecondsRealtime(0.3f);
            fe.PressConnect();
            yield return WaitUntil(() => fe.CurrentScreen == FrontendScreen.Lobby, 20f, "lobby screen");

            // Owner commands go straight through the client. The waits read c.Room, the room as
            // this client sees it, so each shot follows the change after it has come back rather
            // than just after it was sent.
            var c = FrontendSession.Client;
            fe.PressCreate("Lune's room", true);
            yield return WaitUntil(() => fe.CurrentScreen == FrontendScreen.Room, 10f, "created room");

            // The owner sits the Cantor class.
            fe.Room.PressClass("Cantor");
            // The wait checks State for null first, because the room state may not be filled in
            // yet right after the room opens.
            yield return WaitUntil(() => fe.Room.State != null && fe.Room.State.ViewerClassId == "Cantor", 10f, "owner class");
            // 5v5 Wardens Cross, fill still off.
            c.OwnerSettings(RoomMap.WardensCross, true, 30);
            yield return new WaitForSecondsRealtime(0.8f);
            yield return FrontendShot("owner_botfill_off");
            // Each map is set, confirmed through c.Room.Map and then captured. The tuple's name
            // serves as both the wait label and the shot name.
            foreach (var (map, name) in new[] { (RoomMap.CrownfallIsles, "map5v5_crownfall"), (RoomMap.Random, "map5v5_random") })
            {
                c.OwnerSettings(map, true, 30);
                yield return WaitUntil(() => c.Room != null && c.Room.Map == map, 10f, name);
                yield return new WaitForSecondsRealtime(0.6f);
                yield return FrontendShot(name);
            }
            // Logs the offered map values joined by "|", so the 5v5 list can be compared with the
            // FFA list logged below.
            Debug.Log($"ClosedTestUiCaptureController: frontend[map] 5v5 options='{string.Join("|", fe.Room.State.MapOptions.Select(o => o.Value))}'");
            // FFA shows Ruined Town, which 5v5 does not offer.
            c.OwnerSetMode(RoomMode.FreeForAll);
            yield return WaitUntil(() => c.Room != null && c.Room.Mode == RoomMode.FreeForAll, 10f, "ffa mode");
            c.OwnerSettings(RoomMap.RuinedTown, true, 30);
            yield return WaitUntil(() => c.Room.Map == RoomMap.RuinedTown, 10f, "ffa ruined town");
            yield return new WaitForSecondsRealtime(0.6f);
            Debug.Log($"ClosedTestUiCaptureController: frontend[map] ffa options='{string.Join("|", fe.Room.State.MapOptions.Select(o => o.Value))}'");
            yield return FrontendShot("mapffa_ruinedtown");
            // Back to 5v5: Ruined Town is gone again and the pick falls back to Random.
            c.OwnerSetMode(RoomMode.Standard);
            yield return WaitUntil(() => c.Room.Mode == RoomMode.Standard, 10f, "back to 5v5");
            Debug.Log($"ClosedTestUiCaptureController: frontend[map] back to 5v5 map={c.Room.Map} (Ruined Town falls back to Random)");
            // If the owner's class no longer reads Cantor after the mode round trip, it is pressed
            // again and confirmed before the remaining settings.
            if (fe.Room.State.ViewerClassId != "Cantor")
            {
                fe.Room.PressClass("Cantor");
                yield return WaitUntil(() => fe.Room.State.ViewerClassId == "Cantor", 10f, "owner class again");
            }
            // The map is restored and confirmed before bot fill is switched on, so the last owner
            // shot shows Wardens Cross with fill on.
            c.OwnerSettings(RoomMap.WardensCross, true, 30);
            yield return WaitUntil(() => c.Room.Map == RoomMap.WardensCross, 10f, "wardens cross again");
            c.OwnerSetBotFill(true);
            yield return WaitUntil(() => c.Room != null && c.Room.BotFill, 10f, "bot fill on");
            yield return new WaitForSecondsRealtime(0.8f);
            // Logs the bot-fill toggle's visibility and state together with the start button's
            // enabled flag and reason text, to check them against the capture.
            Debug.Log($"ClosedTestUiCaptureController: frontend[botfill] toggle visible={fe.Room.State.BotFillVisible} on={fe.Room.State.BotFillOn} start enabled={fe.RoomView.StartButton.enabledSelf} reason='{fe.RoomView.StartReasonText}'");
            yield return FrontendShot("owner_botfill_on");

            // The coroutine returns once the session reports a hosted match, waiting up to 120
            // seconds for the start.
            c.OwnerStart();
            yield return WaitUntil(() => FrontendSession.InHostedMatch, 120f, "the match to start");
        }

        IEnumerator RunBotFillMatch()
        {
            // The HUD view becoming Known marks the arrival of the first phase event. Until then
            // no phase can be read.
            yield return WaitReady();
            yield return WaitUntil(() => hud.CurrentView.Known, 60f, "first phase event");

            // The prep phase before round 1.
            yield return new WaitForSecondsRealtime(2.5f);
            var roster = simulationRunner.Roster;
            // Logs the roster size, how many entries are bots, and each displayed name label.
            Debug.Log($"ClosedTestUiCaptureController: botfill roster={roster.Count} bots={roster.Count(r => r.IsBot)} labels='{string.Join("|", roster.Select(NameLabel.Display))}'");
            yield return Shot("prep_with_bots");

            // Ready up in every prep phase until round 1 starts.
            StartCoroutine(LoopReadyUpEveryPrep());
            yield return WaitUntil(() => hud.CurrentView.Phase == MatchPhase.Round, 90f, "round 1");
            yield return new WaitForSecondsRealtime(3f);
            yield return Shot("round_hud_with_bots");

            // Chat on both channels, then the open input row.
            var chat = FindFirstObjectByType<ChatController>();
            var network = simulationRunner.Network;
            // One message per channel, then 1.5 seconds so both can appear in the chat log before
            // the input is opened.
            network.SubmitChat(ChatChannel.Team, "anyone seen the other healer?");
            network.SubmitChat(ChatChannel.All, "on my way to the crystal pillars");
            yield return new WaitForSecondsRealtime(1.5f);
            // SetValueWithoutNotify puts a draft in the input without raising a change event.
            // Cancel after the shot closes the input before the escape menu opens.
            chat.Model.Open(Time.unscaledTimeAsDouble);
            chat.View.Input.SetValueWithoutNotify("a long draft line to check the input row at every aspect");
            yield return new WaitForSecondsRealtime(0.4f);
            yield return Shot("chat_open");
            chat.Model.Cancel(Time.unscaledTimeAsDouble);

            // The escape menu's three panels, in turn.
            var esc = FindFirstObjectByType<EscMenuController>();
            // Each Open call switches the menu to another panel. Every panel gets half a second
            // before its shot.
            esc.OpenMenu();
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Shot("esc_menu");
            esc.OpenSettings();
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Shot("esc_settings");
            esc.OpenKeybindings();
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Shot("esc_keybindings");

            Debug.Log("ClosedTestUiCaptureController: botfill capture finished.");
            // Application.Quit ends a built player. It does nothing inside the Editor.
            Application.Quit();
        }

        /// <summary>
        /// Counts an element as clickable if it is a built-in input control, is named "tm-frame",
        /// or has a class listed in ClickClasses or ending in "-btn" or "-button" (ordinal
        /// compare). For example, a class "shop-btn" counts but "btn-row" does not.
        /// </summary>
        static bool IsClickable(VisualElement e)
        {
            if (e is Button || e is Toggle || e is TextField || e is Slider || e is SliderInt || e is DropdownField) return true;
            if (e.name == "tm-frame") return true;
            foreach (var c in e.GetClasses())
                if (Array.IndexOf(ClickClasses, c) >= 0 || c.EndsWith("-btn", StringComparison.Ordinal) || c.EndsWith("-button", StringComparison.Ordinal)) return true;
            return false;
        }

        static bool Shown(VisualElement e)
        {
            // NaN bounds or either side under 2 pixels means nothing to see. After that, every
            // ancestor up to the root must be displayed, visible and above 0.05 opacity. For
            // example, a child at full opacity inside a parent at 0.04 is rejected.
            var b = e.worldBound;
            if (float.IsNaN(b.width) || b.width < 2 || b.height < 2) return false;
            for (var v = e; v != null; v = v.parent)
            {
                var rs = v.resolvedStyle;
                if (rs.display == DisplayStyle.None || rs.visibility == Visibility.Hidden || rs.opacity < 0.05f) return false;
            }
            return true;
        }

        static string PathOf(VisualElement e)
        {
            // Builds at most four levels, ending at the element itself. Each level uses the
            // element's name, else its first class, else its type name. For example, a Button
            // named "play" inside an unnamed element with class "menu" inside "main" gives
            // "main/menu/play".
            var parts = new List<string>();
            for (var v = e; v != null && parts.Count < 4; v = v.parent)
                parts.Insert(0, string.IsNullOrEmpty(v.name) ? (v.GetClasses().FirstOrDefault() ?? v.GetType().Name) : v.name);
            return string.Join("/", parts);
        }

        /// <summary>
        /// Only active, enabled documents with a root are searched. An element inside another input
        /// control is skipped, so a Button's inner parts or a TextField's inner input are not
        /// listed beside the control itself.
        /// </summary>
        static List<(VisualElement e, UIDocument doc)> AtlasItems()
        {
            var items = new List<(VisualElement, UIDocument)>();
            foreach (var doc in FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
            {
                if (!doc.isActiveAndEnabled || doc.rootVisualElement == null) continue;
                doc.rootVisualElement.Query<VisualElement>().ForEach(e =>
                {
                    if (!IsClickable(e) || !Shown(e)) return;
                    for (var p = e.parent; p != null; p = p.parent)
                        if (p is TextField || p is Slider || p is SliderInt || p is Toggle || p is Button || p is DropdownField) return;
                    items.Add((e, doc));
                });
            }
            return items;
        }

        // Text belongs to the signature too, so an element whose glyph changes (a lobby
        // index, a room name, a delta arrow) is reported even when none of its classes change.
        static string Sig(VisualElement e) => PathOf(e) + "|" + string.Join(".", e.GetClasses()) + "|" + (e as TextElement)?.text;

        static void SetPseudo(VisualElement e, int bits)
        {
            // The lookup repeats while the property is missing. If it still cannot be found, the
            // call does nothing.
            if (_pseudo == null) _pseudo = typeof(VisualElement).GetProperty("pseudoStates", BindingFlags.Instance | BindingFlags.NonPublic);
            if (_pseudo == null) return;
            var cur = Convert.ToInt32(_pseudo.GetValue(e));
            // Clears the state bits named in the comment and then ORs in the requested bits.
            // Enum.ToObject turns the integer back into the property's enum type.
            cur = (cur & ~99) | bits;                                      // replace :active, :hover, :disabled and :focus
            _pseudo.SetValue(e, Enum.ToObject(_pseudo.PropertyType, cur));
        }

        // The hidden-overflow parent that clips this element, "" when nothing clips it,
        // or "?" when the style cannot be read.
        static FieldInfo _styleField;
        static string Overflow(VisualElement e)
        {
            try
            {
                // ComputedStyle is found by type name because the field is non-public. The search
                // starts at the parent, so the element's own overflow is ignored.
                if (_styleField == null)
                    _styleField = typeof(VisualElement).GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                        .FirstOrDefault(f => f.FieldType.Name == "ComputedStyle");
                for (var p = e.parent; p != null; p = p.parent)
                {
                    var cs = _styleField?.GetValue(p);
                    var o = cs?.GetType().GetProperty("overflow", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(cs)?.ToString();
                    if (o == null) return "?";
                    // The first ancestor with hidden overflow wins. Its bounds are formatted at
                    // scale 1, giving for example "root/panel@10,20,300,40". Any exception, or an
                    // unreadable overflow value, yields "?".
                    if (o == "Hidden") return PathOf(p) + "@" + R(p.worldBound, 1f);
                }
                return "";
            }
            catch (Exception) { return "?"; }
        }

        // Hides painted text and art for one capture, keeping their layout, or restores
        // everything hidden before.
        void HideGlyphs(VisualElement e, bool hide)
        {
            // Restoring writes back the saved color and visibility of every element in _hidden and
            // then empties it. The e argument is not used on this path.
            if (!hide)
            {
                foreach (var kv in _hidden) { kv.Key.style.color = kv.Value.Item1; kv.Key.style.visibility = kv.Value.Item2; }
                _hidden.Clear();
                return;
            }
            e.Query<VisualElement>().ForEach(c =>
            {
                // Text gets a transparent color and art gets Hidden visibility, so layout and hit
                // areas stay the same. The root e is never treated as art, so its own background
                // stays drawn.
                bool text = c is TextElement || c is TextField;
                // Anything drawn as art: a texture or sprite background, or a portrait.
                bool art = c != e && (c.resolvedStyle.backgroundImage.texture != null || c.resolvedStyle.backgroundImage.sprite != null || c.ClassListContains("has-portrait"));
                if (!text && !art) return;
                // Only the first hide of an element records its styles, so hiding twice before a
                // restore still brings back the original values.
                if (!_hidden.ContainsKey(c)) _hidden[c] = (c.style.color, c.style.visibility);
                if (text) c.style.color = Color.clear;
                if (art) c.style.visibility = Visibility.Hidden;
            });
        }

        /// <summary>
        /// Formats x, y, width and height multiplied by k, with at most one decimal. For example,
        /// Rect(12.34, 5, 100, 40.5) with k = 1 gives "12.3,5,100,40.5".
        /// </summary>
        static string R(Rect r, float k) => $"{r.x * k:0.#},{r.y * k:0.#},{r.width * k:0.#},{r.height * k:0.#}";
        /// <summary>
        /// Backslashes are escaped first so the backslashes added for quotes and newlines are not
        /// doubled. For example, a"b becomes a\"b, and null becomes an empty string.
        /// </summary>
        static string J(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n");
    }
}
