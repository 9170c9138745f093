using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The in-match report sheet opened from a scoreboard row: pick a reason, optionally type a
    /// note, send. It fills a <see cref="ReportDraft"/> and sends it through the account client, the
    /// same way the account screen's report page does. While it is open Escape belongs to it, so
    /// the pause menu reads <see cref="IsOpen"/> and <see cref="ClosedFrame"/>.
    /// </summary>
    public sealed class MatchReportModal
    {
        public const string RootName = "match-report";

        /// <summary>True while a report sheet is open anywhere in the scene.</summary>
        public static bool IsOpen { get; private set; }

        /// <summary>The frame the last sheet closed on (-1 = never), so the Escape that closed it
        /// does not also open the pause menu.</summary>
        public static int ClosedFrame { get; private set; } = -1;

        /// <summary>The signed-in account client, read at send time; null sends nothing.</summary>
        public Func<AccountClient> ClientProvider { get; set; }

        public VisualElement Root { get; }
        public ReportDraft Draft { get; private set; }
        public string Message => _message.text;

        readonly Label _target;
        readonly Label _message;
        readonly TextField _text;
        readonly Button _send;
        readonly Button _cancel;
        readonly Dictionary<string, Button> _reasons = new Dictionary<string, Button>();

        public MatchReportModal()
        {
            Root = new VisualElement { name = RootName, pickingMode = PickingMode.Position };
            Root.AddToClassList("tr-modal");
            Root.style.display = DisplayStyle.None;

            var card = new VisualElement { pickingMode = PickingMode.Ignore };
            card.AddToClassList("hud-panel");
            card.AddToClassList("match-report-card");
            Root.Add(card);

            var title = new Label(Loc.T("report.title")) { pickingMode = PickingMode.Ignore, enableRichText = false };
            title.AddToClassList("font-title");
            card.Add(title);
            _target = new Label("") { pickingMode = PickingMode.Ignore, enableRichText = false };
            _target.AddToClassList("font-body");
            card.Add(_target);

            var reasons = new VisualElement { pickingMode = PickingMode.Ignore };
            reasons.AddToClassList("acct-row");
            foreach (string reason in ReportReasons.All)
            {
                // Copied so each button's closure picks its own reason.
                string r = reason;
                Button b = NewButton("match-report-reason-" + r, Loc.TDyn(ReportReasons.LocKey(r)), false, () => Pick(r));
                _reasons[r] = b;
                reasons.Add(b);
            }
            card.Add(reasons);

            _text = new TextField { name = "match-report-text", multiline = true, maxLength = ReportDraft.MaxTextChars, isDelayed = false };
            _text.RegisterValueChangedCallback(evt =>
            {
                Draft?.EditText(evt.newValue);
                Redraw();
            });
            card.Add(_text);

            _message = new Label("") { pickingMode = PickingMode.Ignore, enableRichText = false };
            _message.AddToClassList("acct-error");
            card.Add(_message);

            var actions = new VisualElement { pickingMode = PickingMode.Ignore };
            actions.AddToClassList("acct-row");
            _cancel = NewButton("match-report-cancel", Loc.T("account.cancel"), false, Close);
            _send = NewButton("match-report-send", Loc.T("report.send"), true, () => _ = SendAsync());
            actions.Add(_cancel);
            actions.Add(_send);
            card.Add(actions);
        }

        /// <summary>Opens a fresh sheet for one player. An empty id opens nothing.</summary>
        public void Open(string publicId, string nickname)
        {
            if (string.IsNullOrEmpty(publicId)) return;
            Draft = new ReportDraft(publicId, nickname);
            _text.SetValueWithoutNotify("");
            _message.text = "";
            Root.style.display = DisplayStyle.Flex;
            IsOpen = true;
            Redraw();
        }

        public void Pick(string reason)
        {
            if (Draft == null) return;
            Draft.Pick(reason);
            Redraw();
        }

        /// <summary>Closes the sheet, except while its report is being sent.</summary>
        public void Close()
        {
            if (Draft != null && Draft.Sending) return;
            Hide();
        }

        /// <summary>The owner is going away: the sheet closes whatever it was doing.</summary>
        public void Teardown()
        {
            if (Draft == null && !IsOpen) return;
            Hide();
        }

        public async Task SendAsync()
        {
            // The draft is captured, so the reply is applied to the draft that was sent.
            ReportDraft draft = Draft;
            AccountClient client = ClientProvider?.Invoke();
            if (draft == null || !draft.CanSend || client == null) return;
            draft.Sending = true;
            _message.text = "";
            Redraw();
            AccountReply reply = await client.ReportAsync(draft.TargetPublicId, draft.Reason, draft.Text);
            draft.Sending = false;
            if (!ReferenceEquals(draft, Draft)) return;
            if (reply.Ok)
            {
                Hide();
                return;
            }
            _message.text = reply.Failure == AccountFailure.RateLimited ? Loc.T("report.limit") : Loc.T("report.failed");
            Redraw();
        }

        void Hide()
        {
            Draft = null;
            Root.style.display = DisplayStyle.None;
            if (IsOpen) ClosedFrame = Time.frameCount;
            IsOpen = false;
        }

        void Redraw()
        {
            if (Draft == null) return;
            _target.text = Loc.T("report.target", ("nickname", Draft.TargetNickname));
            foreach (var pair in _reasons)
            {
                bool on = pair.Key == Draft.Reason;
                pair.Value.EnableInClassList("fe-button-gold", on);
                pair.Value.EnableInClassList("fe-button-ghost", !on);
            }
            _send.SetEnabled(Draft.CanSend);
            _cancel.SetEnabled(!Draft.Sending);
        }

        static Button NewButton(string name, string text, bool gold, Action click)
        {
            var button = new Button(click) { name = name };
            button.text = text;
            button.enableRichText = false;
            button.AddToClassList("fe-button");
            button.AddToClassList(gold ? "fe-button-gold" : "fe-button-ghost");
            button.AddToClassList(gold ? "font-title" : "font-body");
            return button;
        }
    }
}
