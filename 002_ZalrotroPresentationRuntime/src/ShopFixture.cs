/*
 * Builds canned JSON replies for the account endpoints by string concatenation, with defaults that
 * agree across builders. Shop and Order embed Me, and the order id and ref constants reappear in
 * Checkout, Order and the first history page. One Items table feeds both the shop catalog and the
 * inventory, so ids, rarities and names match between them. The Parsed helpers run these strings
 * through the AccountApi parse methods, so screen tests receive typed data rather than text.
 */
using System.Linq;

namespace Zalrotro.Presentation.Runtime
{
    // The JSON the account endpoint examples carry, verbatim. Shared by every
    // test that drives the wire: the parse, the order client and the shop
    // screen speak the same bytes the server speaks.
    public static class ShopFixture
    {
        /// <summary>
        /// Shared by Checkout, Order and the purchase entry of HistoryPage1, so a test can match
        /// one order across replies by these values.
        /// </summary>
        public const string OrderId = "5f1c2f0e-7a64-4b3e-9d57-0a1b2c3d4e5f";
        public const string OrderRef = "EJ-7F3K2Q";
        public const string CheckoutUrl =
            "https://checkout.example.test/c/pay/cs_test_7F3K2Q";

        public static string Me(long gems = 1250, long shards = 340,
            int pullsSinceTop = 17, bool blocked = false, long debt = 0)
        {
            // Pity left is derived from the threshold of 40 that Shop declares for the standard
            // group. The default 17 pulls give 23, and 40 or more pulls clamp to 1 instead of
            // reaching zero or going negative.
            int left = System.Math.Max(1, 40 - pullsSinceTop);
            return "{\"gems\":" + gems + ",\"shards\":" + shards
                + ",\"pullsSinceTop\":{\"standard\":" + pullsSinceTop + "}"
                + ",\"pityLeft\":{\"standard\":" + left + "}"
                + ",\"blocked\":" + (blocked ? "true" : "false")
                + ",\"debtGems\":" + debt + "}";
        }

        /// <summary>
        /// paymentsMode and me are inserted as raw JSON tokens, so a quoted mode must carry its own
        /// quotes and the text null writes a JSON null. A C# null me falls back to Me().
        /// </summary>
        public static string Shop(string me = null, int shopVersion = 1,
            bool betaWipe = true, string paymentsMode = "\"sandbox\"",
            int cost = 30, int bannerVersion = 1)
        {
            // Each Items row maps by position: 0 id, 1 skin, 2 rarity, 3 shard cost, 4 class, 5
            // slot and 6 name. The skin and the shard cost are written unquoted, and the name
            // fills both en and th.
            var items = string.Join(",", Items.Select(i =>
                "{\"id\":\"" + i[0] + "\",\"skin\":" + i[1] + ",\"rarity\":\"" + i[2]
                + "\",\"shardCost\":" + i[3] + ",\"name\":{\"en\":\"" + i[6] + "\",\"th\":\"" + i[6]
                + "\"},\"class\":\"" + i[4] + "\",\"slot\":\"" + i[5] + "\"}"));
            // Per-item rates are in basis points: 1500 for each common and rare, 800 for the epic
            // and 200 for the legendary. The eight rows therefore sum to 6×1500 + 800 + 200 =
            // 10000.
            var rates = string.Join(",", Items.Select(i =>
                "{\"itemId\":\"" + i[0] + "\",\"rarity\":\"" + i[2] + "\",\"bp\":"
                + (i[2] == "epic" ? 800 : i[2] == "legendary" ? 200 : 1500) + "}"));
            // The rateSummary agrees with the per-item rates: four commons at 1500 give 6000, two
            // rares give 3000, and epic 800 plus legendary 200 bring the total to 10000.
            return "{\"shopVersion\":" + shopVersion + ",\"currency\":\"THB\""
                + ",\"paymentsMode\":" + paymentsMode + ",\"betaWipe\":" + (betaWipe ? "true" : "false")
                + ",\"packs\":[{\"sku\":\"gems_60\",\"gems\":60,\"priceSatang\":3500}"
                + ",{\"sku\":\"gems_330\",\"gems\":330,\"priceSatang\":17900}"
                + ",{\"sku\":\"gems_700\",\"gems\":700,\"priceSatang\":35900}"
                + ",{\"sku\":\"gems_1500\",\"gems\":1500,\"priceSatang\":71900}"
                + ",{\"sku\":\"gems_3200\",\"gems\":3200,\"priceSatang\":143900}]"
                + ",\"products\":[{\"sku\":\"rename_card\",\"gems\":150"
                + ",\"name\":{\"en\":\"Rename card\",\"th\":\"Rename card\"}}]"
                + ",\"gacha\":{\"rarities\":[\"common\",\"rare\",\"epic\",\"legendary\"]"
                + ",\"classes\":[\"warlock\",\"arcanist\",\"cantor\",\"templar\",\"ascetic\"]"
                + ",\"slots\":[\"body\",\"weapon\"]"
                + ",\"banners\":[{\"id\":\"standard\",\"version\":" + bannerVersion
                + ",\"costGems\":" + cost + ",\"pityGroup\":\"standard\""
                + ",\"pityThreshold\":40,\"topRarity\":\"legendary\""
                + ",\"rates\":[" + rates + "]"
                + ",\"shardsPerDuplicate\":{\"common\":10,\"rare\":25,\"epic\":75,\"legendary\":200}"
                + ",\"startsAt\":\"2026-10-01T00:00:00Z\",\"endsAt\":null"
                + ",\"title\":{\"en\":\"Standard Summon\",\"th\":\"Standard Summon\"}"
                + ",\"artKey\":\"banner_standard\",\"permanent\":true"
                + ",\"rateSummary\":[{\"rarity\":\"legendary\",\"bp\":200},{\"rarity\":\"epic\",\"bp\":800}"
                + ",{\"rarity\":\"rare\",\"bp\":3000},{\"rarity\":\"common\",\"bp\":6000}]}]"
                + ",\"items\":[" + items + "]}"
                + ",\"me\":" + (me ?? Me())
                + "}";
        }

