/*
 * Decides and draws the gem counter and shop entry buttons at the top of the screen.
 * ShopTopBarState.Compute turns account, screen and shop-flow conditions into a plain value, and
 * ShopTopBar.Bind applies that value to elements built once in the constructor. Bind also stores
 * the pending kind, which the shop button and pending badge read at click time to pick the
 * ShopEntry they raise through OpenRequested, using EntryFor.
 */
using System;
using System.Globalization;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime;

/// <summary>
/// What the persistent gem chip shows. Kept as a plain value so the decision can
/// be tested without a panel.
/// </summary>
public sealed class ShopTopBarState
{
    public bool Visible;
    public string GemsText = "-";
    public bool ShowNew;
    public ShopPendingKind Pending;

    /// <summary>
    /// Joins all four fields, so two states with the same Key render the same and a caller can skip
    /// Bind when nothing changed.
    /// </summary>
    public string Key => Visible + "|" + GemsText + "|" + ShowNew + "|" + Pending;

    /// <param name="contextAllows">False on screens that already show gems — the
    /// chip must not be a second copy.</param>
    public static ShopTopBarState Compute(bool accountsOn, bool contextAllows, bool canPlay, ShopFlow flow)
    {
        // Visibility depends only on accounts and screen context; the later checks only decide
        // what the chip shows.
        var s = new ShopTopBarState { Visible = accountsOn && contextAllows };
        // If play isn't allowed, there is no flow, or the flow is stale, the chip stays visible
        // but keeps "-" with no new tag and no pending badge.
        if (!s.Visible || !canPlay || flow == null || flow.Stale)
        {
            return s;
        }
        if (flow.Shop?.Me != null)
        {
            // N0 with the invariant culture groups digits the same on every locale, so 12345 shows
            // as "12,345".
            s.GemsText = flow.Shop.Me.Gems.ToString("N0", CultureInfo.InvariantCulture);
        }
        s.ShowNew = flow.HasNewBanner;
        s.Pending = flow.PendingKind;
        return s;
    }
}

/// <summary>
/// The gem chip and the shop button, overlaid at the top of the screen.
/// </summary>
public sealed class ShopTopBar
{
    public const string RootName = "shop-topbar";

    public VisualElement Root { get; }
    public Button ShopButton { get; }
    public Button PlusButton { get; }
    public Button PendingBadge { get; }

    /// <summary>The "new" tag beside the shop button.</summary>
    public Label NewTag { get; }
    public Label GemsLabel { get; }

    public event Action<ShopEntry> OpenRequested;

    /// <summary>
    /// The pending kind from the last Bind, read when a button is clicked rather than when it was
    /// built.
    /// </summary>
    private ShopPendingKind _pending;

    /// <summary>The rule the badges render: each one opens the shop where its
    /// answer lives.</summary>
    public static ShopEntry EntryFor(ShopPendingKind kind) => kind switch
    {
        ShopPendingKind.Pull => ShopEntry.Summon,
        ShopPendingKind.Order => ShopEntry.Gems,
        ShopPendingKind.Rename => ShopEntry.Items,
        ShopPendingKind.Exchange => ShopEntry.Wardrobe,
        _ => ShopEntry.Summon,
    };

    public ShopTopBar(string prefix = "")
    {
        // The root ignores picking so only its buttons take pointer events. The prefix keeps
        // element names distinct when more than one bar exists.
        Root = new VisualElement { name = prefix + RootName, pickingMode = PickingMode.Ignore };
        Root.AddToClassList(RootName);
        ShopArt.ApplyTheme(Root);

        // Gem chip with its plus button.
        var chip = new VisualElement { name = prefix + "shop-chip", pickingMode = PickingMode.Ignore };
        chip.AddToClassList("shop-chip");
        var icon = new VisualElement { pickingMode = PickingMode.Ignore };
        icon.AddToClassList("shop-chip-icon");
        icon.style.backgroundImage = new StyleBackground(ShopArt.Icon);
        chip.Add(icon);
        GemsLabel = new Label("-") { name = prefix + "shop-chip-gems", enableRichText = false, pickingMode = PickingMode.Ignore };
        GemsLabel.AddToClassList("shop-chip-gems");
        chip.Add(GemsLabel);
        PlusButton = new Button(() => OpenRequested?.Invoke(ShopEntry.Gems))
        { name = prefix + "shop-chip-plus", text = "+", enableRichText = false, tooltip = Loc.T("shop.bar.getGems") };
        PlusButton.AddToClassList("shop-chip-plus");
        chip.Add(PlusButton);
        Root.Add(chip);

        var openWrap = new VisualElement { pickingMode = PickingMode.Ignore };
        openWrap.AddToClassList("shop-open-wrap");
        // Follows the badge: while it is displayed, the shop opens at the pending section, so a
        // pending Order opens Gems; otherwise it opens Summon.
        ShopButton = new Button(() => OpenRequested?.Invoke(ShopPendingBadgeShown ? EntryFor(_pending) : ShopEntry.Summon))
        { name = prefix + "shop-open", text = Loc.T("shop.bar.shop"), enableRichText = false };
        ShopButton.AddToClassList("shop-open");
        openWrap.Add(ShopButton);
        NewTag = new Label(Loc.T("shop.bar.new")) { name = prefix + "shop-new-tag", enableRichText = false, pickingMode = PickingMode.Ignore };
        NewTag.AddToClassList("shop-new-tag");
        openWrap.Add(NewTag);
        PendingBadge = new Button(() => OpenRequested?.Invoke(EntryFor(_pending)))
        { name = prefix + "shop-pending-badge", text = Loc.T("shop.bar.pending"), enableRichText = false };
        PendingBadge.AddToClassList("shop-pending-badge");
        openWrap.Add(PendingBadge);
        Root.Add(openWrap);

        // A default state has Visible false, so the bar stays hidden until the first real state is
        // bound.
        Bind(new ShopTopBarState());
    }

    public void Bind(ShopTopBarState s)
    {
        _pending = s.Pending;
        Root.style.display = s.Visible ? DisplayStyle.Flex : DisplayStyle.None;
        GemsLabel.text = s.GemsText;
        NewTag.style.display = s.ShowNew ? DisplayStyle.Flex : DisplayStyle.None;
        // Any pending kind other than None shows the badge.
        PendingBadge.style.display = s.Pending != ShopPendingKind.None ? DisplayStyle.Flex : DisplayStyle.None;
    }

    public bool Shown => Root.style.display != DisplayStyle.None;
    public bool ShopPendingBadgeShown => PendingBadge.style.display != DisplayStyle.None;
}
