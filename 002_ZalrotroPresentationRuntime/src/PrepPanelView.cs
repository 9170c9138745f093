/*
 * Builds the build-prep screen once as a UI Toolkit element tree, then repaints parts of it
 * through Bind methods that receive ready-made data: build cards, stats, held items, skill rows,
 * potions, the teammate strip, the detail card and the bottom bar. The constructor keeps a
 * reference to every label and container that a Bind method rewrites, so each Bind call clears and
 * refills only its own section. The view acts on no input itself. Left-click pointer-down handlers
 * on cards and label-buttons raise C# events such as StatStepped or BuildLoaded and stop
 * propagation. The name field's key handler raises NameConfirmed or NameCancelled the same way.
 * The read-only properties expose current texts and child counts of those elements, so callers can
 * inspect what was bound.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Combat;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The build-prep screen as a view. The view owns no rule, no price and
    /// no condition.
    ///
    /// What a row IS is passed in by the controller, so this file names no
    /// content.
    /// </summary>
    public sealed class PrepPanelView
    {
        /// <summary>
        /// Used both as the root element's name and as its USS class, so the stylesheet and queries
        /// can find the screen either way.
        /// </summary>
        public const string RootName = "prep-root";

        /// <summary>The share of screen width the battlefield keeps while prep is open. The fraction is padding, so the cast holds its size; only the centre moves. Shared with the camera, whose ground shifts by the same amount.</summary>
        public const float CameraShiftNdc = 0.36f;

        /// <summary>
        /// A fixed rectangle at x 1519, y 524, 380 wide and 340 tall, published as a constant for
        /// other code; its empty initializer sets nothing further.
        /// </summary>
        public static readonly Rect ChatSlot = new Rect(
            1519, 524, 380, 340)
        {
        };

        /// <summary>The root a screen parents into. The root itself ignores the mouse, so it never walls off the battle.</summary>
        public VisualElement Root { get; }

        /// <summary>
        /// Carries the stat index, 0 to StatCount - 1, and the step, -1 from a minus button or +1
        /// from a plus button.
        /// </summary>
        public event Action<int, int> StatStepped;
        /// <summary>
        /// Carries the Id of the held-item card that was left-clicked.
        /// </summary>
        public event Action<string> HeldItemChosen;
        /// <summary>
        /// The bool is true for the HP card and false for the SP card; the int is one of -10, -1,
        /// +1 or +10 from that card's step buttons.
        /// </summary>
        public event Action<bool, int> PotionStepped;
        /// <summary>
        /// True for the fill-with-HP button, false for the fill-with-SP button.
        /// </summary>
        public event Action<bool> FillClicked;
        public event Action ClearClicked;
        /// <summary>
        /// BuildLoaded carries a card's Key, while BuildOverwritten and BuildDeleted below carry
        /// its Name, so handlers must not mix the two.
        /// </summary>
        public event Action<string> BuildLoaded;
        public event Action<string> BuildOverwritten;
        public event Action<string> BuildDeleted;
        public event Action SaveClicked;
        /// <summary>
        /// Raised by the save button and by Enter in the name field, each passing the field's text
        /// at that moment.
        /// </summary>
        public event Action<string> NameConfirmed;
        public event Action NameCancelled;
        public event Action ReadyClicked;
        public event Action GearClicked;
        /// <summary>
        /// Carries the PlayerId of the strip card that was left-clicked.
        /// </summary>
        public event Action<int> TeammateClicked;
        /// <summary>
        /// Raised by the detail card's close button and by a left click outside an open detail
        /// card; the view does not hide the card itself, so the handler has to call HideDetail.
        /// </summary>
        public event Action DetailClosed;

        /// <summary>
        /// Each of these is built once in the constructor and only rewritten by a Bind or prompt
        /// method afterwards; being readonly, none is ever swapped for a new element.
        /// </summary>
        readonly Label _buildsTitle;
        readonly Label _savedHeader;
        readonly VisualElement _savedList;
        readonly VisualElement _presetList;
        readonly VisualElement _namePrompt;
        readonly TextField _nameField;
        readonly VisualElement _strip;
        readonly VisualElement _detail;
        readonly Label _pointsLeft;
        readonly VisualElement _heldRow;
        readonly ScrollView _skillsGrid;
        readonly Label _hpCount;
        readonly Label _spCount;
        readonly Label _hpEffect;
        readonly Label _spEffect;
        readonly Label _weightText;
        readonly Label _weightCaption;
        readonly VisualElement _weightFill;
        readonly Label _timer;
        readonly Label _phase;
        readonly Label _readyCount;
        readonly Label _readyHint;
        /// <summary>
        /// A Label made by Btn, so it behaves as a button, and BindBar switches its text and ready
        /// class.
        /// </summary>
        readonly Label _readyButton;

        /// <summary>
        /// One row of 20 pip elements per stat; BindStats lights the first Stats[i] of them, so any
        /// value above 20 lights all 20.
        /// </summary>
        readonly VisualElement[][] _pips = new VisualElement[PrepDraft.StatCount][];
        readonly Label[] _statValues = new Label[PrepDraft.StatCount];
        readonly Label[] _statLines = new Label[PrepDraft.StatCount];

        public ScrollView SkillsScroll => _skillsGrid;

        /// <summary>
        /// Returns an overlay that blends from a fully transparent to a fully opaque copy of the
        /// same warm colour. It is added after its scroll view so it draws on top, and it ignores
        /// picking so wheel and clicks still reach the list under it.
        /// </summary>
        static VisualElement ScrollFade()
        {
            VisualElement f = new()
            {
                name = "prep-scroll-fade",
                pickingMode = PickingMode.Ignore,
            };
            f.AddToClassList("prep-scroll-fade");
            f.style.backgroundImage = new StyleBackground(
                UiTextures.VerticalGradient(new Color32(246, 234, 214, 0), new Color32(246, 234, 214, 255)));
            return f;
        }
        /// <summary>
        /// Both checks read the inline display style this class sets, Flex or None, not what a
        /// stylesheet might resolve.
        /// </summary>
        public bool IsNamePromptOpen => _namePrompt.style.display == DisplayStyle.Flex;
        public bool IsDetailOpen => _detail.style.display == DisplayStyle.Flex;
        public string NameFieldValue => _nameField.value;
        public TextField NameField => _nameField;

        /// <summary>
        /// This counts the empty-list label too, so it reads 1 after BindBuilds with no saved
        /// builds.
        /// </summary>
        public int SavedCardCount => _savedList.childCount;
        public int PresetCardCount => _presetList.childCount;
        /// <summary>
        /// Counts elements carrying the prep-mate class rather than all children, so anything else
        /// inside the strip is not counted.
        /// </summary>
        public int StripCardCount => _strip.Query(null, "prep-mate").ToList().Count;
        public int HeldCardCount => _heldRow.childCount;
        /// <summary>
        /// Skill cards sit two to a line container, so the child count of the grid would count
        /// lines; the class query counts the cards.
        /// </summary>
        public int SkillRowCount => _skillsGrid.Query(null, "prep-skill-row").ToList().Count;

        public string TimerText => _timer.text;
        public string ReadyCountText => _readyCount.text;
        public string ReadyButtonText => _readyButton.text;
        public string PointsLeftText => _pointsLeft.text;
        /// <summary>
        /// Both indexers expect 0 to StatCount - 1 and read the labels BindStats last filled.
        /// </summary>
        public string StatLineText(int i) { return _statLines[i].text; }
        public string StatValueText(int i) { return _statValues[i].text; }
        public string WeightTextValue => _weightText.text;

        public string HpCountText => _hpCount.text;

        public string SpCountText => _spCount.text;

        public string BuildsTitleText => _buildsTitle.text;

        // ------------------------------------------------------------------
        // Construction
        // ------------------------------------------------------------------

        public PrepPanelView()
        {
            // The root ignores picking so clicks on empty screen fall through to the battle;
            // events from its children still bubble up to it, which the detail-close handler below
            // relies on.
            Root = new VisualElement { name = RootName, pickingMode = PickingMode.Ignore };
            Root.AddToClassList(RootName);

            // ---- Left column: builds ----
            VisualElement builds = Panel("prep-builds", "prep-builds");
            VisualElement bHead = Row("prep-col-head");
            _buildsTitle = Text("prep-builds-title", "", "font-title", "prep-title");
            bHead.Add(UiPanelDecor.Header(_buildsTitle));
            builds.Add(bHead);

            // Created empty here; BindBuilds writes its text, and it is placed inside the builds
            // scroll below rather than in the column head.
            _savedHeader = Text("prep-saved-header", "", "font-body", "prep-sub");

            _namePrompt = new VisualElement { name = "prep-name-prompt" };
            _namePrompt.AddToClassList("prep-name-prompt");
            _namePrompt.Add(Text("prep-name-label", Loc.T("prep.name.label"), "font-body", "prep-sub"));

            // maxLength caps a build name at 24 characters, and isDelayed false keeps value
            // current on every keystroke, so NameFieldValue and the Enter handler see what is
            // typed.
            _nameField = new TextField { name = "prep-name-field", maxLength = 24, isDelayed = false };
            _nameField.AddToClassList("chat-field");
            _nameField.AddToClassList("font-body");
            // Registered in the trickle-down phase so the handler runs before the field's own
            // inner elements handle the key, letting Enter and Escape be stopped early.
            _nameField.RegisterCallback<KeyDownEvent>(OnNameKey, TrickleDown.TrickleDown);
            _namePrompt.Add(_nameField);

            VisualElement nameButtons = Row("prep-name-buttons");
            nameButtons.Add(Btn("prep-name-cancel", Loc.T("prep.name.cancel"), () => NameCancelled?.Invoke(), "prep-btn"));
            nameButtons.Add(Btn("prep-name-save", Loc.T("prep.name.save"), () => NameConfirmed?.Invoke(_nameField.value), "prep-btn", "prep-btn-gold"));
            _namePrompt.Add(nameButtons);
            // Hidden until ShowNamePrompt sets it to Flex.
            _namePrompt.style.display = DisplayStyle.None;
            builds.Add(_namePrompt);

            // The builds column scrolls on its own, so a nine-card list cannot
            // push the article shop off the bottom. The fade over it says the
            // column reads on.
            VisualElement buildsWrap = new()
            {
                name = "prep-builds-wrap",
                pickingMode = PickingMode.Ignore,
            };
            // The wrap holds the scroll and its fade as siblings, so the fade stays fixed while
            // the list moves under it.
            buildsWrap.AddToClassList("prep-builds-wrap");
            ScrollView buildsScroll = new(ScrollViewMode.Vertical)
            {
                name = "prep-builds-scroll",
                horizontalScrollerVisibility = ScrollerVisibility.Hidden,
            };
            buildsScroll.AddToClassList("prep-builds-scroll");
            buildsScroll.Add(_savedHeader);
            // The list ignores picking; each build card sets Position picking itself in BuildCard.
            _savedList = new VisualElement { name = "prep-saved-list", pickingMode = PickingMode.Ignore };
            _savedList.AddToClassList("prep-list");
            buildsScroll.Add(_savedList);
            buildsScroll.Add(Text("prep-presets-header", Loc.T("prep.presets.header"), "font-body", "prep-sub", "prep-sub-gap"));
            _presetList = new VisualElement { name = "prep-preset-list", pickingMode = PickingMode.Ignore };
            _presetList.AddToClassList("prep-list");
            buildsScroll.Add(_presetList);
            buildsWrap.Add(buildsScroll);
            buildsWrap.Add(ScrollFade());
            builds.Add(buildsWrap);

            // The held-item section sits below the scroll, outside it, so it stays in view however
            // long the build lists grow.
            builds.Add(SectionHead("prep-held-head", Loc.T("prep.held.title"), Loc.T("prep.held.sub")));
            _heldRow = Row("prep-held-row");
            builds.Add(_heldRow);

            Root.Add(builds);

            // ---- Bottom strip: the other players ----
            _strip = new VisualElement { name = "prep-strip" };
            // BindStrip hides this strip entirely when there are no teammates.
            _strip.AddToClassList("hud-panel");
            _strip.AddToClassList("prep-strip");
            UiPanelDecor.AddTrim(_strip);
            Root.Add(_strip);

            // ---- Middle column: stats + skills ----
            VisualElement centre = Panel("prep-centre", "prep-centre");

            // Column head: title, subtitle and the points-left label that BindStats fills.
            VisualElement statHead = Row("prep-stat-head");
            statHead.Add(UiPanelDecor.Header(Text("prep-stats-title", Loc.T("prep.stats.title"), "font-title", "prep-title")));
            statHead.Add(Text("prep-stats-sub", Loc.T("prep.stats.sub"), "font-body", "prep-sub", "prep-grow"));
            _pointsLeft = Text("prep-points-left", "", "font-title", "prep-points");
            statHead.Add(_pointsLeft);
            centre.Add(statHead);

            // One block per stat: key, minus button, value, plus button, 20 pips and a line of
            // derived text underneath.
            for (int i = 0; i < PrepDraft.StatCount; i++)
            {
                // A copy of the loop variable for the lambdas; a C# for-loop shares one i across
                // iterations, so capturing i would make every button report StatCount.
                int index = i;
                VisualElement block = new() { pickingMode = PickingMode.Ignore };
                block.AddToClassList("prep-stat-block");
                VisualElement sRow = Row("prep-stat-row");
                sRow.Add(Text("prep-stat-key-" + i, PrepDraft.StatKeys[i], "font-title", "prep-stat-key"));
                // The minus is the typographic sign, used only as button text.
                sRow.Add(Btn("prep-stat-minus-" + i, "−", () => StatStepped?.Invoke(index, -1), "prep-step"));
                // Shows 1 until the first BindStats call.
                _statValues[i] = Text("prep-stat-value-" + i, "1", "font-title", "prep-stat-value");
                sRow.Add(_statValues[i]);
                sRow.Add(Btn("prep-stat-plus-" + i, "+", () => StatStepped?.Invoke(index, 1), "prep-step"));

                VisualElement pips = new() { pickingMode = PickingMode.Ignore };
                pips.AddToClassList("prep-pips");
                // The pip count is fixed at 20 here and does not follow any stat maximum.
                _pips[i] = new VisualElement[20];
                for (int p = 0; p < 20; p++)
                {
                    VisualElement pip = new() { pickingMode = PickingMode.Ignore };
                    pip.AddToClassList("prep-pip");
                    pips.Add(pip);
                    _pips[i][p] = pip;
                }
                sRow.Add(pips);
                block.Add(sRow);

                _statLines[i] = Text("prep-stat-line-" + i, "", "font-body", "prep-stat-line");
                block.Add(_statLines[i]);
                centre.Add(block);
            }

            centre.Add(SectionHead("prep-skills-head", Loc.T("prep.skills.title"), Loc.T("prep.skills.sub")));
            // The vertical scroller is always shown, so the scrollbar is visible even when the
            // skills fit.
            _skillsGrid = new ScrollView(ScrollViewMode.Vertical)
            {
                name = "prep-skills-grid",
                horizontalScrollerVisibility = ScrollerVisibility.Hidden,
                verticalScrollerVisibility = ScrollerVisibility.AlwaysVisible,
            };
            _skillsGrid.AddToClassList("prep-skills-grid");

            // Skills are not paged, so nine rows overflowed past the bottom of
            // the panel and were cut off. The list scrolls inside a wrap, and
            // the same fade as the column has tells the player cards are left,
            // because the scrollbar alone is easy to miss.
            VisualElement skillsWrap = new()
            {
                name = "prep-skills-wrap",
                pickingMode = PickingMode.Ignore,
            };
            skillsWrap.AddToClassList("prep-skills-wrap");
            skillsWrap.Add(_skillsGrid);
            skillsWrap.Add(ScrollFade());
            centre.Add(skillsWrap);
            Root.Add(centre);

            // ---- Detail card (hidden). Sits over the centre column. ----
            _detail = new VisualElement { name = "prep-detail" };
            // Added after the centre column, so in UI Toolkit's draw order it paints above it.
            _detail.AddToClassList("hud-panel");
            _detail.AddToClassList("prep-detail");
            UiPanelDecor.AddTrim(_detail);
            _detail.style.display = DisplayStyle.None;
            Root.Add(_detail);

            // A click that lands while the detail card is up and is not
            // consumed by anything with a reader closes it as it bubbles up to
            // the root. Opening the same card or another one lands on its
            // reader, which stops the event, so this never fires for those.
            Root.RegisterCallback<PointerDownEvent>(evt =>
            {
                // Only a left press with the detail card open can close it; any other press is
                // ignored.
                if (evt.button != 0 || !IsDetailOpen)
                {
                    return;
                }

                // Walks from the element hit up through its parents; if the card itself is an
                // ancestor, the press was inside the card. For example, a press on a detail stat
                // chip reaches _detail and returns, while a press on the empty centre panel climbs
                // to the root without meeting it.
                for (VisualElement hit = evt.target as VisualElement; hit != null; hit = hit.parent)
                {
                    if (ReferenceEquals(hit, _detail))
                    {
                        return;
                    }
                }

                // Only raises the event; hiding is left to the handler through HideDetail.
                DetailClosed?.Invoke();
            });

            // ---- Right column: potions ----
            VisualElement potions = Panel("prep-potions", "prep-potions");
            VisualElement pHead = Row("prep-col-head");
            pHead.Add(UiPanelDecor.Header(Text("prep-potions-title", Loc.T("prep.potions.title"), "font-title", "prep-title")));
            pHead.Add(Text("prep-potions-sub", Loc.T("prep.potions.sub"), "font-body", "prep-sub", "prep-right"));
            potions.Add(pHead);

            // PotionCard hands back the count and effect labels through out parameters, which is
            // how these readonly fields get assigned from a helper.
            potions.Add(PotionCard(true, out _hpCount, out _hpEffect));
            potions.Add(PotionCard(false, out _spCount, out _spEffect));

            _weightCaption = Text("prep-weight-caption", "", "font-body", "prep-sub", "prep-weight-caption");
            potions.Add(_weightCaption);
            // The bar holds the fill, whose width BindPotions sets, and a text drawn over it.
            VisualElement bar = new() { name = "prep-weight-bar", pickingMode = PickingMode.Ignore };
            bar.AddToClassList("prep-weight-bar");
            _weightFill = new VisualElement { name = "prep-weight-fill", pickingMode = PickingMode.Ignore };
            _weightFill.AddToClassList("prep-weight-fill");
            bar.Add(_weightFill);
            _weightText = Text("prep-weight-text", "", "font-body", "prep-weight-text");
            bar.Add(_weightText);
            potions.Add(bar);

            // Fill buttons pass true for HP and false for SP; clear has its own event.
            VisualElement fill = Row("prep-fill-row");
            fill.Add(Btn("prep-fill-hp", Loc.T("prep.fill.hp"), () => FillClicked?.Invoke(true), "prep-btn"));
            fill.Add(Btn("prep-fill-sp", Loc.T("prep.fill.sp"), () => FillClicked?.Invoke(false), "prep-btn"));
            fill.Add(Btn("prep-clear", Loc.T("prep.fill.clear"), () => ClearClicked?.Invoke(), "prep-btn"));
            potions.Add(fill);
            Root.Add(potions);

            // ---- Bottom bar ----
            VisualElement bottom = Panel("prep-bar", "prep-bar");
            // Also styled as a row, so timer, ready info and the buttons lay out side by side.
            bottom.AddToClassList("prep-bar-row");

            VisualElement timer = new() { pickingMode = PickingMode.Ignore };
            timer.AddToClassList("prep-timer-box");
            // Shows 0:00 until the first BindBar call.
            _timer = Text("prep-timer", "0:00", "font-title", "prep-timer");
            _phase = Text("prep-phase", "", "font-body", "prep-sub", "prep-center-text");
            timer.Add(_timer);
            timer.Add(_phase);
            bottom.Add(timer);

            VisualElement ready = new() { pickingMode = PickingMode.Ignore };
            ready.AddToClassList("prep-grow");
            _readyCount = Text("prep-ready-count", "", "font-title", "prep-ready-count");
            _readyHint = Text("prep-ready-hint", "", "font-body", "prep-sub");
            ready.Add(_readyCount);
            ready.Add(_readyHint);
            bottom.Add(ready);

            bottom.Add(Btn("prep-save-build", Loc.T("prep.bar.save"), () => SaveClicked?.Invoke(), "prep-btn", "prep-btn-big"));
            // Kept as a field because BindBar swaps its text between ready and undo.
            _readyButton = Btn("prep-ready", Loc.T("prep.bar.ready.button"), () => ReadyClicked?.Invoke(), "prep-btn", "prep-ready-btn");
            bottom.Add(_readyButton);
            // Made with empty text; PressFeedback.AddGearIcon supplies its look.
            Label gear = Btn("prep-gear", "", () => GearClicked?.Invoke(), "prep-btn", "prep-gear");
            PressFeedback.AddGearIcon(gear);
            bottom.Add(gear);
            Root.Add(bottom);
        }

        // ------------------------------------------------------------------
        // Refresh
        // ------------------------------------------------------------------

        public void BindBuilds(string className, int savedCount, IReadOnlyList<PrepBuildCard> saved, IReadOnlyList<PrepBuildCard> presets, string activeKey)
        {
            // Loc.T fills named placeholders; the title takes the class name, the header the saved
            // count and the class.
            _buildsTitle.text = Loc.T("prep.builds.title", ("class", className));
            _savedHeader.text = Loc.T("prep.saved.header", ("n", savedCount), ("class", className));

            // Each call throws away the old cards with their handlers and builds new ones from the
            // lists given.
            _savedList.Clear();
            // With no saved builds, a placeholder label fills the list; presets get no such
            // placeholder.
            if (saved.Count == 0)
            {
                _savedList.Add(Text("prep-saved-empty", Loc.T("prep.saved.empty"), "font-body", "prep-sub", "prep-empty"));
            }

            foreach (PrepBuildCard c in saved)
            {
                // A card is highlighted when its Key equals activeKey; the same test runs for
                // presets, so whichever list holds the active key shows it.
                _savedList.Add(BuildCard(c, c.Key == activeKey));
            }

            _presetList.Clear();
            foreach (PrepBuildCard c in presets)
            {
                _presetList.Add(BuildCard(c, c.Key == activeKey));
            }
        }

        public void BindStats(PrepDraft draft, PrepDerived derived)
        {
            // Points left are shown against the controller's TotalBudget constant.
            _pointsLeft.text = Loc.T("prep.points.left", ("n", draft.PointsLeft), ("budget", PrepPanelController.TotalBudget));
            for (int i = 0; i < PrepDraft.StatCount; i++)
            {
                // Invariant culture keeps the digits in one fixed format whatever the player's
                // locale.
                _statValues[i].text = draft.Stats[i].ToString(CultureInfo.InvariantCulture);
                // Assumes derived.StatLines has an entry per stat in the same order as
                // draft.Stats.
                _statLines[i].text = derived.StatLines[i];
                // Every pip is set on or off each call, so lowering a stat dims pips too. For a
                // stat of 7, pips 0 to 6 get prep-pip-on and 7 to 19 lose it.
                for (int p = 0; p < _pips[i].Length; p++)
                {
                    if (p < draft.Stats[i])
                    {
                        _pips[i][p].AddToClassList("prep-pip-on");
                    }
                    else
                    {
                        _pips[i][p].RemoveFromClassList("prep-pip-on");
                    }
                }
            }
        }

        public void BindHeldItems(IReadOnlyList<PrepHeldCard> cards, string selectedId)
        {
            // Rebuilds the whole row on each call; the card whose Id equals selectedId gets the
            // selected class.
            _heldRow.Clear();
            foreach (PrepHeldCard c in cards)
            {
                // Cards take Position picking so they can be clicked, while their text children
                // ignore it and pass presses up to the card.
                VisualElement card = new() { name = "prep-held-" + c.Id, pickingMode = PickingMode.Position };
                card.AddToClassList("prep-held-card");
                if (c.Id == selectedId)
                {
                    card.AddToClassList("prep-card-on");
                }

                // Copied so each card's lambda raises its own Id.
                string id = c.Id;
                card.RegisterCallback<PointerDownEvent>(evt =>
                {
                    if (evt.button == 0)
                    {
                        // Stopping the event keeps it from reaching the root, so choosing an item
                        // does not also close an open detail card.
                        HeldItemChosen?.Invoke(id);
                        evt.StopPropagation();
                    }
                });

                VisualElement top = Row("prep-held-top");
                top.Add(Text(null, c.Name, "font-title", "prep-held-name", "prep-grow"));
                // Cards flagged IsDefault show an extra default tag after the name.
                if (c.IsDefault)
                {
                    top.Add(Text(null, Loc.T("prep.held.default"), "font-body", "prep-tag"));
                }

                card.Add(top);
                card.Add(Text(null, c.Desc, "font-body", "prep-held-desc"));
                _heldRow.Add(card);
            }
        }

        public void BindSkills(IReadOnlyList<PrepSkillRow> rows)
        {
            // Clears the ScrollView's content container, where the rows live, not the scroll
            // view's own parts.
            _skillsGrid.contentContainer.Clear();
            VisualElement line = null;
            int count = 0;
            foreach (PrepSkillRow r in rows)
            {
                // Starts a new line on every even count, so rows 0 and 1 share the first line, 2
                // and 3 the second, and with five rows the last line holds one card. The first row
                // always creates a line, so line is set before use.
                if (count++ % 2 == 0)
                {
                    line = new VisualElement { pickingMode = PickingMode.Ignore };
                    line.AddToClassList("prep-skill-line");
                    _skillsGrid.contentContainer.Add(line);
                }

                VisualElement card = new() { pickingMode = PickingMode.Ignore };
                card.AddToClassList("prep-skill-row");
                // KindClass adds the row's own style class on top of the shared skill-row class.
                card.AddToClassList(r.KindClass);

                VisualElement top = Row("prep-skill-top");
                // A row without a key hides its key cell.
                Label key = Text(null, r.Key, "font-title", "prep-skill-key");
                // Null or empty keys both hide the cell, so the name moves left.
                if (string.IsNullOrEmpty(r.Key))
                {
                    key.style.display = DisplayStyle.None;
                }
                top.Add(key);
                top.Add(Text(null, r.Name, "font-title", "prep-skill-name", "prep-grow"));
                top.Add(Text(null, r.Sp, "font-body", "prep-skill-sp"));
                card.Add(top);
                card.Add(Text(null, r.Desc, "font-body", "prep-skill-desc"));
                line.Add(card);
            }
        }

        public void BindPotions(PrepDraft draft, in PrepStatPreview.Readout readout, PrepWeightState weight)
        {
            // Counts come from the draft; heal and restore amounts come from the preview readout.
            _hpCount.text = draft.HpPotions.ToString(CultureInfo.InvariantCulture);
            _spCount.text = draft.SpPotions.ToString(CultureInfo.InvariantCulture);
            // Stat indexes here are 2 for vit, 3 for int and 0 for str, the same order BindDetail
            // lists as Str, Agi, Vit, IntStat, Dex.
            _hpEffect.text = Loc.T("prep.potion.hp.effect", ("n", readout.HpPotionHeal), ("vit", draft.Stats[2]));
            _spEffect.text = Loc.T("prep.potion.sp.effect", ("n", readout.SpPotionRestore), ("int", draft.Stats[3]));
            _weightCaption.text = Loc.T("prep.weight.caption", ("hp", draft.HpPotions), ("sp", draft.SpPotions), ("str", draft.Stats[0]));
            _weightText.text = weight.Text;
            // The fraction becomes a percentage width; a fraction of 0.45 gives a 45% fill.
            _weightFill.style.width = Length.Percent(weight.Fraction * 100f);
            // The over class is removed or added each call, so the bar returns to normal once the
            // load fits again.
            if (weight.Fits)
            {
                _weightFill.RemoveFromClassList("prep-weight-over");
            }
            else
            {
                _weightFill.AddToClassList("prep-weight-over");
            }
        }

        public void BindStrip(
            IReadOnlyList<PrepTeammate> teammates,
            Func<string, string> abbreviationOf,
            Func<string, string> classNameOf,
            Func<string, string> heldNameOf)
        {
            // Everything in the strip, trim included, is removed and rebuilt on each call.
            _strip.Clear();
            // With no teammates the strip is hidden and the root gets prep-solo, which lets the
            // stylesheet lay the screen out for a single player.
            bool solo = teammates.Count == 0;
            _strip.style.display = solo ? DisplayStyle.None : DisplayStyle.Flex;
            Root.EnableInClassList("prep-solo", solo);
            foreach (PrepTeammate t in teammates)
            {
                // Copied for the click lambda so each card raises its own player id.
                int id = t.PlayerId;
                VisualElement card = new() { name = "prep-mate-" + id, pickingMode = PickingMode.Position };
                card.AddToClassList("prep-mate");
                if (!t.Connected)
                {
                    card.AddToClassList("prep-mate-off");
                }
                // Left presses raise TeammateClicked and stop there, so opening a teammate never
                // counts as a click outside the detail card.
                card.RegisterCallback<PointerDownEvent>(evt =>
                {
                    if (evt.button == 0)
                    {
                        TeammateClicked?.Invoke(id);
                        evt.StopPropagation();
                    }
                });

                // The abbreviation is the disc's text until a portrait is applied.
                Label disc = Text(null, abbreviationOf(t.ClassId), "font-title", "prep-mate-disc");
                // The portrait is the class's own figure, drawn in the disc so
                // the cell reads as who it is. The letters stay behind as the
                // fallback for a class whose portrait did not load.
                if (ClassPortraits.Apply(disc, t.ClassId, t.Sex))
                {
                    // Apply returned true, so the portrait shows and the letters are cleared; on
                    // false they stay.
                    disc.text = "";
                }

                VisualElement side = new() { pickingMode = PickingMode.Ignore };
                side.AddToClassList("prep-mate-side");
                side.Add(disc);
                side.Add(Text(null, classNameOf(t.ClassId), "font-body", "prep-mate-class"));
                card.Add(side);

                VisualElement info = new() { pickingMode = PickingMode.Ignore };
                info.AddToClassList("prep-grow");
                VisualElement top = Row("prep-mate-top");
                top.Add(Text(null, t.Nickname, "font-body", "prep-mate-name"));
                info.Add(top);
                // Before a teammate has shared a build, the item line reads as still choosing
                // instead of an item name.
                info.Add(Text(null, t.HasShare ? heldNameOf(t.HeldItemId) : Loc.T("prep.mate.choosing"), "font-body", "prep-mate-item"));

                VisualElement chips = Row("prep-mate-chips");
                // A disconnected teammate shows only the reconnect countdown, and never potion
                // counts, even if a build was shared.
                if (!t.Connected)
                {
                    chips.Add(Text("prep-mate-reconnect-" + id, Loc.T("prep.mate.reconnecting", ("time", PrepTeamStripModel.Clock(t.ReconnectSeconds))), "font-body", "prep-chip-warn"));
                }
                else if (t.HasShare)
                {
                    chips.Add(Text(null, Loc.T("prep.mate.hp", ("n", t.HpPotions)), "font-body", "prep-chip", "prep-chip-hp"));
                    chips.Add(Text(null, Loc.T("prep.mate.sp", ("n", t.SpPotions)), "font-body", "prep-chip", "prep-chip-sp"));
                }

                if (t.Ready)
                {
                    // Inserted at index 0 so the ready tag comes before any other chip on the
                    // card.
                    chips.Insert(0, Text("prep-mate-ready-" + id, Loc.T("prep.mate.ready"), "font-body", "prep-ready-tag"));
                }

                info.Add(chips);
                card.Add(info);
                _strip.Add(card);
            }

            // Repeats the trim the constructor added, after the cards, in the same way BindDetail
            // does after its own Clear.
            UiPanelDecor.AddTrim(_strip);
        }

        /// <summary>
        /// Fills and shows the teammate detail card: portrait, class and name, the shared build
        /// (five stats), held item, max HP/SP and potion capacity. The close button raises
        /// <see cref="DetailClosed"/>.
        /// </summary>
        public void BindDetail(PrepTeammate m, string className, string abbreviation, string heldItemName,
            string maxHp, string maxSp, string maxPotions)
        {
            // Cleared and re-trimmed first so repeated opens do not stack old content.
            _detail.Clear();
            UiPanelDecor.AddTrim(_detail);

            VisualElement head = Row("prep-detail-head");
            Label disc = Text("prep-detail-disc", abbreviation, "font-title", "prep-mate-disc");
            // Same portrait rule as the strip: on success the letters are cleared.
            if (ClassPortraits.Apply(disc, m.ClassId, m.Sex))
            {
                disc.text = "";
            }
            head.Add(disc);
            VisualElement names = new() { pickingMode = PickingMode.Ignore };
            names.AddToClassList("prep-grow");
            names.Add(Text("prep-detail-name", m.Nickname, "font-title", "prep-title"));
            names.Add(Text("prep-detail-class", className, "font-body", "prep-sub"));
            head.Add(names);
            // The close button's handler stops the press, so it does not also reach the root's
            // outside-click check.
            head.Add(Btn("prep-detail-close", "×", () => DetailClosed?.Invoke(), "prep-btn", "prep-btn-small"));
            _detail.Add(head);

            // Five values in a fixed order, each labelled by the StatKeys entry at the same index,
            // so StatKeys must hold at least five keys in that order.
            int[] stats = { m.Build.Str, m.Build.Agi, m.Build.Vit, m.Build.IntStat, m.Build.Dex };
            VisualElement statRow = Row("prep-detail-stats");
            for (int i = 0; i < stats.Length; i++)
            {
                statRow.Add(Text("prep-detail-stat-" + i, PrepDraft.StatKeys[i] + " " + stats[i], "font-body", "prep-chip"));
            }
            _detail.Add(statRow);

            _detail.Add(Text("prep-detail-held", heldItemName, "font-body", "prep-mate-item"));
            VisualElement chips = Row("prep-detail-chips");
            // Max HP, max SP and capacity arrive as ready-made strings; only the HP and SP
            // prefixes are added here.
            chips.Add(Text("prep-detail-hp", "HP " + maxHp, "font-body", "prep-chip", "prep-chip-hp"));
            chips.Add(Text("prep-detail-sp", "SP " + maxSp, "font-body", "prep-chip", "prep-chip-sp"));
            chips.Add(Text("prep-detail-potions", Loc.T("prep.mate.hp", ("n", m.HpPotions)), "font-body", "prep-chip", "prep-chip-hp"));
            chips.Add(Text("prep-detail-potions-sp", Loc.T("prep.mate.sp", ("n", m.SpPotions)), "font-body", "prep-chip", "prep-chip-sp"));
            chips.Add(Text("prep-detail-capacity", maxPotions, "font-body", "prep-chip"));
            _detail.Add(chips);

            // Shown last, after all content is in place.
            _detail.style.display = DisplayStyle.Flex;
        }

        public void HideDetail() { _detail.style.display = DisplayStyle.None; }

        public void BindBar(in PrepBarState bar)
        {
            _timer.text = bar.Timer;
            _phase.text = bar.Phase;
            _readyCount.text = bar.ReadyCount;
            _readyHint.text = bar.ReadyHint;
            // The ready button reads as undo while the player is ready, and the ready-on class is
            // kept in step with the same flag.
            _readyButton.text = bar.SelfReady ? Loc.T("prep.bar.ready.undo") : Loc.T("prep.bar.ready.button");
            if (bar.SelfReady)
            {
                _readyButton.AddToClassList("prep-ready-on");
            }
            else
            {
                _readyButton.RemoveFromClassList("prep-ready-on");
            }
        }

        // ------------------------------------------------------------------
        // The name prompt
        // ------------------------------------------------------------------

        public void ShowNamePrompt(string defaultName)
        {
            _namePrompt.style.display = DisplayStyle.Flex;
            // A null default becomes an empty field.
            _nameField.value = defaultName ?? "";
            // Focus and select-all are scheduled on the field after a delay of 1 ms instead of run
            // at once, after the prompt has just been set to display. Selecting all lets typing
            // replace the default name.
            _nameField.schedule.Execute(() =>
            {
                _nameField.Focus();
                _nameField.SelectAll();
            }).ExecuteLater(1);
        }

        public void HideNamePrompt()
        {
            _namePrompt.style.display = DisplayStyle.None;
            // Dropping focus means keys stop going to the field once the prompt is hidden.
            _nameField.Blur();
        }

        void OnNameKey(KeyDownEvent evt)
        {
            // Enter saves and Escape cancels. Letting these through would let
            // the WASD and Enter-to-chat handlers fire while the field has
            // focus.
            if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
            {
                // Both calls are made so the key neither travels further nor gets its default
                // handling; other keys pass on to the field as usual.
                evt.StopPropagation();
                evt.PreventDefault();
                NameConfirmed?.Invoke(_nameField.value);
            }
            else if (evt.keyCode == KeyCode.Escape)
            {
                evt.StopPropagation();
                evt.PreventDefault();
                NameCancelled?.Invoke();
            }
        }

        // ------------------------------------------------------------------
        // Build helpers
        // ------------------------------------------------------------------

        VisualElement BuildCard(PrepBuildCard c, bool active)
        {
            // The element name carries the build key, so each card can be found by its key.
            VisualElement card = new() { name = "prep-build-" + c.Key, pickingMode = PickingMode.Position };
            card.AddToClassList("prep-build-card");
            if (active)
            {
                card.AddToClassList("prep-card-on");
            }

            // Copied so the lambdas below keep this card's key and name.
            string key = c.Key;
            string name = c.Name;
            card.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.button == 0)
                {
                    // Stopping here keeps the load click from reaching the root's detail-close
                    // check.
                    BuildLoaded?.Invoke(key);
                    evt.StopPropagation();
                }
            });

            VisualElement top = Row("prep-build-top");
            top.Add(Text(null, c.Name, "font-body", "prep-build-name", "prep-grow"));
            if (c.Saved)
            {
                // The overwrite and delete buttons sit inside the card, but Btn stops each press,
                // so pressing one never also loads the build.
                top.Add(Btn("prep-overwrite-" + name, Loc.T("prep.build.overwrite"), () => BuildOverwritten?.Invoke(name), "prep-btn", "prep-btn-small"));
                top.Add(Btn("prep-delete-" + name, "×", () => BuildDeleted?.Invoke(name), "prep-btn", "prep-btn-small"));
            }

            card.Add(top);

            VisualElement stats = Row("prep-build-stats");
            // Expects c.Stats to hold at least StatCount values in StatKeys order.
            for (int i = 0; i < PrepDraft.StatCount; i++)
            {
                VisualElement chip = new() { pickingMode = PickingMode.Ignore };
                chip.AddToClassList("prep-build-stat");
                chip.Add(Text(null, PrepDraft.StatKeys[i], "font-body", "prep-sub"));
                chip.Add(Text(null, c.Stats[i].ToString(CultureInfo.InvariantCulture), "font-title", "prep-build-stat-value"));
                stats.Add(chip);
            }
            card.Add(stats);
            // The summary line goes last, under the stat chips.
            card.Add(Text(null, c.Summary, "font-body", "prep-sub"));
            return card;
        }

        VisualElement PotionCard(bool hp, out Label count, out Label effect)
        {
            // The one flag picks names, classes, labels and which event value the step buttons
            // send.
            VisualElement card = new() { name = hp ? "prep-potion-hp" : "prep-potion-sp", pickingMode = PickingMode.Ignore };
            card.AddToClassList("prep-potion-card");
            card.AddToClassList(hp ? "prep-potion-hp" : "prep-potion-sp");

            VisualElement top = Row("prep-potion-top");
            count = Text(hp ? "prep-hp-count" : "prep-sp-count", "0", "font-title", "prep-potion-count");
            top.Add(count);
            VisualElement names = new() { pickingMode = PickingMode.Ignore };
            names.AddToClassList("prep-grow");
            names.Add(Text(null, Loc.T(hp ? "prep.potion.hp" : "prep.potion.sp"), "font-title", hp ? "prep-potion-name-hp" : "prep-potion-name-sp"));
            effect = Text(null, "", "font-body", "prep-sub");
            names.Add(effect);
            top.Add(names);
            card.Add(top);

            VisualElement steps = Row("prep-potion-steps");
            // Each step button raises PotionStepped with this card's flag and its own amount;
            // limits are not applied here.
            steps.Add(Btn(null, "−10", () => PotionStepped?.Invoke(hp, -10), "prep-step", "prep-step-small"));
            steps.Add(Btn(null, "−1", () => PotionStepped?.Invoke(hp, -1), "prep-step", "prep-step-small"));
            steps.Add(Btn(null, "+1", () => PotionStepped?.Invoke(hp, 1), "prep-step", "prep-step-small"));
            steps.Add(Btn(null, "+10", () => PotionStepped?.Invoke(hp, 10), "prep-step", "prep-step-small"));
            card.Add(steps);
            return card;
        }

        // ------------------------------------------------------------------
        // Factories
        // ------------------------------------------------------------------

        static VisualElement Panel(string name, string cls)
        {
            // Panels keep the default Position picking, so they catch presses and keep them from
            // the battle, and a press on empty panel space reaches the root as a click outside the
            // detail card.
            VisualElement e = new() { name = name };
            e.AddToClassList("hud-panel");
            e.AddToClassList("prep-panel");
            e.AddToClassList(cls);
            UiPanelDecor.AddTrim(e);
            return e;
        }

        static VisualElement Row(string cls)
        {
            // Rows ignore picking so they only arrange children and never catch presses.
            VisualElement e = new() { pickingMode = PickingMode.Ignore };
            e.AddToClassList("prep-row");
            e.AddToClassList(cls);
            return e;
        }

        static VisualElement SectionHead(string name, string title, string sub)
        {
            VisualElement row = Row("prep-section-head");
            row.Add(Text(name, title, "font-title", "prep-section-title"));
            row.Add(Text(null, sub, "font-body", "prep-sub"));
            return row;
        }

        internal static Label Text(string name, string text, params string[] classes)
        {
            // Rich text is off, so names, descriptions and nicknames show any tag text literally
            // instead of styling it.
            Label l = new(text) { pickingMode = PickingMode.Ignore, enableRichText = false };
            if (name != null)
            {
                l.name = name;
            }

            foreach (string c in classes)
            {
                l.AddToClassList(c);
            }

            return l;
        }

        static Label Btn(string name, string text, Action clicked, params string[] classes)
        {
            // Text already adds font-body and sets Ignore; the classes and Position picking added
            // after turn the label into something clickable.
            Label l = Text(name, text, "font-body");
            foreach (string c in classes)
            {
                l.AddToClassList(c);
            }

            l.pickingMode = PickingMode.Position;
            l.RegisterCallback<PointerDownEvent>(evt =>
            {
                // Right and middle presses return here without stopping, so they keep bubbling.
                if (evt.button != 0)
                {
                    return;
                }

                // The action runs first and the press stops after, so parent cards and the root
                // never see it.
                clicked();
                evt.StopPropagation();
            });
            return l;
        }
    }
}
