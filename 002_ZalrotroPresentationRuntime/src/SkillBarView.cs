/*
 * Builds and drives the bottom HUD as one UI Toolkit element tree: the constructor assembles the
 * portrait frame, skill tray, status and cast chips, potion cells and held-item panel under Root,
 * and keeps handles to the elements that later bind calls write to. BuildSlots rebuilds the tray
 * cells from slot definitions, and per-frame Bind calls then push model state into them. BindSlots
 * and BindStatusFractions walk their lists by index, so they assume the same order as the
 * preceding BuildSlots and BindStatusChips calls. Pointer input reaches only the slot and potion
 * cells, which raise SlotClicked or PotionClicked and drive the one shared hover tip, whose
 * placement waits for resolved layout.
 */
using System;
using System.Collections.Generic;
using Zalrotro.Server.Net.Protocol;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    // Skill bar HUD: the trapezoid portrait/HP/SP frame, the 7-slot skill tray
    // (with row 2 for 8+ skills), status icon+bar chips, and the HP/SP potion
    // cells. Pure view over a Root VisualElement plus callbacks.
    public sealed partial class SkillBarView
    {
        /// <summary>
        /// Used both as the element name and as its USS class, so stylesheets and queries can find
        /// the layer either way.
        /// </summary>
        public const string RootName = "skillbar-layer";
        // Single-row capacity of the tray (up to 7 skills in one strip; an 8th
        // opens a second row). FirstRowCount splits the grid.
        public const int MaxOneRow = 7;

        public VisualElement Root { get; }
        public VisualElement OwnFrame { get; }
        public Label PortraitLabel { get; }
        public VisualElement Portrait { get; }
        public Label FrameName { get; }
        public Label FrameClass { get; }
        public VisualElement HpFill { get; }
        public VisualElement SpFill { get; }
        public Label HpText { get; }
        public Label SpText { get; }
        public VisualElement SkillsPanel { get; }
        public VisualElement Grid { get; }
        public VisualElement StatusChips { get; }
        public VisualElement DelayChip { get; }
        public Label DelayChipText { get; }
        public Label SkillTip { get; }
        public VisualElement CastChip { get; }
        public VisualElement CastRow { get; }
        public Label CastChipLabel { get; }
        public Label DelayChipSeconds { get; }
        /// <summary>
        /// Kept so SetFrameIdentity can restore the abbreviation box whenever no class portrait
        /// applies.
        /// </summary>
        private readonly StyleBackground _portraitGradient;
        /// <summary>
        /// Slot whose hover tip is showing; null means the tip is hidden, and PlaceSkillTip does
        /// nothing then.
        /// </summary>
        private SlotView _tipSlot;
        public PotionView HpPotion { get; }
        public PotionView SpPotion { get; }
        // Held item: image + name + key under the skill tray (the item-system
        // spec states this should render on the main skill bar).
        public VisualElement HeldItemPanel { get; }
        public Image HeldItemImage { get; }
        public Label HeldItemName { get; }
        public Label HeldItemKey { get; }

        /// <summary>
        /// Per-cell handles for one tray slot, created by MakeSlot and updated in place by
        /// BindSlots; the Shown* fields cache the last written values so unchanged text is not
        /// reassigned every frame.
        /// </summary>
        public sealed class SlotView
        {
            public string SkillId;
            public VisualElement Cell;
            public VisualElement Glow;
            public VisualElement Body;
            public Label Key;
            public Label Name;
            public Label Number;
            public Label CooldownNumber;
            public SkillSweepElement DelaySweep;
            public SkillSweepElement CooldownSweep;
            public string ShownStage; // stage skill id last applied (costs are static)
            public string TipText; // resolved skill name shown on the hover hint
            public string KindClass; // atk/cc/sup drives the hint border color
            /// <summary>
            /// Starts empty to match the hidden Number label, so the first BindSlots call writes
            /// only when a cost actually shows.
            /// </summary>
            public string ShownNumber = "";
            public string ShownCooldown = "";
        }

        /// <summary>
        /// Handles for one potion cell; the same type serves HP and SP, which differ only by the
        /// gradient and USS class passed to MakePotion.
        /// </summary>
        public sealed class PotionView
        {
            public VisualElement Cell;
            public Label Key;
            public Label Type;
            public Label Count;
            public VisualElement LockLayer;
        }

        /// <summary>
        /// Tray slots in the order BuildSlots created them; BindSlots pairs index i here with index
        /// i of the model state.
        /// </summary>
        private readonly List<SlotView> _slots = new List<SlotView>();
        /// <summary>
        /// Copy of the last chip list bound, compared item by item so an unchanged list skips the
        /// rebuild.
        /// </summary>
        private readonly List<StatusChip> _shownChips = new List<StatusChip>();
        // Per displayed chip, its bar fill element (null for the labeled
        // fallback chips) — refreshed with the live fractions.
        private readonly List<VisualElement> _chipBars = new List<VisualElement>();
        /// <summary>
        /// These four gradients are built once per view and shared: every slot cell uses
        /// _slotGradient, and BindPotion switches a potion cell between its own gradient and
        /// _lockedGradient.
        /// </summary>
        private readonly Texture2D _slotGradient = UiTextures.VerticalGradient(
            new Color32(0x3C, 0x30, 0x4A, 242), new Color32(0x1E, 0x18, 0x28, 242));
        private readonly Texture2D _hpGradient = UiTextures.VerticalGradient(
            new Color32(0x6E, 0x28, 0x3C, 242), new Color32(0x28, 0x14, 0x1E, 242));
        private readonly Texture2D _spGradient = UiTextures.VerticalGradient(
            new Color32(0x28, 0x3C, 0x78, 242), new Color32(0x14, 0x18, 0x2E, 242));
        private readonly Texture2D _lockedGradient = UiTextures.VerticalGradient(
            new Color32(0x3A, 0x38, 0x40, 242), new Color32(0x1C, 0x1B, 0x20, 242));

        public SkillBarView()
        {
            // Ignore picking here and on every container means none of them becomes a pointer
            // target; only the slot and potion cells use Position picking.
            Root = new VisualElement { name = RootName, pickingMode = PickingMode.Ignore };
            Root.AddToClassList(RootName);

            // Bottom strip holding, in order, the left stack with the frame, the skills wrap, and
            // the right stack with the potions and held item.
            var bot = new VisualElement { name = "bot", pickingMode = PickingMode.Ignore };
            bot.AddToClassList("bot");

            // --- trapezoid frame: portrait + HP/SP ---
            var ownFrame = new VisualElement { name = "own-frame", pickingMode = PickingMode.Ignore };
            // hud-panel is shared with the skills, potions and held-item panels; own-frame adds
            // the frame-specific styling.
            ownFrame.AddToClassList("hud-panel");
            ownFrame.AddToClassList("own-frame");
            OwnFrame = ownFrame;
            var portrait = new VisualElement { name = "frame-portrait", pickingMode = PickingMode.Ignore };
            portrait.AddToClassList("frame-portrait");
            _portraitGradient = new StyleBackground(UiTextures.VerticalGradient(
                new Color32(0x6E, 0x4A, 0x7A, 255), new Color32(0x3B, 0x24, 0x42, 255)));
            portrait.style.backgroundImage = _portraitGradient;
            portrait.style.unityBackgroundScaleMode = ScaleMode.StretchToFill;
            PortraitLabel = MakeLabel("frame-portrait-text", "font-body", "frame-portrait-text");
            portrait.Add(PortraitLabel);
            Portrait = portrait;

            var who = new VisualElement { name = "frame-who", pickingMode = PickingMode.Ignore };
            who.AddToClassList("frame-who");
            var nameRow = new VisualElement { name = "frame-name-row", pickingMode = PickingMode.Ignore };
            nameRow.AddToClassList("frame-name-row");
            FrameName = MakeLabel("frame-name", "font-body", "frame-name");
            FrameClass = MakeLabel("frame-class", "font-body", "frame-class");
            nameRow.Add(FrameName);
            nameRow.Add(FrameClass);
            who.Add(nameRow);
            // MakeBar returns the fill and text label through out parameters; BindFrame later sets
            // the fill's width as a percentage and hides the whole bar through the fill's parent.
            var hpBar = MakeBar("frame-hp", "bar-hp",
                new Color32(0x5F, 0xD3, 0x6B, 255), new Color32(0x2F, 0x9B, 0x45, 255),
                out var hpFill, out var hpText);
            var spBar = MakeBar("frame-sp", "bar-sp",
                new Color32(0x5A, 0xA8, 0xFF, 255), new Color32(0x2E, 0x6F, 0xD0, 255),
                out var spFill, out var spText);
            HpFill = hpFill;
            HpText = hpText;
            SpFill = spFill;
            SpText = spText;
            who.Add(hpBar);
            who.Add(spBar);

            ownFrame.Add(portrait);
            ownFrame.Add(who);
            // The wrapper, not ownFrame itself, is what goes into the left stack below.
            var frameWrap = UiPanelDecor.Wrap(ownFrame, 5f, 0.55f);

            // --- skill panel ---
            var skillsPanel = new VisualElement { name = "skills", pickingMode = PickingMode.Ignore };
            skillsPanel.AddToClassList("hud-panel");
            skillsPanel.AddToClassList("skills");
            SkillsPanel = skillsPanel;
            Grid = new VisualElement { name = "skill-grid", pickingMode = PickingMode.Ignore };
            Grid.AddToClassList("skill-grid");
            skillsPanel.Add(Grid);
            var skillsWrap = UiPanelDecor.Wrap(skillsPanel, 5f, 0.55f);
            skillsWrap.name = "skills-wrap";
            skillsWrap.AddToClassList("skills-wrap");

            StatusChips = new VisualElement { name = "status-chips", pickingMode = PickingMode.Ignore };
            StatusChips.AddToClassList("status-chips");
            // The status chips, delay chip and cast row hang off the skills wrap rather than the
            // panel, so they sit outside the Grid that BuildSlots clears.
            skillsWrap.Add(StatusChips);

            DelayChip = new VisualElement { name = "delay-chip", pickingMode = PickingMode.Ignore };
            DelayChip.AddToClassList("delay-chip");
            DelayChipText = MakeLabel("delay-chip-text", "font-body", "delay-chip-text");
            DelayChipSeconds = MakeLabel("delay-chip-seconds", "font-title", "delay-chip-seconds");
            DelayChip.Add(DelayChipText);
            DelayChip.Add(DelayChipSeconds);
            // Starts hidden; BindDelayChip shows it only while the delay is positive.
            DelayChip.style.display = DisplayStyle.None;
            skillsWrap.Add(DelayChip);

            // Cast chip gets its own row below the status chips, so it never
            // crowds buffs/debuffs out of a shared row.
            var castRow = new VisualElement { name = "cast-chip-row", pickingMode = PickingMode.Ignore };
            CastRow = castRow;
            castRow.AddToClassList("cast-chip-row");
            CastChip = new VisualElement { name = "cast-chip", pickingMode = PickingMode.Ignore };
            CastChip.AddToClassList("cast-chip");
            CastChipLabel = MakeLabel("cast-chip-text", "font-body", "cast-chip-text");
            CastChip.Add(CastChipLabel);
            CastChip.style.display = DisplayStyle.None;
            castRow.Add(CastChip);
            skillsWrap.Add(castRow);

            // --- potion cell ---
            var potions = new VisualElement { name = "potions", pickingMode = PickingMode.Ignore };
            potions.AddToClassList("hud-panel");
            potions.AddToClassList("potions");
            // The bool tells subscribers which potion was pressed: true for HP, false for SP. The
            // lambda reads PotionClicked at click time, so handlers added after construction still
            // fire.
            HpPotion = MakePotion("potion-hp", "F1", Loc.T("potion.hp"), "pot-hp", _hpGradient,
                () => PotionClicked?.Invoke(true));
            SpPotion = MakePotion("potion-sp", "F2", Loc.T("potion.sp"), "pot-sp", _spGradient,
                () => PotionClicked?.Invoke(false));
            potions.Add(HpPotion.Cell);
            potions.Add(SpPotion.Cell);
            var potionsWrap = UiPanelDecor.Wrap(potions, 5f, 0.55f);

            // --- bottom-left stack: own-frame above skills ---
            var botLeft = new VisualElement { name = "bot-left", pickingMode = PickingMode.Ignore };
            botLeft.AddToClassList("bot-left");
            botLeft.Add(frameWrap);
            bot.Add(botLeft);
            bot.Add(skillsWrap);

            // --- held item ---
            var heldItem = new VisualElement { name = "held-item", pickingMode = PickingMode.Ignore };
            heldItem.AddToClassList("hud-panel");
            heldItem.AddToClassList("held-item");
            HeldItemPanel = heldItem;
            HeldItemImage = new Image { name = "held-item-img", pickingMode = PickingMode.Ignore };
            HeldItemImage.AddToClassList("held-item-img");
            HeldItemName = MakeLabel("held-item-name", "font-body", "held-item-name");
            // Reuses the slot-key class so the held-item key looks like the hotkey labels on the
            // tray cells.
            HeldItemKey = MakeLabel("held-item-key", "font-body", "slot-key");
            heldItem.Add(HeldItemImage);
            heldItem.Add(HeldItemName);
            heldItem.Add(HeldItemKey);
            var heldItemWrap = UiPanelDecor.Wrap(heldItem, 5f, 0.55f);
            var botRight = new VisualElement { name = "bot-right", pickingMode = PickingMode.Ignore };
            botRight.AddToClassList("bot-right");
            botRight.Add(potionsWrap);
            botRight.Add(heldItemWrap);
            bot.Add(botRight);

            Root.Add(bot);

            // Added to Root after bot so that, as the last child, it draws above the whole bar;
            // this one label serves every slot's hint.
            SkillTip = MakeLabel("skill-tip", "font-body", "skill-tip");
            SkillTip.style.display = DisplayStyle.None;
            // Placement runs again whenever the tip's own geometry changes, for example after new
            // text is measured, because its left offset depends on its resolved width.
            SkillTip.RegisterCallback<GeometryChangedEvent>(_ => PlaceSkillTip());
            Root.Add(SkillTip);
        }

        /// <summary>
        /// Read-only view of the tray; only BuildSlots changes the list behind it.
        /// </summary>
        public IReadOnlyList<SlotView> Slots => _slots;

        /// <summary>
        /// Raised with a tray cell's SkillId on a left press.
        /// </summary>
        public event Action<string> SlotClicked;
        public event Action<bool> PotionClicked;

        // Hover hint above the slot holding the given skill.
        public void ShowSkillTip(string skillId)
        {
            // Linear search in which the first slot with a matching id wins; an id with no slot
            // leaves the tip as it was.
            foreach (var slot in _slots)
            {
                if (slot.SkillId == skillId) { ShowSkillTip(slot); return; }
            }
        }

        private void ShowSkillTip(SlotView slot)
        {
            // Recording the slot first lets PlaceSkillTip anchor on it, and lets BindSlots update
            // the tip text when this slot's stage name changes.
            _tipSlot = slot;
            SkillTip.text = slot.TipText;
            // Exactly one of the three kind classes ends up set when KindClass is atk, cc or sup;
            // any other value clears all three.
            SkillTip.EnableInClassList("atk", slot.KindClass == "atk");
            SkillTip.EnableInClassList("cc", slot.KindClass == "cc");
            SkillTip.EnableInClassList("sup", slot.KindClass == "sup");
            // Hidden until the next geometry pass positions it: laying it out
            // at a bogus spot first would flicker it over the slot.
            SkillTip.style.display = DisplayStyle.Flex;
            SkillTip.style.visibility = Visibility.Hidden;
            PlaceSkillTip();
            // The direct call works when layout is already resolved; the scheduled call retries
            // after the layout pass, so the tip still gets placed if the first attempt returned
            // early.
            SkillTip.schedule.Execute(PlaceSkillTip);
        }

        /// <summary>
        /// Called from the PointerEnterEvent handler that MakeSlot registers on each cell.
        /// </summary>
        public void OnSlotPointerEnter(string skillId)
        {
            ShowSkillTip(skillId);
        }

        public void OnSlotPointerLeave(string skillId)
        {
            // Clear only the tip of the slot actually being left — cells shift
            // and re-fire enter/leave, and the tip must not flicker or clear
            // the wrong slot's tip.
            if (_tipSlot != null && _tipSlot.SkillId == skillId) HideSkillTip();
        }

        public void HideSkillTip()
        {
            // With the slot cleared, any pending scheduled or geometry-triggered PlaceSkillTip
            // returns at once instead of making the tip visible again.
            _tipSlot = null;
            SkillTip.style.display = DisplayStyle.None;
        }

        private void PlaceSkillTip()
        {
            if (_tipSlot == null) return;
            float tipWidth = SkillTip.resolvedStyle.width;
            float rootWidth = Root.resolvedStyle.width;
            float rootHeight = Root.resolvedStyle.height;
            // Resolved sizes are NaN before the first layout pass, and an unmeasured label has
            // zero width; placement then waits for the geometry callback or the scheduled retry,
            // and the tip stays hidden meanwhile.
            if (float.IsNaN(tipWidth) || float.IsNaN(rootWidth) || float.IsNaN(rootHeight)
                || tipWidth <= 0f) return;
            var cell = _tipSlot.Cell.worldBound;
            // Anchor on the higher of the slot's and the tray's top edge, and
            // pin the tip's bottom to it so the tip hangs above the slot.
            var tray = Grid.worldBound;
            // UI Toolkit y grows downward, so Mathf.Min picks the higher of the two edges;
            // WorldToLocal moves that point into Root space so it can be compared with Root's own
            // size.
            var local = Root.WorldToLocal(new Vector2(cell.center.x, Mathf.Min(cell.yMin, tray.yMin)));
            // Clamped to the panel so the tips of the edge slots are not cut off.
            SkillTip.style.left = SkillTipLayout.Left(local.x, tipWidth, rootWidth, 8f);
            // bottom is measured up from Root's bottom edge: with rootHeight 1080 and an anchor at
            // local y 900, bottom is 1080 - 900 + 6 = 186, which leaves a 6-pixel gap above the
            // anchor.
            SkillTip.style.bottom = rootHeight - local.y + 6f;
            // Reached only after a successful placement, which is what ends the hidden state set
            // in ShowSkillTip.
            SkillTip.style.visibility = Visibility.Visible;
        }

        public void SetPotionKeys(string hpKeyLabel, string spKeyLabel)
        {
            // Setting text re-measures the label, so settings-driven rebinds
            // with unchanged keys must not reset the text every frame.
            if (HpPotion.Key.text != hpKeyLabel) HpPotion.Key.text = hpKeyLabel;
            if (SpPotion.Key.text != spKeyLabel) SpPotion.Key.text = spKeyLabel;
        }

        // Held item panel: sprite (null hides the image), display name, key
        // label such as "M". Pure display.
        public void BindHeldItem(Sprite sprite, string displayName, string keyLabel)
        {
            // The sprite is assigned even when null, so the previous item's image does not stay
            // behind the display toggle.
            HeldItemImage.sprite = sprite;
            HeldItemImage.style.display = sprite != null ? DisplayStyle.Flex : DisplayStyle.None;
            // Null text becomes an empty string, so the comparison in SetText and the label both
            // see empty text.
            SetText(HeldItemName, displayName ?? "");
            SetText(HeldItemKey, keyLabel ?? "");
        }

        /// <summary>
        /// Full rebuild that discards every existing cell, its callbacks and the open tip, so it
        /// suits a change of skill set rather than per-frame use. iconOf may be null or may return
        /// null for a skill; that cell then keeps the plain gradient.
        /// </summary>
        public void BuildSlots(IReadOnlyList<SkillSlotDef> defs, Func<string, Sprite> iconOf = null)
        {
            // Hidden first because the slot it may point at is about to leave the tree.
            HideSkillTip();
            Grid.Clear();
            _slots.Clear();
            // With 10 definitions this is 5, so indexes 0 to 4 fill the first row and 5 to 9 the
            // second.
            int firstRow = FirstRowCount(defs.Count);
            // More than MaxOneRow slots opens the second row (.tray-2).
            Root.EnableInClassList("tray-2", defs.Count > MaxOneRow);
            VisualElement row = null;
            for (int i = 0; i < defs.Count; i++)
            {
                // A row starts at index 0 and again at firstRow; when all slots fit in one row,
                // firstRow equals the count, so the second condition never matches.
                if (i == 0 || i == firstRow)
                {
                    row = new VisualElement { pickingMode = PickingMode.Ignore };
                    row.AddToClassList("skill-row");
                    // Only the second row gets the skill-row-low class.
                    if (i > 0) row.AddToClassList("skill-row-low");
                    Grid.Add(row);
                }
                var slot = MakeSlot(defs[i], iconOf?.Invoke(defs[i].SkillId));
                _slots.Add(slot);
                row.Add(slot.Cell);
            }
        }

        // How many slots go in the first row: all of them when there are 7 or
        // fewer (single row), otherwise split evenly with the first row taking
        // the ceiling (9 slots -> 5/4).
        public static int FirstRowCount(int slotCount)
        {
            // Examples: 0 gives 0 and an empty grid, 7 gives 7, and 8 gives (8 + 1) / 2 = 4 for a
            // 4/4 split.
            if (slotCount <= MaxOneRow) return slotCount;
            return (slotCount + 1) / 2;
        }

        // Removes every hyphen from a skill name.
        public static string UnwrapName(string name) =>
            string.IsNullOrEmpty(name) ? name : name.Replace("-", "");

        public void SetFrameIdentity(string portraitAbbreviation, string nickname, string className,
            string classId = null, CharacterSex sex = CharacterSex.Male)
        {
            // Class portrait when one exists; otherwise the gradient box with
            // the abbreviation label.
            bool hasIcon = ClassPortraits.Apply(Portrait, classId, sex);
            // Reassigned on every call without an icon, so the box shows the gradient whatever an
            // earlier call left as its background.
            if (!hasIcon) Portrait.style.backgroundImage = _portraitGradient;
            PortraitLabel.style.display = hasIcon ? DisplayStyle.None : DisplayStyle.Flex;
            // The abbreviation is written even while hidden, so it is ready when a later call
            // falls back to the gradient box.
            SetText(PortraitLabel, portraitAbbreviation);
            SetText(FrameName, nickname);
            // The middle-dot prefix makes the class read as a suffix to the nickname; an empty
            // class name shows nothing rather than a lone dot.
            SetText(FrameClass, string.IsNullOrEmpty(className) ? "" : "· " + className);
        }

        public void BindFrame(in OwnFrameState frame)
        {
            // Fractions become percentages of the bar width: an HpFraction of 0.42 gives a 42%
            // fill.
            HpFill.style.width = Length.Percent(frame.HpFraction * 100f);
            SpFill.style.width = Length.Percent(frame.SpFraction * 100f);
            SetText(HpText, frame.HpText);
            SetText(SpText, frame.SpText);
            // HpFill.parent is the bar element built by MakeBar, so a character without HP hides
            // the bar's fill and text together.
            HpFill.parent.style.display = frame.HasHp ? DisplayStyle.Flex : DisplayStyle.None;
            SpFill.parent.style.display = frame.HasSp ? DisplayStyle.Flex : DisplayStyle.None;
        }

        public void BindSlots(SkillBarModel model)
        {
            // The loop stops at the shorter of the two lists, leaving any extra cells or extra
            // state entries untouched.
            var state = model.State;
            for (int i = 0; i < _slots.Count && i < state.Count; i++)
            {
                var slot = _slots[i];
                var cell = state[i];
                slot.DelaySweep.SetFraction(cell.DelayFraction);
                slot.CooldownSweep.SetFraction(cell.CooldownFraction);

                // Top-right number: the next-cast stage SP cost, suppressed
                // while dim, and hidden during delay or cooldown — the cooldown
                // readout owns the number area then.
                int cost = cell.StageSpCost;
                // Example: a cost of 12 with no delay, cooldown or dim state shows "12"; a cost of
                // 0, or any active delay, cooldown or dim state, gives an empty string, which
                // hides the label.
                string number = cell.DelayActive || cell.CooldownActive || cell.Dim || cost <= 0
                    ? ""
                    : cost.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // The label is touched only when the string changes, because setting text forces a
                // re-measure; its display then follows whether anything is left to show.
                if (slot.ShownNumber != number)
                {
                    slot.ShownNumber = number;
                    slot.Number.text = number;
                    slot.Number.style.display = number.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
                }

                // Outside cooldown the empty string hides the readout; during cooldown
                // SkillBarModel.FormatSeconds supplies the text.
                string cooldown = cell.CooldownActive
                    ? SkillBarModel.FormatSeconds(cell.CooldownSeconds)
                    : "";
                if (slot.ShownCooldown != cooldown)
                {
                    slot.ShownCooldown = cooldown;
                    slot.CooldownNumber.text = cooldown;
                    slot.CooldownNumber.style.display = cooldown.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
                }

                // The tray shows the current stage's name, wrapped at hyphens
                // and the first space; the hover tooltip shows the full name.
                if (cell.StageName != null && slot.ShownStage != cell.StageSkillId)
                {
                    // The stage id is the change key: the labels are rewritten only when it
                    // differs from the last applied id, and a null StageName keeps the name
                    // MakeSlot wrote from the definition.
                    slot.ShownStage = cell.StageSkillId;
                    slot.Name.text = WrapName(cell.StageName);
                    slot.TipText = cell.StageName;
                    // When this slot's tip is open, its text is refreshed in place so the hint
                    // follows the stage change.
                    if (ReferenceEquals(_tipSlot, slot)) SkillTip.text = slot.TipText;
                }

                // Each state class is set or cleared on every bind, so the USS alone decides how
                // dim, disabled, armed, flashing, cooldown and delay cells look.
                slot.Cell.EnableInClassList("dim", cell.Dim);
                slot.Cell.EnableInClassList("disabled", cell.Disabled);
                slot.Cell.EnableInClassList("armed", cell.Armed);
                slot.Cell.EnableInClassList("flash", cell.Flash);
                slot.Cell.EnableInClassList("on-cooldown", cell.CooldownActive);
                slot.Cell.EnableInClassList("on-delay", cell.DelayActive);
                var glowDisplay = cell.Armed ? DisplayStyle.Flex : DisplayStyle.None;
                // The display is compared first so the inline style is written only when the armed
                // state flips.
                if (slot.Glow.style.display != glowDisplay) slot.Glow.style.display = glowDisplay;
            }
        }

        // Name label text: every dash begins a new line, dash included
        // ("Nail-brandishing" -> "Nail-\nbrandishing"), and the first space
        // also becomes a line break.
        public static string WrapName(string name)
        {
            // Null or empty input returns an empty string rather than null.
            if (string.IsNullOrEmpty(name)) return "";
            var wrapped = name.Replace("-", "-\n");
            // The space is searched after the dashes are expanded, so it is the first space of the
            // whole name: "Nail-brandishing Strike" becomes "Nail-\nbrandishing\nStrike".
            int space = wrapped.IndexOf(' ');
            // A name without a space comes back with only the dash breaks.
            return space < 0 ? wrapped : wrapped.Remove(space, 1).Insert(space, "\n");
        }

        public void BindDelayChip(double seconds, string sourceSkillName)
        {
            // Toggled before the early return, so the cast row drops back to its normal position
            // as soon as the delay ends.
            CastRow.EnableInClassList("cast-chip-row-high", seconds > 0);
            if (seconds <= 0)
            {
                // Checked first so a chip that is already hidden is not rewritten every frame.
                if (DelayChip.style.display != DisplayStyle.None) DelayChip.style.display = DisplayStyle.None;
                return;
            }
            DelayChip.style.display = DisplayStyle.Flex;
            // The skill-specific wording is used only when a source name is given; otherwise the
            // generic delay text shows.
            SetText(DelayChipText, string.IsNullOrEmpty(sourceSkillName)
                ? Loc.T("skillbar.delay")
                : Loc.T("skillbar.delaySkill", ("skill", sourceSkillName)));
            // The unit is appended here, so the label reads as the FormatSeconds output followed
            // by "s".
            SetText(DelayChipSeconds, SkillBarModel.FormatSeconds(seconds) + "s");
        }

        public void BindCastChip(bool visible, string text, string kindClass)
        {
            if (!visible)
            {
                if (CastChip.style.display != DisplayStyle.None) CastChip.style.display = DisplayStyle.None;
                return;
            }
            CastChip.style.display = DisplayStyle.Flex;
            SetText(CastChipLabel, text);
            // Only the class equal to kindClass stays set; null or an unknown kind leaves the
            // label with none of the three.
            foreach (var value in new[] { "atk", "cc", "sup" })
                CastChipLabel.EnableInClassList(value, value == kindClass);
        }

        public void BindStatusChips(IReadOnlyList<StatusChip> chips)
        {
            // The count, then Equals on each item, decide whether the shown chips already match;
            // one difference anywhere triggers a rebuild of the whole row.
            bool same = chips.Count == _shownChips.Count;
            for (int i = 0; same && i < chips.Count; i++) same = chips[i].Equals(_shownChips[i]);
            // Skipping here keeps the existing chip elements and their bar fills, so
            // BindStatusFractions keeps updating the same elements between rebuilds.
            if (same) return;
            _shownChips.Clear();
            _chipBars.Clear();
            // All three collections are cleared together, which keeps _shownChips, _chipBars and
            // the child elements aligned index for index.
            StatusChips.Clear();
            for (int i = 0; i < chips.Count; i++)
            {
                _shownChips.Add(chips[i]);
                var chip = new VisualElement { name = "chip-" + chips[i].StatusId, pickingMode = PickingMode.Ignore };
                chip.AddToClassList("chip");
                // Any polarity other than Buff is styled as a debuff.
                chip.AddToClassList(chips[i].Polarity == StatusPolarity.Buff ? "buff" : "debuff");
                var icon = HudIconCatalog.LoadStatus(chips[i].StatusId);
                // A status with a catalog icon gets the icon layout with a bar and a badge; one
                // without falls back to a coloured dot and a text label.
                if (icon != null)
                {
                    chip.AddToClassList("chip-icon");
                    var img = new Image { name = "chip-img", sprite = icon, pickingMode = PickingMode.Ignore };
                    img.AddToClassList("chip-img");
                    chip.Add(img);
                    // Depleting bar along the bottom edge; its width is set by
                    // BindStatusFractions.
                    var bar = new VisualElement { name = "chip-bar", pickingMode = PickingMode.Ignore };
                    bar.AddToClassList("chip-bar");
                    var fill = new VisualElement { name = "chip-bar-fill", pickingMode = PickingMode.Ignore };
                    fill.AddToClassList("chip-bar-fill");
                    // BarKind becomes part of a class name, so the fill colour comes from a
                    // bar-<kind> USS rule.
                    fill.AddToClassList("bar-" + chips[i].BarKind);
                    bar.Add(fill);
                    chip.Add(bar);
                    _chipBars.Add(fill);
                    var badge = MakeLabel("chip-badge", "font-body", "chip-badge");
                    badge.text = chips[i].Badge;
                    chip.Add(badge);
                }
                else
                {
                    // A null placeholder keeps _chipBars aligned with the chip order, so fraction
                    // i still maps to chip i.
                    _chipBars.Add(null);
                    var dot = new VisualElement { pickingMode = PickingMode.Ignore };
                    dot.AddToClassList("chip-dot");
                    var label = MakeLabel("chip-label", "font-body", "chip-label");
                    label.text = chips[i].Label;
                    chip.Add(dot);
                    chip.Add(label);
                }
                StatusChips.Add(chip);
            }
        }

        // Refresh every displayed chip's bar fill toward its live fraction.
        public void BindStatusFractions(IReadOnlyList<float> fractions)
        {
            // Fractions are matched to chips by index; if the list of fractions is shorter, the
            // remaining bars keep their last width.
            for (int i = 0; i < _chipBars.Count && i < fractions.Count; i++)
            {
                var fill = _chipBars[i];
                // Values are clamped before scaling, so 1.3 gives 100% and -0.2 gives 0%;
                // placeholder entries for label chips are skipped.
                if (fill != null) fill.style.width = Length.Percent(Mathf.Clamp01(fractions[i]) * 100f);
            }
        }

        public void BindPotions(SkillBarModel model)
        {
            var hp = model.HpPotion;
            // Each cell is paired with its own gradient, which BindPotion restores whenever that
            // cell is not locked.
            BindPotion(HpPotion, in hp, _hpGradient);
            var sp = model.SpPotion;
            BindPotion(SpPotion, in sp, _spGradient);
        }

        private void BindPotion(PotionView view, in PotionCellState state, Texture2D normalGradient)
        {
            SetText(view.Count, state.CountText);
            view.Cell.EnableInClassList("locked", state.Locked);
            // pot-empty follows the numeric Count, independently of whatever CountText shows.
            view.Cell.EnableInClassList("pot-empty", state.Count == 0);
            // The lock overlay, the locked class and the grey locked gradient switch on and off
            // together.
            view.LockLayer.style.display = state.Locked ? DisplayStyle.Flex : DisplayStyle.None;
            view.Cell.style.backgroundImage = new StyleBackground(state.Locked ? _lockedGradient : normalGradient);
        }

        // One tray cell: the slot gradient (or the skill icon when one exists), the armed glow,
        // the wrapped name, the hotkey, the SP-cost and cooldown numbers and the two sweeps.
        // Left press fires SlotClicked; hover opens the skill's tip.
        private SlotView MakeSlot(SkillSlotDef def, Sprite icon)
        {
            // The tip text and kind class come from the definition here, so a slot has a hint
            // before BindSlots supplies any stage name.
            var view = new SlotView
            {
                SkillId = def.SkillId,
                Cell = new VisualElement { name = "slot-" + def.SkillId, pickingMode = PickingMode.Position },
                TipText = def.Name,
                KindClass = UiSkillCatalog.KindClass(def.Kind),
            };
            view.Cell.AddToClassList("slot");
            view.Cell.AddToClassList("slot-cell");
            // Putting the kind class on the cell lets USS tint atk, cc and sup slots differently.
            view.Cell.AddToClassList(view.KindClass);
            view.Cell.style.backgroundImage = new StyleBackground(_slotGradient);
            view.Cell.style.unityBackgroundScaleMode = ScaleMode.StretchToFill;
            view.Glow = new VisualElement { name = "slot-glow", pickingMode = PickingMode.Ignore };
            view.Glow.AddToClassList("slot-glow");
            view.Glow.style.display = DisplayStyle.None;
            view.Body = new VisualElement { name = "slot-body", pickingMode = PickingMode.Ignore };
            view.Body.AddToClassList("slot-body");
            view.Name = MakeLabel("slot-name", "font-body", "slot-name");
            view.Name.text = WrapName(def.Name);
            // An icon replaces the body's background and adds slot-icon, while the cell keeps the
            // slot gradient behind it.
            if (icon != null)
            {
                view.Cell.AddToClassList("slot-icon");
                view.Body.style.backgroundImage = new StyleBackground(icon);
            }
            view.Body.Add(view.Name);
            view.DelaySweep = new SkillSweepElement(SkillSweepElement.SweepKind.Delay);
            view.CooldownSweep = new SkillSweepElement(SkillSweepElement.SweepKind.Cooldown);
            view.Key = MakeLabel("slot-key", "font-body", "slot-key");
            view.Key.text = def.HotkeyLabel ?? "";
            // Both numbers start empty and hidden, matching ShownNumber/ShownCooldown, so
            // BindSlots only touches them once a value shows.
            view.Number = MakeLabel("slot-number", "font-title", "slot-number");
            view.Number.style.display = DisplayStyle.None;
            view.CooldownNumber = MakeLabel("slot-cooldown", "font-title", "slot-cooldown");
            view.CooldownNumber.style.display = DisplayStyle.None;
            // Children draw in the order they are added, so the sweeps cover the body, and the
            // numbers and hotkey sit above the sweeps.
            view.Cell.Add(view.Glow);
            view.Cell.Add(view.Body);
            view.Cell.Add(view.DelaySweep);
            view.Cell.Add(view.CooldownSweep);
            view.Cell.Add(view.Number);
            view.Cell.Add(view.CooldownNumber);
            view.Cell.Add(view.Key);
            // Copied to a local that the callbacks capture, so they always report the id this cell
            // was built for.
            string skillId = def.SkillId;
            view.Cell.RegisterCallback<PointerDownEvent>(evt =>
            {
                // Only the left button counts; other buttons return without stopping propagation.
                if (evt.button != (int)MouseButton.LeftMouse) return;
                SlotClicked?.Invoke(skillId);
                // Stopped after the handler runs, so the press does not also bubble to ancestor
                // elements.
                evt.StopPropagation();
            });
            // Enter and leave pass the id rather than the view, so OnSlotPointerLeave can ignore a
            // leave from a cell that no longer owns the tip.
            view.Cell.RegisterCallback<PointerEnterEvent>(_ => OnSlotPointerEnter(skillId));
            view.Cell.RegisterCallback<PointerLeaveEvent>(_ => OnSlotPointerLeave(skillId));
            return view;
        }

        private PotionView MakePotion(string name, string keyLabel, string typeText, string cls, Texture2D gradient, Action clicked)
        {
            // Position picking makes the cell itself the pointer target, while its children all
            // ignore the pointer.
            var view = new PotionView
            {
                Cell = new VisualElement { name = name, pickingMode = PickingMode.Position },
            };
            view.Cell.AddToClassList("slot");
            view.Cell.AddToClassList("pot");
            view.Cell.AddToClassList(cls);
            view.Cell.style.backgroundImage = new StyleBackground(gradient);
            view.Cell.style.unityBackgroundScaleMode = ScaleMode.StretchToFill;
            view.Key = MakeLabel(name + "-key", "font-body", "slot-key");
            view.Key.text = keyLabel;
            view.Type = MakeLabel(name + "-type", "font-body", "pot-type");
            view.Type.text = typeText;
            view.Count = MakeLabel(name + "-count", "font-title", "pot-count");
            // Placeholder until the first BindPotions call writes CountText.
            view.Count.text = "?";
            view.LockLayer = new VisualElement { name = name + "-lock", pickingMode = PickingMode.Ignore };
            view.LockLayer.AddToClassList("pot-lock");
            // The lock icon sits in its own layer, so BindPotion can show or hide it with one
            // display change.
            view.LockLayer.Add(new LockIconElement());
            view.LockLayer.style.display = DisplayStyle.None;
            view.Cell.Add(view.Count);
            view.Cell.Add(view.Key);
            view.Cell.Add(view.Type);
            view.Cell.Add(view.LockLayer);
            view.Cell.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.button != (int)MouseButton.LeftMouse) return;
                // The supplied action raises PotionClicked with the side that the constructor
                // fixed.
                clicked();
                evt.StopPropagation();
            });
            return view;
        }

        private VisualElement MakeBar(string name, string cls, Color32 top, Color32 bottom, out VisualElement fill, out Label text)
        {
            var bar = new VisualElement { name = name, pickingMode = PickingMode.Ignore };
            bar.AddToClassList("bigbar");
            bar.AddToClassList(cls);
            fill = new VisualElement { name = name + "-fill", pickingMode = PickingMode.Ignore };
            fill.AddToClassList("bigbar-fill");
            // Each bar builds its own gradient texture from the two colours; it is not shared like
            // the slot and potion gradients.
            fill.style.backgroundImage = new StyleBackground(UiTextures.VerticalGradient(top, bottom));
            fill.style.unityBackgroundScaleMode = ScaleMode.StretchToFill;
            // The text label is added after the fill, so it draws over the fill.
            text = MakeLabel(name + "-text", "font-body", "bigbar-text");
            bar.Add(fill);
            bar.Add(text);
            return bar;
        }

        private static void SetText(Label label, string text)
        {
            // Skipping identical text avoids re-measuring the label on every frame's bind.
            if (label.text != text) label.text = text;
        }

        private static Label MakeLabel(string name, params string[] classes)
        {
            // Every label ignores picking, so pointing at text inside a cell still targets the
            // cell itself.
            var label = new Label { name = name, pickingMode = PickingMode.Ignore };
            // Skill/class/nickname text is user-controlled: never let <b>/<color>
            // tags inject styling.
            label.enableRichText = false;
            foreach (var c in classes) label.AddToClassList(c);
            return label;
        }
    }
}