        // An older reply: no shard cost, one group of pulls, no names.
        public static string OldShop()
        {
            // Fields present in Shop are absent keys here rather than nulls, among them betaWipe,
            // names, classes, slots, and pityLeft and blocked under me. Its two rates, 7000 and
            // 3000, still total 10000.
            return "{\"shopVersion\":1,\"currency\":\"THB\",\"paymentsMode\":\"sandbox\""
                + ",\"packs\":[{\"sku\":\"gems_330\",\"gems\":330,\"priceSatang\":17900}]"
                + ",\"products\":[{\"sku\":\"rename_card\",\"gems\":150}]"
                + ",\"gacha\":{\"rarities\":[\"common\",\"rare\"],\"banners\":[{\"id\":\"standard\""
                + ",\"version\":1,\"costGems\":30,\"pityGroup\":\"standard\""
                + ",\"pityThreshold\":40,\"topRarity\":\"rare\""
                + ",\"rates\":[{\"itemId\":\"a\",\"rarity\":\"common\",\"bp\":7000}"
                + ",{\"itemId\":\"b\",\"rarity\":\"rare\",\"bp\":3000}]"
                + ",\"shardsPerDuplicate\":{\"common\":10,\"rare\":25},\"startsAt\":\"2026-10-01T00:00:00Z\",\"endsAt\":null}]"
                + ",\"items\":[{\"id\":\"a\",\"skin\":1,\"rarity\":\"common\",\"shardCost\":40}"
                + ",{\"id\":\"b\",\"skin\":2,\"rarity\":\"rare\",\"shardCost\":100}]}"
                + ",\"me\":{\"gems\":120,\"shards\":7,\"pullsSinceTop\":{\"standard\":5}}}";
        }

        // Checkout creation from a `created` order.
        public static string Checkout(string orderId = OrderId,
            string orderRef = OrderRef, string url = CheckoutUrl)
        {
            // Values are inserted without escaping, so the arguments must not contain quotes or
            // backslashes. The reply carries the reference under the key ref.
            return "{\"orderId\":\"" + orderId + "\",\"checkoutUrl\":\"" + url + "\",\"ref\":\"" + orderRef + "\"}";
        }

        // An order record: orderId separate from ref, with gems, priceSatang
        // and status.
        public static string Order(string status = "open", string refund = null,
            string orderId = OrderId, string orderRef = OrderRef, string me = null)
        {
            // The sku, the 330 gems and the 17900 satang (179.00 THB) match the gems_330 pack in
            // Shop. A null refund writes JSON null, and any other value is written as a quoted
            // string.
            return "{\"orderId\":\"" + orderId + "\",\"ref\":\"" + orderRef + "\",\"sku\":\"gems_330\",\"gems\":330"
                + ",\"priceSatang\":17900,\"currency\":\"THB\",\"environment\":\"sandbox\",\"status\":\"" + status + "\""
                + ",\"refund\":" + (refund == null ? "null" : "\"" + refund + "\"")
                + ",\"createdAt\":\"2026-11-05T14:05:00Z\",\"expiresAt\":\"2026-11-06T13:05:00Z\""
                + ",\"me\":" + (me ?? Me()) + "}";
        }

        // The four catalog rarities, cheapest first. Enough variety that
        // equipping and looking-by-rarity are both expressible on one page.
        static readonly string[][] Items =
        {
            new[] { "ph_skin_01", "1", "common",    "40",  "warlock",  "body",   "Warlock body skin" },
            new[] { "ph_skin_02", "2", "common",    "40",  "arcanist", "body",   "Arcanist body skin" },
            new[] { "ph_skin_03", "3", "common",    "40",  "cantor",   "body",   "Cantor body skin" },
            new[] { "ph_skin_04", "4", "common",    "40",  "templar",  "body",   "Templar body skin" },
            new[] { "ph_skin_05", "5", "rare",      "100", "ascetic",  "body",   "Ascetic body skin" },
            new[] { "ph_skin_06", "6", "rare",      "100", "warlock",  "weapon", "Warlock weapon skin" },
            new[] { "ph_skin_07", "7", "epic",      "300", "arcanist", "weapon", "Arcanist weapon skin" },
            new[] { "ph_skin_08", "8", "legendary", "800", "templar",  "weapon", "Templar weapon skin" },
        };

