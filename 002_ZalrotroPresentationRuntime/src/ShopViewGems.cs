/*
 * Builds and binds the Gems tab: a scrolling column of pack cards, a payment note, a one-line
 * notice, the player's gem orders, a debt notice and help links. `BuildGems` creates the fixed
 * elements once. `BindGems` shows or hides them from the catalog and flow, and rebuilds pack cards
 * and order cards only when a signature built from their key fields changes. Pack art is loaded
 * when pack cards are built and freed by `ReleasePackArt`, which `ShopView` calls whenever another
 * tab is bound or the screen hides. Every action is raised as an event carrying a pack sku, an
 * order id or a reference.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    // Gems tab: gem packs, the orders below them, and the refund help.
    public sealed partial class ShopView
    {
        /// <summary>
        /// Kept so `BindGems` can scroll a new order card into view.
        /// </summary>
        ScrollView _gemsScroll;
        VisualElement _gemsPacks;
        VisualElement _gemsDebt;
        VisualElement _gemsOrders;
        VisualElement _gemsPayNote;
        Label _gemsDebtText;
        Label _gemsUnavailable;
        Label _gemsMessage;
        /// <summary>
        /// True after pack cards with art have been built; `ReleasePackArt` checks it so the cards
        /// are cleared and art freed once per build.
        /// </summary>
        bool _packArtOn;

        public event Action<string> PackClicked;
        public event Action<string> OrderReopenClicked;
        public event Action<string> OrderCheckClicked;
        public event Action<string> OrderDismissClicked;
        public event Action<string> OrderStartAgainClicked;
        public event Action<string> SupportClicked;
        public event Action HistoryClicked;
        public event Action HelpClicked;

        void BuildGems(VisualElement body)
        {
            body.AddToClassList("shop-gems");
            var scroll = new ScrollView(ScrollViewMode.Vertical) { name = "shop-gems-scroll" };
            scroll.AddToClassList("shop-gems-scroll");
            body.Add(scroll);
            _gemsScroll = scroll;
            var content = scroll.contentContainer;

            var head = new VisualElement();
            head.AddToClassList("shop-gems-head");
            head.Add(Text("shop-gems-title", "shop-gems-title", Loc.T("shop.gems.title")));
            head.Add(Text("shop-gems-sub", "shop-gems-sub", Loc.T("shop.gems.sub")));
            content.Add(head);

            _gemsUnavailable = Text("shop-gems-unavailable", "shop-gems-unavailable", Loc.T("shop.gems.unavailable"));
            content.Add(_gemsUnavailable);

            _gemsPacks = new VisualElement { name = "shop-gems-packs" };
            _gemsPacks.AddToClassList("shop-gems-packs");
            content.Add(_gemsPacks);

            _gemsPayNote = new VisualElement { name = "shop-gems-paynote" };
            _gemsPayNote.AddToClassList("shop-gems-paynote");
            // Payment method names are shown as literal text, not localised.
            foreach (var method in new[] { "PromptPay", "Visa", "Mastercard" })
                _gemsPayNote.Add(Text("shop-gems-method-" + method, "shop-gems-method", method));
            _gemsPayNote.Add(Text("shop-gems-paytext", "shop-gems-paytext", Loc.T("shop.gems.payNote")));
            content.Add(_gemsPayNote);

            // Uses the summon message's USS class, so both notices share one look.
            _gemsMessage = Text("shop-gems-message", "shop-summon-message", "");
            content.Add(_gemsMessage);

            _gemsOrders = new VisualElement { name = "shop-orders" };
            content.Add(_gemsOrders);

            _gemsDebt = new VisualElement { name = "shop-gems-debt" };
            _gemsDebt.AddToClassList("shop-gems-debt");
            _gemsDebtText = Text("shop-gems-debt-text", "shop-gems-debt-text", "");
            _gemsDebt.Add(_gemsDebtText);
            // The help link in the debt box and the refunds link in the row below both raise
            // `HelpClicked`.
            _gemsDebt.Add(Link("shop-gems-debt-help", Loc.T("shop.gems.helpRefunds"), () => HelpClicked?.Invoke()));
            content.Add(_gemsDebt);

            var links = new VisualElement { name = "shop-gems-links" };
            links.AddToClassList("shop-gems-links");
            links.Add(Link("shop-gems-history", Loc.T("shop.gems.history"), () => HistoryClicked?.Invoke()));
            links.Add(Link("shop-gems-refunds", Loc.T("shop.gems.refunds"), () => HelpClicked?.Invoke()));
            // The general support link passes an empty reference, while order cards pass their own
            // Ref.
            links.Add(Link("shop-gems-support", Loc.T("shop.gems.support"), () => SupportClicked?.Invoke("")));
            content.Add(links);
        }

        /// <summary>
        /// Text-style button carrying both the generic link class and the gems link class.
        /// </summary>
        static Button Link(string name, string text, Action click)
        {
            var button = new Button(click) { name = name, text = text };
            button.enableRichText = false;
            button.AddToClassList("shop-link");
            button.AddToClassList("shop-gems-link");
            return button;
        }

        /// <summary>
        /// main picks the primary or secondary look; `OrderCard` uses it to mark which of two
        /// buttons is the suggested action.
        /// </summary>
        static Button GemsButton(string name, string text, bool main, Action click)
        {
            var button = new Button(click) { name = name, text = text };
            button.enableRichText = false;
            button.AddToClassList("shop-gems-btn");
            button.AddToClassList(main ? "shop-gems-btn-main" : "shop-gems-btn-alt");
            return button;
        }

        /// <summary>
        /// Runs only with a loaded catalog. Shows the packs or the unavailable notice, the debt box
        /// and the notice line, and rebuilds packs and orders when their signatures change.
        /// </summary>
        void BindGems(ShopFlow flow)
        {
            var shop = flow.Shop;
            var buyable = shop.CanBuyGems;
            Show(_gemsUnavailable, !buyable);
            Show(_gemsPacks, buyable);
            Show(_gemsPayNote, buyable);

            // A missing profile counts as zero debt, which hides the debt box.
            var debt = shop.Me?.DebtGems ?? 0;
            Show(_gemsDebt, debt > 0);
            _gemsDebtText.text = Loc.T("shop.gems.debt", ("n", ShopText.Gems(debt)));

            // One notice under the packs: too many pending orders wins over
            // the flow's message, and none is nothing.
            var message = flow.TooManyPending ? Loc.T("shop.order.tooMany") : flow.Message ?? "";
            _gemsMessage.text = message;
            Show(_gemsMessage, message.Length > 0);

            // Joins each pack's sku, gem count and price, then appends the currency. For example,
            // two packs give "a:100:3500|b:550:17500" followed by the currency. A change in any
            // field rebuilds the cards, and a store that cannot sell gems gives an empty
            // signature.
            var packSig = buyable
                ? string.Join("|", shop.Packs.Select(p => p.Sku + ":" + p.Gems + ":" + p.PriceSatang)) + shop.Currency
                : "";
            if (packSig != _packSig)
            {
                _packSig = packSig;
                _gemsPacks.Clear();
                if (buyable)
                {
                    // Marked before building so `ReleasePackArt` will later clear these cards and
                    // free the art they load.
                    _packArtOn = true;
                    for (var i = 0; i < shop.Packs.Count; i++)
                        _gemsPacks.Add(PackCard(i, shop.Packs[i], shop.Currency));
                }
            }
            // Busy grays the pack buttons without rebuilding the cards.
            foreach (var buy in _gemsPacks.Query<Button>(className: "shop-pack-buy").ToList())
                buy.SetEnabled(!flow.Busy);

            // Rebuilt only when an order's id, state or stopped flag changes.
            var orderSig = string.Join("|", flow.Orders.Select(o => o.OrderId + ":" + o.State + ":" + o.Stopped));
            // An unchanged order list returns here, after the pack buttons are updated, so order
            // cards keep their elements between binds.
            if (orderSig == _orderSig) return;
            // A new order lands at the top of the list; reveal it so the
            // player sees what they just created.
            var reveal = flow.Orders.Count > _gemsOrders.childCount;
            // reveal was taken from childCount before the Clear below, since counting afterwards
            // would always see zero. For example, two cards on show and three orders gives a
            // reveal.
            _orderSig = orderSig;
            _gemsOrders.Clear();
            for (var i = 0; i < flow.Orders.Count; i++)
                _gemsOrders.Add(OrderCard(i, flow.Orders[i], shop.Currency));
            // The scroll is scheduled on the scroll view 50 ms later rather than run at once after
            // the rebuild, and it targets only the first card.
            if (reveal)
                _gemsScroll.schedule.Execute(() => _gemsScroll.ScrollTo(_gemsOrders[0])).ExecuteLater(50);
        }

        /// <summary>
        /// Builds one pack card. index picks the art through `ShopArt.Pack` and names the elements,
        /// and the sku is copied to a local so the buy button reports its own pack.
        /// </summary>
        VisualElement PackCard(int index, ShopPack p, string currency)
        {
            var card = new VisualElement { name = "shop-pack-" + index };
            card.AddToClassList("shop-pack");
            var art = new VisualElement { name = "shop-pack-" + index + "-art", pickingMode = PickingMode.Ignore };
            art.AddToClassList("shop-pack-art");
            art.style.backgroundImage = new StyleBackground(ShopArt.Pack(index));
            card.Add(art);
            card.Add(Text("shop-pack-" + index + "-gems", "shop-pack-gems", ShopText.Gems(p.Gems)));
            card.Add(Text("shop-pack-" + index + "-unit", "shop-pack-unit", Loc.T("shop.gems.unit")));
            var sku = p.Sku;
            var buy = new Button(() => PackClicked?.Invoke(sku))
            { name = "shop-pack-" + index + "-buy", text = ShopText.Price(p.PriceSatang, currency) };
            buy.enableRichText = false;
            buy.AddToClassList("shop-pack-buy");
            card.Add(buy);
            return card;
        }

        /// <summary>
        /// Builds one order card: a title chosen by state, a detail line with gems, price and
        /// reference, and buttons that depend on the state.
        /// </summary>
        VisualElement OrderCard(int index, PendingOrder o, string currency)
        {
            var name = "shop-order-" + index;
            var card = new VisualElement { name = name };
            card.AddToClassList("shop-order");
            // States not listed, Open among them, fall back to the waiting title.
            var title = o.State switch
            {
                OrderState.Quarantined => Loc.T("shop.order.title.review"),
                OrderState.Expired => Loc.T("shop.order.title.expired"),
                OrderState.Refunded => Loc.T("shop.order.title.refunded"),
                OrderState.PartlyRefunded => Loc.T("shop.order.title.partlyRefunded"),
                OrderState.ChargedBack => Loc.T("shop.order.title.chargedBack"),
                OrderState.Unknown => Loc.T("shop.order.title.unknown"),
                _ => Loc.T("shop.order.title.waiting"),
            };
            card.Add(Text(name + "-title", "shop-order-title", title));
            card.Add(Text(name + "-detail", "shop-order-detail",
                Loc.T("shop.order.detail", ("gems", ShopText.Gems(o.Gems)),
                    ("price", ShopText.Price(o.PriceSatang, currency)),
                    ("ref", o.Ref))));

            var orderId = o.OrderId;
            var buttons = new VisualElement();
            buttons.AddToClassList("shop-order-buttons");
            // Open orders can be reopened or checked, Expired ones dismissed or started again, and
            // every other state only dismissed.
            switch (o.State)
            {
                case OrderState.Open:
                    // Two lines, never one sentence: the action must stay
                    // readable in the card's width at any translation.
                    card.Add(Text(name + "-line1", "shop-order-line", Loc.T("shop.order.line.opened")));
                    var line2 = Text(name + "-line2", "shop-order-line",
                        Loc.T(o.Stopped ? "shop.order.line.stopped" : "shop.order.line.waiting"));
                    line2.AddToClassList("shop-order-dim");
                    card.Add(line2);
                    card.Add(Text(name + "-note", "shop-small", Loc.T("shop.order.keepOpen")));
                    buttons.Add(GemsButton(name + "-reopen", Loc.T("shop.order.reopen"), false,
                        () => OrderReopenClicked?.Invoke(orderId)));
                    buttons.Add(GemsButton(name + "-check", Loc.T("shop.order.check"), true,
                        () => OrderCheckClicked?.Invoke(orderId)));
                    break;
                case OrderState.Expired:
                    card.Add(Text(name + "-note", "shop-small", Loc.T("shop.order.expiredNote")));
                    buttons.Add(GemsButton(name + "-dismiss", Loc.T("shop.order.dismiss"), false,
                        () => OrderDismissClicked?.Invoke(orderId)));
                    buttons.Add(GemsButton(name + "-again", Loc.T("shop.order.startAgain"), true,
                        () => OrderStartAgainClicked?.Invoke(orderId)));
                    break;
                // Quarantined orders get the review note. Every other state reaching here gets the
                // ended note, with dismiss as the main button.
                default:
                    card.Add(Text(name + "-note", "shop-small", Loc.T(
                        o.State == OrderState.Quarantined ? "shop.order.reviewNote" : "shop.order.endedNote")));
                    buttons.Add(GemsButton(name + "-dismiss", Loc.T("shop.order.dismiss"), true,
                        () => OrderDismissClicked?.Invoke(orderId)));
                    break;
            }
            card.Add(buttons);

            // Every card carries a support link that reports the order's Ref.
            var support = Link(name + "-support", Loc.T("shop.order.support"),
                () => SupportClicked?.Invoke(o.Ref));
            card.Add(support);
            return card;
        }

        /// <summary>
        /// Clears the pack cards and frees their art only if cards were built, and resets
        /// `_packSig` so the next Gems bind rebuilds them.
        /// </summary>
        void ReleasePackArt()
        {
            if (!_packArtOn) return;
            _packArtOn = false;
            _packSig = "";
            _gemsPacks.Clear();
            ShopArt.ReleasePacks();
        }
    }
}
