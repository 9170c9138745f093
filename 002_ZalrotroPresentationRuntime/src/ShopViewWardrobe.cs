/*
 * Builds and binds the Wardrobe tab: a row of class buttons, a preview portrait with caption, and
 * one heading and tile grid per slot for the chosen class, plus a status row with a retry button.
 * `BindWardrobe` picks the class to show and updates the caption, portrait and status on every
 * bind. It rebuilds the class buttons and tile grids only when a signature of class, availability,
 * shards and tile states changes. Tile clicks report class, slot and item id, class clicks report
 * the class id, and `WardrobeClass` holds the class to show on the next bind.
 */
using System;
using System.Linq;
using Zalrotro.Server.Net.Protocol;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    // Wardrobe: a class picker, a per-class preview, and one tile grid per
    // slot.
    public sealed partial class ShopView
    {
        VisualElement _wPanel, _wClasses, _wContent, _wPreviewArt, _wRows;
        Label _wCaption, _wStatus;

        public event Action<string> WardrobeClassClicked;
        public event Action<string, string, string> WardrobeTileClicked;
        public event Action WardrobeRetryClicked;

        // One status line for the whole panel: a pending exchange, a failed
        // save, or the debt block. Busy is re-read on every bind.
        public bool WardrobeSaveFailed { get; set; }
        public bool WardrobeRetryable { get; set; }
        public Button WardrobeRetryButton { get; private set; }

        void BuildWardrobe(VisualElement body)
        {
            body.AddToClassList("shop-wardrobe");
            var panel = new VisualElement { name = "shop-wardrobe-panel" };
            panel.AddToClassList("shop-wardrobe-panel");
            body.Add(panel);
            _wPanel = panel;
            _wClasses = new VisualElement { name = "shop-wardrobe-classes" };
            _wClasses.AddToClassList("shop-wardrobe-classes");
            panel.Add(_wClasses);
            _wContent = new VisualElement { name = "shop-wardrobe-content" };
            _wContent.AddToClassList("shop-wardrobe-content");
            panel.Add(_wContent);

            var preview = new VisualElement { name = "shop-wardrobe-preview" };
            preview.AddToClassList("shop-wardrobe-preview");
            _wPreviewArt = new VisualElement { name = "shop-wardrobe-art", pickingMode = PickingMode.Ignore };
            _wPreviewArt.AddToClassList("shop-wardrobe-art");
            preview.Add(_wPreviewArt);
            _wCaption = Text("shop-wardrobe-caption", "shop-wardrobe-caption", "");
            preview.Add(_wCaption);
            _wContent.Add(preview);

            var right = new VisualElement();
            right.AddToClassList("shop-wardrobe-right");
            _wRows = new VisualElement { name = "shop-wardrobe-rows" };
            right.Add(_wRows);
            var statusRow = new VisualElement { name = "shop-wardrobe-statusrow" };
            statusRow.AddToClassList("shop-wardrobe-statusrow");
            _wStatus = Text("shop-wardrobe-status", "shop-wardrobe-status", "");
            statusRow.Add(_wStatus);
            WardrobeRetryButton = new Button(() => WardrobeRetryClicked?.Invoke())
            { name = "shop-wardrobe-retry", text = Loc.T("shop.wardrobe.retry") };
            WardrobeRetryButton.enableRichText = false;
            WardrobeRetryButton.AddToClassList("shop-btn");
            WardrobeRetryButton.AddToClassList("shop-wardrobe-retry");
            statusRow.Add(WardrobeRetryButton);
            right.Add(statusRow);
            right.Add(Text("shop-wardrobe-footer", "shop-wardrobe-footer", Loc.T("shop.wardrobe.footer")));
            _wContent.Add(right);
        }

        /// <summary>
        /// Needs a loaded inventory, otherwise the whole panel hides; an empty class list leaves
        /// the panel's content as it was.
        /// </summary>
        void BindWardrobe(ShopFlow flow)
        {
            var shop = flow.Shop;
            var inv = flow.Inventory;
            Show(_wPanel, inv != null);
            if (inv == null) return;
            var classes = ShopWardrobe.Classes(shop);
            if (classes.Count == 0) return;
            // A stored class missing from the list, including the initial empty string, falls back
            // to the first class.
            var cls = classes.Contains(WardrobeClass) ? WardrobeClass : classes[0];
            // Tiles can be bought only with no debt block, nothing in flight and no exchange
            // awaiting retry.
            var open = !flow.Blocked && !flow.Busy && flow.PendingExchange == null;
            var slots = ShopWardrobe.Slots(shop)
                .Select(s => (slot: s, tiles: ShopWardrobe.Tiles(shop, inv, cls, s))).ToList();
            // Signature of everything the class buttons and grids show, so unchanged data skips
            // the rebuild below.
            var sig = cls + "|" + open + "|" + inv.Shards + "|" + string.Join(";", classes) + "|"
                + string.Join(";", slots.SelectMany(t => t.tiles.Select(x => t.slot + x.ItemId + x.State)));

            _wCaption.text = ShopWardrobe.PreviewLine(shop, inv.Equipped, cls);
            ClassPortraits.Apply(_wPreviewArt, cls, CharacterSex.Male);
            // Status priority is a pending exchange, then a failed save (the flow's message if
            // any, else a generic line), then the debt block.
            var status = flow.PendingExchange != null ? Loc.T("shop.wardrobe.exchangePending")
                : WardrobeSaveFailed ? (!string.IsNullOrEmpty(flow.Message) ? flow.Message : Loc.T("shop.wardrobe.saveFailed"))
                : flow.Blocked ? Loc.T("shop.blocked.debt", ("gems", shop.Me.DebtGems))
                : "";
            _wStatus.text = status;
            // Hides the whole status row, retry button included, when there is no status.
            Show(_wStatus.parent, status.Length > 0);
            // Retry is offered for a pending exchange, or for a failed save marked retryable; &&
            // binds tighter than ||.
            Show(WardrobeRetryButton, flow.PendingExchange != null || WardrobeSaveFailed && WardrobeRetryable);
            WardrobeRetryButton.SetEnabled(!flow.Busy);

            if (sig == _wSig) return;
            _wSig = sig;
            _wClasses.Clear();
            foreach (var c in classes)
            {
                var id = c;
                var button = new Button(() => WardrobeClassClicked?.Invoke(id)) { name = "shop-wardrobe-class-" + c };
                button.enableRichText = false;
                button.AddToClassList("shop-wardrobe-class");
                button.EnableInClassList("shop-wardrobe-class-on", c == cls);
                var face = new VisualElement { pickingMode = PickingMode.Ignore };
                face.AddToClassList("shop-wardrobe-class-face");
                ClassPortraits.Apply(face, c, CharacterSex.Male);
                button.Add(face);
                button.Add(Text("shop-wardrobe-class-name-" + c, "shop-wardrobe-class-name", ShopText.ClassName(c)));
                _wClasses.Add(button);
            }

            _wRows.Clear();
            foreach (var (slot, tiles) in slots)
            {
                var head = new VisualElement();
                head.AddToClassList("shop-wardrobe-sechead");
                head.Add(Text("shop-wardrobe-sec-" + slot, "shop-wardrobe-sec",
                    Loc.Contains("shop.slot." + slot) ? Loc.TDyn("shop.slot." + slot) : slot));
                if (slot == "body")
                    head.Add(Text("shop-wardrobe-sec-hint", "shop-wardrobe-sec-hint", Loc.T("shop.wardrobe.bodyHint")));
                _wRows.Add(head);
                var grid = new VisualElement { name = "shop-wardrobe-grid-" + slot };
                grid.AddToClassList("shop-wardrobe-grid");
                foreach (var tile in tiles)
                    grid.Add(Tile(cls, slot, tile, open && inv.Shards >= tile.ShardCost));
                _wRows.Add(grid);
            }
        }

        /// <summary>
        /// Builds one tile button that reports class, slot and item id; an empty item id is named
        /// default in the element name.
        /// </summary>
        VisualElement Tile(string cls, string slot, WardrobeTile t, bool gettable)
        {
            var id = t.ItemId;
            var tile = new Button(() => WardrobeTileClicked?.Invoke(cls, slot, id))
            { name = "shop-wardrobe-tile-" + slot + "-" + (id.Length == 0 ? "default" : id) };
            tile.enableRichText = false;
            tile.AddToClassList("shop-wardrobe-tile");
            var locked = t.State == WardrobeTileState.GetShards || t.State == WardrobeTileState.FromSummon;
            tile.EnableInClassList("shop-wardrobe-tile-on", t.State == WardrobeTileState.Equipped);
            tile.EnableInClassList("shop-wardrobe-tile-locked", locked);
            var swatch = new VisualElement { pickingMode = PickingMode.Ignore };
            swatch.AddToClassList("shop-wardrobe-swatch");
            // Default tiles get the default swatch, locked tiles the locked one, and the rest
            // their rarity's class.
            swatch.AddToClassList(t.IsDefault ? "shop-wardrobe-swatch-default"
                : locked ? "shop-wardrobe-swatch-locked" : ShopRarity.StyleClass(t.Rarity));
            tile.Add(swatch);
            tile.Add(Text("shop-wardrobe-tile-name", "shop-wardrobe-tile-name", t.Name));
            var rarity = Text("shop-wardrobe-tile-rarity", "shop-wardrobe-tile-rarity",
                t.IsDefault ? "" : ShopRarity.Label(t.Rarity));
            if (!t.IsDefault) rarity.style.color = ShopRarity.TextColour(t.Rarity);
            tile.Add(rarity);
            tile.Add(Text("shop-wardrobe-tile-state", "shop-wardrobe-tile-state", ShopWardrobe.StateText(t)));
            // Summon-only tiles are always disabled and shard-priced ones are enabled only when
            // gettable; every other state stays clickable.
            tile.SetEnabled(t.State != WardrobeTileState.FromSummon
                && (t.State != WardrobeTileState.GetShards || gettable));
            return tile;
        }
    }
}
