/*
 * Builds and binds the Items tab. The left card offers the rename card with buy and use buttons.
 * The right card holds pending-request retry rows, the purchase history table, paging and a status
 * line. `BindItems` repaints counts, button states and the note on every call, calls
 * `BindPending`, and rebuilds history rows only when a signature of their visible text changes.
 * History rows that carry a result become buttons reporting their index. Buying, using, paging and
 * retries are raised as events for the subscriber to handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    // Items tab: the rename card buy with its inventory count and a Use
    // action, beside the paged purchase history.
    public sealed partial class ShopView
    {
        VisualElement _iRename, _iPending, _iRows, _iFooter, _iStatus;
        Label _iHave, _iNote, _iEmpty, _iStatusText;

        public event Action RenameBuyClicked;
        public event Action RenameUseClicked;
        public event Action HistoryMoreClicked;
        public event Action HistoryRetryClicked;
        public event Action<int> HistoryRowClicked;
        /// <summary>
        /// Exposed so the owner can reach these buttons directly; `BindItems` sets their enabled
        /// state and text.
        /// </summary>
        public Button RenameBuyButton { get; private set; }
        public Button RenameUseButton { get; private set; }
        public Button HistoryMoreButton { get; private set; }

        void BuildItems(VisualElement body)
        {
            body.AddToClassList("shop-items");

            // The rename card is offered only while the catalog offers it and
            // the inventory has loaded.
            var left = new VisualElement { name = "shop-items-left" };
            left.AddToClassList("shop-items-card");
            left.AddToClassList("shop-items-leftcard");
            left.Add(Text("shop-items-title", "shop-items-title", Loc.T("shop.items.title")));
            _iRename = new VisualElement { name = "shop-rename" };
            _iRename.AddToClassList("shop-rename");
            var head = new VisualElement();
            head.AddToClassList("shop-rename-head");
            var icon = new VisualElement { pickingMode = PickingMode.Ignore };
            icon.AddToClassList("shop-rename-icon");
            head.Add(icon);
            var names = new VisualElement();
            names.AddToClassList("shop-rename-names");
            names.Add(Text("shop-rename-name", "shop-rename-name", Loc.T("shop.items.rename")));
            _iHave = Text("shop-rename-have", "shop-rename-have", "");
            names.Add(_iHave);
            head.Add(names);
            _iRename.Add(head);
            var actions = new VisualElement();
            actions.AddToClassList("shop-rename-buttons");
            RenameBuyButton = new Button(() => RenameBuyClicked?.Invoke()) { name = "shop-rename-buy" };
            RenameBuyButton.enableRichText = false;
            RenameBuyButton.AddToClassList("shop-gems-btn");
            RenameBuyButton.AddToClassList("shop-gems-btn-alt");
            actions.Add(RenameBuyButton);
            RenameUseButton = new Button(() => RenameUseClicked?.Invoke())
            { name = "shop-rename-use", text = Loc.T("shop.items.use") };
            RenameUseButton.enableRichText = false;
            RenameUseButton.AddToClassList("shop-gems-btn");
            RenameUseButton.AddToClassList("shop-gems-btn-main");
            actions.Add(RenameUseButton);
            _iRename.Add(actions);
            _iNote = Text("shop-rename-note", "shop-items-note", "");
            _iRename.Add(_iNote);
            left.Add(_iRename);
            left.Add(Text("shop-items-more", "shop-items-hint", Loc.T("shop.items.more")));
            body.Add(left);

            // The right column: a fixed head and footer with the history rows
            // scrolling between them.
            var right = new VisualElement { name = "shop-history" };
            right.AddToClassList("shop-items-card");
            right.AddToClassList("shop-items-rightcard");
            var hHead = new VisualElement();
            hHead.AddToClassList("shop-history-head");
            hHead.Add(Text("shop-history-title", "shop-items-title", Loc.T("shop.history.title")));
            hHead.Add(Text("shop-history-sub", "shop-gems-sub", Loc.T("shop.history.sub")));
            right.Add(hHead);
            _iPending = new VisualElement { name = "shop-history-pending" };
            right.Add(_iPending);
            var cols = new VisualElement { name = "shop-history-cols" };
            cols.AddToClassList("shop-hrow");
            cols.AddToClassList("shop-hrow-head");
            cols.Add(Text("shop-history-col-when", "shop-hcell-when", Loc.T("shop.history.colWhen")));
            cols.Add(Text("shop-history-col-what", "shop-hcell-what", Loc.T("shop.history.colWhat")));
            cols.Add(Text("shop-history-col-amount", "shop-hcell-amount", Loc.T("shop.history.colAmount")));
            cols.Add(Text("shop-history-col-ref", "shop-hcell-ref", Loc.T("shop.history.colRef")));
            right.Add(cols);
            var hScroll = new ScrollView(ScrollViewMode.Vertical) { name = "shop-history-scroll" };
            hScroll.AddToClassList("shop-history-scroll");
            _iRows = new VisualElement { name = "shop-history-rows" };
            hScroll.Add(_iRows);
            _iEmpty = Text("shop-history-empty", "shop-history-empty", "");
            hScroll.Add(_iEmpty);
            _iStatus = new VisualElement { name = "shop-history-status" };
            _iStatus.AddToClassList("shop-history-status");
            _iStatusText = Text("shop-history-status-text", "shop-wardrobe-status", "");
            _iStatus.Add(_iStatusText);
            var retry = new Button(() => HistoryRetryClicked?.Invoke())
            { name = "shop-history-retry", text = Loc.T("shop.retryLoad") };
            retry.enableRichText = false;
            retry.AddToClassList("shop-btn");
            retry.AddToClassList("shop-wardrobe-retry");
            _iStatus.Add(retry);
            hScroll.Add(_iStatus);
            HistoryMoreButton = new Button(() => HistoryMoreClicked?.Invoke())
            { name = "shop-history-more", text = Loc.T("shop.history.more") };
            HistoryMoreButton.enableRichText = false;
            HistoryMoreButton.AddToClassList("shop-gems-btn");
            HistoryMoreButton.AddToClassList("shop-gems-btn-alt");
            HistoryMoreButton.AddToClassList("shop-history-more");
            hScroll.Add(HistoryMoreButton);
            right.Add(hScroll);
            _iFooter = new VisualElement { name = "shop-history-links" };
            _iFooter.AddToClassList("shop-gems-links");
            _iFooter.Add(Link("shop-history-refunds", Loc.T("shop.gems.refunds"), () => HelpClicked?.Invoke()));
            _iFooter.Add(Link("shop-history-support", Loc.T("shop.gems.support"), () => SupportClicked?.Invoke("")));
            // The past-rates link has no click action and stays disabled, with a tooltip in its
            // place.
            var pastRates = Link("shop-history-pastrates", Loc.T("shop.history.pastRates"), null);
            pastRates.SetEnabled(false);
            pastRates.tooltip = Loc.T("shop.history.pastRatesSoon");
            _iFooter.Add(pastRates);
            right.Add(_iFooter);
            body.Add(right);
        }

        /// <summary>
        /// Expects a loaded catalog. The rename section appears only when both the catalog's rename
        /// card and the inventory are present.
        /// </summary>
        void BindItems(ShopFlow flow)
        {
            var shop = flow.Shop;
            var inv = flow.Inventory;
            var card = shop.RenameCard;
            Show(_iRename, card != null && inv != null);
            if (card != null && inv != null)
            {
                _iHave.text = Loc.T("shop.items.renameHave", ("n", inv.RenameCards));
                RenameBuyButton.text = Loc.T("shop.items.buy", ("gems", ShopText.Gems(card.Gems)));
                // broke is true when the wallet holds fewer gems than one card costs.
                var broke = shop.Me.Gems < card.Gems;
                // Buying needs no debt block, no request in flight, no earlier buy waiting for
                // retry, and enough gems.
                RenameBuyButton.SetEnabled(!flow.Blocked && !flow.Busy && flow.PendingBuy == null && !broke);
                RenameUseButton.SetEnabled(inv.RenameCards > 0);
                // Note priority is a stored purchase message, then the debt block, then the
                // shortfall when no buy is pending, otherwise nothing. For example, a 100-gem card
                // with 60 gems in the wallet shows a shortfall of 40.
                _iNote.text = ItemsMessage.Length > 0 ? ItemsMessage
                    : flow.Blocked ? Loc.T("shop.blocked.debt", ("gems", shop.Me.DebtGems))
                    : broke && flow.PendingBuy == null ? Loc.T("shop.items.short", ("n", ShopText.Gems(card.Gems - shop.Me.Gems)))
                    : "";
                Show(_iNote, _iNote.text.Length > 0);
            }

            BindPending(flow);

            // Each history entry becomes a display row keyed by its position in `flow.History`.
            var rows = flow.History.Select((e, i) => ShopHistoryRows.Build(i, e, shop)).ToList();
            // Only a first-page failure counts here, not a failure to load more; it blanks the
            // empty-state text.
            var failed = flow.HistoryFailed && !flow.HistoryFailedMore;
            Show(_iEmpty, rows.Count == 0);
            // Empty-state text: the loading text while the first page loads, blank on a first-page
            // failure, the empty message once loaded with no rows, otherwise blank.
            _iEmpty.text = flow.HistoryLoading && rows.Count == 0 ? Loc.T("shop.history.loading")
                : failed ? "" : flow.HistoryLoaded ? Loc.T("shop.history.empty") : "";
            Show(_iStatus, flow.HistoryFailed);
            _iStatusText.text = flow.HistoryFailed
                ? Loc.T(flow.HistoryFailedMore ? "shop.history.failedMore" : "shop.history.failed") : "";
            // Load-more shows only when there is a next cursor and nothing has failed. While
            // loading it stays visible but disabled and reads as loading.
            Show(HistoryMoreButton, flow.HistoryNext.Length > 0 && !flow.HistoryFailed);
            HistoryMoreButton.SetEnabled(!flow.HistoryLoading);
            HistoryMoreButton.text = Loc.T(flow.HistoryLoading ? "shop.history.loading" : "shop.history.more");

            // Joins each row's four cells and clickability, one row per line, so any visible
            // change rebuilds the table.
            var sig = string.Join("\n", rows.Select(r =>
                r.When + "|" + r.What + "|" + r.Amount + "|" + r.Ref + "|" + r.HasResult));
            if (sig == _iRowsSig) return;
            _iRowsSig = sig;
            _iRows.Clear();
            foreach (var row in rows) _iRows.Add(HistoryRow(row));
        }

        /// <summary>
        /// Rows with a result are buttons that raise `HistoryRowClicked` with the row's index;
        /// other rows are plain containers holding the same four cells.
        /// </summary>
        VisualElement HistoryRow(ShopHistoryRow r)
        {
            VisualElement row;
            if (r.HasResult)
            {
                // Copied so the lambda keeps this row's index.
                var i = r.Index;
                row = new Button(() => HistoryRowClicked?.Invoke(i)) { enableRichText = false };
                row.AddToClassList("shop-hrow-button");
            }
            else row = new VisualElement();
            row.name = "shop-hrow-" + r.Index;
            row.AddToClassList("shop-hrow");
            row.Add(Text(row.name + "-when", "shop-hcell-when", r.When));
            row.Add(Text(row.name + "-what", "shop-hcell-what", r.What));
            row.Add(Text(row.name + "-amount", "shop-hcell-amount", r.Amount));
            row.Add(Text(row.name + "-ref", "shop-hcell-ref", r.Ref));
            return row;
        }

        // One retry row per pending request, each with its own message so
        // keeping one never hides another.
        void BindPending(ShopFlow flow)
        {
            // Rows appear in a fixed order, pull then buy then exchange, each tagged with the kind
            // string that `PendingRetryClicked` reports.
            var rows = new List<(string kind, string title)>();
            if (flow.Pending != null)
                rows.Add(("pull", Loc.T("shop.summon.retryTitle", ("count", flow.Pending.Count))));
            if (flow.PendingBuy != null)
                rows.Add(("buy", Loc.T("shop.items.pendingBuy")));
            if (flow.PendingExchange != null)
                rows.Add(("exchange", Loc.T("shop.items.pendingExchange")));
            // The signature is the list of kinds plus Busy, e.g. "pull|buy" followed by True. A
            // change in Busy alone rebuilds the rows so their retry buttons pick up the new
            // enabled state.
            var sig = string.Join("|", rows.Select(p => p.kind)) + flow.Busy;
            if (sig == _iPendingSig) return;
            _iPendingSig = sig;
            _iPending.Clear();
            foreach (var (kind, title) in rows)
            {
                var box = new VisualElement { name = "shop-pending-" + kind };
                box.AddToClassList("shop-summon-retrybox");
                box.AddToClassList("shop-pending-row");
                var texts = new VisualElement();
                texts.AddToClassList("shop-pending-text");
                texts.Add(Text(box.name + "-title", "shop-items-pendingtitle", title));
                texts.Add(Text(box.name + "-text", "shop-items-pendingtext", Loc.T("shop.summon.retryText")));
                box.Add(texts);
                // Copied so each retry button reports its own kind.
                var k = kind;
                var retry = new Button(() => PendingRetryClicked?.Invoke(k)) { name = box.name + "-retry" };
                retry.text = Loc.T("shop.pull.retryButton");
                retry.enableRichText = false;
                retry.AddToClassList("shop-btn");
                retry.SetEnabled(!flow.Busy);
                box.Add(retry);
                _iPending.Add(box);
            }
        }
        /// <summary>
        /// Raised with "pull", "buy" or "exchange" from a row built in `BindPending`.
        /// </summary>
        public event Action<string> PendingRetryClicked;
    }
}
