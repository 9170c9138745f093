using System.Globalization;
using System.Linq;
using Zalrotro.Server.Net.Protocol;

namespace Zalrotro.Presentation.Runtime;

/// <summary>
/// One history row, assembled from already-loaded shop data (banner / item
/// names). The server only stores ids.
/// </summary>
public sealed class ShopHistoryRow
{
    public int Index;
    public string When = "";
    public string What = "";
    public string Amount = "";
    /// <summary>True when the row can be expanded into its full record.</summary>
    public bool HasResult;
    public string Ref = "";
}

public static class ShopHistoryRows
{
    /// <summary>Build a row for display. A refunded purchase loses its grant, and
    /// the row says so rather than pretending the gems arrived.</summary>
    public static ShopHistoryRow Build(int index, HistoryEntry e, ShopData shop)
    {
        var row = new ShopHistoryRow
        {
            Index = index,
            When = When(e.At),
            Ref = e.Ref,
        };
        switch (e.Kind)
        {
            case "purchase":
                // Sandbox purchases get a separate label, so test grants are never shown as real
                // gem purchases.
                row.What = Loc.T(e.Environment == "sandbox" ? "shop.history.boughtGemsTest" : "shop.history.boughtGems", ("gems", ShopText.Gems(e.Gems)));
                row.Amount = ShopText.Price(e.PriceSatang, e.Currency) + " · +" + ShopText.Gems(e.Gems);
                // A refund state takes precedence over quarantine. A quarantined purchase is only
                // marked "under review" when it has no refund state.
                var note = e.Refund switch
                {
                    "refunded" => Loc.T("shop.history.refunded"),
                    "partly_refunded" => Loc.T("shop.history.partlyRefunded"),
                    "charged_back" => Loc.T("shop.history.chargedBack"),
                    _ => e.Status == "quarantined" ? Loc.T("shop.history.underReview") : null,
                };
                if (note != null)
                {
                    row.What += " · " + note;
                }
                break;
            case "summon":
                // Only summons that have stored draws can be expanded into a result view.
                row.HasResult = e.Results.Count > 0;
                // Without loaded shop data the raw banner id is shown instead of a name.
                var banner = shop == null ? e.BannerId : shop.BannerName(e.BannerId);
                // The single-draw wording needs both a count of 1 and exactly one stored result,
                // because it reads Results[0].
                row.What = e.Count == 1 && e.Results.Count == 1
                    ? Loc.T("shop.history.summon1", ("banner", banner), ("rarity", ShopRarity.Label(e.Results[0].Rarity)))
                    : Loc.T("shop.history.summonN", ("count", e.Count), ("banner", banner));
                row.Amount = Loc.T("shop.history.minusGems", ("n", ShopText.Gems(e.Cost)));
                break;
            case "exchange":
                row.What = Loc.T("shop.history.exchange", ("item", shop == null ? e.ItemId : shop.ItemName(e.ItemId)));
                row.Amount = Loc.T("shop.history.minusShards", ("n", ShopText.Gems(e.Cost)));
                break;
            // Any other kind is treated as a gem-priced product purchase. The SKU itself is shown
            // when no loaded product has a name for it.
            default:
                var product = shop?.Products.FirstOrDefault(p => p.Sku == e.Sku);
                row.What = e.Sku == "rename_card"
                    ? Loc.T("shop.history.boughtRename")
                    : Loc.T("shop.history.bought", ("name", string.IsNullOrEmpty(product?.Name) ? e.Sku : product.Name));
                row.Amount = Loc.T("shop.history.minusGems", ("n", ShopText.Gems(e.Cost)));
                break;
        }
        return row;
    }

    /// <summary>Format a UTC ISO time in the player's local time — the server
    /// stores plain UTC and lets the presentation layer convert.</summary>
    public static string When(string iso)
    {
        // Unparseable input is shown as the raw string rather than failing the whole row. Text
        // without an offset is read as UTC, so "2024-03-01T10:00:00" and the same text with "Z"
        // format to the same local time.
        if (!System.DateTime.TryParse(iso, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var utc))
        {
            return iso;
        }
        // The invariant culture keeps the month abbreviation in English whatever the device locale
        // is.
        return utc.ToLocalTime().ToString("d MMM HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>A history summon record viewed as the live result it was.</summary>
    public static PullView ToPull(HistoryEntry e) => new()
    {
        PullId = e.Id,
        BannerId = e.BannerId,
        BannerVersion = e.BannerVersion,
        Count = e.Count,
        Cost = e.Cost,
        Draws = e.Results,
    };
}
