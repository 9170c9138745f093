/*
 * Connects the shop's view events to a ShopFlow for the summon, gems, wardrobe and items tabs, and
 * keeps that flow's state on screen. Each purchase, summon, equip or exchange first opens a
 * confirm dialog through AskConfirm, which does nothing unless the shop is open and the context
 * allows it. Confirming runs a flow call through RunAsync under Fire, then a per-tab outcome
 * method reacts. Every continuation compares the flow it captured with the current _flow and
 * checks IsOpen, so results from a replaced flow or a closed shop are dropped. Tick drives toasts,
 * result animation, payment polling and a background top-bar load.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    public sealed class ShopController
    {
        /// <summary>
        /// The last equip or unequip request that has not been confirmed; RetryWardrobeAsync
        /// replays it when no exchange is pending, and a confirmed save clears it.
        /// </summary>
        private (string cls, string slot, string itemId)? _lastEquip;
        private readonly AccountClient _client;
        /// <summary>
        /// Clock shared with the flow, toast and result panel; _barRetryAt is measured on it.
        /// </summary>
        private readonly Func<double> _now;
        /// <summary>
        /// Created or replaced by EnsureFlow when null or Stale, cleared by Reset; async code
        /// captures it and compares afterwards.
        /// </summary>
        private ShopFlow _flow;
        /// <summary>
        /// True while a background top-bar load is in flight, so Tick starts at most one.
        /// </summary>
        private bool _barLoading;
        /// <summary>
        /// Clock value before which Tick will not try the top-bar load again.
        /// </summary>
        private double _barRetryAt;
        /// <summary>
        /// Action run by the open confirm dialog; only one is held, and cancel or dismiss drops it.
        /// </summary>
        private Action _onConfirm;
        /// <summary>
        /// Element that had focus when the shop opened, restored by Close.
        /// </summary>
        private VisualElement _returnFocus;

        // Gems tab --------------------------------------------------------------

        private void WireGems(ShopView view)
        {
            // The confirm dialog is opened here, so the user still has to confirm.
            view.PackClicked += sku => AskBuyPack(sku);
            view.OrderReopenClicked += id => { _flow?.ReopenCheckout(id); Redraw(); };
            // Faults from the check are logged by Fire rather than thrown into the UI callback.
            view.OrderCheckClicked += id => Fire(RunAsync(f => f.CheckOrderAsync(id)));
            view.OrderDismissClicked += id => { _flow?.DismissOrder(id); Redraw(); };
            view.OrderStartAgainClicked += id =>
            {
                // The sku is read before the order is dismissed; if no order matches or the flow
                // is null, the sku is null and no new purchase dialog opens.
                string sku = _flow?.Orders.FirstOrDefault(o => o.OrderId == id)?.Sku;
                _flow?.DismissOrder(id);
                Redraw();
                if (!string.IsNullOrEmpty(sku)) AskBuyPack(sku);
            };
            view.HistoryClicked += () => SelectTab(ShopEntry.Items);
            // An empty reference makes BuildSupportUrl return the base address unchanged.
            view.HelpClicked += () => OpenSupport("");
            view.SupportClicked += r => OpenSupport(r);
        }

        private void OnOrderPaid(PendingOrder o)
        {
            // Handler for the flow's OrderPaid event, subscribed in EnsureFlow.
            ShowToast(Loc.T("shop.order.toast", ("gems", ShopText.Gems(o.Gems)), ("ref", o.Ref)));
        }

        /// <summary>
        /// Appends the escaped reference with "&amp;" if the base already has a query, else "?";
        /// for example "help" with "A 1" gives "help?ref=A%201", and "help?lang=th" gives
        /// "help?lang=th&amp;ref=A%201".
        /// </summary>
        public static string BuildSupportUrl(string baseUrl, string orderRef) =>
            string.IsNullOrEmpty(orderRef)
                ? baseUrl
                : baseUrl + (baseUrl.Contains("?") ? "&" : "?") + "ref=" + Uri.EscapeDataString(orderRef);

        /// <summary>
        /// Returns OpenUrl's result, which is SafeUrl.TryOpen unless replaced.
        /// </summary>
        public bool OpenSupport(string orderRef) => OpenUrl(BuildSupportUrl(_client.Config.SupportUrl, orderRef));

        /// <summary>
        /// Returns false with no dialog when the pack is unknown, gem buying is off, the flow is
        /// busy or too many orders are pending.
        /// </summary>
        public bool AskBuyPack(string sku)
        {
            var flow = _flow;
            var shop = flow?.Shop;
            var pack = shop?.Packs.FirstOrDefault(p => p.Sku == sku);
            if (pack == null || !shop.CanBuyGems || flow.Busy || flow.TooManyPending) return false;
            // Current balance, used for the before-and-after row.
            long gems = shop.Me.Gems;
            var spec = new ShopConfirmSpec
            {
                Title = Loc.T("shop.buy.title", ("gems", ShopText.Gems(pack.Gems))),
                Subtitle = shop.IsSandbox ? Loc.T("shop.buy.test") : "",
                SubtitleBadge = shop.IsSandbox,
                Note = Loc.T("shop.buy.note"),
                ConfirmText = Loc.T("shop.buy.go"),
            };
            spec.Rows.Add((Loc.T("shop.buy.price"), ShopText.Price(pack.PriceSatang, shop.Currency)));
            // For example, 120 gems and a 300-gem pack show "120 → 420".
            spec.Rows.Add((Loc.T("shop.buy.after"), ShopText.Gems(gems) + " → " + ShopText.Gems(gems + pack.Gems)));
            // The shop version seen in this dialog goes with the purchase; BuyAsync reacts if the
            // flow then reports OfferChanged.
            int version = shop.ShopVersion;
            return AskConfirm(spec, () => Fire(BuyAsync(sku, version, pack.Gems, pack.PriceSatang)));
        }

        private async Task BuyAsync(string sku, int version, int gems, long price)
        {
            var flow = _flow;
            await RunAsync(f => f.BuyPackAsync(sku, version, gems, price));
            // If the offer changed while this flow is still current and the shop is open, it is
            // acknowledged and the dialog reopens with current pack data; a pack that has gone
            // makes AskBuyPack return false.
            if (ReferenceEquals(_flow, flow) && IsOpen && flow.OfferChanged)
            {
                flow.AcknowledgeOfferChange();
                AskBuyPack(sku);
            }
        }

        // Items tab -------------------------------------------------------------

        public event Action UseRenameCard;

        private void WireItems(ShopView view)
        {
            view.RenameBuyClicked += () => AskBuyRename();
            view.RenameUseClicked += () =>
            {
                // With no inventory the comparison is false, so the event fires only when at least
                // one card is owned.
                if (_flow?.Inventory?.RenameCards > 0) UseRenameCard?.Invoke();
            };
            view.HistoryMoreClicked += () => Fire(RunAsync(f => f.LoadHistoryAsync(true)));
            view.HistoryRetryClicked += () => Fire(RunAsync(f => f.RetryHistoryAsync()));
            view.HistoryRowClicked += ShowHistoryResult;
            // The view passes a kind string that RetryPendingAsync routes.
            view.PendingRetryClicked += kind => Fire(RetryPendingAsync(kind));
        }

        /// <summary>
        /// Unlike AskSummon, too few gems just returns false without a shortfall dialog.
        /// </summary>
        public bool AskBuyRename()
        {
            var flow = _flow;
            var shop = flow?.Shop;
            var product = shop?.RenameCard;
            // A pending rename purchase also blocks a new one.
            if (product == null || flow.Busy || flow.Blocked || flow.PendingBuy != null
                || shop.Me.Gems < product.Gems) return false;
            long gems = shop.Me.Gems;
            var spec = new ShopConfirmSpec
            {
                Title = Loc.T("shop.items.confirm.title"),
                Subtitle = Loc.T("shop.items.confirm.sub"),
                Note = Loc.T("shop.items.confirm.note"),
                ConfirmText = Loc.T("shop.items.confirm.ok"),
            };
            // Reuses the summon dialog's row labels.
            spec.Rows.Add((Loc.T("shop.summon.confirm.cost"), Loc.T("shop.summon.confirm.gems", ("gems", ShopText.Gems(product.Gems)))));
            spec.Rows.Add((Loc.T("shop.summon.confirm.yourGems"), ShopText.Gems(gems)));
            // For example, 500 gems and a 200-gem card show 300 after.
            spec.Rows.Add((Loc.T("shop.summon.confirm.after"), ShopText.Gems(gems - product.Gems)));
            int cost = product.Gems;
            return AskConfirm(spec, () => Fire(BuyRenameAsync(cost, false)));
        }

        /// <summary>
        /// The retry path calls RetryBuyAsync and ignores cost, so RetryPendingAsync passes 0.
        /// </summary>
        private async Task BuyRenameAsync(int cost, bool retry)
        {
            var flow = _flow;
            // Cleared first so an old message does not stay beside a new attempt.
            View.ItemsMessage = "";
            await RunAsync(f => retry ? f.RetryBuyAsync() : f.BuyRenameCardAsync(cost));
            // Stops if the flow was replaced or the shop closed during the call.
            if (!ReferenceEquals(_flow, flow) || !IsOpen) return;
            if (flow.OfferChanged)
            {
                flow.AcknowledgeOfferChange();
                AskBuyRename();
            }
            else if (flow.PendingBuy == null && flow.Message == Loc.T("shop.rename.bought")) ShowToast(flow.Message);
            else if (flow.PendingBuy == null && flow.Message.Length > 0) View.ItemsMessage = flow.Message;
            Redraw();
        }

        /// <summary>
        /// "pull" and "buy" have their own retries; any other value, null included, retries the
        /// exchange.
        /// </summary>
        private Task RetryPendingAsync(string kind) => kind switch
        {
            "pull" => RetryPullAsync(),
            "buy" => BuyRenameAsync(0, true),
            _ => RetryExchangeAsync(),
        };

        private async Task RetryExchangeAsync()
        {
            var flow = _flow;
            // The target is captured before the retry so ExchangeOutcome can check ownership
            // afterwards; with no pending exchange it is "".
            string item = flow?.PendingExchange?.Target ?? "";
            await RunAsync(f => f.RetryExchangeAsync());
            ExchangeOutcome(flow, item);
        }

        /// <summary>
        /// Out-of-range indices, non-summon entries and entries without results are ignored.
        /// </summary>
        public void ShowHistoryResult(int index)
        {
            var flow = _flow;
            if (!IsOpen || flow?.Shop == null || index < 0 || index >= flow.History.Count) return;
            var entry = flow.History[index];
            if (entry.Kind != "summon" || entry.Results.Count == 0) return;
            // The third argument, which Outcome fills from ReducedMotion(), is fixed at true here,
            // and summon-again is turned off for history.
            View.Result.Show(ShopHistoryRows.ToPull(entry), flow.Shop,
                true, _now(), canSummonAgain: false);
        }

        /// <summary>
        /// Sets the flow directly, skipping EnsureFlow's creation, disk restore and event wiring.
        /// </summary>
        internal void SetFlowForCapture(ShopFlow flow) => _flow = flow;

        internal void OpenForCapture()
        {
            // Opens without loading, focus handling or ContextAllowed check.
            IsOpen = true;
            View.Open();
        }

        // Summon tab ------------------------------------------------------------

        private void WireSummon(ShopView view)
        {
            view.SummonClicked += n => AskSummon(n);
            view.RatesClicked += ShowRates;
            view.PullRetryClicked += () => Fire(RetryPullAsync());
            // Done just hides the result panel.
            view.Result.Done += view.Result.Hide;
            view.Result.ViewWardrobe += () => { view.Result.Hide(); SelectTab(ShopEntry.Wardrobe); };
            view.Result.Again += () =>
            {
                // The count is read before Hide so Again repeats the same pull size.
                int n = view.Result.Count;
                view.Result.Hide();
                AskSummon(n);
            };
        }

        /// <summary>
        /// Only the first banner is used, and only counts of 1 or 10 are accepted; others return
        /// false.
        /// </summary>
        public bool AskSummon(int count)
        {
            var flow = _flow;
            var shop = flow?.Shop;
            var banner = shop?.Banners.FirstOrDefault();
            if (banner == null || flow.Busy || flow.Pending != null
                || flow.Blocked || count is not (1 or 10)) return false;

            // For example, a 160-gem banner at count 10 costs 1600.
            int cost = banner.CostGems * count;
            long gems = shop.Me.Gems;
            if (gems < cost)
            {
                // Too few gems opens a shortfall dialog; its confirm switches to the Gems tab when
                // gem buying is on, otherwise it has no action and only closes.
                return AskConfirm(ShortGems(shop, count, cost, gems),
                    shop.CanBuyGems ? () => SelectTab(ShopEntry.Gems) : null);
            }

            var spec = new ShopConfirmSpec
            {
                Title = Loc.T("shop.summon.confirm.title", ("count", count)),
                Subtitle = Loc.T(count == 1 ? "shop.summon.confirm.sub1" : "shop.summon.confirm.subN",
                    ("banner", shop.BannerName(banner.Id)), ("count", count)),
                Note = Loc.T("shop.summon.confirm.note"),
                ConfirmText = Loc.T("shop.summon.confirm.ok", ("count", count)),
            };
            spec.Rows.Add((Loc.T("shop.summon.confirm.cost"), Loc.T("shop.summon.confirm.gems", ("gems", ShopText.Gems(cost)))));
            spec.Rows.Add((Loc.T("shop.summon.confirm.yourGems"), ShopText.Gems(gems)));
            spec.Rows.Add((Loc.T("shop.summon.confirm.after"), ShopText.Gems(gems - cost)));
            // Version and unit cost are captured at ask time and sent with the pull.
            int version = banner.Version;
            int unit = banner.CostGems;
            return AskConfirm(spec, () => Fire(PullAsync(banner.Id, count, version, unit)));
        }

        private static ShopConfirmSpec ShortGems(ShopData shop, int count, int cost, long gems)
        {
            var spec = new ShopConfirmSpec
            {
                Title = Loc.T("shop.short.title"),
                Subtitle = Loc.T("shop.short.sub", ("count", count), ("cost", cost),
                    ("have", ShopText.Gems(gems)), ("need", ShopText.Gems(cost - gems))),
                ConfirmText = Loc.T(shop.CanBuyGems ? "shop.short.go" : "shop.close"),
                Note = Loc.T(shop.CanBuyGems ? "shop.short.note" : "shop.packs.none"),
                HideCancel = !shop.CanBuyGems,
            };
            // Without gem buying the dialog has no pack table and no cancel button.
            if (!shop.CanBuyGems) return spec;
            spec.Table.Add((Loc.T("shop.short.colPack"), Loc.T("shop.short.colPrice"), Loc.T("shop.short.colLeft")));
            foreach (var p in shop.Packs)
            {
                // Packs needed is the shortfall divided by pack size, rounded up, at least 1; for
                // cost 1600, 300 gems and a 980-gem pack: (1300 + 979) / 980 = 2.
                int n = (int)Math.Max(1, (cost - gems + p.Gems - 1) / p.Gems);
                spec.Table.Add((
                    Loc.T(n > 1 ? "shop.short.packMany" : "shop.short.pack", ("gems", p.Gems), ("count", n)),
                    ShopText.Price(p.PriceSatang * n, shop.Currency),
                    ShopText.Gems(gems + (long)p.Gems * n - cost)));
            }
            return spec;
        }

        /// <summary>
        /// Read-only dialog listing each rate row of the first banner; its result is ignored.
        /// </summary>
        public void ShowRates()
        {
            var shop = _flow?.Shop;
            var banner = shop?.Banners.FirstOrDefault();
            if (banner == null) return;
            var spec = new ShopConfirmSpec
            {
                Title = Loc.T("shop.allrates.title"),
                Subtitle = Loc.T("shop.allrates.sub", ("banner", shop.BannerName(banner.Id)),
                    ("id", banner.Id), ("version", banner.Version)),
                ConfirmText = Loc.T("shop.close"),
                HideCancel = true,
            };
            foreach (var r in banner.Rates)
                spec.Rows.Add((shop.ItemName(r.ItemId) + " · " + ShopRarity.Label(r.Rarity), ShopText.Rate2(r.Bp)));
            AskConfirm(spec, null);
        }

        /// <summary>
        /// Outcome receives the captured flow, not the current one, so it can detect replacement.
        /// </summary>
        private async Task PullAsync(string bannerId, int count, int version, int unitCost)
        {
            var flow = _flow;
            await RunAsync(f => f.PullAsync(bannerId, count, version, unitCost));
            Outcome(flow, count);
        }

        private async Task RetryPullAsync()
        {
            var flow = _flow;
            // The count of the pending pull is captured before retrying; with none it is 0, which
            // AskSummon rejects.
            int count = flow?.Pending?.Count ?? 0;
            await RunAsync(f => f.RetryPullAsync());
            Outcome(flow, count);
        }

        /// <summary>
        /// After a pull or retry: a changed offer is acknowledged and re-asked only when nothing is
        /// still pending; otherwise a finished pull with a result is shown.
        /// </summary>
        private void Outcome(ShopFlow flow, int count)
        {
            if (!ReferenceEquals(_flow, flow) || !IsOpen) return;
            if (flow.OfferChanged)
            {
                flow.AcknowledgeOfferChange();
                if (flow.Pending == null) AskSummon(count);
            }
            else if (flow.Pending == null && flow.LastPull != null)
            {
                // Summon-again is offered only when the flow is not blocked.
                View.Result.Show(flow.LastPull, flow.Shop, ReducedMotion(), _now(), canSummonAgain: !flow.Blocked);
            }
        }

        // Wardrobe tab ----------------------------------------------------------

        public string WardrobeClass
        {
            get => View.WardrobeClass;
            // Stored lowercased; null becomes "".
            set => View.WardrobeClass = (value ?? "").ToLowerInvariant();
        }

        private void WireWardrobe(ShopView view)
        {
            // The class is set through the property so it is normalized before redrawing.
            view.WardrobeClassClicked += cls => { WardrobeClass = cls; Redraw(); };
            view.WardrobeTileClicked += (cls, slot, id) => PressTile(cls, slot, id);
            view.WardrobeRetryClicked += () => Fire(RetryWardrobeAsync());
        }

        /// <summary>
        /// Returns false when data is missing, the flow is busy, or the tile is absent or
        /// summon-only; GetShards tiles go to the exchange dialog and all others to the equip
        /// dialog.
        /// </summary>
        public bool PressTile(string cls, string slot, string itemId)
        {
            var flow = _flow;
            var shop = flow?.Shop;
            var inv = flow?.Inventory;
            if (shop == null || inv == null || flow.Busy) return false;
            var tile = ShopWardrobe.Tiles(shop, inv, cls, slot).FirstOrDefault(t => t.ItemId == itemId);
            // Summon-only tiles cannot be acted on from here (a busy flow returned above).
            if (tile == null || tile.State == WardrobeTileState.FromSummon)
                return false;
            if (tile.State == WardrobeTileState.GetShards) return AskGet(tile);
            // The currently equipped id is passed so the dialog can name what gets replaced.
            return AskEquip(cls, slot, tile, inv.EquippedIn(cls, slot));
        }

        /// <summary>
        /// A null old id shows the default name; EquipAsync treats an empty item id as unequip.
        /// </summary>
        private bool AskEquip(string cls, string slot, WardrobeTile tile, string oldId)
        {
            var shop = _flow.Shop;
            string old = oldId == null ? ShopWardrobe.DefaultName : shop.ItemName(oldId);
            string where = ShopText.ClassSlot(cls, slot);
            var spec = tile.IsDefault
                ? new ShopConfirmSpec
                {
                    Title = Loc.T("shop.wardrobe.default.title"),
                    Subtitle = Loc.T("shop.wardrobe.default.sub", ("old", old), ("where", where)),
                    ConfirmText = Loc.T("shop.wardrobe.default.ok"),
                }
                : new ShopConfirmSpec
                {
                    Title = Loc.T("shop.wardrobe.equip.title", ("name", tile.Name), ("rarity", ShopRarity.Label(tile.Rarity))),
                    Subtitle = Loc.T("shop.wardrobe.equip.sub", ("old", old), ("where", where)),
                    ConfirmText = Loc.T("shop.wardrobe.equip.ok"),
                };
            return AskConfirm(spec, () => Fire(EquipAsync(cls, slot, tile.ItemId)));
        }

        /// <summary>
        /// Refuses while blocked, while an exchange is pending, or for a non-positive shard cost.
        /// </summary>
        private bool AskGet(WardrobeTile tile)
        {
            var flow = _flow;
            var shop = flow.Shop;
            if (flow.Blocked || flow.PendingExchange != null || tile.ShardCost <= 0) return false;
            long shards = shop.Me.Shards;
            // The item's class and slot form the subtitle.
            var item = shop.Item(tile.ItemId);
            var spec = new ShopConfirmSpec
            {
                Title = Loc.T("shop.wardrobe.get.title", ("name", tile.Name), ("rarity", ShopRarity.Label(tile.Rarity))),
                Subtitle = ShopText.ClassSlot(item.Class, item.Slot),
                Note = Loc.T("shop.wardrobe.get.note"),
                ConfirmText = Loc.T("shop.wardrobe.get.ok"),
            };
            spec.Rows.Add((Loc.T("shop.wardrobe.get.cost"), Loc.T("shop.wardrobe.get.shards", ("n", ShopText.Gems(tile.ShardCost)))));
            spec.Rows.Add((Loc.T("shop.wardrobe.get.have"), ShopText.Gems(shards)));
            // For example, 800 shards and a 300 cost show 500 after.
            spec.Rows.Add((Loc.T("shop.wardrobe.get.after"), ShopText.Gems(shards - tile.ShardCost)));
            string id = tile.ItemId;
            int cost = tile.ShardCost;
            return AskConfirm(spec, () => Fire(GetAsync(id, cost)));
        }

        /// <summary>
        /// The request is stored before the call so a failure can be retried from the wardrobe's
        /// retry button.
        /// </summary>
        private async Task EquipAsync(string cls, string slot, string itemId)
        {
            var flow = _flow;
            _lastEquip = (cls, slot, itemId);
            // Both flags are cleared before a new attempt.
            View.WardrobeSaveFailed = View.WardrobeRetryable = false;
            await RunAsync(f => itemId.Length == 0 ? f.UnequipAsync(cls, slot) : f.EquipAsync(itemId));
            if (!ReferenceEquals(_flow, flow) || !IsOpen) return;
            string now = flow.Inventory?.EquippedIn(cls, slot);
            // Confirmed only with no flow message and the inventory showing the requested state:
            // the slot empty for unequip, or holding the item.
            bool confirmed = flow.Message.Length == 0 && (itemId.Length == 0 ? now == null : now == itemId);
            if (confirmed)
            {
                _lastEquip = null;
                // A separate message is used when IsConnected reports true.
                ShowToast(Loc.T(IsConnected() ? "shop.wardrobe.savedConnected" : "shop.wardrobe.saved"));
            }
            else View.WardrobeSaveFailed = View.WardrobeRetryable = true;
            Redraw();
        }

        private async Task GetAsync(string itemId, int cost)
        {
            var flow = _flow;
            await RunAsync(f => f.ExchangeAsync(itemId, cost));
            ExchangeOutcome(flow, itemId);
        }

        /// <summary>
        /// A pending exchange takes priority over replaying the last equip; with neither, nothing
        /// happens.
        /// </summary>
        private async Task RetryWardrobeAsync()
        {
            var flow = _flow;
            if (flow == null) return;
            if (flow.PendingExchange != null)
            {
                string item = flow.PendingExchange.Target;
                await RunAsync(f => f.RetryExchangeAsync());
                ExchangeOutcome(flow, item);
            }
            else if (_lastEquip is var (cls, slot, itemId))
            {
                await EquipAsync(cls, slot, itemId);
            }
        }

        /// <summary>
        /// Shared by first tries and retries of a shard exchange, with the same guard as the other
        /// outcome methods.
        /// </summary>
        private void ExchangeOutcome(ShopFlow flow, string itemId)
        {
            if (!ReferenceEquals(_flow, flow) || !IsOpen) return;
            // Failure shows only when nothing is pending, the item is not owned, the offer did not
            // change and the flow left a message.
            View.WardrobeSaveFailed = flow.PendingExchange == null
                && !(flow.Inventory?.Owns(itemId) ?? false)
                && !flow.OfferChanged && flow.Message.Length > 0;
            if (flow.OfferChanged)
            {
                flow.AcknowledgeOfferChange();
                // After a changed offer the tile is rebuilt from current data, and the dialog
                // reopens only if it is still obtainable with shards.
                var item = flow.Shop != null && flow.Inventory != null ? flow.Shop.Item(itemId) : null;
                var tile = item == null ? null
                    : ShopWardrobe.Tiles(flow.Shop, flow.Inventory, item.Class, item.Slot)
                        .FirstOrDefault(t => t.ItemId == itemId);
                if (tile != null && tile.State == WardrobeTileState.GetShards) AskGet(tile);
            }
            else if (flow.PendingExchange == null && flow.Inventory?.Owns(itemId) == true) ShowToast(flow.Message);
            Redraw();
        }

        public ShopView View { get; }
        public ShopFlow Flow => _flow;
        public bool IsOpen { get; private set; }
        public ShopEntry Tab { get; private set; }
        /// <summary>
        /// Replaceable so another opener can be used; OpenSupport returns its result.
        /// </summary>
        public Func<string, bool> OpenUrl { get; set; } = SafeUrl.TryOpen;
        /// <summary>
        /// Any exception or missing settings counts as motion not reduced.
        /// </summary>
        public Func<bool> ReducedMotion { get; set; } = () =>
        {
            try { return LocalProfile.Settings?.reducedMotion ?? false; }
            catch (Exception) { return false; }
        };
        /// <summary>
        /// Chooses the wardrobe save message; false unless replaced.
        /// </summary>
        public Func<bool> IsConnected { get; set; } = () => false;
        /// <summary>
        /// Set by SetContext; while false, OpenAsync and AskConfirm do nothing.
        /// </summary>
        public bool ContextAllowed { get; private set; } = true;

        public ShopController(AccountClient client, ShopView view, Func<double> now)
        {
            _client = client;
            View = view;
            _now = now;
            view.BackClicked += Close;
            view.TabClicked += SelectTab;
            view.RetryClicked += () => Fire(RunAsync(LoadShowingRecoveredAsync));
            // The action is cleared before it runs so a repeated Confirmed event cannot run it
            // twice, and a dialog opened by the action keeps its own action.
            view.Confirm.Confirmed += () => { var f = _onConfirm; _onConfirm = null; f?.Invoke(); };
            view.Confirm.Cancelled += () => _onConfirm = null;
            WireSummon(view);
            WireGems(view);
            WireWardrobe(view);
            WireItems(view);
            // Registered in the trickle-down phase so Escape is handled at the root first; it
            // closes the innermost layer: confirm, then result, then the shop.
            view.Root.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode != KeyCode.Escape) return;
                e.StopPropagation();
                if (view.Confirm.Shown) DismissConfirm();
                else if (view.Result.Shown) view.Result.Hide();
                else Close();
            }, TrickleDown.TrickleDown);
        }

        /// <summary>
        /// Only faults are observed; the base exception's message is masked by TokenRedactor before
        /// logging.
        /// </summary>
        private static void Fire(Task task)
        {
            task.ContinueWith(t =>
                Debug.LogError("Shop: " + TokenRedactor.Mask(t.Exception?.GetBaseException().Message)),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Returns false when the account cannot play; an existing, non-stale flow is kept.
        /// </summary>
        public bool EnsureFlow()
        {
            if (!_client.Model.CanPlay) return false;
            if (_flow == null || _flow.Stale)
            {
                // A new flow restores saved state from disk and resets _barLoading, so a load
                // begun on the old flow cannot block Tick.
                _flow = new ShopFlow(_client, _now, null, LocalProfile.Store, _client.Model.Account?.PublicId);
                _flow.RestoreFromDisk();
                _flow.OrderPaid += OnOrderPaid;
                _barLoading = false;
            }
            return true;
        }

        public Task OpenAsync(ShopEntry entry = ShopEntry.Summon)
        {
            if (!ContextAllowed || !EnsureFlow()) return Task.CompletedTask;
            var focused = View.Root.panel?.focusController?.focusedElement as VisualElement;
            // Focus is saved only on a first open and not when it is already on the back button.
            if (!IsOpen && focused != null && focused != View.BackButton) _returnFocus = focused;
            Tab = entry;
            IsOpen = true;
            View.Open();
            // Banners are marked seen now and again after loading if Summon is still the tab, and
            // history loads if the tab is then Items.
            if (entry == ShopEntry.Summon) _flow.MarkBannersSeen();
            View.BackButton.Focus();
            return RunAsync(async f =>
            {
                await LoadShowingRecoveredAsync(f);
                if (Tab == ShopEntry.Summon) f.MarkBannersSeen();
                if (Tab == ShopEntry.Items) await f.LoadHistoryAsync();
            });
        }

        /// <summary>
        /// Shows a pull that appeared during the load and is not pending, only while this flow is
        /// current and the shop open.
        /// </summary>
        private async Task LoadShowingRecoveredAsync(ShopFlow f)
        {
            var before = f.LastPull;
            await f.LoadAsync();
            if (f.LastPull != null && !ReferenceEquals(f.LastPull, before)
                && f.Pending == null && IsOpen && ReferenceEquals(_flow, f))
                View.Result.Show(f.LastPull, f.Shop, ReducedMotion(), _now(), canSummonAgain: !f.Blocked);
        }

        public void SelectTab(ShopEntry tab)
        {
            // Ignored while closed or for the current tab; an open confirm is dismissed first.
            if (!IsOpen || tab == Tab) return;
            DismissConfirm();
            Tab = tab;
            if (tab == ShopEntry.Summon) _flow?.MarkBannersSeen();
            Redraw();
            // History is requested on each entry to Items once the shop data has loaded.
            if (tab == ShopEntry.Items && _flow?.Shop != null)
                Fire(RunAsync(f => f.LoadHistoryAsync()));
        }

        public void Close()
        {
            // Focus returns only to an element still in a panel and displayed; the top bar
            // refreshes unless the flow is stale.
            if (!IsOpen) return;
            IsOpen = false;
            DismissConfirm();
            View.Hide();
            var focus = _returnFocus;
            _returnFocus = null;
            if (focus?.panel != null && focus.resolvedStyle.display != DisplayStyle.None)
                focus.Focus();
            if (_flow != null && !_flow.Stale) Fire(_flow.RefreshBarAsync());
        }

        /// <summary>
        /// Drops the flow without Close's focus restore or bar refresh; pending continuations then
        /// see a different _flow and stop.
        /// </summary>
        public void Reset()
        {
            _flow = null;
            IsOpen = false;
            _returnFocus = null;
            DismissConfirm();
            View.Hide();
        }

        /// <summary>
        /// Return focus is cleared before Close, so disallowing the context restores no focus.
        /// </summary>
        public void SetContext(bool allowed)
        {
            ContextAllowed = allowed;
            if (!allowed)
            {
                _returnFocus = null;
                Close();
            }
        }

        /// <summary>
        /// Replaces any earlier pending action; the false result is what the Ask methods return.
        /// </summary>
        public bool AskConfirm(ShopConfirmSpec spec, Action onConfirm)
        {
            if (!IsOpen || !ContextAllowed) return false;
            _onConfirm = onConfirm;
            View.Confirm.Show(spec);
            return true;
        }

        public void DismissConfirm()
        {
            _onConfirm = null;
            View.Confirm.Hide();
        }

        public void ShowToast(string text) => View.Toast.Show(text, _now());

        /// <summary>
        /// Does nothing without a flow. Redraw runs once the action has started, so the view binds
        /// any state it set synchronously, and again after completion only if the flow was not
        /// replaced; faults reach the caller.
        /// </summary>
        public async Task RunAsync(Func<ShopFlow, Task> action)
        {
            var flow = _flow;
            if (flow == null) return;
            var task = action(flow);
            Redraw();
            await task;
            if (ReferenceEquals(_flow, flow)) Redraw();
        }

        public void Redraw()
        {
            // Nothing binds while closed or without a flow.
            if (IsOpen && _flow != null) View.Bind(_flow, Tab);
        }

        /// <summary>
        /// May create the flow even while the shop is closed.
        /// </summary>
        public ShopTopBarState BarState(bool contextAllows)
        {
            EnsureFlow();
            return ShopTopBarState.Compute(true, contextAllows, _client.Model.CanPlay, _flow);
        }

        /// <summary>
        /// Toast and result ticks run even while the shop is closed.
        /// </summary>
        public void Tick()
        {
            View.Toast.Tick(_now());
            View.Result.Tick(_now());
            var flow = _flow;
            if (flow == null) return;
            // Payment polling starts each tick while open and waiting for payment.
            if (IsOpen && flow.WaitingForPayment) Fire(TickOrdersAsync(flow));
            // The bar load runs only for a current, non-stale flow without shop data, when none is
            // in flight, the retry time has passed and the account can play.
            if (flow.Stale || flow.Shop != null || _barLoading || _now() < _barRetryAt || !_client.Model.CanPlay) return;
            _barLoading = true;
            Fire(LoadBarAsync(flow));
        }

        private async Task TickOrdersAsync(ShopFlow flow)
        {
            // Redraws only when the tick reports fresh data and the flow is still current.
            bool fresh = await flow.TickAsync();
            if (fresh && ReferenceEquals(_flow, flow)) Redraw();
        }

        private async Task LoadBarAsync(ShopFlow flow)
        {
            await flow.RefreshBarAsync();
            // For a replaced flow, EnsureFlow has already reset _barLoading.
            if (ReferenceEquals(_flow, flow))
            {
                _barLoading = false;
                // Still no shop data means the next attempt waits 60 units on the _now clock.
                if (flow.Shop == null) _barRetryAt = _now() + 60;
            }
        }
    }
}
