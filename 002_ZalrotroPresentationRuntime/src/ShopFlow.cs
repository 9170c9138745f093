using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The shop's state machine for one signed-in session: catalogue, wallet, inventory,
    /// history, gem orders awaiting payment and the requests still in flight.
    /// <see cref="ShopController"/> drives it; <see cref="ShopView"/> and the top bar render
    /// it. A summon or gem spend is recorded (with a store, also on disk) under its request id
    /// before it is sent, so a reply lost on the way is recovered by resending the same id,
    /// which the service answers with the result it already recorded.
    /// </summary>
    public sealed class ShopFlow
    {
        /// <summary>Open orders at once; a further checkout waits until one settles or is dismissed.</summary>
        public const int MaxOpenOrders = 3;
        public const double PollEverySeconds = 5;
        /// <summary>How long an order is polled before the card says checking stopped.</summary>
        public const double PollWindowSeconds = 600;
        public const int HistoryPageSize = 20;

        private const string PendingPullFileName = "pending-pull.json";
        private const string PendingBuyFileName = "pending-buy.json";
        private const string PendingExchangeFileName = "pending-exchange.json";
        private const string PendingOrdersFileName = "pending-orders.json";

        private readonly AccountClient _client;
        private readonly Func<double> _now;
        private readonly Func<string> _newId;
        private readonly LocalProfileStore _store;
        private readonly string _publicId;
        private readonly int _generation;
        private readonly List<PendingOrder> _orders = new List<PendingOrder>();
        private readonly List<HistoryEntry> _history = new List<HistoryEntry>();
        private readonly HashSet<string> _seenBanners = new HashSet<string>();
        private bool _ticking;

        /// <param name="newId">Mints request ids; null uses a fresh GUID.</param>
        /// <param name="store">Where unanswered requests are recorded; null keeps them in memory only.</param>
        /// <param name="publicId">The account the records belong to; another account's records are ignored.</param>
        public ShopFlow(AccountClient client, Func<double> now, Func<string> newId, LocalProfileStore store,
            string publicId)
        {
            _client = client;
            _now = now;
            _newId = newId ?? (() => Guid.NewGuid().ToString());
            _store = store;
            _publicId = publicId ?? "";
            // The flow belongs to the session it was made in; a new or dropped session makes it stale.
            _generation = client.Generation;
        }

        /// <summary>An order's payment arrived; the order has left <see cref="Orders"/>.</summary>
        public event Action<PendingOrder> OrderPaid;

        public ShopData Shop { get; private set; }
        public InventoryData Inventory { get; private set; }
        public bool Loading { get; private set; }
        public bool LoadFailed { get; private set; }
        public bool InventoryFailed { get; private set; }
        /// <summary>The last request's outcome in words; empty when there is nothing to say.</summary>
        public string Message { get; private set; } = "";
        /// <summary>A request is in flight; the view greys the actions that would start another.</summary>
        public bool Busy { get; private set; }
        /// <summary>The service refused because the offer changed; the catalogue has been reloaded.</summary>
        public bool OfferChanged { get; private set; }

        /// <summary>A summon sent without an answer yet.</summary>
        public PendingPull Pending { get; private set; }
        /// <summary>The last summon's result.</summary>
        public PullView LastPull { get; private set; }
        public PendingSpend PendingBuy { get; private set; }
        public PendingSpend PendingExchange { get; private set; }
        public IReadOnlyList<PendingOrder> Orders => _orders;

        public IReadOnlyList<HistoryEntry> History => _history;
        /// <summary>Cursor of the next history page; empty on the last page.</summary>
        public string HistoryNext { get; private set; } = "";
        public bool HistoryLoading { get; private set; }
        public bool HistoryLoaded { get; private set; }
        public bool HistoryFailed { get; private set; }
        /// <summary>The failure was on a further page, so the rows already shown stay.</summary>
        public bool HistoryFailedMore { get; private set; }

        public bool Stale => _client.Generation != _generation;
        /// <summary>The wallet owes gems, so nothing can be spent.</summary>
        public bool Blocked => Shop?.Me?.Blocked ?? false;
        public bool TooManyPending => _orders.Count(o => o.State == OrderState.Open) >= MaxOpenOrders;
        public bool WaitingForPayment => _orders.Any(o => o.Polling);
        public bool HasNewBanner => Shop != null && Shop.Banners.Any(b => !_seenBanners.Contains(BannerKey(b)));

        /// <summary>The unanswered request the top bar's badge points at, the summon first.</summary>
        public ShopPendingKind PendingKind
            => Pending != null ? ShopPendingKind.Pull
                : _orders.Any(o => o.State == OrderState.Open) ? ShopPendingKind.Order
                : PendingBuy != null ? ShopPendingKind.Rename
                : PendingExchange != null ? ShopPendingKind.Exchange
                : ShopPendingKind.None;

        private static string BannerKey(ShopBanner b) => b.Id + "#" + b.Version;

        public void MarkBannersSeen()
        {
            if (Shop == null) return;
            foreach (var b in Shop.Banners) _seenBanners.Add(BannerKey(b));
        }

        public void AcknowledgeOfferChange() => OfferChanged = false;

        // Loading ---------------------------------------------------------------

        /// <summary>
        /// Catalogue and wallet, then the inventory; a summon left unanswered by an earlier
        /// session is then resent, which brings back the result it had.
        /// </summary>
        public async Task LoadAsync()
        {
            Loading = true;
            LoadFailed = false;
            InventoryFailed = false;
            Message = "";
            AccountReply shop = await _client.ShopAsync();
            if (Stale) return;
            if (!shop.Ok)
            {
                Loading = false;
                LoadFailed = true;
                Message = ShopText.Failure(shop.Failure);
                return;
            }
            Shop = shop.Shop;
            await LoadInventoryAsync();
            if (Stale) return;
            Loading = false;
            if (Pending != null && !Busy) await SendPullAsync();
        }

        private async Task LoadInventoryAsync()
        {
            AccountReply inventory = await _client.InventoryAsync();
            if (Stale) return;
            InventoryFailed = !inventory.Ok;
            if (inventory.Ok) Inventory = inventory.Inventory;
        }

        /// <summary>The top bar's balance: the catalogue when none is loaded, else only the gems.</summary>
        public async Task RefreshBarAsync()
        {
            if (Shop == null)
            {
                AccountReply shop = await _client.ShopAsync();
                if (!Stale && shop.Ok && Shop == null) Shop = shop.Shop;
                return;
            }
            AccountReply wallet = await _client.WalletAsync();
            if (!Stale && wallet.Ok && Shop != null) Shop.Me.Gems = wallet.Wallet.Gems;
        }

        /// <summary>A rename went through; a card it spent comes off the inventory.</summary>
        public Task RenamedAsync(string nickname) => LoadInventoryAsync();

        private void ApplyWallet(ShopWallet wallet)
        {
            if (wallet == null || Shop == null) return;
            Shop.Me = wallet;
            if (Inventory != null) Inventory.Shards = wallet.Shards;
        }

        /// <summary>Adds newly owned items to the inventory from the catalogue.</summary>
        private void Own(IEnumerable<string> itemIds)
        {
            if (Inventory == null) return;
            var items = Inventory.Items.ToList();
            foreach (string id in itemIds)
            {
                if (items.Any(i => i.Id == id)) continue;
                var item = Shop?.Item(id);
                items.Add(new OwnedItem
                {
                    Id = id, Name = item?.Name ?? "", Rarity = item?.Rarity ?? "", Class = item?.Class ?? "",
                    Slot = item?.Slot ?? "", Skin = item?.Skin ?? 0,
                });
            }
            Inventory.Items = items;
        }

        /// <summary>
        /// True when a failed reply leaves it open whether the service acted: the request stays
        /// recorded for a retry under the same id. Any other refusal means nothing was done.
        /// </summary>
        private static bool Unsettled(AccountFailure failure)
            => failure == AccountFailure.ServiceDown || failure == AccountFailure.SessionChanged;

        /// <summary>
        /// A refusal: a changed offer reloads the catalogue so the controller can ask again on
        /// the new terms; anything else is said in <see cref="Message"/>.
        /// </summary>
        private async Task RefusedAsync(AccountFailure failure)
        {
            if (failure != AccountFailure.OfferChanged)
            {
                Message = ShopText.Failure(failure);
                return;
            }
            OfferChanged = true;
            AccountReply shop = await _client.ShopAsync();
            if (!Stale && shop.Ok) Shop = shop.Shop;
        }

        // Summons ---------------------------------------------------------------

        public Task PullAsync(string bannerId, int count, int bannerVersion, int unitCost)
        {
            if (Busy || Pending != null) return Task.CompletedTask;
            Pending = new PendingPull
            {
                PullId = _newId(), BannerId = bannerId, BannerVersion = bannerVersion, Count = count,
                Cost = unitCost * count,
            };
            Write(PendingPullFileName, new PendingPullFile
            {
                publicId = _publicId, pullId = Pending.PullId, bannerId = bannerId, bannerVersion = bannerVersion,
                count = count, cost = Pending.Cost,
            });
            return SendPullAsync();
        }

        public Task RetryPullAsync() => Pending == null || Busy ? Task.CompletedTask : SendPullAsync();

        private async Task SendPullAsync()
        {
            PendingPull p = Pending;
            Busy = true;
            Message = "";
            AccountReply reply = await _client.PullAsync(p.BannerId, p.PullId, p.BannerVersion, p.Count, p.Cost);
            if (Stale) return;
            Busy = false;
            if (!reply.Ok && Unsettled(reply.Failure))
            {
                Message = ShopText.Failure(reply.Failure);
                return;
            }
            Pending = null;
            Delete(PendingPullFileName);
            if (!reply.Ok)
            {
                await RefusedAsync(reply.Failure);
                return;
            }
            LastPull = reply.Pull;
            ApplyWallet(reply.Wallet);
            Own(reply.Pull.Draws.Where(d => !d.Duplicate).Select(d => d.ItemId));
        }

        // Gem spends ------------------------------------------------------------

        public Task BuyRenameCardAsync(int cost)
        {
            if (Busy || PendingBuy != null) return Task.CompletedTask;
            PendingBuy = new PendingSpend
            {
                Kind = PendingSpend.Buy, OpId = _newId(), Target = ShopProduct.RenameCardSku, Cost = cost,
            };
            WriteSpend(PendingBuyFileName, PendingBuy);
            return SendBuyAsync();
        }

        public Task RetryBuyAsync() => PendingBuy == null || Busy ? Task.CompletedTask : SendBuyAsync();

        private async Task SendBuyAsync()
        {
            PendingSpend spend = PendingBuy;
            Busy = true;
            Message = "";
            AccountReply reply = await _client.BuyProductAsync(spend.Target, spend.OpId, spend.Cost);
            if (Stale) return;
            Busy = false;
            if (!reply.Ok && Unsettled(reply.Failure))
            {
                Message = ShopText.Failure(reply.Failure);
                return;
            }
            PendingBuy = null;
            Delete(PendingBuyFileName);
            if (!reply.Ok)
            {
                await RefusedAsync(reply.Failure);
                return;
            }
            ApplyWallet(reply.Wallet);
            if (Inventory != null) Inventory.RenameCards = reply.RenameCards;
            Message = Loc.T("shop.rename.bought");
        }

        public Task ExchangeAsync(string itemId, int cost)
        {
            if (Busy || PendingExchange != null) return Task.CompletedTask;
            PendingExchange = new PendingSpend
            {
                Kind = PendingSpend.Exchange, OpId = _newId(), Target = itemId, Cost = cost,
            };
            WriteSpend(PendingExchangeFileName, PendingExchange);
            return SendExchangeAsync();
        }

        public Task RetryExchangeAsync()
            => PendingExchange == null || Busy ? Task.CompletedTask : SendExchangeAsync();

        private async Task SendExchangeAsync()
        {
            PendingSpend spend = PendingExchange;
            Busy = true;
            Message = "";
            AccountReply reply = await _client.ExchangeAsync(spend.Target, spend.OpId, spend.Cost);
            if (Stale) return;
            Busy = false;
            if (!reply.Ok && Unsettled(reply.Failure))
            {
                Message = ShopText.Failure(reply.Failure);
                return;
            }
            PendingExchange = null;
            Delete(PendingExchangeFileName);
            if (!reply.Ok)
            {
                await RefusedAsync(reply.Failure);
                return;
            }
            ApplyWallet(reply.Wallet);
            Own(new[] { spend.Target });
            Message = Loc.T("shop.exchange.done", ("item", Shop?.ItemName(spend.Target) ?? spend.Target));
        }

        // Wardrobe --------------------------------------------------------------

        /// <summary>Wears the item, replacing whatever the same class wears in that slot.</summary>
        public Task EquipAsync(string itemId)
        {
            var item = Shop?.Item(itemId);
            if (Busy || Inventory == null || item == null) return Task.CompletedTask;
            string old = Inventory.EquippedIn(item.Class, item.Slot);
            var ids = Inventory.Equipped.Where(id => id != old).ToList();
            ids.Add(itemId);
            return SaveLoadoutAsync(ids);
        }

        /// <summary>Returns the class's slot to its default look.</summary>
        public Task UnequipAsync(string cls, string slot)
        {
            if (Busy || Inventory == null) return Task.CompletedTask;
            string old = Inventory.EquippedIn(cls, slot);
            return SaveLoadoutAsync(Inventory.Equipped.Where(id => id != old).ToList());
        }

        private async Task SaveLoadoutAsync(List<string> ids)
        {
            Busy = true;
            Message = "";
            AccountReply reply = await _client.SetLoadoutAsync(ids);
            if (Stale) return;
            Busy = false;
            if (reply.Ok) Inventory.Equipped = reply.Equipped;
            else Message = ShopText.Failure(reply.Failure);
        }

        // Gem orders ------------------------------------------------------------

        /// <summary>
        /// Creates the order and opens its payment page in the browser; the order then waits,
        /// polled, until the service reports it paid, expired or under review.
        /// </summary>
        public async Task BuyPackAsync(string sku, int shopVersion, int gems, long priceSatang)
        {
            if (Busy || TooManyPending) return;
            Busy = true;
            Message = "";
            AccountReply reply = await _client.CheckoutAsync(sku, shopVersion);
            if (Stale) return;
            Busy = false;
            if (!reply.Ok)
            {
                await RefusedAsync(reply.Failure);
                return;
            }
            double now = _now();
            var order = new PendingOrder
            {
                OrderId = reply.OrderId, Ref = reply.Ref, CheckoutUrl = reply.CheckoutUrl, Sku = sku, Gems = gems,
                PriceSatang = priceSatang, State = OrderState.Open, PollUntil = now + PollWindowSeconds,
                NextPoll = now + PollEverySeconds,
            };
            _orders.Insert(0, order);
            WriteOrders();
            _client.OpenCheckoutPage(order.CheckoutUrl);
        }

        /// <summary>
        /// Polls each order that is due, once at a time. True when something the view shows
        /// changed.
        /// </summary>
        public async Task<bool> TickAsync()
        {
            if (_ticking) return false;
            _ticking = true;
            bool fresh = false;
            try
            {
                double now = _now();
                foreach (var order in _orders.Where(o => o.Polling && now >= o.NextPoll).ToList())
                {
                    order.NextPoll = now + PollEverySeconds;
                    fresh |= await PollAsync(order);
                    if (Stale) return false;
                    if (order.Polling && _now() >= order.PollUntil)
                    {
                        order.Stopped = true;
                        fresh = true;
                    }
                }
            }
            finally
            {
                _ticking = false;
            }
            return fresh;
        }

        /// <summary>The player asked to look again: polls now and restarts the polling window.</summary>
        public async Task CheckOrderAsync(string orderId)
        {
            var order = _orders.FirstOrDefault(o => o.OrderId == orderId);
            if (order == null) return;
            Restart(order);
            await PollAsync(order);
        }

        public void ReopenCheckout(string orderId)
        {
            var order = _orders.FirstOrDefault(o => o.OrderId == orderId);
            if (order == null || order.State != OrderState.Open) return;
            Restart(order);
            _client.OpenCheckoutPage(order.CheckoutUrl);
        }

        public void DismissOrder(string orderId)
        {
            if (_orders.RemoveAll(o => o.OrderId == orderId) > 0) WriteOrders();
        }

        private void Restart(PendingOrder order)
        {
            double now = _now();
            order.Stopped = false;
            order.PollUntil = now + PollWindowSeconds;
            order.NextPoll = now + PollEverySeconds;
        }

        private async Task<bool> PollAsync(PendingOrder order)
        {
            AccountReply reply = await _client.OrderAsync(order.OrderId);
            if (Stale || !_orders.Contains(order)) return false;
            if (!reply.Ok)
            {
                if (reply.Failure != AccountFailure.UnknownOrder || order.State == OrderState.Unknown) return false;
                order.State = OrderState.Unknown;
                return true;
            }
            ApplyWallet(reply.Wallet);
            OrderStatusView view = reply.Order;
            OrderState state = view.Refund switch
            {
                "refunded" => OrderState.Refunded,
                "partly_refunded" => OrderState.PartlyRefunded,
                "charged_back" => OrderState.ChargedBack,
                _ => view.Status == "quarantined" ? OrderState.Quarantined
                    : view.Status == "expired" ? OrderState.Expired
                    : OrderState.Open,
            };
            if (state == OrderState.Open && view.Status == "paid")
            {
                _orders.Remove(order);
                WriteOrders();
                OrderPaid?.Invoke(order);
                return true;
            }
            if (state == order.State) return false;
            order.State = state;
            return true;
        }

        // History ---------------------------------------------------------------

        /// <summary>The first page afresh, or with <paramref name="more"/> the page after those shown.</summary>
        public async Task LoadHistoryAsync(bool more = false)
        {
            if (HistoryLoading || (more && HistoryNext.Length == 0)) return;
            HistoryLoading = true;
            HistoryFailed = false;
            AccountReply reply = await _client.HistoryAsync(more ? HistoryNext : "", HistoryPageSize);
            if (Stale) return;
            HistoryLoading = false;
            if (!reply.Ok)
            {
                HistoryFailed = true;
                HistoryFailedMore = more;
                return;
            }
            if (!more) _history.Clear();
            _history.AddRange(reply.History.Entries);
            HistoryNext = reply.History.Next ?? "";
            HistoryLoaded = true;
            HistoryFailedMore = false;
        }

        public Task RetryHistoryAsync() => LoadHistoryAsync(HistoryFailedMore);

        // Records on disk -------------------------------------------------------

        /// <summary>Takes back this account's unanswered summon, spends and open orders.</summary>
        public void RestoreFromDisk()
        {
            if (_store == null) return;
            var pull = Read<PendingPullFile>(PendingPullFileName);
            if (pull != null && pull.publicId == _publicId && !string.IsNullOrEmpty(pull.pullId))
                Pending = new PendingPull
                {
                    PullId = pull.pullId, BannerId = pull.bannerId ?? "", BannerVersion = pull.bannerVersion,
                    Count = pull.count, Cost = pull.cost,
                };
            PendingBuy = ReadSpend(PendingBuyFileName);
            PendingExchange = ReadSpend(PendingExchangeFileName);
            var orders = Read<PendingOrdersFile>(PendingOrdersFileName);
            if (orders == null || orders.publicId != _publicId || orders.orders == null) return;
            double now = _now();
            foreach (var r in orders.orders)
            {
                if (r == null || string.IsNullOrEmpty(r.orderId)) continue;
                // Polled on the next tick, which brings back what became of it.
                _orders.Add(new PendingOrder
                {
                    OrderId = r.orderId, Ref = r.orderRef ?? "", CheckoutUrl = r.checkoutUrl ?? "", Sku = r.sku ?? "",
                    Gems = r.gems, PriceSatang = r.priceSatang, State = OrderState.Open,
                    PollUntil = now + PollWindowSeconds, NextPoll = now,
                });
            }
        }

        private PendingSpend ReadSpend(string fileName)
        {
            var f = Read<PendingSpendFile>(fileName);
            if (f == null || f.publicId != _publicId || string.IsNullOrEmpty(f.opId)) return null;
            return new PendingSpend { Kind = f.kind ?? "", OpId = f.opId, Target = f.target ?? "", Cost = f.cost };
        }

        private void WriteSpend(string fileName, PendingSpend s)
            => Write(fileName, new PendingSpendFile
            {
                publicId = _publicId, kind = s.Kind, opId = s.OpId, target = s.Target, cost = s.Cost,
            });

        private void WriteOrders()
            => Write(PendingOrdersFileName, new PendingOrdersFile
            {
                publicId = _publicId,
                orders = _orders.Select(o => new PendingOrderRec
                {
                    orderId = o.OrderId, orderRef = o.Ref, checkoutUrl = o.CheckoutUrl, sku = o.Sku, gems = o.Gems,
                    priceSatang = o.PriceSatang,
                }).ToArray(),
            });

        private T Read<T>(string fileName) where T : class
        {
            try
            {
                string path = _store.PathOf(fileName);
                return File.Exists(path) ? JsonUtility.FromJson<T>(File.ReadAllText(path)) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void Write(string fileName, object file)
        {
            if (_store == null) return;
            try
            {
                _store.WriteAtomic(fileName, JsonUtility.ToJson(file));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Debug.LogWarning("shop: could not record " + fileName + ": " + e.GetType().Name);
            }
        }

        private void Delete(string fileName)
        {
            if (_store == null) return;
            try
            {
                File.Delete(_store.PathOf(fileName));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Debug.LogWarning("shop: could not clear " + fileName + ": " + e.GetType().Name);
            }
        }

        // Previews --------------------------------------------------------------

        /// <summary>
        /// Sets a state to draw with no request at all, for the UI capture's screens.
        /// <paramref name="failedFixed"/> marks whichever of catalogue or inventory is missing as
        /// failed to load; the history is emptied (<see cref="PreviewHistory"/> fills it).
        /// </summary>
        public void Preview(ShopData shop, InventoryData inventory, ShopTab tab, PullView lastPull, PendingPull pending,
            string message, bool canRetry, PendingOrder[] pendingCheckout = null, bool failedFixed = false)
        {
            Shop = shop;
            Inventory = inventory;
            LastPull = lastPull;
            Pending = pending;
            PendingBuy = null;
            PendingExchange = null;
            Message = message ?? "";
            Loading = false;
            Busy = false;
            OfferChanged = false;
            LoadFailed = failedFixed && shop == null;
            InventoryFailed = failedFixed && shop != null && inventory == null;
            _orders.Clear();
            if (pendingCheckout != null) _orders.AddRange(pendingCheckout);
            PreviewHistory(null, "", false);
            HistoryLoaded = false;
        }

        public void PreviewHistory(IEnumerable<HistoryEntry> entries, string next, bool failed)
        {
            _history.Clear();
            if (entries != null) _history.AddRange(entries);
            HistoryNext = next ?? "";
            HistoryLoading = false;
            HistoryLoaded = !failed;
            HistoryFailed = failed;
            HistoryFailedMore = false;
        }
    }
}
