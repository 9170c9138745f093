/*
 * Builds shop labels by filling locale catalogue templates with values from the server data,
 * formatting numbers with the invariant culture so digits and separators do not shift with the
 * machine locale. Id-to-label helpers build a key such as item.<id>, and Known returns the
 * translation or the raw value when the key is absent. Percentages and prices come from integer
 * division on basis points and satang, so nothing is rounded. Failure maps shop-specific account
 * failures to shop.error keys and hands every other value to AccountMessages.
 */
using System.Globalization;
using System.Linq;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Display labels for server ids. Every string the shop speaks is in the locale catalogue;
    /// this is only the join between a profile field and the catalogue key built from it. An id
    /// with no translation renders the id itself — it never fails and never invents English.
    /// </summary>
    public static class ShopText
    {
        /// <summary>
        /// Item and Rarity look up item.&lt;id&gt; and rarity.&lt;rarity&gt;; an id with no
        /// catalogue entry is shown unchanged.
        /// </summary>
        public static string Item(string id) => Known("item." + id, id);
        public static string Rarity(string rarity) => Known("rarity." + rarity, rarity);

        /// <summary>Basis points with two fixed decimals.</summary>
        public static string Rate2(int bp)
            => (bp / 100).ToString(CultureInfo.InvariantCulture) + "."
                + (bp % 100).ToString("D2", CultureInfo.InvariantCulture) + "%";

        /// <summary>
        /// Uses the invariant thousands separator, so 12345 becomes "12,345".
        /// </summary>
        public static string Gems(long n) => n.ToString("N0", CultureInfo.InvariantCulture);

        /// <summary>
        /// Only the key is capitalized: "warrior" looks up class.Warrior, yet an untranslated class
        /// still shows as "warrior". An empty class looks up just "class.".
        /// </summary>
        public static string ClassName(string cls) => Known("class." + Capitalize(cls), cls);

        /// <summary>
        /// The slot label comes from shop.slot.&lt;slot&gt;, with the raw slot as fallback, and
        /// both parts fill the shop.classSlot template.
        /// </summary>
        public static string ClassSlot(string cls, string slot)
            => Loc.T("shop.classSlot", ("class", ClassName(cls)), ("slot", Known("shop.slot." + slot, slot)));

        /// <summary>
        /// Unlike Rate2, this drops trailing zeros: 1200 gives "12%", 1250 gives "12.5%", 125 gives
        /// "1.25%" and 10000 gives "100%".
        /// </summary>
        public static string Rate(int bp)
        {
            int whole = bp / 100;
            int frac = bp % 100;
            if (frac == 0)
                return whole.ToString(CultureInfo.InvariantCulture) + "%";
            return whole.ToString(CultureInfo.InvariantCulture) + (frac % 10 == 0
                ? "." + (frac / 10).ToString(CultureInfo.InvariantCulture)
                : "." + frac.ToString("D2", CultureInfo.InvariantCulture)) + "%";
        }

        /// <summary>
        /// Splits satang into whole baht with thousands separators and a two-digit remainder shown
        /// only when non-zero: 123456 gives "1,234.56" and 100000 gives "1,000".
        /// </summary>
        public static string Price(long satang, string currency)
        {
            string baht = (satang / 100).ToString("N0", CultureInfo.InvariantCulture);
            long fraction = satang % 100;
            if (fraction != 0)
                baht += "." + fraction.ToString("D2", CultureInfo.InvariantCulture);
            // THB gets a leading baht sign; any other code is appended after a space, so 500
            // satang in USD reads "5 USD".
            return currency == "THB" ? "฿" + baht : baht + " " + currency;
        }

        /// <summary>The buy label for a pack: its gems and its price.</summary>
        public static string PackLine(ShopPack p, string currency)
            => Loc.T("shop.pack.buy", ("gems", p.Gems), ("price", Price(p.PriceSatang, currency)));

        public static string RenameCards(long n) => Loc.T("shop.rename.cards", ("count", n));
        public static string BuyRenameCard(ShopProduct p) => Loc.T("shop.rename.buy", ("gems", p.Gems));

        public static string Wallet(ShopWallet w)
            => Loc.T("shop.wallet", ("gems", w.Gems), ("shards", w.Shards));

        public static string BannerTitle(ShopBanner b)
            => Loc.T("shop.banner.title", ("id", b.Id), ("version", b.Version));

        public static string BannerEnds(ShopBanner b)
            => Loc.T("shop.banner.ends", ("date", ProfileText.Date(b.EndsAt)));

        /// <summary>
        /// The ten-pull figure is simply ten single costs; no discount is computed here.
        /// </summary>
        public static string BannerCost(ShopBanner b)
            => Loc.T("shop.banner.cost", ("cost", b.CostGems), ("tenCost", b.CostGems * 10));

        /// <summary>Pulls since the last top-rarity result in the banner's pity group, capped at the threshold.</summary>
        public static string Pity(ShopBanner b, ShopWallet w)
            => Loc.T("shop.banner.pity", ("rarity", Rarity(b.TopRarity)),
                ("threshold", b.PityThreshold),
                ("count", System.Math.Min(w.PityOf(b.PityGroup), b.PityThreshold)));

        /// <summary>
        /// Each rarity's shard payout is formatted through shop.banner.shardsLine, and the results
        /// are joined with ", " into one value. An empty list fills the template with an empty
        /// shards value.
        /// </summary>
        public static string Duplicates(ShopBanner b)
        {
            string lines = string.Join(", ", b.ShardsPerDuplicate.Select(kv =>
                Loc.T("shop.banner.shardsLine", ("rarity", Rarity(kv.Key)), ("shards", kv.Value))));
            return Loc.T("shop.banner.duplicates", ("shards", lines));
        }

        public static string RateLine(ShopRate r)
            => Loc.T("shop.rate", ("item", Item(r.ItemId)), ("rarity", Rarity(r.Rarity)), ("rate", Rate(r.Bp)));

        /// <summary>
        /// Picks one of four templates from the Duplicate and Pity flags; for example, a duplicate
        /// obtained through pity uses shop.pull.duplicatePity.
        /// </summary>
        public static string Draw(DrawView d)
        {
            string key = d.Duplicate
                ? (d.Pity ? "shop.pull.duplicatePity" : "shop.pull.duplicate")
                : (d.Pity ? "shop.pull.newPity" : "shop.pull.new");
            return Loc.T(key, ("n", d.N), ("item", Item(d.ItemId)),
                ("rarity", Rarity(d.Rarity)), ("shards", d.Shards));
        }

        public static string OwnedLine(OwnedItem i)
            => Loc.T("shop.item", ("item", Item(i.Id)), ("rarity", Rarity(i.Rarity)));

        /// <summary>
        /// The listed failures have shop-worded messages. Every other value, including None, falls
        /// back to the general AccountMessages text, passed 0 and an empty string as its extra
        /// arguments.
        /// </summary>
        public static string Failure(AccountFailure f)
        {
            switch (f)
            {
                case AccountFailure.OfferChanged: return Loc.T("shop.error.offerChanged");
                case AccountFailure.InsufficientGems: return Loc.T("shop.error.insufficientGems");
                case AccountFailure.WalletBlocked: return Loc.T("shop.error.walletBlocked");
                case AccountFailure.IdempotencyConflict: return Loc.T("shop.error.idempotencyConflict");
                case AccountFailure.NotOwned: return Loc.T("shop.error.notOwned");
                case AccountFailure.AlreadyOwned: return Loc.T("shop.error.alreadyOwned");
                case AccountFailure.InsufficientShards: return Loc.T("shop.error.insufficientShards");
                case AccountFailure.PaymentsUnavailable: return Loc.T("shop.error.paymentsUnavailable");
                case AccountFailure.UnknownOffer: return Loc.T("shop.error.unknownOffer");
                case AccountFailure.NotAllowed: return Loc.T("shop.error.notAllowed");
                case AccountFailure.SlotConflict: return Loc.T("shop.error.slotConflict");
                case AccountFailure.UnknownOrder: return Loc.T("shop.error.unknownOrder");
                default: return AccountMessages.Text(f, 0, "");
            }
        }

        // A key missing from the catalogue shows the raw id.
        private static string Known(string key, string fallback) => Loc.Contains(key) ? Loc.TDyn(key) : fallback;

        /// <summary>
        /// Uppercases only the first character; a one-letter string comes back as that letter
        /// uppercased, because s[1..] is empty.
        /// </summary>
        private static string Capitalize(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
    }
}
