/*
 * Wires a networked match into ChatModel and draws it through ChatView. Start builds the view
 * hidden and attaches it to the HUD root, or disables the component when there is none. Each
 * Update first checks for a ready, networked runner: without one it unsubscribes, cancels typing
 * and hides the box; when the runner's Network instance changes, it moves the chat, ping and
 * drained-event handlers to the new one and resets the model. The handlers turn chat lines, pings,
 * phase changes and roster connection flips into display lines, and each frame the newest lines
 * are bound to the view with the model's fade opacity.
 */
using System.Collections.Generic;
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Match;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The chat MonoBehaviour: routes Network chat and ping events into the pure
    /// <see cref="ChatModel"/>, takes Enter from Update into the input line, and
    /// binds the model to the <see cref="ChatView"/> each frame.
    /// </summary>
    public sealed class ChatController : MonoBehaviour
    {
        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;

        [Tooltip("Assigned by the editor scene-builder script.")]
        public ClosedTestUiRoot uiRoot;

        /// <summary>The pure state. Exposed for EditMode tests.</summary>
        public ChatModel Model { get; } = new ChatModel();
        public ChatView View { get; private set; }

        NetworkSession _subscribedTo;
        IReadOnlyList<MatchRosterEntry> _seenRoster;
        readonly List<ChatDisplayLine> _visible = new List<ChatDisplayLine>();
        int _lastRound;
        bool _suddenDeathAnnounced;
        int _closedFrame = -1;   // the frame ENTER/Escape closed the field, see Update

        void Start()
        {
            // Falls back to the singleton when nothing was assigned; without a HUD root the
            // component disables itself, so Update never runs and View stays null.
            if (uiRoot == null) uiRoot = ClosedTestUiRoot.Instance;
            if (uiRoot == null || uiRoot.HudRoot == null)
            {
                Debug.LogWarning("ChatController: no ClosedTestUiRoot in the scene, the chat box stays empty.");
                enabled = false;
                return;
            }
            View = new ChatView();
            // The view starts hidden and is shown only once Update finds the runner live.
            View.Root.style.display = DisplayStyle.None;
            View.Submitted       += OnSubmitted;
            View.Cancelled       += OnCancelled;
            // The lambda reads Now when the tab is clicked, so the fade restarts from the click.
            View.ChannelToggled  += () => Model.ToggleChannel(Now);
            uiRoot.HudRoot.Add(View.Root);
        }

        /// <summary>The field owns the keyboard while a message is being typed.</summary>
        public bool IsTyping => Model.IsTyping;
        /// <summary>
        /// True only during the frame in which Enter or Escape closed the field, so other input
        /// code can ignore that same keypress.
        /// </summary>
        public bool ClosedInputThisFrame => _closedFrame == Time.frameCount;
        /// <summary>
        /// Unscaled time, so the idle fade keeps running when the game's time scale changes.
        /// </summary>
        static double Now => Time.unscaledTimeAsDouble;

        void OnDestroy() => Unsubscribe();

        /// <summary>
        /// Can be called when nothing is attached: network handlers are removed only if a session
        /// was recorded, and removing a never-added EventsDrained handler is a no-op.
        /// </summary>
        void Unsubscribe()
        {
            if (_subscribedTo != null)
            {
                _subscribedTo.ChatLineReceived -= OnChatLine;
                _subscribedTo.PingShownReceived -= OnPingShown;
            }
            if (simulationRunner != null) simulationRunner.EventsDrained -= OnEvents;
            _subscribedTo = null;
        }

        IReadOnlyList<MatchRosterEntry> Roster =>
            simulationRunner == null ? null : simulationRunner.Roster;

        // ---------------- input ----------------

        void OnSubmitted(string raw)
        {
            _closedFrame = Time.frameCount;  // the Enter that SENT must not also open a field
            // TrySubmit closes the field even when it returns false; the line is sent only when it
            // normalizes and a network session exists, otherwise it is dropped.
            if (Model.TrySubmit(raw, Now, out var channel, out var text))
                if (simulationRunner != null && simulationRunner.Network != null)
                    simulationRunner.Network.SubmitChat(channel, text);
        }
        void OnCancelled()
        {
            _closedFrame = Time.frameCount;  // Escape closes the field, it must not also quit the match
            Model.Cancel(Now);
        }

        // ---------------- inbound feed ----------------

        void OnChatLine(ChatLineEntry entry)
        {
            // A Muted line becomes a system notice instead of showing any sender text.
            if (entry.Channel == ChatChannel.Muted)
            {
                Model.Add(new ChatDisplayLine(ChatLineKind.System,
                    Loc.T("chat.sys.muted"), ""), Now);
                return;
            }

            // LOCAL filtering: the server always delivers, so a blocked
            // sender's line is dropped here.
            var who = BlockedSenders.PublicIdInMatch(Roster, entry.SenderPlayerId, FrontendSession.Client?.Room);
            // With no account client the null-coalesce counts the sender as not blocked; the
            // public id is also stored on the line so ChatModel can purge it if that sender is
            // blocked later.
            if (AccountRuntime.Client?.Blocks.IsBlocked(who) ?? false) return;

            var name = RosterNames.Of(Roster, entry.SenderPlayerId);
            bool team = entry.Channel == ChatChannel.Team;
            var prefix = Loc.T(team ? "chat.prefix.team" : "chat.prefix.all",
                ("name", name));
            Model.Add(new ChatDisplayLine(team ? ChatLineKind.Team : ChatLineKind.All,
                prefix, entry.Text, who), Now);
            // The incoming sound plays only when the sender is not the local player.
            if (!IsOwn(entry.SenderPlayerId)) UiSound.Play(UiSoundEvent.ChatIn);
        }

        bool IsOwn(int playerId) =>
            simulationRunner != null && simulationRunner.Network != null
            && simulationRunner.Network.LocalPlayerId == playerId;

        void OnPingShown(PingShownEntry ping)
        {
            var name = RosterNames.Of(Roster, ping.SenderPlayerId);
            var arena = simulationRunner != null ? simulationRunner.Arena : null;
            // Without an arena the direction is "centre", looked up as the ping.dir.centre key.
            var dir = arena != null
                ? PingCompass.Direction(ping.Cell, arena.Width, arena.Height)
                : "centre";
            var line = Loc.T("chat.ping.line",
                ("kind", PingController.KindWord(ping.Kind)),
                ("dir", Loc.TDyn("ping.dir." + dir)),
                ("name", name));
            Model.Add(new ChatDisplayLine(ChatLineKind.Ping, line, ""), Now);
        }

        void OnEvents(IReadOnlyList<ISimEvent> events)
        {
            // Example: snapshots Round 2, Round 2, SuddenDeath, SuddenDeath give one round-start
            // line and one sudden-death line; a later Round 3 resets the sudden-death flag so it
            // can be announced again.
            for (int i = 0; i < events.Count; i++)
                if (events[i] is MatchPhaseChangedEvent phase)
                {
                    // One announcement per round, however many phase snapshots a
                    // long interval produces, and sudden death announced once.
                    if (phase.Phase == MatchPhase.Round && phase.RoundNumber != _lastRound)
                    {
                        _lastRound = phase.RoundNumber;
                        _suddenDeathAnnounced = false;
                        Model.Add(new ChatDisplayLine(ChatLineKind.System,
                            Loc.T("chat.sys.roundStart", ("n", phase.RoundNumber)), ""), Now);
                    }
                    else if (phase.Phase == MatchPhase.SuddenDeath && !_suddenDeathAnnounced)
                    {
                        _suddenDeathAnnounced = true;
                        Model.Add(new ChatDisplayLine(ChatLineKind.System,
                            Loc.T("chat.sys.suddenDeath"), ""), Now);
                    }
                }
        }

        /// <summary>Announces connection changes between two roster
        /// snapshots.</summary>
        void NoteRosterChange(IReadOnlyList<MatchRosterEntry> roster)
        {
            // The first snapshot after subscribing only seeds _seenRoster, and the same list
            // instance is not compared; players present in only one of the two snapshots produce
            // no line.
            var before = _seenRoster;
            _seenRoster = roster;
            if (before == null || ReferenceEquals(before, roster)) return;
            for (int i = 0; i < roster.Count; i++)
                for (int j = 0; j < before.Count; j++)
                    if (before[j].PlayerId == roster[i].PlayerId)
                    {
                        var line = ConnectionLine(before[j], roster[i]);
                        if (line != null)
                            Model.Add(new ChatDisplayLine(ChatLineKind.System, line, ""), Now);
                        break;
                    }
        }

        /// <summary>The system line for a connection change, or null when there
        /// is none.</summary>
        public static string ConnectionLine(MatchRosterEntry before, MatchRosterEntry now)
        {
            // Example: Connected true then false gives chat.sys.disconnected with the display
            // name; equal flags give null, which NoteRosterChange skips.
            if (before.Connected == now.Connected) return null;
            return Loc.T(now.Connected ? "chat.sys.reconnected" : "chat.sys.disconnected",
                ("name", NameLabel.Display(now)));
        }

        // ---------------- per frame ----------------

        void Update()
        {
            if (View == null) return;
            bool live = simulationRunner != null && simulationRunner.IsReady
                && simulationRunner.IsNetworked && simulationRunner.Network != null;
            if (!live)
            {
                Unsubscribe();
                if (Model.IsTyping) Model.Cancel(Now);
                View.Root.style.display = DisplayStyle.None;
                return;
            }

            // A different Network instance is treated as a new session: handlers move to it,
            // roster and round tracking reset, and the buffer is cleared.
            if (!ReferenceEquals(_subscribedTo, simulationRunner.Network))
            {
                Unsubscribe();
                _subscribedTo = simulationRunner.Network;
                _subscribedTo.ChatLineReceived += OnChatLine;
                _subscribedTo.PingShownReceived += OnPingShown;
                simulationRunner.EventsDrained += OnEvents;
                _seenRoster = null;
                _lastRound = 0;
                Model.Clear();
            }

            var accountClient = AccountRuntime.Client;
            // Passing the block list every frame lets lines from a sender blocked later be purged
            // on the model's next read.
            Model.Blocks = accountClient?.Blocks;
            NoteRosterChange(simulationRunner.Roster);

            // Skipped on the frame a field closed, so the Enter that sent a line does not reopen
            // the field.
            if (!Model.IsTyping && Time.frameCount != _closedFrame)
            {
                // Both Enters: a keypad Enter would be a silent dead key. And
                // never while another field owns the keyboard.
                bool enter = Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter);
                if (enter && !DebugUiKit.IsTypingInField()) Model.Open(Now);
            }

            // Set before binding, so the model pins the channel to All and the Team tab hides in
            // the same frame.
            Model.SetSpectator(simulationRunner != null && simulationRunner.IsSpectatorViewer);
            View.SetTeamTabVisible(!Model.IsSpectator);
            // Refills the reused _visible list with up to the six newest lines after purging
            // blocked senders, avoiding a new list each frame.
            Model.Visible(_visible);
            View.Root.style.display = DisplayStyle.Flex;
            View.Bind(_visible, Model.Channel, Model.IsTyping, Model.Opacity(Now));
        }
    }
}
