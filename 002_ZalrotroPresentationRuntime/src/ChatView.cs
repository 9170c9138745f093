using System;
using System.Collections.Generic;
using Zalrotro.Server.Net.Protocol;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The chat box: a channel tab strip (Team / All), the recent lines, and a
    /// single-line input that is shown while typing. Enter sends, Esc cancels,
    /// Tab flips the active channel.
    ///
    /// Pure view: Bind is idempotent and recomputes DisplayStyle and
    /// VisualElement.style.opacity from its inputs every call. Colours and type
    /// size live in stylesheet classes that this view toggles.
    /// </summary>
    public sealed class ChatView
    {
        public const string RootName = "chat-box";
        public const string InputName = "chat-input";

        public VisualElement Root { get; }
        public TextField Input { get; }

        /// The written text was confirmed (Enter).
        public event Action<string>? Submitted;
        /// The input was dismissed without sending (Esc / focus lost).
        public event Action? Cancelled;
        /// Tab was pressed in the input — flip the active channel.
        public event Action? ChannelToggled;

        private readonly Label    _tabTeam;
        private readonly Label    _tabAll;
        private readonly VisualElement _log;
        private readonly VisualElement _inputRow;
        private readonly Label    _hint;
        private readonly Label    _channelTag;
        private readonly List<Label> _rows = new List<Label>();
        private bool _typing;

        /// Rows currently allocated into the log. Exposed so headless tests can
        /// assert the reuse bound.
        public int RowCount => _rows.Count;
        /// Displayed text of log row <paramref name="index"/>.
        public string RowText(int index)    => _rows[index].text;
        /// Whether log row <paramref name="index"/> has rich text enabled.
        public bool   RowRichText(int index) => _rows[index].enableRichText;

        /// Whether the input field is currently revealed.
        public bool IsInputShown => Input.style.display == DisplayStyle.Flex;

        /// The hint line's text. Exposed so tests can assert it.
        public string HintText => _hint.text;

        /// Which tab the bind styled on — "team"/"all". Exposed so tests
        /// can assert the toggle.
        public string TabClassOfActive =>
            _tabTeam.ClassListContains("chat-tab-on") ? "team"
            : _tabAll.ClassListContains("chat-tab-on")  ? "all"
            : "";

        public ChatView()
        {
            // PickingMode.Ignore on the box and its decorations lets clicks pass through to the
            // game; only the input field takes pointer and focus.
            Root = new VisualElement { name = RootName, pickingMode = PickingMode.Ignore };
            Root.AddToClassList(RootName);

            var tabs = new VisualElement { pickingMode = PickingMode.Ignore };
            tabs.AddToClassList("chat-tabs");
            _tabTeam  = Tab(Loc.T("chat.tab.team"));
            _tabAll   = Tab(Loc.T("chat.tab.all"));
            tabs.Add(_tabTeam);
            tabs.Add(_tabAll);
            Root.Add(tabs);

            _log = new VisualElement { name = "chat-log", pickingMode = PickingMode.Ignore };
            _log.AddToClassList("chat-log");
            // Once the rows are laid out, hide any that fall above the box's top edge.
            _log.RegisterCallback<GeometryChangedEvent>(_ => ClipRows());
            Root.Add(_log);

            _inputRow = new VisualElement { name = "chat-input-row", pickingMode = PickingMode.Ignore };
            _inputRow.AddToClassList("chat-input-row");

            _channelTag = new Label { name = "chat-channel-tag", pickingMode = PickingMode.Ignore };
            _channelTag.enableRichText = false;
            _channelTag.AddToClassList("chat-channel-tag");
            _channelTag.AddToClassList("font-body");

            _hint = new Label(Loc.T("chat.hint")) { name = "chat-hint", pickingMode = PickingMode.Ignore };
            _hint.enableRichText = false;
            _hint.AddToClassList("chat-hint");
            _hint.AddToClassList("font-body");

            // Input stays hidden until Bind is called with typing true. isDelayed false keeps
            // Input.value current on every keystroke, so Enter submits what is on screen without
            // waiting for the field to commit.
            Input = new TextField { name = InputName, maxLength = 120, isDelayed = false };
            Input.AddToClassList("chat-field");
            Input.AddToClassList("font-body");
            Input.style.display = DisplayStyle.None;
            // Own Enter / Esc / Tab while focused.
            Input.RegisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
            // If focus leaves the input while typing, treat it as a cancel.
            Input.RegisterCallback<FocusOutEvent>(_ => { if (_typing) Cancelled?.Invoke(); });

            _inputRow.Add(_channelTag);
            _inputRow.Add(_hint);
            _inputRow.Add(Input);
            Root.Add(_inputRow);
        }

        private static Label Tab(string text)
        {
            var tab = new Label(text) { pickingMode = PickingMode.Ignore };
            tab.enableRichText = false;
            tab.AddToClassList("chat-tab");
            tab.AddToClassList("font-body");
            return tab;
        }

        private void OnKeyDown(KeyDownEvent evt)
        {
            switch (evt.keyCode)
            {
                case KeyCode.KeypadEnter:
                case KeyCode.Return:
                    // Consumed before the event is raised so the key neither reaches the field nor
                    // bubbles to other handlers; the same holds for every key handled here.
                    Consume(evt);
                    // The raw value is passed as typed, which may be empty or whitespace; the
                    // receiver decides whether to send it.
                    Submitted?.Invoke(Input.value);
                    break;
                case KeyCode.Escape:
                    Consume(evt);
                    Cancelled?.Invoke();
                    break;
                case KeyCode.Tab:
                    Consume(evt);
                    ChannelToggled?.Invoke();
                    break;
            }
        }

        private static void Consume(KeyDownEvent evt)
        {
            evt.StopPropagation();
            evt.PreventDefault();
        }

        /// Shows or hides the Team tab.
        public void SetTeamTabVisible(bool visible)
        {
            _tabTeam.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// Idempotent: sync the visible rows, show the input while typing (the
        /// hint otherwise) and apply the box opacity. Re-bindable every frame.
        public void Bind(IReadOnlyList<ChatDisplayLine> lines, ChatChannel channel,
                         bool typing, float opacity)
        {
            while (_rows.Count < lines.Count) _rows.Add(NewRow());

            for (int i = 0; i < _rows.Count; i++)
            {
                var row = _rows[i];
                bool shown = i < lines.Count;
                row.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
                if (shown)
                {
                    string text = lines[i].Full;
                    // Text is assigned only when it changes, so re-binding every frame does not
                    // dirty the label's layout.
                    if (row.text != text) row.text = text;
                    SetKindClass(row, lines[i].Kind);
                }
            }

            _tabTeam.EnableInClassList("chat-tab-on",  channel == ChatChannel.Team);
            _tabAll.EnableInClassList("chat-tab-on",   channel == ChatChannel.All);
            // Any channel other than Team shows the All tag.
            _channelTag.text = channel == ChatChannel.Team  ? Loc.T("chat.tag.team")
                             : Loc.T("chat.tag.all");
            _channelTag.EnableInClassList("chat-tag-all", channel == ChatChannel.All);
            _channelTag.style.display = typing ? DisplayStyle.Flex : DisplayStyle.None;
            _hint.style.display = typing ? DisplayStyle.None : DisplayStyle.Flex;
            Input.style.display = typing ? DisplayStyle.Flex : DisplayStyle.None;

            // Text and focus change only on the edge of a typing transition; rebinding with the
            // same flag leaves them alone, so typed text survives per-frame binds.
            bool was = _typing;
            _typing = typing;
            if (typing && !was)
            {
                Input.SetValueWithoutNotify("");
                // Focus is deferred to a scheduled callback because the field has just been set to
                // display and cannot take focus in the same frame; the _typing check skips it if
                // typing ended in between.
                Input.schedule.Execute(() => { if (_typing) Input.Focus(); });
            }
            else if (!typing && was)
            {
                Input.SetValueWithoutNotify("");
                Input.Blur();
            }

            Root.style.opacity = opacity;
        }

        private Label NewRow()
        {
            var row = new Label { pickingMode = PickingMode.Ignore };
            row.enableRichText = false;
            row.AddToClassList("chat-row");
            row.AddToClassList("font-body");
            // Every row also triggers clipping on its own geometry change, because a row whose
            // text wraps to more lines pushes older rows upward without resizing the log.
            row.RegisterCallback<GeometryChangedEvent>(_ => ClipRows());
            _log.Add(row);
            return row;
        }

        /// Hides (visibility) any shown row whose top edge sits above the log's
        /// top edge, and restores it once it fits again. Runs on geometry
        /// changes only.
        private void ClipRows()
        {
            foreach (var row in _rows)
            {
                if (row.style.display == DisplayStyle.None) continue;   // unpopulated
                // A negative y means the row starts above the log's top edge, for example y = -12
                // for a row pushed up by a wrapped line below it. The 0.5 allowance keeps rounding
                // noise near zero from hiding a row that fits.
                bool clipped = row.layout.y < -0.5f;   // float tolerance
                var v = clipped ? Visibility.Hidden : Visibility.Visible;
                // Visibility, not display, is used so hidden rows keep their space and the rows
                // below them do not shift.
                if (row.style.visibility != v) row.style.visibility = v;
            }
        }

        private static void SetKindClass(VisualElement row, ChatLineKind kind)
        {
            // Exactly one kind class is on at a time, so a pooled row reused for a different kind
            // drops its old colour.
            row.EnableInClassList("c-team", kind == ChatLineKind.Team);
            row.EnableInClassList("c-all",  kind == ChatLineKind.All);
            row.EnableInClassList("c-sys",  kind == ChatLineKind.System);
            row.EnableInClassList("c-ping", kind == ChatLineKind.Ping);
        }
    }
}
