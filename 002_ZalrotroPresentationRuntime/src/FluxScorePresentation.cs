/*
 * Drives two in-match overlays from state structs: a free-for-all top bar with kill/death/assist,
 * rank and leader labels, and a respawn overlay with a countdown and a protection notice. Each
 * view builds its elements once in its constructor, starts hidden, and is then refreshed through
 * Bind. Bind switches the root and each label on or off from the state's flags and writes text
 * only when it differs from what is already shown. Every label ignores pointer picking and has
 * rich text off, so the views never take clicks and show markup characters as typed.
 */
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Simulation.Match;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    public sealed class FfaTopBarView
    {
        public const string RootName = "ffa-bar";

        public VisualElement Root { get; }
        public Label Kda { get; }
        public Label Rank { get; }
        public Label Leader { get; }

        public FfaTopBarView()
        {
            Root = new VisualElement { name = RootName, pickingMode = PickingMode.Ignore };
            Root.AddToClassList(RootName);
            Root.AddToClassList("hud-panel");
            Kda = Make("ffa-kda"); Rank = Make("ffa-rank"); Leader = Make("ffa-leader");
            Root.Add(Kda); Root.Add(Rank); Root.Add(Leader);
            Root.style.display = DisplayStyle.None;
        }

        public void Bind(in FfaTopBarState state)
        {
            // The root's display is written only when it changes. A hidden bar returns early, so
            // its labels keep their last text until the bar is shown again.
            DisplayStyle want = state.Visible ? DisplayStyle.Flex : DisplayStyle.None;
            if (Root.style.display != want) Root.style.display = want;
            if (!state.Visible) return;

            // Without a self entry, only the leader label stays visible; the kill/death/assist and
            // rank labels are hidden, though they still receive the state's text.
            Kda.style.display = state.HasSelf ? DisplayStyle.Flex : DisplayStyle.None;
            Rank.style.display = state.HasSelf ? DisplayStyle.Flex : DisplayStyle.None;
            Set(Kda, state.KdaText); Set(Rank, state.RankText); Set(Leader, state.LeaderText);
        }

        /// <summary>
        /// Assigns the text only when it differs, so an unchanged value causes no write to the
        /// label.
        /// </summary>
        private static void Set(Label l, string text) { if (l.text != text) l.text = text; }

        private static Label Make(string name)
        {
            var l = new Label { name = name, pickingMode = PickingMode.Ignore };
            l.enableRichText = false; l.AddToClassList(name); l.AddToClassList("font-body");
            return l;
        }
    }

    public sealed class RespawnOverlayView
    {
        public const string RootName = "respawn-overlay";
        public VisualElement Root { get; }
        public Label Countdown { get; }
        public Label Protected { get; }

        public RespawnOverlayView()
        {
            Root = new VisualElement { name = RootName, pickingMode = PickingMode.Ignore };
            Root.AddToClassList(RootName);
            Countdown = new Label { name = "respawn-count", pickingMode = PickingMode.Ignore };
            Countdown.enableRichText = false; Countdown.AddToClassList("respawn-count");
            Countdown.AddToClassList("font-title");
            Protected = new Label { name = "respawn-protected", pickingMode = PickingMode.Ignore };
            Protected.enableRichText = false; Protected.AddToClassList("respawn-protected");
            Protected.AddToClassList("font-body");
            Root.Add(Countdown); Root.Add(Protected);
            Root.style.display = DisplayStyle.None;
        }

        public void Bind(in RespawnState state)
        {
            // The overlay is shown while waiting to respawn, while protected, or both. Unlike the
            // top bar it has no early return, so both labels get their text even while the overlay
            // is hidden.
            DisplayStyle want = state.Waiting || state.Protected ? DisplayStyle.Flex : DisplayStyle.None;
            if (Root.style.display != want) Root.style.display = want;
            Countdown.style.display = state.Waiting ? DisplayStyle.Flex : DisplayStyle.None;
            Protected.style.display = state.Protected ? DisplayStyle.Flex : DisplayStyle.None;
            if (Countdown.text != state.Text) Countdown.text = state.Text;
            if (Protected.text != state.ProtectedText) Protected.text = state.ProtectedText;
            // The dim class follows the waiting flag alone, so a protected-only state shows the
            // overlay without it.
            Root.EnableInClassList("respawn-dim", state.Waiting);
        }
    }
}
