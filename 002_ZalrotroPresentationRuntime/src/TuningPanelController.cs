/*
 * Builds a floating debug panel for live tuning of simulation values, team tint colors, art set
 * and the network interpolation buffer. Awake creates the whole static layout: a tab strip, four
 * tab containers that ShowTab switches between, and wide buttons below them. Each editable value
 * becomes a stepper or slider row that holds a read delegate and an apply delegate, and every row
 * is kept in one of two lists. Update waits until the runner reports ready, builds the rows for
 * the local kit's skills, then seeds every row once from the simulation. User edits reach the
 * simulation as commands through Submit, except VFX and buffer edits, which write their targets
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Live tuning: a floating debug-gated panel with a small tab strip — General (move/attack speed,
    /// flinch window, overcharge MATK bonus, walking-cast penalty, plus the local kit's per-skill rows),
    /// Blizzard (per-variant hits-required-to-freeze / footprint radius / MATK ratio-per-hit / cast-time
    /// overrides), VFX (Art Set selector plus owner/opponent/spectator team-tint R/G/B sliders) and
    /// Network (the interpolation buffer).
    /// </summary>
    public sealed class TuningPanelController : MonoBehaviour
    {
        /// <summary>
        /// Every command and all seeding go through this runner. While it is null, Submit drops
        /// commands and Update never seeds any row.
        /// </summary>
        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;

        /// <summary>
        /// Read once, in Awake, as the parent of the panel. Assigning it later does not move an
        /// already built panel.
        /// </summary>
        [Tooltip("Assigned by the editor scene-builder script. The Screen Space Overlay canvas this panel is built under.")]
        public Transform uiRoot;

        /// <summary>
        /// May be null. The toggle button then starts labelled OFF and its click does nothing.
        /// </summary>
        [Tooltip("Assigned by the editor scene-builder script (ticket 11). The ground grid-line overlay this panel's toggle button shows/hides.")]
        public GameObject gridOverlay;

        /// <summary>
        /// Every stepper row, including the per-kit rows added after Awake. Update writes each
        /// row's initial value exactly once.
        /// </summary>
        readonly List<StepperRow> _stepperRows = new List<StepperRow>();
        /// <summary>
        /// Every slider row: Blizzard variant rows, per-skill freeze rows and the VFX color rows.
        /// Each is seeded once through SetValue.
        /// </summary>
        readonly List<SliderFieldRow> _sliderRows = new List<SliderFieldRow>();
        // One entry per (family group, variant) header: the group label, the variant id and the header
        // label itself, re-labelled once the simulation is ready.
        readonly List<(string GroupLabel, string VariantId, Text Header)> _blizzardVariantHeaders = new List<(string, string, Text)>();

        /// <summary>
        /// Guards the one-time per-kit build. Update sets it even when BuildPerKitSkillRows
        /// returned early without a local snapshot, so the build is attempted only once per panel.
        /// </summary>
        bool _perKitSkillRowsBuilt;
        /// <summary>
        /// Once true, Update returns at once, so neither the rows nor the Blizzard headers are read
        /// from the simulation again.
        /// </summary>
        bool _seeded;
        /// <summary>
        /// Mirrors only what this panel last submitted. It starts false whatever the simulation
        /// holds and is never read back from it.
        /// </summary>
        bool _infiniteSpEnabled;
        /// <summary>
        /// Written by ToggleInfiniteSp, so the label stays in step with _infiniteSpEnabled.
        /// </summary>
        Text _infiniteSpButtonText;
        /// <summary>
        /// Relabelled by ToggleGridOverlay after each visibility flip.
        /// </summary>
        Text _gridOverlayButtonText;
        /// <summary>
        /// Index 0 in ShowTab. It holds the five fixed rows, followed by the per-kit rows appended
        /// later.
        /// </summary>
        GameObject _generalTabContent;
        /// <summary>
        /// Index 1 in ShowTab. It stays empty until BuildPerKitSkillRows adds variant sections and
        /// freeze rows.
        /// </summary>
        GameObject _blizzardTabContent;
        /// <summary>
        /// Index 2 in ShowTab. It holds the art set button and the team color rows.
        /// </summary>
        GameObject _vfxTabContent;
        /// <summary>
        /// Rewritten by both SetArtSet and ToggleArtSet.
        /// </summary>
        Text _artSetButtonText;

        /// <summary>
        /// Index 3 in ShowTab. It holds only the interpolation buffer row.
        /// </summary>
        GameObject _networkTabContent;

        // The interpolation buffer row (only takes effect in networked mode).
        Slider _networkBufferSlider;
        /// <summary>
        /// Paired with _networkBufferSlider. Each control's handler writes the other.
        /// </summary>
        InputField _networkBufferField;
        /// <summary>
        /// Re-entrancy guard shared by both buffer handlers. While it is set, writes made by code
        /// to the slider or field do not reach ApplyNetworkBufferMs.
        /// </summary>
        bool _updatingNetworkBufferDisplay;

        /// <summary>
        /// Set inside BuildHierarchy, so it stays null until Awake has run.
        /// </summary>
        public GameObject PanelRoot { get; private set; }

        /// <summary>
        /// Builds only what needs no simulation. Rows that depend on the local entity's class are
        /// deferred to Update.
        /// </summary>
        void Awake()
        {
            BuildHierarchy();
        }

        /// <summary>
        /// Polled every frame until the first successful seeding, after which each frame costs one
        /// flag check.
        /// </summary>
        void Update()
        {
            // Both null and not-ready runners are simply waited out. No row is touched until the
            // simulation exists.
            if (_seeded || simulationRunner == null || !simulationRunner.IsReady)
            {
                return;
            }

            // In networked mode the stepper and slider rows are never seeded and the per-kit rows
            // are never built. They keep their build-time display: 0 for steppers, and the slider
            // minimum with a field reading "0" for sliders.
            if (simulationRunner.IsNetworked)
            {
                // Networked mode: only the interpolation buffer row is seeded.
                if (simulationRunner.Network != null && _networkBufferSlider != null)
                {
                    // The live buffer is stored in seconds and the row shows milliseconds, so 0.12
                    // s becomes 120. The slider then clamps the value into its 0..500 range.
                    SetNetworkBufferDisplay((float)(simulationRunner.Network.Buffer.BufferSeconds * 1000.0));
                }

                // Set even when Network or the slider was null, in which case the buffer row keeps
                // its default of 100.
                _seeded = true;
                return;
            }

            // Runs before the seeding loops so that the newly added per-kit rows are seeded in the
            // same pass.
            if (!_perKitSkillRowsBuilt)
            {
                BuildPerKitSkillRows(simulationRunner);
                _perKitSkillRowsBuilt = true;
            }

            // Value is assigned directly, not through AdjustBy, so seeding never submits a command
            // back to the simulation.
            foreach (var row in _stepperRows)
            {
                row.Value = row.ReadInitial(simulationRunner.Sim);
                row.Refresh();
            }

            // SetValue raises the row's own guard, so seeding a slider does not fire its apply
            // delegate either.
            foreach (var row in _sliderRows)
            {
                row.SetValue(row.ReadInitial(simulationRunner.Sim));
            }

            // Group-correct per-variant header update.
            foreach (var (groupLabel, variantId, header) in _blizzardVariantHeaders)
            {
                // Replaces the build-time text "group variant" with "group — display name". For
                // example, a group "ns.{a/b}" and a variant whose held-item name is found gets
                // that name after the dash, and an unknown variant id is shown as it is.
                header.text = groupLabel + " — " + DisplayNameForHeldItem(simulationRunner.Sim, variantId);
            }

            _seeded = true;
        }

        /// <summary>
        /// Linear scan of the simulation's held items in which the first matching Id wins. Falling
        /// back to the raw id keeps the header readable when no definition matches.
        /// </summary>
        static string DisplayNameForHeldItem(World sim, string variantId)
        {
            foreach (var definition in sim.HeldItems)
            {
                if (definition.Id == variantId)
                {
                    return definition.DisplayName;
                }
            }

            return variantId;
        }

        /// <summary>
        /// Order matters here. The four tab containers are created before the wide buttons, so the
        /// buttons sit below whichever tab is shown. Each container must exist before its click
        /// listener can toggle it.
        /// </summary>
        void BuildHierarchy()
        {
            var panel = DebugUiKit.CreatePanel(
                "TuningPanel",
                uiRoot,
                new Vector2(1f, 1f),
                new Vector2(1f, 1f),
                new Vector2(-12f, -12f),
                340f
            );
            // Exposed so other code can reach the panel's root object once Awake has run.
            PanelRoot = panel;
            // Gate this panel specifically (every tool spawns its own panel — each must be gated itself).
            DebugPanelGate.Attach(panel);

            // Title label, created before the tab strip so it sits at the top of the panel.
            DebugUiKit.CreateLabel(panel.transform, "Tuning", 16, FontStyle.Bold);

            // Four small buttons of equal size share one row.
            var tabRow = DebugUiKit.CreateRow(panel.transform, 26f);
            var generalTabButton = DebugUiKit.CreateSmallButton(tabRow.transform, "General", 78f, 24f);
            var blizzardTabButton = DebugUiKit.CreateSmallButton(tabRow.transform, "Blizzard", 78f, 24f);
            var vfxTabButton = DebugUiKit.CreateSmallButton(tabRow.transform, "VFX", 78f, 24f);
            var networkTabButton = DebugUiKit.CreateSmallButton(tabRow.transform, "Network", 78f, 24f);

            // The creation order only sets their sibling order. Which one a button shows is fixed
            // by the ShowTab indices below.
            _generalTabContent = CreateTabContent(panel.transform);
            _blizzardTabContent = CreateTabContent(panel.transform);
            _vfxTabContent = CreateTabContent(panel.transform);
            _networkTabContent = CreateTabContent(panel.transform);

            // The indices 0..3 here must match the comparisons in ShowTab.
            generalTabButton.onClick.AddListener(() => ShowTab(0));
            blizzardTabButton.onClick.AddListener(() => ShowTab(1));
            vfxTabButton.onClick.AddListener(() => ShowTab(2));
            networkTabButton.onClick.AddListener(() => ShowTab(3));

            // The Blizzard tab is not built here. Its content needs skill definitions from a ready
            // simulation and is added by BuildPerKitSkillRows.
            BuildGeneralTab(_generalTabContent.transform);
            BuildVfxTab(_vfxTabContent.transform);
            BuildNetworkTab(_networkTabContent.transform);
            // Hides every tab but General, so the panel opens on General.
            ShowTab(0);

            // Starts at OFF to match the initial false of _infiniteSpEnabled, not anything read
            // from the simulation.
            var infiniteSpButton = DebugUiKit.CreateWideButton(panel.transform, "Infinite SP: OFF", out _infiniteSpButtonText);
            infiniteSpButton.onClick.AddListener(ToggleInfiniteSp);

            // The label is taken from the overlay's state at Awake, so it is correct even when the
            // overlay starts visible.
            var gridOverlayInitialLabel = gridOverlay != null && gridOverlay.activeSelf ? "Grid Overlay: ON" : "Grid Overlay: OFF";
            var gridOverlayButton = DebugUiKit.CreateWideButton(panel.transform, gridOverlayInitialLabel, out _gridOverlayButtonText);
            gridOverlayButton.onClick.AddListener(ToggleGridOverlay);

            // Only submits a ResetCommand. Rows are not re-read afterwards, because Update reads
            // the simulation a single time.
            var resetButton = DebugUiKit.CreateWideButton(panel.transform, "Reset", out var _);
            resetButton.onClick.AddListener(() => Submit(new ResetCommand()));

            // The arena switch: the choice is recorded on ArenaSelection.Current (for every future load)
            // and the active scene is reloaded as the chosen arena.
            var arenaButton = DebugUiKit.CreateWideButton(panel.transform, ArenaButtonLabel(), out var _);
            // The label is computed once at build time. A switch reloads the scene, and the
            // reloaded scene's panel builds its own label.
            arenaButton.onClick.AddListener(ToggleArena);
        }

        /// <summary>
        /// The arena is derived from the active scene's path through ArenaSelection rather than
        /// from stored panel state.
        /// </summary>
        static string ArenaButtonLabel()
        {
            var effective = ArenaSelection.EffectiveFor(SceneManager.GetActiveScene().path);
            return $"Arena: {ArenaSelection.DisplayName(effective)} (tap to switch)";
        }

        /// <summary>
        /// Steps to the arena after the one currently in effect. The choice is stored before the
        /// load, so it is already in place when the reloaded scene starts.
        /// </summary>
        void ToggleArena()
        {
            var nextArena = ArenaSelection.Next(ArenaSelection.EffectiveFor(SceneManager.GetActiveScene().path));
            ArenaSelection.Current = nextArena; // every future load follows the choice
            // The target path is derived from the current scene's path. LoadScene's default single
            // mode unloads the current scene, and this panel with it.
            SceneManager.LoadScene(ArenaSelection.ScenePathFrom(SceneManager.GetActiveScene().path, nextArena));
            // A full scene reload (not just a swap).
        }

        /// <summary>
        /// Shared vertical container used as one tab page. It is internal static so that other code
        /// in the assembly can build pages the same way.
        /// </summary>
        internal static GameObject CreateTabContent(Transform parent)
        {
            // Passing false to SetParent keeps the local layout values instead of preserving a
            // world position under the canvas.
            var content = new GameObject("TabContent", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            content.transform.SetParent(parent, false);
            var layout = content.GetComponent<VerticalLayoutGroup>();
            layout.spacing = 4f;
            layout.childAlignment = TextAnchor.UpperLeft;
            // Width is controlled and stretched to the parent, and height is controlled but not
            // stretched, so rows keep their own heights.
            layout.childControlWidth = true;
            layout.childForceExpandWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandHeight = false;
            // Preferred-size fitting lets the page grow as per-kit rows are appended after Awake.
            content.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            return content;
        }

        /// <summary>
        /// Exactly one page is active for an index from 0 to 3. Any other index hides all four.
        /// </summary>
        void ShowTab(int tabIndex)
        {
            _generalTabContent.SetActive(tabIndex == 0);
            _blizzardTabContent.SetActive(tabIndex == 1);
            _vfxTabContent.SetActive(tabIndex == 2);
            _networkTabContent.SetActive(tabIndex == 3);
        }

        /// <summary>
        /// Opens the Blizzard tab programmatically, exactly like clicking its tab button would.
        /// </summary>
        public void SelectBlizzardTab() => ShowTab(1);

        /// <summary>
        /// Opens the VFX tab programmatically, same as <see cref="SelectBlizzardTab"/>.
        /// </summary>
        public void SelectVfxTab() => ShowTab(2);

        /// <summary>
        /// Opens the General tab programmatically, same as <see cref="SelectBlizzardTab"/>.
        /// </summary>
        public void SelectGeneralTab() => ShowTab(0);

        /// <summary>
        /// Five fixed rows that do not depend on the kit. Each row reads its value from World when
        /// seeded and sends a SetTuningValueCommand when stepped.
        /// </summary>
        void BuildGeneralTab(Transform parent)
        {
            // Steps of 0.5 cells per second within 0.5..20, so the speed cannot be stepped to
            // zero.
            AddStepperRow(parent, "Move Speed", " c/s", 0.5, 0.5, 20,
                sim => sim.Config.MoveSpeedCellsPerSecond,
                value => Submit(new SetTuningValueCommand(TuningParameter.MoveSpeedCellsPerSecond, value)));

            // The simulation stores the interval in seconds and the row works in milliseconds. For
            // example, 0.8 s displays as 800, and one "+" submits 900 as PlayerAttackIntervalMs.
            AddStepperRow(parent, "ASPD (attack ms)", "", 100, 100, 5000,
                sim => sim.PlayerAttackIntervalSeconds * 1000.0,
                value => Submit(new SetTuningValueCommand(TuningParameter.PlayerAttackIntervalMs, value)));

            // Steps of 25 ms, limited to 0..1000.
            AddStepperRow(parent, "Flinch Duration", " ms", 25, 0, 1000,
                sim => sim.Config.FlinchDurationMs,
                value => Submit(new SetTuningValueCommand(TuningParameter.FlinchDurationMs, value)));

            // A percentage bonus, limited to 0..200 in steps of 5.
            AddStepperRow(parent, "Overcharge MATK Bonus", " %", 5, 0, 200,
                sim => sim.Config.OverchargeMatkBonusPercent,
                value => Submit(new SetTuningValueCommand(TuningParameter.OverchargeMatkBonusPercent, value)));

            // A percentage penalty, limited to 0..100 so a stepped value never goes above the full
            // speed.
            AddStepperRow(parent, "Walking Cast Move Speed Penalty", " %", 5, 0, 100,
                sim => sim.Config.WalkingCastMoveSpeedPenaltyPercent,
                value => Submit(new SetTuningValueCommand(TuningParameter.WalkingCastMoveSpeedPenaltyPercent, value)));
        }

        /// <summary>
        /// Appends rows for each skill of the local entity's own class to the General tab and fills
        /// the Blizzard tab. Which rows appear depends on the authored definition in runner.Skills
        /// at build time, not on live tuning, so tuning a field to zero later does not remove its
        /// row.
        /// </summary>
        void BuildPerKitSkillRows(SimulationRunner runner)
        {
            // Without a snapshot of the local entity no rows are added. The caller still marks the
            // build as done.
            if (!runner.TryGetEntitySnapshot(runner.LocalEntityId, out var localSnapshot))
            {
                return;
            }

            // The skill list is resolved from the class of the item the local entity currently
            // holds.
            var kitSkillIds = ClassKitResolver.SkillIdsOfOwnClass(runner.Classes, localSnapshot.CurrentHeldItemId);
            // Families are matched among this held item's own class skills only (authored `kind`, equal
            // `variants`). A skill with no `kind` is its own singleton group.
            var variantGroups = BuildVariantGroups(runner, kitSkillIds);
            // Keys are skill ids. Every member of a rendered family is added, so later members of
            // the same family fail the Add below and render nothing.
            var renderedVariantGroupKeys = new HashSet<string>(); // one variants block per FAMILY GROUP, not per skill
            // Rows are appended in kit order after the five fixed General rows.
            foreach (var skillId in kitSkillIds)
            {
                // The bolt count is a static label built from the definition. It is not a row and
                // is never refreshed.
                if (runner.Skills != null && runner.Skills.TryGetValue(skillId, out var skillDef) && skillDef.HitCount > 1)
                {
                    DebugUiKit.CreateLabel(_generalTabContent.transform, $"{skillId} Bolts: {skillDef.HitCount}", 13, FontStyle.Normal);
                }

                // Cast and Delay rows are added for every kit skill, even one missing from
                // runner.Skills. ReadSkillTuning then yields a default snapshot, so the row seeds
                // as 0.
                AddStepperRow(_generalTabContent.transform, $"{skillId} Cast", " ms", 100, 0, 15000,
                    sim => ReadSkillTuning(sim, skillId).BaseCastTimeMs,
                    value => Submit(new SetTuningValueCommand(TuningParameter.SkillBaseCastTimeMs, value, skillId)));

                // Delay steps in 100 ms within 0..10000, the same step as the cast row but a lower
                // cap.
                AddStepperRow(_generalTabContent.transform, $"{skillId} Delay", " ms", 100, 0, 10000,
                    sim => ReadSkillTuning(sim, skillId).SkillDelayMs,
                    value => Submit(new SetTuningValueCommand(TuningParameter.SkillDelayMs, value, skillId)));

                // Every conditional row below is gated on a positive authored field, so a skill
                // only shows the knobs its definition uses.
                if (runner.Skills != null && runner.Skills.TryGetValue(skillId, out var skillDefForZone))
                {
                    // A skill that creates a persistent ground area exposes its zone lifetime.
                    if (skillDefForZone.DurationMs > 0)
                    {
                        // Steps of 1000 ms, up to 300000.
                        AddStepperRow(_generalTabContent.transform, $"{skillId} Duration", " ms", 1000, 0, 300000,
                            sim => ReadSkillTuning(sim, skillId).DurationMs,
                            value => Submit(new SetTuningValueCommand(TuningParameter.SkillDurationMs, value, skillId)));
                    }

                    // Meteor shower: shower size, hits per meteor, shadow lead and stun duration.
                    if (skillDefForZone.MeteorCount > 0)
                    {
                        // Count and hits per meteor start at 1, so stepping cannot reach zero.
                        AddStepperRow(_generalTabContent.transform, $"{skillId} Meteor Count", "", 1, 1, 20,
                            sim => ReadSkillTuning(sim, skillId).MeteorCount,
                            value => Submit(new SetTuningValueCommand(TuningParameter.SkillMeteorCount, value, skillId)));

                        AddStepperRow(_generalTabContent.transform, $"{skillId} Hits/Meteor", "", 1, 1, 20,
                            sim => ReadSkillTuning(sim, skillId).HitsPerMeteor,
                            value => Submit(new SetTuningValueCommand(TuningParameter.SkillHitsPerMeteor, value, skillId)));

                        // The lead time in ms that belongs to the meteor rows, limited to 0..5000.
                        AddStepperRow(_generalTabContent.transform, $"{skillId} Shadow Lead", " ms", 100, 0, 5000,
                            sim => ReadSkillTuning(sim, skillId).MeteorShadowLeadMs,
                            value => Submit(new SetTuningValueCommand(TuningParameter.SkillMeteorShadowLeadMs, value, skillId)));

                        // Steps of 500 ms within 0..20000.
                        AddStepperRow(_generalTabContent.transform, $"{skillId} Stun Duration", " ms", 500, 0, 20000,
                            sim => ReadSkillTuning(sim, skillId).StunDurationBaseMs,
                            value => Submit(new SetTuningValueCommand(TuningParameter.SkillStunDurationBaseMs, value, skillId)));
                    }

                    // The skill's own slow-move percent.
                    if (skillDefForZone.SlowMovePercent > 0)
                    {
                        // Each slow row is limited to 0..100 percent in steps of 5.
                        AddStepperRow(_generalTabContent.transform, $"{skillId} Slow Move", "%", 5, 0, 100,
                            sim => ReadSkillTuning(sim, skillId).SlowMovePercent,
                            value => Submit(new SetTuningValueCommand(TuningParameter.SkillSlowMovePercent, value, skillId)));
                    }

                    // The skill's own slow-cast-time percent.
                    if (skillDefForZone.SlowCastTimePercent > 0)
                    {
                        AddStepperRow(_generalTabContent.transform, $"{skillId} Slow Cast", "%", 5, 0, 100,
                            sim => ReadSkillTuning(sim, skillId).SlowCastTimePercent,
                            value => Submit(new SetTuningValueCommand(TuningParameter.SkillSlowCastTimePercent, value, skillId)));
                    }

                    // The skill's own slow-attack-interval percent.
                    if (skillDefForZone.SlowAttackIntervalPercent > 0)
                    {
                        AddStepperRow(_generalTabContent.transform, $"{skillId} Slow Attack", "%", 5, 0, 100,
                            sim => ReadSkillTuning(sim, skillId).SlowAttackIntervalPercent,
                            value => Submit(new SetTuningValueCommand(TuningParameter.SkillSlowAttackIntervalPercent, value, skillId)));
                    }

                    // The haste buff's move-speed percent bonus.
                    if (skillDefForZone.SpeedBuffMovePercent > 0)
                    {
                        // The haste move bonus may go above 100 percent, up to 200.
                        AddStepperRow(_generalTabContent.transform, $"{skillId} Haste Move", "%", 5, 0, 200,
                            sim => ReadSkillTuning(sim, skillId).SpeedBuffMovePercent,
                            value => Submit(new SetTuningValueCommand(TuningParameter.SkillSpeedBuffMovePercent, value, skillId)));
                    }

                    // Its attack-interval reduction percent, independently tunable (0..90).
                    if (skillDefForZone.SpeedBuffAttackIntervalReductionPercent > 0)
                    {
                        AddStepperRow(_generalTabContent.transform, $"{skillId} Haste Attack Interval", "%", 5, 0, 90,
                            sim => ReadSkillTuning(sim, skillId).SpeedBuffAttackIntervalReductionPercent,
                            value => Submit(new SetTuningValueCommand(TuningParameter.SkillSpeedBuffAttackIntervalReductionPercent, value, skillId)));
                    }

                    // Block-stack mitigation: block limit, range, and the stat deltas.
                    if (skillDefForZone.BlockedHitsLimit > 0)
                    {
                        // Block limit and block range both start at 1.
                        AddStepperRow(_generalTabContent.transform, $"{skillId} Block Limit", "", 1, 1, 50,
                            sim => ReadSkillTuning(sim, skillId).BlockedHitsLimit,
                            value => Submit(new SetTuningValueCommand(TuningParameter.SkillBlockedHitsLimit, value, skillId)));
                    }

                    if (skillDefForZone.BlocksRangedPhysicalAttacksFromCells > 0)
                    {
                        // Limited to 1..20 cells in steps of 1.
                        AddStepperRow(_generalTabContent.transform, $"{skillId} Block From Cells", "", 1, 1, 20,
                            sim => ReadSkillTuning(sim, skillId).BlocksRangedPhysicalAttacksFromCells,
                            value => Submit(new SetTuningValueCommand(TuningParameter.SkillBlocksRangedPhysicalAttacksFromCells, value, skillId)));
                    }

                    if (skillDefForZone.StatBonusStr > 0)
                    {
                        // Step 1 within 0..127 so a stepped value always stays inside a signed byte.
                        AddStepperRow(_generalTabContent.transform, $"{skillId} Bonus STR", "", 1, 0, 127,
                            sim => ReadSkillTuning(sim, skillId).StatBonusStr,
                            value => Submit(new SetTuningValueCommand(TuningParameter.SkillStatBonusStr, value, skillId)));
                    }

                    if (skillDefForZone.StatBonusInt > 0)
                    {
                        // Uses the same 0..127 range and step of 1 as the STR row above.
                        AddStepperRow(_generalTabContent.transform, $"{skillId} Bonus INT", "", 1, 0, 127,
                            sim => ReadSkillTuning(sim, skillId).StatBonusInt,
                            value => Submit(new SetTuningValueCommand(TuningParameter.SkillStatBonusInt, value, skillId)));
                    }

                    if (skillDefForZone.StatBonusDex > 0)
                    {
                        AddStepperRow(_generalTabContent.transform, $"{skillId} Bonus DEX", "", 1, 0, 127,
                            sim => ReadSkillTuning(sim, skillId).StatBonusDex,
                            value => Submit(new SetTuningValueCommand(TuningParameter.SkillStatBonusDex, value, skillId)));
                    }

                    if (skillDefForZone.AtkBonusFlat > 0)
                    {
                        // The flat ATK and MATK rows step by 5 within 0..1000.
                        AddStepperRow(_generalTabContent.transform, $"{skillId} Bonus ATK", "", 5, 0, 1000,
                            sim => ReadSkillTuning(sim, skillId).AtkBonusFlat,
                            value => Submit(new SetTuningValueCommand(TuningParameter.SkillAtkBonusFlat, value, skillId)));
                    }

                    if (skillDefForZone.MatkBonusFlat > 0)
                    {
                        AddStepperRow(_generalTabContent.transform, $"{skillId} Bonus MATK", "", 5, 0, 1000,
                            sim => ReadSkillTuning(sim, skillId).MatkBonusFlat,
                            value => Submit(new SetTuningValueCommand(TuningParameter.SkillMatkBonusFlat, value, skillId)));
                    }

                    // A guard skill's shield capacity, as a percent of max HP.
                    if (skillDefForZone.ShieldCapacityPercentOfMaxHp > 0)
                    {
                        // The minimum is 1 percent rather than 0.
                        AddStepperRow(_generalTabContent.transform, $"{skillId} Shield Capacity", "% max HP", 5, 1, 500,
                            sim => ReadSkillTuning(sim, skillId).ShieldCapacityPercentOfMaxHp,
                            value => Submit(new SetTuningValueCommand(TuningParameter.SkillShieldCapacityPercentOfMaxHp, value, skillId)));
                    }

                    // A sacrifice skill's SP-to-damage coefficient and the caster's SP regeneration
                    // lock, ms (0..600000).
                    if (skillDefForZone.SpDamageCoefficient > 0)
                    {
                        // Steps of 0.5 within 0..1000.
                        AddStepperRow(_generalTabContent.transform, $"{skillId} SP Coefficient", "x SP", 0.5, 0, 1000,
                            sim => ReadSkillTuning(sim, skillId).SpDamageCoefficient,
                            value => Submit(new SetTuningValueCommand(TuningParameter.SkillSpDamageCoefficient, value, skillId)));

                        // Steps of 5000 ms.
                        AddStepperRow(_generalTabContent.transform, $"{skillId} SP Regen Lock", "ms", 5000, 0, 600000,
                            sim => ReadSkillTuning(sim, skillId).SpRegenLockMs,
                            value => Submit(new SetTuningValueCommand(TuningParameter.SkillSpRegenLockMs, value, skillId)));
                    }

                    if (skillDefForZone.ShieldHits > 0)
                    {
                        // Limited to 1..50 in steps of 1.
                        AddStepperRow(_generalTabContent.transform, $"{skillId} Shield Hits", "", 1, 1, 50,
                            sim => ReadSkillTuning(sim, skillId).ShieldHits,
                            value => Submit(new SetTuningValueCommand(TuningParameter.SkillShieldHits, value, skillId)));
                    }

                    // A hit-chance ladder: every authored rung as its own row, plus the decay-gap row.
                    if (skillDefForZone.EscalatingChanceLadderPercent != null)
                    {
                        // One row per authored rung. The count is fixed at build time from the
                        // definition's array length.
                        for (var ladderStep = 0; ladderStep < skillDefForZone.EscalatingChanceLadderPercent.Length; ladderStep++)
                        {
                            // A for-loop variable is shared by every closure made in the loop.
                            // Without this per-iteration copy, every row would read and write
                            // index Length, one past the last rung.
                            var stepIndex = ladderStep;
                            // A snapshot whose ladder is null reads as 0. The command carries no
                            // variant id and passes the rung index as its last argument.
                            AddStepperRow(_generalTabContent.transform, $"{skillId} Ladder Step {stepIndex + 1}", "%", 5, 0, 100,
                                sim => ReadSkillTuning(sim, skillId).EscalatingChanceLadderPercent?[stepIndex] ?? 0,
                                value => Submit(new SetTuningValueCommand(TuningParameter.SkillEscalatingChanceLadderStep, value, skillId, null, stepIndex)));
                        }

                        // Whole seconds within 0..60.
                        AddStepperRow(_generalTabContent.transform, $"{skillId} Decay Gap", " s", 1, 0, 60,
                            sim => ReadSkillTuning(sim, skillId).EscalatingChanceDecayGapSeconds,
                            value => Submit(new SetTuningValueCommand(TuningParameter.SkillEscalatingChanceDecayGapSeconds, value, skillId)));
                    }

                    // Limited to 1..10 in steps of 1.
                    if (skillDefForZone.MeteorSplashRadiusCells > 0)
                    {
                        AddStepperRow(_generalTabContent.transform, $"{skillId} Splash Radius", "", 1, 1, 10,
                            sim => ReadSkillTuning(sim, skillId).MeteorSplashRadiusCells,
                            value => Submit(new SetTuningValueCommand(TuningParameter.SkillMeteorSplashRadiusCells, value, skillId)));
                    }

                    if (skillDefForZone.RevealDurationMs > 0)
                    {
                        // The reveal and root rows below both step by 500 ms, with caps of 30000
                        // and 20000.
                        AddStepperRow(_generalTabContent.transform, $"{skillId} Reveal Duration", " ms", 500, 0, 30000,
                            sim => ReadSkillTuning(sim, skillId).RevealDurationMs,
                            value => Submit(new SetTuningValueCommand(TuningParameter.SkillRevealDurationMs, value, skillId)));
                    }

                    if (skillDefForZone.RootDurationMs > 0)
                    {
                        AddStepperRow(_generalTabContent.transform, $"{skillId} Root Duration", " ms", 500, 0, 20000,
                            sim => ReadSkillTuning(sim, skillId).RootDurationMs,
                            value => Submit(new SetTuningValueCommand(TuningParameter.SkillRootDurationMs, value, skillId)));
                    }

                    // Chain launchers and stages get SP and range rows; the plant's own pacing rows
                    // only where a follow-up skill exists.
                    if (skillDefForZone.FollowUpSkillId != null || skillDefForZone.StageOfSkillId != null)
                    {
                        // Added for a skill that launches a follow-up and for a skill that is a
                        // stage of another, so both ends of a chain get SP and range rows.
                        AddStepperRow(_generalTabContent.transform, $"{skillId} SP", "", 5, 0, 800,
                            sim => ReadSkillTuning(sim, skillId).SpCost,
                            value => Submit(new SetTuningValueCommand(TuningParameter.SkillSpCost, value, skillId)));

                        AddStepperRow(_generalTabContent.transform, $"{skillId} Range", " cells", 1, 1, 30,
                            sim => ReadSkillTuning(sim, skillId).RangeCells,
                            value => Submit(new SetTuningValueCommand(TuningParameter.SkillRangeCells, value, skillId)));
                    }

                    if (skillDefForZone.FollowUpSkillId != null)
                    {
                        // Holds the same id as skillId. It is used by the pacing rows of a skill
                        // that has a follow-up.
                        var plantId = skillId;
                        // Cooldown goes out as the generic SkillCooldownMs parameter, the same one
                        // the pool and vent blocks send.
                        AddStepperRow(_generalTabContent.transform, $"{plantId} Cooldown", " ms", 500, 0, 120000,
                            sim => ReadSkillTuning(sim, plantId).CooldownMs,
                            value => Submit(new SetTuningValueCommand(TuningParameter.SkillCooldownMs, value, plantId)));

                        // Seed life has a floor of 500 ms, while arming may be 0.
                        AddStepperRow(_generalTabContent.transform, $"{plantId} Seed Life", " ms", 500, 500, 60000,
                            sim => ReadSkillTuning(sim, plantId).SeedLifeMs,
                            value => Submit(new SetTuningValueCommand(TuningParameter.CinderSeedLifeMs, value, plantId)));

                        AddStepperRow(_generalTabContent.transform, $"{plantId} Seed Arming", " ms", 50, 0, 60000,
                            sim => ReadSkillTuning(sim, plantId).SeedArmMs,
                            value => Submit(new SetTuningValueCommand(TuningParameter.CinderSeedArmMs, value, plantId)));

                        // Measured in simulation ticks rather than milliseconds.
                        AddStepperRow(_generalTabContent.transform, $"{plantId} Strike Delay", " ticks", 1, 0, 100,
                            sim => ReadSkillTuning(sim, plantId).StrikeDelayTicks,
                            value => Submit(new SetTuningValueCommand(TuningParameter.CinderStrikeDelayTicks, value, plantId)));

                        // Both ratios are percentages from 1 to 10000. The one-ray ratio steps by
                        // 50 and the multi-ray ratio by 100.
                        AddStepperRow(_generalTabContent.transform, $"{plantId} One-Ray Ratio", " %", 50, 1, 10000,
                            sim => ReadSkillTuning(sim, plantId).RatioOneRayPct,
                            value => Submit(new SetTuningValueCommand(TuningParameter.CinderRatioOneRayPct, value, plantId)));

                        AddStepperRow(_generalTabContent.transform, $"{plantId} Multi-Ray Ratio", " %", 100, 1, 10000,
                            sim => ReadSkillTuning(sim, plantId).RatioMultiRayPct,
                            value => Submit(new SetTuningValueCommand(TuningParameter.CinderRatioMultiRayPct, value, plantId)));

                        // Read from CrossingMaxChebyshev, so the value is a Chebyshev distance in
                        // cells.
                        AddStepperRow(_generalTabContent.transform, $"{plantId} Crossing Cap", " cells", 1, 1, 20,
                            sim => ReadSkillTuning(sim, plantId).CrossingMaxChebyshev,
                            value => Submit(new SetTuningValueCommand(TuningParameter.CinderCrossingMaxChebyshev, value, plantId)));
                    }

                    // A positive eruption delay marks the skill as a pool and adds its seven rows.
                    if (skillDefForZone.EruptDelayMs > 0)
                    {
                        var poolId = skillId;
                        // Minimum 50 ms, in steps of 50.
                        AddStepperRow(_generalTabContent.transform, $"{poolId} Eruption Delay", " ms", 50, 50, 5000,
                            sim => ReadSkillTuning(sim, poolId).EruptDelayMs,
                            value => Submit(new SetTuningValueCommand(TuningParameter.StillwaterEruptDelayMs, value, poolId)));

                        AddStepperRow(_generalTabContent.transform, $"{poolId} Deep Ratio", " %", 25, 0, 10000,
                            sim => ReadSkillTuning(sim, poolId).DeepRatioPct,
                            value => Submit(new SetTuningValueCommand(TuningParameter.StillwaterDeepRatioPct, value, poolId)));

                        AddStepperRow(_generalTabContent.transform, $"{poolId} Shallow Ratio", " %", 25, 0, 10000,
                            sim => ReadSkillTuning(sim, poolId).ShallowRatioPct,
                            value => Submit(new SetTuningValueCommand(TuningParameter.StillwaterShallowRatioPct, value, poolId)));

                        // Sends SkillFreezeDurationBaseMs. A pool with a positive authored freeze
                        // duration also gets a Blizzard freeze slider for the same parameter, and
                        // the two rows do not refresh each other.
                        AddStepperRow(_generalTabContent.transform, $"{poolId} Freeze Base", " ms", 500, 0, 30000,
                            sim => ReadSkillTuning(sim, poolId).FreezeDurationBaseMs,
                            value => Submit(new SetTuningValueCommand(TuningParameter.SkillFreezeDurationBaseMs, value, poolId)));

                        AddStepperRow(_generalTabContent.transform, $"{poolId} Slow Duration", " ms", 250, 0, 30000,
                            sim => ReadSkillTuning(sim, poolId).SlowMoveMs,
                            value => Submit(new SetTuningValueCommand(TuningParameter.StillwaterSlowMs, value, poolId)));

                        AddStepperRow(_generalTabContent.transform, $"{poolId} Cooldown", " ms", 500, 0, 120000,
                            sim => ReadSkillTuning(sim, poolId).CooldownMs,
                            value => Submit(new SetTuningValueCommand(TuningParameter.SkillCooldownMs, value, poolId)));

                        // The same SP parameter and range as the chain SP row.
                        AddStepperRow(_generalTabContent.transform, $"{poolId} SP", "", 5, 0, 800,
                            sim => ReadSkillTuning(sim, poolId).SpCost,
                            value => Submit(new SetTuningValueCommand(TuningParameter.SkillSpCost, value, poolId)));
                    }

                    // A positive impact delay marks the skill as a vent and adds its six rows.
                    if (skillDefForZone.ImpactDelayTicks > 0)
                    {
                        var ventId = skillId;
                        // The three vent ratios are percentages within 0..10000 in steps of 25.
                        AddStepperRow(_generalTabContent.transform, $"{ventId} Frozen Base Ratio", " %", 25, 0, 10000,
                            sim => ReadSkillTuning(sim, ventId).FrozenBaseRatioPct,
                            value => Submit(new SetTuningValueCommand(TuningParameter.SteamVentFrozenBasePct, value, ventId)));

                        AddStepperRow(_generalTabContent.transform, $"{ventId} Freshness Ratio", " %", 25, 0, 10000,
                            sim => ReadSkillTuning(sim, ventId).FreshnessRatioPct,
                            value => Submit(new SetTuningValueCommand(TuningParameter.SteamVentFreshnessPct, value, ventId)));

                        AddStepperRow(_generalTabContent.transform, $"{ventId} Free Ratio", " %", 25, 0, 10000,
                            sim => ReadSkillTuning(sim, ventId).FreeRatioPct,
                            value => Submit(new SetTuningValueCommand(TuningParameter.SteamVentFreeRatioPct, value, ventId)));

                        // The impact delay starts at 1 tick, which matches its use as the gate for
                        // this block.
                        AddStepperRow(_generalTabContent.transform, $"{ventId} Impact Delay", " ticks", 1, 1, 200,
                            sim => ReadSkillTuning(sim, ventId).ImpactDelayTicks,
                            value => Submit(new SetTuningValueCommand(TuningParameter.SteamVentImpactDelayTicks, value, ventId)));

                        AddStepperRow(_generalTabContent.transform, $"{ventId} Cooldown", " ms", 500, 0, 120000,
                            sim => ReadSkillTuning(sim, ventId).CooldownMs,
                            value => Submit(new SetTuningValueCommand(TuningParameter.SkillCooldownMs, value, ventId)));

                        AddStepperRow(_generalTabContent.transform, $"{ventId} SP", "", 5, 0, 800,
                            sim => ReadSkillTuning(sim, ventId).SpCost,
                            value => Submit(new SetTuningValueCommand(TuningParameter.SkillSpCost, value, ventId)));
                    }

                    // Add fails when this skill was already marked as a member of a rendered
                    // family. For kit [ns.a, ns.b] with the same kind and matching variants, ns.a
                    // renders one section per variant and marks both ids, and ns.b renders none.
                    if (skillDefForZone.Variants != null && renderedVariantGroupKeys.Add(skillId))
                    {
                        // The key is always present, because BuildVariantGroups maps every kit
                        // skill that has a definition and non-null variants.
                        var group = variantGroups[skillId];
                        foreach (var memberId in group)
                        {
                            renderedVariantGroupKeys.Add(memberId);
                        }

                        // Within a group every member has the same variant keys, since
                        // VariantsMatch requires it, so this skill's keys stand for the whole
                        // group.
                        foreach (var variantId in skillDefForZone.Variants.Keys)
                        {
                            AddVariantSection(group, variantId, skillDefForZone.TargetingType);
                        }
                    }

                    // One freeze slider per skill with a positive authored base freeze.
                    // Ground-targeted skills get the "(shared)" label.
                    if (skillDefForZone.FreezeDurationBaseMs > 0)
                    {
                        var displayLabel = skillDefForZone.TargetingType == SkillTargetingType.Ground ? $"{skillId} (shared)" : skillId;
                        DebugUiKit.CreateLabel(_blizzardTabContent.transform, displayLabel, 13, FontStyle.Bold);
                        // A fractional slider within 0..30000 ms, while the stepper version in the
                        // pool rows steps by 500.
                        AddSliderFieldRow(_blizzardTabContent.transform, "Freeze Duration ms", 0f, 30000f,
                            sim => ReadSkillTuning(sim, skillId).FreezeDurationBaseMs,
                            value => Submit(new SetTuningValueCommand(TuningParameter.SkillFreezeDurationBaseMs, value, skillId)));
                    }
                }
            }
        }

        // ===================================================================================
        // Family matching/grouping + variant rows
        // ===================================================================================

        // Matches only inside one class definition; no authored `kind` (null) stays a singleton.
        Dictionary<string, List<string>> BuildVariantGroups(SimulationRunner runner, IReadOnlyList<string> kitSkillIds)
        {
            // Maps each kit skill id to the list of skill ids whose variants it shares. Skills
            // without a definition or variants are left out. A null kind gives a one-member list,
            // and skills of the same kind are split into subgroups by VariantsMatch.
            var groups = new Dictionary<string, List<string>>();
            // Skills are bucketed by kind in kit order, so each subgroup's first member is the
            // earliest of them in the kit.
            var kindBuckets = new Dictionary<string, List<string>>();

            foreach (var skillId in kitSkillIds)
            {
                // Skips both skills missing from runner.Skills and skills with no variants.
                if (!(runner.Skills != null && runner.Skills.TryGetValue(skillId, out var skillDefinition)) ||
                    skillDefinition.Variants == null)
                {
                    continue;
                }

                if (skillDefinition.Kind == null)
                {
                    groups[skillId] = new List<string> { skillId };
                }
                else
                {
                    if (!kindBuckets.TryGetValue(skillDefinition.Kind, out var bucket))
                    {
                        bucket = new List<string>();
                        kindBuckets[skillDefinition.Kind] = bucket;
                    }

                    bucket.Add(skillId);
                }
            }

            // Greedy placement: each skill joins the first subgroup whose first member matches it,
            // or else starts a new subgroup.
            foreach (var bucket in kindBuckets.Values)
            {
                var subgroups = new List<List<string>>();
                foreach (var skillId in bucket)
                {
                    // Every id in a bucket was found in runner.Skills during the first pass, so
                    // this indexer lookup finds it.
                    var definition = runner.Skills![skillId];
                    var placed = false;
                    foreach (var subgroup in subgroups)
                    {
                        // Compared only with the subgroup's first member, because VariantsMatch
                        // tests exact equality of the same fields for every member.
                        if (VariantsMatch(runner.Skills![subgroup[0]], definition))
                        {
                            subgroup.Add(skillId);
                            placed = true;
                            break;
                        }
                    }

                    if (!placed)
                    {
                        subgroups.Add(new List<string> { skillId });
                    }
                }

                // All members point at one shared list instance, so any member's key yields the
                // full family in the same order.
                foreach (var subgroup in subgroups)
                {
                    foreach (var skillId in subgroup)
                    {
                        groups[skillId] = subgroup;
                    }
                }
            }

            return groups;
        }

        /// <summary>
        /// Two skills match when they have the same variant keys and each variant has equal values
        /// for the four tunable fields.
        /// </summary>
        static bool VariantsMatch(SkillDefinition a, SkillDefinition b)
        {
            // With equal counts and every key of a found in b, the two key sets are identical,
            // because dictionary keys are unique.
            if (a.Variants.Count != b.Variants.Count)
            {
                return false;
            }

            foreach (var pair in a.Variants)
            {
                // A single key missing from b is enough to split the two skills apart.
                if (!b.Variants.TryGetValue(pair.Key, out var other))
                {
                    return false;
                }

                var v = pair.Value;
                // Only the four tunable numeric fields participate.
                if (v.HitsRequiredToFreeze != other.HitsRequiredToFreeze) { return false; }
                if (v.FootprintRadiusCells != other.FootprintRadiusCells) { return false; }
                if (v.MatkRatioPercentPerHit != other.MatkRatioPercentPerHit) { return false; }
                if (v.CastTimeMultiplier != other.CastTimeMultiplier) { return false; }
            }

            return true;
        }

        /// <summary>
        /// Adds one header and its slider rows for a single variant of a family. Ground skills get
        /// four rows and all others get only the damage ratio row. Edits fan out one command per
        /// member through Apply.
        /// </summary>
        void AddVariantSection(IReadOnlyList<string> skillIds, string variantId, SkillTargetingType targetingType)
        {
            var representativeId = skillIds[0]; // any member works as the read source (all share the slot)
            // One label serves both the build-time header and the later relabelling in Update.
            var groupLabel = GroupLabel(skillIds);
            var header = DebugUiKit.CreateLabel(_blizzardTabContent.transform, $"{groupLabel} {variantId}", 13, FontStyle.Bold);
            // Registered so that Update can swap the raw variant id for the held item's display
            // name.
            _blizzardVariantHeaders.Add((groupLabel, variantId, header));

            // Every member gets the same parameter and value, each tagged with this variant id,
            // which keeps the family's variant values equal.
            void Apply(TuningParameter parameter, double value)
            {
                foreach (var skillId in skillIds)
                {
                    Submit(new SetTuningValueCommand(parameter, value, skillId, variantId));
                }
            }

            if (targetingType == SkillTargetingType.Ground)
            {
                // A missing variant reads as 0, and the 1..10 slider clamps that to 1 when seeded.
                AddSliderFieldRow(_blizzardTabContent.transform, "Hits to Freeze", 1f, 10f,
                    sim => sim.TryGetSkillVariantTuning(representativeId, variantId, out var t) ? t.HitsRequiredToFreeze : 0,
                    value => Apply(TuningParameter.SkillVariantHitsRequiredToFreeze, value),
                    wholeNumbers: true);

                // Also a whole-number slider within 1..10.
                AddSliderFieldRow(_blizzardTabContent.transform, "Area (radius)", 1f, 10f,
                    sim => sim.TryGetSkillVariantTuning(representativeId, variantId, out var t) ? t.FootprintRadiusCells : 0,
                    value => Apply(TuningParameter.SkillVariantFootprintRadiusCells, value),
                    wholeNumbers: true);
            }

            // A fractional slider within 1..500, added for every targeting type.
            AddSliderFieldRow(_blizzardTabContent.transform, "Damage Ratio %", 1f, 500f,
                sim => sim.TryGetSkillVariantTuning(representativeId, variantId, out var t) ? t.MatkRatioPercentPerHit : 0,
                value => Apply(TuningParameter.SkillVariantMatkRatioPercentPerHit, value));

            if (targetingType == SkillTargetingType.Ground)
            {
                // Falls back to 1, a neutral multiplier, rather than 0, which the 0.1..3 slider
                // would raise to 0.1.
                AddSliderFieldRow(_blizzardTabContent.transform, "Cast Time x", 0.1f, 3f,
                    sim => sim.TryGetSkillVariantTuning(representativeId, variantId, out var t) ? t.CastTimeMultiplier : 1,
                    value => Apply(TuningParameter.SkillVariantCastTimeMultiplier, value));
            }
        }

        /// <summary>
        /// Builds a compact label for a family. ["ns.a","ns.b"] gives "ns.{a/b}", ["ns.a","xs.b"]
        /// gives "ns.a/xs.b", and ["a","b"] without dots gives "a/b".
        /// </summary>
        static string GroupLabel(IReadOnlyList<string> skillIds)
        {
            if (skillIds.Count == 1)
            {
                return skillIds[0];
            }

            // Namespace-aware binding: one shared "<namespace>." prefix + "{a/b/c}". Falls back to
            // the plain join only when the members don't share that one authored prefix shape.
            var firstDot = skillIds[0].IndexOf('.');
            // A dot at index 0 would leave an empty namespace, so only a dot after the first
            // character counts.
            if (firstDot > 0)
            {
                var prefix = skillIds[0].Substring(0, firstDot + 1);
                var sharedPrefix = true;
                foreach (var skillId in skillIds)
                {
                    if (!skillId.StartsWith(prefix))
                    {
                        sharedPrefix = false;
                        break;
                    }
                }

                if (sharedPrefix)
                {
                    var names = new List<string>(skillIds.Count);
                    foreach (var skillId in skillIds)
                    {
                        // firstDot is taken from the first id. It is valid for every member
                        // because each one starts with that same prefix.
                        names.Add(skillId.Substring(firstDot + 1));
                    }

                    return prefix + "{" + string.Join("/", names) + "}";
                }
            }

            return string.Join("/", skillIds);
        }

        /// <summary>
        /// Writes straight to static VFX state with no command. These rows therefore behave the
        /// same offline and networked, although they are seeded only offline.
        /// </summary>
        void BuildVfxTab(Transform parent)
        {
            DebugUiKit.CreateLabel(parent, "Art Set", 13, FontStyle.Bold);
            var artSetButton = DebugUiKit.CreateWideButton(parent, ArtSetButtonLabel(), out _artSetButtonText);
            artSetButton.onClick.AddListener(ToggleArtSet);

            DebugUiKit.CreateLabel(parent, "Team Colors (edges only)", 13, FontStyle.Bold);
            // Each role gets three channel rows that read and write the palette's color for that
            // role.
            AddColorRows(parent, "Ours",
                () => VfxTeamColorPalette.Ours,
                c => VfxTeamColorPalette.Ours = c);
            AddColorRows(parent, "Theirs",
                () => VfxTeamColorPalette.Theirs,
                c => VfxTeamColorPalette.Theirs = c);
            AddColorRows(parent, "Spectator A",
                () => VfxTeamColorPalette.SpectatorTeamA,
                c => VfxTeamColorPalette.SpectatorTeamA = c);
            AddColorRows(parent, "Spectator B",
                () => VfxTeamColorPalette.SpectatorTeamB,
                c => VfxTeamColorPalette.SpectatorTeamB = c);
        }

        /// <summary>
        /// Sets an explicit art set and refreshes the button label the same way ToggleArtSet does.
        /// </summary>
        public void SetArtSet(VfxArtSet set)
        {
            VfxArtSetService.SelectedArtSet = set;
            _artSetButtonText.text = ArtSetButtonLabel();
        }

        /// <summary>
        /// Two-state label, in which any value other than RoOriginal shows as Redrawn.
        /// </summary>
        static string ArtSetButtonLabel() =>
            VfxArtSetService.SelectedArtSet == VfxArtSet.RoOriginal ? "Art Set: RO Original" : "Art Set: Redrawn";

        /// <summary>
        /// RoOriginal switches to Redrawn, and any other value switches to RoOriginal.
        /// </summary>
        void ToggleArtSet()
        {
            VfxArtSetService.SelectedArtSet = VfxArtSetService.SelectedArtSet == VfxArtSet.RoOriginal
                ? VfxArtSet.Redrawn
                : VfxArtSet.RoOriginal;
            _artSetButtonText.text = ArtSetButtonLabel();
        }

        /// <summary>
        /// A 0..500 ms whole-number slider paired with a field. Both start at 100 until Update
        /// seeds them from the live buffer.
        /// </summary>
        void BuildNetworkTab(Transform parent)
        {
            DebugUiKit.CreateLabel(parent, "Interpolation Buffer", 13, FontStyle.Bold);
            DebugUiKit.CreateLabel(parent, "(networked mode only; offline has no effect)", 11, FontStyle.Normal);

            var bufferRow = DebugUiKit.CreateRow(parent, 22f);
            var bufferLabel = DebugUiKit.CreateLabel(bufferRow.transform, "Buffer ms", 12, FontStyle.Normal);
            bufferLabel.gameObject.AddComponent<LayoutElement>().preferredWidth = 120f;
            bufferLabel.horizontalOverflow = HorizontalWrapMode.Overflow;

            // wholeNumbers makes the slider round every value it receives to an integer.
            _networkBufferSlider = DebugUiKit.CreateSlider(bufferRow.transform, width: 100f, height: 20f, minValue: 0f, maxValue: 500f, currentValue: 100f, wholeNumbers: true);
            _networkBufferField = DebugUiKit.CreateInputField(bufferRow.transform, width: 55f, height: 20f, value: 100d.ToString("0", CultureInfo.InvariantCulture));
            _networkBufferSlider.onValueChanged.AddListener(OnNetworkBufferSliderChanged);
            // onEndEdit fires when editing finishes, not on each keystroke, so a partly typed
            // number is never applied.
            _networkBufferField.onEndEdit.AddListener(OnNetworkBufferFieldSubmitted);
        }

        /// <summary>
        /// Writes the buffer straight into the live network interpolation buffer (networked mode only).
        /// </summary>
        void ApplyNetworkBufferMs(double ms)
        {
            // Ignored offline or without a network object. 150 ms is stored as 0.15 s.
            if (simulationRunner != null && simulationRunner.IsNetworked && simulationRunner.Network != null)
            {
                simulationRunner.Network.Buffer.BufferSeconds = ms / 1000.0;
            }
        }

        /// <summary>
        /// Pushes a value into both controls without firing the apply path.
        /// </summary>
        void SetNetworkBufferDisplay(float bufferMs)
        {
            // Raised so that the slider's change event does not write the buffer back while it is
            // being seeded.
            _updatingNetworkBufferDisplay = true;
            _networkBufferSlider.value = bufferMs;
            // The text is taken from the slider after its clamping and rounding. For example, 612
            // becomes 500 in both controls.
            _networkBufferField.text = _networkBufferSlider.value.ToString("0", CultureInfo.InvariantCulture);
            _updatingNetworkBufferDisplay = false;
        }

        /// <summary>
        /// Mirrors a slider drag into the field, then applies it. The guard stops any callback from
        /// the field write from running the apply path again.
        /// </summary>
        void OnNetworkBufferSliderChanged(float value)
        {
            if (_updatingNetworkBufferDisplay)
            {
                return;
            }

            _updatingNetworkBufferDisplay = true;
            _networkBufferField.text = value.ToString("0", CultureInfo.InvariantCulture);
            _updatingNetworkBufferDisplay = false;
            ApplyNetworkBufferMs(value);
        }

        /// <summary>
        /// Applies a typed value. Text that does not parse, such as "abc", puts back the slider's
        /// current value and applies nothing.
        /// </summary>
        void OnNetworkBufferFieldSubmitted(string text)
        {
            if (_updatingNetworkBufferDisplay)
            {
                return;
            }

            // Invariant culture means a period is the decimal separator, whatever the system
            // locale.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            {
                _networkBufferField.text = _networkBufferSlider.value.ToString("0", CultureInfo.InvariantCulture);
                return;
            }

            // Clamped to the slider's own range, so "750" becomes 500 and "-3" becomes 0.
            var clamped = Mathf.Clamp((float)parsed, _networkBufferSlider.minValue, _networkBufferSlider.maxValue);
            _updatingNetworkBufferDisplay = true;
            _networkBufferSlider.value = clamped;
            _networkBufferField.text = clamped.ToString("0", CultureInfo.InvariantCulture);
            _updatingNetworkBufferDisplay = false;
            ApplyNetworkBufferMs(clamped);
        }

        /// <summary>
        /// Each write fetches the current color again and changes one channel. The other two
        /// channels therefore come from the palette at that moment, not from a copy taken at build
        /// time. The read delegates ignore World.
        /// </summary>
        void AddColorRows(Transform parent, string roleLabel, Func<Color> get, Action<Color> set)
        {
            AddSliderFieldRow(parent, $"{roleLabel} R", 0f, 1f,
                _ => get().r, value => { var c = get(); c.r = (float)value; set(c); });

            AddSliderFieldRow(parent, $"{roleLabel} G", 0f, 1f,
                _ => get().g, value => { var c = get(); c.g = (float)value; set(c); });

            AddSliderFieldRow(parent, $"{roleLabel} B", 0f, 1f,
                _ => get().b, value => { var c = get(); c.b = (float)value; set(c); });
        }

        /// <summary>
        /// A missing skill yields the default snapshot, in which numbers are zero and arrays are
        /// null.
        /// </summary>
        static SkillTuningSnapshot ReadSkillTuning(World sim, string skillId)
        {
            return sim.TryGetSkillTuning(skillId, out var tuning) ? tuning : default;
        }

        void AddStepperRow(Transform parent, string label, string suffix, double step, double min, double max,
            Func<World, double> readInitial, Action<double> apply)
        {
            // The row object holds the value and range, and the UI built below only displays it
            // and forwards clicks.
            var row = new StepperRow(label, suffix, step, min, max, readInitial, apply);

            var stepperRow = DebugUiKit.CreateRow(parent, 24f);
            // Shows 0 until Update seeds the row. Refresh needs DisplayText, so it is assigned
            // before the first call.
            row.DisplayText = DebugUiKit.CreateLabel(stepperRow.transform, FormatRow(label, 0, suffix), 13, FontStyle.Normal);
            row.DisplayText.gameObject.AddComponent<LayoutElement>().preferredWidth = 216f;
            row.DisplayText.horizontalOverflow = HorizontalWrapMode.Overflow;

            var minusButton = DebugUiKit.CreateSmallButton(stepperRow.transform, "-", 24f, 22f);
            // Both buttons step by the row's Step and go through AdjustBy, which clamps, redraws
            // and applies.
            minusButton.onClick.AddListener(() => row.AdjustBy(-row.Step));
            var plusButton = DebugUiKit.CreateSmallButton(stepperRow.transform, "+", 24f, 22f);
            plusButton.onClick.AddListener(() => row.AdjustBy(row.Step));

            // Draws the initial 0 text. The row is then registered so Update can seed it.
            row.Refresh();
            _stepperRows.Add(row);
        }

        void AddSliderFieldRow(Transform parent, string label, float min, float max, Func<World, double> readInitial, Action<double> apply, bool wholeNumbers = false)
        {
            // Builds a label, a slider and a field. The slider starts at its minimum while the
            // field reads "0", which can differ until Update seeds the row.
            var sliderRow = DebugUiKit.CreateRow(parent, 22f);
            var labelText = DebugUiKit.CreateLabel(sliderRow.transform, label, 12, FontStyle.Normal);
            labelText.gameObject.AddComponent<LayoutElement>().preferredWidth = 120f;
            labelText.horizontalOverflow = HorizontalWrapMode.Overflow;

            var slider = DebugUiKit.CreateSlider(sliderRow.transform, width: 100f, height: 20f, minValue: min, maxValue: max, currentValue: min, wholeNumbers: wholeNumbers);
            var field = DebugUiKit.CreateInputField(sliderRow.transform, width: 55f, height: 20f, value: "0");

            // The constructor wires both listeners, and the list lets Update seed the row.
            var row = new SliderFieldRow(readInitial, apply, slider, field);
            _sliderRows.Add(row);
        }

        /// <summary>
        /// "0.##" shows up to two decimals, so 6.5 prints as "6.5" and 2.345 as "2.35".
        /// Interpolation uses the current culture for the decimal separator.
        /// </summary>
        static string FormatRow(string label, double value, string suffix)
        {
            return $"{label}: {value:0.##}{suffix}";
        }

        /// <summary>
        /// Always targets World.PlayerEntityId, not the runner's LocalEntityId, and sends the
        /// flipped local flag.
        /// </summary>
        void ToggleInfiniteSp()
        {
            _infiniteSpEnabled = !_infiniteSpEnabled;
            _infiniteSpButtonText.text = _infiniteSpEnabled ? "Infinite SP: ON" : "Infinite SP: OFF";
            Submit(new SetInfiniteSpCommand(World.PlayerEntityId, _infiniteSpEnabled));
        }

        /// <summary>
        /// Flips visibility from the overlay's current active state, so the label stays right even
        /// if other code toggled it.
        /// </summary>
        void ToggleGridOverlay()
        {
            if (gridOverlay == null)
            {
                return;
            }

            var visible = !gridOverlay.activeSelf;
            gridOverlay.SetActive(visible);
            _gridOverlayButtonText.text = visible ? "Grid Overlay: ON" : "Grid Overlay: OFF";
        }

        /// <summary>
        /// The only path for commands from this panel. Without a runner every command is dropped.
        /// </summary>
        void Submit(ICommand command)
        {
            if (simulationRunner != null)
            {
                simulationRunner.SubmitCommand(command);
            }
        }

        /// <summary>
        /// One label/value row with +/- buttons; tracks its own value so the label can re-display the
        /// initial value on the first frame it is available.
        /// </summary>
        sealed class StepperRow
        {
            /// <summary>
            /// The label text and unit suffix are kept so Refresh can rebuild the display string.
            /// </summary>
            public readonly string Label;
            public readonly string Suffix;
            public readonly double Step;
            /// <summary>
            /// Inclusive bounds used by AdjustBy. Seeding assigns Value directly and skips them.
            /// </summary>
            readonly double _min;
            readonly double _max;
            /// <summary>
            /// Called once by Update to seed Value from the simulation.
            /// </summary>
            public readonly Func<World, double> ReadInitial;
            readonly Action<double> _apply;
            /// <summary>
            /// Starts at 0 and is not snapped to Step when seeded, so 6.3 stepped by 0.5 becomes
            /// 6.8.
            /// </summary>
            public double Value;
            public Text DisplayText;

            public StepperRow(string label, string suffix, double step, double min, double max, Func<World, double> readInitial, Action<double> apply)
            {
                Label = label;
                Suffix = suffix;
                Step = step;
                _min = min;
                _max = max;
                ReadInitial = readInitial;
                _apply = apply;
            }

            /// <summary>
            /// Redraws from Value only. It does not read the simulation.
            /// </summary>
            public void Refresh()
            {
                DisplayText.text = FormatRow(Label, Value, Suffix);
            }

            /// <summary>
            /// Clamps, redraws and then applies, even when clamping left the value unchanged. At a
            /// max of 20, pressing "+" submits 20 again.
            /// </summary>
            public void AdjustBy(double delta)
            {
                Value = Clamp(Value + delta, _min, _max);
                Refresh();
                _apply(Value);
            }

            /// <summary>
            /// Inclusive clamp. A value inside [min, max] passes through unchanged.
            /// </summary>
            static double Clamp(double value, double min, double max) => value < min ? min : (value > max ? max : value);
        }

        /// <summary>
        /// One label/slider/input-field row; Slider.value and InputField.text stay in sync both ways.
        /// </summary>
        sealed class SliderFieldRow
        {
            /// <summary>
            /// Called once by Update through SetValue to seed the row.
            /// </summary>
            public readonly Func<World, double> ReadInitial;
            readonly Action<double> _apply;
            readonly Slider _slider;
            readonly InputField _field;
            /// <summary>
            /// Raised while code writes the slider or the field, so that the change events these
            /// writes raise do not call _apply.
            /// </summary>
            bool _updatingProgrammatically;

            public SliderFieldRow(Func<World, double> readInitial, Action<double> apply, Slider slider, InputField field)
            {
                ReadInitial = readInitial;
                _apply = apply;
                _slider = slider;
                _field = field;

                // Listeners are registered once, here, for the life of the controls.
                slider.onValueChanged.AddListener(OnSliderChanged);
                field.onEndEdit.AddListener(OnFieldSubmitted);
            }

            /// <summary>
            /// The slider clamps and, if it uses whole numbers, rounds the value. The field then
            /// shows the result, so 3.6 on a whole-number slider shows "4".
            /// </summary>
            public void SetValue(double value)
            {
                _updatingProgrammatically = true;
                _slider.value = (float)value;
                _field.text = _slider.value.ToString("0.##", CultureInfo.InvariantCulture);
                _updatingProgrammatically = false;
            }

            /// <summary>
            /// A user drag mirrors into the field and then applies the slider's value.
            /// </summary>
            void OnSliderChanged(float value)
            {
                if (_updatingProgrammatically)
                {
                    return;
                }

                _updatingProgrammatically = true;
                _field.text = value.ToString("0.##", CultureInfo.InvariantCulture);
                _updatingProgrammatically = false;
                _apply(value);
            }

            /// <summary>
            /// Text that does not parse restores the field from the slider and applies nothing.
            /// </summary>
            void OnFieldSubmitted(string text)
            {
                if (_updatingProgrammatically)
                {
                    return;
                }

                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
                {
                    _field.text = _slider.value.ToString("0.##", CultureInfo.InvariantCulture);
                    return;
                }

                // Clamped to the slider's range. For example, "0.05" typed into Cast Time x
                // becomes 0.1.
                var value = Mathf.Clamp((float)parsed, _slider.minValue, _slider.maxValue);
                _updatingProgrammatically = true;
                _slider.value = value;
                // Read the post-clamp, post-rounding (Slider.wholeNumbers) `Slider.value` itself so a
                // fractional/out-of-range typed entry can never diverge the live, rounded value from
                // the field's own `.text` guess.
                var appliedValue = (double)_slider.value;
                // The field shows the value that is actually applied, at up to two decimals.
                _field.text = appliedValue.ToString("0.##", CultureInfo.InvariantCulture);
                _updatingProgrammatically = false;
                // Applied once, after the guard is lowered.
                _apply(appliedValue);
            }
        }
    }
}
