/*
 * Plain data holders for the shop catalogue, the wallet, gacha pulls, inventory, gem orders and
 * purchase history as the client sees them. Nothing here talks to a server or changes state on its
 * own. ShopData bundles the catalogue with the caller's wallet and offers lookups that scan its
 * lists by exact id, falling back to the raw id for display names. Money is held as whole satang
 * and draw chances as whole basis points, so the only floating-point values are the order poll
 * times.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>A gem pack sold for real money.</summary>
    public sealed class ShopPack
    {
        public string Sku = "";
        public int Gems;
        /// <summary>
        /// Price in satang, the hundredth of a baht, held as an integer; ShopText.Price turns 12345
        /// into "123.45" for display.
        /// </summary>
        public long PriceSatang;
    }

    /// <summary>A product bought with gems, such as a rename card.</summary>
    public sealed class ShopProduct
    {
        public const string RenameCardSku = "rename_card";

        public string Sku = "";
        public string Name = "";
        public int Gems;
    }

    /// <summary>One draw-chance line. <paramref name="Bp"/> is basis points (10000 = 100.00%), never a float.</summary>
    public sealed class ShopRate
    {
        public string ItemId = "";
        public string Rarity = "";
        /// <summary>
        /// An item drawn 1.5% of the time is stored as 150, which ShopText.Rate renders as "1.5%".
        /// </summary>
        public int Bp;
    }

    public sealed class ShopBanner
    {
        public string Id = "";
        public int Version;
        /// <summary>Unix milliseconds.</summary>
        public long EndsAt;
        public int CostGems;
        public bool Permanent;
        public string PityGroup = "";
        /// <summary>
        /// ShopText.Pity caps the displayed pull count at this value, so a wallet count of 95
        /// against a threshold of 90 shows 90.
        /// </summary>
        public int PityThreshold;
        public string TopRarity = "";
        public IReadOnlyList<ShopRate> Rates = Array.Empty<ShopRate>();
        /// <summary>
        /// Shard payout per duplicate, keyed by rarity and kept as a list of pairs, so
        /// ShopText.Duplicates lists them in the order held here.
        /// </summary>
        public IReadOnlyList<KeyValuePair<string, int>> ShardsPerDuplicate = Array.Empty<KeyValuePair<string, int>>();
        public string Title = "";
        public string ArtKey = "";
        public IReadOnlyList<ShopRate> RateSummary = Array.Empty<ShopRate>();
    }

    public sealed class ShopItem
    {
        public string Id = "";
        public string Name = "";
        public string Class = "";
        public string Slot = "";
        public string Rarity = "";
        public int Skin;
        public int ShardCost;
    }

    public sealed class ShopWallet
    {
        public long Gems { get; set; }

        public long Shards;

        /// <summary>Pulls since the last top-rarity result, by pity group.</summary>
        public IReadOnlyDictionary<string, int> PullsSinceTop =
            new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>Pulls remaining before the next guaranteed top-rarity result, by pity group.</summary>
        public IReadOnlyDictionary<string, int> PityLeft =
            new Dictionary<string, int>(StringComparer.Ordinal);

        public bool Blocked;
        public long DebtGems;

        /// <summary>The count for one group; 0 when the server has none.</summary>
        public int PityOf(string group)
            => PullsSinceTop.TryGetValue(group ?? "", out int count) ? count : 0;

        /// <summary>
        /// Same lookup as PityOf, but over PityLeft: a null group is looked up as the empty string,
        /// and a missing group reads as 0. The default dictionaries compare ordinally, so group
        /// names must match in case.
        /// </summary>
        public int PityLeftOf(string group)
            => PityLeft.TryGetValue(group ?? "", out int left) ? left : 0;
    }

    public sealed class ShopData
    {
        public int ShopVersion;
        public string Currency = "";
        public string PaymentsMode = "";
        public IReadOnlyList<string> Classes = Array.Empty<string>();
        public IReadOnlyList<string> Slots = Array.Empty<string>();
        public IReadOnlyList<ShopPack> Packs = Array.Empty<ShopPack>();
        public IReadOnlyList<ShopProduct> Products = Array.Empty<ShopProduct>();
        public IReadOnlyList<string> Rarities = Array.Empty<string>();
        public IReadOnlyList<ShopBanner> Banners = Array.Empty<ShopBanner>();
        public IReadOnlyList<ShopItem> Items = Array.Empty<ShopItem>();
        public ShopWallet Me { get; set; } = new ShopWallet();
        public bool BetaWipe;

        /// <summary>Sandbox collects no money.</summary>
        public bool IsSandbox => PaymentsMode == "sandbox";

        /// <summary>
        /// Finds the gem product whose sku is exactly rename_card; if several products share that
        /// sku, the first in list order wins.
        /// </summary>
        public ShopProduct RenameCard => Products.FirstOrDefault(p => p.Sku == ShopProduct.RenameCardSku);

        /// <summary>
        /// These lookups scan the lists in order with exact, case-sensitive id matches, so the
        /// first of any duplicate ids is returned and a missing id yields null.
        /// </summary>
        public ShopBanner? Banner(string id) => Banners.FirstOrDefault(b => b.Id == id);
        public ShopItem? Item(string id) => Items.FirstOrDefault(i => i.Id == id);
        /// <summary>
        /// Display fallbacks: an unknown id, or an entry whose name or title is empty, renders as
        /// the id itself, so a non-empty id never produces a blank label.
        /// </summary>
        public string ItemName(string id) => Item(id) is { Name.Length: > 0 } i ? i.Name : id;
        public string BannerName(string id) => Banner(id) is { Title.Length: > 0 } b ? b.Title : id;

        /// <summary>Purchasing needs a server that prices packs (sandbox or live) and at least one pack.</summary>
        public bool CanBuyGems => (PaymentsMode == "sandbox" || PaymentsMode == "live") && Packs.Count > 0;
    }

    /// <summary>One resolved draw. <paramref name="Duplicate"/> and <paramref name="Shards"/> come from the server.</summary>
    public sealed class DrawView
    {
        public int N;
        public string ItemId = "";
        public string Rarity = "";
        public bool Duplicate;
        public int Shards;
        public bool Pity;
    }

    public sealed class PullView
    {
        public string PullId = "";
        public string BannerId = "";
        public int BannerVersion;
        public IReadOnlyList<DrawView> Draws = Array.Empty<DrawView>();
        public int Count;
        public int Cost;
    }

    public sealed class OwnedItem
    {
        public string Id = "";
        public string Rarity = "";
        public string Name = "";
        public string Class = "";
        public string Slot = "";
        public int Skin;
    }

    public sealed class InventoryData
    {
        public IReadOnlyList<OwnedItem> Items = Array.Empty<OwnedItem>();
        public IReadOnlyList<string> Equipped = Array.Empty<string>();
        public int MaxEquipped = 10;
        public long Shards;
        public long RenameCards;

        /// <summary>
        /// Both ownership and equip checks are linear scans with exact, case-sensitive id
        /// comparison, unlike EquippedIn, which compares class and slot without regard to case.
        /// </summary>
        public bool Owns(string id) => Items.Any(i => i.Id == id);
        public bool IsEquipped(string id) => Equipped.Contains(id);

        /// <summary>The item id occupying <paramref name="cls"/>/<paramref name="slot"/>, or "" when free.</summary>
        public string EquippedIn(string cls, string slot)
            => Equipped.FirstOrDefault(id => Items.FirstOrDefault(i => i.Id == id) is { } item
                && string.Equals(item.Class, cls, StringComparison.OrdinalIgnoreCase)
                && string.Equals(item.Slot, slot, StringComparison.OrdinalIgnoreCase));
    }

    public sealed class OrderStatusView
    {
        public string OrderId = "";
        public string Ref = "";
        public string Sku = "";
        public int Gems;
        public long PriceSatang;
        public string Currency = "";
        public string Environment = "";
        public string Status = "";
        public string Refund = "";
        /// <summary>
        /// Wallet snapshot attached to an order status; it is nullable, so readers must handle a
        /// status that carries none.
        /// </summary>
        public ShopWallet? Me;
        public string CreatedAt = "";
        public string ExpiresAt = "";
    }

    /// <summary>A gem order awaiting payment, with its checkout link and poll schedule.</summary>
    public sealed class PendingOrder
    {
        public string OrderId = "";
        public string Ref = "";
        public string CheckoutUrl = "";
        public string Sku = "";
        public int Gems;
        public long PriceSatang;
        public OrderState State;
        public double PollUntil;
        public double NextPoll;
        public bool Stopped;
        /// <summary>
        /// Polling stops as soon as the order leaves the Open state or Stopped is set, whatever
        /// PollUntil and NextPoll still hold.
        /// </summary>
        public bool Polling => State == OrderState.Open && !Stopped;
    }

    /// <summary>One line of purchase history. Only the fields the entry's <see cref="Kind"/> defines are populated.</summary>
    public sealed class HistoryEntry
    {
        public string Kind = "";
        public string At = "";
        public string Ref = "";
        public string Id = "";
        public string Sku = "";
        public int Gems;
        public long PriceSatang;
        public string Currency = "";
        public string Environment = "";
        public string Status = "";
        public string Refund = "";
        public string BannerId = "";
        public int BannerVersion;
        public int Count;
        public int Cost;
        public string ItemId = "";
        public IReadOnlyList<DrawView> Results = Array.Empty<DrawView>();
    }

    public sealed class HistoryPage
    {
        public IReadOnlyList<HistoryEntry> Entries = Array.Empty<HistoryEntry>();
        public string Next = "";
    }
}
