// Stand-in for the account service's shop catalogue (the real service and its data are not in the
// repository). The rows are the ones the client's own ShopFixture carries as the account endpoint
// examples: five gem packs, the rename card, one permanent banner over eight placeholder skins.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Zalrotro.AccountService
{
    public sealed record CatalogueItem(string Id, int Skin, string Rarity, int ShardCost, string Class, string Slot, string Name, int Bp);

    public sealed record CataloguePack(string Sku, int Gems, long PriceSatang);

    public static class Catalogue
    {
        public const int ShopVersion = 1;
        public const string Currency = "THB";
        /// <summary>Sandbox: checkout pages are created, and no money is ever collected.</summary>
        public const string PaymentsMode = "sandbox";
        public const string RenameCardSku = "rename_card";
        public const int RenameCardGems = 150;

        public const string BannerId = "standard";
        public const int BannerVersion = 1;
        public const int BannerCost = 30;
        public const string PityGroup = "standard";
        public const int PityThreshold = 40;
        public const string TopRarity = "legendary";

        public static readonly string[] Rarities = { "common", "rare", "epic", "legendary" };
        public static readonly string[] Classes = { "warlock", "arcanist", "cantor", "templar", "ascetic" };
        public static readonly string[] Slots = { "body", "weapon" };

        public static readonly IReadOnlyDictionary<string, int> ShardsPerDuplicate = new Dictionary<string, int>
        {
            ["common"] = 10, ["rare"] = 25, ["epic"] = 75, ["legendary"] = 200,
        };

        public static readonly CataloguePack[] Packs =
        {
            new CataloguePack("gems_60", 60, 3500),
            new CataloguePack("gems_330", 330, 17900),
            new CataloguePack("gems_700", 700, 35900),
            new CataloguePack("gems_1500", 1500, 71900),
            new CataloguePack("gems_3200", 3200, 143900),
        };

        /// <summary>Draw weights in basis points; they add up to 10000.</summary>
        public static readonly CatalogueItem[] Items =
        {
            new CatalogueItem("ph_skin_01", 1, "common", 40, "warlock", "body", "Warlock body skin", 1500),
            new CatalogueItem("ph_skin_02", 2, "common", 40, "arcanist", "body", "Arcanist body skin", 1500),
            new CatalogueItem("ph_skin_03", 3, "common", 40, "cantor", "body", "Cantor body skin", 1500),
            new CatalogueItem("ph_skin_04", 4, "common", 40, "templar", "body", "Templar body skin", 1500),
            new CatalogueItem("ph_skin_05", 5, "rare", 100, "ascetic", "body", "Ascetic body skin", 1500),
            new CatalogueItem("ph_skin_06", 6, "rare", 100, "warlock", "weapon", "Warlock weapon skin", 1500),
            new CatalogueItem("ph_skin_07", 7, "epic", 300, "arcanist", "weapon", "Arcanist weapon skin", 800),
            new CatalogueItem("ph_skin_08", 8, "legendary", 800, "templar", "weapon", "Templar weapon skin", 200),
        };

        public static CatalogueItem Item(string id) => Items.FirstOrDefault(i => i.Id == id);

        public static CataloguePack Pack(string sku) => Packs.FirstOrDefault(p => p.Sku == sku);

        public static JsonObject Text(string en) => new JsonObject { ["en"] = en, ["th"] = en };

        public static JsonObject ItemJson(CatalogueItem i, bool withCost) => withCost
            ? new JsonObject
            {
                ["id"] = i.Id, ["skin"] = i.Skin, ["rarity"] = i.Rarity, ["shardCost"] = i.ShardCost,
                ["name"] = Text(i.Name), ["class"] = i.Class, ["slot"] = i.Slot,
            }
            : new JsonObject
            {
                ["id"] = i.Id, ["skin"] = i.Skin, ["rarity"] = i.Rarity,
                ["name"] = Text(i.Name), ["class"] = i.Class, ["slot"] = i.Slot,
            };

        /// <summary>GET /v1/shop without "me", which the caller adds.</summary>
        public static JsonObject ShopJson()
        {
            var rates = new JsonArray();
            foreach (var i in Items) rates.Add(new JsonObject { ["itemId"] = i.Id, ["rarity"] = i.Rarity, ["bp"] = i.Bp });
            var summary = new JsonArray();
            foreach (var r in Rarities.Reverse())
                summary.Add(new JsonObject { ["rarity"] = r, ["bp"] = Items.Where(i => i.Rarity == r).Sum(i => i.Bp) });
            var dupes = new JsonObject();
            foreach (var kv in ShardsPerDuplicate) dupes[kv.Key] = kv.Value;
            var banner = new JsonObject
            {
                ["id"] = BannerId, ["version"] = BannerVersion, ["costGems"] = BannerCost,
                ["pityGroup"] = PityGroup, ["pityThreshold"] = PityThreshold, ["topRarity"] = TopRarity,
                ["rates"] = rates, ["shardsPerDuplicate"] = dupes,
                ["startsAt"] = "2026-10-01T00:00:00Z", ["endsAt"] = null,
                ["title"] = Text("Standard Summon"), ["artKey"] = "banner_standard", ["permanent"] = true,
                ["rateSummary"] = summary,
            };
            return new JsonObject
            {
                ["shopVersion"] = ShopVersion, ["currency"] = Currency, ["paymentsMode"] = PaymentsMode,
                ["betaWipe"] = true,
                ["packs"] = new JsonArray(Packs.Select(p => (JsonNode)new JsonObject
                    { ["sku"] = p.Sku, ["gems"] = p.Gems, ["priceSatang"] = p.PriceSatang }).ToArray()),
                ["products"] = new JsonArray(new JsonObject
                    { ["sku"] = RenameCardSku, ["gems"] = RenameCardGems, ["name"] = Text("Rename card") }),
                ["gacha"] = new JsonObject
                {
                    ["rarities"] = new JsonArray(Rarities.Select(r => (JsonNode)r).ToArray()),
                    ["classes"] = new JsonArray(Classes.Select(c => (JsonNode)c).ToArray()),
                    ["slots"] = new JsonArray(Slots.Select(s => (JsonNode)s).ToArray()),
                    ["banners"] = new JsonArray(banner),
                    ["items"] = new JsonArray(Items.Select(i => (JsonNode)ItemJson(i, true)).ToArray()),
                },
            };
        }

        /// <summary>One weighted draw among <paramref name="pool"/> by basis points.</summary>
        public static CatalogueItem Draw(IReadOnlyList<CatalogueItem> pool, Random rng)
        {
            int roll = rng.Next(pool.Sum(i => i.Bp));
            foreach (var i in pool)
            {
                if (roll < i.Bp) return i;
                roll -= i.Bp;
            }
            return pool[pool.Count - 1];
        }
    }
}
