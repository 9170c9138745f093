using System;
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// One confirmation spec: a centred card over a scrim with a title, an optional
    /// subtitle, label/value rows and a two-button bottom row (cancel + confirm).
    /// <see cref="HideCancel"/> leaves just the confirm button. Rows are display-only
    /// facts carried from the tapped offer, so confirming can never recompute a price and
    /// forge a different request than what the player was shown.
    /// </summary>
    public sealed class ShopConfirmSpec
    {
        public string Title = "";
        public string Subtitle = "";
        public List<(string Label, string Value)> Rows = new List<(string, string)>();
        public string Note = "";
        public string ConfirmText = "";
        public bool HideCancel;
        /// <summary>
        /// Render <see cref="Subtitle"/> as a rounded badge instead of plain headline
        /// text. An empty subtitle collapses the row.
        /// </summary>
        public bool SubtitleBadge;
        /// <summary>
        /// When non-empty, renders a borderless legend table instead of label/value rows: each
        /// entry is one row of three cells (first row is the header). Display-only, same as
        /// <see cref="Rows"/>.
        /// </summary>
        public List<(string Class, string Slot, string Source)> Table = new List<(string, string, string)>();
    }

    /// <summary>
    /// A single reusable confirmation sheet: build the spec, show, wait for Confirmed or
    /// Cancelled. Hidden, the scrim's display is none, so it blocks nothing and renders nothing.
    /// </summary>
    public sealed class ShopConfirmSheet
    {
        private readonly Label _subtitle;
        private readonly Label _note;
        private readonly VisualElement _rows;

        public VisualElement Root { get; }
        public Button CancelButton { get; }
        public Button ConfirmButton { get; }
        public Label Title { get; }
        public bool Shown => Root.style.display != DisplayStyle.None;

        /// <summary>The player confirmed the shown spec.</summary>
        public event Action Confirmed;

        /// <summary>Dismissed with the cancel button.</summary>
        public event Action Cancelled;

        public ShopConfirmSheet()
        {
            Root = new VisualElement { name = "shop-confirm" };
            Root.AddToClassList("shop-confirm-scrim");
            // The sheet starts hidden, so adding it to a tree covers nothing until Show runs.
            Root.style.display = DisplayStyle.None;
            var card = new VisualElement { name = "shop-confirm-card" };
            card.AddToClassList("shop-confirm-card");
            Root.Add(card);

            Title = Text("shop-confirm-title", "shop-confirm-title");
            _subtitle = Text("shop-confirm-sub", "shop-confirm-sub");
            _rows = new VisualElement { name = "shop-confirm-rows" };
            _rows.AddToClassList("shop-confirm-rows");
            _note = Text("shop-confirm-note", "shop-confirm-note");
            card.Add(Title);
            card.Add(_subtitle);
            card.Add(_rows);
            card.Add(_note);

            var buttons = new VisualElement();
            buttons.AddToClassList("shop-confirm-buttons");
            CancelButton = new Button(() =>
            {
                // Hide runs before the event, so a handler that calls Show for a follow-up
                // confirmation is not hidden again afterwards.
                Hide();
                Cancelled?.Invoke();
            }) { name = "shop-confirm-cancel", text = Loc.T("shop.confirm.cancel"), enableRichText = false };
            CancelButton.AddToClassList("shop-confirm-btn");
            CancelButton.AddToClassList("shop-confirm-cancel");
            ConfirmButton = new Button(() =>
            {
                Hide();
                Confirmed?.Invoke();
            }) { name = "shop-confirm-ok", enableRichText = false };
            ConfirmButton.AddToClassList("shop-confirm-btn");
            ConfirmButton.AddToClassList("shop-confirm-ok");
            buttons.Add(CancelButton);
            buttons.Add(ConfirmButton);
            card.Add(buttons);
        }

        /// <summary>Show <paramref name="spec"/> as a fresh confirmation over whatever page is up.</summary>
        public void Show(ShopConfirmSpec spec)
        {
            Title.text = spec.Title;
            _subtitle.text = spec.Subtitle;
            _subtitle.EnableInClassList("shop-confirm-badge", spec.SubtitleBadge);
            // An empty subtitle collapses its row even when the badge class is set, so no empty
            // pill is drawn.
            _subtitle.style.display = spec.Subtitle.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            _note.text = spec.Note;
            _note.style.display = spec.Note.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            ConfirmButton.text = spec.ConfirmText;
            // The rows are rebuilt on every Show, so nothing from a previous spec is left behind.
            _rows.Clear();
            // The table takes precedence. When Table has entries, the Rows loop below exits at
            // once, so Rows are ignored.
            _rows.style.display = spec.Rows.Count > 0 || spec.Table.Count > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            CancelButton.style.display = spec.HideCancel ? DisplayStyle.None : DisplayStyle.Flex;
            for (int table = 0; table < spec.Table.Count; table++)
            {
                var row = new VisualElement { name = "shop-confirm-table-" + table };
                row.AddToClassList("shop-confirm-row");
                // Entry 0 is styled as the header. A one-entry table shows only a header.
                row.AddToClassList(table == 0 ? "shop-confirm-table-head" : "shop-confirm-table-row");
                var cells = new[] { spec.Table[table].Class, spec.Table[table].Slot, spec.Table[table].Source };
                for (int c = 0; c < 3; c++)
                {
                    var cell = Text("shop-confirm-table-" + table + "-" + c,
                        table == 0 ? "shop-confirm-table-headcell" : "shop-confirm-row-label", cells[c]);
                    cell.AddToClassList("shop-confirm-cell");
                    row.Add(cell);
                }
                _rows.Add(row);
            }
            for (int i = 0; i < spec.Rows.Count && spec.Table.Count == 0; i++)
            {
                var row = new VisualElement { name = "shop-confirm-row-" + i };
                row.AddToClassList("shop-confirm-row");
                // The last-row style is applied only when there are at least two rows, so a single
                // row keeps the plain style.
                if (i == spec.Rows.Count - 1 && i > 0)
                {
                    row.AddToClassList("shop-confirm-row-last");
                }
                row.Add(Text("shop-confirm-row-" + i + "-label", "shop-confirm-row-label", spec.Rows[i].Label));
                row.Add(Text("shop-confirm-row-" + i + "-value", "shop-confirm-row-value", spec.Rows[i].Value));
                _rows.Add(row);
            }
            Root.style.display = DisplayStyle.Flex;
            // BringToFront keeps the sheet above any page added to the same parent after it was
            // built.
            Root.BringToFront();
            // The default focus goes to Cancel, so a stray submit key dismisses the sheet instead
            // of confirming. When HideCancel is set, this focuses a hidden button.
            CancelButton.Focus();
        }

        public void Hide()
        {
            Root.style.display = DisplayStyle.None;
        }

        private static Label Text(string name, string cls, string text = "")
        {
            // PickingMode.Ignore lets pointer events pass through text to the card and buttons
            // beneath it.
            var label = new Label(text) { name = name, enableRichText = false, pickingMode = PickingMode.Ignore };
            label.AddToClassList(cls);
            return label;
        }
    }
}