        // An inventory reply with a chosen equipped set.
        public static string Inventory(string equipped = "\"ph_skin_07\"",
            long shards = 340, long renameCards = 1)
        {
            // These indexes into Items pick ph_skin_01, 02, 03, 05 and 07. The default equipped
            // ph_skin_07 is therefore owned, while ph_skin_04, 06 and 08 are not.
            int[] owned = { 0, 1, 2, 4, 6 };
            var items = string.Join(",", owned.Select(n =>
                "{\"id\":\"" + Items[n][0] + "\",\"skin\":" + Items[n][1] + ",\"rarity\":\"" + Items[n][2]
                + "\",\"name\":{\"en\":\"" + Items[n][6] + "\",\"th\":\"" + Items[n][6]
                + "\"},\"class\":\"" + Items[n][4] + "\",\"slot\":\"" + Items[n][5] + "\"}"));
            // equipped is spliced raw inside the array brackets, so callers pass quoted ids
            // separated by commas, or an empty string for none. These rows omit shardCost.
            return "{\"items\":[" + items + "],\"shards\":" + shards + ",\"renameCards\":" + renameCards
                + ",\"equipped\":[" + equipped + "],\"maxEquipped\":10}";
        }

        public static string SlotConflict()
        {
            return "{\"error\":\"slot_conflict\",\"message\":\"two items for one slot\""
                + ",\"items\":[\"ph_skin_01\",\"ph_skin_09\"]}";
        }

        // A history page: a summon result, a purchase order, an exchange and
        // a product purchase, followed by the given cursor.
        public static string HistoryPage1(string next = "eyJhdCI6MX0")
        {
            // The entries agree with the other fixtures. The summon's cost of 300 is ten pulls at
            // the default costGems of 30, and its duplicate rare pays the 25 shards Shop lists for
            // rare. The exchange costs ph_skin_03's 40 shards, and the product costs rename_card's
            // 150 gems. next is written as given, and a null writes JSON null.
            return "{\"entries\":[" + string.Join(",",
                "{\"kind\":\"summon\",\"at\":\"2026-11-05T14:12:00Z\",\"ref\":\"SM-2K9D00\""
                + ",\"pullId\":\"p-2\",\"bannerId\":\"standard\""
                + ",\"bannerVersion\":1,\"count\":10,\"cost\":300"
                + ",\"results\":[{\"n\":1,\"itemId\":\"ph_skin_05\",\"rarity\":\"rare\",\"pity\":false,"
                + "\"duplicate\":true,\"shards\":25}]}",
                "{\"kind\":\"purchase\",\"at\":\"2026-11-05T14:05:00Z\",\"ref\":\"" + OrderRef
                + "\",\"orderId\":\"" + OrderId + "\",\"sku\":\"gems_330\",\"gems\":330,\"priceSatang\":17900"
                + ",\"currency\":\"THB\",\"environment\":\"sandbox\",\"status\":\"paid\",\"refund\":null}",
                "{\"kind\":\"exchange\",\"at\":\"2026-11-04T21:40:00Z\",\"ref\":\"EX-81QA00\""
                + ",\"exchangeId\":\"x-1\",\"itemId\":\"ph_skin_03\",\"cost\":40}",
                "{\"kind\":\"product\",\"at\":\"2026-11-04T21:31:00Z\",\"ref\":\"PR-55HC00\""
                + ",\"purchaseId\":\"b-1\",\"sku\":\"rename_card\",\"cost\":150}")
                + "],\"next\":" + (next == null ? "null" : "\"" + next + "\"") + "}";
        }

        public static string HistoryPage2()
        {
            // This is the last page: next is null, and its one purchase has refund set to
            // refunded.
            return "{\"entries\":[{\"kind\":\"purchase\",\"at\":\"2026-11-03T18:55:00Z\""
                + ",\"ref\":\"EJ-3MD0LX\",\"orderId\":\"o-0\",\"sku\":\"gems_60\",\"gems\":60,"
                + "\"priceSatang\":3500,\"currency\":\"THB\",\"environment\":\"sandbox\",\"status\":\"paid\""
                + ",\"refund\":\"refunded\"}],\"next\":null}";
        }

        // The wire reply parsed through its real production path, for tests
        // that exercise a screen rather than the parse itself.
        public static ShopData ParsedShop()
        {
            // Passes status 200 and the default Shop() text to AccountApi.ParseShop and returns
            // the Shop member of its result. The two helpers below follow the same pattern with
            // the inventory and the first history page.
            return AccountApi.ParseShop(200, Shop()).Shop;
        }

        public static InventoryData ParsedInventory()
        {
            return AccountApi.ParseInventory(200, Inventory()).Inventory;
        }

        public static System.Collections.Generic.IEnumerable<HistoryEntry> ParsedHistory()
        {
            return AccountApi.ParseHistory(200, HistoryPage1()).History.Entries;
        }
    }
}
