/*
 * Builds the whole shop screen once and then repaints it from a `ShopFlow` on every `Bind` call.
 * The screen has a header with wallet chips, a tab rail, and a body holding the loading, failure
 * and inventory-failure notices, one body per tab, and the overlay sheets. `Bind` sets the wallet
 * text and tab visibility, then hands off to the binder for the selected tab. Each tab binder
 * lives in another part of this partial class and keeps its own signature strings so unchanged
 * lists are not rebuilt. Buttons only raise events. `Open` and `Hide` toggle the root's display,
 * and `Hide` also closes the overlays and frees gem-pack art.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    // Renders the Shop from one `ShopFlow`.
    public sealed partial class ShopView
    {
        /// <summary>
        /// Used both as the root element's name and as its USS class.
        /// </summary>
        public const string RootName = "shop-screen";

        public VisualElement Root { get; }
        public Button BackButton { get; }
        public Button RetryButton { get; }
        public Button InventoryRetryButton { get; }
        public Button PlusButton { get; }
        public Label BetaRibbon { get; }
        public Label GemsLabel { get; }
        public Label ShardsLabel { get; }
        public Label LoadingLabel { get; }
        public Label FailedMessage { get; }
        public Label InventoryFailedLabel { get; }
        /// <summary>
        /// True while the root's display is anything other than None; `Open` sets Flex and `Hide`
        /// sets None.
        /// </summary>
        public bool Shown => Root.style.display != DisplayStyle.None;

        public event Action BackClicked;
        public event Action RetryClicked;
        public event Action<ShopEntry> TabClicked;

        /// <summary>
        /// The order here fixes the rail's button order and the index each tab uses in
        /// `_tabButtons` and `_tabBodies`; `TabBody` looks tabs up by their position in this array.
        /// </summary>
        public static readonly ShopEntry[] Tabs = {
            ShopEntry.Summon, ShopEntry.Gems, ShopEntry.Wardrobe, ShopEntry.Items,
        };

        private readonly VisualElement _failedCard;
        private readonly VisualElement _inventoryFailed;

        /// <summary>
        /// Signature of the pack list last drawn by `BindGems`. An empty string means no cards are
        /// built, and `ReleasePackArt` resets it so the next bind of the Gems tab rebuilds the
        /// cards.
        /// </summary>
        private string _packSig = "";
        /// <summary>
        /// Signature of the order list last drawn; each `BindGems` compares a fresh one against it
        /// to skip rebuilding unchanged order cards.
        /// </summary>
        private string _orderSig = "";

        // A purchase's message lives here so the anchor survives rebuilds.
        public string ItemsMessage { get; set; } = "";
        /// <summary>
        /// Signatures for the history rows and the pending-retry rows of the Items tab; each set is
        /// rebuilt only when its signature differs.
        /// </summary>
        private string _iRowsSig = "";
        private string _iPendingSig = "";

        // The rate chips are four persistent slots; `BindSummon` fills them.
        private readonly VisualElement[] _rateChips = new VisualElement[4];
        private readonly Label[] _rateName = new Label[4];
        private readonly Label[] _rateValue = new Label[4];

        // The class on show survives a rebuild.
        public string WardrobeClass { get; set; } = "";
        /// <summary>
        /// Wardrobe signature covering the shown class, open state, shards, class list and every
        /// tile's state; see `BindWardrobe`.
        /// </summary>
        string _wSig = "";

        public ShopConfirmSheet Confirm { get; } = new ShopConfirmSheet();
        public ShopToast Toast { get; } = new ShopToast();
        public ShopResultReveal Result { get; } = new ShopResultReveal();
        /// <summary>
        /// Parallel to `Tabs`: entry i of each array belongs to `Tabs[i]`.
        /// </summary>
        private readonly Button[] _tabButtons = new Button[Tabs.Length];
        private readonly VisualElement[] _tabBodies = new VisualElement[Tabs.Length];

        public ShopView()
        {
            // `PickingMode.Position` makes the root itself a pointer target over its empty areas.
            Root = new VisualElement { name = RootName, pickingMode = PickingMode.Position };
            // The screen itself never takes focus.
            Root.focusable = false;
            Root.AddToClassList(RootName);
            ShopArt.ApplyTheme(Root);
            // Starts hidden; `Open` is what shows it.
            Root.style.display = DisplayStyle.None;

            var header = new VisualElement { name = "shop-header" };
            header.AddToClassList("shop-header");
            // Buttons only raise events; whoever subscribes decides what back, retry and tab
            // clicks do.
            BackButton = new Button(() => BackClicked?.Invoke())
            { name = "shop-back", text = Loc.T("shop.back") };
            BackButton.enableRichText = false;
            BackButton.AddToClassList("shop-back");
            header.Add(BackButton);
            header.Add(Text("shop-title", "shop-title", Loc.T("shop.title")));
            // A non-interactive pill, shown only while the catalog announces
            // a beta wipe.
            BetaRibbon = Text("shop-beta-ribbon", "shop-beta-ribbon", Loc.T("shop.beta.ribbon"));
            header.Add(BetaRibbon);
            // Absorbs leftover space so the wallet chips sit after it, at the far end of the
            // header.
            var spacer = new VisualElement { pickingMode = PickingMode.Ignore };
            spacer.style.flexGrow = 1;
            header.Add(spacer);

            var gemsChip = new VisualElement { name = "shop-wallet-gems-chip" };
            gemsChip.AddToClassList("shop-chip");
            var gem = new VisualElement { pickingMode = PickingMode.Ignore };
            gem.AddToClassList("shop-chip-icon");
            gem.style.backgroundImage = new StyleBackground(ShopArt.Icon);
            gemsChip.Add(gem);
            // Wallet labels read "-" until `Bind` sees a loaded profile.
            GemsLabel = Text("shop-wallet-gems", "shop-chip-gems", "-");
            gemsChip.Add(GemsLabel);
            // The plus on the gem chip raises `TabClicked` for the Gems tab, the same event the
            // rail buttons use.
            PlusButton = new Button(() => TabClicked?.Invoke(ShopEntry.Gems))
            { name = "shop-wallet-plus", text = "+" };
            PlusButton.enableRichText = false;
            PlusButton.tooltip = Loc.T("shop.bar.getGems");
            PlusButton.AddToClassList("shop-chip-plus");
            gemsChip.Add(PlusButton);
            header.Add(gemsChip);

            var shardsChip = new VisualElement { name = "shop-wallet-shards-chip" };
            shardsChip.AddToClassList("shop-shard-chip");
            ShardsLabel = Text("shop-wallet-shards", "shop-shard-label", "-");
            shardsChip.Add(ShardsLabel);
            header.Add(shardsChip);
            Root.Add(header);

            var main = new VisualElement { name = "shop-main" };
            main.AddToClassList("shop-main");

            var rail = new VisualElement { name = "shop-rail" };
            rail.AddToClassList("shop-rail");
            for (var i = 0; i < Tabs.Length; i++)
            {
                // Declared inside the loop body, so each button's lambda captures its own tab.
                var tab = Tabs[i];
                _tabButtons[i] = new Button(() => TabClicked?.Invoke(tab))
                { name = "shop-tab-" + tab.ToString().ToLowerInvariant(), text = TabText(tab) };
                _tabButtons[i].enableRichText = false;
                _tabButtons[i].AddToClassList("shop-tab");
                rail.Add(_tabButtons[i]);
            }
            main.Add(rail);

            var body = new VisualElement { name = "shop-body" };
            body.AddToClassList("shop-body");
            LoadingLabel = Text("shop-loading", "shop-loading", Loc.T("shop.loading"));
            body.Add(LoadingLabel);

            _failedCard = new VisualElement { name = "shop-failed" };
            _failedCard.AddToClassList("shop-failed");
            _failedCard.Add(Text("shop-failed-title", "shop-failed-title", Loc.T("shop.failed.title")));
            FailedMessage = Text("shop-failed-message", "shop-failed-message", "");
            _failedCard.Add(FailedMessage);
            // Both retry buttons, this one and the inventory one, raise the same `RetryClicked`
            // event.
            RetryButton = new Button(() => RetryClicked?.Invoke())
            { name = "shop-retry", text = Loc.T("shop.retryLoad") };
            RetryButton.enableRichText = false;
            RetryButton.AddToClassList("shop-btn");
            _failedCard.Add(RetryButton);
            body.Add(_failedCard);

            _inventoryFailed = new VisualElement { name = "shop-inventory-failed" };
            _inventoryFailed.AddToClassList("shop-inventory-failed");
            InventoryFailedLabel = Text("shop-inventory-failed-text", "shop-inventory-failed-text",
                Loc.T("shop.inventory.failed"));
            _inventoryFailed.Add(InventoryFailedLabel);
            InventoryRetryButton = new Button(() => RetryClicked?.Invoke())
            { name = "shop-inventory-retry", text = Loc.T("shop.retryLoad") };
            InventoryRetryButton.enableRichText = false;
            InventoryRetryButton.AddToClassList("shop-btn");
            _inventoryFailed.Add(InventoryRetryButton);
            body.Add(_inventoryFailed);

            for (var i = 0; i < Tabs.Length; i++)
            {
                _tabBodies[i] = new VisualElement { name = "shop-tabbody-" + Tabs[i].ToString().ToLowerInvariant() };
                _tabBodies[i].AddToClassList("shop-tabbody");
                body.Add(_tabBodies[i]);
            }
            main.Add(body);
            Root.Add(main);

            // Each Build call fills its tab body and must run after `_tabBodies` is populated,
            // because `TabBody` reads from it.
            BuildSummon(TabBody(ShopEntry.Summon));
            BuildGems(TabBody(ShopEntry.Gems));
            BuildWardrobe(TabBody(ShopEntry.Wardrobe));
            BuildItems(TabBody(ShopEntry.Items));

            // Confirmations and reveals sit last in document order, above
            // everything the shell owns.
            Root.Add(Result.Root);
            Root.Add(Confirm.Root);
            // Toast is added after the confirm sheet, so it draws over an open confirmation.
            Root.Add(Toast.Root);
        }

        /// <summary>
        /// Finds a tab body by the tab's position in `Tabs`; a value absent from `Tabs` gives index
        /// -1 and the array access throws.
        /// </summary>
        public VisualElement TabBody(ShopEntry tab) => _tabBodies[Array.IndexOf(Tabs, tab)];
        public bool TabBodyShown(ShopEntry tab) => TabBody(tab).style.display != DisplayStyle.None;

        /// <summary>
        /// Repaints the shared chrome from the flow and the chosen tab, then binds only that tab's
        /// content. A null `flow.Shop` means no catalog has loaded.
        /// </summary>
        public void Bind(ShopFlow flow, ShopEntry tab)
        {
            var shop = flow.Shop;
            BetaRibbon.style.display = shop != null && shop.BetaWipe
                ? DisplayStyle.Flex : DisplayStyle.None;
            // N0 with the invariant culture groups thousands with commas and drops decimals, e.g.
            // 12345 becomes 12,345.
            GemsLabel.text = shop?.Me == null ? "-" : shop.Me.Gems.ToString("N0", CultureInfo.InvariantCulture);
            ShardsLabel.text = shop?.Me == null ? "-"
                : Loc.T("shop.wallet.shards", ("shards", shop.Me.Shards.ToString("N0", CultureInfo.InvariantCulture)));

            for (var i = 0; i < Tabs.Length; i++)
            {
                _tabButtons[i].EnableInClassList("shop-tab-on", Tabs[i] == tab);
                // While the catalog is missing, every tab body is hidden and only the loading or
                // failure notice remains.
                _tabBodies[i].style.display = shop != null && Tabs[i] == tab
                    ? DisplayStyle.Flex : DisplayStyle.None;
            }

            // Failure shows only once loading has stopped and no catalog exists. Otherwise the
            // loading label stays up, including while a reload after a failure is running.
            var failed = shop == null && !flow.Loading && flow.LoadFailed;
            Show(LoadingLabel, shop == null && !failed);
            Show(_failedCard, failed);
            FailedMessage.text = flow.Message ?? "";
            // Inventory failure gets its own notice only once a catalog is loaded and no load is
            // in progress.
            Show(_inventoryFailed, shop != null && !flow.Loading && flow.InventoryFailed);

            if (shop != null && tab == ShopEntry.Summon) BindSummon(flow);
            if (shop != null && tab == ShopEntry.Wardrobe) BindWardrobe(flow);
            if (shop != null && tab == ShopEntry.Items) BindItems(flow);
            // The else pairs with this last if only. Any bind that does not show a loaded Gems tab
            // therefore frees the pack art, including binds for the other three tabs.
            if (shop != null && tab == ShopEntry.Gems) BindGems(flow);
            else ReleasePackArt();
        }

        /// <summary>
        /// `BringToFront` moves the root to the end of its parent's children so it draws above its
        /// siblings.
        /// </summary>
        public void Open()
        {
            Root.style.display = DisplayStyle.Flex;
            Root.BringToFront();
        }

        /// <summary>
        /// Closes the overlays first so reopening the screen does not show a leftover sheet, toast
        /// or reveal.
        /// </summary>
        public void Hide()
        {
            Confirm.Hide();
            Toast.Hide();
            Result.Hide();
            ReleasePackArt();
            Root.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Any value other than Summon, Gems or Wardrobe falls back to the Items title.
        /// </summary>
        public static string TabText(ShopEntry tab)
            => tab switch
            {
                ShopEntry.Summon => Loc.T("shop.tab.summon"),
                ShopEntry.Gems => Loc.T("shop.tab.gems"),
                ShopEntry.Wardrobe => Loc.T("shop.tab.wardrobe"),
                _ => Loc.T("shop.tab.items"),
            };

        static void Show(VisualElement e, bool on) => e.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;

        /// <summary>
        /// Labels built here never take clicks and show markup as plain text; name is the element
        /// name and cls is its one USS class.
        /// </summary>
        static Label Text(string name, string cls, string text = "")
        {
            var label = new Label(text) { name = name };
            label.enableRichText = false;
            label.pickingMode = PickingMode.Ignore;
            label.AddToClassList(cls);
            return label;
        }
    }
}
