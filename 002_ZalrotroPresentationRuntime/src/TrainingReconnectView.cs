/*
 * Shows a modal card while practice waits to reconnect to the lobby, and turns it into a failure
 * card with Retry and Back to Title buttons when the attempt is rejected.
 * TrainingReconnectModel.Compute turns session and title flags into a ReconnectCardState.
 * TrainingReconnectView.Apply renders that state, toggling the card, its texts and the action row.
 * Button clicks surface only as the RetryClicked and TitleClicked events.
 */
using System;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    public enum ReconnectCardState
    {
        Hidden,
        Reconnecting,
        Failed,
    }

    public static class TrainingReconnectModel
    {
        /// <summary>
        /// Any of these conditions hides the card: no reconnect pending, title actions unusable, or
        /// the account screen active. Otherwise only the Connecting and Rejected phases show it.
        /// Every other phase maps to Hidden.
        /// </summary>
        public static ReconnectCardState Compute(bool reconnectPending, TitlePhase phase,
                                                 bool canUseTitleActions, bool accountScreenActive)
        {
            if (!reconnectPending || !canUseTitleActions || accountScreenActive)
                return ReconnectCardState.Hidden;
            return phase switch
            {
                TitlePhase.Connecting => ReconnectCardState.Reconnecting,
                TitlePhase.Rejected => ReconnectCardState.Failed,
                _ => ReconnectCardState.Hidden,
            };
        }
    }

    public sealed class TrainingReconnectView
    {
        public const string RootName = "training-reconnect";
        private readonly Label _title;
        private readonly Label _sub;

        public VisualElement Root { get; }
        public ReconnectCardState State { get; private set; }
        public event Action RetryClicked;
        public event Action TitleClicked;

        public string TitleText => _title.text;
        public string SubText => _sub.text;
        public Button Retry { get; }
        public Button BackToTitle { get; }

        public TrainingReconnectView()
        {
            Root = new VisualElement { name = RootName, pickingMode = PickingMode.Position };
            Root.AddToClassList("tr-modal");
            Root.style.display = DisplayStyle.None;

            var card = new VisualElement { pickingMode = PickingMode.Ignore };
            card.AddToClassList("tr-rc-card");
            Root.Add(card);

            _title = Lbl("", "tr-rc-title", "font-title");
            _sub = Lbl("", "tr-rc-sub", "font-body");
            card.Add(_title);
            card.Add(_sub);

            var actions = new VisualElement { pickingMode = PickingMode.Ignore };
            actions.AddToClassList("tr-actions");
            Retry = Btn("training-reconnect-retry", Loc.T("training.reconnect.retry"), true,
                        () => RetryClicked?.Invoke());
            BackToTitle = Btn("training-reconnect-title", Loc.T("training.reconnect.backToTitle"), false,
                              () => TitleClicked?.Invoke());
            actions.Add(Retry);
            actions.Add(BackToTitle);
            card.Add(actions);
            // Apply looks the action row up by this name through Root.Q, so the name must be set
            // before the Apply call below.
            actions.name = "training-reconnect-actions";

            Apply(ReconnectCardState.Hidden);
        }

        /// <summary>
        /// Reconnecting shows the busy title and the subtitle and hides the action row. Failed
        /// shows the failed title, clears and hides the subtitle, and reveals Retry and Back to
        /// Title. Hidden still writes the busy texts before the root is hidden.
        /// </summary>
        public void Apply(ReconnectCardState state)
        {
            State = state;
            Root.style.display = state == ReconnectCardState.Hidden ? DisplayStyle.None : DisplayStyle.Flex;
            bool failed = state == ReconnectCardState.Failed;
            _title.text = Loc.T(failed ? "training.reconnect.failed" : "training.reconnect.busy");
            _sub.text = failed ? "" : Loc.T("training.reconnect.sub");
            _sub.style.display = failed ? DisplayStyle.None : DisplayStyle.Flex;
            Root.Q("training-reconnect-actions").style.display = failed ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private static Label Lbl(string text, string cls, string font)
        {
            var l = new Label(text) { pickingMode = PickingMode.Ignore };
            l.enableRichText = false;
            l.AddToClassList(cls);
            l.AddToClassList(font);
            return l;
        }

        /// <summary>
        /// The gold flag only adds the extra style class, used here for Retry.
        /// </summary>
        private static Button Btn(string name, string text, bool gold, Action clicked)
        {
            var b = new Button(clicked) { name = name };
            b.text = text;
            b.enableRichText = false;
            b.AddToClassList("tr-btn");
            if (gold) b.AddToClassList("tr-btn-gold");
            return b;
        }
    }
}
