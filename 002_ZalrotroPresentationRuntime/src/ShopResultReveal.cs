/*
 * Builds an overlay that shows a summon's draws as a grid of cards, each holding a face-down back
 * and a face-up front, and turns them over one at a time. Show rebuilds the grid from a PullView
 * and resets the reveal counter; the host must then call Tick repeatedly with a clock value, and
 * each call at least Step seconds after the last reveal turns one more card. Skip, or reduced
 * motion in Show, jumps straight to every card face up. Apply alone maps the Revealed count onto
 * card borders, faces and the skip button, while the other buttons only raise events for the
 * caller.
 */
using System;
using Zalrotro.Server.Net.Protocol;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime;

/// <summary>
/// The summon result screen: cards face down, revealed one at a time, and
/// choices held until the last one is shown — unless motion is reduced, in which
/// case everything appears at once.
/// </summary>
public sealed class ShopResultReveal
{
    /// <summary>Seconds between cards.</summary>
    public const double Step = 0.4;

    public VisualElement Root { get; }
    public Button DoneButton { get; }
    public Button WardrobeButton { get; }
    public Button AgainButton { get; }
    public Button SkipButton { get; }

    public event Action Done;
    public event Action ViewWardrobe;
    public event Action Again;

    /// <summary>
    /// Reads the inline display style, so it reflects what Show and Hide set, not stylesheet rules.
    /// </summary>
    public bool Shown => Root.style.display != DisplayStyle.None;
    /// <summary>
    /// Revealed runs from 0 to Total. Total is the number of draws actually returned, while Count
    /// is the pull's own count, used only for labels and cost.
    /// </summary>
    public int Revealed { get; private set; }
    public int Total { get; private set; }
    public int Count { get; private set; }
    private readonly Label _title;
    private readonly Label _sub;
    private readonly VisualElement _grid;
    /// <summary>
    /// Clock time at which Tick may reveal the next card, on the same time base as the now values
    /// passed to Show and Tick.
    /// </summary>
    private double _next;

    public ShopResultReveal()
    {
        // Starts hidden. Position picking lets the overlay take pointer events instead of passing
        // them to elements behind it.
        Root = new VisualElement { name = "shop-result", pickingMode = PickingMode.Position };
        Root.AddToClassList("shop-result");
        Root.style.display = DisplayStyle.None;

        var head = new VisualElement();
        head.AddToClassList("shop-result-head");
        _title = Text("shop-result-title", "shop-result-title");
        _sub = Text("shop-result-sub", "shop-result-sub");
        head.Add(_title);
        head.Add(_sub);
        Root.Add(head);

        _grid = new VisualElement { name = "shop-result-grid" };
        _grid.AddToClassList("shop-result-grid");
        Root.Add(_grid);

        var spacer = new VisualElement { pickingMode = PickingMode.Ignore };
        // Growing spacer pushes the button row to the bottom of the panel.
        spacer.style.flexGrow = 1;
        Root.Add(spacer);

        var buttons = new VisualElement();
        buttons.AddToClassList("shop-result-buttons");
        DoneButton = Btn("shop-result-done", Loc.T("shop.result.done"), "shop-result-btn-main", () => Done?.Invoke());
        WardrobeButton = Btn("shop-result-wardrobe", Loc.T("shop.result.wardrobe"), "shop-result-btn-alt", () => ViewWardrobe?.Invoke());
        // Left blank because its count and cost depend on the pull; Show sets the text.
        AgainButton = Btn("shop-result-again", "", "shop-result-btn-ghost", () => Again?.Invoke());
        SkipButton = Btn("shop-result-skip", Loc.T("shop.result.skip"), "shop-result-btn-ghost", Skip);
        buttons.Add(DoneButton);
        buttons.Add(WardrobeButton);
        buttons.Add(AgainButton);
        buttons.Add(SkipButton);
        Root.Add(buttons);
    }

    /// <summary>
    /// The shop argument must not be null, since Banner, Item and ItemName are called on it. The
    /// now argument must share the time base of later Tick calls.
    /// </summary>
    public void Show(PullView pull, ShopData shop, bool reducedMotion, double now, bool canSummonAgain = true)
    {
        Count = pull.Count;
        Total = pull.Draws.Count;

        _title.text = Loc.T("shop.result.title", ("count", pull.Count));
        _sub.text = Loc.T("shop.result.sub", ("cost", pull.Cost));

        // The cost of the banner this pull was on, for the summon-again button.
        var banner = shop.Banner(pull.BannerId);
        // When the banner is unknown, falls back to the average cost per draw by integer division:
        // Cost 450 over Count 10 gives 45, and the label shows 450. A zero count gives 0 and
        // avoids dividing by zero.
        var singleCost = banner?.CostGems ?? (pull.Count > 0 ? pull.Cost / pull.Count : 0);
        AgainButton.text = Loc.T("shop.result.again", ("count", pull.Count), ("cost", singleCost * pull.Count));

        AgainButton.SetEnabled(canSummonAgain);

        // Clearing restarts card indexes at 0, which Apply relies on when it looks up each card's
        // front and back by the index in its name.
        _grid.Clear();
        for (var i = 0; i < pull.Draws.Count; i++)
        {
            _grid.Add(Card(i, pull.Draws[i], shop));
        }

        Revealed = 0;
        // The first card turns over only one Step after Show, not at once.
        _next = now + Step;
        Root.style.display = DisplayStyle.Flex;
        Root.BringToFront();
        if (reducedMotion)
        {
            Skip();
        }
        else
        {
            Apply();
        }
        // Focus goes to Done so a keyboard or gamepad confirm lands there.
        DoneButton.Focus();
    }

