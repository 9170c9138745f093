using System;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The tier palette cosmetics and passes share, in one place. An unrecognised tier falls back
    /// to Common the same way on every card - the row still gets a readable colour - but the chip
    /// keeps the server's own word for the tier rather than a blank one.
    ///
    /// Common must stay dimmer than Rare: a cool gray, #8A8F98.
    /// </summary>
    public static class ShopRarity
    {
        public static readonly Color Common = new Color32(0x8A, 0x8F, 0x98, 0xFF);
        public static readonly Color Rare = new Color32(0x2F, 0x6F, 0xD6, 0xFF);
        public static readonly Color Epic = new Color32(0x8B, 0x3F, 0xD1, 0xFF);
        public static readonly Color Legendary = new Color32(0xD9, 0x9A, 0x12, 0xFF);

        /// <summary>
        /// Null becomes empty and " Rare " becomes "rare", so casing and padding from the server
        /// never change the tier.
        /// </summary>
        private static string Key(string rarity) => (rarity ?? "").Trim().ToLowerInvariant();

        public static Color Colour(string rarity)
        {
            switch (Key(rarity))
            {
                case "rare": return Rare;
                case "epic": return Epic;
                case "legendary": return Legendary;
                // Any unrecognised key, including empty, gets the Common colour.
                default: return Common;
            }
        }

        /// <summary>The deeper shade of each tier, for text that has to hold on a near-white
        /// surface. A chip is one flat colour, so text on it cannot be outlined or shaded away.</summary>
        public static Color TextColour(string rarity)
        {
            switch (Key(rarity))
            {
                case "rare": return new Color32(0x1F, 0x55, 0xAE, 0xFF);
                case "epic": return new Color32(0x6A, 0x2B, 0xA8, 0xFF);
                case "legendary": return new Color32(0x8A, 0x5A, 0x00, 0xFF);
                // The fallback is a darker gray than Common, keeping unknown tiers legible on
                // near-white.
                default: return new Color32(0x4E, 0x53, 0x5B, 0xFF);
            }
        }

        /// <summary>
        /// Known tiers are localised. Unknown ones show the raw server word, and null shows an
        /// empty string.
        /// </summary>
        public static string Label(string rarity)
        {
            string key = Key(rarity);
            return key == "common" || key == "rare" || key == "epic" || key == "legendary"
                ? ShopText.Rarity(key) : rarity ?? "";
        }

        public static string StyleClass(string rarity)
        {
            string key = Key(rarity);
            // Only four classes can ever be produced, so the stylesheet needs rules for just
            // these.
            return "shop-rarity-" + (key == "rare" || key == "epic" || key == "legendary" ? key : "common");
        }
    }
}
