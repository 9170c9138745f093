/*
 * Builds and binds the Summon tab from the catalog's first banner. The tab shows banner art, title
 * and timing tags, one- and ten-pull buttons with costs, pity progress, four rate chips, a
 * duplicate-shard note, a retry box for an unfinished pull and a message line. `BuildSummon`
 * creates every element once, and `BindSummon` refills them on each bind without rebuilding. The
 * exception is the art fan, which `DrawArt` redraws only when the banner's art key changes. Pull
 * buttons raise `SummonClicked` with 1 or 10; retries and the full rate list have their own
 * events.
 */
using System;
using System.Linq;
using Zalrotro.Server.Net.Protocol;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    // Summon tab: the first banner's art, pull buttons, pity progress and
    // rate summary.
    public sealed partial class ShopView
    {
        VisualElement _summonContent, _artFan, _pityFill, _summonRetry;
        Label _summonNone, _bannerTitle, _bannerWhen, _bannerSkins, _pityLeft, _pityCount, _pityReset,
            _summonMessage, _dupes, _x10Note, _source, _retryTitle, _retryText, _cost1, _cost10;
        /// <summary>
        /// Art key the fan was last drawn for; it starts null, so the first `DrawArt` call with a
        /// non-null key draws.
        /// </summary>
        string _artKeyDrawn;

        public Button Summon1Button { get; private set; }
        public Button Summon10Button { get; private set; }
        public Button RatesButton { get; private set; }
        public Button PullRetryButton { get; private set; }
        public event Action<int> SummonClicked;
        public event Action RatesClicked;
        public event Action PullRetryClicked;

        void BuildSummon(VisualElement body)
        {
            body.AddToClassList("shop-summon");

            _summonNone = Text("shop-summon-none", "shop-summon-none", Loc.T("shop.summon.none"));
            body.Add(_summonNone);

            // Only the catalog's first banner is shown.
            _summonContent = new VisualElement { name = "shop-summon-content" };
            _summonContent.AddToClassList("shop-summon-content");
            body.Add(_summonContent);

            var banner = new VisualElement { name = "shop-banner" };
            banner.AddToClassList("shop-banner");
            _summonContent.Add(banner);
            _artFan = new VisualElement { name = "shop-banner-art", pickingMode = PickingMode.Ignore };
            _artFan.AddToClassList("shop-banner-art");
            banner.Add(_artFan);

            var head = new VisualElement { pickingMode = PickingMode.Ignore };
            head.AddToClassList("shop-banner-head");
            _bannerTitle = Text("shop-banner-title", "shop-banner-title", "");
            head.Add(_bannerTitle);
            var tags = new VisualElement { pickingMode = PickingMode.Ignore };
            tags.AddToClassList("shop-banner-tags");
            _bannerWhen = Text("shop-banner-when", "shop-banner-tag", "");
            _bannerSkins = Text("shop-banner-skins", "shop-banner-tag", "");
            tags.Add(_bannerWhen);
            tags.Add(_bannerSkins);
            head.Add(tags);
            banner.Add(head);

            var pulls = new VisualElement { name = "shop-banner-bar" };
            pulls.AddToClassList("shop-banner-bar");
            // Each call hands back the cost label inside its button so `BindSummon` can set the
            // price text.
            Summon1Button = SummonButton("shop-summon-1", 1, out _cost1);
            Summon10Button = SummonButton("shop-summon-10", 10, out _cost10);
            Summon10Button.AddToClassList("shop-summon-main");
            pulls.Add(Summon1Button);
            pulls.Add(Summon10Button);
            banner.Add(pulls);

            var info = new VisualElement { name = "shop-summon-info" };
            info.AddToClassList("shop-summon-info");
            _summonContent.Add(info);
            info.Add(Text("shop-guarantee-title", "shop-info-title", Loc.T("shop.summon.guarantee")));
            _pityLeft = Text("shop-pity-left", "shop-pity-left", "");
            info.Add(_pityLeft);
            var bar = new VisualElement { name = "shop-pity-bar" };
            bar.AddToClassList("shop-pity-bar");
            _pityFill = new VisualElement { name = "shop-pity-fill", pickingMode = PickingMode.Ignore };
            _pityFill.AddToClassList("shop-pity-fill");
            bar.Add(_pityFill);
            info.Add(bar);
            var counts = new VisualElement();
            counts.AddToClassList("shop-pity-row");
            _pityCount = Text("shop-pity-count", "shop-small", "");
            _pityReset = Text("shop-pity-reset", "shop-small", "");
            counts.Add(_pityCount);
            counts.Add(_pityReset);
            info.Add(counts);

            info.Add(Text("shop-rates-title", "shop-info-title", Loc.T("shop.banner.rates")));
            var grid = new VisualElement { name = "shop-rates-grid" };
            grid.AddToClassList("shop-rates-grid");
            for (var i = 0; i < _rateChips.Length; i++)
            {
                _rateChips[i] = new VisualElement { name = "shop-rate-" + i, pickingMode = PickingMode.Ignore };
                _rateChips[i].AddToClassList("shop-rate-chip");
                _rateName[i] = Text("shop-rate-" + i + "-name", "shop-rate-name", "");
                _rateValue[i] = Text("shop-rate-" + i + "-value", "shop-rate-value", "");
                _rateChips[i].Add(_rateName[i]);
                _rateChips[i].Add(_rateValue[i]);
                grid.Add(_rateChips[i]);
            }
            info.Add(grid);
            RatesButton = new Button(() => RatesClicked?.Invoke()) { name = "shop-summon-rates" };
            RatesButton.enableRichText = false;
            RatesButton.AddToClassList("shop-link");
            info.Add(RatesButton);

            _dupes = Text("shop-summon-dupes", "shop-note", "");
            _x10Note = Text("shop-summon-x10note", "shop-note", Loc.T("shop.summon.x10note"));
            info.Add(_dupes);
            info.Add(_x10Note);

            _summonRetry = new VisualElement { name = "shop-summon-retrybox" };
            _summonRetry.AddToClassList("shop-summon-retrybox");
            _retryTitle = Text("shop-summon-retry-title", "shop-info-title", "");
            _retryText = Text("shop-summon-retry-text", "shop-note", Loc.T("shop.summon.retryText"));
            PullRetryButton = new Button(() => PullRetryClicked?.Invoke())
            { name = "shop-summon-retry", text = Loc.T("shop.pull.retryButton") };
            PullRetryButton.enableRichText = false;
            PullRetryButton.AddToClassList("shop-btn");
            _summonRetry.Add(_retryTitle);
            _summonRetry.Add(_retryText);
            _summonRetry.Add(PullRetryButton);
            info.Add(_summonRetry);
            _summonMessage = Text("shop-summon-message", "shop-summon-message", "");
            info.Add(_summonMessage);

            // Flexible filler that takes the leftover space before the source line.
            var leftover = new VisualElement();
            leftover.style.flexGrow = 1;
            leftover.pickingMode = PickingMode.Ignore;
            info.Add(leftover);
            _source = Text("shop-summon-source", "shop-small", "");
            info.Add(_source);
        }

        /// <summary>
        /// count is captured by the click lambda and also picks the caption; any count other than 1
        /// gets the x10 caption.
        /// </summary>
        Button SummonButton(string name, int count, out Label cost)
        {
            var button = new Button(() => SummonClicked?.Invoke(count)) { name = name };
            button.enableRichText = false;
            button.AddToClassList("shop-summon-btn");
            button.Add(Text(name + "-text", "shop-summon-btn-text",
                Loc.T(count == 1 ? "shop.summon.x1" : "shop.summon.x10")));
            var icon = new VisualElement { pickingMode = PickingMode.Ignore };
            icon.AddToClassList("shop-summon-btn-icon");
            icon.style.backgroundImage = new StyleBackground(ShopArt.Icon);
            button.Add(icon);
            cost = Text(name + "-cost", "shop-summon-btn-text", "");
            button.Add(cost);
            return button;
        }

        /// <summary>
        /// Expects a loaded catalog. With no banner, only the none notice shows and nothing else is
        /// touched.
        /// </summary>
        void BindSummon(ShopFlow flow)
        {
            var shop = flow.Shop;
            var banner = shop.Banners.FirstOrDefault();
            Show(_summonNone, banner == null);
            Show(_summonContent, banner != null);
            if (banner == null) return;
            var me = shop.Me;

            // An empty title falls back to the banner id.
            _bannerTitle.text = banner.Title.Length > 0 ? banner.Title : banner.Id;
            // Permanent banners and banners with no end time (EndsAt 0) show the permanent tag
            // instead of an end date.
            _bannerWhen.text = banner.Permanent || banner.EndsAt == 0
                ? Loc.T("shop.summon.permanent")
                : ShopText.BannerEnds(banner);
            // Counts distinct item ids across the rates, so two rate entries for the same item
            // count once.
            _bannerSkins.text = Loc.T("shop.summon.skins", ("n", banner.Rates.Select(r => r.ItemId).Distinct().Count()));
            DrawArt(banner.ArtKey);

            _cost1.text = ShopText.Gems(banner.CostGems);
            // Ten pulls cost exactly ten single pulls, e.g. 160 gems each gives 1600.
            _cost10.text = ShopText.Gems(banner.CostGems * 10);

            var top = ShopText.Rarity(banner.TopRarity);
            var left = me.PityLeftOf(banner.PityGroup);
            _pityLeft.text = Loc.T("shop.summon.pityLeft", ("rarity", top), ("n", left));
            // Pity is capped at the threshold so the count and bar cannot overflow, e.g. 95 pulls
            // against a threshold of 90 shows 90 / 90 and a full bar.
            var count = Math.Min(me.PityOf(banner.PityGroup), banner.PityThreshold);
            _pityCount.text = count + " / " + banner.PityThreshold;
            _pityReset.text = Loc.T("shop.summon.pityReset", ("rarity", top));
            // A zero threshold gives an empty bar instead of dividing by zero.
            _pityFill.style.width = new Length(
                banner.PityThreshold > 0 ? 100f * count / banner.PityThreshold : 0f, LengthUnit.Percent);
            _pityFill.style.backgroundColor = ShopRarity.Colour(banner.TopRarity);

            // Chips beyond the summary's length are hidden, and summary entries past the fourth
            // are not shown.
            for (var i = 0; i < _rateChips.Length; i++)
            {
                var chip = i < banner.RateSummary.Count ? banner.RateSummary[i] : null;
                Show(_rateChips[i], chip != null);
                if (chip == null) continue;
                // At most one edge class, the one matching the rarity's style class, is switched
                // on and the rest are cleared, so a reused chip drops its previous colour.
                foreach (var cls in new[] { "common", "rare", "epic", "legendary" })
                    _rateChips[i].EnableInClassList("shop-rarity-edge-" + cls,
                        ShopRarity.StyleClass(chip.Rarity) == "shop-rarity-" + cls);
                _rateName[i].text = ShopRarity.Label(chip.Rarity);
                _rateName[i].style.color = ShopRarity.TextColour(chip.Rarity);
                _rateValue[i].text = ShopText.Rate2(chip.Bp);
            }
            RatesButton.text = Loc.T("shop.summon.allRates", ("n", banner.Rates.Count));

            _dupes.text = Loc.T("shop.summon.dupes", ("shards",
                string.Join(" · ", banner.ShardsPerDuplicate.Select(kv =>
                    Loc.T("shop.banner.shardsLine", ("rarity", ShopText.Rarity(kv.Key)), ("shards", kv.Value))))));
            _source.text = Loc.T("shop.summon.source", ("id", banner.Id), ("version", banner.Version));

            // A pending pull shows the retry box and locks both pull buttons until it clears.
            var pending = flow.Pending != null;
            Show(_summonRetry, pending);
            if (pending) _retryTitle.text = Loc.T("shop.summon.retryTitle", ("count", flow.Pending.Count));
            PullRetryButton.SetEnabled(!flow.Busy);
            var ready = !pending && !flow.Busy && !flow.Blocked;
            Summon1Button.SetEnabled(ready);
            Summon10Button.SetEnabled(ready);

            // The debt block message takes precedence over the flow's message.
            var msg = flow.Blocked ? Loc.T("shop.blocked.debt", ("gems", me.DebtGems)) : flow.Message ?? "";
            _summonMessage.text = msg;
            Show(_summonMessage, msg.Length > 0);
        }

        /// <summary>
        /// Rebuilds the banner fan only when the key differs from the last drawn one; an
        /// unrecognised key leaves the fan empty.
        /// </summary>
        void DrawArt(string artKey)
        {
            if (_artKeyDrawn == artKey) return;
            _artKeyDrawn = artKey;
            _artFan.Clear();
            // The only catalog key the client has art for. A key it does not
            // recognise keeps no fan rather than a drawing of another banner.
            if (artKey != "banner_standard") return;
            var cards = new[]
            {
                ("warlock", -6f, "shop-rarity-edge-epic"),
                ("cantor", 0f, "shop-rarity-edge-legendary"),
                ("templar", 6f, "shop-rarity-edge-rare"),
            };
            // Cards tilt -6, 0 and 6 degrees, and the upright middle card gets the extra mid
            // class.
            foreach (var (cls, angle, edge) in cards)
            {
                var card = new VisualElement { pickingMode = PickingMode.Ignore };
                card.AddToClassList("shop-banner-card");
                card.AddToClassList(edge);
                if (angle == 0f) card.AddToClassList("shop-banner-card-mid");
                card.style.rotate = new Rotate(new Angle(angle, AngleUnit.Degree));
                ClassPortraits.Apply(card, cls, CharacterSex.Male);
                _artFan.Add(card);
            }
        }
    }
}
