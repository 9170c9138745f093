using System.Collections.Generic;
using System.Linq;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// One tile of the wardrobe slot grid. A row is EITHER the default toggle OR one
    /// item (<see cref="ItemId"/> empty marks the toggle).
    /// </summary>
    public sealed class WardrobeTile
    {
        public WardrobeTileState State;
        public int ShardCost;

        /// <summary>
        /// An item with an empty id would read as the default toggle, so item ids are expected to
        /// be non-empty.
        /// </summary>
        public bool IsDefault => ItemId.Length == 0;
        public string ItemId = "";
        public string Name = "";
        public string Rarity = "";
    }

    /// <summary>
    /// Pure helpers driving the wardrobe page (Module Equip modal). The decisions live
    /// here, so they are unit-testable without UI Toolkit - the UI merely renders these results.
    /// </summary>
    public static class ShopWardrobe
    {
        /// <summary>
        /// Classes to show in the selector: the shop's declared list, else every distinct
        /// non-empty class on the items.
        /// </summary>
        public static IReadOnlyList<string> Classes(ShopData shop)
        {
            if (shop.Classes.Count > 0)
            {
                return shop.Classes;
            }
            // Class names keep their original casing here, and Distinct is case-sensitive, so
            // "Mage" and "mage" would both appear even though Tiles matches classes ignoring case.
            return shop.Items.Select(i => i.Class).Where(c => c.Length > 0).Distinct().ToList();
        }

        /// <summary>
        /// Slots to show in the selector: the shop's declared list, else body + weapon
        /// so the page never dead-ends with no tabs.
        /// </summary>
        public static IReadOnlyList<string> Slots(ShopData shop)
        {
            return shop.Slots.Count > 0 ? shop.Slots : new[] { "body", "weapon" };
        }

        /// <summary>The default (empty-id) tile's caption.</summary>
        public static string DefaultName => Loc.T("shop.wardrobe.default");

        /// <summary>
        /// The slot grid row for (class, slot): entry 0 is the always-first default
        /// toggle, then every item of that class+slot in shop-file order.
        /// </summary>
        public static List<WardrobeTile> Tiles(ShopData shop, InventoryData inv, string cls, string slot)
        {
            // A null result means nothing is equipped in this slot, which marks the default toggle
            // as Equipped.
            string equipped = inv.EquippedIn(cls, slot);
            var tiles = new List<WardrobeTile>
            {
                new WardrobeTile
                {
                    Name = DefaultName, Rarity = "",
                    State = equipped == null ? WardrobeTileState.Equipped : WardrobeTileState.Owned,
                },
            };
            // The class match ignores case but the slot match is exact, so a slot spelled "Body"
            // never shows under the "body" tab.
            foreach (var item in shop.Items.Where(i => string.Equals(i.Class, cls, System.StringComparison.OrdinalIgnoreCase) && i.Slot == slot))
            {
                bool owned = inv.Owns(item.Id);
                tiles.Add(new WardrobeTile
                {
                    ItemId = item.Id,
                    Name = item.Name.Length > 0 ? item.Name : item.Id,
                    Rarity = item.Rarity,
                    ShardCost = item.ShardCost,
                    State = !owned ? (item.ShardCost > 0 ? WardrobeTileState.GetShards : WardrobeTileState.FromSummon)
                          : item.Id == equipped ? WardrobeTileState.Equipped
                          : WardrobeTileState.Owned,
                });
            }
            return tiles;
        }

        /// <summary>The secondary state line for a tile (the rarity is the caption's colour).</summary>
        public static string StateText(WardrobeTile t)
        {
            switch (t.State)
            {
                case WardrobeTileState.Equipped: return Loc.T("shop.wardrobe.equipped");
                case WardrobeTileState.Owned: return Loc.T("shop.wardrobe.owned");
                case WardrobeTileState.GetShards: return Loc.T("shop.wardrobe.notOwnedGet", ("cost", t.ShardCost));
                // Summon and any state added later without its own case fall through to the summon
                // wording.
                default: return Loc.T("shop.wardrobe.notOwnedSummon");
            }
        }

        /// <summary>The caption of the item with the given id within (class, slot), else the default caption.</summary>
        public static string NameIn(ShopData shop, IEnumerable<string> ids, string cls, string slot)
        {
            // The first id in the list that matches this class and slot wins, so later matches in
            // the same slot are ignored.
            foreach (string id in ids)
            {
                var item = shop.Item(id);
                if (item != null && string.Equals(item.Class, cls, System.StringComparison.OrdinalIgnoreCase) && item.Slot == slot)
                {
                    return item.Name.Length > 0 ? item.Name : item.Id;
                }
            }
            return DefaultName;
        }

        /// <summary>The preview readout for a connected loadout under a class.</summary>
        public static string PreviewLine(ShopData shop, IEnumerable<string> ids, string cls)
        {
            // The ids are materialised once because NameIn walks them twice, and a lazy sequence
            // would be enumerated again each time.
            var list = ids.ToList();
            return Loc.T("shop.wardrobe.preview",
                ("class", ShopText.ClassName(cls)),
                ("body", NameIn(shop, list, cls, "body")),
                ("weapon", NameIn(shop, list, cls, "weapon")));
        }

        /// <summary>
        /// The room-management row's wording and whether it reads as UNSAVED (the connected
        /// gear differs from the saved loadout). Null when there is no shop or no player class.
        /// </summary>
        public static string RoomRow(
            ShopData shop, IReadOnlyList<string> connected, IReadOnlyList<string> saved,
            string cls, out bool savedDiffers)
        {
            savedDiffers = false;
            if (shop == null || string.IsNullOrEmpty(cls))
            {
                return null;
            }
            // The comparison ignores order and duplicates, so ["a","b"] and ["b","a","a"] count as
            // equal. A null saved loadout never reads as unsaved. A null connected list would
            // throw here.
            savedDiffers = saved != null && !new HashSet<string>(saved).SetEquals(connected);
            return Loc.T("shop.room.loadout",
                ("body", NameIn(shop, connected, cls, "body")),
                ("weapon", NameIn(shop, connected, cls, "weapon")));
        }
    }
}