    public void Tick(double now)
    {
        // At most one card per call, with no catch-up. With Step 0.4 and Show at 10.0, a Tick at
        // 10.2 does nothing, and one at 10.4 reveals card 0 and moves the next reveal to 10.8.
        if (!Shown || Revealed >= Total || now < _next)
        {
            return;
        }
        Revealed++;
        _next = now + Step;
        Apply();
    }

    public void Skip()
    {
        // Once Revealed equals Total, Tick returns early and the skip button is hidden.
        Revealed = Total;
        Apply();
    }

    /// <summary>
    /// Leaves Revealed and the grid as they are; the next Show resets both.
    /// </summary>
    public void Hide() => Root.style.display = DisplayStyle.None;

    private void Apply()
    {
        for (var i = 0; i < _grid.childCount; i++)
        {
            var card = _grid[i];
            var shown = i < Revealed;
            // Revealed cards take the rarity colour Card stored in userData; hidden ones all share
            // one fixed colour. The cast needs userData to hold a Color, which Card always sets.
            UnityEngine.Color colour = shown ? (UnityEngine.Color)card.userData : (UnityEngine.Color)new UnityEngine.Color32(0x8e, 0x7f, 0xa0, 0xff);
            card.style.borderTopColor = card.style.borderBottomColor = card.style.borderLeftColor = card.style.borderRightColor = colour;
            card.Q("shop-result-front-" + i)!.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
            card.Q("shop-result-back-" + i)!.style.display = shown ? DisplayStyle.None : DisplayStyle.Flex;
        }
        SkipButton.style.display = Revealed < Total ? DisplayStyle.Flex : DisplayStyle.None;
    }

    private static VisualElement Card(int i, DrawView d, ShopData shop)
    {
        var card = new VisualElement { name = "shop-result-card-" + i };
        card.AddToClassList("shop-result-card");
        // Stores the rarity colour so Apply can switch the border to it when this card is
        // revealed.
        card.userData = ShopRarity.Colour(d.Rarity);

        var back = new VisualElement { name = "shop-result-back-" + i, pickingMode = PickingMode.Ignore };
        back.AddToClassList("shop-result-back");
        back.Add(Text("shop-result-back-" + i + "-mark", "shop-result-back-mark", "?"));
        card.Add(back);

        var front = new VisualElement { name = "shop-result-front-" + i, pickingMode = PickingMode.Ignore };
        front.AddToClassList("shop-result-front");

        var item = shop.Item(d.ItemId);
        var art = new VisualElement { pickingMode = PickingMode.Ignore };
        art.AddToClassList("shop-result-art");
        // The item can be null when the shop has no entry for the id, so a null class may be
        // passed here.
        ClassPortraits.Apply(art, item?.Class, CharacterSex.Male);
        front.Add(art);
        if (!d.Duplicate)
        {
            art.Add(Tag("shop-result-" + i + "-new", "shop-result-new", Loc.T("shop.result.new")));
        }
        if (d.Pity)
        {
            art.Add(Tag("shop-result-" + i + "-pity", "shop-result-pity", Loc.T("shop.result.guarantee")));
        }

        var text = new VisualElement { pickingMode = PickingMode.Ignore };
        text.AddToClassList("shop-result-text");
        text.Add(Text("shop-result-" + i + "-name", "shop-result-name", shop.ItemName(d.ItemId)));
        var rarityText = Text("shop-result-" + i + "-rarity", "shop-result-rarity", ShopRarity.Label(d.Rarity));
        rarityText.style.color = ShopRarity.TextColour(d.Rarity);
        text.Add(rarityText);
        // The note shows shards earned for a duplicate, otherwise the class and slot, or nothing
        // when the item is unknown.
        text.Add(Text("shop-result-" + i + "-note", "shop-result-note",
            d.Duplicate ? Loc.T("shop.result.shards", ("shards", d.Shards))
                        : (item == null ? "" : ShopText.ClassSlot(item.Class, item.Slot))));
        front.Add(text);
        card.Add(front);
        return card;
    }

    private static Label Tag(string name, string cls, string text)
    {
        return Text(name, cls, text);
    }

    private static Button Btn(string name, string text, string cls, Action click)
    {
        // Rich text is off so item names and translated text are shown literally, not parsed as
        // markup.
        var b = new Button(click) { name = name, text = text, enableRichText = false };
        b.AddToClassList("shop-result-btn");
        b.AddToClassList(cls);
        return b;
    }

    private static Label Text(string name, string cls, string text = "")
    {
        var l = new Label(text) { name = name, enableRichText = false, pickingMode = PickingMode.Ignore };
        l.AddToClassList(cls);
        return l;
    }
}
